using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NINA.Core.Utility;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The decisions the flats run's instructions are built from, split out of
    /// <see cref="NightFrontTakeFlatsInstruction"/> so they can be tested without a sequencer. The
    /// run claims a requirement, holds it in memory while the set is shot, then marks it complete
    /// or, when the set fails, releases the claim.
    /// </summary>
    internal static class NightFrontFlatsRunProtocol
    {
        /// <summary>
        /// Claims the next outstanding flat requirement -- at the current angle first, any
        /// outstanding angle second, unless the run is limited to shooting only at the current
        /// angle. Returns <c>null</c> when there is nothing to shoot.
        /// </summary>
        public static Task<NightFrontCalibrationRequirement?> ClaimAsync(string livePath, IReadOnlyList<string> filterOrder, double? currentAngle, double rangeSpanDegrees, CancellationToken token, bool onlyAtCurrentAngle = false)
        {
            // Runs on a pool thread so the file work does not block the caller; the token also
            // cancels the task if it has not started yet.
            return Task.Run(
                () =>
                {
                    // Outcomes held in memory are written before any new claim.
                    NightFrontMetadataStore.FlushPendingOutcomes(livePath);
                    // The first pass runs only when the current angle is known; with no angle it
                    // goes straight to the any-angle pass below.
                    NightFrontCalibrationRequirement? first = currentAngle.HasValue
                        ? NightFrontMetadataStore.ClaimNext(livePath, filterOrder, currentAngle, rangeSpanDegrees, token)
                        : null;
                    // Limiting to the current angle applies only when that angle is known, so an
                    // unknown angle still falls back to any outstanding angle.
                    if (first != null || (onlyAtCurrentAngle && currentAngle.HasValue))
                    {
                        return first;
                    }
                    // Passing no angle asks for an outstanding requirement at any angle.
                    return NightFrontMetadataStore.ClaimNext(livePath, filterOrder, null, rangeSpanDegrees, token);
                },
                token);
        }

        // Each notice is given once per file, angle set and observing night.
        private static readonly object unreachableAnglesLock = new object();
        /// <summary>
        /// Holds keys from every file and night for the life of the process and is never cleared.
        /// The set is shared by both notices, so their keys must not collide.
        /// </summary>
        private static readonly HashSet<string> unreachableAnglesReported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Invariant culture keeps the key and the text the same on every locale, so 90.456 gives
        /// "90.46°" and 90 gives "90°".
        /// </summary>
        private static string Degrees(double angle) => angle.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "°";

        /// <summary>
        /// The warning text an outstanding-but-unreachable-angle notice should carry, or
        /// <c>null</c> when none should be given now (no angles outstanding, or the same notice
        /// was already given for this file/rotator/angle set on this observing night). Pure -- the
        /// caller speaks it.
        /// </summary>
        internal static string? TakeUnreachableAnglesWarning(string livePath, IReadOnlyList<double> angles, DateTime now, double shootingAngle = 0.0, bool manualRotator = false)
        {
            if (angles == null || angles.Count == 0)
            {
                return null;
            }
            // The list goes into the key in the order given, so the same angles in a different
            // order count as a different notice.
            var list = string.Join(", ", angles.Select(Degrees));
            // The key includes the observing night, so the notice is given again on a later night.
            var key = livePath + "|" + (manualRotator ? "manual " + Degrees(shootingAngle) : "none") + "|" + list
                + "|" + NightFrontMetadataPaths.ObservingNight(now).Token;
            // HashSet is not thread-safe, and instructions may ask from different threads.
            lock (unreachableAnglesLock)
            {
                // The key is recorded before the text is returned, so a notice that the caller
                // never speaks still counts as given.
                if (!unreachableAnglesReported.Add(key))
                {
                    return null;
                }
            }
            var shoot = Degrees(shootingAngle);
            if (manualRotator)
            {
                return $"NightFront: the manual rotator is at {shoot}, so flats are shot only for requirements at {shoot}. " +
                       $"Requirements recorded at {list} were left outstanding; rotate the camera by hand to one of those " +
                       "angles (and set NINA's Manual Rotator to it) to shoot them.";
            }
            return $"NightFront: no rotator is chosen in the active profile, so flats are shot only for requirements at {shoot}. " +
                   $"Requirements recorded at {list} were left outstanding (the camera cannot reach those angles); choose a rotator in the profile to shoot them.";
        }

        /// <summary>
        /// Gives the notice (once) why outstanding requirements at other angles are being left
        /// unshot, and returns those outstanding angles.
        /// </summary>
        internal static IReadOnlyList<double>? WarnUnreachableAngles(string livePath, double shootingAngle, double rangeSpanDegrees, bool manualRotator)
        {
            var angles = NightFrontMetadataStore.OutstandingAnglesAwayFrom(livePath, shootingAngle, rangeSpanDegrees);
            var warning = TakeUnreachableAnglesWarning(livePath, angles, DateTime.Now, shootingAngle, manualRotator);
            if (warning is not null)
            {
                Logger.Warning(warning);
                NightFrontNotify.Warning(warning, "flats");
            }
            return angles;
        }

        /// <summary>
        /// The warning text of the notice when the active profile's NINA Manual Rotator is chosen
        /// but not connected (its angle unknown), or <c>null</c> when none should be given now
        /// (already given for this file on this observing night).
        /// </summary>
        internal static string? TakeManualRotatorAngleUnknownWarning(string livePath, DateTime now)
        {
            // Keyed with the observing night it was given in, like the unreachable-angles notice.
            var key = livePath + "|manual-unknown|" + NightFrontMetadataPaths.ObservingNight(now).Token;
            // Shares the set and lock with the unreachable-angles notice. The "manual-unknown"
            // segment cannot equal that notice's second segment, which is "none" or "manual " plus
            // an angle.
            lock (unreachableAnglesLock)
            {
                if (!unreachableAnglesReported.Add(key))
                {
                    return null;
                }
            }
            return "NightFront: NINA's Manual Rotator is chosen in the active profile but not connected, so its angle is unknown and no flats were shot. " +
                   "Connect it (at the angle the camera is turned to) to shoot them.";
        }

        internal static void WarnManualRotatorAngleUnknown(string livePath, DateTime now)
        {
            var warning = TakeManualRotatorAngleUnknownWarning(livePath, now);
            if (warning is not null)
            {
                Logger.Warning(warning);
                NightFrontNotify.Warning(warning, "flats");
            }
        }

        // Publishes the claim as in flight before the set is shot.
        private static async Task ShootInFlight(Guid claimId, Func<Task> shoot)
        {
            // The claim is published before the shot is awaited, so it is visible for the whole
            // time the set is being shot.
            NightFrontMetadataStore.InFlightClaim.Value = claimId;
            await shoot();
        }

        /// <summary>
        /// Shoots the claimed set: on success marks it complete in the live metadata file and
        /// records the shot in the activity log.
        /// </summary>
        /// <remarks>
        /// When the set fails, its claim is released and the failure is rethrown; a failed release
        /// is logged as an error. When the mark fails after the set was shot, the failure is logged
        /// and reported, and an <see cref="IOException"/> carrying the text is thrown.
        /// </remarks>
        public static async Task ShootAndRecordAsync(string livePath, NightFrontCalibrationRequirement claimed, Func<Task> shoot, CancellationToken token)
        {
            try
            {
                await ShootInFlight(claimed.Id, shoot);
            }
            catch (Exception shotFailure)
            {
                string? releaseFailed = null;
                try
                {
                    // Passes the run's token to the release. When the shot failed because of
                    // cancellation, that token may already be cancelled.
                    await Task.Run(() => NightFrontMetadataStore.ReleaseClaim(livePath, claimed.Id, token));
                }
                catch (Exception releaseFailure)
                {
                    releaseFailed = ReleaseFailed(livePath, claimed, shotFailure, releaseFailure);
                    Logger.Error(releaseFailed);
                }
                // The outcome belongs in the activity log whether or not the release worked.
                if (releaseFailed is null)
                {
                    NightFrontActivityLog.Record("flats", "warning", HandedBack(claimed, shotFailure));
                }
                else
                {
                    NightFrontActivityLog.Record("flats", "error", NightFrontActivityText.FromNotification(releaseFailed));
                }
                // Rethrows the shot failure with its stack, never the release failure, which is
                // only logged.
                throw;
            }

            try
            {
                // Reached only when the shot finished without throwing, so a set is never marked
                // complete unless it was shot.
                await Task.Run(() => NightFrontMetadataStore.MarkCompleted(livePath, claimed.Id, token));
            }
            catch (OperationCanceledException)
            {
                var stopped = ShotButUnrecorded(livePath, claimed, "the sequence was stopped while it was retrying");
                Logger.Warning(stopped);
                NightFrontActivityLog.Record("flats", "warning", NightFrontActivityText.FromNotification(stopped));
                throw;
            }
            catch (Exception metadataFailure)
            {
                // The inner exception usually carries the real cause. The trailing period is
                // trimmed because the text goes inside parentheses that are followed by a sentence
                // of their own.
                var unrecorded = ShotButUnrecorded(livePath, claimed, NightFrontAtomicWrite.Describe(metadataFailure.InnerException ?? metadataFailure).TrimEnd('.'));
                Logger.Error(unrecorded);
                NightFrontActivityLog.Record("flats", "error", NightFrontActivityText.FromNotification(unrecorded));
                throw new IOException(unrecorded, metadataFailure);
            }

            // Logged only when both the shot and the mark succeeded.
            NightFrontActivityLog.Record("flats", "info", Shot(claimed));
        }

        internal static string Shot(NightFrontCalibrationRequirement claimed)
        {
            return "Shot the " + Describe(claimed) + " flats";
        }

        internal static string HandedBack(NightFrontCalibrationRequirement claimed, Exception why)
        {
            // A cancellation gets fixed wording instead of its exception message.
            if (why is not OperationCanceledException)
            {
                return $"Handed back the {Describe(claimed)} flats: the set did not finish ({why.Message})";
            }
            return "Handed back the " + Describe(claimed) + " flats: the sequence was stopped before the set finished";
        }

        internal static string ReleaseFailed(string livePath, NightFrontCalibrationRequirement claimed, Exception shotFailure, Exception releaseFailure)
        {
            return $"NightFront: the {Describe(claimed)} flats did not complete " +
                   $"({NightFrontAtomicWrite.Describe(shotFailure)}), and releasing its claim in " +
                   $"'{livePath}' also failed ({NightFrontAtomicWrite.Describe(releaseFailure)}). " +
                   "The release is held in memory and will be written on the next successful write to that file; until then the requirement stays claimed there (if NINA exits first, a flats run from the next observing night on recovers it).";
        }

        private static string ShotButUnrecorded(string livePath, NightFrontCalibrationRequirement claimed, string why)
        {
            return $"NightFront: the {Describe(claimed)} flats WERE SHOT, but recording them as complete in " +
                   $"'{livePath}' failed ({why}). They are NOT being re-queued: the completion is held in memory " +
                   "and will be written on the next successful write to that file (at the latest, at the start of the next flats run). If NINA exits before then, the requirement stays claimed in the file until the next observing night begins (noon at the site); a flats run after that recovers it and shoots the set again.";
        }

        private static string Describe(NightFrontCalibrationRequirement claimed)
        {
            var binning = NightFrontCalibrationRequirement.NormalizedBinning(claimed.Binning);
            // Binning appears only above 1, so 2 gives ", binning 2x2" and 1 adds nothing.
            var binningText = binning > 1 ? $", binning {binning}x{binning}" : string.Empty;
            return $"{claimed.Filter} @ {claimed.RotationAngle:0.##}° (gain {claimed.Gain}, offset {claimed.Offset}{binningText})";
        }
    }
}
