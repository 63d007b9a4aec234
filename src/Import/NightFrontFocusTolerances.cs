using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// One filter's derived focus tolerance: the median tau of its <see cref="Fits"/> newest fits of kind
    /// <see cref="FitKind"/>.
    /// </summary>
    public sealed class NightFrontFocusTolerance
    {
        /// <summary>
        /// Values are stored as given. PerFilter only builds entries from at least the minimum
        /// number of fits, but Of still checks Steps.
        /// </summary>
        public NightFrontFocusTolerance(string filter, double steps, int fits, string fitKind)
        {
            Filter = filter;
            Steps = steps;
            Fits = fits;
            FitKind = fitKind;
        }

        public string Filter { get; }

        public double Steps { get; }

        public int Fits { get; }

        public string FitKind { get; }
    }

    /// <summary>
    /// The per-filter focus-tolerance derivation from the recorded autofocus runs' curve fits.
    /// </summary>
    public static class NightFrontFocusTolerances
    {
        /// <summary>
        /// The per-filter tolerances over a run list: for each filter, the median tau of its newest fits of the
        /// newest run's fit kind within the window that reach the minimum R². A filter with fewer than
        /// <see cref="NightFrontFilterOffsetThresholds.FocusToleranceMinimumFits"/> such fits gets no tolerance.
        /// </summary>
        public static Dictionary<string, NightFrontFocusTolerance> PerFilter(
            IEnumerable<NightFrontAutoFocusRun> runs, DateTime nowUtc)
        {
            // Keys are ordinal, so filter names that differ only in case are separate filters. The
            // GroupBy below uses the same comparer.
            var tolerances = new Dictionary<string, NightFrontFocusTolerance>(StringComparer.Ordinal);
            if (runs is null)
            {
                return tolerances;
            }

            // The window is closed at both ends, so runs stamped after nowUtc are excluded as
            // well.
            var cutoff = nowUtc - TimeSpan.FromDays(NightFrontFilterOffsetThresholds.FocusToleranceWindowDays);
            // Runs with a null filter or no fit kind are dropped before grouping. An empty filter
            // name is kept as its own group.
            var reachable = runs.Where(r => r is not null && r.Filter is not null && !string.IsNullOrEmpty(r.FitKind) &&
                r.TimestampUtc >= cutoff && r.TimestampUtc <= nowUtc).ToList();
            foreach (var byName in reachable.GroupBy(r => r.Filter, StringComparer.Ordinal))
            {
                // Newest first, so the first element sets the kind and Take keeps the newest fits.
                var perFit = byName.OrderByDescending(r => r.TimestampUtc).ToList();
                var kind = perFit[0].FitKind!;
                // Runs of another kind, runs with a null or low R², and runs whose parameters give
                // no tau are filtered out before Take. The 20 taken are therefore 20 usable taus,
                // not 20 runs.
                var taus = (from r in perFit
                    where string.Equals(r.FitKind, kind, StringComparison.Ordinal) &&
                        r.FitRSquared is >= NightFrontFilterOffsetThresholds.FocusToleranceMinimumRSquared
                    select TauOf(r)).Where(t => t.HasValue).Select(t => t!.Value)
                    .Take(NightFrontFilterOffsetThresholds.FocusToleranceNewestFits).ToList();
                // A filter with too few taus gets no entry at all, so Of returns null for it.
                if (taus.Count >= NightFrontFilterOffsetThresholds.FocusToleranceMinimumFits)
                {
                    tolerances[byName.Key] = new NightFrontFocusTolerance(byName.Key,
                        NightFrontFilterOffsetsEstimator.Median(taus), taus.Count, kind);
                }
            }

            return tolerances;
        }

        /// <summary>
        /// One run's focus tolerance from its fit parameters, or null when a parameter is missing or the parameters
        /// give none.
        /// </summary>
        internal static double? TauOf(NightFrontAutoFocusRun run)
        {
            // A missing A, B or D gives no tau rather than a default.
            if (run.FitA is not { } a || run.FitB is not { } b || run.FitD is not { } d)
            {
                return null;
            }

            return NightFrontFilterOffsetThresholds.FocusTolerance(a, b, d,
                NightFrontFilterOffsetThresholds.FocusToleranceGrowth);
        }

        /// <summary>
        /// One filter's derived tolerance in steps, or null when the filter has no finite positive tolerance.
        /// </summary>
        public static double? Of(IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances, string filter)
        {
            // A null dictionary, null filter, absent or null entry, and a NaN, infinite, zero or
            // negative Steps value all read as no tolerance.
            if (filter is null || tolerances is null || !tolerances.TryGetValue(filter, out var tolerance) ||
                tolerance is null ||
                !double.IsFinite(tolerance.Steps) || !(tolerance.Steps > 0))
            {
                return null;
            }

            return tolerance.Steps;
        }
    }
}
