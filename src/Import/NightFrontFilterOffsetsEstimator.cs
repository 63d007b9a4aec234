using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>Finds every bracket in a run list, or refuses it.
/// <para>
/// A bracket is two same-session reference-filter runs with a non-reference run between them. Runs
/// are grouped by session id with plain ordinal equality. The nearest reference run before and the
/// nearest after are the references.
/// </para>
/// <para>
/// A bracket refuses when the span exceeds <see cref="NightFrontFilterOffsetThresholds.MaxBracketSpan"/>,
/// when the two references' recorded temperatures differ by more than
/// <see cref="NightFrontFilterOffsetThresholds.MaxBracketTemperatureDeltaC"/>, or - when the step size
/// is known - when the references disagree with each other by more than
/// <see cref="NightFrontFilterOffsetThresholds.MaxReferenceDisagreementSteps"/>.
/// </para>
/// </summary>
public static class NightFrontFilterOffsetsEstimator
{
    /// <summary>MAD's consistency constant: turns a median absolute deviation into a 1-sigma figure
    /// for a normal spread.</summary>
    public const double MadToSigma = 1.4826;

    /// <summary>Every admissible bracket in the run list.</summary>
    /// <param name="runs">Every finished autofocus run of the instance. Runs with a null session id,
    /// a null filter or a non-finite position take no part.</param>
    /// <param name="referenceFilter">The instance's reference filter - plain string equality.</param>
    /// <param name="thresholds">The numeric framework; only the bracket limits are read here.</param>
    /// <param name="refused">Non-null: each refused offset is added with why.</param>
    public static List<NightFrontFilterOffsetBracket> FindBrackets(
        IEnumerable<NightFrontAutoFocusRun> runs,
        string referenceFilter,
        NightFrontFilterOffsetThresholds thresholds,
        List<(NightFrontAutoFocusRun Run, NightFrontFilterOffsetRefusal Why)> refused = null)
    {
        if (thresholds == null)
        {
            throw new ArgumentNullException(nameof(thresholds));
        }

        var accepted = new List<NightFrontFilterOffsetBracket>();
        if (runs == null || string.IsNullOrEmpty(referenceFilter))
        {
            return accepted;
        }

        // The list is materialised once, so a lazy source is enumerated only a single time.
        foreach (var session in (runs ?? Enumerable.Empty<NightFrontAutoFocusRun>())
                 .Where(r => r != null && r.SessionId != null && r.Filter != null && double.IsFinite(r.Position))
                 .ToList()
                 .GroupBy(r => r.SessionId, StringComparer.Ordinal))
        {
            var ordered = session.OrderBy(r => r.TimestampUtc).ToList();
            var references = ordered.Where(r => IsReference(r, referenceFilter)).ToList();

            foreach (var x in ordered.Where(r => !IsReference(r, referenceFilter)))
            {
                // Reference runs with the same timestamp as x are neither before nor after it.
                // Such an x can therefore go unbracketed.
                var before = references.LastOrDefault(r => r.TimestampUtc < x.TimestampUtc);
                var after = references.FirstOrDefault(r => r.TimestampUtc > x.TimestampUtc);
                if (before == null || after == null)
                {
                    // a sequence with only one reference run brackets nothing
                    continue;
                }

                // A refusal depends only on the two references, so every run between the same pair
                // is refused for the same reason.
                var why = Refuse(before, after, thresholds);
                if (why.HasValue)
                {
                    refused?.Add((x, why.Value));
                    continue;
                }

                accepted.Add(new NightFrontFilterOffsetBracket(before, x, after, OffsetOf(before, x, after)));
            }
        }

        // Sessions come out of GroupBy in first-seen order, so this sort gives one timeline across
        // all sessions.
        return accepted.OrderBy(b => b.X.TimestampUtc).ToList();
    }

    /// <summary>x's departure from the linear interpolation between its references.
    /// On a drifting focuser that interpolation rides the drift; the residual is what the MAD
    /// sees.</summary>
    public static double OffsetOf(NightFrontAutoFocusRun before, NightFrontAutoFocusRun x, NightFrontAutoFocusRun after)
    {
        // The span is never zero here, because before is strictly earlier and after strictly later
        // than x. For example, references at 100 and 110 with x a quarter of the way between
        // expect 102.5, so x at 120 yields an offset of 17.5.
        var span = (after.TimestampUtc - before.TimestampUtc).Ticks;
        var into = (x.TimestampUtc - before.TimestampUtc).Ticks;
        var expected = before.Position + (after.Position - before.Position) * (into / (double)span);
        return x.Position - expected;
    }

    /// <summary>Full estimation: extract brackets from the run list, drop any
    /// outside the instance window, group per filter, and reduce each group.</summary>
    public static Dictionary<string, NightFrontFilterOffsetEstimate> Estimate(
        IEnumerable<NightFrontAutoFocusRun> runs,
        string referenceFilter,
        DateTime nowUtc,
        IReadOnlyDictionary<string, double> committed,
        NightFrontFilterOffsetThresholds thresholds,
        IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances = null)
    {
        if (thresholds == null)
        {
            throw new ArgumentNullException(nameof(thresholds));
        }

        var result = new Dictionary<string, NightFrontFilterOffsetEstimate>(StringComparer.Ordinal);
        var brackets = FindBrackets(runs, referenceFilter, thresholds);

        // the window: brackets older than the window fall out of the median, so the
        // estimate means "now" rather than an average across a week
        var cutoff = nowUtc - thresholds.Window;

        foreach (var perFilter in brackets.GroupBy(b => b.X.Filter, StringComparer.Ordinal))
        {
            double? offset = null;
            // A non-finite committed value is treated as no commitment, which turns off the
            // confirming rule and the UnconfirmedStep flag.
            if (committed != null && committed.TryGetValue(perFilter.Key, out var value) && double.IsFinite(value))
            {
                offset = value;
            }

            // every bracket inside the window, newest first; the fit uses the newest N of these
            var newestFirst = perFilter
                .Where(b => b.X.TimestampUtc >= cutoff && b.X.TimestampUtc <= nowUtc)
                .OrderByDescending(b => b.X.TimestampUtc)
                .ToList();
            result[perFilter.Key] = EstimateFilter(perFilter.Key, newestFirst, offset, thresholds,
                NightFrontFocusTolerances.Of(tolerances, perFilter.Key));
        }

        return result;
    }

    /// <summary>Full estimation with groups: the per-filter estimates <see cref="Estimate"/> returns,
    /// then, when <paramref name="groups"/> holds any parfocal grouping, each group judged against the
    /// shared focus tolerance and the confirmed judgments applied to the
    /// estimates.</summary>
    public static NightFrontFilterOffsetEstimation EstimateWithGroups(
        IEnumerable<NightFrontAutoFocusRun> runs,
        string referenceFilter,
        DateTime nowUtc,
        IReadOnlyDictionary<string, double> committed,
        NightFrontFilterOffsetThresholds thresholds,
        IReadOnlyList<NightFrontParfocalMember> groups,
        IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances = null)
    {
        var estimates = Estimate(runs, referenceFilter, nowUtc, committed, thresholds, tolerances);
        // Without groups, no parfocal judgment runs and Groups stays unset.
        if (groups == null || groups.Count == 0)
        {
            return new NightFrontFilterOffsetEstimation { Estimates = estimates };
        }

        var judged = NightFrontFilterOffsetsParfocal.Judge(groups, estimates, referenceFilter, thresholds, tolerances);
        return new NightFrontFilterOffsetEstimation
        {
            Estimates = NightFrontFilterOffsetsParfocal.ApplyConfirmed(estimates, judged, committed, thresholds, tolerances),
            Groups = judged
        };
    }

    /// <summary>Reduces one filter's brackets to its estimate. <paramref name="newestFirst"/>
    /// holds every bracket in the window; the fit uses the newest
    /// <see cref="NightFrontFilterOffsetThresholds.NewestCount"/>, less any set aside as outliers.</summary>
    internal static NightFrontFilterOffsetEstimate EstimateFilter(
        string filter,
        IReadOnlyList<NightFrontFilterOffsetBracket> newestFirst,
        double? committed,
        NightFrontFilterOffsetThresholds thresholds,
        double? focusTolerance = default)
    {
        // A negative NewestCount is clamped to zero so Take sees no negative count. With a
        // MinimumBrackets above zero, that case then reports Insufficient.
        var used = newestFirst.Take(Math.Max(0, thresholds.NewestCount)).ToList();
        if (used.Count < thresholds.MinimumBrackets)
        {
            return new NightFrontFilterOffsetEstimate
            {
                Filter = filter,
                Status = NightFrontFilterOffsetStatus.Insufficient,
                BracketsUsed = used,
                BracketsInWindow = newestFirst.Count
            };
        }

        // Confirming by the consecutive-disagreeing rule. Applied before
        // the outlier test, which may only subtract from the confirming set; never
        // applied when there is no committed value.
        var universe = used;
        var confirmed = false;
        if (thresholds.StepSizeKnown && committed.HasValue)
        {
            var committedValue = committed.Value;
            // Only the unbroken newest-first run on one side counts. For example, with committed
            // 0, maxStep 5 and offsets 8, 9, -7, the run is 8, 9, and the -7 ends it.
            var candidate = ConsecutiveDisagreeing(used, committedValue, thresholds.MaxUnconfirmedStepSteps);
            // The confirming run must also meet MinimumBrackets, so swapping the universe for it
            // never leaves too few brackets for a median.
            if (candidate.Count >= thresholds.ConfirmingBrackets && candidate.Count >= thresholds.MinimumBrackets)
            {
                universe = candidate;
                confirmed = true;
            }
        }

        // Bracket integrity: a bracket whose offset sits past the group's own spread from its median is
        // set aside and left out of the median.
        var setAside = thresholds.StepSizeKnown ? SetAsideOutliers(universe, thresholds) : new List<NightFrontFilterOffsetSetAside>();
        if (setAside.Count > 0)
        {
            // Brackets are matched by reference, so brackets with equal values stay apart.
            universe = universe
                .Where(b => !setAside.Any(s => ReferenceEquals(s.Bracket, b)))
                .ToList();
        }

        var offsets = universe.Select(b => b.Offset).ToList();
        var median = Median(offsets);
        var deviations = offsets.Select(o => Math.Abs(o - median)).ToList();
        // 1.4826 is MAD's consistency constant: the factor that turns MAD into a 1-sigma figure for a
        // normal spread. All the ratios the judgments below are built on are in units of this.
        var sigmaHat = MadToSigma * Median(deviations);

        var flags = new List<NightFrontFilterOffsetFlag>();
        if (!thresholds.StepSizeKnown)
        {
            flags.Add(NightFrontFilterOffsetFlag.StepSizeUnknown);
        }
        else
        {
            // The negated comparisons make a NaN median or spread count as flagged rather than
            // passing.
            if (!(sigmaHat <= thresholds.MaxSpreadSteps))
            {
                flags.Add(NightFrontFilterOffsetFlag.Spread);
            }

            if (!(Math.Abs(median) <= thresholds.MaxOffsetMagnitudeSteps))
            {
                flags.Add(NightFrontFilterOffsetFlag.Magnitude);
            }

            // A confirmed change is expected to depart from the committed value, so it raises no
            // UnconfirmedStep flag.
            if (!confirmed && committed.HasValue && !(Math.Abs(median - committed.Value) <= thresholds.MaxUnconfirmedStepSteps))
            {
                flags.Add(NightFrontFilterOffsetFlag.UnconfirmedStep);
            }
        }

        // This check runs even when the step size is unknown, unlike the flags above.
        if (thresholds.MaxIncrement is { } maxIncrement && !(Math.Abs(median) <= maxIncrement))
        {
            flags.Add(NightFrontFilterOffsetFlag.ExceedsMaxIncrement);
        }

        // the dead band rides along on the estimate; only an unflagged estimate
        // gets one
        var (toleranceSteps, noiseSteps, toleranceRule, commitSteps) = flags.Count > 0
            ? default((double?, double?, NightFrontToleranceRule, double?))
            : DeadBand(median, sigmaHat, universe.Count, committed, focusTolerance, false, thresholds);

        return new NightFrontFilterOffsetEstimate
        {
            Filter = filter,
            Status = flags.Count == 0 ? NightFrontFilterOffsetStatus.Ready : NightFrontFilterOffsetStatus.Flagged,
            Offset = median,
            SpreadSigma = sigmaHat,
            BracketsUsed = universe,
            SetAside = setAside,
            BracketsInWindow = newestFirst.Count,
            ConfirmedChange = confirmed,
            Flags = flags,
            FocusToleranceSteps = toleranceSteps,
            ToleranceNoiseSteps = noiseSteps,
            ToleranceRule = toleranceRule,
            CommitSteps = commitSteps
        };
    }

    /// <summary>The dead band: the focus tolerance, the noise allowance, the rule
    /// applied and the value to commit for this estimate, or all defaults when there is no usable
    /// tolerance. A committed value is held while the estimate stays within half the tolerance of it
    /// and the committed value itself lies outside that half-band; otherwise an estimate whose
    /// worst case lies within the half-band is zeroed.</summary>
    /// <param name="offset">The estimate.</param>
    /// <param name="sigmaHat">The estimate's spread, which sizes the noise allowance.</param>
    /// <param name="n">The brackets behind it, which divide the noise down to the standard error.</param>
    /// <param name="committed">The committed value, or null for a filter with none.</param>
    /// <param name="focusTolerance">The focus tolerance in control steps, or null for no dead band.</param>
    /// <param name="alreadyZero">True: only the tolerance and noise are reported, no rule applies.</param>
    /// <param name="t">The numeric framework.</param>
    internal static (double? FocusToleranceSteps, double? NoiseSteps, NightFrontToleranceRule Rule, double? CommitSteps)
        DeadBand(double offset, double sigmaHat, int n, double? committed, double? focusTolerance, bool alreadyZero,
            NightFrontFilterOffsetThresholds t)
    {
        // A null, non-finite, zero or negative tolerance, or no brackets, returns all defaults.
        // Without this, n = 0 would divide by zero in the square root below.
        if (!(focusTolerance is { } f && double.IsFinite(f) && f > 0 && n > 0))
        {
            return default;
        }

        var tolHalf = 0.5 * f;
        // The noise is the Z-scaled standard error, floored by the per-bracket noise. For example,
        // with Z 2, sigmaHat 3, a floor of 4 and 16 brackets: 2 * 4 / 4 = 2 steps.
        var noise = t.EquivalenceZ * Math.Max(sigmaHat, t.BracketNoiseSteps) / Math.Sqrt(n);

        if (alreadyZero)
        {
            return (f, noise, NightFrontToleranceRule.None, null);
        }

        // A held value must sit within half the tolerance of the estimate and differ from the
        // estimate rounded to a whole step. When the rounded estimate already equals it, holding
        // would change nothing, so the None rule is reported instead.
        var holding = committed is { } c && double.IsFinite(c) && Math.Abs(offset - c) <= tolHalf
            && Math.Round(offset, MidpointRounding.AwayFromZero) != c;
        // Holding only shields the committed value from zeroing when that value lies outside the
        // half-band. A committed value inside the band is itself near zero, so zeroing does no
        // harm there.
        var heldNow = committed is { } c2 && double.IsFinite(c2) && Math.Abs(c2) > tolHalf;

        // unless a committed value outside the band is being held, an estimate whose worst case is
        // inside the band is zeroed
        if (!(holding && heldNow) && Math.Abs(offset) + noise <= tolHalf)
        {
            return (f, noise, NightFrontToleranceRule.Zeroed, 0);
        }

        return holding
            ? (f, noise, NightFrontToleranceRule.Held, committed)
            : (f, noise, NightFrontToleranceRule.None, null);
    }

    /// <summary>Bracket integrity: the brackets whose offsets lie beyond the outlier limit from the
    /// median - the outlier factor times the larger of the MAD-based sigma and the bracket noise floor.
    /// Nothing is set aside below <see cref="NightFrontFilterOffsetThresholds.OutlierMinimumBrackets"/>.</summary>
    internal static List<NightFrontFilterOffsetSetAside> SetAsideOutliers(
        IReadOnlyList<NightFrontFilterOffsetBracket> newestFirst,
        NightFrontFilterOffsetThresholds thresholds)
    {
        if (newestFirst.Count < thresholds.OutlierMinimumBrackets)
        {
            return new List<NightFrontFilterOffsetSetAside>();
        }

        var offsets = newestFirst.Select(b => b.Offset).ToList();
        var median = Median(offsets);
        var sigmaHat = MadToSigma * Median(offsets.Select(o => Math.Abs(o - median)).ToList());
        // The noise floor keeps a tight group from setting aside brackets that differ only by
        // noise. For example, a factor of 3 with sigmaHat 0.5 and a floor of 2 gives a limit of 6.
        var limit = thresholds.OutlierFactor * Math.Max(sigmaHat, thresholds.BracketNoiseSteps);
        return SelectOutliers(newestFirst, median, limit, thresholds.MinimumBrackets);
    }

    /// <summary>The brackets past <paramref name="limit"/> from <paramref name="median"/>, largest
    /// deviation first (newest first on ties), never leaving fewer than
    /// <paramref name="minimumRemaining"/>; returned in newest-first order.</summary>
    internal static List<NightFrontFilterOffsetSetAside> SelectOutliers(
        IReadOnlyList<NightFrontFilterOffsetBracket> newestFirst,
        double median,
        double limit,
        int minimumRemaining)
    {
        var setAside = new List<NightFrontFilterOffsetSetAside>();
        if (!double.IsFinite(limit) || !double.IsFinite(median))
        {
            return setAside;
        }

        // A zero or negative budget means every bracket is needed, so none is set aside.
        var maxSetAside = newestFirst.Count - Math.Max(0, minimumRemaining);
        if (maxSetAside <= 0)
        {
            return setAside;
        }

        // The largest deviations are taken first, with ties going to the newer bracket, up to the
        // budget. The final reorder restores newest-first order.
        setAside.AddRange(newestFirst
            .Select((b, i) => (Bracket: b, Index: i, Deviation: Math.Abs(b.Offset - median)))
            .Where(c => c.Deviation > limit)
            .OrderByDescending(c => c.Deviation)
            .ThenBy(c => c.Index)
            .Take(maxSetAside)
            .OrderBy(c => c.Index)
            .Select(c => new NightFrontFilterOffsetSetAside(c.Bracket, median, c.Deviation, limit)));
        return setAside;
    }

    /// <summary>The consecutive-disagreeing rule: the longest newest-first
    /// run whose offsets sit beyond <c>maxStep</c> of the committed value, all on the same side of
    /// it. Empty when the newest bracket agrees with committed.</summary>
    internal static List<NightFrontFilterOffsetBracket> ConsecutiveDisagreeing(
        IReadOnlyList<NightFrontFilterOffsetBracket> newestFirst,
        double committed,
        double maxStep)
    {
        var run = new List<NightFrontFilterOffsetBracket>();
        var sign = 0;
        foreach (var bracket in newestFirst)
        {
            var delta = bracket.Offset - committed;
            if (!(Math.Abs(delta) > maxStep))
            {
                // A bracket within maxStep ends the run, and so does a NaN offset, because the
                // comparison is false.
                break;
            }

            var deltaSign = Math.Sign(delta);
            // A delta with sign 0 cannot reach this check, because maxStep would have had to be
            // negative.
            if (sign != 0 && deltaSign != sign)
            {
                break;
            }

            sign = deltaSign;
            run.Add(bracket);
        }

        return run;
    }

    /// <summary>Median of a non-empty list; for an even count the mean of the two central values.</summary>
    internal static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        // An empty list throws here, so callers pass at least one value. For example, 1, 3, 4, 8
        // gives (3 + 4) / 2 = 3.5.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    private static bool IsReference(NightFrontAutoFocusRun run, string referenceFilter)
    {
        return string.Equals(run.Filter, referenceFilter, StringComparison.Ordinal);
    }

    private static NightFrontFilterOffsetRefusal? Refuse(
        NightFrontAutoFocusRun before,
        NightFrontAutoFocusRun after,
        NightFrontFilterOffsetThresholds t)
    {
        // The span limit is tested first, so a long bracket reports SpanTooLong even when other
        // limits fail too.
        if (after.TimestampUtc - before.TimestampUtc > t.MaxBracketSpan)
        {
            // references far apart in time bracket something else
            return NightFrontFilterOffsetRefusal.SpanTooLong;
        }

        // A missing or non-finite temperature on either reference skips this check rather than
        // refusing.
        if (before.TemperatureC is { } a && after.TemperatureC is { } b && double.IsFinite(a) && double.IsFinite(b)
            && Math.Abs(b - a) > t.MaxBracketTemperatureDeltaC)
        {
            // the focus may have moved with the temperature
            return NightFrontFilterOffsetRefusal.TemperatureChanged;
        }

        // The negated comparison refuses a NaN position difference as well.
        if (t.StepSizeKnown && !(Math.Abs(after.Position - before.Position) <= t.MaxReferenceDisagreementSteps))
        {
            // the two references disagree with each other
            return NightFrontFilterOffsetRefusal.ReferenceDisagrees;
        }

        return null;
    }
}
