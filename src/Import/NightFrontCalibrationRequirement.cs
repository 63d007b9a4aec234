using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// One calibration requirement, shaped like NightFrontCalculator's schedulelib
    /// calibrationRequirement (id, filter, rotationAngle, readoutMode?, binning?,
    /// dateAdded, flatsCompletedDate?, claimed, claimedAtUtc?, claimOwner?, gain,
    /// offset), with the same forward-compatibility catch-all as NightFrontTargetMetadata.
    /// gain/offset are a capture condition too: the same (filter, rotation) flat under
    /// a different camera gain/offset is a different requirement. They default to -1
    /// ("not specified", NOT "gain/offset 0").
    /// </summary>
    public class NightFrontCalibrationRequirement {
        public Guid Id { get; set; }

        public string Filter { get; set; }

        public double RotationAngle { get; set; }

        public short? ReadoutMode { get; set; }

        // omitted = all-binning (legacy plan) — NOT "binning 0".
        // NOTE: NINA's BinningModeConverter writes <Binning>0</Binning> for an
        // all-binning target (Target.Binning). Never forward that raw xml value here:
        // normalize it through NormalizedBinning first.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Binning { get; set; }

        // absent, 0 and 1 all mean "no specific binning", so they collapse to 1 here
        // rather than carrying several representations.
        public static int NormalizedBinning(int? binning) {
            // Examples: null → 1, 0 → 1, 1 → 1, 4 → 4; negative values also collapse to 1.
            return binning.HasValue && binning.Value > 1 ? binning.Value : 1;
        }

        // -1 when unknown: "not specified", never "0".
        public int Gain { get; set; } = -1;

        /// <summary>
        /// Like Gain, -1 means "not specified", so only values of 0 and above name a real offset.
        /// </summary>
        public int Offset { get; set; } = -1;

        // tolerate an absent add date
        public DateTime DateAdded { get; set; }

        public DateTime? FlatsCompletedDate { get; set; }

        public bool Claimed { get; set; }

        public DateTime? ClaimedAtUtc { get; set; }

        public string ClaimOwner { get; set; }

        /// <summary>
        /// Keeps unknown keys so they are written back unchanged.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> UnknownFields { get; set; } = new Dictionary<string, JToken>();
    }
}
