using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Per-target metadata shaped like NightFrontCalculator's schedulelib
    /// TargetMetadata (targetName, measuredRotationAngle, filters), plus a forward
    /// compatibility catch-all: unknown fields ride along in UnknownFields and are
    /// written back out — the plugin never crops a newer app's additions.
    /// </summary>
    public class NightFrontTargetMetadata {
        public string TargetName { get; set; }

        public double? MeasuredRotationAngle { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers never see null when a plan omits the key; an
        /// explicit null in the file can still replace it.
        /// </summary>
        public List<string> Filters { get; set; } = new List<string>();

        /// <summary>
        /// Unknown keys ride along here and are serialized back out, as the summary describes.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> UnknownFields { get; set; } = new Dictionary<string, JToken>();
    }
}
