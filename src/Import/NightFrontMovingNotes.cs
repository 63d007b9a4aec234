using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Composes the two sources of NightFront's moving-target notes into the single ordered list a moving-
    /// target container's <c>Notes</c> is set to: the engine's planning notes and the exported payload's
    /// notes.
    ///
    /// An exported note whose target receives an import line is dropped, because the engine's own line
    /// says the same thing. Engine lines come first, then the remaining export lines, each kept in its
    /// authored order. The import lines follow, and the orbital-update note goes last. Pure so the
    /// composition is testable without NINA.
    /// </summary>
    public static class NightFrontMovingNotes {
        /// <summary>
        /// The composed, ordered note lines for one container that receives any import line.
        /// <paramref name="planningNotes"/> is the engine's notes (target name first);
        /// <paramref name="exportNotes"/> the payload's <c>notes</c> as exported. Blank lines are skipped.
        /// </summary>
        public static IReadOnlyList<string> Compose(IEnumerable<string> planningNotes,
                                                    IEnumerable<string> exportNotes,
                                                    IEnumerable<NightFrontMovingImportLine> importLines,
                                                    string updateOrbitalsNote) {
            var lines = (importLines ?? Enumerable.Empty<NightFrontMovingImportLine>()).ToList();
            // An export note for a target that receives an import line repeats the engine's notes, so it
            // is dropped. Matching on the note's prefix (engine notes put <c>"&lt;name&gt;: "</c> first)
            // keeps the drop exact.
            var replaced = new HashSet<string>(lines.Select(l => l.TargetName), StringComparer.Ordinal);
            // Order is fixed: planning notes, then surviving export notes, then import texts, then
            // the update note. Each source keeps its input order and nothing is sorted or
            // deduplicated, so the same text from two sources appears twice.
            var ordered = new List<string>();
            ordered.AddRange(Clean(planningNotes));
            // An import line for "Ceres" drops an export note "Ceres: bright" but keeps "Ceresx:
            // x" and "Ceres bright", because only the name plus ": " prefix is matched,
            // case-sensitively.
            ordered.AddRange(Clean(exportNotes)
                .Where(line => !replaced.Any(name => line.StartsWith(name + ": ", StringComparison.Ordinal))));
            // Import texts are filtered here rather than through Clean, because they come from the
            // import lines' Text rather than from a string sequence.
            ordered.AddRange(lines.Select(l => l.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
            if (!string.IsNullOrWhiteSpace(updateOrbitalsNote)) {
                ordered.Add(updateOrbitalsNote);
            }
            return ordered;
        }

        /// <summary>
        /// The transient status suffix telling the operator where the notes went: the list's size, and —
        /// when some placements landed outside any <c>Orbitals</c> container — how many of them. Empty
        /// when nothing was imported.
        /// </summary>
        public static string StatusSuffix(IReadOnlyList<string> lines, int degraded) {
            // With no lines the suffix is empty even when degraded is non-zero.
            if (lines == null || lines.Count == 0) {
                return string.Empty;
            }
            string noun = lines.Count == 1 ? "note" : "notes";
            // A zero count adds nothing. Any other count, negative included, is printed as given.
            string where = degraded == 0 ? string.Empty : $", {degraded} not in an Orbitals container";
            return $" ({lines.Count} comet/asteroid {noun}{where} — in the NightFront panel and NINA's log)";
        }

        /// <summary>
        /// A null source counts as empty, so a caller may pass null for any note list.
        /// </summary>
        private static IEnumerable<string> Clean(IEnumerable<string> lines) =>
            (lines ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l));
    }
}
