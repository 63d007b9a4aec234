using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The reservation-notes pipeline's PURE surface:
    /// the CLI collects notes across both its passes and waypoint resets, so the
    /// plugin's job is display hygiene — exact-dup collapse, stable order — never
    /// dedup logic of its own. The exact strings are the CLI's contract.
    /// </summary>
    public static class NightFrontReservationNotes {
        /// <summary>
        /// Display-time only: trim, drop empties, exact-dup collapse, original
        /// order kept. The CLI is the note's single producer (NightFrontPlanResult)
        /// and already dedups in one plan; this removes cross-pass occurrences
        /// without inventing judgment of its own.
        /// </summary>
        public static IReadOnlyList<string> Clean(IEnumerable<string> lines) {
            // Whitespace-only lines are dropped before trimming, and duplicates are compared after
            // trimming, so " a" and "a" collapse into one while the first position is kept.
            return (lines ?? Enumerable.Empty<string>())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The WARNING vs DETAIL split — a closed set of phrases the CLI renders
        /// into the note.
        /// </summary>
        public static bool IsWarning(string line) {
            // Matching ignores case, so the CLI's capitalisation can change without moving a note
            // between WARNING and DETAIL.
            return !string.IsNullOrEmpty(line) &&
                   (line.IndexOf("this replan dropped it", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("this plan dropped it", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("not exported as a transit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    // newer exporters speak visit accounting; a phrase that never matches
                    // stays a DETAIL — the failure mode is "warning looks like detail",
                    // never a crash.
                    line.IndexOf("not exported as a visit", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The per-entity identity a note's LATEST line supersedes:
        /// everything before " was under way at" for
        /// that wording, else the shared subject up to the em-dash, else the
        /// whole line.
        /// </summary>
        public static string Stem(string line) {
            if (string.IsNullOrEmpty(line)) { return string.Empty; }
            // This check runs first, so a line that has both markers is cut at the waypoint
            // wording.
            var waypointAt = line.IndexOf(" was under way at", StringComparison.Ordinal);
            if (waypointAt >= 0) { return line.Substring(0, waypointAt); }
            // Only an em-dash with a space on each side counts; a bare hyphen does not split the
            // line.
            var dash = line.IndexOf(" — ", StringComparison.Ordinal);
            return dash >= 0 ? line.Substring(0, dash) : line;
        }

        /// <summary>
        /// The Status cell's OPTIONAL clause: zero reservation notes are NO clause,
        /// not a zero count (no-signal ≠ zero).
        /// </summary>
        public static string StatusSuffix(int count) {
            // Examples: 1 gives " · 1 reservation note", 3 gives " · 3 reservation notes", and 0
            // or a negative count gives "".
            return count > 0 ? $" · {count} reservation note{(count == 1 ? "" : "s")}" : string.Empty;
        }
    }
}
