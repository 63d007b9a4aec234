using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Reads NightFront plan JSON into sequence items. This part holds only the dated-time read
    /// that the observing-night gate (<see cref="NightFrontSiteNight"/>) and the transit report use.
    /// </summary>
    public partial class NightFrontJsonImporter {
        /// <summary>
        /// The dated time under <paramref name="key"/> as a UTC instant: a JSON date, or a string
        /// that parses as one (a time without an offset is UTC). Null when absent or not a date.
        /// </summary>
        public static DateTime? ReadUtc(JObject item, string key) {
            var token = item?[key];
            if (token?.Type == JTokenType.Date) {
                return token is JValue { Value: DateTimeOffset offset } ? offset.UtcDateTime : NightFrontUtc.AsUtc((DateTime)token);
            }
            return token?.Type == JTokenType.String
                   && DateTime.TryParse((string)token, CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : null;
        }
    }
}
