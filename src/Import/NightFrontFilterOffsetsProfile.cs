using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// One profile inside <c>filter-offsets.json</c>: the focus history
    /// Filter Offset Manager needs — per-filter AF runs with temperature,
    /// the commits written to focusers, and the computed filter status.
    /// </summary>
    /// <remarks>
    /// Unknown properties are preserved via <see cref="ExtensionData"/> so
    /// fields written by other tools survive a deserialize → serialize
    /// round trip.
    /// </remarks>
    public class NightFrontFilterOffsetsProfile {
        /// <summary>
        /// Left null when the file has no Groups array, and omitted on write while null, so a
        /// profile without group verdicts round-trips without gaining an empty list.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<NightFrontFilterOffsetGroupStatus> Groups { get; set; }
        /// <summary>
        /// Lists start empty so a new profile can be appended to directly; TryLoad also replaces
        /// any explicit JSON null with an empty list.
        /// </summary>
        public List<NightFrontFocuserSession> Sessions { get; set; } = new List<NightFrontFocuserSession>();
        public List<NightFrontAutoFocusRun> Runs { get; set; } = new List<NightFrontAutoFocusRun>();
        public List<NightFrontFilterOffsetCommit> Commits { get; set; } = new List<NightFrontFilterOffsetCommit>();
        public List<NightFrontFilterOffsetFilterStatus> Status { get; set; } = new List<NightFrontFilterOffsetFilterStatus>();
        public List<NightFrontAutoFocusAttempt> Attempts { get; set; } = new List<NightFrontAutoFocusAttempt>();

        /// <summary>
        /// Captures properties this type does not declare, so another tool's fields are written
        /// back unchanged.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> ExtensionData { get; set; }
    }

    /// <summary>
    /// One parfocal group's confirmation verdict as Filter Offset Manager
    /// wrote it to the profile's <c>Groups</c> list. One entry per group.
    /// </summary>
    public class NightFrontFilterOffsetGroupStatus {
        public int Group { get; set; }
        public string ReferenceFilter { get; set; }
        public bool HoldsReference { get; set; }
        public bool Confirmed { get; set; }
        public string Verdict { get; set; }
        /// <summary>
        /// Serialized even when null, unlike ToleranceFocusSteps, which is dropped when unset.
        /// </summary>
        public double? ToleranceSteps { get; set; }
        /// <summary>
        /// The per-group tolerance in raw focuser steps. Omitted from the
        /// file when not set.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? ToleranceFocusSteps { get; set; }
        public double? SigmaSteps { get; set; }
        public double? LargestBoundSteps { get; set; }
        public string WorstFilter { get; set; }
        public string WorstOther { get; set; }
        public double? WorstDifferenceSteps { get; set; }
        public string MissingFilter { get; set; }
        /// <summary>
        /// Starts empty; an explicit null in the file is not replaced on load.
        /// </summary>
        public List<string> Members { get; set; } = new List<string>();
        public double? OffsetSteps { get; set; }
        /// <summary>
        /// Not nullable, so an entry missing this field deserializes as DateTime.MinValue.
        /// </summary>
        public DateTime EvaluatedUtc { get; set; }

        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> ExtensionData { get; set; }
    }

    /// <summary>One auto-focus start attempt.</summary>
    public class NightFrontAutoFocusAttempt {
        /// <summary>
        /// Prune drops attempts older than the retention cutoff, so this value decides how long the
        /// attempt survives.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// Whole and fractional seconds of the attempt.
        /// </summary>
        public double DurationSeconds { get; set; }
        /// <summary>
        /// <see cref="NightFrontFilterOffsetsStore.AttemptCompleted"/> or
        /// <see cref="NightFrontFilterOffsetsStore.AttemptFailed"/>.
        /// </summary>
        public string Outcome { get; set; }

        /// <summary>
        /// Keeps undeclared properties across a load and save.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> ExtensionData { get; set; }
    }

    /// <summary>
    /// One focuser session inside the profile's <c>Sessions</c> list,
    /// keyed by <c>Id</c>.
    /// </summary>
    public class NightFrontFocuserSession {
        /// <summary>
        /// The key UpsertSession matches on with ordinal string equality; duplicates by Id are
        /// merged rather than added.
        /// </summary>
        public string Id { get; set; }
        public DateTime StartUtc { get; set; }
        /// <summary>
        /// Null while the session is open; Prune then ages the session by StartUtc instead.
        /// </summary>
        public DateTime? EndUtc { get; set; }
        public string EndReason { get; set; }
        public string FocuserName { get; set; }
        public string FocuserDeviceId { get; set; }
        /// <summary>
        /// Nullable so UpsertSession can fill it later from a second report without overwriting a
        /// known value.
        /// </summary>
        public int? AutoFocusStepSize { get; set; }
        public int? MaxIncrement { get; set; }

        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> ExtensionData { get; set; }
    }

    /// <summary>
    /// One auto-focus run inside the profile's <c>Runs</c> list.
    /// <c>Source</c> distinguishes <c>passive</c> runs from deliberately
    /// started <c>active</c> runs.
    /// </summary>
    public class NightFrontAutoFocusRun {
        /// <summary>
        /// Prune keeps any session this Id names, even past the retention cutoff.
        /// </summary>
        public string SessionId { get; set; }
        public string Filter { get; set; }
        public double Position { get; set; }
        public double? TemperatureC { get; set; }
        /// <summary>
        /// Part of the (SessionId, TimestampUtc, Filter) key AddRun and AnnotateRun match on, so it
        /// must be identical across both calls to the exact tick.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        /// <summary>
        /// Defaults to passive, so a run read from a file without Source counts as passive.
        /// </summary>
        public string Source { get; set; } = NightFrontFilterOffsetsStore.PassiveSource;
        /// <summary>
        /// Nullable: absent when the position before the run was not captured.
        /// </summary>
        public int? PreRunPosition { get; set; }

        // ── Observed run shape — optional, omitted when not captured ──
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? StarCountMin { get; set; }
        /// <summary>
        /// Ignored when null so runs that never got a report keep the file compact.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? StarCountMax { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FitStdError { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? LooStdError { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FinalHfr { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? DurationSec { get; set; }

        // ── Curve-fit fields — optional, omitted when no fit was stored ──
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FitKind { get; set; }
        /// <summary>
        /// The fit coefficients are copied as one set together with FitKind, so a stored fit is
        /// never mixed from two reports.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FitA { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FitB { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FitC { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FitD { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? FitRSquared { get; set; }

        /// <summary>
        /// Keeps undeclared properties across a load and save.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> ExtensionData { get; set; }
    }
}
