using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using NINA.Profile.Interfaces;
using NINA.Sequencer;
using NINA.Sequencer.Container;
using NINA.Sequencer.Serialization;
using NINA.Astrometry;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Validations;
using NINA.Core.Locale;
using NINA.WPF.Base.Interfaces.ViewModel;

using System.Threading;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The site NightFront must build the plan at, read from NINA's active profile so it is where the rest of the sequence runs.
    /// When that profile names no usable site the flag is left off and a warning is logged. Elevation is optional and is left out
    /// of the value when it is not a finite number.
    /// </summary>
    public static class NightFrontSiteNear {
        /// <summary>The number of entries in the config's top-level "sites" array from which the flag is sent; NightFront ignores it for a config with fewer.</summary>
        public const int MinimumSites = 2;

        /// <summary>
        /// The site's line in the Save Night's Log instruction.
        /// </summary>
        public const string NightLogSitePrefix = "NightFront Save Night's Log site: ";

        /// <summary>
        /// Reads the observing site from NINA's active profile, which is what Options › General › Astrometry edits — NightFront does not
        /// maintain its own copy.
        ///
        /// Returns null when the service, the active profile or its astrometry settings are missing, or when reading them throws.
        /// </summary>
        internal static NightFrontProfileLocation? ReadProfile(IProfileService profileService) {
            try {
                // A null service or null active profile also leads to the null return below.
                var astrometry = profileService?.ActiveProfile?.AstrometrySettings;
                if (astrometry == null) {
                    return null;
                }
                return new NightFrontProfileLocation(astrometry.Latitude, astrometry.Longitude, astrometry.Elevation);
            } catch (Exception) {
                return null;
            }
        }

        internal static string FormatValue(NightFrontProfileLocation location) {
            var horizontal = Number(location.LatitudeDeg, "0.######") + "," + Number(location.LongitudeDeg, "0.######");
            // For example, 48.1234567, -11.5 and 519.26 give "48.123457,-11.5,519.3". A NaN
            // elevation gives "48.123457,-11.5".
            return double.IsFinite(location.ElevationM) ? horizontal + "," + Number(location.ElevationM, "0.#") : horizontal;
        }

        // Explicit culture: the "--site-near=..." string lands verbatim on NightFront's command line, where a comma-decimal culture
        // would break the comma-separated value.
        private static string Number(double value, string format)
            => value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

        internal enum ConfigSites {
            /// <summary>Read, and single-site: the flag would be ignored.</summary>
            Fewer,
            Several,
            Unreadable,
        }

        /// <summary>
        /// Pauses before each re-read of a config that did not answer — 40, 80, 160, 320 ms, a little over half a second all told — then gives
        /// up.
        /// </summary>
        internal static readonly int[] ReadRetryDelays = {40, 80, 160, 320};

        internal static ConfigSites ReadSites(string configPath)
            => ReadSites(configPath, ReadTextOrNull, Thread.Sleep);

        /// <summary>Takes the reader and the pause that <see cref="ReadSites(string)"/> supplies by default.</summary>
        internal static ConfigSites ReadSites(string configPath, Func<string, string?> readText, Action<int> sleep) {
            // A blank path is treated as single-site without any read or retry, so no flag is sent
            // and nothing is logged.
            if (string.IsNullOrWhiteSpace(configPath)) {
                return ConfigSites.Fewer;
            }

            // At most five reads: the first plus one per entry in ReadRetryDelays. A missing file
            // (null text) counts as no answer and is retried, just like a read or parse that
            // throws.
            for (var attempt = 0; ; attempt++) {
                try {
                    var text = readText(configPath);
                    if (text != null) {
                        // A missing "sites" key, a non-array value, or an array with 0 or 1
                        // entries all count as Fewer. Text that is not a JSON object throws in
                        // JObject.Parse and is retried.
                        return JObject.Parse(text)["sites"] is JArray { Count: >= MinimumSites }
                            ? ConfigSites.Several : ConfigSites.Fewer;
                    }
                } catch (Exception) {
                    // A failed read or parse is retried below.
                }

                // After the fifth failed read, attempt is 4, which equals ReadRetryDelays.Length,
                // so this gives up with no pause after the last try.
                if (attempt >= ReadRetryDelays.Length) {
                    return ConfigSites.Unreadable;
                }
                sleep(ReadRetryDelays[attempt]);
            }
        }

        private static string? ReadTextOrNull(string path)
            => File.Exists(path) ? File.ReadAllText(path) : null;

        /// <summary>Counts <c>sites</c> in the config to decide whether the flag is sent.</summary>
        public static string? BuildFlagOrNull(IProfileService profileService, string configPath)
            => BuildFlagOrNull(profileService, configPath, ReadSites(configPath));

        internal static string? BuildFlagOrNull(IProfileService profileService, string configPath, ConfigSites sites) {
            // This returns before the profile is read, so a single-site config never logs a
            // warning.
            if (sites == ConfigSites.Fewer) {
                return null;
            }

            // When the config is unreadable the flag is still built, because NightFront ignores it
            // for a single-site config.
            var flag = BuildFlagOrNull(ReadProfile(profileService), true);
            if (sites == ConfigSites.Unreadable) {
                Logger.Warning(flag != null
                    ? $"NightFront: could not read the config '{configPath}' to count its sites, so --site-near is sent anyway (NINA's profile location; NightFront ignores it for a config with fewer than two sites)."
                    : $"NightFront: could not read the config '{configPath}' to count its sites, and NINA's active profile states no usable location (Options › General › Astrometry), so --site-near is not sent: a config with several sites is then planned at its home site.");
            } else if (flag == null) {
                Logger.Warning("NightFront: the config holds several sites but NINA's active profile states no usable location (Options › General › Astrometry), so --site-near is not sent and NightFront plans at the config's home site.");
            }
            return flag;
        }

        /// <summary>The "--site-near=lat,lon[,elevation]" flag, or null when there is nothing to send.</summary>
        internal static string? BuildFlagOrNull(NightFrontProfileLocation? location, bool severalSites)
            => severalSites && location is { IsUsable: true }
                ? "--site-near=" + FormatValue(location.Value) : null;

        /// <summary>
        /// The "NightFront Save Night's Log site: <c>lat,lon[,elevation]</c>" line for a usable profile location.
        /// Null when there is nothing to report.
        /// </summary>
        internal static string? NightLogSiteLine(NightFrontProfileLocation? location)
            => location is { IsUsable: true }
                ? NightLogSitePrefix + FormatValue(location.Value) : null;
    }
}
