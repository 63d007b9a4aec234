using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Shared presentation helpers for site-resolution feedback. Keeping the
    /// strings here lets the plan and check panels, and their tests, agree on
    /// the wording rather than each hard-coding the same sentence.
    /// </summary>
    public static class NightFrontSiteNotes
    {
        /// <summary>
        /// The daemon labels a site from outside this config's site list as "cli"; IsUnlistedSource
        /// compares against this value exactly, with case mattering.
        /// </summary>
        public const string SourceUnlisted = "cli";
        public const string SourceConfig = "config";
        public const string UnlistedWithoutNote =
            "Planned at NINA's profile location, which is not one of this config's sites.";
        public const string UnlistedCheckWithoutNote =
            "Checked at NINA's profile location, which is not one of this config's sites.";
        public const string UnlistedTransits =
            "Listed at NINA's profile location, which is not one of this config's sites.";

        /// <summary>
        /// A null result counts as listed, so callers may pass one without checking it first.
        /// </summary>
        public static bool IsUnlisted(NightFrontPlanResult result)
            => IsUnlistedSource(result?.SiteSource);

        public static bool IsUnlistedSource(string siteSource)
            => string.Equals(siteSource, SourceUnlisted, StringComparison.Ordinal);

        /// <summary>
        /// The daemon's site notes. When it supplied none and the site is
        /// unlisted, fall back to saying so, so the banner does not go blank.
        /// </summary>
        public static IReadOnlyList<string> Lines(NightFrontPlanResult result)
            => Lines(result?.SiteNotes, result?.SiteSource, UnlistedWithoutNote);

        /// <summary>Core of <see cref="Lines(NightFrontPlanResult)"/>, for operations
        /// that do not carry a plan result. <paramref name="unlistedWithoutNote"/>
        /// lets a caller say the same thing in words that fit the operation; it
        /// defaults to the plan's.</summary>
        public static IReadOnlyList<string> Lines(
            IEnumerable<string> siteNotes, string siteSource, string unlistedWithoutNote)
        {
            // The daemon's notes always take precedence; the fallback sentence is used only when
            // cleaning leaves nothing and the site is unlisted.
            var lines = NightFrontReservationNotes.Clean(siteNotes);
            if (lines.Count == 0 && IsUnlistedSource(siteSource))
                return new[] { unlistedWithoutNote ?? UnlistedWithoutNote };
            return lines;
        }

        /// <summary>
        /// A suffix for a target-window card's last line, so a row stays
        /// identifiable as one at an unlisted site.
        /// </summary>
        public static string StatusSuffix(NightFrontPlanResult result)
            => IsUnlisted(result) ? " · unlisted site" : string.Empty;
    }
}
