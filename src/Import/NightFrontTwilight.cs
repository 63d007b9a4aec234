using System;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// The sun mapped onto the evening of the night it sets on.
    ///
    /// When a frame is bound there is no window yet, and the constraint has to answer
    /// with the window open now. The solar position is computed here from the NOAA
    /// formulas, so it answers anywhere on Earth.
    /// </summary>
    public static class NightFrontTwilight
    {
        /// <summary>
        /// The sun's altitude in degrees — the NOAA solar position, with refraction left
        /// out (twilight names the disk's CENTRE crossing the depression below the
        /// horizon, and that convention is reproduced rather than "corrected").
        /// </summary>
        public static double SunAltitudeDeg(DateTime utc, double latitudeDeg, double longitudeDeg)
        {
            // The epoch 2451545.0 is the Julian day of the J2000.0 epoch; t counts Julian
            // centuries of 36525 days from it, so an instant one century later gives t = 1.
            double jd    = JulianDay(utc);
            double t     = (jd - 2451545.0) / 36525.0;
            // The geometric mean longitude is wrapped into [0, 360) so later sums stay in one
            // turn.
            double l0    = Normalize(280.46646 + t * (36000.76983 + t * 0.0003032));
            double m     = Rad(357.52911 + t * (35999.05029 - 0.0001537 * t));
            // The equation of centre, added to the mean longitude to give the true longitude.
            double c     = Math.Sin(m) * (1.914602 - t * (0.004817 + 0.000014 * t))
                         + Math.Sin(2 * m) * (0.019993 - 0.000101 * t)
                         + Math.Sin(3 * m) * 0.000289;
            double lonSun = l0 + c;
            // Omega is the longitude of the Moon's ascending node, used for both the nutation and
            // aberration term and the obliquity correction.
            double omega = 125.04 - 1934.136 * t;
            double app   = Rad(lonSun - 0.00569 - 0.00478 * Math.Sin(Rad(omega)));
            // Mean obliquity in degrees built from degrees, arcminutes and arcseconds, then
            // corrected by the omega term.
            double eps   = Rad(23.0 + (26.0 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60.0) / 60.0
                               + 0.00256 * Math.Cos(Rad(omega)));
            double dec   = Math.Asin(Math.Sin(eps) * Math.Sin(app));
            double ra    = Math.Atan2(Math.Cos(eps) * Math.Sin(app), Math.Cos(app));
            // Sidereal time at Greenwich plus the east-positive longitude gives local sidereal
            // time in degrees.
            double gmst  = Normalize(280.46061837 + 360.98564736629 * (jd - 2451545.0)
                                   + t * t * 0.000387933 - t * t * t / 38710000.0) + longitudeDeg;
            // The hour angle is left unwrapped: only its cosine is used, so any whole turns drop
            // out.
            double hour  = Rad(gmst) - ra;
            double lat   = Rad(latitudeDeg);
            double sinAlt = Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(hour);
            // Clamped to [-1, 1] because rounding can push sinAlt just past 1 and Asin would
            // return NaN.
            return Deg(Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinAlt))));
        }

        /// <summary>
        /// The local solar noon at or before the instant — the fixed point the night's
        /// windows are read from.
        /// </summary>
        public static DateTime SolarNoonBefore(DateTime nowUtc, double longitudeDeg)
        {
            // Longitude is east-positive, so 15° east shifts noon one hour earlier; this is mean
            // solar noon, with no equation-of-time correction.
            var noonOffset = TimeSpan.FromHours(-longitudeDeg / 15.0);
            // Date of a Local or Unspecified instant is taken as if UTC; the two loops below
            // correct any day off.
            DateTime noon = nowUtc.Date.AddHours(12.0) + noonOffset;
            while (noon > nowUtc) noon = noon.AddDays(-1.0);
            while (noon.AddDays(1.0) <= nowUtc) noon = noon.AddDays(1.0);
            // Marked Utc so callers and SunAltitudeDeg never treat the result as local time.
            return DateTime.SpecifyKind(noon, DateTimeKind.Utc);
        }

        /// <summary>
        /// The instant the sun's altitude first crosses the given altitude going DOWN,
        /// searching forward; null when it doesn't inside the horizon asked for.
        /// </summary>
        public static DateTime? DescendingCrossingUtc(DateTime fromUtc, TimeSpan within,
            double altitudeDeg, double latitudeDeg, double longitudeDeg)
        {
            // Two-minute steps; a dip below and back above the altitude inside one step would go
            // unseen.
            var  theStep = TimeSpan.FromMinutes(2.0);
            DateTime end = fromUtc + within;
            DateTime left = fromUtc;
            double altitudeAtLeft = SunAltitudeDeg(left, latitudeDeg, longitudeDeg);
            while (left < end)
            {
                DateTime right = left + theStep;
                double altitudeAtRight = SunAltitudeDeg(right, latitudeDeg, longitudeDeg);
                // Only a strictly above to at-or-below change counts, so a rising crossing or a
                // start already below is skipped.
                if (altitudeAtLeft > altitudeDeg && altitudeAtRight <= altitudeDeg)
                {
                    // Bisect down to the second.
                    while (right - left > TimeSpan.FromSeconds(1.0))
                    {
                        // Ticks halved as integers so the midpoint never rounds outside the
                        // bracket.
                        DateTime middle = left + TimeSpan.FromTicks((right - left).Ticks / 2);
                        if (SunAltitudeDeg(middle, latitudeDeg, longitudeDeg) > altitudeDeg) left = middle;
                        else right = middle;
                    }
                    // The first instant at or below the altitude, within a second of the true
                    // crossing.
                    return DateTime.SpecifyKind(right, DateTimeKind.Utc);
                }
                left = right;
                altitudeAtLeft = altitudeAtRight;
            }
            return null;   // the sun never crosses that way in the window asked for
        }

        /// <summary>
        /// The evening window of the night the sun sets on at the given instant: from the
        /// sun's descent through -12° to its descent through -18°, each as a UTC instant,
        /// null where the sun doesn't cross within the search.
        /// </summary>
        public static (DateTime? start, DateTime? end) EveningWindow(DateTime nowUtc, double latitudeDeg, double longitudeDeg)
        {
            // Searched from the solar noon at or before the instant, over eighteen hours.
            DateTime noon = SolarNoonBefore(nowUtc, longitudeDeg);
            // Eighteen hours from solar noon reach well past midnight; at high latitudes in summer
            // the sun may not reach -12° or -18°, giving null.
            var     twilightSearch = TimeSpan.FromHours(18.0);
            return (
                DescendingCrossingUtc(noon, twilightSearch, -12.0, latitudeDeg, longitudeDeg),
                DescendingCrossingUtc(noon, twilightSearch, -18.0, latitudeDeg, longitudeDeg));
        }

        /// <summary>
        /// The Julian day of the instant; local times are converted to UTC first.
        /// </summary>
        internal static double JulianDay(DateTime utc) => utc.Kind == DateTimeKind.Local
            ? utc.ToUniversalTime().ToOADate() + 2415018.5
            : utc.ToOADate() + 2415018.5;

        /// <summary>
        /// C# % keeps the sign of the dividend, so -30 % 360 is -30 and is lifted to 330.
        /// </summary>
        private static double Normalize(double deg) { double d = deg % 360.0; return d < 0 ? d + 360.0 : d; }
        private static double Rad(double deg) => deg * Math.PI / 180.0;
        private static double Deg(double rad) => rad * 180.0 / Math.PI;
    }
}
