using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// The judgment's dimensioned limits, derived once from one autofocus step size. Every dimensioned limit is a
    /// multiple of <see cref="AutoFocusStepSize"/>, so a step size that is not known leaves those limits NaN.
    /// </summary>
    public sealed record NightFrontFilterOffsetThresholds
    {
        /// <summary>Bracket-agreement limit per step size.</summary>
        public const double ReferenceDisagreementPerStepSize = 0.5;

        /// <summary>Spread warn limit per step size.</summary>
        public const double SpreadPerStepSize = 0.25;

        /// <summary>Unconfirmed-step limit per step size.</summary>
        public const double UnconfirmedStepPerStepSize = 0.25;

        /// <summary>Offset magnitude limit per step size.</summary>
        public const double OffsetMagnitudePerStepSize = 1d;

        /// <summary>Bracket noise per step size.</summary>
        public const double BracketNoisePerStepSize = 0.175;

        /// <summary>Default outlier rejection factor.</summary>
        public const double OutlierRejectionFactor = 3d;

        /// <summary>Default minimum number of brackets before outliers are rejected.</summary>
        public const int OutlierRejectionMinimumBrackets = 4;

        /// <summary>Default z value for the parfocal equivalence test.</summary>
        public const double ParfocalEquivalenceZ = 1.645;

        /// <summary>A fit's growth allowance used when deriving the focus tolerance.</summary>
        public const double FocusToleranceGrowth = 0.05;

        /// <summary>Focus-tolerance evidence: the newest fits per filter.</summary>
        public const int FocusToleranceNewestFits = 20;

        /// <summary>Minimum fits before a filter's focus tolerance exists at all.</summary>
        public const int FocusToleranceMinimumFits = 5;

        /// <summary>Minimum R² a fit must reach to count as evidence.</summary>
        public const double FocusToleranceMinimumRSquared = 0.95;

        /// <summary>How many days back the focus-tolerance fits are looked for.</summary>
        public const int FocusToleranceWindowDays = 90;

        /// <summary>Parfocal tolerance as a multiple of the derived focus tolerance.</summary>
        public const double ParfocalTolerancePerFocusTolerance = 0.5;

        /// <summary>Dead band as a multiple of the derived focus tolerance.</summary>
        public const double DeadBandPerFocusTolerance = 0.5;

        /// <summary>
        /// The thresholds for one step size and an optional focuser maximum increment. An unknown step size leaves
        /// <see cref="AutoFocusStepSize"/> at zero and every dimensioned limit NaN; a maximum increment that is not
        /// finite and positive is dropped.
        /// </summary>
        public static NightFrontFilterOffsetThresholds For(double autoFocusStepSize, double? maxIncrement = null)
        {
            // An unknown step size (zero, negative, NaN or infinite) becomes NaN here, so every
            // product below is NaN. Any comparison against a NaN limit is false, so no limit can
            // pass by accident.
            var known = IsKnownStepSize(autoFocusStepSize);
            var stepSize = known ? autoFocusStepSize : double.NaN;
            // The step size is stored as zero rather than NaN, so StepSizeKnown reports false.
            // With a step size of 100 the limits come out as agreement 50, spread 25, unconfirmed
            // step 25, magnitude 100 and bracket noise 17.5.
            return new NightFrontFilterOffsetThresholds
            {
                AutoFocusStepSize = known ? autoFocusStepSize : 0d,
                MaxIncrement = maxIncrement is { } increment && double.IsFinite(increment) && increment > 0d ? increment : null,
                MaxReferenceDisagreementSteps = ReferenceDisagreementPerStepSize * stepSize,
                MaxSpreadSteps = SpreadPerStepSize * stepSize,
                MaxUnconfirmedStepSteps = UnconfirmedStepPerStepSize * stepSize,
                MaxOffsetMagnitudeSteps = OffsetMagnitudePerStepSize * stepSize,
                BracketNoiseSteps = BracketNoisePerStepSize * stepSize,
            };
        }

        /// <summary>The thresholds for one step size and the newest recorded focuser maximum increment.</summary>
        public static NightFrontFilterOffsetThresholds FromRecorded(double autoFocusStepSize, IEnumerable<NightFrontFocuserSession> sessions)
        {
            // The int? increment widens to double?, so a null from NewestMaxIncrement stays null.
            return For(autoFocusStepSize, NewestMaxIncrement(sessions));
        }

        /// <summary>The newest session's positive maximum increment, or null when no session records one.</summary>
        public static int? NewestMaxIncrement(IEnumerable<NightFrontFocuserSession> sessions)
        {
            // A null sequence counts as empty, and null sessions are skipped. FirstOrDefault on
            // int? yields null when no session has a positive increment. OrderByDescending is
            // stable, so among sessions with equal StartUtc the first one enumerated wins.
            return (sessions ?? Enumerable.Empty<NightFrontFocuserSession>())
                .Where(s => s?.MaxIncrement is > 0)
                .OrderByDescending(s => s.StartUtc)
                .Select(s => s.MaxIncrement)
                .FirstOrDefault();
        }

        /// <summary>Whether a step size is finite and positive.</summary>
        public static bool IsKnownStepSize(double stepSize)
        {
            // Rejects NaN, both infinities, zero and negatives.
            return double.IsFinite(stepSize) && stepSize > 0d;
        }

        /// <summary>
        /// The focus tolerance of a fit with parameters <paramref name="a"/>, <paramref name="b"/> and
        /// <paramref name="d"/> for growth allowance <paramref name="p"/>, or null when the parameters give none.
        /// </summary>
        public static double? FocusTolerance(double a, double b, double d, double p)
        {
            if (!double.IsFinite(a) || !double.IsFinite(b) || !double.IsFinite(d) || !double.IsFinite(p))
            {
                return null;
            }

            // a must be positive because it is the divisor below. a + d is the curve's value at
            // its vertex and must also be positive for a relative growth to mean anything.
            if (a <= 0d || b <= 0d || a + d <= 0d)
            {
                return null;
            }

            // The result is the distance from the vertex at which a·sqrt(1 + (x/b)²) + d reaches
            // (1 + p) times its minimum a + d. For example, a = 1, b = 100, d = 1 and p = 0.05
            // give ratio (1.05·2 − 1)/1 = 1.1, so the tolerance is 100·sqrt(0.21) ≈ 45.8.
            var ratio = ((1d + p) * (a + d) - d) / a;
            // ratio − 1 equals p(a + d)/a, so with the guards above it exceeds 1 only when p > 0.
            // The negated form also rejects NaN. A ratio of exactly 1 would give a zero tolerance,
            // which is also rejected.
            if (!(ratio > 1d))
            {
                return null;
            }

            var tolerance = b * Math.Sqrt(ratio * ratio - 1d);
            // A very large ratio can overflow ratio * ratio to infinity.
            if (!double.IsFinite(tolerance))
            {
                return null;
            }

            return tolerance;
        }

        /// <summary>The autofocus step size the limits derive from; zero when not known.</summary>
        public double AutoFocusStepSize { get; init; }

        /// <summary>Whether <see cref="AutoFocusStepSize"/> is finite and positive.</summary>
        public bool StepSizeKnown => IsKnownStepSize(AutoFocusStepSize);

        /// <summary>The focuser's maximum increment, when known.</summary>
        public double? MaxIncrement { get; init; }

        /// <summary>The largest span between a bracket's first and last runs, 20 min by default.</summary>
        public TimeSpan MaxBracketSpan { get; init; } = TimeSpan.FromMinutes(20);

        /// <summary>The largest temperature span within a bracket, 1 degree C by default.</summary>
        public double MaxBracketTemperatureDeltaC { get; init; } = 1.0;

        /// <summary>Bracket-agreement limit, in focus steps.</summary>
        public double MaxReferenceDisagreementSteps { get; init; } = double.NaN;

        /// <summary>The window of runs considered, 90 days by default.</summary>
        public TimeSpan Window { get; init; } = TimeSpan.FromDays(90);

        /// <summary>Maximum number of newest runs read for one estimation.</summary>
        public int NewestCount { get; init; } = 8;

        /// <summary>Minimum number of brackets for an estimate.</summary>
        public int MinimumBrackets { get; init; } = 3;

        /// <summary>Spread warn limit, in focus steps.</summary>
        public double MaxSpreadSteps { get; init; } = double.NaN;

        /// <summary>Offset magnitude limit, in focus steps.</summary>
        public double MaxOffsetMagnitudeSteps { get; init; } = double.NaN;

        /// <summary>Unconfirmed-step limit, in focus steps.</summary>
        public double MaxUnconfirmedStepSteps { get; init; } = double.NaN;

        /// <summary>Brackets that must agree before a change is called confirmed.</summary>
        public int ConfirmingBrackets { get; init; } = 3;

        /// <summary>Bracket noise, in focus steps.</summary>
        public double BracketNoiseSteps { get; init; } = double.NaN;

        /// <summary>Outlier rejection factor.</summary>
        public double OutlierFactor { get; init; } = OutlierRejectionFactor;

        /// <summary>Minimum number of brackets before outliers are rejected.</summary>
        public int OutlierMinimumBrackets { get; init; } = OutlierRejectionMinimumBrackets;

        /// <summary>The z value for the parfocal equivalence test.</summary>
        public double EquivalenceZ { get; init; } = ParfocalEquivalenceZ;

        /// <summary>The parfocal tolerance, in focus steps: the spread limit.</summary>
        public double ParfocalToleranceSteps => MaxSpreadSteps;
    }
}
