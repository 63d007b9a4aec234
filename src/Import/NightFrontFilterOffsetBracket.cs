using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Three consecutive focus runs: the run <see cref="X"/> between the runs before and after it, and the offset
    /// measured for it.
    /// </summary>
    public sealed class NightFrontFilterOffsetBracket
    {
        /// <summary>
        /// The runs and the offset are stored as given. Nothing here checks for null or that
        /// Before, X and After are in time order; keeping that order is up to the caller.
        /// </summary>
        public NightFrontFilterOffsetBracket(
            NightFrontAutoFocusRun before, NightFrontAutoFocusRun x, NightFrontAutoFocusRun after, double offset)
        {
            Before = before;
            X = x;
            After = after;
            Offset = offset;
        }

        public NightFrontAutoFocusRun Before { get; }

        public NightFrontAutoFocusRun X { get; }

        public NightFrontAutoFocusRun After { get; }

        public double Offset { get; }
    }

    /// <summary>One bracket set aside from an estimate: the bracket itself, the median, how far it was, and the limit.</summary>
    public sealed class NightFrontFilterOffsetSetAside
    {
        /// <summary>
        /// Stored as given. Nothing here checks that DistanceSteps exceeds LimitSteps or that the
        /// values are finite.
        /// </summary>
        public NightFrontFilterOffsetSetAside(NightFrontFilterOffsetBracket bracket, double medianSteps, double distanceSteps, double limitSteps)
        {
            Bracket = bracket;
            MedianSteps = medianSteps;
            DistanceSteps = distanceSteps;
            LimitSteps = limitSteps;
        }

        public NightFrontFilterOffsetBracket Bracket { get; }

        public double MedianSteps { get; }

        public double DistanceSteps { get; }

        public double LimitSteps { get; }
    }

    /// <summary>
    /// One filter's offset estimate: its status, offset, the brackets that informed it and those set aside.
    /// </summary>
    public sealed class NightFrontFilterOffsetEstimate
    {
        /// <summary>
        /// The default is null despite the non-nullable type, so Filter is null until an
        /// initializer sets it.
        /// </summary>
        public string Filter { get; init; } = null!;

        public NightFrontFilterOffsetStatus Status { get; init; }

        /// <summary>The filter's offset in focus steps; null when not computed.</summary>
        public double? Offset { get; init; }

        public double? SpreadSigma { get; init; }

        public int BracketsInWindow { get; init; }

        public bool ConfirmedChange { get; init; }

        /// <summary>The parfocal group this filter belongs to, or null.</summary>
        public int? ParfocalGroup { get; init; }

        /// <summary>The filter's derived focus tolerance in steps, null when it has none.</summary>
        public double? FocusToleranceSteps { get; init; }

        /// <summary>The tolerance's own noise half-width in steps.</summary>
        public double? ToleranceNoiseSteps { get; init; }

        /// <summary>Which rule drove this filter's tolerance.</summary>
        public NightFrontToleranceRule ToleranceRule { get; init; }

        /// <summary>The commit amount, when one applies, else null.</summary>
        public double? CommitSteps { get; init; }

        /// <summary>The amount to commit: <see cref="CommitSteps"/> when present, else the estimated offset.</summary>
        public double? ValueToCommit => CommitSteps ?? Offset;

        /// <summary>The brackets that informed this filter's offset.</summary>
        public IReadOnlyList<NightFrontFilterOffsetBracket> BracketsUsed { get; init; } = Array.Empty<NightFrontFilterOffsetBracket>();

        /// <summary>The brackets set aside, each with its median, distance and limit.</summary>
        public IReadOnlyList<NightFrontFilterOffsetSetAside> SetAside { get; init; } = Array.Empty<NightFrontFilterOffsetSetAside>();

        /// <summary>The flags raised for this estimate; empty, not null, when the estimate is clean.</summary>
        public IReadOnlyList<NightFrontFilterOffsetFlag> Flags { get; init; } = Array.Empty<NightFrontFilterOffsetFlag>();
    }

    /// <summary>Every filter's estimate from one call, plus the parfocal group judgments.</summary>
    public sealed class NightFrontFilterOffsetEstimation
    {
        /// <summary>
        /// Keys are ordinal, matching the focus-tolerance dictionary, so lookups between the two
        /// agree on filter-name case.
        /// </summary>
        public Dictionary<string, NightFrontFilterOffsetEstimate> Estimates { get; init; } = new(StringComparer.Ordinal);

        /// <summary>The parfocal group judgments.</summary>
        public IReadOnlyList<NightFrontParfocalGroupJudgment> Groups { get; init; } = Array.Empty<NightFrontParfocalGroupJudgment>();
    }
}
