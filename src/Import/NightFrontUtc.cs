using System;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// The instant-class boundary, stated once: any DateTime made UTC, and UTC shown in a
    /// time zone (the local one when none is given).
    /// </summary>
    public static class NightFrontUtc
    {
        /// <summary>
        /// Unspecified is taken to be UTC already and is relabelled, not converted.
        /// </summary>
        public static DateTime AsUtc(DateTime t) =>
            t.Kind == DateTimeKind.Utc ? t :
            t.Kind == DateTimeKind.Local ? t.ToUniversalTime() :
            DateTime.SpecifyKind(t, DateTimeKind.Utc);

        /// <summary>
        /// A null zone means the machine's local zone.
        /// </summary>
        public static DateTime InZone(DateTime utc, TimeZoneInfo zone) =>
            TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utc), zone ?? TimeZoneInfo.Local);
    }
}
