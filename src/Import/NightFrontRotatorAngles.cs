using NINA.Core.Enum;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using System;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Fixed-position camera rig angle rules (fixed-angle targets). A
    /// rig with no rotator enabled — the "No Rotator" choice, value "No_Device"
    /// (NINA.Equipment's StaticDeviceIds.NO_ROTATOR), reported as 0° — or the
    /// "Manual Rotator" choice has exactly one capturable mechanical
    /// position.
    /// </summary>
    public static class NightFrontRotatorAngles {
        public const double FullCircleDegrees = 360d;

        /// <summary>
        /// Angular distance under which two rotator angles are the same.
        /// </summary>
        public const double SameAngleToleranceDegrees = 1d;

        /// <summary>
        /// The "No rotator" backend choice's device id (NINA.Equipment's
        /// StaticDeviceIds.NO_ROTATOR).
        /// </summary>
        public const string NoDeviceId = "No_Device";

        public const double NoRotatorAngleDegrees = 0d;

        /// <summary>
        /// The "Manual Rotator" backend choice's device id (NINA.Equipment's
        /// StaticDeviceIds.MANUAL_ROTATOR).
        /// </summary>
        public const string ManualRotatorId = "Manual Rotator";

        /// <summary>True when the active profile has no rotator at all — a fixed camera rig.</summary>
        public static bool NoRotatorChosen(IProfileService profileService) {
            try {
                // Ordinal comparison means the id has to match exactly, case included.
                return string.Equals(profileService?.ActiveProfile?.RotatorSettings?.Id, NoDeviceId, StringComparison.Ordinal);
            } catch (Exception) {
                // Any failure reading the profile counts as having a rotator rather than a fixed
                // rig.
                return false;
            }
        }

        /// <summary>True when the active profile's rotator is NINA's static "Manual Rotator" — no hardware at all.</summary>
        public static bool ManualRotatorChosen(IProfileService profileService) {
            try {
                return string.Equals(profileService?.ActiveProfile?.RotatorSettings?.Id, ManualRotatorId, StringComparison.Ordinal);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// True when the rig is a fixed-angle rig; its one mechanical angle comes
        /// back when known (null for a manual rotator that is not connected).
        /// </summary>
        public static bool FixedAngleRig(IProfileService profileService, IRotatorMediator rotatorMediator, out double? angleDegrees) {
            angleDegrees = null;
            if (NoRotatorChosen(profileService)) {
                // A no-rotator rig always reports 0° as its single position.
                angleDegrees = NoRotatorAngleDegrees;
                return true;
            }
            if (!ManualRotatorChosen(profileService)) {
                return false;
            }
            try {
                var info = rotatorMediator?.GetInfo();
                if (info != null && info.Connected) {
                    // When the manual rotator is not connected, the angle stays null but the rig
                    // still counts as fixed.
                    angleDegrees = info.MechanicalPosition;
                }
            } catch (Exception) {
                angleDegrees = null;
            }
            // This returns true for a manual rotator even when reading the angle failed.
            return true;
        }

        /// <summary>
        /// The full usable span of the rotator's mechanical angle range
        /// (360 / 180 / 90 for the profile's range type), falling back to a
        /// full circle when the profile cannot describe it.
        /// </summary>
        public static double RangeSpanDegrees(IProfileService profileService) {
            try {
                var rangeType = profileService?.ActiveProfile?.RotatorSettings?.RangeType;
                if (rangeType == RotatorRangeTypeEnum.HALF) {
                    return 180d;
                }
                if (rangeType == RotatorRangeTypeEnum.QUARTER) {
                    return 90d;
                }
                // FULL, and any unrecognised range type, fall through to 360.
                return FullCircleDegrees;
            } catch (Exception) {
                return FullCircleDegrees;
            }
        }

        /// <summary>
        /// Shortest angular distance between two angles on a circle whose mechanical
        /// span is <paramref name="rangeSpanDegrees"/> — 0° apart and 360° apart are
        /// the same angle on a full circle, 0 and 180 are not.
        /// </summary>
        public static double Separation(double firstAngleDegrees, double secondAngleDegrees, double rangeSpanDegrees) {
            // A zero or negative span falls back to a full circle, which avoids taking a modulus
            // by zero.
            var span = rangeSpanDegrees > 0 ? rangeSpanDegrees : FullCircleDegrees;
            var forward = EuclidianModulus(firstAngleDegrees - secondAngleDegrees, span);
            // Example: 350° and 10° on a 360 span give a forward distance of 340, so the result is
            // 20; on a 180 span, 0° and 180° give 0.
            return Math.Min(forward, span - forward);
        }

        /// <summary>True when two angles are the same within <see cref="SameAngleToleranceDegrees"/> on the rotator's range.</summary>
        public static bool SameAngle(double firstAngleDegrees, double secondAngleDegrees, double rangeSpanDegrees) {
            return Separation(firstAngleDegrees, secondAngleDegrees, rangeSpanDegrees) < SameAngleToleranceDegrees;
        }

        private static double EuclidianModulus(double value, double divisor) {
            var remainder = value % divisor;
            // C#'s % keeps the sign of the dividend, so -20 % 360 is -20; adding the divisor
            // brings it to 340.
            return remainder < 0 ? remainder + divisor : remainder;
        }
    }
}
