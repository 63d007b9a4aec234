/*
 * Sets a frame offset on a sequencer container through reflection, then checks that it took. Apply
 * calls the container's public SetOffset(double, double), reads OffsetSeparationArcsec and
 * OffsetPositionAngleDeg back, and recomputes the offset frame center from the head found at
 * Position.Coordinates using NightFrontSkyOffset. It returns null on success and otherwise a text
 * describing the first failed check.
 */
using System;
using System.Globalization;
using System.Reflection;
using NINA.Astrometry;
using NINA.Sequencer.Container;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Applies and verifies the offset a comet or asteroid frame carries, checking the container's
    /// frame center against NightFront's own geometry.
    /// </summary>
    internal static class NightFrontOrbitalsOffset {
        /// <summary>How far the frame center may fall from NightFront's own geometry and still
        /// count as carrying the offset.</summary>
        public const double ToleranceArcsec = 1.0;

        /// <summary>
        /// Each failure text starts with a verb and has no subject, e.g. "cannot offset a frame"
        /// when no SetOffset(double, double) exists.
        /// </summary>
        public static string Apply(object container, double separationArcsec, double positionAngleDeg) {
            if (container == null) return "built no container to offset";
            var offsetMethod = container.GetType().GetMethod("SetOffset",
                BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(double), typeof(double) }, null);
            if (offsetMethod == null) return "cannot offset a frame";
            try {
                offsetMethod.Invoke(container, new object[] { separationArcsec, positionAngleDeg });
            } catch (Exception ex) {
                // Reflection wraps the method's own exception in TargetInvocationException, so the
                // inner message is reported when there is one.
                var inner = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message;
                return "could not set the frame offset (" + inner + ")";
            }

            // Read back what the container now carries and compare it with what was asked.
            var ownSeparation = ReadDouble(container, "OffsetSeparationArcsec");
            var ownPositionAngle = ReadDouble(container, "OffsetPositionAngleDeg");
            // Exact equality: the container must hand back the very doubles it was given. An
            // unreadable property is NaN, which never compares equal, so it fails here too and
            // prints as "nothing".
            if (ownSeparation != separationArcsec || ownPositionAngle != positionAngleDeg)
                return "did not keep the frame offset it was given (it reads " +
                       $"{Describe(ownSeparation, "″")} at {Describe(ownPositionAngle, "°")}, not " +
                       $"{Describe(separationArcsec, "″")} at {Describe(positionAngleDeg, "°")})";

            // Verify the frame center against the one NightFront computes from the same head.
            var head = HeadOf(container);
            if (head == null) return "reported no position for it after the frame offset";
            var target = (container as IDeepSkyObjectContainer)?.Target?.InputCoordinates?.Coordinates;
            if (target == null) return "has no frame center after the frame offset";
            var (raDeg, decDeg) = NightFrontSkyOffset.ApplyOffset(head.RADegrees, head.Dec, separationArcsec, positionAngleDeg);
            var drift = NightFrontSkyOffset.SeparationArcsec(raDeg, decDeg, target.RADegrees, target.Dec);
            // The expected center is the head shifted by the requested offset. Written as !(drift
            // <= tolerance) so a NaN drift also fails; a drift of 0.4″ passes and 1.2″ fails.
            if (!(drift <= ToleranceArcsec))
                return $"put the frame center {Describe(drift, "″")} from where NightFront computes it from the same head " +
                       $"(more than {ToleranceArcsec.ToString(CultureInfo.InvariantCulture)}″)";
            return null;
        }

        /// <summary>
        /// A missing property, a value that is not Coordinates, or a throwing getter all yield
        /// null.
        /// </summary>
        internal static Coordinates HeadOf(object container) {
            try {
                var position = container.GetType().GetProperty("Position", BindingFlags.Public | BindingFlags.Instance)?.GetValue(container);
                return position?.GetType().GetProperty("Coordinates", BindingFlags.Public | BindingFlags.Instance)?.GetValue(position) as Coordinates;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// NaN means "could not read": the property is absent, write-only, not a double, or throws.
        /// </summary>
        private static double ReadDouble(object container, string name) {
            try {
                var property = container.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                return property != null && property.CanRead && property.PropertyType == typeof(double)
                    ? (double)property.GetValue(container)
                    : double.NaN;
            } catch (Exception) {
                return double.NaN;
            }
        }

        /// <summary>
        /// At most three decimals, invariant culture: 1.23456 with ″ prints "1.235″".
        /// </summary>
        private static string Describe(double value, string unit) =>
            double.IsNaN(value) ? "nothing" : value.ToString("0.###", CultureInfo.InvariantCulture) + unit;
    }
}
