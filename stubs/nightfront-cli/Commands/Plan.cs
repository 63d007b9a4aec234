// Stand-in for the planner's `plan` and `replan` commands. It reads the config's active targets,
// takes away what the collected-frames ledger (--collected) says is already shot, and lays what is
// left end to end over tonight's dark hours, the night reckoned at the config's site: 21:00 to 05:00
// in its zone, from now (the clock NIGHTFRONT_CLI_NOW states, when set), up to --plan-until. A
// night's worth that does not fit is cut down in proportion. It writes the plan as NINA sequence JSON
// with NightFront's keys, the result envelope beside it (<plan>.result.json) and the authorship marker
// (<plan>.authorship.json); `replan --overfill` plans full rows again when nothing is left. The night's
// transit reservations go in at their windows as reserve-transit wrote them, their hosts out of the flow,
// and the other targets' slots around them: a slot running into a reserved window is cut short at its start.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NightFrontCli {
    public static partial class Program {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterPlan() {
            Commands["plan"] = arguments => PlanCommands.WritePlan(arguments, false, null);
            Commands["replan"] = arguments => PlanCommands.WritePlan(arguments, arguments.Has("overfill"), arguments.Value("plan-until"));
        }
    }

    /// <summary>What `plan` and `replan` share, kept apart from the other commands' helpers.</summary>
    internal static class PlanCommands {
        private const string Sequencer = ", NINA.Sequencer";

        /// <summary>The words after the flags are the config, the conditions (a path or "none") and the output plan.</summary>
        internal static int WritePlan(Arguments arguments, bool overfill, string planUntil) {
            if (arguments.Words.Count < 3) {
                throw new ArgumentException("expected <config> <conditions|none> <output>");
            }
            string configPath = arguments.Words[0], outputPath = arguments.Words[2];
            var config = Read(configPath);
            var now = Now();
            var zone = SiteZone(config);
            var night = NightOf(now, zone);
            var darkStart = TimeZoneInfo.ConvertTimeToUtc(night.AddHours(21), zone);
            var darkEnd = TimeZoneInfo.ConvertTimeToUtc(night.AddHours(29), zone);
            var start = now > darkStart ? now : darkStart;
            DateTime? until = planUntil == null ? null : ParseUtc(planUntil);
            var end = until is { } cut && cut < darkEnd ? cut : darkEnd;
            var result = new JObject {
                ["nightDate"] = night.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["windowStartUtc"] = Utc(start),
                ["windowEndUtc"] = Utc(end),
                ["forecastSource"] = "none",
                ["overfill"] = false,
            };
            var resultPath = SidePath(outputPath, ".result.json");
            if (start >= end) {
                result["status"] = "NO_DARK_TIME";
                result["message"] = "No dark time is left tonight.";
                File.WriteAllText(resultPath, result.ToString());
                return 0;
            }

            var reserved = Reservations(config, (string)result["nightDate"], now, until ?? DateTime.MaxValue);
            // A reserved transit's host is imaged in its window, not in the flowing plan.
            List<Target> Flowing(List<Target> all) => all.Where(t => reserved.All(r => r.TargetId != (t.Id ?? t.Name))).ToList();
            var targets = Flowing(Targets(config, Collected(arguments.Value("collected")), false));
            if (targets.Count == 0 && overfill) {
                targets = Flowing(Targets(config, new List<JObject>(), true));
                result["overfill"] = true;
            }
            if (targets.Count == 0 && reserved.Count == 0) {
                result["status"] = "NOTHING_TO_PLAN";
                result["message"] = "Every active target is complete.";
                File.WriteAllText(resultPath, result.ToString());
                return 0;
            }

            // What does not fit in the window, less the reserved windows, is cut down in proportion.
            var wanted = targets.Sum(t => t.Rows.Sum(r => r.Frames * r.Exposure));
            var reservedSeconds = reserved.Sum(r => Math.Max(0, ((r.End < end ? r.End : end) - (r.Start > start ? r.Start : start)).TotalSeconds));
            var scale = Math.Min(1.0, ((end - start).TotalSeconds - reservedSeconds) / wanted);
            var items = new JArray();
            var at = start;
            var planned = 0;
            var next = 0;
            void LayTransit() {
                items.Add(reserved[next].Node);
                at = reserved[next].End > at ? reserved[next].End : at;
                next++;
            }
            List<Row> Fit(List<Row> rows, double share) =>
                rows.Select(r => r with { Frames = (int)Math.Floor(r.Frames * share) }).Where(r => r.Frames > 0).ToList();
            foreach (var target in targets) {
                var rows = Fit(target.Rows, scale);
                // A slot running into the next reserved window is cut short at its start; when not a frame fits
                // before it, the transit goes first and the slot follows it.
                while (rows.Count > 0 && next < reserved.Count && at.AddSeconds(rows.Sum(r => r.Frames * r.Exposure)) > reserved[next].Start) {
                    var before = Fit(rows, Math.Min(1.0, (reserved[next].Start - at).TotalSeconds / rows.Sum(r => r.Frames * r.Exposure)));
                    if (before.Count > 0) {
                        rows = before;
                        break;
                    }
                    LayTransit();
                }
                if (rows.Count == 0) {
                    continue;
                }
                at = at.AddSeconds(rows.Sum(r => r.Frames * r.Exposure));
                planned += rows.Sum(r => r.Frames);
                items.Add(TargetNode(target, rows, at, zone));
            }
            while (next < reserved.Count) {
                LayTransit();
            }
            var plan = new JObject {
                ["$type"] = "NINA.Sequencer.Container.SequenceRootContainer" + Sequencer,
                ["Name"] = "NightFront plan " + result["nightDate"],
                ["Items"] = items,
            };
            File.WriteAllText(outputPath, plan.ToString());
            result["status"] = items.Count > 0 ? "PLANNED" : "NOTHING_TO_PLAN";
            result["targetCount"] = items.Count;
            result["plannedSubframes"] = planned;
            result["planFile"] = Path.GetFileName(outputPath);
            result["message"] = $"Planned {items.Count} target(s) from {start:HH:mm} to {at:HH:mm} UTC.";
            File.WriteAllText(resultPath, result.ToString());
            var strategy = arguments.Value("strategy");
            File.WriteAllText(SidePath(outputPath, ".authorship.json"), new JObject {
                ["authoredBy"] = strategy == null ? "GA" : "GENERATED",
                ["planName"] = plan["Name"],
                ["strategyId"] = strategy,
                ["exportedAtUtc"] = Utc(now),
            }.ToString());
            return 0;
        }

        private sealed record Row(string Filter, int Exposure, int Gain, int Offset, int Frames);

        private sealed record Target(string Name, string Id, double RaDeg, double DecDeg, double Rotation, List<Row> Rows);

        /// <summary>A transit reserved for the night, with the plan reserve-transit wrote for it.</summary>
        private sealed record Reservation(string TargetId, DateTime Start, DateTime End, JObject Node);

        /// <summary>
        /// The config's transit reservations for the night whose windows are not over by now and start before
        /// the plan's end, in the order of their windows.
        /// </summary>
        private static List<Reservation> Reservations(JObject config, string night, DateTime now, DateTime until) {
            var reserved = new List<Reservation>();
            foreach (var node in (config["reservations"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) {
                if (((string)node["kind"] ?? "transit") != "transit" || (string)node["nightDate"] != night) {
                    continue;
                }
                DateTime start = ParseUtc((string)node["windowStartUtc"]), end = ParseUtc((string)node["windowEndUtc"]);
                if (end > now && start < until && Program.ReservedTransit(config, node) is JObject transit) {
                    reserved.Add(new Reservation((string)node["targetId"], start, end, transit));
                }
            }
            return reserved.OrderBy(r => r.Start).ToList();
        }

        /// <summary>The enabled, active, unfinished targets with coordinates, each with the frames its rows still need (or their full count).</summary>
        private static List<Target> Targets(JObject config, List<JObject> collected, bool fullRows) {
            var targets = new List<Target>();
            foreach (var node in (config["targets"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) {
                var name = (string)node["name"];
                if (string.IsNullOrWhiteSpace(name) || (bool?)node["enabled"] == false
                    || !string.Equals((string)node["category"] ?? "ACTIVE", "ACTIVE", StringComparison.OrdinalIgnoreCase)
                    || node["completedAtUtc"] is { Type: not JTokenType.Null } || node["raDeg"] is null || node["decDeg"] is null) {
                    continue;
                }
                var id = (string)node["targetId"];
                var rows = new List<Row>();
                foreach (var row in (node["filters"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) {
                    var filter = (string)row["type"];
                    if (string.IsNullOrWhiteSpace(filter)) {
                        continue;
                    }
                    var exposure = Math.Max(1, (int?)row["exposureSeconds"] ?? 1);
                    var hours = (double?)row["integrationHours"] ?? 0;
                    var frames = (int?)row["planned"] ?? (hours > 0 && ((int?)row["subframes"] ?? 0) <= 0
                        ? Math.Max(1, (int)(hours * 3600 / exposure)) : (int?)row["subframes"] ?? 0);
                    if (!fullRows) {
                        frames -= Math.Max(0, (int?)row["accepted"] ?? 0) + collected
                            .Where(e => (id != null && (string)e["targetId"] == id || SameName((string)e["target"], name))
                                        && string.Equals((string)e["filter"], filter, StringComparison.OrdinalIgnoreCase)
                                        && (int?)e["exposureSeconds"] == exposure)
                            .Sum(e => Math.Max(0, (int?)e["count"] ?? 0));
                    }
                    if (frames > 0) {
                        rows.Add(new Row(filter, exposure, (int?)row["gain"] ?? 0, (int?)row["offset"] ?? 0, frames));
                    }
                }
                if (rows.Count > 0) {
                    targets.Add(new Target(name, id, (double)node["raDeg"], (double)node["decDeg"], (double?)node["rotationAngleDeg"] ?? 0, rows));
                }
            }
            return targets;
        }

        private static List<JObject> Collected(string path) =>
            path == null || !File.Exists(path) ? new List<JObject>() : (Read(path)["entries"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

        /// <summary>A JSON file, its dates kept as the strings they are written as.</summary>
        private static JObject Read(string path) {
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        private static bool SameName(string a, string b) =>
            string.Equals(Regex.Replace((a ?? "").Trim(), @"\s+", " "), Regex.Replace((b ?? "").Trim(), @"\s+", " "), StringComparison.Ordinal);

        /// <summary>One target container: centred, then one loop per row, gated at its planned end.</summary>
        private static JObject TargetNode(Target target, List<Row> rows, DateTime endUtc, TimeZoneInfo zone) {
            var coordinates = Coordinates(target.RaDeg, target.DecDeg);
            var local = TimeZoneInfo.ConvertTimeFromUtc(endUtc, zone);
            var items = new JArray {
                new JObject {
                    ["$type"] = "NINA.Sequencer.SequenceItem.Platesolving.CenterAndRotate" + Sequencer,
                    ["Coordinates"] = coordinates.DeepClone(),
                    ["PositionAngle"] = target.Rotation,
                }
            };
            foreach (var row in rows) {
                items.Add(new JObject {
                    ["$type"] = "NINA.Sequencer.Container.SequentialContainer" + Sequencer,
                    ["Name"] = $"{row.Filter} {row.Exposure}s",
                    ["Conditions"] = new JArray { new JObject { ["$type"] = "NINA.Sequencer.Conditions.LoopCondition" + Sequencer, ["Iterations"] = row.Frames } },
                    ["Items"] = new JArray {
                        new JObject { ["$type"] = "NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter" + Sequencer, ["Filter"] = new JObject { ["Name"] = row.Filter } },
                        new JObject {
                            ["$type"] = "NINA.Sequencer.SequenceItem.Imaging.TakeExposure" + Sequencer,
                            ["ExposureTime"] = row.Exposure, ["Gain"] = row.Gain, ["Offset"] = row.Offset,
                            ["Binning"] = new JObject { ["X"] = 1, ["Y"] = 1 }, ["ImageType"] = "LIGHT",
                        },
                    },
                });
            }
            var node = new JObject {
                ["$type"] = "NINA.Sequencer.Container.DeepSkyObjectContainer" + Sequencer,
                ["Name"] = target.Name,
                ["Target"] = new JObject { ["TargetName"] = target.Name, ["PositionAngle"] = target.Rotation, ["InputCoordinates"] = coordinates },
                ["Conditions"] = new JArray {
                    new JObject {
                        ["$type"] = "NINA.Sequencer.Conditions.TimeCondition" + Sequencer,
                        ["Hours"] = local.Hour, ["Minutes"] = local.Minute, ["Seconds"] = local.Second,
                        ["NightFrontUntilUtc"] = Utc(endUtc),
                    }
                },
                ["Items"] = items,
            };
            if (target.Id != null) {
                node["NightFrontTargetId"] = target.Id;
            }
            return node;
        }

        private static JObject Coordinates(double raDeg, double decDeg) {
            var ra = raDeg / 15;
            var dec = Math.Abs(decDeg);
            return new JObject {
                ["RAHours"] = (int)ra, ["RAMinutes"] = (int)(ra * 60 % 60), ["RASeconds"] = ra * 3600 % 60,
                ["NegativeDec"] = decDeg < 0,
                ["DecDegrees"] = (int)dec, ["DecMinutes"] = (int)(dec * 60 % 60), ["DecSeconds"] = dec * 3600 % 60,
            };
        }

        /// <summary>Now: the clock NIGHTFRONT_CLI_NOW states, when set, else this computer's.</summary>
        internal static DateTime Now() =>
            Environment.GetEnvironmentVariable("NIGHTFRONT_CLI_NOW") is { Length: > 0 } stated ? ParseUtc(stated) : DateTime.UtcNow;

        /// <summary>The site date of the observing night (noon to noon in the site's zone) that holds a UTC instant.</summary>
        internal static DateTime NightOf(DateTime nowUtc, TimeZoneInfo zone) {
            var local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
            return (local.Hour < 12 ? local.Date.AddDays(-1) : local.Date).Date;
        }

        private static DateTime ParseUtc(string text) =>
            DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        /// <summary>The site's zone: the config's time zone id, else whole hours from its longitude, else this computer's.</summary>
        private static TimeZoneInfo SiteZone(JObject config) {
            var sites = (config["sites"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var site = sites.Count == 1 ? sites[0] : sites.FirstOrDefault(s => (string)s["id"] != null && (string)s["id"] == (string)config["homeSiteId"]);
            return LocationZone(site?["location"] as JObject ?? config["location"] as JObject);
        }

        /// <summary>A location's zone: its time zone id, else whole hours from its longitude, else this computer's.</summary>
        internal static TimeZoneInfo LocationZone(JObject location) {
            if ((string)location?["timezoneId"] is { Length: > 0 } id) {
                try {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                } catch (Exception) {
                    // Not an id this computer knows: the longitude decides.
                }
            }
            if ((double?)location?["longitude"] is { } longitude) {
                var offset = (int)Math.Clamp(Math.Floor(longitude / 15.0 + 0.5), -12, 14);
                return TimeZoneInfo.CreateCustomTimeZone($"UTC{offset:+0;-0;+0}", TimeSpan.FromHours(offset), $"UTC{offset:+0;-0;+0}", $"UTC{offset:+0;-0;+0}");
            }
            return TimeZoneInfo.Local;
        }

        private static string Utc(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>A file beside the plan, named after it: <c>{plan name}{suffix}</c>.</summary>
        private static string SidePath(string planPath, string suffix) =>
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(planPath)) ?? "", Path.GetFileNameWithoutExtension(planPath) + suffix);
    }
}
