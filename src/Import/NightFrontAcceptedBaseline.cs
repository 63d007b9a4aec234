using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// This plan's accepted-imaging-visit baseline, per target and filter.
    /// Every field is optional: an older CLI (or a plan with no imaging accepted)
    /// omits it. Unknown future fields are kept forward-compatibly, like
    /// NightFrontTargetMetadata's.
    /// </summary>
    public class NightFrontAcceptedBaseline {
        public string TargetName { get; set; }

        public string Filter { get; set; }

        /// <summary>
        /// Zero is also what a missing "accepted" key decodes to, so a zero count cannot be told
        /// apart from an omitted one.
        /// </summary>
        public int Accepted { get; set; }

        public string TargetId { get; set; }

        /// <summary>
        /// Keys this class does not name land here on read and are written back on save, so a newer
        /// producer's fields survive a round trip.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> UnknownFields { get; set; } = new Dictionary<string, JToken>();
    }
}
