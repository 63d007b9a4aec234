using System;
using System.Collections.Generic;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Surfaces the site check — "is this plan for this location?" — where
    /// NightFront sequence work is loaded.
    ///
    /// Every site line is logged; each distinct line is surfaced once per night
    /// per run: a mismatch as a warning notification, a matching site as an
    /// activity record. The reading and the verdict both live in
    /// Import/NightFrontSiteNotes.
    /// </summary>
    internal static class NightFrontSiteAnnouncer
    {
        /// <summary>
        /// Forgets which lines have been announced this run, so they can be
        /// announced afresh.
        /// </summary>
        internal static void Reset()
        {
            // Shares Gate with FirstTime so a clear never interleaves with an add.
            lock (Gate) { Announced.Clear(); }
        }

        /// <summary>
        /// Logs every site line of a plan, and surfaces each distinct line once.
        /// Returns the sequence-header suffix from NightFrontSiteNotes so the status
        /// line agrees with the announcement; empty when there is nothing to say.
        /// </summary>
        internal static string Announce(
            NightFrontPlanResult result,
            string source,
            Action<string> logInfo = null,
            Action<string> logWarning = null)
        {
            try
            {
                var lines = NightFrontSiteNotes.Lines(result);
                // No site lines means nothing is logged or announced, and the suffix is empty.
                if (lines.Count == 0) return string.Empty;

                logInfo ??= message => Logger.Info(message);
                logWarning ??= message => Logger.Warning(message);
                // One verdict covers the whole plan, so every line goes to the same channel.
                var unlisted = NightFrontSiteNotes.IsUnlisted(result);
                // A plan without a night date still dedupes, with all such lines under one shared
                // night key.
                var night = result?.NightDate ?? string.Empty;

                foreach (var line in lines)
                {
                    (unlisted ? logWarning : logInfo).Invoke($"NightFront: {source}: site: {line}");

                    // The log holds every line; beyond that, each distinct line is
                    // surfaced once per night: a notification for an unlisted site,
                    // an activity record otherwise.
                    if (FirstTime(night, unlisted, line))
                    {
                        if (unlisted)
                        {
                            NightFrontNotify.Warning(
                                $"NightFront: {line}", "site");
                        }
                        else
                        {
                            // Matching site — kept in the activity log.
                            NightFrontActivityLog.Record("site", "info", line);
                        }
                    }
                }

                return NightFrontSiteNotes.StatusSuffix(result);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; callers get an empty suffix, never an
                // exception.
                Logger.Warning($"NightFront: could not show where the plan was made: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Logs a reservation's recorded site notes, as warnings or as information.
        /// Nothing is shown beyond the log.
        /// </summary>
        internal static void LogCheck(
            IEnumerable<string> lines,
            bool warning,
            string source,
            Action<string> logInfo = null,
            Action<string> logWarning = null)
        {
            try
            {
                logInfo ??= message => Logger.Info(message);
                logWarning ??= message => Logger.Warning(message);

                foreach (var line in NightFrontReservationNotes.Clean(lines))
                {
                    (warning ? logWarning : logInfo).Invoke($"NightFront: {source}: site: {line}");
                }
            }
            catch (Exception ex)
            {
                // Swallowed so a failure while logging notes never reaches the caller.
                Logger.Warning($"NightFront: could not log where the {source} was made: {ex.Message}");
            }
        }

        /// <summary>Announcements, keyed night + channel + line — once per line in the run.</summary>
        private const int MaxAnnounced = 256;

        /// <summary>
        /// True only the first time this night, channel and line combination is seen since the last
        /// clear.
        /// </summary>
        private static bool FirstTime(string night, bool warning, string line)
        {
            lock (Gate)
            {
                // Cleared on overflow rather than evicting: the worst case is one
                // repeated announcement, which a bound this size makes rare.
                if (Announced.Count >= MaxAnnounced) Announced.Clear();

                // Newlines separate the parts, e.g. night "N", warning and line "L" give
                // "N\nW\nL". The channel is in the key, so one line seen as warning and as info is
                // announced twice.
                return Announced.Add(night + "\n" + (warning ? "W" : "I") + "\n" + line);
            }
        }

        private static readonly object Gate = new();
        /// <summary>
        /// Ordinal comparison: keys differing only in case count as distinct.
        /// </summary>
        private static readonly HashSet<string> Announced = new(StringComparer.Ordinal);
    }
}
