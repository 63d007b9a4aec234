using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The exposure ladder's outcome: the chosen exposure or why there is none, the test frames it
    /// took, and what became of each comparison star (by name, each in at most one list).
    /// </summary>
    public sealed class NightFrontTransitPick {
        /// <summary>The chosen exposure in whole seconds; null when the ladder stopped.</summary>
        public int? ChosenSeconds { get; init; }

        public bool Succeeded => ChosenSeconds.HasValue;

        public IReadOnlyList<NightFrontTransitRung> Rungs { get; init; } = Array.Empty<NightFrontTransitRung>();

        /// <summary>How the first test frame's length was chosen.</summary>
        public string StartReason { get; init; }

        /// <summary>Why no exposure was chosen; null when one was.</summary>
        public string Failure { get; init; }

        /// <summary>The setup shoulder ended while a longer exposure was still predicted.</summary>
        public bool StoppedAtSetupEnd { get; init; }

        public int? MaxExposureSeconds { get; init; }

        public IReadOnlyList<string> ComparisonNames { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsChecked { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsDropped { get; init; } = Array.Empty<string>();

        /// <summary>Fewer comparisons than a comparison set needs remain after the drop.</summary>
        public bool ComparisonSetShort { get; init; }

        public IReadOnlyList<string> ComparisonsOutsideFrame { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsReachingHost { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsDisagreeing { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsNotFound { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsBesideAnother { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> ComparisonsUnjudged { get; init; } = Array.Empty<string>();
    }
}
