using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>NightFront's own words about one active comet or asteroid target for one reservation night.</summary>
    internal static class NightFrontMovingAnnouncer
    {
        /// <summary>
        /// Announces the composed notes for one plan result; a note that matches an imported
        /// moving-target line's text goes to the user as a warning, every other note only to the
        /// log and activity record.
        /// </summary>
        internal static string Announce(NightFrontPlanResult result, NightFrontJsonImporter importer, string source, Func<Version> orbitalsVersion = null, bool floorInForce = true)
        {
            try
            {
                var lines = importer?.MovingTargetLines ?? Array.Empty<NightFrontMovingImportLine>();
                // The update line is asked for only while the orbital floor is in force and the plan's moving targets
                // are actually in this sequence -- a reservation with no comet or asteroid never hears about the floor.
                var updateNote = floorInForce && importer?.MovingTargetsImported == true
                    ? NightFrontOrbitals.UpdateOrbitalsNote((orbitalsVersion ?? NightFrontOrbitals.InstalledVersion).Invoke(), floorInForce)
                    : null;
                var notes = NightFrontMovingNotes.Compose(result?.MovingTargetNotes, result?.MovingExportNotes, lines, updateNote);
                // Ordinal matching, so a note counts as an imported line only when its text is
                // identical, case included.
                var imported = new HashSet<string>(lines.Select(l => l.Text), StringComparer.Ordinal);
                foreach (var note in notes)
                {
                    if (imported.Contains(note))
                    {
                        NightFrontNotify.Warning("NightFront: " + note, "moving-target");
                        continue;
                    }

                    Logger.Info("NightFront: " + source + ": " + note);
                    NightFrontActivityLog.Record("moving-target", "info", note);
                }

                // On any failure the method returns an empty suffix rather than throwing, so the
                // caller's answer goes out without the moving-target status.
                return NightFrontMovingNotes.StatusSuffix(notes, lines.Count);
            }
            catch (Exception ex)
            {
                // Never break the observing answer over an advisory: warn, with the reason.
                Logger.Warning("NightFront: could not show the comet and asteroid notes: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
