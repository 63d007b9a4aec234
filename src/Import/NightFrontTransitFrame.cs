using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// What one test frame measured: the host's peak and, index for index with the comparison stars
    /// asked for, each comparison's peak and what the measurement found out about it. Peaks are
    /// fractions of the full scale. A frame with nothing measured leaves every value empty.
    /// </summary>
    public sealed class NightFrontTransitFrame {
        /// <summary>The host's peak; null when the frame could not be measured.</summary>
        public double? HostPeak { get; init; }

        public IReadOnlyList<double?> ComparisonPeaks { get; init; }

        /// <summary>A star was found at the comparison's own position.</summary>
        public IReadOnlyList<bool> ComparisonFound { get; init; }

        /// <summary>The comparison's box reaches the host's position.</summary>
        public IReadOnlyList<bool> ComparisonReachesHost { get; init; }

        /// <summary>The star found there is not as bright as the comparison's magnitude says.</summary>
        public IReadOnlyList<bool> ComparisonDisagrees { get; init; }

        /// <summary>No star at the comparison's own position, only another one near it.</summary>
        public IReadOnlyList<bool> ComparisonNeighborOnly { get; init; }

        /// <summary>The host star was not found at its own position, so the central reading stands in.</summary>
        public bool HostStarMissed { get; init; }

        /// <summary>The sky background, as a fraction of the full scale.</summary>
        public double? BackgroundFraction { get; init; }
    }
}
