using System;
using System.IO;
using Newtonsoft.Json;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The sidecar beside an imported plan file that says who built it. Optional: a plan file
    /// without one is still imported.
    /// </summary>
    public class NightFrontPlanAuthorship {
        public const string AuthorGa = "GA";
        public const string AuthorManual = "MANUAL";
        public const string AuthorGenerated = "GENERATED";

        [JsonProperty("authoredBy")] public string AuthoredBy { get; set; }
        [JsonProperty("planName")] public string PlanName { get; set; }
        [JsonProperty("strategyId")] public string StrategyId { get; set; }
        [JsonProperty("exportedAtUtc")] public string ExportedAtUtc { get; set; }

        // Case-insensitive, but only an exact GA.
        public bool IsGaAuthored => string.Equals(AuthoredBy, AuthorGa, StringComparison.OrdinalIgnoreCase);

        /// <summary>How the editor card describes the import: "the generated plan \"…\"".</summary>
        public string Describe() {
            // GENERATED captions "generated"; everything else captions "hand-built".
            var kind = string.Equals(AuthoredBy, AuthorGenerated, StringComparison.OrdinalIgnoreCase) ? "generated" : "hand-built";
            // With PlanName "Night A" and no GENERATED author: the hand-built plan "Night A".
            return string.IsNullOrWhiteSpace(PlanName) ? "a " + kind + " plan" : $"the {kind} plan \"{PlanName}\"";
        }

        /// <summary>The file's sidecar, or null when the plan file has none.</summary>
        public static NightFrontPlanAuthorship TryRead(string planFilePath) {
            if (string.IsNullOrWhiteSpace(planFilePath)) return null;
            string sidecar;
            // A path that cannot be worked out is treated like a missing sidecar.
            try { sidecar = NightFrontMetadataPaths.GetPlanAuthorshipPath(planFilePath); } catch { return null; }
            if (!File.Exists(sidecar)) return null;
            // An unreadable or malformed sidecar, or a JSON null, gives an empty record rather
            // than null, so the sidecar still counts as present and describes as "a hand-built
            // plan".
            try { return JsonConvert.DeserializeObject<NightFrontPlanAuthorship>(File.ReadAllText(sidecar)) ?? new NightFrontPlanAuthorship(); }
            catch { return new NightFrontPlanAuthorship(); }
        }
    }
}
