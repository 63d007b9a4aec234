using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The "result" object NightFrontCalculator writes into NightFront-sequence.json
    /// (cmd/nightfront/main.go struct result) — the status the CLI already decided,
    /// on the same instant and dark window the timeline graphics draw from. The
    /// plugin CONSUMES this (PlanFileDetector → LastPlanResult → the tab's "plan
    /// status … — planner chose" headline) instead of re-deriving the verdict from
    /// window ± 30 s. For an older container the result is absent and the
    /// threshold derivation stands — that loudness is unchanged by contract.
    /// </summary>
    public class NightFrontPlanResult {
        /// <summary>
        /// The status strings are compared ordinally and case-sensitively, so "planned" in a file
        /// would not count as PLANNED.
        /// </summary>
        public const string StatusPlanned      = "PLANNED";
        public const string StatusNothingToPlan = "NOTHING_TO_PLAN";
        public const string StatusNoDarkTime   = "NO_DARK_TIME";
        public const string StatusNoForecast   = "NO_FORECAST";

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("nightDate")]
        public string NightDate { get; set; }

        [JsonProperty("windowStartUtc")]
        public string WindowStartUtc { get; set; }

        [JsonProperty("windowEndUtc")]
        public string WindowEndUtc { get; set; }

        /// <summary>
        /// A missing key leaves 0 here, which reads the same as "no targets".
        /// </summary>
        [JsonProperty("targetCount")]
        public int TargetCount { get; set; }

        [JsonProperty("plannedSubframes")]
        public int PlannedSubframes { get; set; }

        /// <summary>
        /// Planned subframes ÷ subframes that fit in the window — including
        /// capacity the scheduler spent on refits (only the KEPT fit is exported;
        /// capacity_metrics.go's refit_subframes_discarded carries the rest). A
        /// time fraction on what the CONTRACT calls the gravity path — under
        /// density-proportional allocation (the PRODUCTION mode) quality is the
        /// binding axis and low utilization with high quality is a legitimate,
        /// named outcome, not a defect.
        /// </summary>
        [JsonProperty("utilization")]
        public double? Utilization { get; set; }

        [JsonProperty("quality")]
        public double? Quality { get; set; }

        [JsonProperty("generationsCompleted")]
        public int? GenerationsCompleted { get; set; }

        [JsonProperty("budgetBound")]
        public bool? BudgetBound { get; set; }

        [JsonProperty("forecastSource")]
        public string ForecastSource { get; set; }

        [JsonProperty("planFile")]
        public string PlanFile { get; set; }

        /// <summary>
        /// How the CLI's schedule came out: ExactOptimal (full search, placements
        /// admit no improvement) vs Heuristic. Drives the tab's Optimal/Heuristic
        /// quality segment — files lacking the field mean Heuristic.
        /// </summary>
        [JsonProperty("selectionMode")]
        public string SelectionMode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Live conditions the CLI imaged the night against —
        /// disclosure only; omitted from the file when the CLI had no live source.
        /// </summary>
        [JsonProperty("liveConditions")]
        public Dictionary<string, object> LiveConditions { get; set; }

        [JsonProperty("overfill")]
        public bool? Overfill { get; set; }

        /// <summary>
        /// Planner findings about a verified matching moving target it placed
        /// nothing for (horizon never reached, overlap reappear cap). Absent on
        /// newer apps → never an Empty classification, only legacy plans.
        /// </summary>
        [JsonProperty("movingTargetNotes")]
        public List<string> MovingTargetNotes { get; set; }

        /// <summary>
        /// Why verified moving-target frames could not be EXPORTED this night —
        /// the camera stays dark and NINA already reported the error (conditionless
        /// INSTRUCTION ERROR line). Folds into the tab's Error
        /// headline; the GUI shows the matching toast.
        /// </summary>
        [JsonProperty("movingExportNotes")]
        public List<string> MovingExportNotes { get; set; }

        /// <summary>
        /// Where sunset/sunrise came from on the CLI's PC: "CALCULATED" (exact solar
        /// math for the container's site — cross-app/POINT-IN-TIME) or "FALLBACK"
        /// (the CLI's session window — observer-PC/CURRENT). NINA's Simple Sequence
        /// Timer always fires on the OBSERVER's PC, so the plugin gates the host's
        /// "Next Frame" cue under current rules against this.
        /// TOLERANT converter: a rejected value MUST decode to null (fail toward
        /// "not calculated"), never abort the whole result and silently void
        /// NINA's host cues.
        /// </summary>
        [JsonProperty("siteSource")]
        [JsonConverter(typeof(TolerantStringConverter))]
        public string SiteSource { get; set; }

        /// <summary>"CALCULATED" only: a protected site's profile id (homeSiteId vs
        /// shootingSiteId) — NINA's Profile.SiteId must match it for the cross-app
        /// site to be THE session observatory. Tolerant for the same reason as
        /// SiteSource.</summary>
        [JsonProperty("siteId")]
        [JsonConverter(typeof(TolerantStringConverter))]
        public string SiteId { get; set; }

        /// <summary>
        /// Plain-English notes about reservations the CLI could NOT place the way
        /// they were asked for — e.g. a Manual-mode window the final plan could not
        /// fit. The Manual WINDOW still landed on the timeline (border-snapped to
        /// the dark night); these say which targets were bundled and how to fix the
        /// plan. Each is a finished sentence .ps1 copies verbatim. Tolerant
        /// converter: a rejected value must fail toward NO notes (a note with
        /// nothing behind it is worse than a missing one), never abort the result
        /// decode.
        /// </summary>
        [JsonProperty("reservationNotes")]
        [JsonConverter(typeof(TolerantStringListConverter))]
        public IReadOnlyList<string> ReservationNotes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Observer-facing weather/seeing notes for the construction log — the same
        /// sentences the station-log text export carries. Tolerant like
        /// ReservationNotes: a rejected value must fail toward NO notes rather than
        /// abort the decode.
        /// </summary>
        [JsonProperty("siteNotes")]
        [JsonConverter(typeof(TolerantStringListConverter))]
        public IReadOnlyList<string> SiteNotes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Advisory diagnostics strings from the CLI schedule export (verified
        /// safe-time contracts, etc.). Tolerant like ReservationNotes: a rejected
        /// value must fail toward NO diagnostics rather than abort the decode.
        /// </summary>
        [JsonProperty("diagnostics")]
        [JsonConverter(typeof(TolerantStringListConverter))]
        public IReadOnlyList<string> Diagnostics { get; set; } = Array.Empty<string>();

        /// <summary>
        /// A null or unrecognised Status reads as not planned.
        /// </summary>
        public bool IsPlanned {
            get { return Status == StatusPlanned; }
        }

        /// <summary>
        /// Tolerant disk reader — never throws; every problem logs and returns
        /// null so detection falls back to "container read is all there is". The
        /// file is written atomically (temp + move), so a half-written file is
        /// either the old one or the new one; a complete file that does not parse is
        /// a cross-version skew and leaves the state unchanged.
        /// </summary>
        public static NightFrontPlanResult TryRead(string outputPlanPath, out bool fileWasPresent) {
            // Set before any early return, so the caller always gets a definite answer on every
            // path.
            fileWasPresent = false;

            string path;
            try {
                // Path derivation is its own try block so that a bad plan path is reported
                // separately from a missing or unreadable result file.
                path = NightFrontMetadataPaths.GetCliResultPath(outputPlanPath);
            } catch (Exception ex) {
                Logger.Warning($"NightFront: could not derive the CLI result path from " +
                               $"'{outputPlanPath}' ({ex.Message}); falling back to the older " +
                               $"\"did an output file appear?\" contract.");
                return null;
            }

            try {
                // A missing file is the normal case for an older CLI, so it returns null without a
                // warning and fileWasPresent stays false.
                if (!System.IO.File.Exists(path)) {
                    return null;
                }
                // From here on the caller knows the CLI wrote something, even if parsing fails
                // below.
                fileWasPresent = true;
            } catch (Exception ex) {
                Logger.Warning($"NightFront: could not probe '{path}' for the CLI's result " +
                               $"({ex.Message}); falling back to the older \"did an output file " +
                               $"appear?\" contract.");
                return null;
            }

            try {
                // An empty or whitespace-only file deserializes to null without throwing, so null
                // can come back with fileWasPresent true and no warning logged.
                return JsonConvert.DeserializeObject<NightFrontPlanResult>(System.IO.File.ReadAllText(path));
            } catch (Exception ex) {
                Logger.Warning($"NightFront: the CLI wrote '{path}' but it could not be read " +
                               $"({ex.Message}). The plan already in the container is being left " +
                               $"alone rather than treated as a finished night.");
                return null;
            }
        }
    }

    /// <summary>
    /// Reads a string-list key without ever failing the whole document: a value
    /// that is not an array decodes to an empty list, and members that are not
    /// strings are skipped.
    /// </summary>
    internal sealed class TolerantStringListConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(IReadOnlyList<string>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            // JToken.Load consumes the whole value whatever its type, which keeps the reader
            // positioned correctly after a rejected value.
            if (JToken.Load(reader) is JArray array) {
                // Non-string members are dropped rather than converted, so [1, "a"] yields ["a"].
                return array.Where(t => t.Type == JTokenType.String).Select(t => (string)t).ToList();
            }
            // A null, object or scalar value yields an empty list, never null.
            return new List<string>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            // Writes the list through the serializer, so it round-trips as a plain JSON array.
            serializer.Serialize(writer, value);
        }
    }

    /// <summary>
    /// Reads a string key without ever failing the whole document: any value that
    /// is not a JSON string decodes to null.
    /// </summary>
    internal sealed class TolerantStringConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            var token = JToken.Load(reader);
            // Numbers and booleans also become null here; they are not turned into text.
            if (token.Type != JTokenType.String) {
                return null;
            }
            return (string)token;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            serializer.Serialize(writer, value);
        }
    }
}
