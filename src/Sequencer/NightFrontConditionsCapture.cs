using System;
using System.IO;
using Newtonsoft.Json;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyWeatherData;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Sequencer.SequenceItem;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The night's live conditions at one moment, read from the connected weather device and
    /// safety monitor, and the file that hands them to the planner CLI. A reading the devices do
    /// not give stays null, so nothing is ever made up from silence.
    /// </summary>
    public static class NightFrontConditionsCapture {
        /// <summary>The file in the data folder the planner reads the live conditions from.</summary>
        private const string FileName = "live_conditions.json";

        /// <summary>What the planner is handed when there are no live conditions.</summary>
        private const string None = "none";

        /// <summary>km/h in one m/s: the weather device reports wind in m/s.</summary>
        private const double KmhPerMetreSecond = 3.6;

        /// <summary>
        /// The weather readings and the safety status as of <paramref name="now"/>. Only connected
        /// devices count; either mediator may be null. <paramref name="anchor"/>, the item in the
        /// sequence tree the run belongs to, is not read.
        /// </summary>
        public static Conditions Capture(
            IWeatherDataMediator weather, ISafetyMonitorMediator safety, ISequenceItem anchor, DateTime now) {
            var conditions = CaptureWeatherOnly(weather, now);
            var safetyInfo = safety?.GetInfo();
            conditions.IsSafe = safetyInfo is { Connected: true } ? safetyInfo.IsSafe : null;
            return conditions;
        }

        /// <summary>The weather readings of the device behind <paramref name="weather"/> (may be null) as of <paramref name="now"/>.</summary>
        public static Conditions CaptureWeatherOnly(IWeatherDataMediator weather, DateTime now) {
            return CaptureWeatherOnly(weather?.GetInfo(), now);
        }

        /// <summary>
        /// The readings of <paramref name="info"/> as of <paramref name="now"/>. Never null: a null
        /// or disconnected info gives conditions with only the time set.
        /// </summary>
        public static Conditions CaptureWeatherOnly(WeatherDataInfo info, DateTime now) {
            var conditions = new Conditions {
                AsOfEpochSec = new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeSeconds(),
            };
            if (info is not { Connected: true }) {
                return conditions;
            }

            conditions.CloudCoverPct = Whole(ToDouble(info.CloudCover));
            conditions.SeeingFwhmArcsec = NightFrontWeatherFwhm.ReadFrom(info);
            conditions.WindSpeedKmh = Whole(ToDouble(info.WindSpeed) * KmhPerMetreSecond);
            conditions.WindGustKmh = Whole(ToDouble(info.WindGust) * KmhPerMetreSecond);
            conditions.WindDirectionDeg = Whole(ToDouble(info.WindDirection));
            conditions.HumidityPct = Whole(ToDouble(info.Humidity));
            conditions.TemperatureC = ToDouble(info.Temperature);
            conditions.DewPointC = ToDouble(info.DewPoint);
            conditions.PressureHpa = ToDouble(info.Pressure);
            conditions.SkyQualityMpsas = ToDouble(info.SkyQuality);
            conditions.SkyTemperatureC = ToDouble(info.SkyTemperature);
            conditions.RainRateMmHr = ToDouble(info.RainRate);
            return conditions;
        }

        /// <summary>A device reading as a number, or null when the device has none (NaN or infinite).</summary>
        public static double? ToDouble(double value) {
            return double.IsFinite(value) ? value : null;
        }

        /// <summary>
        /// Writes <paramref name="conditions"/> to live_conditions.json in <paramref name="folder"/>
        /// and returns its path, the planner's conditions argument; "none" when there is no folder,
        /// no conditions, not one reading, or the write failed.
        /// </summary>
        public static string WriteOrNone(string folder, Conditions conditions) {
            if (string.IsNullOrWhiteSpace(folder) || conditions == null || !conditions.HasReading) {
                return None;
            }

            var path = Path.Combine(folder, FileName);
            var failure = NightFrontAtomicWrite.TryWriteText(path, JsonConvert.SerializeObject(conditions, Formatting.Indented));
            if (failure != null) {
                Logger.Warning($"NightFront: could not write the live conditions to '{path}' ({failure.Message}); planning without them.");
                return None;
            }

            return path;
        }

        private static int? Whole(double? value) => value.HasValue ? (int)Math.Round(value.Value) : null;

        /// <summary>
        /// The conditions at one moment. Each reading is null when no connected device gives it;
        /// the JSON keys are the ones the run status file uses, and a null reading has no key.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public sealed class Conditions {
            /// <summary>The moment of the readings, in Unix seconds.</summary>
            [JsonProperty("asOfEpochSec")]
            public long AsOfEpochSec { get; set; }

            /// <summary>Cloud cover, whole percent.</summary>
            [JsonProperty("cloudCoverPct", NullValueHandling = NullValueHandling.Ignore)]
            public int? CloudCoverPct { get; set; }

            /// <summary>The weather device's seeing (star FWHM), arcseconds.</summary>
            [JsonProperty("seeingFwhmArcsec", NullValueHandling = NullValueHandling.Ignore)]
            public double? SeeingFwhmArcsec { get; set; }

            /// <summary>Wind speed, whole km/h.</summary>
            [JsonProperty("windSpeedKmh", NullValueHandling = NullValueHandling.Ignore)]
            public int? WindSpeedKmh { get; set; }

            /// <summary>Wind gust, whole km/h.</summary>
            [JsonProperty("windGustKmh", NullValueHandling = NullValueHandling.Ignore)]
            public int? WindGustKmh { get; set; }

            /// <summary>Wind direction, whole degrees.</summary>
            [JsonProperty("windDirectionDeg", NullValueHandling = NullValueHandling.Ignore)]
            public int? WindDirectionDeg { get; set; }

            /// <summary>Relative humidity, whole percent.</summary>
            [JsonProperty("humidityPct", NullValueHandling = NullValueHandling.Ignore)]
            public int? HumidityPct { get; set; }

            /// <summary>Air temperature, °C.</summary>
            [JsonProperty("temperatureC", NullValueHandling = NullValueHandling.Ignore)]
            public double? TemperatureC { get; set; }

            /// <summary>Dew point, °C.</summary>
            [JsonProperty("dewPointC", NullValueHandling = NullValueHandling.Ignore)]
            public double? DewPointC { get; set; }

            /// <summary>Air pressure, hPa.</summary>
            [JsonProperty("pressureHpa", NullValueHandling = NullValueHandling.Ignore)]
            public double? PressureHpa { get; set; }

            /// <summary>Sky quality, magnitudes per square arcsecond.</summary>
            [JsonProperty("skyQualityMpsas", NullValueHandling = NullValueHandling.Ignore)]
            public double? SkyQualityMpsas { get; set; }

            /// <summary>Sky temperature, °C.</summary>
            [JsonProperty("skyTemperatureC", NullValueHandling = NullValueHandling.Ignore)]
            public double? SkyTemperatureC { get; set; }

            /// <summary>Rain rate, mm per hour.</summary>
            [JsonProperty("rainRateMmHr", NullValueHandling = NullValueHandling.Ignore)]
            public double? RainRateMmHr { get; set; }

            /// <summary>The connected safety monitor's verdict.</summary>
            [JsonProperty("isSafe", NullValueHandling = NullValueHandling.Ignore)]
            public bool? IsSafe { get; set; }

            /// <summary>Whether any reading or the safety status is known.</summary>
            internal bool HasReading =>
                CloudCoverPct.HasValue || SeeingFwhmArcsec.HasValue || WindSpeedKmh.HasValue || WindGustKmh.HasValue
                || WindDirectionDeg.HasValue || HumidityPct.HasValue || TemperatureC.HasValue || DewPointC.HasValue
                || PressureHpa.HasValue || SkyQualityMpsas.HasValue || SkyTemperatureC.HasValue || RainRateMmHr.HasValue
                || IsSafe.HasValue;
        }
    }
}
