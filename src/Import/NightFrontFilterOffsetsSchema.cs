using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// One recorded commit in a profile's <c>Commits</c> list (kind commit
    /// or restore). A missing <c>Entries</c> array reads as empty, never as
    /// malformed.
    /// </summary>
    public class NightFrontFilterOffsetCommit {
        /// <summary>
        /// Matched by RestoredFromId on a restore row.
        /// </summary>
        public string Id { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string Kind { get; set; }
        /// <summary>
        /// Starts empty; TryLoad also replaces a JSON null, so Entries is never null after a load.
        /// </summary>
        public List<NightFrontFilterOffsetCommitEntry> Entries { get; set; } = new List<NightFrontFilterOffsetCommitEntry>();

        /// <summary>
        /// The commit's lifecycle state, one of the
        /// <see cref="NightFrontFilterOffsetsStore"/> <c>State*</c> values.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// The reference filter and its planned focus offset.
        /// </summary>
        public string ReferenceFilter { get; set; }
        /// <summary>
        /// Not nullable, so a missing value reads as 0.
        /// </summary>
        public int ReferenceFocusOffset { get; set; }

        /// <summary>What wrote the commit, when recorded.</summary>
        public string Trigger { get; set; }

        /// <summary>For a restore: the commit it reverted to.</summary>
        public string RestoredFromId { get; set; }

        /// <summary>When a later run recorded its outcome for this commit.</summary>
        public DateTime? ReconciledUtc { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }

    /// <summary>
    /// One filter's offset change inside a commit.
    /// </summary>
    public class NightFrontFilterOffsetCommitEntry {
        public string Filter { get; set; }
        /// <summary>
        /// Old and new offsets are whole focuser steps; the entry's change is New minus Old, e.g.
        /// 120 − 95 = 25.
        /// </summary>
        public int OldFocusOffset { get; set; }
        public int NewFocusOffset { get; set; }
        /// <summary>
        /// Not null-repaired on load; an explicit null in the file stays null.
        /// </summary>
        public List<NightFrontFilterOffsetMeasurement> Measurements { get; set; } = new List<NightFrontFilterOffsetMeasurement>();
        public double? EstimateSteps { get; set; }
        public double? SpreadSigma { get; set; }
        public bool ConfirmedChange { get; set; }

        /// <summary>
        /// Omitted from the file when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Note { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }

    /// <summary>One measurement behind an entry's change.</summary>
    public class NightFrontFilterOffsetMeasurement {
        public DateTime TimestampUtc { get; set; }
        public double OffsetSteps { get; set; }
        /// <summary>
        /// ReferenceBeforeUtc and ReferenceAfterUtc are reference-filter times around this
        /// measurement.
        /// </summary>
        public DateTime ReferenceBeforeUtc { get; set; }
        public DateTime ReferenceAfterUtc { get; set; }
        public string SessionId { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }
}
