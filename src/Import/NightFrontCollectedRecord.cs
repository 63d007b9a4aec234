/*
 * Plain data record read and written with Newtonsoft.Json; any JSON property with no matching
 * member lands in UnknownFields and is written back on serialization, so a read followed by a
 * write keeps it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    public class NightFrontCollectedRecord {
        public Guid RunId { get; set; }
        public string TargetName { get; set; }
        public string Filter { get; set; }
        public int ExposureSeconds { get; set; }
        public string NightDate { get; set; }
        public int Count { get; set; }

        public string TargetId { get; set; }

        // Fields this type does not know are kept for the round-trip.
        [JsonExtensionData]
        public IDictionary<string, JToken> UnknownFields { get; set; } = new Dictionary<string, JToken>();
    }
}
