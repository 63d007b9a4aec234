using System;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Celestial coordinate maths shared by the co-battery target helpers.
    /// Pure math, no NINA API.
    /// </summary>
    internal static class NightFrontSkyOffset
    {
        /// <summary>
        /// Offsets a point on the sphere: <paramref name="separationArcsec"/> away,
        /// at <paramref name="positionAngleDeg"/> measured east from north.
        /// </summary>
        public static (double RaDeg, double DecDeg) ApplyOffset(
            double raDeg, double decDeg, double separationArcsec, double positionAngleDeg)
        {
            var decRad = decDeg * (Math.PI / 180.0);
            // Degrees become hours, then radians: 180° is 12 h, which is π.
            var raOriginRad = raDeg / 15.0 * (Math.PI / 12.0);
            // Arcseconds per radian, so 206264.8″ gives a separation of 1 rad.
            var delta = separationArcsec / 206264.80624709636;
            var positionAngleRad = positionAngleDeg * (Math.PI / 180.0);

            var sinDec = Math.Sin(decRad);
            var cosDec = Math.Cos(decRad);
            var sinDelta = Math.Sin(delta);
            var cosDelta = Math.Cos(delta);

            // This is the spherical law of cosines; the result is sin of the new declination.
            var sinNewDec = sinDec * cosDelta + cosDec * sinDelta * Math.Cos(positionAngleRad);
            // Rounding can push the sine just past ±1, and Asin would then return NaN.
            sinNewDec = Math.Min(1.0, Math.Max(-1.0, sinNewDec));
            var newDec = Math.Asin(sinNewDec);

            // This is the RA shift east of the origin; atan2 keeps the correct quadrant when the
            // offset goes over a pole.
            var newRaRad = Math.Atan2(
                Math.Sin(positionAngleRad) * sinDelta * cosDec,
                cosDelta - sinDec * sinNewDec);

            var newRa = (raOriginRad + newRaRad) / (Math.PI / 12.0);
            // Wraps into [0, 24) h, so 25 h becomes 1 h and −1 h becomes 23 h.
            newRa = ((newRa % 24.0) + 24.0) % 24.0;
            // Declination is not wrapped; Asin already keeps it within ±90°.
            return (newRa * 15.0, newDec * (180.0 / Math.PI));
        }

        /// <summary>
        /// The angular separation between two sky positions, from their unit
        /// vectors, in arcseconds.
        /// </summary>
        public static double SeparationArcsec(
            double ra1Deg, double dec1Deg, double ra2Deg, double dec2Deg)
        {
            var ra1 = ra1Deg * (Math.PI / 180.0);
            var dec1 = dec1Deg * (Math.PI / 180.0);
            var ra2 = ra2Deg * (Math.PI / 180.0);
            var dec2 = dec2Deg * (Math.PI / 180.0);

            double x1 = Math.Cos(dec1) * Math.Cos(ra1);
            double y1 = Math.Cos(dec1) * Math.Sin(ra1);
            double z1 = Math.Sin(dec1);

            double x2 = Math.Cos(dec2) * Math.Cos(ra2);
            double y2 = Math.Cos(dec2) * Math.Sin(ra2);
            double z2 = Math.Sin(dec2);

            // The angular separation is atan2(|A x B|, A.B), which stays
            // accurate for small angles.
            var cx = y1 * z2 - z1 * y2;
            var cy = z1 * x2 - x1 * z2;
            var cz = x1 * y2 - y1 * x2;
            var crossMagnitude = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            var dot = x1 * x2 + y1 * y2 + z1 * z2;
            var angularRad = Math.Atan2(crossMagnitude, dot);
            return angularRad * (180.0 / Math.PI) * 3600.0;
        }

        /// <summary>
        /// The position angle of a target as seen from <paramref name="fromRaDeg"/>,
        /// <paramref name="fromDecDeg"/>, east of north.
        /// </summary>
        public static double PositionAngleDeg(
            double fromRaDeg, double fromDecDeg, double toRaDeg, double toDecDeg)
        {
            var from = fromDecDeg * (Math.PI / 180.0);
            var to = toDecDeg * (Math.PI / 180.0);
            // Subtracting RA needs no wrap here, because sin and cos are periodic.
            var deltaRa = (toRaDeg - fromRaDeg) * (Math.PI / 180.0);
            var y = Math.Sin(deltaRa) * Math.Cos(to);
            var x = Math.Cos(from) * Math.Sin(to) - Math.Sin(from) * Math.Cos(to) * Math.Cos(deltaRa);
            // atan2 gives a value in (−180°, 180°]; north gives 0° and due east gives 90°.
            var paRad = Math.Atan2(y, x);
            var paDeg = paRad * (180.0 / Math.PI);
            // Maps into [0, 360), so −90° becomes 270°.
            return ((paDeg % 360.0) + 360.0) % 360.0;
        }
    }
}
