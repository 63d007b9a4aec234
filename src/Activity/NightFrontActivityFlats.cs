using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Activity {
    /// <summary>
    /// Builds the FLATS tab's rows from the calibration requirement records, including each
    /// done row's wall-clock time and the observing-night cut for "tonight".
    /// </summary>
    public static class NightFrontActivityFlats {

        /// <summary>
        /// The Flats tab's two lists: a record with no completion date is queued (and marked
        /// as shooting when a live claim holds it), and one with a date is done — listed only
        /// when that date falls in the current observing night.
        ///
        /// The camera lack is optional and is passed through to each row's description.
        /// </summary>
        public static NightFrontActivityFlatsView From(IEnumerable<NightFrontCalibrationRequirement> requirements,
            DateTime now, NightFrontCameraLack lacks = default) {
            // A null sequence counts as no records, and null records are dropped before both lists
            // are built.
            var slots = (requirements ?? Enumerable.Empty<NightFrontCalibrationRequirement>())
                .Where(r => r != null)
                .ToList();

            // The night is worked out once from now, so every done row is tested against the same
            // window.
            var night = NightFrontMetadataPaths.ObservingNight(now);

            // Sort keys are rotator angle, then filter ignoring case, then normalized binning,
            // gain and offset. DateAdded breaks any remaining tie so equal sets keep a stable
            // order.
            var queued = slots
              .Where(r => !r.FlatsCompletedDate.HasValue)
              .OrderBy(r => r.RotationAngle)
              .ThenBy(r => r.Filter ?? string.Empty, StringComparer.OrdinalIgnoreCase)
              .ThenBy(r => NightFrontCalibrationRequirement.NormalizedBinning(r.Binning))
              .ThenBy(r => r.Gain)
              .ThenBy(r => r.Offset)
              .ThenBy(r => r.DateAdded)
              .Select(r => new NightFrontActivityFlatRow(Describe(r, lacks), IsShooting(r, now) ? "⟳ shooting" : string.Empty, false))
              .ToList();

            // Membership in tonight is tested on the stored completion date converted to UTC.
            // Ordering and the shown clock time use the local value.
            var doneTonight = slots
              .Where(r => r.FlatsCompletedDate.HasValue)
              .Select(r => new { Record = r, Local = AsLocal(r.FlatsCompletedDate.Value) })
              .Where(x => InNight(x.Record.FlatsCompletedDate.Value, night))
              .OrderBy(x => x.Local)
              .Select(x => new NightFrontActivityFlatRow(Describe(x.Record, lacks), NightFrontActivityText.Clock(x.Local), true))
              .ToList();

            return new NightFrontActivityFlatsView(queued, doneTonight);
        }

        /// <summary>
        /// A claimed record whose claim is not stale, so the row can say ⟳ shooting.
        /// </summary>
        public static bool IsShooting(NightFrontCalibrationRequirement requirement, DateTime now)
            => requirement.Claimed && !NightFrontMetadataStore.IsStaleClaim(requirement, now);

        /// <summary>The row's text: filter, rotator angle, normalized binning, gain, offset and
        /// readout mode, formatted by NightFrontActivityText.FlatSet.</summary>
        public static string Describe(NightFrontCalibrationRequirement requirement, NightFrontCameraLack lacks = default)
            => NightFrontActivityText.FlatSet(requirement.Filter, requirement.RotationAngle,
                NightFrontCalibrationRequirement.NormalizedBinning(requirement.Binning),
                requirement.Gain, requirement.Offset, requirement.ReadoutMode, lacks);

        /// <summary>
        /// Only UTC values are converted. Local or Unspecified values are taken to be local time
        /// already.
        /// </summary>
        private static DateTime AsLocal(DateTime value)
            => value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;

        private static bool InNight(DateTime completed, NightFrontSiteNight.Night night) {
            var when = NightFrontSiteNight.NowAsUtc(completed);
            // The window is half-open, so a completion exactly at EndUtc does not count as
            // tonight.
            return when >= night.StartUtc && when < night.EndUtc;
        }
    }
}
