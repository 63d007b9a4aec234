/*
 * Defines the JSON shapes for one filter's evaluation record in a profile's Status list, and for
 * the brackets set aside from that evaluation. Each type keeps unrecognised properties in
 * ExtensionData, so fields written by other tools survive a load-and-save. Optional members marked
 * to ignore nulls are left out of the written file rather than written as null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>One bracket set aside from a filter's evaluation.</summary>
    public class NightFrontFilterOffsetSetAsideBracket {
        public DateTime TimestampUtc { get; set; }
        public double OffsetSteps { get; set; }
        public double MedianSteps { get; set; }
        public double DistanceSteps { get; set; }
        public double LimitSteps { get; set; }
        public int OthersKept { get; set; }

        /// <summary>
        /// Json.NET fills this with the properties that no member matches, and writes them back on
        /// serialization.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }

    /// <summary>
    /// One filter's evaluation-state record in a profile's <c>Status</c>
    /// list.
    /// </summary>
    public class NightFrontFilterOffsetFilterStatus {
        public string Filter { get; set; }
        public string ReferenceFilter { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// This is a plain nullable, so an unset estimate is written as an explicit null, unlike
        /// the null-ignoring members below.
        /// </summary>
        public double? OffsetSteps { get; set; }
        public double? SpreadSigma { get; set; }
        public int BracketsUsed { get; set; }
        public int BracketsInWindow { get; set; }
        /// <summary>
        /// Both lists are initialized, so a new record serializes empty arrays and a file that
        /// omits them keeps empty lists.
        /// </summary>
        public List<string> Flags { get; set; } = new List<string>();
        public List<NightFrontFilterOffsetSetAsideBracket> SetAside { get; set; } = new List<NightFrontFilterOffsetSetAsideBracket>();
        public bool ConfirmedChange { get; set; }

        /// <summary>
        /// The parfocal group of this filter's reference; absent when none.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? ParfocalGroup { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FocusToleranceSteps { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? ToleranceNoiseSteps { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ToleranceRule { get; set; }

        /// <summary>
        /// This is not nullable, so a file that lacks it reads as DateTime.MinValue.
        /// </summary>
        public DateTime EvaluatedUtc { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? NewestBracketUtc { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }
}
