using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyRotator;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.DependencyInjection;
using NINA.Sequencer.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The pure half of <see cref="NightFrontFlatsRun"/> — claiming the next unshot flat set from an open
    /// metadata file and recording the set as done afterwards — split out so both can be driven without
    /// NINA's sequencer item lifecycle or the camera. The claim/complete protocol itself lives in
    /// <see cref="NightFrontMetadataStore"/>.
    /// </summary>
    internal static class NightFrontFlatsRunProtocol {
        /// <summary>
        /// Claims the next unshot flat set in the open metadata file on a <see cref="Task.Run"/> worker.
        /// Returns null when nothing is claimable. With a known <paramref name="currentAngle"/> a set at
        /// that angle is tried first; when none is found the claim widens to any angle, unless
        /// <paramref name="onlyAtCurrentAngle"/> restricts it to the current one.
        /// </summary>
        public static Task<NightFrontCalibrationRequirement> ClaimAsync(
            string livePath, IReadOnlyList<string> filterOrder, double? currentAngle, double rangeSpanDegrees, CancellationToken token, bool onlyAtCurrentAngle = false) => Task.Run(() => {
                // Write any pending outcomes to disk before claiming.
                NightFrontMetadataStore.FlushPendingOutcomes(livePath);
                // Only a known angle gets the angle-first attempt. With a null angle the claim
                // goes straight to any angle, even when onlyAtCurrentAngle is set, because that
                // restriction applies only alongside a known angle.
                NightFrontCalibrationRequirement primary = currentAngle != null
                    ? NightFrontMetadataStore.ClaimNext(livePath, filterOrder, currentAngle, rangeSpanDegrees, token) : null;

                // Runs restricted to one angle must not spill into other angles here.
                return primary != null || (onlyAtCurrentAngle && currentAngle != null) ? primary
                    : NightFrontMetadataStore.ClaimNext(livePath, filterOrder, null, rangeSpanDegrees, token);
            }, token);

        // One warning per distinct unreachable-angle set per run, not one per call.
        private static readonly object unreachableAnglesLock = new object();
        /// <summary>
        /// Lives for the whole process and is shared by both warning kinds. Each key ends with the
        /// observing-night token, so the same report appears again once a new night begins.
        /// </summary>
        private static readonly HashSet<string> unreachableAnglesReported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the user-facing warning for outstanding angles that are outside the current hardware
        /// constraint — the manual rotator's setting, or "no rotator chosen" when the profile has none.
        /// Null means nothing to warn about: <paramref name="angles"/> is empty, or this exact set has
        /// already been reported for (<paramref name="livePath"/>, constraint, observing night).
        /// Kept separate from <see cref="WarnUnreachableAngles"/> so the warn-at-most-once decision is
        /// testable with plain inputs.
        /// </summary>
        internal static string? TakeUnreachableAnglesWarning(
            string livePath, IReadOnlyList<double> angles, DateTime now, double shootingAngle = 0, bool manualRotator = false) {
            // Returns before anything is added to the report set, so an empty result never
            // suppresses a later warning.
            if (angles == null || angles.Count == 0) return null;

            // The key uses this text, so order matters: 90°, 180° and 180°, 90° count as two
            // different reports. Angles that print alike, such as 12.344 and 12.341 (both
            // "12.34°"), count as one.
            var anglesText = string.Join(", ", angles.Select(Degrees));
            var requiredText = Degrees(shootingAngle);

            // The wording's subject is whatever constraint produced the empty set: a fixed manual-
            // rotator angle, or "no rotator chosen" in the profile. Same suppression for both.
            var reportKey = livePath + "|" + (manualRotator ? "manual " + requiredText : "none") + "|" + anglesText + "|" + NightFrontMetadataPaths.ObservingNight(now).Token;
            // A key looks like "path|none|90°, 180°|token" or "path|manual 0°|90°|token". A change
            // in the manual angle or the angle set makes a new report.
            lock (unreachableAnglesLock) {
                // Add runs before the message is built, so among concurrent callers with the same
                // key only the first one gets a message.
                if (!unreachableAnglesReported.Add(reportKey)) return null;
            }

            return manualRotator
                ? $"NightFront: the manual rotator is at {requiredText}, so flats are shot only for requirements at {requiredText}. "
                + $"Requirements recorded at {anglesText} were left outstanding; rotate the camera by hand to one of those "
                + $"angles (and set NINA's Manual Rotator to it) to shoot them."
                : $"NightFront: no rotator is chosen in the active profile, so flats are shot only for requirements at {requiredText}. "
                + $"Requirements recorded at {anglesText} were left outstanding "
                + $"(the camera cannot reach those angles); choose a rotator in the profile to shoot them.";
        }

        /// <summary>
        /// Invariant culture with at most two decimals, so 12.5 prints as "12.5°" and 90 as "90°"
        /// whatever the machine locale.
        /// </summary>
        private static string Degrees(double angle) => angle.ToString("0.##", CultureInfo.InvariantCulture) + "°";

        /// <summary>
        /// Warns — via NINA's log and its notification bell — when the file holds outstanding
        /// requirements away from <paramref name="shootingAngle"/>, at most once per distinct report
        /// (see <see cref="TakeUnreachableAnglesWarning"/>), using the machine's local clock.
        /// Returns those angles.
        /// </summary>
        internal static IReadOnlyList<double> WarnUnreachableAngles(
            string livePath, double shootingAngle, double rangeSpanDegrees, bool manualRotator) {
            // The angles are returned on every call, even when the warning is suppressed.
            var unreachableAngles = NightFrontMetadataStore.OutstandingAnglesAwayFrom(livePath, shootingAngle, rangeSpanDegrees);
            // The local clock decides which observing night the suppression key falls in.
            var warning = TakeUnreachableAnglesWarning(livePath, unreachableAngles, DateTime.Now, shootingAngle, manualRotator);
            if (warning != null) {
                Logger.Warning(warning);
                NightFrontNotify.Warning(warning, "flats");
            }
            return unreachableAngles;
        }

        /// <summary>
        /// The once-per-run message for a manual rotator that is chosen in the active profile but not
        /// connected, so its angle is unknown. Null once already reported for the same file and
        /// observing night.
        /// </summary>
        internal static string? TakeManualRotatorAngleUnknownWarning(string livePath, DateTime now) {
            // The "manual-unknown" segment keeps this key apart from the angle-set keys, so
            // reporting this case does not silence an unreachable-angle warning.
            var reportKey = livePath + "|manual-unknown|" + NightFrontMetadataPaths.ObservingNight(now).Token;
            lock (unreachableAnglesLock) {
                if (!unreachableAnglesReported.Add(reportKey)) return null;
            }
            return "NightFront: NINA's Manual Rotator is chosen in the active profile but not connected, so its angle is unknown and no flats were shot. "
                + "Connect it (at the angle the camera is turned to) to shoot them.";
        }

        /// <summary>
        /// Warns, once per run, via NINA's log and its notification bell, that the manual rotator is
        /// not connected and its angle is unknown (see <see cref="TakeManualRotatorAngleUnknownWarning"/>).
        /// </summary>
        internal static void WarnManualRotatorAngleUnknown(string livePath, DateTime now) {
            var warning = TakeManualRotatorAngleUnknownWarning(livePath, now);
            if (warning != null) {
                Logger.Warning(warning);
                NightFrontNotify.Warning(warning, "flats");
            }
        }

        /// <summary>
        /// Runs <paramref name="shoot"/> and records the result in the metadata file only if it returns
        /// successfully, so a set nothing was actually shot for is never marked done.
        ///
        /// If the shot fails, the claim is handed back and the original failure is rethrown. If
        /// recording after a successful shot fails, the failure is logged and surfaced to the user;
        /// the set is not re-queued, and the completion is held in memory until the next successful
        /// write to the file.
        /// </summary>
        public static async Task ShootAndRecordAsync(
            string livePath, NightFrontCalibrationRequirement claimed, Func<Task> shoot, CancellationToken token) {
            try {
                // The set counts as shot only if this returns normally. Any exception,
                // cancellation included, leads to the hand-back path.
                await shoot();
            } catch (Exception shotFailure) {
                string? releaseFailed = null;
                try {
                    // The store call runs on a worker thread because it is file I/O. If it fails,
                    // that failure is only logged and recorded, and the shot failure is still what
                    // propagates.
                    await Task.Run(() => NightFrontMetadataStore.ReleaseClaim(livePath, claimed.Id, token));
                } catch (Exception releaseFailure) {
                    releaseFailed = ReleaseFailed(livePath, claimed, shotFailure, releaseFailure);
                    Logger.Error(releaseFailed);
                }
                if (releaseFailed == null) {
                    NightFrontActivityLog.Record("flats", "warning", HandedBack(claimed, shotFailure));
                } else {
                    NightFrontActivityLog.Record(
                        "flats", "error",
                        NightFrontActivityText.FromNotification(releaseFailed));
                }
                // Rethrows the original shot failure with its stack trace. A release failure never
                // replaces it.
                throw;
            }
            try {
                // Reached only after a successful shot. A failure from here on does not release
                // the claim, so the set is not shot again in this run.
                await Task.Run(() => NightFrontMetadataStore.MarkCompleted(livePath, claimed.Id, token));
            } catch (OperationCanceledException) {
                // User cancellation, not a failure — name it that way, and let the cancellation through unchanged.
                var stopped = ShotButUnrecorded(livePath, claimed, "the sequence was stopped while it was retrying");
                // Cancellation is recorded as a warning and rethrown as is, so callers still see
                // an OperationCanceledException.
                Logger.Warning(stopped);
                NightFrontActivityLog.Record("flats", "warning", NightFrontActivityText.FromNotification(stopped));
                throw;
            } catch (Exception recordFailure) {
                var wasted = ShotButUnrecorded(
                    livePath, claimed, NightFrontAtomicWrite.Describe(recordFailure.InnerException ?? recordFailure).TrimEnd('.'));
                Logger.Error(wasted);
                NightFrontActivityLog.Record("flats", "error", NightFrontActivityText.FromNotification(wasted));
                // Wrapped so the caller still sees a failure even though the frames exist, with
                // the original kept as the inner exception.
                throw new IOException(wasted, recordFailure);
            }
            // The "shot" entry is written only after the completion has been recorded.
            NightFrontActivityLog.Record("flats", "info", Shot(claimed));
        }

        internal static string Shot(NightFrontCalibrationRequirement claimed) => "Shot the " + Describe(claimed) + " flats";

        internal static string HandedBack(NightFrontCalibrationRequirement claimed, Exception why) =>
            why is OperationCanceledException
                ? $"Handed back the {Describe(claimed)} flats: the sequence was stopped before the set finished"
                : $"Handed back the {Describe(claimed)} flats: the set did not finish ({why.Message})";

        internal static string ReleaseFailed(string livePath, NightFrontCalibrationRequirement claimed, Exception shotFailure, Exception releaseFailure) =>
            $"NightFront: the {Describe(claimed)} flats did not complete " +
            $"({NightFrontAtomicWrite.Describe(shotFailure)}), and releasing its claim in " +
            $"'{livePath}' also failed ({NightFrontAtomicWrite.Describe(releaseFailure)}). " +
            $"The release is held in memory and will be written on the next successful write to that file; " +
            $"until then the requirement stays claimed there (if NINA exits first, a flats run from the next observing night on recovers it).";

        private static string ShotButUnrecorded(string livePath, NightFrontCalibrationRequirement claimed, string why) =>
            $"NightFront: the {Describe(claimed)} flats WERE SHOT, but recording them as complete in " +
            $"'{livePath}' failed ({why}). They are NOT being re-queued: the completion is held in memory " +
            $"and will be written on the next successful write to that file (at the latest, at the start of the next flats run). " +
            $"If NINA exits before then, the requirement stays claimed in the file until the next observing night begins " +
            $"(noon at the site); a flats run after that recovers it and shoots the set again.";

        private static string Describe(NightFrontCalibrationRequirement claimed) {
            // Binning is normalized first and shown only above 1, so 1x1 sets carry no binning
            // text.
            var binning = NightFrontCalibrationRequirement.NormalizedBinning(claimed.Binning);
            var binningText = binning > 1 ? $", binning {binning}x{binning}" : string.Empty;
            // This angle is formatted with the current culture, unlike Degrees, so the decimal
            // separator can differ between machines.
            return $"{claimed.Filter} @ {claimed.RotationAngle:0.##}° (gain {claimed.Gain}, offset {claimed.Offset}{binningText})";
        }
    }
}
