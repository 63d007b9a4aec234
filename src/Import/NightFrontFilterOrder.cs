using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Filter order handling for imported rows.
    /// </summary>
    public static class NightFrontFilterOrder {
        /// <summary>
        /// Splits a comma-separated filter order into an ordered list,
        /// trimming each name and dropping empty ones.
        /// </summary>
        public static List<string> Parse(string raw) {
            // Null, empty or whitespace-only input gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(raw)) {
                return new List<string>();
            }
            // Order is preserved and duplicates are kept; " R, ,G" gives [R, G].
            return raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }
}
