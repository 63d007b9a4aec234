using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// One test frame of the exposure ladder as the ladder kept it: its length, the host's and the
    /// comparisons' peaks (fractions of the full scale) and the governing peak it was judged by.
    /// </summary>
    public sealed class NightFrontTransitRung {
        public int ExposureSeconds { get; init; }

        public double? HostPeak { get; init; }

        /// <summary>Index for index with the comparison stars; null where one was not measured.</summary>
        public IReadOnlyList<double?> ComparisonPeaks { get; init; } = Array.Empty<double?>();

        /// <summary>The brightest of the host and the checked comparisons when the frame was shot; null when unmeasured.</summary>
        public double? PeakFraction { get; init; }

        public bool UnderCeiling { get; init; }

        public double? BackgroundFraction { get; init; }

        public bool HostStarMissed { get; init; }
    }
}
