using RenvaLix.NINA.Nightfront.Activity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// Tonight's transit cooling record, kept on disk so a NINA restart mid-transit can put the setpoint back.
/// </summary>
public static class NightFrontTransitNightStore
{
    // An entry belongs to a night when it was stamped with that night, or when its creation time falls in that
    // observing night and its stamp is the PC calendar night of that same time.
    internal static bool IsForNight(Entry e, string night)
    {
        // An exact stamp match is enough. Otherwise the creation time must fall in the asked
        // observing night while the stamp equals the PC calendar night of that same time, so rows
        // stamped under either night rule are found.
        return e.Night == night ||
               (NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(e.CreatedRealUtc)).Token == night &&
                NightFrontSiteNight.PcNight(NightFrontUtc.AsUtc(e.CreatedRealUtc)).Token == e.Night);
    }

    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(3);

    internal static readonly TimeSpan LockBudget = TimeSpan.FromSeconds(1);
    internal static readonly int[] ReadRetryDelays = { 40, 80, 160, 320 };

    private static readonly object Gate = new();

    /// <summary>
    /// The three states of the transit cooling ghost. A corrupt ghost is renamed aside.
    /// </summary>
    private enum Readability
    {
        Ok,
        Unavailable,
        Corrupt,
    }

    /// <summary>
    /// The folder, profile id and byte writer for ONE flow, used instead of the accessors given to
    /// <see cref="Register"/>.
    /// </summary>
    private sealed class FlowScope
    {
        public string? Folder;
        public string? ProfileId;

        /// <summary>
        /// Test-only byte write. Unset in production, where these flows use the shipped <c>NightFrontAtomicWrite</c>.
        /// </summary>
        public Func<string, string, Exception?>? WriteText;
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action undo;

        public Restore(Action undo)
        {
            this.undo = undo;
        }

        public void Dispose() => undo();
    }

    // AsyncLocal, not a plain static: ONE test process runs every behaviour test on its own worker thread at once.
    private static readonly AsyncLocal<FlowScope?> flow = new();

    /// <summary>
    /// Set the target folder for THIS flow only, until the returned handle is disposed.
    /// </summary>
    internal static IDisposable UseForThisFlow(string folder, string profileId = TestProfileId,
        Func<string, string, Exception?>? writeText = null)
    {
        FlowScope? previous = flow.Value;
        flow.Value = new FlowScope { Folder = folder, ProfileId = profileId, WriteText = writeText };
        // The previous scope is put back on dispose, so nested scopes unwind in order. Other flows
        // never see this one.
        return new Restore(() => flow.Value = previous);
    }

    // The flow's own writer if it set one, otherwise the shipped atomic write.
    private static Exception? WriteText(string path, string contents)
    {
        return (flow.Value?.WriteText ?? NightFrontAtomicWrite.TryWriteText)(path, contents);
    }

    public static string? Folder
    {
        get
        {
            FlowScope? f = flow.Value;
            // Any flow scope replaces the registered accessors entirely, even when its own folder
            // is null.
            string? folder = f != null ? f.Folder : Safe(registeredFolder);
            // A blank folder or id reads as null, and every load and save then does nothing.
            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }
    }

    public static string? ProfileId
    {
        get
        {
            FlowScope? f = flow.Value;
            string? id = f != null ? f.ProfileId : Safe(registeredProfile);
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
    }

    private static string? Safe(Func<string>? read)
    {
        try
        {
            // A throwing accessor gives null, so the store goes quiet instead of failing the
            // caller.
            return read != null ? read() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The production accessors, read through Safe so a failing settings read gives null. Not used while a flow
    // scope is set.
    private static Func<string>? registeredFolder;
    private static Func<string>? registeredProfile;
    internal const string TestProfileId = "test-profile";

    // Which slot a report belongs to. Read and save count separately: a save after a load already said may still have to say, and a
    // load that raced a report said is still owed once.
    private const string ReadSlot = "read", SaveSlot = "save", AsideSlot = "aside";

    public static void Register(Func<string> folder, Func<string> profileId)
    {
        registeredFolder = folder;
        registeredProfile = profileId;
    }

    // Only the registration THIS instance made may clear it.
    public static void Unregister(Func<string> folder)
    {
        // Reference comparison, so an unregister with a different delegate leaves a newer
        // registration in place.
        if (ReferenceEquals(registeredFolder, folder))
        {
            registeredFolder = registeredProfile = null;
        }
    }

    /// <summary>
    /// The invariant culture keeps the key the same on any machine's locale.
    /// </summary>
    public static string NightKey(DateTime observingNight) =>
        observingNight.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// This profile's live entry for <paramref name="reservationId"/> on <paramref name="night"/>.
    /// </summary>
    public static Entry? Load(string reservationId, string night, DateTime nowUtc) =>
        Load(ProfileId, reservationId, night, nowUtc);

    /// <summary>
    /// The live entry of <paramref name="profile"/> for <paramref name="reservationId"/> on <paramref name="night"/>,
    /// preferring one stamped with that night exactly.
    /// </summary>
    public static Entry? Load(string? profile, string reservationId, string night, DateTime nowUtc)
    {
        string? folder = Folder;
        if (folder == null || profile == null || string.IsNullOrEmpty(reservationId))
        {
            return null;
        }

        string? report = null;
        Entry? found;
        lock (Gate)
        {
            // A Corrupt file may be moved aside inside ReadForUse while Gate is held. Reporting
            // waits until after the lock is released.
            found = Entries(ReadForUse(folder, out report))
                .Select(Read)
                .Where(e => e != null && Live(e, nowUtc) && e.ProfileId == profile &&
                    e.ReservationId == reservationId && IsForNight(e, night))
                .OrderByDescending(e => e!.Night == night)
                .FirstOrDefault();
        }

        Say(report);
        return found;
    }

    /// <summary>
    /// This profile's live entries whose cooling still has a setpoint to put back.
    /// </summary>
    public static IReadOnlyList<Entry> LoadPendingRestores(DateTime nowUtc)
    {
        string? folder = Folder;
        string? profile = ProfileId;
        if (folder == null || profile == null)
        {
            return Array.Empty<Entry>();
        }

        string? report = null;
        List<Entry> found;
        lock (Gate)
        {
            found = Entries(ReadForUse(folder, out report))
                .Select(Read)
                .Where(e => e != null && Live(e, nowUtc) && e.ProfileId == profile &&
                    e.HasCooling && e.RestorePending && e.RestoreTo is not null)
                .Select(e => e!)
                .ToList();
        }

        Say(report);
        return found;
    }

    // Write the verdict and what it decided. Fields of the entry not written here are kept.
    public static void SaveCooling(Entry entry)
    {
        Update(entry, o =>
        {
            o["Name"] = entry.Name;
            // Stored as UTC round-trip text, for example "…T21:30:00.0000000Z". Time reads it back
            // without a zone shift.
            o["WindowEndUtc"] = entry.WindowEndUtc is { } end ? NightFrontUtc.AsUtc(end).ToString("o", CultureInfo.InvariantCulture) : null;
            // Non-finite values are written as null, and Num also reads them back as null.
            o["DarkSetTemperatureC"] = entry.DarkSetTemperatureC is { } set && double.IsFinite(set) ? set : null;
            o["Cooling"] = new JObject
            {
                ["Locked"] = entry.Locked,
                ["AlreadyThere"] = entry.AlreadyThere,
                ["RestoreTo"] = entry.RestoreTo is { } restore && double.IsFinite(restore) ? restore : null,
                ["NoRestoreReason"] = entry.NoRestoreReason,
                ["RestorePending"] = entry.RestorePending,
                ["Generation"] = entry.Generation,
            };
        });
    }

    // Records how the transit ended early.
    public static void SaveEndedEarly(Entry entry) =>
        Update(entry, o => o["EndedEarly"] = entry.EndedEarly);

    private static void Update(Entry entry, Action<JObject> write)
    {
        string? folder = Folder;
        // A blank ProfileId on the entry falls back to the current profile. With neither available
        // the save is skipped.
        string? profile = string.IsNullOrWhiteSpace(entry?.ProfileId) ? ProfileId : entry!.ProfileId;
        if (folder == null || profile == null || string.IsNullOrEmpty(entry?.ReservationId) ||
            string.IsNullOrEmpty(entry.Night))
        {
            return;
        }

        string? report;
        lock (Gate)
        {
            report = UpdateUnderGate(folder, profile, entry, write);
        }

        Say(report);
    }

    private static string? UpdateUnderGate(string folder, string profile, Entry entry, Action<JObject> write)
    {
        string path = Path(folder);
        string? report = null;
        try
        {
            Directory.CreateDirectory(folder);
            using FileStream? cross = AcquireFileLock(folder, out Exception? lockFailure);
            if (cross == null)
            {
                return Failure(folder, SaveSlot,
                    $"could not save the transit's cooling state in '{path}': another program held its lock file ({NightFrontAtomicWrite.Describe(lockFailure)})");
            }

            JObject? root = ReadRoot(path, out NightFrontTransitNightStore.Readability readability, out string? why);
            if (readability == Readability.Unavailable)
            {
                return Failure(folder, SaveSlot,
                    $"could not read '{path}' ({why}), so the transit's cooling state was not saved (the file was left as it is)");
            }

            if (readability == Readability.Corrupt)
            {
                string? aside = MoveAside(path, out Exception? asideFailure);
                if (aside == null)
                {
                    return Failure(folder, SaveSlot,
                        $"'{path}' could not be read ({why}) or moved aside ({NightFrontAtomicWrite.Describe(asideFailure)}), so the transit's cooling state was not saved");
                }

                report = MovedAside(folder, path, aside, why!);
                // After the move aside the old contents are dropped, and this save writes a new
                // file holding only this entry.
                root = null;
            }

            root ??= new JObject { ["SchemaVersion"] = 1, ["Entries"] = new JArray() };
            // A root without an Entries array gets a new empty one. Other root keys are kept.
            if (root["Entries"] is not JArray list)
            {
                list = new JArray();
                root["Entries"] = list;
            }

            // Locked under the mutex — a concurrent save must not interleave between deciding whether an entry already
            // exists and writing that decision back.
            DateTime now = DateTime.UtcNow;
            // Expired entries of every profile are dropped on each save, under both locks. ToList
            // keeps removal from disturbing the enumeration.
            foreach (JObject stale in list.OfType<JObject>().Where(o => Read(o) is { } parsed && !Live(parsed, now)).ToList())
            {
                list.Remove(stale);
            }

            // An entry stamped with exactly the caller's night wins. Only when none is found does
            // the wider IsForNight rule match one, so two candidate rows never both get updated.
            JObject? current = list.OfType<JObject>().FirstOrDefault(o => Read(o) is { } parsed &&
                parsed.ProfileId == profile &&
                parsed.ReservationId == entry.ReservationId &&
                parsed.Night == entry.Night) ??
                list.OfType<JObject>().FirstOrDefault(o => Read(o) is { } parsed &&
                    parsed.ProfileId == profile &&
                    parsed.ReservationId == entry.ReservationId &&
                    IsForNight(parsed, entry.Night));
            if (current is not null)
            {
                // An entry matched under the other night rule is restamped with the caller's night.
                current["Night"] = entry.Night;
            }
            else
            {
                current = new JObject
                {
                    ["ProfileId"] = profile,
                    ["ReservationId"] = entry.ReservationId,
                    ["Night"] = entry.Night,
                    ["CreatedRealUtc"] = entry.CreatedRealUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                };
                list.Add(current);
            }

            // The writer changes only the keys it sets. Other keys already on the row, such as
            // EndedEarly after a cooling save, survive.
            write(current);
            current["UpdatedAtUtc"] = now.ToString("o", CultureInfo.InvariantCulture);

            // Failures are reported rather than swallowed, at most once per condition.
            Exception? failed = WriteText(path, root.ToString(Formatting.Indented));
            // On a failed write the aside report, if any, still goes out, joined with the save
            // failure.
            if (failed != null)
            {
                return Join(report, Failure(folder, SaveSlot,
                    $"could not save the transit's cooling state in '{path}' ({NightFrontAtomicWrite.Describe(failed)})"));
            }

            // Saved again: each condition would say once more if it came back, rather than never again.
            foreach (string slot in new[] { ReadSlot, SaveSlot, AsideSlot })
            {
                // After a successful write every slot for this folder and night is cleared. If a
                // failure comes back, it is reported again once instead of staying silent.
                reported.TryRemove(ReportKey(folder, slot), out _);
            }

            return report;
        }
        catch (Exception ex)
        {
            return Join(report,
                Failure(folder, SaveSlot, $"could not save the transit's cooling state in '{path}' ({NightFrontAtomicWrite.Describe(ex)})"));
        }
    }

    // A corrupt ghost is moved aside — recorded, named in the text Say emits, and NF continues — and a fresh one starts.
    private static JObject? ReadForUse(string folder, out string? report)
    {
        report = null;
        string path = Path(folder);

        // Readability travels out beside the root rather than coming back as null for both outcomes — the two take opposite courses.
        JObject? root = ReadRoot(path, out Readability readability, out string? why);
        if (readability == Readability.Unavailable)
        {
            report = Failure(folder, ReadSlot, $"could not read '{path}' ({why})");
            return null;
        }

        if (readability == Readability.Ok)
        {
            return root;
        }

        // Locked before the re-read AND the move: a save that holds the lock rewrites the verdict, and we must not then
        // move a now-good ghost aside or overwrite it.
        using FileStream? cross = AcquireFileLock(folder, out Exception? lockFailure);
        // Without the lock the corrupt file is neither re-read nor moved. The read reports and
        // returns no entries, and a later call tries again.
        if (cross == null)
        {
            report = Failure(folder, ReadSlot, $"'{path}' could not be read ({why})");
            return null;
        }

        // Re-read under the lock: another program's save can have replaced the file since the read above, and that save holds
        // this same lock while it does.
        root = ReadRoot(path, out readability, out why);
        if (readability == Readability.Ok)
        {
            return root;
        }

        if (readability == Readability.Unavailable)
        {
            report = Failure(folder, ReadSlot, $"could not read '{path}' ({why})");
            return null;
        }

        // The re-read under the lock still found it corrupt, so it is moved aside. The caller gets
        // no entries either way, so readers see an empty store rather than a partial one.
        string? aside = MoveAside(path, out Exception? asideFailure);
        report = aside != null
            ? MovedAside(folder, path, aside, why!)
            : Failure(folder, ReadSlot, $"'{path}' could not be read ({why}) or moved aside ({NightFrontAtomicWrite.Describe(asideFailure)})");
        return null;
    }

    // Ok — root is null only when the file is absent. Corrupt — the caller's call; in particular a file holding the
    // literal null is not a JSON object, and is corrupt exactly as a bad one is. Unavailable — every reader refuses on
    // it: a transient lock or permission failure must never move a good ghost aside.
    private static JObject? ReadRoot(string path, out Readability readability, out string? why)
    {
        why = null;
        // The loop ends only by returning. Each retry reads the file again from the start,
        // including the existence check.
        for (int attempt = 0; ; attempt++)
        {
            string json;
            try
            {
                // A missing file is Ok with a null root. Readers see no entries, and a save starts
                // a fresh file.
                if (!File.Exists(path))
                {
                    readability = Readability.Ok;
                    return null;
                }

                json = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                readability = Readability.Ok;
                return null;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < ReadRetryDelays.Length)
            {
                Thread.Sleep(ReadRetryDelays[attempt]);
                continue;
            }
            catch (Exception ex)
            {
                readability = Readability.Unavailable;
                why = NightFrontAtomicWrite.Describe(ex);
                return null;
            }

            try
            {
                // Dates stay as plain strings here, so Time parses them with the one round-trip
                // rule. Json.NET does not turn them into DateTime values first.
                using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                JObject parsed = JObject.Load(reader);
                readability = Readability.Ok;
                return parsed;
            }
            catch (Exception ex)
            {
                readability = Readability.Corrupt;
                // Anything that does not load as a JSON object, including an empty file or a
                // literal null, counts as Corrupt here.
                why = "not a JSON object: " + ex.Message;
                return null;
            }
        }
    }

    internal static string LockPath(string folder) => Path(folder) + ".lock";

    private static FileStream? AcquireFileLock(string folder, out Exception? failure)
    {
        failure = null;
        string lockPath = LockPath(folder);
        var watch = Stopwatch.StartNew();
        int sleep = 10;
        while (true)
        {
            try
            {
                // FileShare.None on the .lock file is what excludes other processes. Gate only
                // excludes threads in this process.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failure = ex;
                // The lock is tried for up to LockBudget (1 s). Sleeps double from 10 ms and are
                // capped at 100 ms (10, 20, 40, 80, 100, 100…). The last exception is kept for the
                // report.
                if (watch.Elapsed >= LockBudget)
                {
                    return null;
                }

                Thread.Sleep(sleep);
                sleep = Math.Min(sleep * 2, 100);
            }
        }
    }

    // Named with the UTC time the ghost was put aside.
    private static string? MoveAside(string path, out Exception? failure)
    {
        failure = null;
        // The name gets a second-resolution UTC stamp. If two corrupt files are put aside in the
        // same second, the second one takes 8 extra hex characters from a new Guid.
        string aside = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        if (File.Exists(aside))
        {
            aside += "-" + Guid.NewGuid().ToString("N")[..8];
        }

        try
        {
            File.Move(path, aside);
            return aside;
        }
        catch (Exception ex)
        {
            failure = ex;
            return null;
        }
    }

    // Only the first report per condition per folder and observing night is returned.
    private static string ReportKey(string folder, string slot) =>
        folder + "|" + NightFrontMetadataPaths.ObservingNight(DateTime.UtcNow).Token + "|" + slot;

    /// <summary>
    /// TryAdd succeeds once per folder, observing night and slot, so repeats return null and Say
    /// stays quiet. The key uses the current observing night, so a new night reports afresh.
    /// </summary>
    private static string? Failure(string folder, string slot, string what) =>
        reported.TryAdd(ReportKey(folder, slot), 0) ? "NightFront: " + what + ". A NINA restart during a transit tonight may leave the camera at the dark set's temperature." : null;

    /// <summary>
    /// When both reports are present, the second loses its "NightFront: " prefix, giving one
    /// message such as "NightFront: A. B." Otherwise whichever one is non-null is returned.
    /// </summary>
    private static string? Join(string? first, string? second) => first is null || second is null ? first ?? second : first + " " + (second.StartsWith("NightFront: ", StringComparison.Ordinal) ? second["NightFront: ".Length..] : second);

    private static string? MovedAside(string folder, string path, string aside, string why) =>
        reported.TryAdd(ReportKey(folder, AsideSlot), 0) ? $"NightFront: '{path}' could not be read ({why}); it was moved aside to '{System.IO.Path.GetFileName(aside)}' and a new one started. " + "A transit under way before a NINA restart may not have its setpoint put back." : null;

    private static readonly ConcurrentDictionary<string, byte> reported = new(StringComparer.OrdinalIgnoreCase);

    private static void Say(string? message)
    {
        if (message == null)
        {
            return;
        }

        // Logged and shown as a notice; never fails the caller.
        try
        {
            Logger.Warning(message);
            NightFrontNotify.Warning(message, "transit");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Strictly newer than nowUtc minus 3 days. An entry created exactly 3 days ago is already
    /// expired.
    /// </summary>
    private static bool Live(Entry e, DateTime nowUtc) => e.CreatedRealUtc > nowUtc - Lifetime;

    private static string Path(string folder) => NightFrontMetadataPaths.GetTransitCoolingPath(folder);

    private static IEnumerable<JObject> Entries(JObject? root) =>
        root?["Entries"] is JArray list ? list.OfType<JObject>() : Enumerable.Empty<JObject>();

    // Null for a row without its reservation, night or creation time.
    private static Entry? Read(JObject o)
    {
        string? reservation = Str(o["ReservationId"]), night = Str(o["Night"]);
        DateTime? stamped = Time(o["CreatedRealUtc"]);
        // Rows missing any of these are skipped by every query and are never matched by a save.
        if (string.IsNullOrEmpty(reservation) || string.IsNullOrEmpty(night) || stamped is not { } created)
        {
            return null;
        }

        string? profile = Str(o["ProfileId"]);
        var entry = new Entry
        {
            ProfileId = string.IsNullOrWhiteSpace(profile) ? null : profile,
            ReservationId = reservation,
            Night = night,
            CreatedRealUtc = created,
            Name = Str(o["Name"]),
            WindowEndUtc = Time(o["WindowEndUtc"]),
            DarkSetTemperatureC = Num(o["DarkSetTemperatureC"]),
            EndedEarly = Str(o["EndedEarly"]),
        };

        if (o["Cooling"] is JObject cooling)
        {
            entry.HasCooling = true;
            entry.Locked = Bool(cooling["Locked"]);
            entry.AlreadyThere = Bool(cooling["AlreadyThere"]);
            entry.RestoreTo = Num(cooling["RestoreTo"]);
            entry.NoRestoreReason = Str(cooling["NoRestoreReason"]);
            entry.RestorePending = Bool(cooling["RestorePending"]);
            // Defaulted, not refused: a ghost written before this key existed reads as Generation 0.
            entry.Generation = cooling["Generation"]?.Type == JTokenType.Integer ? cooling["Generation"]!.Value<int>() : 0;
        }

        return entry;
    }

    private static string? Str(JToken? t) => t != null && t.Type == JTokenType.String ? t.Value<string>() : null;

    private static bool Bool(JToken? t) => t != null && t.Type == JTokenType.Boolean && t.Value<bool>();

    /// <summary>
    /// Integers and floats both read as double. Anything else, or a non-finite value, is null.
    /// </summary>
    private static double? Num(JToken? t) =>
        t != null && (t.Type is JTokenType.Float or JTokenType.Integer) && double.IsFinite(t.Value<double>()) ? t.Value<double>() : null;

    // ONE wire format both ways: written as UTC `o` above, read as UTC, and never shifted by the reading
    // machine's zone.
    private static DateTime? Time(JToken? t) => Str(t) is { } s &&
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d) ?
        NightFrontUtc.AsUtc(d) : null;

    public sealed class Entry
    {
        public string? ProfileId;
        public string? ReservationId, Night;
        public DateTime CreatedRealUtc;
        public string? Name;
        public DateTime? WindowEndUtc;
        public double? DarkSetTemperatureC;
        public bool HasCooling, Locked, AlreadyThere;
        public double? RestoreTo;
        public string? NoRestoreReason;
        public bool RestorePending;
        public int Generation;
        public string? EndedEarly;
    }
}
