/*
 * Decides whether filters declared parfocal in one group really focus alike, then lets confirmed
 * groups share one offset. Judge buckets the declared members by group number, and JudgeOne tests
 * each bucket. It pools the bracket offsets of the non-reference members, estimates bracket noise
 * from their median absolute deviation, and tests every member pair, or every member against the
 * reference, with a noise-widened bound against a tolerance. ApplyConfirmed takes those judgments
 * and rebuilds each confirmed member's estimate from the group's pooled brackets, recomputing
 * flags and the dead band, while every other estimate passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import {

    /// <summary>Judges each declared group of parfocal filters and folds confirmed groups into the per-filter estimates.</summary>
    public static class NightFrontFilterOffsetsParfocal {

        /// <summary>Judge every group. <paramref name="estimates"/> keyed by filter name.</summary>
        public static List<NightFrontParfocalGroupJudgment> Judge(
            IReadOnlyList<NightFrontParfocalMember> groups,
            IReadOnlyDictionary<string, NightFrontFilterOffsetEstimate> estimates,
            string referenceFilter,
            NightFrontFilterOffsetThresholds thresholds,
            IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances = null) {
            // Only thresholds is required; a null group list yields an empty result, and null
            // estimates or tolerances are handled further down.
            if (thresholds == null) throw new ArgumentNullException(nameof(thresholds));
            var result = new List<NightFrontParfocalGroupJudgment>();
            // Null members and members without a filter name are dropped before grouping.
            var members = (groups ?? Array.Empty<NightFrontParfocalMember>()).Where(m => m != null && !string.IsNullOrEmpty(m.Filter));
            // One judgment per distinct group number, in ascending group order.
            foreach (var grp in members.GroupBy(m => m.Group).OrderBy(g => g.Key)) {
                // A filter repeated within a group counts once, compared ordinally, keeping
                // first-seen order.
                result.Add(JudgeOne(grp.Key, grp.Select(m => m.Filter).Distinct(StringComparer.Ordinal).ToList(), estimates, referenceFilter, thresholds, tolerances));
            }
            return result;
        }

        private static NightFrontParfocalGroupJudgment JudgeOne(int group, List<string> members,
            IReadOnlyDictionary<string, NightFrontFilterOffsetEstimate> estimates, string referenceFilter,
            NightFrontFilterOffsetThresholds t, IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances) {
            bool holdsReference = !string.IsNullOrEmpty(referenceFilter)
                && members.Any(m => NightFrontFilterOffsetsCommitRules.SameFilter(m, referenceFilter));
            var others = members.Where(m => !NightFrontFilterOffsetsCommitRules.SameFilter(m, referenceFilter)).ToList();
            // Refer builds a judgment with identity and thresholds only, for verdicts reached
            // before any statistics exist.
            NightFrontParfocalGroupJudgment Refer(NightFrontParfocalVerdict verdict, string missing = null) =>
                new NightFrontParfocalGroupJudgment {
                    Group = group, Members = members, HoldsReference = holdsReference, ReferenceFilter = referenceFilter,
                    Verdict = verdict, ToleranceSteps = t.ParfocalToleranceSteps, MissingFilter = missing,
                    MinimumBrackets = t.MinimumBrackets,
                };
            // A held reference is itself a comparison point, so one other member suffices; without
            // it two are needed to form a pair, which also guarantees the pair list below is never
            // empty.
            if (others.Count < (holdsReference ? 1 : 2)) return Refer(NightFrontParfocalVerdict.TooFewMembers);
            if (!t.StepSizeKnown) return Refer(NightFrontParfocalVerdict.StepSizeUnknown);

            var stats = new List<(string filter, double mean, int n)>();
            var deviations = new List<double>();
            foreach (var f in others) {
                // A missing or null estimate counts as having no brackets.
                var offs = estimates != null && estimates.TryGetValue(f, out var e) && e != null
                    ? e.BracketsUsed.Select(b => b.Offset).ToList() : new List<double>();
                // The first member without brackets ends the judgment and is named as
                // MissingFilter; later members are not examined.
                if (offs.Count == 0) return Refer(NightFrontParfocalVerdict.MemberWithoutBrackets, f);
                double median = NightFrontFilterOffsetsEstimator.Median(offs);
                // Deviations are taken from each filter's own median, so a real offset difference
                // between filters does not inflate the noise estimate.
                deviations.AddRange(offs.Select(o => Math.Abs(o - median)));
                stats.Add((f, offs.Average(), offs.Count));
            }

            // MAD can read zero; BracketNoiseSteps is the floor then.
            double sigmaSteps = Math.Max(NightFrontFilterOffsetsEstimator.MadToSigma * NightFrontFilterOffsetsEstimator.Median(deviations), t.BracketNoiseSteps);
            // Each entry holds the judged filter, its counterpart, whether the counterpart is the
            // reference, the observed difference, the upper bound (difference plus noise), the
            // allowed tolerance and the raw focus tolerance if known.
            var pairs = new List<(string filter, string other, bool refPair, double diff, double bound, double tol, double? tf)>();

            if (!holdsReference) {
                for (int i = 0; i < stats.Count; i++) {
                    for (int j = i + 1; j < stats.Count; j++) {
                        double diff = Math.Abs(stats[i].mean - stats[j].mean);
                        // Noise is the standard error of a difference of two means, scaled by
                        // EquivalenceZ: with n of 4 and 9, sigma 3 and Z 2, sqrt(0.25 + 0.111) is
                        // about 0.601, so noise is 3.61 and a difference of 1 gives a bound of
                        // 4.61.
                        double noise = t.EquivalenceZ * sigmaSteps * Math.Sqrt(1d / stats[i].n + 1d / stats[j].n);
                        // The pair gets half the smaller focus tolerance when both filters have
                        // one; with 20 and 30 that is 10, otherwise ParfocalToleranceSteps
                        // applies.
                        double? tf = PairTolerance(NightFrontFocusTolerances.Of(tolerances, stats[i].filter),
                                                   NightFrontFocusTolerances.Of(tolerances, stats[j].filter));
                        pairs.Add((stats[j].filter, stats[i].filter, false, diff, diff + noise, ToleranceFor(tf, t), tf));
                    }
                }
            } else {
                foreach (var s in stats) {   // distance from the held reference
                    // Offsets are relative to the reference, so the reference sits at zero and a
                    // member's distance from it is the absolute value of its mean.
                    double dev = Math.Abs(s.mean);
                    double? tf = NightFrontFocusTolerances.Of(tolerances, s.filter);
                    // The single-sample form of the noise term, since the reference contributes no
                    // scatter of its own.
                    double noise = t.EquivalenceZ * sigmaSteps / Math.Sqrt(s.n);
                    pairs.Add((s.filter, referenceFilter, true, dev, dev + noise, ToleranceFor(tf, t), tf));
                }
            }

            var worst = pairs[0];
            foreach (var p in pairs.Skip(1)) {
                // With equal tolerances the larger bound is worse; otherwise the pair with the
                // least room wins, so bound 5 against tolerance 6 beats bound 8 against tolerance
                // 10.
                if (p.tol == worst.tol ? p.bound > worst.bound : p.bound - p.tol > worst.bound - worst.tol) worst = p;
            }

            // One pair whose bound exceeds its tolerance rejects the whole group.
            bool equivalent = pairs.All(p => p.bound <= p.tol);
            // Center stays null unless confirmed, and ApplyConfirmed skips judgments without it.
            double? center = null;
            // Indexing estimates directly is sound here because every member already passed the
            // bracket check; a held reference pins the group to zero.
            if (equivalent) {   // every bracket offset of every judged member
                center = holdsReference ? 0.0 : NightFrontFilterOffsetsEstimator.Median(
                    others.SelectMany(f => estimates[f].BracketsUsed).Select(b => b.Offset).ToList());
            }

            // The worst pair's figures are reported whether the group is confirmed or not.
            return new NightFrontParfocalGroupJudgment {
                Group = group, Members = members, HoldsReference = holdsReference, ReferenceFilter = referenceFilter,
                Verdict = equivalent ? NightFrontParfocalVerdict.Confirmed : NightFrontParfocalVerdict.PairOutsideTolerance,
                ToleranceSteps = worst.tol, ToleranceFocusSteps = worst.tf, SigmaSteps = sigmaSteps,
                LargestBoundSteps = worst.bound, WorstFilter = worst.filter, WorstOther = worst.other,
                WorstAgainstReference = worst.refPair, WorstDifferenceSteps = worst.diff,
                OffsetSteps = center, PooledBrackets = stats.Sum(s => s.n), MinimumBrackets = t.MinimumBrackets,
            };
        }

        /// <summary>The smaller of two tolerances, or null when either is missing.</summary>
        internal static double? PairTolerance(double? tauX, double? tauY) =>
            tauX.HasValue && tauY.HasValue ? System.Math.Min(tauX.Value, tauY.Value) : (double?)null;

        /// <summary>Half the tolerance; without one, ParfocalToleranceSteps.</summary>
        internal static double ToleranceFor(double? tau, NightFrontFilterOffsetThresholds t) =>
            tau.HasValue ? 0.5 * tau.Value : t.ParfocalToleranceSteps;

        /// <summary>
        /// Fold confirmed parfocal judgments into the per-filter estimates: each member of a confirmed group takes the
        /// group offset, judged against the pooled brackets of the group. Anything not confirmed is left exactly as it was.
        /// </summary>
        public static Dictionary<string, NightFrontFilterOffsetEstimate> ApplyConfirmed(
            IReadOnlyDictionary<string, NightFrontFilterOffsetEstimate> estimates,
            IReadOnlyList<NightFrontParfocalGroupJudgment> judgments,
            IReadOnlyDictionary<string, double> committed, NightFrontFilterOffsetThresholds t,
            IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances = null) {
            var result = new Dictionary<string, NightFrontFilterOffsetEstimate>(StringComparer.Ordinal);
            // The input dictionary is copied, so the caller's map is never modified.
            foreach (var kv in estimates ?? new Dictionary<string, NightFrontFilterOffsetEstimate>()) result[kv.Key] = kv.Value;
            foreach (var group in (judgments ?? Array.Empty<NightFrontParfocalGroupJudgment>()).Where(j => j.Confirmed && j.OffsetSteps.HasValue)) {
                // The reference is excluded, and members with no estimate are skipped rather than
                // failing.
                var members = group.Members.Where(m => !NightFrontFilterOffsetsCommitRules.SameFilter(m, group.ReferenceFilter) && result.ContainsKey(m)).ToList();
                // Materialized before the loop writes into result, so memberEstimates[i] stays the
                // prior estimate of members[i]; the loop relies on that index alignment.
                var memberEstimates = members.Select(m => result[m]).ToList();
                // Distinct drops brackets repeated across members by the bracket type's equality;
                // newest first, so the later Take reads the most recent brackets.
                var brackets = memberEstimates.SelectMany(e => e.BracketsUsed).Distinct().OrderByDescending(b => b.X.TimestampUtc).ToList();
                var setAside = memberEstimates.SelectMany(e => e.SetAside).OrderByDescending(s => s.Bracket.X.TimestampUtc).ToList();
                int inWindow = memberEstimates.Sum(e => e.BracketsInWindow);
                double center = group.OffsetSteps.Value;
                double pooledMedian = NightFrontFilterOffsetsEstimator.Median(brackets.Select(b => b.Offset).ToList());
                // Unlike sigmaSteps in JudgeOne, this pooled spread has no noise floor and can be
                // zero.
                double spread = NightFrontFilterOffsetsEstimator.MadToSigma * NightFrontFilterOffsetsEstimator.Median(brackets.Select(b => Math.Abs(b.Offset - pooledMedian)).ToList());
                var taus = members.Select(m => NightFrontFocusTolerances.Of(tolerances, m)).ToList();
                // The smallest tolerance of the members, only when every member has one.
                double? groupTolerance = taus.Count > 0 && taus.All(x => x.HasValue) ? taus.Min() : null;
                for (int i = 0; i < members.Count; i++) {
                    var f = members[i];
                    // The pool is shared, so either every member of the group is Insufficient or
                    // none is.
                    if (brackets.Count < t.MinimumBrackets) {
                        result[f] = new NightFrontFilterOffsetEstimate {
                            Filter = f, Status = NightFrontFilterOffsetStatus.Insufficient, BracketsUsed = brackets,
                            SetAside = setAside, BracketsInWindow = inWindow, ParfocalGroup = group.Group,
                        };
                        continue;
                    }
                    var flags = new List<NightFrontFilterOffsetFlag>();
                    if (spread > t.MaxSpreadSteps) flags.Add(NightFrontFilterOffsetFlag.Spread);
                    if (Math.Abs(center) > t.MaxOffsetMagnitudeSteps) flags.Add(NightFrontFilterOffsetFlag.Magnitude);
                    bool confirmedChange = false;
                    // Only a finite committed offset that moves by more than
                    // MaxUnconfirmedStepSteps needs confirming.
                    if (committed != null && committed.TryGetValue(f, out double was) && double.IsFinite(was)
                        && Math.Abs(center - was) > t.MaxUnconfirmedStepSteps) {
                        var run = NightFrontFilterOffsetsEstimator.ConsecutiveDisagreeing(
                            brackets.Take(Math.Max(0, t.NewestCount)).ToList(), was, t.MaxUnconfirmedStepSteps);
                        // A prior confirmation carries over; otherwise the run of disagreeing
                        // newest brackets must reach both counts, so ConfirmingBrackets 3 with
                        // MinimumBrackets 4 needs a run of 4.
                        confirmedChange = memberEstimates[i].ConfirmedChange || (run.Count >= t.ConfirmingBrackets && run.Count >= t.MinimumBrackets);
                        if (!confirmedChange) flags.Add(NightFrontFilterOffsetFlag.UnconfirmedStep);
                    }
                    if (t.MaxIncrement.HasValue && Math.Abs(center) > t.MaxIncrement.Value) flags.Add(NightFrontFilterOffsetFlag.ExceedsMaxIncrement);
                    // Null when nothing finite was committed for this filter.
                    double? committedNow = committed != null && committed.TryGetValue(f, out double was0) && double.IsFinite(was0) ? was0 : (double?)null;
                    // The dead band is computed only for unflagged members; flagged ones get the
                    // default tuple, leaving tolerance, noise and bound null.
                    var (fTol, noise, rule, boundSteps) = flags.Count == 0
                        ? NightFrontFilterOffsetsEstimator.DeadBand(center, spread, brackets.Count, committedNow,
                                                                    groupTolerance, group.HoldsReference, t)
                        : default((double?, double?, NightFrontToleranceRule, double?));
                    // Members share center, spread and brackets, but their flags, ConfirmedChange
                    // and dead band can differ through each filter's committed value.
                    result[f] = new NightFrontFilterOffsetEstimate {
                        Filter = f, Status = flags.Count == 0 ? NightFrontFilterOffsetStatus.Ready : NightFrontFilterOffsetStatus.Flagged,
                        Offset = center, SpreadSigma = spread, BracketsUsed = brackets, SetAside = setAside,
                        BracketsInWindow = inWindow, ConfirmedChange = confirmedChange, Flags = flags,
                        ParfocalGroup = group.Group, FocusToleranceSteps = fTol, ToleranceNoiseSteps = noise,
                        ToleranceRule = rule, CommitSteps = boundSteps,
                    };
                }
            }
            // Holds every input estimate, with confirmed group members replaced by their pooled
            // versions.
            return result;
        }
    }
}
