// Planner stand-in: `transits` lists the night's candidate transits and `reserve-transit` reserves one,
// with the flags and output src/Import/NightFrontTransitCandidates.cs builds and parses.
//
// What it reads from the config (a plain ephemeris, no download):
//   "location": { "latitude", "longitude" }, or "sites": [ { "id", "location": { ... } } ] with "homeSiteId";
//   "targets": [ { "name", "targetId", "raDeg", "decDeg",
//                  "transit": { "planetName", "periodDays", "epochUtc" (a mid-transit), "durationMinutes",
//                               "depthMmag", "hostVMag" } } ];
//   "transit": { "defaultFilter", "filters": [ { "name", "listedExposures": [ seconds ] } ],
//                "baselineMinutes", "minAltitudeDeg", "darkSetTemperatureC" };
//   "reservations": [ ... ], where reserve-transit adds { "id", "kind": "transit", "targetId", ... }.
// A transit can be reserved when its whole window (the transit and the baseline either side) is dark
// (the sun 12° down) with the host at least minAltitudeDeg (30° unless stated) up.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NightFrontCli {
    public static partial class Program {
        private static readonly int[] BaselineChoices = { 0, 15, 30, 60 };

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterTransits() {
            Commands["transits"] = Transits;
            Commands["reserve-transit"] = ReserveTransit;
        }

        /// <summary>One transit of one planet on the night.</summary>
        private sealed record TransitWindow(JObject Target, JObject Elements, DateTime Start, DateTime Mid, DateTime End, double Observable);

        private static int Transits(Arguments arguments) {
            var config = ReadTransitConfig(arguments);
            var (night, site, source, siteId, baseline, windows) = ListTransits(config, arguments);
            var transit = config["transit"] as JObject ?? new JObject();
            var report = new JObject {
                ["formatVersion"] = 1,
                ["status"] = "ok",
                ["nightDate"] = NightText(night),
                ["candidates"] = new JArray(windows.Select(w => {
                    var feasible = w.Observable >= 1;
                    return new JObject {
                        ["planetName"] = (string)w.Elements["planetName"],
                        ["hostName"] = (string)w.Target["name"],
                        ["raDeg"] = w.Target["raDeg"],
                        ["decDeg"] = w.Target["decDeg"],
                        ["hostVMag"] = w.Elements["hostVMag"],
                        ["depthMmag"] = w.Elements["depthMmag"],
                        ["windowStartUtc"] = UtcText(w.Start),
                        ["windowEndUtc"] = UtcText(w.End),
                        ["predictedMidUtc"] = UtcText(w.Mid),
                        ["observableFraction"] = Math.Round(w.Observable, 3),
                        ["feasible"] = feasible,
                        ["reasonId"] = feasible ? null : "partly-unobservable",
                        ["reason"] = feasible ? null : WhyNotReservable(w, config),
                        ["ephemerisSource"] = "config",
                    };
                })),
                ["notes"] = new JArray(arguments.Has("refresh")
                    ? new[] { "The transit elements come from the config, so there was nothing to refresh." }
                    : Array.Empty<string>()),
                ["filters"] = transit["filters"] as JArray ?? new JArray(),
                ["defaultFilter"] = transit["defaultFilter"],
                ["site"] = new JObject { ["source"] = source, ["id"] = siteId },
                ["baselineMinutes"] = baseline,
                ["baselineMinutesChoices"] = new JArray(BaselineChoices),
            };
            File.WriteAllText(arguments.Required("out"), report.ToString(Formatting.Indented));
            Console.WriteLine($"{windows.Count} transit(s) on the night of {NightText(night)} at {site.Latitude:0.###}, {site.Longitude:0.###}.");
            return 0;
        }

        private static int ReserveTransit(Arguments arguments) {
            var configPath = arguments.Words.LastOrDefault() ?? throw new ArgumentException("the config path is required");
            var config = ReadTransitConfig(arguments);
            var (night, _, _, _, baseline, windows) = ListTransits(config, arguments);
            var planet = arguments.Required("planet");
            var start = arguments.Required("window-start");
            var window = windows.FirstOrDefault(w => (string)w.Elements["planetName"] == planet && UtcText(w.Start) == start);
            if (window is null) {
                return RefuseReservation($"no transit of {planet} starts at {start} on the night of {NightText(night)}");
            }
            if (window.Observable < 1) {
                return RefuseReservation($"{planet}: {WhyNotReservable(window, config)}");
            }
            var filter = arguments.Value("filter") ?? (string)config["transit"]?["defaultFilter"];
            if (string.IsNullOrEmpty(filter)) {
                return RefuseReservation("no filter was given and the config sets no default transit filter");
            }

            // Only a new list is set on the config: setting the list it holds would put a copy there.
            if (config["reservations"] is not JArray reservations) {
                config["reservations"] = reservations = new JArray();
            }
            var notes = new List<string>();
            if (arguments.Value("replace") is string replaced
                && reservations.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == replaced) is JObject old) {
                reservations.Remove(old);
                notes.Add($"Note: replaced reservation {replaced}.");
            }
            var targetId = (string)window.Target["targetId"] ?? (string)window.Target["name"];
            var id = $"transit-{targetId}-{window.Start:yyyyMMdd'T'HHmm}";
            var already = reservations.OfType<JObject>().Any(r => (string)r["id"] == id);
            if (!already) {
                reservations.Add(new JObject {
                    ["id"] = id,
                    ["kind"] = "transit",
                    ["targetId"] = targetId,
                    ["planetName"] = planet,
                    ["nightDate"] = NightText(night),
                    ["windowStartUtc"] = UtcText(window.Start),
                    ["windowEndUtc"] = UtcText(window.End),
                    ["filter"] = filter,
                    ["baselineMinutes"] = baseline,
                });
                File.WriteAllText(configPath, config.ToString(Formatting.Indented));
            }
            File.WriteAllText(arguments.Required("out"), TransitSequence(config, window, id, filter).ToString(Formatting.Indented));
            var span = $"{window.Start:HH:mm}–{window.End:HH:mm} UTC through {filter} (reservation {id})";
            Console.WriteLine(already
                ? $"{planet} was already reserved for the night of {NightText(night)}: {span}."
                : $"Reserved {planet} for the night of {NightText(night)}: {span}.");
            notes.ForEach(Console.WriteLine);
            return 0;
        }

        private static int RefuseReservation(string why) {
            Console.Error.WriteLine($"Nothing was reserved: {why}.");
            return 1;
        }

        private static JObject ReadTransitConfig(Arguments arguments) {
            var path = arguments.Words.LastOrDefault() ?? throw new ArgumentException("the config path is required");
            return JObject.Parse(File.ReadAllText(path));
        }

        /// <summary>The night, the site, where the site came from, the baseline and every transit of the night.</summary>
        private static (DateTime Night, (double Latitude, double Longitude) Site, string Source, string SiteId, int Baseline, List<TransitWindow> Windows)
            ListTransits(JObject config, Arguments arguments) {
            var (site, source, siteId, location) = TransitSite(config, arguments.Value("site-near"));
            // Without --night, the site's observing night under way, noon to noon in the site's zone.
            var night = arguments.Value("night") is string day
                ? DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                : PlanCommands.NightOf(PlanCommands.Now(), PlanCommands.LocationZone(location));
            var baseline = arguments.Value("baseline-minutes") is string minutes
                ? int.Parse(minutes, CultureInfo.InvariantCulture)
                : (int?)config["transit"]?["baselineMinutes"] ?? 30;
            // The observing night runs from local solar noon to the next one.
            var noon = DateTime.SpecifyKind(night.AddHours(12 - site.Longitude / 15), DateTimeKind.Utc);
            var minAltitude = (double?)config["transit"]?["minAltitudeDeg"] ?? 30;
            var windows = new List<TransitWindow>();
            foreach (var target in (config["targets"] as JArray ?? new JArray()).OfType<JObject>()) {
                if (target["transit"] is not JObject elements) {
                    continue;
                }
                var period = TimeSpan.FromDays((double)elements["periodDays"]);
                var epoch = DateTime.Parse((string)elements["epochUtc"], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                var half = TimeSpan.FromMinutes((double)elements["durationMinutes"] / 2 + baseline);
                var mid = epoch + Math.Ceiling((noon - epoch) / period) * period;
                for (; mid < noon.AddDays(1); mid += period) {
                    var start = WholeSecond(mid - half);
                    var end = WholeSecond(mid + half);
                    windows.Add(new TransitWindow(target, elements, start, mid, end,
                        ObservableShare(start, end, site, (double)target["raDeg"], (double)target["decDeg"], minAltitude)));
                }
            }
            return (night, site, source, siteId, baseline, windows.OrderBy(w => w.Start).ToList());
        }

        /// <summary>
        /// With --site-near, the config's site within 10 km of it, or else that location itself (source "cli"; with
        /// no config location its night is this computer's); otherwise the single or home site, or the config's own location.
        /// </summary>
        private static ((double Latitude, double Longitude) Site, string Source, string Id, JObject Location) TransitSite(JObject config, string near) {
            var sites = (config["sites"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            (double, double) At(JToken location) => ((double)location["latitude"], (double)location["longitude"]);
            if (near is not null) {
                var parts = near.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                var nearest = sites.Where(s => s["location"] is JObject)
                    .OrderBy(s => SiteKilometres(parts[0], parts[1], At(s["location"])))
                    .FirstOrDefault(s => SiteKilometres(parts[0], parts[1], At(s["location"])) <= 10);
                return nearest is null
                    ? ((parts[0], parts[1]), "cli", null, null)
                    : (At(nearest["location"]), "config", (string)nearest["id"], (JObject)nearest["location"]);
            }
            var home = sites.Count == 1 ? sites[0] : sites.FirstOrDefault(s => (string)s["id"] == (string)config["homeSiteId"]);
            return home?["location"] is JObject location
                ? (At(location), "config", (string)home["id"], location)
                : (At(config["location"]), "config", null, config["location"] as JObject);
        }

        private static double SiteKilometres(double latitude, double longitude, (double Latitude, double Longitude) other) {
            double rad(double deg) => deg * Math.PI / 180;
            var s = Math.Pow(Math.Sin(rad(other.Latitude - latitude) / 2), 2)
                    + Math.Cos(rad(latitude)) * Math.Cos(rad(other.Latitude)) * Math.Pow(Math.Sin(rad(other.Longitude - longitude) / 2), 2);
            return 2 * 6371 * Math.Asin(Math.Min(1, Math.Sqrt(s)));
        }

        /// <summary>The share of the window's minutes that are dark with the host high enough.</summary>
        private static double ObservableShare(DateTime start, DateTime end, (double Latitude, double Longitude) site, double raDeg, double decDeg, double minAltitude) {
            int minutes = 0, good = 0;
            for (var t = start; t < end; t = t.AddMinutes(1), minutes++) {
                if (AltitudeDeg(t, site, SunPosition(t)) < -12 && AltitudeDeg(t, site, (raDeg, decDeg)) >= minAltitude) {
                    good++;
                }
            }
            return minutes == 0 ? 0 : (double)good / minutes;
        }

        private static string WhyNotReservable(TransitWindow window, JObject config) =>
            $"only {window.Observable * 100:0} % of its window is dark with the host at least {(double?)config["transit"]?["minAltitudeDeg"] ?? 30:0}° up";

        /// <summary>A body's altitude in degrees, from the local sidereal time (no refraction, no precession).</summary>
        private static double AltitudeDeg(DateTime utc, (double Latitude, double Longitude) site, (double RaDeg, double DecDeg) body) {
            var days = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            var hourAngle = (280.46061837 + 360.98564736629 * days + site.Longitude - body.RaDeg) * Math.PI / 180;
            double lat = site.Latitude * Math.PI / 180, dec = body.DecDeg * Math.PI / 180;
            return Math.Asin(Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(hourAngle)) * 180 / Math.PI;
        }

        /// <summary>The sun's right ascension and declination, from its mean ecliptic longitude (good to a degree).</summary>
        private static (double RaDeg, double DecDeg) SunPosition(DateTime utc) {
            var days = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            var anomaly = (357.529 + 0.98560028 * days) * Math.PI / 180;
            var longitude = (280.459 + 0.98564736 * days + 1.915 * Math.Sin(anomaly) + 0.020 * Math.Sin(2 * anomaly)) * Math.PI / 180;
            var obliquity = 23.439 * Math.PI / 180;
            var ra = Math.Atan2(Math.Cos(obliquity) * Math.Sin(longitude), Math.Cos(longitude)) * 180 / Math.PI;
            return ((ra + 360) % 360, Math.Asin(Math.Sin(obliquity) * Math.Sin(longitude)) * 180 / Math.PI);
        }

        private static DateTime WholeSecond(DateTime t) => new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

        private static string UtcText(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        private static string NightText(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// A reservation reserve-transit wrote, as the plan it wrote for it; null when the config no longer holds
        /// its host's transit.
        /// </summary>
        internal static JObject ReservedTransit(JObject config, JObject reservation) {
            var target = (config["targets"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(t => ((string)t["targetId"] ?? (string)t["name"]) == (string)reservation["targetId"]);
            if (target?["transit"] is not JObject elements) {
                return null;
            }
            DateTime utc(string key) => DateTime.Parse((string)reservation[key], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            DateTime start = utc("windowStartUtc"), end = utc("windowEndUtc");
            var period = TimeSpan.FromDays((double)elements["periodDays"]);
            var epoch = DateTime.Parse((string)elements["epochUtc"], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            var mid = epoch + Math.Round((start + (end - start) / 2 - epoch) / period) * period;
            return TransitSequence(config, new TransitWindow(target, elements, start, mid, end, 1), (string)reservation["id"],
                (string)reservation["filter"]);
        }

        /// <summary>
        /// The reserved transit as the plan the plug-in imports: a target container stating its window (so it
        /// becomes a transit container), which waits for the window, cools to the darks' set point when the
        /// config states one, switches the filter, picks the exposure and loops it until the window ends.
        /// </summary>
        private static JObject TransitSequence(JObject config, TransitWindow window, string reservationId, string filter) {
            JObject node(string type, object content) => new JObject(new JProperty("$type", type), content);
            const string Nina = "NINA.Sequencer";
            var transit = config["transit"] as JObject ?? new JObject();
            var half = TimeSpan.FromMinutes((double)window.Elements["durationMinutes"] / 2);
            var listed = (transit["filters"] as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(f => (string)f["name"] == filter)?["listedExposures"] as JArray ?? new JArray();
            var dark = transit["darkSetTemperatureC"];
            double ra = (double)window.Target["raDeg"] / 15, dec = (double)window.Target["decDeg"];
            JObject cool() => node($"NINA.Sequencer.SequenceItem.Camera.CoolCamera, {Nina}", new JProperty("Temperature", dark));
            var items = new JArray {
                node($"NINA.Sequencer.SequenceItem.Utility.WaitForTime, {Nina}", new JProperty("NightFrontTimeUtc", UtcText(window.Start))),
                dark is null ? null : cool(),
                node($"NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter, {Nina}", new JProperty("Filter", new JObject { ["Name"] = filter })),
                node("RenvaLix.NINA.Nightfront.Sequencer.NightFrontPickTransitExposure, RenvaLix.NINA.Nightfront", new object[] {
                    new JProperty("ReservationId", reservationId),
                    new JProperty("HostTargetId", window.Target["targetId"]),
                    new JProperty("HostName", window.Target["name"]),
                    new JProperty("FilterName", filter),
                    new JProperty("ListedExposures", listed),
                    new JProperty("MatchDarkLibrary", listed.Count > 0),
                    new JProperty("DarkSetTemperatureC", dark),
                    new JProperty("HostStar", new JObject {
                        ["Name"] = window.Target["name"], ["RaDeg"] = window.Target["raDeg"], ["DecDeg"] = dec, ["VMag"] = window.Elements["hostVMag"],
                    }),
                }),
                node($"NINA.Sequencer.Container.SequentialContainer, {Nina}", new object[] {
                    new JProperty("Name", "Transit exposures"),
                    new JProperty("Items", new JArray {
                        node($"NINA.Sequencer.SequenceItem.Imaging.TakeExposure, {Nina}", new object[] {
                            new JProperty("ExposureTime", listed.FirstOrDefault() ?? 60), new JProperty("ImageType", "LIGHT"),
                        }),
                    }),
                    new JProperty("Conditions", new JArray {
                        node($"NINA.Sequencer.Conditions.TimeCondition, {Nina}", new JProperty("NightFrontUntilUtc", UtcText(window.End))),
                    }),
                }),
                dark is null ? null : cool(),
            };
            return node($"NINA.Sequencer.Container.DeepSkyObjectContainer, {Nina}", new object[] {
                new JProperty("Name", $"{window.Elements["planetName"]} transit"),
                new JProperty("NightFrontTargetId", window.Target["targetId"]),
                new JProperty("NightFrontWindowStartUtc", UtcText(window.Start)),
                new JProperty("NightFrontWindowEndUtc", UtcText(window.End)),
                new JProperty("ReservationId", reservationId),
                new JProperty("IngressEarliestUtc", UtcText(WholeSecond(window.Mid - half))),
                new JProperty("EgressLatestUtc", UtcText(WholeSecond(window.Mid + half))),
                new JProperty("Target", new JObject {
                    ["TargetName"] = window.Target["name"],
                    ["InputCoordinates"] = new JObject { ["RAHours"] = ra, ["DecDegrees"] = Math.Abs(dec), ["NegativeDec"] = dec < 0 },
                }),
                new JProperty("Items", new JArray(items.Where(i => i.Type != JTokenType.Null))),
            });
        }
    }
}
