/*
 * Writes the latest plan result and sky conditions as an indented JSON object into a status file
 * in the given folder. TryPublish starts a string-keyed dictionary with the publish time, adds
 * plan fields when a result is given and condition fields when conditions are given, then
 * serializes it to the path that NightFrontMetadataPaths gives for the folder. Add and
 * AddIfPresent leave out empty strings and null values, so a key appears only when it has data.
 * Any exception is logged as a warning rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenvaLix.NINA.Nightfront.Sequencer;
using Newtonsoft.Json;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Import
{
    public static class NightFrontStatusPublisher
    {
        public static void TryPublish(
            string folder,
            NightFrontPlanResult result,
            NightFrontConditionsCapture.Conditions conditions,
            DateTime now)
        {
            try
            {
                // A blank or missing folder skips publishing without a warning, and the folder is
                // not created.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                // Both stamps come from now converted to UTC, and a now of Unspecified kind is
                // taken as local time by that conversion; the text form carries no zone marker, so
                // readers must treat it as UTC.
                var payload = new Dictionary<string, object>
                {
                    ["publishedAtUtc"] = now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    ["publishedAtEpochSec"] = new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeSeconds(),
                };
                if (result != null)
                {
                    Add(payload, "status", result.Status);
                    Add(payload, "nightDate", result.NightDate);
                    Add(payload, "windowStartUtc", result.WindowStartUtc);
                    Add(payload, "windowEndUtc", result.WindowEndUtc);
                    // These two counts are stored without the presence check their neighbouring
                    // fields get.
                    payload["targetCount"] = result.TargetCount;
                    payload["plannedSubframes"] = result.PlannedSubframes;
                    AddIfPresent(payload, "utilization", result.Utilization);
                    AddIfPresent(payload, "quality", result.Quality);
                    AddIfPresent(payload, "generationsCompleted", result.GenerationsCompleted);
                    AddIfPresent(payload, "budgetBound", result.BudgetBound);
                    Add(payload, "forecastSource", result.ForecastSource);
                    Add(payload, "planFile", result.PlanFile);
                    Add(payload, "message", result.Message);
                }
                if (conditions != null)
                {
                    // The conditions timestamp is likewise stored without a presence check.
                    payload["conditionsAsOfEpochSec"] = conditions.AsOfEpochSec;
                    AddIfPresent(payload, "cloudCoverPct", conditions.CloudCoverPct);
                    AddIfPresent(payload, "seeingFwhmArcsec", conditions.SeeingFwhmArcsec);
                    AddIfPresent(payload, "windSpeedKmh", conditions.WindSpeedKmh);
                    AddIfPresent(payload, "windGustKmh", conditions.WindGustKmh);
                    AddIfPresent(payload, "windDirectionDeg", conditions.WindDirectionDeg);
                    AddIfPresent(payload, "humidityPct", conditions.HumidityPct);
                    AddIfPresent(payload, "temperatureC", conditions.TemperatureC);
                    AddIfPresent(payload, "dewPointC", conditions.DewPointC);
                    AddIfPresent(payload, "pressureHpa", conditions.PressureHpa);
                    AddIfPresent(payload, "skyQualityMpsas", conditions.SkyQualityMpsas);
                    AddIfPresent(payload, "skyTemperatureC", conditions.SkyTemperatureC);
                    AddIfPresent(payload, "rainRateMmHr", conditions.RainRateMmHr);
                    AddIfPresent(payload, "isSafe", conditions.IsSafe);
                }

                var path = NightFrontMetadataPaths.GetStatusPath(folder);
                // Each call replaces the whole file, so a key left out this time disappears from
                // it rather than keeping an older value.
                File.WriteAllText(path, JsonConvert.SerializeObject(payload, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Warning($"NightFront: could not publish the run status file ({ex.Message}).");
            }
        }

        /// <summary>
        /// Null and empty strings are dropped, but whitespace-only strings are kept.
        /// </summary>
        private static void Add(IDictionary<string, object> payload, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                payload[key] = value;
        }

        /// <summary>
        /// A null value leaves the key out instead of writing a JSON null.
        /// </summary>
        private static void AddIfPresent<T>(IDictionary<string, object> payload, string key, T? value)
            where T : struct
        {
            if (value.HasValue)
                payload[key] = value.Value;
        }
    }
}
