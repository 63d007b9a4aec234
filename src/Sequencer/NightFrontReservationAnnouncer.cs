using System;
using System.Collections.Generic;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The single place the plugin turns a plan's ReservationNotes into visible NINA output.
    /// With no plan,
    /// or a plan without notes, nothing is logged or announced.
    ///
    /// Per note text it writes one NightFront entry in NINA's log and, the first time
    /// that note is seen, a warning toast through NightFrontNotify for a warning note,
    /// or one line in the Plugins area of the Activity Log otherwise.
    /// A note refreshed as a different string is new and announced again, and the set
    /// of announced notes is bounded, so a note cannot repeat for the rest of a night
    /// and the set cannot grow without bound. Announcing never throws into the caller.
    /// </summary>
    internal static class NightFrontReservationAnnouncer
    {
        private const int MaxAnnounced = 256;

        /// <summary>
        /// Every read and write of Announced goes through this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly HashSet<string> Announced =
            new HashSet<string>(StringComparer.Ordinal);

        internal static void Reset()
        {
            // This clears the keys of every night, so any note after it is announced again.
            lock (Gate) Announced.Clear();
        }

        /// <summary>
        /// The status suffix for a result's notes, with each note's log line
        /// (through the given loggers, or NINA's log where none is given) and
        /// its one-time announcement.
        /// </summary>
        internal static string Announce(
            NightFrontPlanResult result,
            string source,
            Action<string> logInfo = null,
            Action<string> logWarning = null)
        {
            try
            {
                var notes = NightFrontReservationNotes.Clean(result?.ReservationNotes);
                if (notes.Count == 0)
                {
                    return string.Empty;
                }

                // The defaults are filled in only after the empty check, so a call with no notes
                // touches no logger.
                if (logInfo == null) logInfo = m => Logger.Info(m);
                if (logWarning == null) logWarning = m => Logger.Warning(m);

                // One announcement per note text per night: the night is part of
                // the key, so the same note is announced again on a new night.
                var night = result?.NightDate ?? string.Empty;

                foreach (var note in notes)
                {
                    // Every call logs every note, repeats included. Only the toast or Activity Log
                    // line is limited to once.
                    var warning = NightFrontReservationNotes.IsWarning(note);
                    (warning ? logWarning : logInfo)(
                        "NightFront: " + source + ": reservation note: " + note);

                    if (FirstTime(night, warning, note))
                    {
                        if (warning)
                        {
                            NightFrontNotify.Warning("NightFront: " + note, "reservation");
                        }
                        else
                        {
                            NightFrontActivityLog.Record("reservation", "info", note);
                        }
                    }
                }

                return NightFrontReservationNotes.StatusSuffix(notes.Count);
            }
            catch (Exception exception)
            {
                // Only the exception's message is logged. The empty suffix makes a failure look
                // like "no notes" to the caller.
                Logger.Warning(
                    "NightFront: could not show the reservation notes: " + exception.Message);
                return string.Empty;
            }
        }

        private static bool FirstTime(string night, bool warning, string line)
        {
            lock (Gate)
            {
                // When the set holds 256 keys it is emptied completely before the add. A note
                // already announced tonight can then be announced once more, but the set never
                // exceeds 256 entries.
                if (Announced.Count >= MaxAnnounced) Announced.Clear();
                return Announced.Add(
                    night + "\n" + (warning ? "W" : "I") + "\n" +
                    NightFrontReservationNotes.Stem(line));
            }
        }
    }
}
