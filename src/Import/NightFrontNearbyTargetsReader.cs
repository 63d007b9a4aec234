using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NINA.Core.Utility;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Reads the nearby-targets report the engine wrote alongside the export, so an update can offer a
    /// nearby target as the existing container's replacement. Pure; the picker's items and its
    /// preselection are derived here so both are testable without NINA. A report that is absent or
    /// unreadable yields <c>null</c>.
    /// </summary>
    public static class NightFrontNearbyTargetsReader {
        /// <summary>
        /// One nearby target as the report staged it. <see cref="MosaicId"/> is how an import recognises it
        /// among the container's own existing items (a plan version that lacks an id never claims to match
        /// one). <see cref="Display"/> is the picker's row.
        /// </summary>
        public class Candidate {
            public string Name { get; set; } = string.Empty;
            public string MosaicId { get; set; }
            public int PanelCount { get; set; } = 1;
            public bool IsComplete { get; set; }
            public bool Enabled { get; set; } = true;
            public string Category { get; set; } = "ACTIVE";
            // The card's slew separation, when the report carries one. Optional, like the mosaic id: a
            // plan version that predates the key leaves it null and the picker shows no separation.
            public double? SeparationDeg { get; set; }

            public string Display {
                get {
                    // A single panel, or a count of zero or less, shows the name alone. The
                    // invariant culture keeps "12.35°" from becoming "12,35°" on a comma locale.
                    string panels = PanelCount > 1
                        ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1} panels)", Name, PanelCount)
                        : Name;
                    string separation = SeparationDeg.HasValue
                        ? string.Format(System.Globalization.CultureInfo.InvariantCulture, " — {0:0.##}°", SeparationDeg.Value)
                        : " — no coordinates";
                    return IsComplete ? panels + separation + " — complete" : panels + separation;
                }
            }
        }

        public static IReadOnlyList<Candidate> Read(string reportPath) {
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath)) {
                return null;
            }
            JObject root;
            try {
                // Any read or parse failure is logged and gives null, the same result as a missing
                // file. A report with an empty entries array gives an empty list, not null.
                root = JObject.Parse(File.ReadAllText(reportPath));
            } catch (Exception ex) {
                Logger.Warning("NightFront: could not parse the nearby-targets report '" + reportPath + "': "
                               + ex.Message);
                return null;
            }
            // A file without an entries array is not the same as a report saying nothing is nearby, so it
            // is logged and treated as unreadable.
            if (!(root["entries"] is JArray entries)) {
                // Callers can tell the two cases apart: null means no usable report, while an
                // empty list means the report lists nothing nearby.
                Logger.Warning("NightFront: the nearby-targets report '" + reportPath + "' has no 'entries' array, so it could not be read. The Update picker will be empty; this is not the same as no targets being nearby.");
                return null;
            }
            List<Candidate> candidates = new List<Candidate>();
            // Entries that are not JSON objects are skipped, and so are entries with a blank name.
            // Every other field falls back to the Candidate defaults.
            foreach (JObject entry in entries.OfType<JObject>()) {
                string name = entry["name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(name)) {
                    continue;
                }
                candidates.Add(new Candidate {
                    Name = name,
                    MosaicId = entry["mosaicId"]?.Value<string>(),
                    PanelCount = entry["panelCount"]?.Value<int?>() ?? 1,
                    IsComplete = entry["isComplete"]?.Value<bool?>() ?? false,
                    Enabled = entry["enabled"]?.Value<bool?>() ?? true,
                    Category = entry["category"]?.Value<string>() ?? "ACTIVE",
                    SeparationDeg = entry["separationDeg"]?.Value<double?>(),
                });
            }
            return candidates;
        }

        /// <summary>
        /// The preselected nearby target, or <c>null</c> when nothing nearby can be preselected. A target
        /// is usable only when it is incomplete, has the given panel count and carries a separation.
        /// Preference order: the candidate with the given mosaic id; else the id-less candidate named
        /// <paramref name="targetName"/>; else the first usable candidate named
        /// <paramref name="framedName"/>. When no candidate carries the framed name and that name is in
        /// the configuration, the result is <c>null</c>; otherwise the first usable candidate is chosen.
        /// The report order (nearest first) decides ties.
        /// </summary>
        public static Candidate PreselectFor(IReadOnlyList<Candidate> candidates, int panelCount,
                                             string framedName = null, bool framedNameInConfig = false,
                                             string mosaicId = null, string targetName = null) {
            if (candidates == null) {
                return null;
            }
            // A candidate without a separation is never preselected, so entries from a report that
            // lacks separationDeg can only be picked by hand.
            bool usableByPanelCount(Candidate c) => !c.IsComplete && c.PanelCount == panelCount && c.SeparationDeg.HasValue;
            if (!string.IsNullOrWhiteSpace(mosaicId)) {
                // A given mosaic id settles the choice on its own. If the matching candidate is
                // unusable or missing, the result is null and no name is tried. Only the first
                // match by id is checked, so a later usable duplicate is never returned.
                Candidate byID = candidates.FirstOrDefault(c => string.Equals(c.MosaicId, mosaicId, StringComparison.Ordinal));
                return byID != null && usableByPanelCount(byID) ? byID : null;
            }
            // When the target name is known, only an id-less candidate by that exact name is considered.
            if (!string.IsNullOrWhiteSpace(targetName)) {
                // Candidates that carry an id are skipped here even when the name matches. As with
                // the id, only the first match is checked and there is no fallback to other names.
                Candidate byName = candidates.FirstOrDefault(c => string.IsNullOrWhiteSpace(c.MosaicId) && string.Equals(c.Name, targetName, StringComparison.Ordinal));
                return byName != null && usableByPanelCount(byName) ? byName : null;
            }
            if (!string.IsNullOrWhiteSpace(framedName)) {
                List<Candidate> sameName = candidates.Where(c => string.Equals(c.Name, framedName, StringComparison.Ordinal)).ToList();
                if (sameName.Count > 0) {
                    // When some candidate has the framed name but none of them is usable, this
                    // returns null rather than falling through to the nearest usable candidate.
                    return sameName.FirstOrDefault(usableByPanelCount);
                }
                if (framedNameInConfig) {
                    // The framed point knows its target but the report shows no panel by that name, so
                    // another object's panel is not offered. No preselection; ordinary picking.
                    return null;
                }
            }
            // Reached when nothing narrowed the choice, or when the framed name is absent from
            // both the report and the configuration. The first usable candidate in report order is
            // returned.
            return candidates.FirstOrDefault(usableByPanelCount);
        }
    }
}
