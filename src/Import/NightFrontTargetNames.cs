using System;
using System.Text.RegularExpressions;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Shared target-name normalization and comparison rules, so that every
    /// caller matches target names the same way.
    /// </summary>
    public static class NightFrontTargetNames
    {
        private static readonly Regex WhitespaceRuns = new(@"\s+", RegexOptions.Compiled);

        /// <summary>Trim and collapse internal whitespace runs to a single space.</summary>
        public static string Normalize(string name)
        {
            // Null, empty and whitespace-only names all become the same empty name, so SameTarget
            // treats them as equal.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Tabs and newlines fold into one space as well, so "M 31" and "M\t\t31" match.
            return WhitespaceRuns.Replace(name.Trim(), " ");
        }

        /// <summary>Ordinal, case-sensitive comparison over normalized names.</summary>
        public static bool SameTarget(string a, string b) => Normalize(a) == Normalize(b);
    }
}
