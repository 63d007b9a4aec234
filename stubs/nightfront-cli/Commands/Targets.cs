// Stand-in for the planner's target commands the plug-in's targets page runs: add-targets, update-target,
// nearby-targets and mosaic-grid. Each works on the config file given last and writes what the plug-in's
// argument builders and readers expect (Sequencer/NightFrontFramingTargets.cs, NightFrontMosaicFrame.cs,
// Import/NightFrontNearbyTargetsReader.cs).
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NightFrontCli {
    public static partial class Program {
        /// <summary>How far from the framed position nearby-targets looks, in degrees.</summary>
        private const double NearbyRadiusDeg = 5.0;

        /// <summary>Grid positions closer than this on the plane, in degrees, are one column or one row.</summary>
        private const double GridToleranceDeg = 0.01;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterTargets() {
            Commands["add-targets"] = AddTargets;
            Commands["update-target"] = UpdateTarget;
            Commands["nearby-targets"] = NearbyTargets;
            Commands["mosaic-grid"] = MosaicGrid;
        }

        /// <summary>
        /// add-targets --template=T (--mosaic-name=M | --target-name=N) --panel=ra|dec|rot... [--min-imaging-minutes=X] config:
        /// one Active target per panel; a mosaic's panels are named "M Panel 1" … and share a new mosaic id.
        /// </summary>
        private static int AddTargets(Arguments args) {
            string configPath = args.Words[0];
            JObject root = JObject.Parse(File.ReadAllText(configPath));
            JArray targets = root["targets"] as JArray ?? (JArray)(root["targets"] = new JArray());
            string template = args.Required("template");
            string mosaicName = args.Value("mosaic-name");
            List<double[]> panels = args.Values("panel").Select(ParsePanel).ToList();
            if (mosaicName == null && panels.Count != 1) {
                throw new ArgumentException("a single target takes one --panel");
            }
            string mosaicId = mosaicName == null ? null : Guid.NewGuid().ToString("N");
            for (int i = 0; i < panels.Count; i++) {
                string name = mosaicName == null ? args.Required("target-name") : $"{mosaicName} Panel {i + 1}";
                if (targets.OfType<JObject>().Any(t => SameName((string)t["name"], name))) {
                    throw new ArgumentException($"a target named '{name}' is already in the config");
                }
                var node = new JObject {
                    ["name"] = name,
                    ["targetId"] = Guid.NewGuid().ToString("N"),
                    ["category"] = "ACTIVE",
                    ["enabled"] = true,
                    ["templateName"] = template,
                    ["raDeg"] = panels[i][0],
                    ["decDeg"] = panels[i][1],
                    ["rotationAngleDeg"] = panels[i][2],
                    ["filters"] = new JArray(),
                };
                if (mosaicName != null) {
                    node["mosaicName"] = mosaicName;
                    node["mosaicId"] = mosaicId;
                    node["panelLabel"] = $"Panel {i + 1}";
                }
                if (args.Value("min-imaging-minutes") is string minutes) {
                    node["minimumImagingTimeMinutes"] = int.Parse(minutes, CultureInfo.InvariantCulture);
                }
                targets.Add(node);
            }
            File.WriteAllText(configPath, root.ToString(Formatting.Indented));
            Console.WriteLine(mosaicName == null
                ? $"Added '{args.Value("target-name")}' from template '{template}'."
                : $"Added mosaic '{mosaicName}' ({panels.Count} panels) from template '{template}'.");
            return 0;
        }

        /// <summary>
        /// update-target (--mosaic-id=ID | --target-name=N) [--panel=ra|dec|rot...] [--enabled=true|false]
        /// [--category=ACTIVE|PLANNED] [--subframes=filter|exposure|gain|count...] config: edits the named
        /// target, or every panel of the mosaic (the panels in config order, one --panel each).
        /// </summary>
        private static int UpdateTarget(Arguments args) {
            string configPath = args.Words[0];
            JObject root = JObject.Parse(File.ReadAllText(configPath));
            List<JObject> all = (root["targets"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            string mosaicId = args.Value("mosaic-id");
            string label = mosaicId != null ? "mosaic " + mosaicId : args.Required("target-name");
            List<JObject> chosen = mosaicId != null
                ? all.Where(t => (string)t["mosaicId"] == mosaicId).ToList()
                : all.Where(t => SameName((string)t["name"], label)).ToList();
            if (chosen.Count == 0) {
                throw new ArgumentException($"no target in the config is {label}");
            }
            var changes = new List<string>();
            List<double[]> panels = args.Values("panel").Select(ParsePanel).ToList();
            if (panels.Count > 0) {
                if (panels.Count != chosen.Count) {
                    throw new ArgumentException($"{label} has {chosen.Count} panel(s), and {panels.Count} were given");
                }
                for (int i = 0; i < panels.Count; i++) {
                    chosen[i]["raDeg"] = panels[i][0];
                    chosen[i]["decDeg"] = panels[i][1];
                    chosen[i]["rotationAngleDeg"] = panels[i][2];
                }
                changes.Add("position");
            }
            if (args.Value("enabled") is string enabled) {
                chosen.ForEach(t => t["enabled"] = bool.Parse(enabled));
                changes.Add(bool.Parse(enabled) ? "enabled" : "disabled");
            }
            if (args.Value("category") is string category) {
                chosen.ForEach(t => t["category"] = category);
                changes.Add("moved to " + category);
            }
            foreach (string subframes in args.Values("subframes")) {
                string[] parts = subframes.Split('|');
                int exposure = int.Parse(parts[1], CultureInfo.InvariantCulture);
                int gain = int.Parse(parts[2], CultureInfo.InvariantCulture);
                int count = int.Parse(parts[3], CultureInfo.InvariantCulture);
                // A row is matched as the plug-in reads it: no exposure reads as 1 s, no gain as 0.
                List<JObject> rows = chosen.SelectMany(t => (t["filters"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    .Where(r => (string)r["type"] == parts[0] && Math.Max(1, (int?)r["exposureSeconds"] ?? 1) == exposure && ((int?)r["gain"] ?? 0) == gain)
                    .ToList();
                if (rows.Count == 0) {
                    throw new ArgumentException($"{label} has no {parts[0]} row of {exposure} s at gain {gain}");
                }
                rows.ForEach(r => {
                    r["planned"] = count;
                    r["plannedSeconds"] = count * exposure;
                });
                changes.Add($"{parts[0]} {exposure} s requested {count}");
            }
            File.WriteAllText(configPath, root.ToString(Formatting.Indented));
            Console.WriteLine($"Updated '{label}': {string.Join(", ", changes)}.");
            return 0;
        }

        /// <summary>
        /// nearby-targets --at=ra|dec config out: the config's targets, a mosaic as one entry, whose position lies
        /// within <see cref="NearbyRadiusDeg"/> of the given one, nearest first, written to out.
        /// </summary>
        private static int NearbyTargets(Arguments args) {
            string[] at = args.Required("at").Split('|');
            double ra = double.Parse(at[0], CultureInfo.InvariantCulture);
            double dec = double.Parse(at[1], CultureInfo.InvariantCulture);
            JObject root = JObject.Parse(File.ReadAllText(args.Words[0]));
            var entries = (root["targets"] as JArray)?.OfType<JObject>()
                .Where(t => t["raDeg"]?.Type is JTokenType.Float or JTokenType.Integer && t["decDeg"]?.Type is JTokenType.Float or JTokenType.Integer)
                .GroupBy(t => (string)t["mosaicId"] ?? "name:" + (string)t["name"])
                .Select(g => new JObject {
                    ["name"] = (string)g.First()["mosaicName"] ?? (string)g.First()["name"],
                    ["mosaicId"] = (string)g.First()["mosaicId"],
                    ["panelCount"] = g.Count(),
                    ["isComplete"] = g.All(t => t["completedAtUtc"] != null && t["completedAtUtc"].Type != JTokenType.Null),
                    ["enabled"] = g.All(t => (bool?)t["enabled"] ?? true),
                    ["category"] = (string)g.First()["category"] ?? "ACTIVE",
                    ["separationDeg"] = Math.Round(g.Min(t => SeparationDeg(ra, dec, (double)t["raDeg"], (double)t["decDeg"])), 4),
                })
                .Where(e => (double)e["separationDeg"] <= NearbyRadiusDeg)
                .OrderBy(e => (double)e["separationDeg"])
                .ToList() ?? new List<JObject>();
            File.WriteAllText(args.Words[1], new JObject { ["entries"] = new JArray(entries) }.ToString(Formatting.Indented));
            Console.WriteLine($"{entries.Count} target(s) within {NearbyRadiusDeg}° of RA {ra}°, Dec {dec}°.");
            return 0;
        }

        /// <summary>
        /// mosaic-grid --mosaic-id=ID [--sensor-px=WxH] [--arcsec-per-px=X] config: the grid the mosaic's stored
        /// panels lie on, on the stereographic plane at the grid's centre turned by the first panel's rotation,
        /// as the JSON report on standard output.
        /// </summary>
        private static int MosaicGrid(Arguments args) {
            string mosaicId = args.Required("mosaic-id");
            JObject root = JObject.Parse(File.ReadAllText(args.Words[0]));
            List<JObject> panels = (root["targets"] as JArray)?.OfType<JObject>().Where(t => (string)t["mosaicId"] == mosaicId).ToList() ?? new List<JObject>();
            if (panels.Count == 0 || panels.Any(p => p["raDeg"] == null || p["decDeg"] == null)) {
                throw new ArgumentException($"mosaic {mosaicId} has no panels with coordinates in the config");
            }
            double[][] stored = panels.Select(p => new[] { (double)p["raDeg"], (double)p["decDeg"] }).ToArray();
            double rotation = (((double?)panels[0]["rotationAngleDeg"] ?? 0) % 360 + 360) % 360;
            double theta = rotation * Math.PI / 180;

            // The centre starts at the panels' mean direction and moves to the middle of their span on the plane.
            double cx = stored.Sum(s => Math.Cos(Rad(s[1])) * Math.Cos(Rad(s[0])));
            double cy = stored.Sum(s => Math.Cos(Rad(s[1])) * Math.Sin(Rad(s[0])));
            double cz = stored.Sum(s => Math.Sin(Rad(s[1])));
            double[] centre = { (Deg(Math.Atan2(cy, cx)) + 360) % 360, Deg(Math.Atan2(cz, Math.Sqrt(cx * cx + cy * cy))) };
            double[][] plane = null;
            for (int pass = 0; pass < 3; pass++) {
                plane = stored.Select(s => ToGrid(Project(centre, s), theta)).ToArray();
                double[] middle = { (plane.Min(p => p[0]) + plane.Max(p => p[0])) / 2, (plane.Min(p => p[1]) + plane.Max(p => p[1])) / 2 };
                centre = Unproject(centre, FromGrid(middle, theta));
            }
            plane = stored.Select(s => ToGrid(Project(centre, s), theta)).ToArray();

            List<double> us = Clusters(plane.Select(p => p[0]));
            List<double> vs = Clusters(plane.Select(p => p[1]));
            int columns = us.Count, rows = vs.Count;
            double? stepX = columns > 1 ? (us[^1] - us[0]) / (columns - 1) : null;
            double? stepY = rows > 1 ? (vs[^1] - vs[0]) / (rows - 1) : null;
            var byCell = new Dictionary<int, int>();
            for (int i = 0; i < panels.Count; i++) {
                int column = stepX.HasValue ? (int)Math.Round((plane[i][0] - us[0]) / stepX.Value) : 0;
                int row = stepY.HasValue ? (int)Math.Round((plane[i][1] - vs[0]) / stepY.Value) : 0;
                if (!byCell.TryAdd(row * columns + column, i)) {
                    throw new ArgumentException($"two panels of mosaic {mosaicId} fall on one grid position");
                }
            }

            var nodes = new JArray();
            double worst = 0;
            for (int row = 0; row < rows; row++) {
                for (int column = 0; column < columns; column++) {
                    double[] node = Unproject(centre, FromGrid(new[] { (column - (columns - 1) / 2.0) * (stepX ?? 0), (row - (rows - 1) / 2.0) * (stepY ?? 0) }, theta));
                    var entry = new JObject {
                        ["ordinal"] = row * columns + column + 1,
                        ["column"] = column,
                        ["row"] = row,
                        ["raDeg"] = node[0],
                        ["decDeg"] = node[1],
                        ["missing"] = true,
                        ["targetName"] = null,
                        ["panelLabel"] = null,
                        ["storedOrdinal"] = null,
                        ["storedRaDeg"] = null,
                        ["storedDecDeg"] = null,
                        ["storedRotationDeg"] = null,
                        ["residualArcsec"] = null,
                    };
                    if (byCell.TryGetValue(row * columns + column, out int i)) {
                        double residual = SeparationDeg(stored[i][0], stored[i][1], node[0], node[1]) * 3600;
                        worst = Math.Max(worst, residual);
                        entry["missing"] = false;
                        entry["targetName"] = (string)panels[i]["name"];
                        entry["panelLabel"] = (string)panels[i]["panelLabel"];
                        entry["storedOrdinal"] = i + 1;
                        entry["storedRaDeg"] = stored[i][0];
                        entry["storedDecDeg"] = stored[i][1];
                        entry["storedRotationDeg"] = (double?)panels[i]["rotationAngleDeg"] ?? 0;
                        entry["residualArcsec"] = residual;
                    }
                    nodes.Add(entry);
                }
            }
            var report = new JObject {
                ["mosaicId"] = mosaicId,
                ["mosaicName"] = (string)panels[0]["mosaicName"] ?? mosaicId,
                ["centerRaDeg"] = centre[0],
                ["centerDecDeg"] = centre[1],
                ["positionAngleDeg"] = rotation,
                ["latticeAngleDeg"] = rotation,
                ["ninaSense"] = true,
                ["layout"] = "nina",
                ["projection"] = "stereographic",
                ["columns"] = columns,
                ["rows"] = rows,
                ["stepXDeg"] = stepX.HasValue ? Deg(stepX.Value) : null,
                ["stepYDeg"] = stepY.HasValue ? Deg(stepY.Value) : null,
                ["residualArcsec"] = worst,
                ["panelCount"] = panels.Count,
                ["missingCount"] = columns * rows - panels.Count,
                ["ordinalOrder"] = "row-major",
                ["panels"] = nodes,
            };
            Console.WriteLine(report.ToString(Formatting.None));
            return 0;
        }

        private static double[] ParsePanel(string panel) =>
            panel.Split('|').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>Names compare as the plug-in compares them: trimmed, whitespace runs as one space, ordinal.</summary>
        private static bool SameName(string a, string b) =>
            string.Join(" ", (a ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) == string.Join(" ", (b ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        private static double Rad(double deg) => deg * Math.PI / 180;

        private static double Deg(double rad) => rad * 180 / Math.PI;

        private static double SeparationDeg(double ra1, double dec1, double ra2, double dec2) {
            double sinDec = Math.Sin(Rad(dec2 - dec1) / 2), sinRa = Math.Sin(Rad(ra2 - ra1) / 2);
            double a = sinDec * sinDec + Math.Cos(Rad(dec1)) * Math.Cos(Rad(dec2)) * sinRa * sinRa;
            return Deg(2 * Math.Asin(Math.Sqrt(Math.Min(1, a))));
        }

        /// <summary>A sky position on the stereographic plane touching the sky at the centre: x east, y north, radians.</summary>
        private static double[] Project(double[] centre, double[] position) {
            double d0 = Rad(centre[1]), d = Rad(position[1]), delta = Rad(position[0] - centre[0]);
            double k = 2 / (1 + Math.Sin(d0) * Math.Sin(d) + Math.Cos(d0) * Math.Cos(d) * Math.Cos(delta));
            return new[] { k * Math.Cos(d) * Math.Sin(delta), k * (Math.Cos(d0) * Math.Sin(d) - Math.Sin(d0) * Math.Cos(d) * Math.Cos(delta)) };
        }

        private static double[] Unproject(double[] centre, double[] point) {
            double rho = Math.Sqrt(point[0] * point[0] + point[1] * point[1]);
            if (rho == 0) {
                return centre;
            }
            double d0 = Rad(centre[1]), c = 2 * Math.Atan(rho / 2);
            double dec = Math.Asin(Math.Cos(c) * Math.Sin(d0) + point[1] * Math.Sin(c) * Math.Cos(d0) / rho);
            double ra = Rad(centre[0]) + Math.Atan2(point[0] * Math.Sin(c), rho * Math.Cos(d0) * Math.Cos(c) - point[1] * Math.Sin(d0) * Math.Sin(c));
            return new[] { (Deg(ra) % 360 + 360) % 360, Deg(dec) };
        }

        /// <summary>The plane turned into the grid's axes by the rotation.</summary>
        private static double[] ToGrid(double[] xy, double theta) =>
            new[] { xy[0] * Math.Cos(theta) + xy[1] * Math.Sin(theta), -xy[0] * Math.Sin(theta) + xy[1] * Math.Cos(theta) };

        private static double[] FromGrid(double[] uv, double theta) =>
            new[] { uv[0] * Math.Cos(theta) - uv[1] * Math.Sin(theta), uv[0] * Math.Sin(theta) + uv[1] * Math.Cos(theta) };

        /// <summary>The distinct positions along one axis, ascending: values within the tolerance are one.</summary>
        private static List<double> Clusters(IEnumerable<double> values) {
            var clusters = new List<List<double>>();
            foreach (double value in values.OrderBy(v => v)) {
                if (clusters.Count > 0 && value - clusters[^1][^1] <= Rad(GridToleranceDeg)) {
                    clusters[^1].Add(value);
                } else {
                    clusters.Add(new List<double> { value });
                }
            }
            return clusters.Select(c => c.Average()).ToList();
        }
    }
}
