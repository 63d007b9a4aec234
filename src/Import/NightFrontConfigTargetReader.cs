using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using RenvaLix.NINA.Nightfront.Sequencer;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// Read-only access to the NightFront config file. Each entry is a target the sequencer
/// should image: position, rotation, and the per-filter/gain/offset rows with the exposure
/// and the seconds still to collect.
/// <para>
/// Parsing is deliberately lenient about everything EXCEPT the target itself: a target must
/// name itself, so a hand-edited config cannot make the sequencer chase a nameless target.
/// A row with no exposure reads as 1 s — wrong minutes, visible, never a crash.
/// </para>
/// </summary>
public static class NightFrontConfigTargetReader {

    /// <summary>
    /// The config's targets, with the seconds already collected in the live metadata ledger
    /// held against each row's remaining demand. An unreadable config gives an empty list.
    /// Missing/corrupt ledger = no holding: the config's own remaining shows (fail toward
    /// collecting more, never toward silence).
    /// </summary>
    public static IReadOnlyList<NightFrontConfigTarget> Read(string configPath, string liveMetadataPath) {
        return Read(configPath, liveMetadataPath, DateTime.Now);
    }

    internal static IReadOnlyList<NightFrontConfigTarget> Read(string configPath, string liveMetadataPath, DateTime now) {
        return TryRead(configPath, liveMetadataPath, now) ?? Array.Empty<NightFrontConfigTarget>();
    }

    /// <summary>
    /// The same read as <see cref="Read"/> WITHOUT the empty collapse: null when the
    /// config cannot be read or is not a NightFront config at all, an empty list when it reads
    /// fine but has no targets, so a failed config read can be shown as such. Without a ledger
    /// path nothing is held against the rows.
    /// </summary>
    public static IReadOnlyList<NightFrontConfigTarget> TryRead(string configPath, string liveMetadataPath = null) {
        return TryRead(configPath, liveMetadataPath, DateTime.Now);
    }

    internal static IReadOnlyList<NightFrontConfigTarget> TryRead(string configPath, string liveMetadataPath, DateTime now) {
        var targets = new List<NightFrontConfigTarget>();

        JObject root;
        try {
            // A missing file returns null, the same as an unreadable one, so callers cannot tell
            // the two apart.
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath)) return null;
            // DateParseHandling.None keeps window instants as raw strings. Without it, Json.NET
            // would turn them into DateTime and the string check in ReadWindowSide would treat
            // them as unreadable.
            using var jsonReader = new JsonTextReader(new StringReader(File.ReadAllText(configPath))) {
                DateParseHandling = DateParseHandling.None,
            };
            root = JObject.Load(jsonReader);
        } catch (Exception ex) {
            // Read-only: no rewrite, no quarantine.
            Logger.Warning($"NightFront: could not read targets from '{configPath}': {ex.Message}");
            return null;
        }

        // Valid JSON without a 'targets' array is reported as not a NightFront config (null). An
        // empty array gives an empty list instead.
        if (root["targets"] is not JArray rawTargets) {
            Logger.Warning($"NightFront: '{configPath}' has no 'targets' array — it does not look like a NightFront config.");
            return null;
        }

        // Ledger ownership is built from the same name filter as the loop below, so nameless
        // entries never own collected frames.
        var ledgerTargets = new NightFrontLedgerTargets(
            rawTargets.OfType<JObject>()
                .Where(n => !string.IsNullOrWhiteSpace(n["name"]?.Value<string>()))
                .Select(n => new NightFrontLedgerTarget(n["name"].Value<string>(), n["targetId"]?.Value<string>())).ToList());
        // Collected seconds are gathered once for all targets before any row is built. A ledger
        // failure there yields an empty map and never stops the config read.
        var collected = ReadCollectedSeconds(liveMetadataPath, now, ledgerTargets,
            NightFrontCollectedWriter.ReadAcceptedCounts(root), NightFrontCollectedWriter.ReadReviewStamps(root));
        var transitHosts = TransitHostIds(root);

        foreach (var node in rawTargets.OfType<JObject>()) {
            var name = node["name"]?.Value<string>();
            // A target with no name cannot be matched to the catalogue — chasing it could drive
            // the WRONG object. Dropped outright, whatever else it holds.
            if (string.IsNullOrWhiteSpace(name)) continue;

            var target = new NightFrontConfigTarget {
                Name = name,
                NormalizedName = NightFrontTargetNames.Normalize(name),
                Enabled = ReadValue<bool>(node["enabled"]) ?? true,
                Category = node["category"]?.Value<string>() ?? "ACTIVE",
                CompletedAtUtc = node["completedAtUtc"]?.Value<string>(),
                MosaicName = node["mosaicName"]?.Value<string>(),
                PanelLabel = node["panelLabel"]?.Value<string>(),
                MosaicId = node["mosaicId"]?.Value<string>(),
                TemplateName = node["templateName"]?.Value<string>(),
                RaDeg = ReadDeg(node["raDeg"], 0, 360, inclusiveUpper: false),
                DecDeg = ReadDeg(node["decDeg"], -90, 90, inclusiveUpper: true),
                RotationAngleDeg = ReadRotation(node["rotationAngleDeg"]),
                // Absent or unreadable = 60, the planner's default, so an old config keeps its
                // current behaviour.
                MinimumImagingTimeMinutes = ReadMinimumImagingMinutes(node["minimumImagingTimeMinutes"]),
                TargetId = ReadText(node["targetId"])?.Trim() is { Length: > 0 } tid ? tid : null,
                IsTransitHost = !string.IsNullOrWhiteSpace(ReadText(node["targetId"])) && transitHosts.Contains(ReadText(node["targetId"])),
                IsMarkedTransitHost = node["transitHost"] is JValue { Type: JTokenType.Boolean } mark && mark.Value<bool>(),
            };
            ReadWindow(node, target);
            if (node["motion"] is JObject motion) {
                target.IsMoving = true;
                target.MotionKind = ReadText(motion["kind"]);
                target.MotionDesignation = ReadText(motion["designation"]);
                target.OrbitalsName = ReadText(motion["orbitalsName"]);
            }

            if (node["filters"] is JArray rawRows) {
                foreach (var rawRow in rawRows.OfType<JObject>()) {
                    var row = ReadRow(rawRow);
                    if (row != null) target.Filters.Add(row);
                }
            }
            ApplyCollected(target, collected);
            targets.Add(target);
        }
        return targets;
    }

    // A reservation marks its target as a transit host when its kind is 'transit' or absent/null;
    // any other kind leaves the target in the flowing schedule.
    internal static HashSet<string> TransitHostIds(JObject root) {
        var hostIds = new HashSet<string>(StringComparer.Ordinal);
        if (root?["reservations"] is not JArray reservations) return hostIds;
        foreach (var node in reservations.OfType<JObject>()) {
            var kind = node["kind"];
            // Only the exact lowercase string "transit" counts. Any other string, or a number or
            // object, leaves the target out of the transit hosts.
            bool compilesTransit = kind == null || kind.Type == JTokenType.Null
                                   || (kind.Type == JTokenType.String && kind.Value<string>() == "transit");
            var targetId = ReadText(node["targetId"]);
            if (compilesTransit && !string.IsNullOrWhiteSpace(targetId)) hostIds.Add(targetId);
        }
        return hostIds;
    }

    private static void ReadWindow(JObject node, NightFrontConfigTarget target) {
        target.WindowStartUtc = ReadWindowSide(node["windowStartUtc"], target);
        target.WindowEndUtc = ReadWindowSide(node["windowEndUtc"], target);
        // A start at/after the end means nothing of this target is imageable.
        if (target.WindowStartUtc is { } start && target.WindowEndUtc is { } end && end <= start) {
            target.WindowUnparseable = true;
        }
    }

    // Side absent (key missing or explicit null) → null (no explicit window, unbounded).
    // Side present but unreadable → assume closed, so a config that reads as garbage stops
    // the window rather than permitting it. Any fraction depth is accepted; fractional
    // seconds are ignored.
    private static DateTime? ReadWindowSide(JToken side, NightFrontConfigTarget target) {
        if (side == null || side.Type == JTokenType.Null) return null;
        if (side.Type == JTokenType.String) {
            var match = IsoInstant.Match(side.Value<string>() ?? "");
            if (match.Success && DateTime.TryParseExact(
                    match.Groups["dt"].Value.ToUpperInvariant(), "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var offsetInstant)) {
                // An explicit offset ('+02:00', optionally with seconds) is honoured, not
                // reinterpreted.
                var offset = TimeSpan.Zero;
                if (match.Groups["sign"].Success) {
                    offset = new TimeSpan(
                        hours: int.Parse(match.Groups["oh"].Value, CultureInfo.InvariantCulture),
                        minutes: int.Parse(match.Groups["om"].Value, CultureInfo.InvariantCulture),
                        seconds: match.Groups["os"].Success ? int.Parse(match.Groups["os"].Value, CultureInfo.InvariantCulture) : 0);
                    if (match.Groups["sign"].Value == "-") offset = -offset;
                }
                // Out of DateTime's range is just another unreadable instant — assume-closed.
                try {
                    // Subtracting the offset turns local time into UTC. For example,
                    // 12:00:00+02:00 becomes 10:00:00Z. The subtraction can leave DateTime's range
                    // near year 1 or 9999, and that case is caught below.
                    return DateTime.SpecifyKind(offsetInstant - offset, DateTimeKind.Utc);
                } catch (ArgumentOutOfRangeException) {
                    // falls through to assume-closed
                }
            }
        }
        // This is reached for a non-string token, a string that fails the pattern, or an instant
        // out of range. Each of these marks the whole window unparseable, not just this side.
        target.WindowUnparseable = true;
        return null;
    }

    // Only string tokens are read: Value<string>() throws on a structured token, and a config
    // that reads fine as JSON can still carry a structure where a value belongs.
    private static string ReadText(JToken node) => node is { Type: JTokenType.String }
        ? node.Value<string>()
        : null;

    // A value that cannot be converted to the wanted type reads as absent.
    internal static T? ReadValue<T>(JToken node) where T : struct {
        try {
            return node?.Value<T?>();
        } catch (Exception) {
            return null;
        }
    }

    private static double? ReadDeg(JToken node, double lowerInclusive, double upper, bool inclusiveUpper) {
        var deg = ReadValue<double>(node);
        // NaN and infinities read as absent coordinates, and so does any value outside the range.
        // RA must be in [0, 360) and Dec in [-90, 90].
        if (deg is not { } value || !double.IsFinite(value)) return null;
        var inRange = inclusiveUpper ? value <= upper : value < upper;
        return value >= lowerInclusive && inRange ? value : null;
    }

    // Absent or null reads as 0.
    private static double ReadRotation(JToken node) => ReadValue<double>(node) ?? 0;

    // A non-negative integer in range is taken as is; an old config without the key, or one
    // with an unreadable value, gets the planner's own default.
    private static int ReadMinimumImagingMinutes(JToken node) {
        try {
            if (node is JValue { Type: JTokenType.Integer }) {
                var minutes = node.Value<long>();
                // Only JSON integer tokens count. A value like 90.0 or "90" falls back to 60, as
                // does a negative value or one above int.MaxValue.
                if (minutes is >= 0 and <= int.MaxValue) return (int)minutes;
            }
        } catch (Exception) {
            // unreadable → the planner's default below
        }
        return NightFrontFillNight.DefaultMinimumImagingMinutes;
    }

    private static NightFrontConfigFilterRow ReadRow(JObject node) {
        var filter = node["type"]?.Value<string>();
        // A row without a filter type is dropped, since ledger seconds are pooled by filter.
        if (string.IsNullOrWhiteSpace(filter)) return null;

        // No exposure → 1 s (wrong minutes, visible — never a crash).
        var exposure = Math.Max(1, ReadValue<int>(node["exposureSeconds"]) ?? 1);
        // Without a planned frame count, the count derives from the integration hours when no
        // subframe count is given, otherwise from the subframe count.
        int planned;
        // An explicit planned count wins even when it is negative. ReconcileSecondsWithFrames
        // floors it at 0 afterwards.
        if (ReadValue<int>(node["planned"]) is { } plannedFrames) {
            planned = plannedFrames;
        } else {
            var integrationHours = ReadValue<double>(node["integrationHours"]) ?? 0;
            var asRequired = ReadValue<int>(node["subframes"]) ?? 0;
            // Example: 2.5 h at 300 s with no subframes gives 9000 / 300 = 30 frames. Any positive
            // hours value gives at least one frame.
            planned = integrationHours > 0 && asRequired <= 0
                ? Math.Max(1, (int)(integrationHours * 3600 / exposure))
                : Math.Max(0, asRequired);
        }
        var frames = Math.Max(0, ReadValue<int>(node["accepted"]) ?? 0);

        var row = new NightFrontConfigFilterRow {
            Filter = filter,
            ExposureSeconds = exposure,
            Gain = ReadValue<int>(node["gain"]) ?? 0,
            Offset = ReadValue<int>(node["offset"]) ?? 0,
            MoonProfileName = node["moonProfileName"]?.Value<string>(),
        };
        row.PlannedSeconds = ReconcileSecondsWithFrames(ReadValue<int>(node["plannedSeconds"]),
            Math.Max(0, planned), exposure);
        row.AcceptedSeconds = ReconcileSecondsWithFrames(ReadValue<int>(node["acceptedSeconds"]),
            frames, exposure);
        return row;
    }

    // A remainder shorter than one exposure rounds up to one full frame; anything else is
    // returned unchanged.
    internal static int RoundUpToOneExposure(int demandSeconds, int exposureSeconds) =>
        demandSeconds >= 1 && demandSeconds < exposureSeconds ? exposureSeconds : demandSeconds;

    /// <summary>
    /// When the seconds value is absent, or no longer AGREES with its own frame count, the
    /// count is the truth: a present-but-wrong seconds value must not outvote a
    /// present-and-right count. Agreement is judged in whole frames, so present, consistent
    /// seconds are never overridden.
    /// </summary>
    internal static int ReconcileSecondsWithFrames(int? seconds, int frames, int exposureSeconds) {
        int exposure = Math.Max(1, exposureSeconds);
        int safeFrames = Math.Max(0, frames);
        // The product is taken in long and clamped, so a huge frame count times a long exposure
        // saturates at int.MaxValue instead of wrapping negative.
        int fromFrames = (int)Math.Clamp(safeFrames * (long)exposure, 0, int.MaxValue);
        if (seconds is not { } present) return fromFrames;
        int safeSeconds = Math.Max(0, present);
        // Agreement is judged in whole frames: with a 300 s exposure and 4 frames, 1250 s gives
        // 1250 / 300 = 4 and is kept, while 1500 s gives 5 and is replaced by 4 * 300 = 1200.
        return safeSeconds / exposure == safeFrames ? safeSeconds : fromFrames;
    }

    // Sums the collected seconds per (owning target, filter) from the ledger's reconciled
    // records. Only records from nights before the current observing night count.
    private static Dictionary<(string Target, string Filter), long> ReadCollectedSeconds(
        string liveMetadataPath, DateTime now, NightFrontLedgerTargets targets,
        IReadOnlyDictionary<(string Target, string Filter), int> acceptedByKey,
        IReadOnlyDictionary<string, DateTime> reviewedAtByTarget) {
        var collected = new Dictionary<(string, string), long>();
        try {
            if (string.IsNullOrWhiteSpace(liveMetadataPath) || !File.Exists(liveMetadataPath)) return collected;
            var nightToken = NightFrontMetadataPaths.ObservingNight(now).Token;
            foreach (var record in NightFrontMetadataStore.PreviewReconcile(
                         NightFrontMetadataStore.Load(liveMetadataPath), acceptedByKey, reviewedAtByTarget, now, targets)) {
                if (string.IsNullOrWhiteSpace(record.TargetName) || string.IsNullOrWhiteSpace(record.Filter)
                    || string.IsNullOrWhiteSpace(record.NightDate)) continue;
                // The night tokens are compared as ordinal strings, so the token format must sort
                // the same way as the calendar. Tonight's records and any later ones are skipped,
                // so frames still being taken never reduce tonight's demand.
                if (string.Compare(record.NightDate, nightToken, StringComparison.Ordinal) >= 0) continue;
                // Records are keyed by owning target, not by the name in the record. That way
                // frames logged under a variant name still land on the target that owns them.
                var owner = NightFrontLedgerTargets.OwnerNameOf(targets, record);
                var key = (owner, record.Filter);
                collected.TryGetValue(key, out var soFar);
                // Count and exposure are each floored at 0 before they multiply, and the sum is a
                // long, so a corrupt record can neither subtract seconds nor overflow the total.
                collected[key] = soFar + (long)Math.Max(0, record.Count) * Math.Max(0, record.ExposureSeconds);
            }
        } catch (Exception ex) {
            Logger.Warning($"NightFront: could not read the collected-frames ledger: {ex.Message}");
        }
        return collected;
    }

    // Each row holds only what it still owes: remaining = planned - accepted;
    // holding = min(remaining, pool left for its filter).
    internal static void ApportionCollected(IList<NightFrontConfigFilterRow> rows, Func<string, long> poolFor) {
        // The pooled seconds are apportioned across this target's groups for the same filter
        // in row order — two groups must not both spend the filter's whole pool.
        var poolLeft = new Dictionary<string, long>();
        foreach (var row in rows) {
            // The pool is read once per filter, on that filter's first row. Later rows see only
            // what the earlier rows left, so rows are served in config order.
            if (!poolLeft.TryGetValue(row.Filter, out var pool)) {
                pool = Math.Max(0, poolFor(row.Filter));
                poolLeft[row.Filter] = pool;
            }
            // Example: planned 3600, accepted 1200 and a pool of 3000 gives the first row 2400 and
            // leaves 600 for the next row with the same filter.
            var remainingSeconds = Math.Max(0, row.PlannedSeconds - row.AcceptedSeconds);
            var covered = Math.Min(pool, remainingSeconds);
            row.CollectedSeconds = (int)covered;
            poolLeft[row.Filter] = pool - covered;
        }
    }

    private static void ApplyCollected(NightFrontConfigTarget target,
                                       IReadOnlyDictionary<(string Target, string Filter), long> collected) =>
        ApportionCollected(target.Filters,
            filter => collected.TryGetValue((target.NormalizedName, filter), out var seconds) ? seconds : 0L);

    // Describes why the ledger holds nothing, or null when it holds collected frames.
    internal static string DescribeLedger(string liveMetadataPath, string configPath = null, DateTime? now = null) {
        if (string.IsNullOrWhiteSpace(liveMetadataPath)) return "no data folder set, so collected frames are not being counted";
        if (!File.Exists(liveMetadataPath)) return "no collected-frames ledger yet";
        try {
            var ledger = NightFrontMetadataStore.Load(liveMetadataPath);
            // Without a config the raw record count is used. With one, the count comes after the
            // same reconcile the read applies, so records already reviewed do not count as held.
            var held = string.IsNullOrWhiteSpace(configPath)
                ? ledger.CollectedFrames.Count
                : NightFrontMetadataStore.PreviewReconcile(ledger,
                        NightFrontCollectedWriter.ReadAcceptedCounts(configPath),
                        NightFrontCollectedWriter.ReadReviewStamps(configPath), now ?? DateTime.Now,
                        NightFrontCollectedWriter.ReadLedgerTargets(configPath))
                    .Count;
            return held > 0 ? null : "nothing collected since your last review";
        } catch {
            return "the collected-frames ledger could not be read";
        }
    }

    private static readonly Regex IsoInstant = new(
        @"^(?<dt>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2})(\.\d{1,9})?(?<z>Z|(?<sign>[+-])(?<oh>\d{2}):(?<om>\d{2})(:(?<os>\d{2}))?)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>One imageable target from the NightFront config.</summary>
public class NightFrontConfigTarget {
    public string Name { get; set; }
    public string NormalizedName { get; set; }
    public bool Enabled { get; set; } = true;
    public string Category { get; set; } = "ACTIVE";
    /// <summary>
    /// The planner's completion instant for this target, or absent for every target that is
    /// not complete.
    /// </summary>
    public string CompletedAtUtc { get; set; }
    /// <summary>Mosaic this target is a panel of, if any.</summary>
    public string MosaicName { get; set; }
    // Read WITH MosaicName, never as a standalone partition.
    public string PanelLabel { get; set; }
    public string MosaicId { get; set; }
    /// <summary>Template this target instantiates from (nullable).</summary>
    public string TemplateName { get; set; }
    public string TargetId { get; set; }
    public double? RaDeg { get; set; }
    public double? DecDeg { get; set; }
    /// <summary>
    /// The target's window. An absent side is unbounded;
    /// <see cref="WindowUnparseable"/> marks a side that could not be read, or an empty window.
    /// </summary>
    public DateTime? WindowStartUtc { get; set; }
    public DateTime? WindowEndUtc { get; set; }
    public bool WindowUnparseable { get; set; }
    /// <summary>
    /// Unlike WindowEndedAt, this treats an unparseable or empty window as closed.
    /// </summary>
    public bool WindowClosedAt(DateTime nowUtc) => WindowUnparseable || WindowEndedAt(nowUtc);
    /// <summary>
    /// True only when a readable window end has passed; an unparseable window is not
    /// reported as ended.
    /// </summary>
    public bool WindowEndedAt(DateTime nowUtc) =>
        !WindowUnparseable && WindowEndUtc is { } end && end <= nowUtc;
    /// <summary>Rotation; absent reads as 0.</summary>
    public double RotationAngleDeg { get; set; }
    public int MinimumImagingTimeMinutes { get; set; } = NightFrontFillNight.DefaultMinimumImagingMinutes;
    public bool HasCoordinates => RaDeg.HasValue && DecDeg.HasValue;
    /// <summary>
    /// Nonsidereal facts for a moving target. Absent on every fixed target.
    /// </summary>
    public bool IsMoving { get; set; }
    public string MotionKind { get; set; }
    public string MotionDesignation { get; set; }
    public string OrbitalsName { get; set; }
    /// <summary>
    /// Set when a transit reservation in the config names this target's id.
    /// </summary>
    public bool IsTransitHost { get; set; }
    /// <summary>
    /// Set when the target itself carries the config's <c>transitHost</c> mark: it stays a transit host
    /// after its reservations end.
    /// </summary>
    public bool IsMarkedTransitHost { get; set; }
    public bool IsTemplateDriven => !string.IsNullOrWhiteSpace(TemplateName);
    public bool IsMosaicPanel => !string.IsNullOrWhiteSpace(MosaicName);
    public bool IsActive => string.Equals(Category, "ACTIVE", StringComparison.OrdinalIgnoreCase);
    public bool IsComplete => CompletedAtUtc != null;
    public List<NightFrontConfigFilterRow> Filters { get; } = new();
}

/// <summary>
/// One exposure group of a target. The sequencer chases the remaining SECONDS (not frames).
/// Gain/offset decide which imaging camera satisfies the row.
/// </summary>
public class NightFrontConfigFilterRow {
    public string Filter { get; set; }
    public int ExposureSeconds { get; set; } = 1;
    public int Gain { get; set; }
    public int Offset { get; set; }
    /// <summary>Planner moon profile for this filter/exposure group.</summary>
    public string MoonProfileName { get; set; }
    /// <summary>Planner ask for this exposure group.</summary>
    public int PlannedSeconds { get; set; }
    /// <summary>Accepted capture recorded in the config.</summary>
    public int AcceptedSeconds { get; set; }
    /// <summary>
    /// Collected seconds from the ledger held against this row; only the part still owed
    /// (planned - accepted) is held.
    /// </summary>
    public int CollectedSeconds { get; set; }
    public int PlannedSubframes => PlannedSeconds / Math.Max(1, ExposureSeconds);
    public int AcceptedSubframes => AcceptedSeconds / Math.Max(1, ExposureSeconds);
    public int CollectedSubframes => CollectedSeconds / Math.Max(1, ExposureSeconds);
    /// <summary>The remaining ask the sequencer chases. Never negative; 0 = done.</summary>
    public int RemainingSeconds => Math.Max(0, PlannedSeconds - Math.Min(PlannedSeconds, AcceptedSeconds + CollectedSeconds));
    /// <summary>
    /// Rounding up before dividing keeps a sub-frame remainder from showing 0 frames while seconds
    /// are still owed.
    /// </summary>
    public int RemainingSubframes => NightFrontConfigTargetReader.RoundUpToOneExposure(RemainingSeconds, Math.Max(1, ExposureSeconds)) / Math.Max(1, ExposureSeconds);
    public double RemainingHours => RemainingSeconds / 3600.0;
    public double PlannedHours => PlannedSeconds / 3600.0;
}
