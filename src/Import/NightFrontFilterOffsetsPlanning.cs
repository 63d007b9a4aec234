using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Planning helpers for the offset evening. They decide which in-use
    /// filters to measure and in which order, how long an autofocus is
    /// expected to take, and the evening twilight deadline.
    /// </summary>
    public static class NightFrontFilterOffsetsPlanning
    {
        // Deliberately conservative floors: no planning in bright twilight,
        // and the AF duration only trusts at least 3 of the last 20 attempts.
        public const double DaylightFloorSunAltitudeDeg = -6.0;
        /// <summary>
        /// Minimum recorded autofocus attempts before the P75 trusts its own
        /// data; below this the expectation falls back to
        /// <see cref="DefaultAutoFocusP75"/> (5 min).
        /// </summary>
        public const int MinimumAttemptsForP75 = 3;
        public const int AttemptsForP75 = 20;
        public static readonly TimeSpan DefaultAutoFocusP75 = TimeSpan.FromMinutes(5);
        public const int OpeningBracketP75Multiple = 3;
        public const int NextFilterP75Multiple = 2;
        public const int DefaultRefreshDays = 7;

        /// <summary>
        /// The AF-duration expectation: P75 of the most recent
        /// (<see cref="AttemptsForP75"/>) completed or failed attempts with a
        /// positive, finite duration inside <paramref name="window"/> before
        /// <paramref name="nowUtc"/>. With fewer than
        /// <see cref="MinimumAttemptsForP75"/> attempts the result is
        /// <see cref="DefaultAutoFocusP75"/>.
        /// </summary>
        public static TimeSpan AutoFocusP75(
            IEnumerable<NightFrontAutoFocusAttempt> attempts,
            DateTime nowUtc,
            TimeSpan window)
        {
            // Recency picks which attempts count: the newest 20 inside the window. Only then are
            // their durations sorted, so the percentile ranks by duration and not by time. Null
            // attempts and any other outcome string are ignored.
            var recent = (attempts ?? Enumerable.Empty<NightFrontAutoFocusAttempt>())
                .Where(a => a != null
                            && (a.Outcome == "completed"
                                || a.Outcome == "failed")
                            && double.IsFinite(a.DurationSeconds)
                            && a.DurationSeconds > 0
                            && a.TimestampUtc >= nowUtc - window
                            // Future timestamps are rejected.
                            && a.TimestampUtc <= nowUtc)
                .OrderByDescending(a => a.TimestampUtc)
                .Take(AttemptsForP75)
                .Select(a => a.DurationSeconds)
                .OrderBy(d => d)
                .ToList();
            // Too little data gives the fixed 5-minute default, not a percentile of one or two
            // samples.
            if (recent.Count < MinimumAttemptsForP75) return DefaultAutoFocusP75;
            // Nearest-rank P75 over durations sorted ascending. With 3 attempts, ceil(2.25) − 1 =
            // 2 picks the longest. With 4, ceil(3.0) − 1 = 2 picks the third. With 20, ceil(15.0)
            // − 1 = 14 picks the 15th.
            int index = (int)Math.Ceiling(0.75 * recent.Count) - 1;
            return TimeSpan.FromSeconds(recent[Math.Max(0, index)]);
        }

        /// <summary>
        /// Ranks <paramref name="inUseFilters"/> (reference excluded) by their
        /// accepted brackets inside the thresholds' window. Order: fewest such
        /// brackets, then oldest newest bracket, then input order.
        /// </summary>
        /// <param name="confirmedGroups">
        /// Confirmed parfocal groups (<see cref="ConfirmedGroups"/>): members of
        /// one group share a focuser, so only the first member in the rotation
        /// is queued and the rest are dropped.
        /// Null/empty: every filter ranks on its own.
        /// </param>
        public static List<string> RotationOrder(
            IReadOnlyList<string> inUseFilters,
            IEnumerable<NightFrontAutoFocusRun> runs,
            IEnumerable<NightFrontFilterOffsetCommit> history,
            string referenceFilter,
            DateTime nowUtc,
            NightFrontFilterOffsetThresholds thresholds,
            IReadOnlyList<IReadOnlyCollection<string>> confirmedGroups = null)
        {
            if (thresholds == null) throw new ArgumentNullException(nameof(thresholds));
            // Brackets count only inside [now − Window, now], so brackets stamped in the future do
            // not lower a filter's priority.
            var cutoff = nowUtc - thresholds.Window;
            var byFilter = AcceptedBrackets(runs, history, referenceFilter, thresholds)
                .Where(b => b.X.TimestampUtc >= cutoff && b.X.TimestampUtc <= nowUtc)
                .GroupBy(b => b.X.Filter, StringComparer.Ordinal)
                // Per filter: bracket count and newest bracket timestamp.
                .ToDictionary(g => g.Key,
                    g => (Count: g.Count(), Timestamp: g.Max(b => b.X.TimestampUtc)), StringComparer.Ordinal);
            // A filter with no bracket in the window ranks as count 0 with DateTime.MinValue, so
            // unmeasured filters always come first. Index is taken after Distinct, so a repeated
            // name keeps its first position as the final tie-break. Null, empty and reference
            // names are dropped.
            var ranked = (inUseFilters ?? Array.Empty<string>())
                .Where(f => !string.IsNullOrEmpty(f) && !NightFrontFilterOffsetsCommitRules.SameFilter(f, referenceFilter))
                .Distinct(StringComparer.Ordinal)
                .Select((f, i) => (Filter: f, Index: i,
                                   Measured: byFilter.TryGetValue(f, out var m) ? m : (Count: 0, Timestamp: DateTime.MinValue)))
                .OrderBy(x => x.Measured.Count)
                .ThenBy(x => x.Measured.Timestamp)
                .ThenBy(x => x.Index)
                .Select(x => x.Filter)
                .ToList();

            // Without confirmed groups the ranking is returned unchanged.
            if (confirmedGroups == null || confirmedGroups.Count == 0) return ranked;
            // One member per parfocal group: the first (most-preferred) member
            // stands for the shared focuser; later members are dropped.
            // Ungrouped filters are unaffected.
            var queuedGroups = new HashSet<int>();
            var deduped = new List<string>();
            foreach (var filter in ranked)
            {
                int groupIndex = -1;
                // A filter listed in several groups belongs to the first group that contains it.
                for (int i = 0; i < confirmedGroups.Count; i++)
                {
                    if (confirmedGroups[i] != null
                        && confirmedGroups[i].Contains(filter, StringComparer.Ordinal))
                    {
                        groupIndex = i;
                        break;
                    }
                }
                // Add returns false once the group already has a queued member. Since ranked is in
                // priority order, only the group's highest-ranked member survives.
                if (groupIndex < 0 || queuedGroups.Add(groupIndex)) deduped.Add(filter);
            }
            return deduped;
        }

        /// <summary>
        /// The observing-night pin of a timestamp, using
        /// <see cref="NightFrontMetadataPaths.ObservingNight"/>.
        /// </summary>
        public static DateTime ObservingNightOf(DateTime utc)
        {
            // Truncated to the date so nights compare as whole days.
            return NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(utc)).Date;
        }

        /// <summary>
        /// One <see cref="RotationOrder"/> pass with the refresh cadence: a
        /// group (an ungrouped filter is its own group) stays in the order when
        /// any member lacks a ready evaluation against the selected reference,
        /// when it has no accepted bracket, or when its newest bracket's night
        /// plus <paramref name="refreshDays"/> has been reached. Otherwise it is
        /// held out, and <see cref="DueResult.NextDueNight"/> is the earliest
        /// night any held-out group becomes due.
        /// <paramref name="refreshDays"/> ≤ 0 disables the gate.
        /// </summary>
        public static DueResult DueFilters(
            IReadOnlyList<string> inUseFilters,
            IEnumerable<NightFrontAutoFocusRun> runs,
            IEnumerable<NightFrontFilterOffsetCommit> history,
            IEnumerable<NightFrontFilterOffsetFilterStatus> statuses,
            string referenceFilter,
            DateTime nowUtc,
            NightFrontFilterOffsetThresholds thresholds,
            IReadOnlyList<IReadOnlyCollection<string>> confirmedGroups,
            int refreshDays)
        {
            var ordered = RotationOrder(inUseFilters, runs, history, referenceFilter, nowUtc, thresholds, confirmedGroups);
            // Gate off: the full rotation order is returned and NextDueNight stays null.
            if (refreshDays <= 0)
            {
                return new DueResult { Order = ordered };
            }

            var tonight = ObservingNightOf(nowUtc);

            // Both signals per filter: an evaluated result and an accepted
            // bracket. Brackets come off the same candidate set the rotation
            // uses.
            var newest = NewestBracketByFilter(runs, history, referenceFilter, thresholds);
            // Most recent evaluated result per filter that is "ready" against
            // the selected reference.
            var evaluated = new HashSet<string>((statuses ?? Enumerable.Empty<NightFrontFilterOffsetFilterStatus>())
                .Where(s => s?.Filter != null)
                .GroupBy(s => s.Filter, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(s => s.EvaluatedUtc).First())
                .Where(s => s.Status == "ready"
                            && NightFrontFilterOffsetsCommitRules.SameFilter(s.ReferenceFilter, referenceFilter))
                .Select(s => s.Filter), StringComparer.Ordinal);

            // Each group is due when any member is due, and contributes the
            // next night its newest bracket falls due.
            var inUse = (inUseFilters ?? Array.Empty<string>())
                .Where(f => !string.IsNullOrEmpty(f) && !NightFrontFilterOffsetsCommitRules.SameFilter(f, referenceFilter))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var mandatoryMembers = new HashSet<string>(StringComparer.Ordinal);
            DateTime? nextDue = null;
            var seenInGroups = new HashSet<string>(StringComparer.Ordinal);
            foreach (var filter in inUse)
            {
                // Members of a group already handled are skipped, so each group is judged once.
                if (seenInGroups.Contains(filter)) continue;
                var members = new List<string> { filter };
                if (confirmedGroups != null)
                {
                    var group = confirmedGroups.FirstOrDefault(g => g != null && g.Contains(filter, StringComparer.Ordinal));
                    // Only in-use members of the group take part. A declared member not in use can
                    // neither make the group due nor hold it out.
                    if (group != null) members = inUse.Where(f => group.Contains(f, StringComparer.Ordinal)).ToList();
                }
                foreach (var m in members) seenInGroups.Add(m);
                // One member without a ready evaluation against this reference makes the whole
                // group due.
                bool groupDue = !members.All(evaluated.Contains);
                // The group's newest bracket across members sets its due night. For example,
                // newest on night 3 with refreshDays 7 gives due night 10, which is due when
                // tonight ≥ 10.
                DateTime? groupDueNight = members.Where(newest.ContainsKey).Select(m => (DateTime?)newest[m])
                                                 .Max() is { } newestInGroup
                    ? ObservingNightOf(newestInGroup).AddDays(refreshDays)
                    : null;
                // Due when unevaluated, never bracketed, or its refresh night has arrived.
                // Everything else is held out.
                if (groupDue || !groupDueNight.HasValue || groupDueNight.Value <= tonight)
                {
                    foreach (var m in members) mandatoryMembers.Add(m);
                    continue;
                }
                // Keeps the earliest due night among held-out groups only.
                if (!nextDue.HasValue || groupDueNight.Value < nextDue.Value) nextDue = groupDueNight.Value;
            }

            return new DueResult
            {
                Order = ordered.Where(mandatoryMembers.Contains).ToList(),
                NextDueNight = nextDue,
            };
        }

        /// <summary>
        /// The confirmed groups for the selected reference: a stored group
        /// counts when it is confirmed, refers to the selected reference, and
        /// its stored member set equals the currently declared members of that
        /// group exactly. Each result lists the members in declaration order.
        /// </summary>
        public static List<IReadOnlyCollection<string>> ConfirmedGroups(
            IEnumerable<NightFrontFilterOffsetGroupStatus> stored,
            IReadOnlyList<NightFrontParfocalMember> declared,
            string referenceFilter)
        {
            var groups = new List<IReadOnlyCollection<string>>();
            // Null stored or no declared members yields no confirmed groups.
            if (stored == null || declared == null || declared.Count == 0) return groups;
            foreach (var status in stored.Where(s =>
                         s != null && s.Confirmed && s.Members != null
                         && NightFrontFilterOffsetsCommitRules.SameFilter(s.ReferenceFilter, referenceFilter)))
            {
                // Current members come in declaration order. This list, not the stored set, is
                // what is returned.
                var current = declared.Where(m => m.Group == status.Group).Select(m => m.Filter).ToList();
                // Null stored names are dropped before comparing.
                var storedSet = new HashSet<string>(status.Members.Where(m => m != null), StringComparer.Ordinal);
                // Any added or removed member breaks confirmation. For example, stored {A, B}
                // against declared A, B, C is rejected. A declared group with no members is
                // skipped.
                if (current.Count > 0 && storedSet.SetEquals(current)) groups.Add(current);
            }
            return groups;
        }

        /// <summary>
        /// The profile's filters named by the targets that are not complete
        /// and not disabled, minus the reference.
        /// </summary>
        public static List<string> InUseFilters(
            IEnumerable<NightFrontConfigTarget> targets,
            IEnumerable<string> profileFilters,
            string referenceFilter)
        {
            var namedFilters = new HashSet<string>((targets ?? Enumerable.Empty<NightFrontConfigTarget>())
                .Where(t => t != null && !t.IsComplete && (!t.IsActive || t.Enabled))
                .SelectMany(t => t.Filters)
                .Where(r => !string.IsNullOrWhiteSpace(r?.Filter))
                .Select(r => r.Filter.Trim()), StringComparer.Ordinal);
            // The result follows profile order. Profile names are matched as given against the
            // trimmed target names.
            return (profileFilters ?? Enumerable.Empty<string>())
                .Where(f => f != null && namedFilters.Contains(f)
                            && !NightFrontFilterOffsetsCommitRules.SameFilter(f, referenceFilter))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Default finish deadline for the offset evening (UTC, null plus a
        /// reason when there is no usable window): the evening twilight window
        /// runs Sun −12° → −18°.
        /// </summary>
        public static DateTime? DefaultDeadlineUtc(
            DateTime nowUtc,
            DateTime? minus12Utc,
            DateTime? minus18Utc,
            double sunAltitudeNowDeg,
            out string why)
        {
            if (!minus18Utc.HasValue || !minus12Utc.HasValue)
            {
                // Either missing crossing means no window. The current altitude only chooses
                // between the polar-night and never-dark messages.
                why = sunAltitudeNowDeg <= -18
                    ? "the Sun stays below −18° all through this evening (polar night), so there is no evening twilight window; set the instruction's budget in minutes to run anyway"
                    : "the Sun does not get down to −18° tonight, so there is no evening twilight window; set the instruction's budget in minutes to run anyway";
                return null;
            }
            // Checked before brightness, so a passed window is reported even if the Sun is also
            // high.
            if (nowUtc >= minus18Utc.Value)
            {
                why = $"the evening twilight window (Sun −12° → −18°) last ended at {minus18Utc.Value.ToLocalTime():g}, and by default the instruction measures only in the EVENING window, never morning twilight; set the instruction's budget in minutes to run outside it";
                return null;
            }
            // Above −6° no deadline is given, even though the −12° crossing is still ahead.
            if (sunAltitudeNowDeg > DaylightFloorSunAltitudeDeg)
            {
                why = "the Sun is at " + sunAltitudeNowDeg.ToString("0.#", CultureInfo.InvariantCulture)
                    + "°, too bright to autofocus; put the template's Wait for Sun Altitude before this instruction";
                return null;
            }
            // Budget is the window length. For −12° at 20:00 and −18° at 20:40 it is 40 min.
            var budget = minus18Utc.Value - minus12Utc.Value;
            // Deadline is the earlier of now + budget and the −18° crossing. With the 40 min
            // example, starting at 19:50 gives 20:30, and starting at 20:10 is capped at 20:40.
            var deadline = nowUtc + budget < minus18Utc.Value ? nowUtc + budget : minus18Utc.Value;
            why = nowUtc < minus12Utc.Value
                ? $"started before the Sun reached −12° (at {minus12Utc.Value.ToLocalTime():t}), so the budget is the twilight window's length ({budget.TotalMinutes:0} min) from now"
                : $"the evening twilight window ends at {minus18Utc.Value.ToLocalTime():t} (Sun −18°)";
            return deadline;
        }

        /// <summary>
        /// Accepted brackets of the committing rule. Kept as whole brackets,
        /// not just newest timestamps, so the rotation order can count them
        /// per filter too.
        /// </summary>
        public static List<NightFrontFilterOffsetBracket> AcceptedBrackets(
            IEnumerable<NightFrontAutoFocusRun> runs,
            IEnumerable<NightFrontFilterOffsetCommit> history,
            string referenceFilter,
            NightFrontFilterOffsetThresholds thresholds)
        {
            // Runs pass the commit rule first, so brackets come from the same candidates that
            // committing would use.
            var effective = NightFrontFilterOffsetsCommitRules.RunsForAutoCommit(runs, referenceFilter, history);
            return NightFrontFilterOffsetsEstimator.FindBrackets(effective, referenceFilter, thresholds, null);
        }

        /// <summary>Newest accepted-bracket timestamp per filter (gate input).</summary>
        public static Dictionary<string, DateTime> NewestBracketByFilter(
            IEnumerable<NightFrontAutoFocusRun> runs,
            IEnumerable<NightFrontFilterOffsetCommit> history,
            string referenceFilter,
            NightFrontFilterOffsetThresholds thresholds)
        {
            // All accepted brackets count here, with no time window.
            return AcceptedBrackets(runs, history, referenceFilter, thresholds)
                .GroupBy(b => b.X.Filter, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Max(b => b.X.TimestampUtc), StringComparer.Ordinal);
        }

        /// <summary>Result of the cadence-aware planning pass.</summary>
        public sealed class DueResult
        {
            /// <summary>Filters due this evening, in rotation order.</summary>
            public List<string> Order { get; init; } = new List<string>();

            /// <summary>
            /// Earliest observing night any currently-gated-out filter next
            /// becomes due; null when nothing is pending (or the gate is off).
            /// </summary>
            public DateTime? NextDueNight { get; init; }
        }
    }
}
