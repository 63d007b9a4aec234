/*
 * Defines the JSON shape of one activity-log entry with Newtonsoft attributes: a time, a kind,
 * text, an optional level and outcome, a repeat count with its last time, and optional plan
 * targets that each carry per-filter planned counts. Each class keeps JSON properties it does not
 * map in an extension-data dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Activity {
    /// <summary>
    /// One row of the night's activity log as it is stored in JSON. Unknown properties are kept
    /// in Extra so they survive a round trip.
    ///
    /// Repeats and LastTime are only written when they carry a value.
    /// </summary>
    public sealed class NightFrontActivityEntry {
        [JsonProperty("time")]
        public DateTimeOffset Time { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("level", NullValueHandling = NullValueHandling.Ignore)]
        public string Level { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("outcome", NullValueHandling = NullValueHandling.Ignore)]
        public string Outcome { get; set; }

        /// <summary>
        /// DefaultValueHandling.Ignore drops a Repeats of 0 from the output, and reading a row
        /// without "repeats" leaves it at 0.
        /// </summary>
        [JsonProperty("repeats", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Repeats { get; set; }

        [JsonProperty("lastTime", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? LastTime { get; set; }

        /// <summary>
        /// A null list is not written, so rows without targets carry no "targets" key.
        /// </summary>
        [JsonProperty("targets", NullValueHandling = NullValueHandling.Ignore)]
        public List<NightFrontActivityPlanTarget> Targets { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        /// <summary>
        /// The match is ordinal and case-sensitive, so "Warning" or a null Level counts as neither.
        /// </summary>
        [JsonIgnore]
        public bool IsWarningOrError =>
            string.Equals(Level, "warning", StringComparison.Ordinal) ||
            string.Equals(Level, "error", StringComparison.Ordinal);
    }

    public sealed class NightFrontActivityPlanTarget {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("filters")]
        public List<NightFrontActivityFilterCount> Filters { get; set; } = new();

        [JsonProperty("start", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? Start { get; set; }

        [JsonProperty("end", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? End { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }
    }

    public sealed class NightFrontActivityFilterCount {
        [JsonProperty("filter")]
        public string Filter { get; set; }

        /// <summary>
        /// This has no default handling, so a Planned of 0 is still written.
        /// </summary>
        [JsonProperty("planned")]
        public int Planned { get; set; }

        /// <summary>Never serialized.</summary>
        [JsonIgnore]
        public int Completed { get; set; }

        /// <summary>
        /// Like Completed, this is neither written nor read, so after loading from JSON it starts
        /// at 0.
        /// </summary>
        [JsonIgnore]
        public int Capped { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }
    }
}
