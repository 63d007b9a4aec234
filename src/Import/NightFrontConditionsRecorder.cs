using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyWeatherData;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Interfaces.ViewModel;
using NINA.Plugin.Interfaces;
using RenvaLix.NINA.Nightfront.Sequencer;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Samples the Observing Conditions roll-up over the whole night and files what it saw beside
    /// that night's plan, so a trip report can draw Cloud Cover, Humidity, Temperature and Wind
    /// across the observing night.
    ///
    /// The safety status is polled every 15 s and a line is written only when it changes (or when
    /// it is first read); the weather is read every 5 minutes, and at once after a safety change.
    /// Fields the profile's devices do not report are simply absent from a line.
    ///
    /// All bookkeeping — the baseline, the once-a-day prune and the write — happens under 'gate',
    /// so two ticks cannot interleave or append out of order.
    /// </summary>
    public sealed class NightFrontConditionsRecorder : IDisposable
    {
        /// <summary>'5 min': frequent enough that a cloud bank rolling through is on the plan, coarse
        /// enough that a week of nights stays small.</summary>
        public static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(5);

        /// <summary>'15 s': how often the safety status is asked. A status line is written only when
        /// the answer changes, so frequent polling costs nothing on a quiet night.</summary>
        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

        /// <summary>The suffix a plan's conditions companion carries.</summary>
        public const string FileSuffix = ".conditions.jsonl";

        /// <summary>Working files older than this are pruned — enough to cover a night and still draw
        /// a full set when it is packed later in the week.</summary>
        public static readonly TimeSpan WorkingFileRetention = TimeSpan.FromDays(8);

        // 'conditions (noon <date>)', plus the profile's id when there is one, then '.jsonl':
        // one file per night per profile.
        private const string WorkingFilePrefix = "conditions (noon ";
        private const string WorkingFileExtension = ".jsonl";
        // The date in the name is the noon day the file belongs to — see 'NoonDay'.
        private static readonly Regex WorkingFileName = new Regex(
            @"^conditions \(noon (\d{4}-\d{2}-\d{2})\)( [^\\/]+)?\.jsonl$", RegexOptions.CultureInvariant);

        // One recorder per process; Current is the read the conditions filer uses.
        private static volatile NightFrontConditionsRecorder registered;
        public static NightFrontConditionsRecorder Current => registered;

        internal static void Register(NightFrontConditionsRecorder recorder) => registered = recorder;

        internal static void Unregister(NightFrontConditionsRecorder recorder)
        {
            // An older recorder that unregisters late cannot clear a newer one that has already
            // registered.
            if (ReferenceEquals(registered, recorder)) registered = null;
        }

        private readonly IWeatherDataMediator weatherDataMediator;
        private readonly ISafetyMonitorMediator safetyMonitorMediator;
        private readonly Func<string> workingFolderProvider;
        private readonly Func<string> profileIdProvider;
        private readonly Func<DateTimeOffset> clock;
        private readonly Action<string> warn;
        private readonly object gate = new object();
        private Timer timer;
        private DateTimeOffset? lastSampleAt;
        // null until the first readable safety answer, so the day's opening status is always written.
        private bool? lastSafe;
        // The profile the baseline above was taken under. The selected profile can change without the
        // plugin unloading, and an inherited baseline would suppress the new monitor's opening status.
        private string lastProfileId;
        private bool profileSeen;
        // The once-a-day prune's record.
        private DateTime? lastPrunedDay;
        // One diagnostic per failure kind until the next success.
        private bool tickFailureLogged;
        private bool writeFailureLogged;

        public NightFrontConditionsRecorder(
            IWeatherDataMediator weatherDataMediator,
            ISafetyMonitorMediator safetyMonitorMediator,
            Func<string> workingFolderProvider,
            Func<string> profileIdProvider,
            Func<DateTimeOffset> clock = null,
            Action<string> warn = null)
        {
            this.weatherDataMediator = weatherDataMediator;
            this.safetyMonitorMediator = safetyMonitorMediator;
            this.workingFolderProvider = workingFolderProvider;
            this.profileIdProvider = profileIdProvider;
            // The clock is injectable, so ticks, the noon day and pruning can be driven from a
            // fixed time.
            this.clock = clock ?? (() => DateTimeOffset.Now);
            this.warn = warn ?? (message => Logger.Warning(message));
        }

        /// <summary>The default folder for the working files, under the local application data.</summary>
        public static string DefaultWorkingFolder()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "NINA", "NightFront", "conditions");
        }

        /// <summary>Prunes old working files and starts the polling timer.</summary>
        public void Start()
        {
            // The first prune runs before the timer exists, under the same lock a tick would take.
            lock (gate) PruneOncePerDay(clock());
            // A due time of zero makes the first tick run at once, so the opening status and first
            // sample are written on start.
            timer = new Timer(_ => SafeTick(), null, TimeSpan.Zero, PollInterval);
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose, or one racing with another, dispose the timer
            // only once.
            Interlocked.Exchange(ref timer, null)?.Dispose();
        }

        /// <summary>A tick that throws must not vanish inside the timer. One diagnostic until the next
        /// tick succeeds.</summary>
        internal void SafeTick()
        {
            try
            {
                Tick();
                // The flag is reset only on success, so one diagnostic is logged per run of
                // failures.
                tickFailureLogged = false;
            }
            catch (Exception e)
            {
                if (!tickFailureLogged)
                {
                    tickFailureLogged = true;
                    warn("NightFront: the Observing Conditions readings could not be recorded: " + e.Message);
                }
            }
        }

        internal void Tick()
        {
            // One lock for the whole tick: the reads, the baseline, the prune and the write.
            lock (gate)
            {
                var now = clock();
                PruneOncePerDay(now);
                var profileId = ProfileId();

                // A profile change between ticks starts over: an inherited safety value could suppress
                // the opening status of the new profile's monitor. The first tick is not a change.
                if (profileSeen && !string.Equals(profileId, lastProfileId, StringComparison.Ordinal))
                {
                    lastSafe = null;
                    lastSampleAt = null;
                }
                profileSeen = true;
                lastProfileId = profileId;

                var lines = new List<string>();
                // A weather read after five minutes by age.
                var readWeather = !lastSampleAt.HasValue || (now - lastSampleAt.Value) >= SampleInterval;

                // The safety status, asked every poll. It becomes a line only when it was never
                // recorded (the opening status) or when it changed.
                var info = safetyMonitorMediator?.GetInfo();
                // Only a connected monitor counts. Otherwise IsSafe may not reflect a real
                // reading.
                var safety = info is { Connected: true } ? (bool?)info.IsSafe : null;
                // A disconnected or absent monitor gives null, which writes nothing but still
                // clears the baseline below. After a reconnect the first answer is then written
                // again and marked as an opening status.
                if (safety.HasValue && safety != lastSafe)
                {
                    lines.Add(SafetyLine(now, safety.Value, initial: !lastSafe.HasValue));
                    // A safety change forces a weather read in the same tick, so the chart shows
                    // conditions at the moment the status flipped rather than up to five minutes
                    // later.
                    readWeather = true;
                }
                // This is assigned even when no line was written, so a null from a lost monitor
                // replaces the last known value.
                lastSafe = safety;

                if (readWeather)
                {
                    // Marked sampled even if the read yields no line.
                    lastSampleAt = now;
                    var sample = SampleLine(now, weatherDataMediator?.GetInfo(), safety);
                    if (sample != null) lines.Add(sample);
                }

                if (lines.Count > 0) Append(now, profileId, lines);
            }
        }

        /// <summary>The selected profile's id, trimmed, or null when there is none or it cannot be
        /// read.</summary>
        private string ProfileId()
        {
            try
            {
                var id = profileIdProvider?.Invoke();
                // A blank id becomes null, so it names no file suffix and counts as "no profile"
                // when profile changes are compared.
                return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
            }
            catch { return null; }
        }

        // --- lines

        /// <summary>An ISO-8601 stamp with a colon-carrying offset. Never the round-trip 'O'.</summary>
        internal static string FormatTime(DateTimeOffset time) =>
            time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        internal static string SafetyLine(DateTimeOffset time, bool isSafe, bool initial)
        {
            var line = new JObject
            {
                ["type"] = "safety",
                ["time"] = FormatTime(time),
                ["isSafe"] = isSafe,
            };
            // 'initial' marks the night's opening status rather than a change; an absent key reads
            // as false.
            if (initial) line["initial"] = true;
            return line.ToString(Formatting.None);
        }

        /// <summary>
        /// One weather line, in the same vocabulary 'NightFrontConditionsCapture.Conditions' uses,
        /// plus sky brightness. 'null' when the roll-up is absent or nothing in it is reported — the
        /// night file never carries empty lines.
        /// </summary>
        internal static string SampleLine(
            DateTimeOffset time, WeatherDataInfo info, bool? isSafe)
        {
            var capture = NightFrontConditionsCapture.CaptureWeatherOnly(info, time.UtcDateTime);
            var skyBrightness = info is { Connected: true }
                ? NightFrontConditionsCapture.ToDouble(info.SkyBrightness)
                : null;

            var line = new JObject
            {
                ["type"] = "sample",
                ["time"] = FormatTime(time),
            };

            AddIfPresent(line, "cloudCoverPct", capture.CloudCoverPct);
            AddIfPresent(line, "humidityPct", capture.HumidityPct);
            AddIfPresent(line, "dewPointC", Round(capture.DewPointC));
            AddIfPresent(line, "temperatureC", Round(capture.TemperatureC));
            AddIfPresent(line, "windSpeedKmh", capture.WindSpeedKmh);
            AddIfPresent(line, "windGustKmh", capture.WindGustKmh);
            AddIfPresent(line, "windDirectionDeg", capture.WindDirectionDeg);
            AddIfPresent(line, "rainRateMmHr", Round(capture.RainRateMmHr));
            AddIfPresent(line, "pressureHpa", Round(capture.PressureHpa));
            AddIfPresent(line, "skyQualityMpsas", Round(capture.SkyQualityMpsas));
            AddIfPresent(line, "skyBrightnessLux", Round(skyBrightness));
            AddIfPresent(line, "skyTemperatureC", Round(capture.SkyTemperatureC));
            AddIfPresent(line, "seeingFwhmArcsec", Round(capture.SeeingFwhmArcsec));

            // Nothing to say — no roll-up, or nothing reported in it.
            if (line.Count == 2) return null;

            // isSafe is added only after the emptiness check, so a connected monitor alone never
            // turns a weatherless tick into a sample line.
            AddIfPresent(line, "isSafe", isSafe);
            return line.ToString(Formatting.None);
        }

        // Rounded to two decimals on save, for readable values.
        private static double? Round(double? value) => value.HasValue ? Math.Round(value.Value, 2) : (double?)null;

        private static void AddIfPresent<T>(JObject line, string key, T? value) where T : struct
        {
            // JToken.FromObject writes the bare number or boolean of the value.
            if (value.HasValue) line[key] = JToken.FromObject(value.Value);
        }

        // --- the night's file

        /// <summary>
        /// Which night a line belongs on: the night is keyed by its noon and named by the calendar
        /// day that noon falls on.
        /// </summary>
        internal static string WorkingFilePath(string folder, DateTimeOffset time, string profileId) =>
            WorkingFilePathForDay(folder, NoonDay(time), profileId);

        private static string WorkingFilePathForDay(string folder, DateTime day, string profileId)
        {
            // This name must keep matching WorkingFileName. Otherwise the prune skips the file and
            // it is never deleted.
            var name = WorkingFilePrefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";
            // The profile's id, when there is one.
            if (!string.IsNullOrWhiteSpace(profileId)) name += " " + SafeFileNamePart(profileId);
            return Path.Combine(folder, name + WorkingFileExtension);
        }

        // Replaces each character that is invalid in a file name with '_'.
        private static string SafeFileNamePart(string id)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Only the file-name-invalid characters of the platform are replaced. For example,
            // 'a/b' becomes 'a_b'. Two ids that differ only in such characters share a file.
            return new string(id.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>The noon day a reading belongs to: the reading's own clock time, shifted back
        /// twelve hours, so a night from noon to noon falls on one day.</summary>
        private static DateTime NoonDay(DateTimeOffset time) => time.DateTime.AddHours(-12).Date;

        private void Append(DateTimeOffset now, string profileId, List<string> lines)
        {
            var folder = workingFolderProvider?.Invoke();
            // With no folder the lines are dropped, and the baselines set in Tick stay advanced.
            // Those readings are not written on a later tick.
            if (string.IsNullOrWhiteSpace(folder)) return;
            try
            {
                Directory.CreateDirectory(folder);
                var sb = new StringBuilder();
                // The separator is '\n' on every platform. NightLines splits on '\n' and trims a
                // trailing '\r', so files written with either ending read back the same.
                foreach (var line in lines) sb.Append(line).Append('\n');
                // UTF8Encoding(false) writes no byte-order mark. A mark written at the start of a
                // later append would sit before a JSON line and stop it from parsing.
                File.AppendAllText(WorkingFilePath(folder, now, profileId), sb.ToString(), new UTF8Encoding(false));
                // This is reset only after a successful write, so a folder that stays unwritable
                // warns once.
                writeFailureLogged = false;
            }
            catch (Exception e)
            {
                if (!writeFailureLogged)
                {
                    writeFailureLogged = true;
                    warn("NightFront: the Observing Conditions readings could not be written to '" + folder + "': " + e.Message);
                }
            }
        }

        /// <summary>Runs under 'gate'. At most one folder listing per noon day.</summary>
        private void PruneOncePerDay(DateTimeOffset now)
        {
            // NoonDay shifts the local clock time back 12 hours. A reading at 02:00 belongs to the
            // previous day's file, and one at 13:00 to the same day's file.
            var day = NoonDay(now);
            // The day is recorded before the prune runs, so a failing prune warns at most once per
            // noon day instead of once per tick.
            if (lastPrunedDay == day) return;
            lastPrunedDay = day;
            try
            {
                var problem = Prune(workingFolderProvider?.Invoke(), now);
                if (problem != null)
                    warn("NightFront: could not prune old Observing Conditions working files: " + problem);
            }
            catch (Exception e)
            {
                warn("NightFront: could not prune old Observing Conditions working files: " + e.Message);
            }
        }

        /// <summary>
        /// A file's age is read from the date in its name, not its write time. A name that does not
        /// read as ours is left alone. Best-effort throughout; returns a description of any failure.
        /// </summary>
        private static string Prune(string folder, DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            // Files whose day is before the cutoff are deleted. With a noon day D the cutoff is D
            // minus 8 days: a file dated D minus 8 is kept and one dated D minus 9 is removed.
            var cutoff = NoonDay(now) - WorkingFileRetention;
            string firstProblem = null;
            var failures = 0;
            // The wildcard pattern is looser than the name format. The regex below decides, so
            // only files whose name parses fully as a working file and carries a valid date are
            // ever deleted.
            foreach (var path in Directory.EnumerateFiles(folder, "conditions (noon *.jsonl", SearchOption.TopDirectoryOnly))
            {
                var match = WorkingFileName.Match(Path.GetFileName(path));
                if (!match.Success
                    || !DateTime.TryParseExact(
                        match.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var day)
                    || day >= cutoff) continue;
                try { File.Delete(path); }
                catch (Exception e)
                {
                    failures++;
                    firstProblem ??= "'" + Path.GetFileName(path) + "': " + e.Message;
                }
            }
            // The result is null when nothing failed, the lone message for one failure, or a count
            // plus the first message for several.
            return failures == 0 ? null
                : failures == 1 ? firstProblem
                : $"{failures} files, the first {firstProblem}";
        }

        // --- packing: the filer reads what was saved beside the plan

        /// <summary>'C:\night.jsonl' gets 'C:\night.conditions.jsonl'.</summary>
        public static string ConditionsPathFor(string excerptPath) =>
            Path.Combine(Path.GetDirectoryName(excerptPath) ?? "", Path.GetFileNameWithoutExtension(excerptPath) + FileSuffix);

        public sealed class SaveResult
        {
            /// <summary>The companion, or null when the night yielded no sample or the write
            /// failed.</summary>
            public string Path { get; init; }
            public int Lines { get; init; }
            public Exception Error { get; init; }
        }

        /// <summary>
        /// Files the night's lines beside its plan. A night with no weather sample writes nothing
        /// and reports no path.
        /// </summary>
        public SaveResult SaveBeside(string excerptPath, DateTimeOffset nightStart, DateTimeOffset now)
        {
            try
            {
                // Only the night's own lines, read under 'gate'.
                List<string> lines;
                // ProfileId is read under the same lock the ticks use, so the file is never read
                // halfway through a tick's bookkeeping.
                lock (gate) lines = NightLines(workingFolderProvider?.Invoke(), ProfileId(), nightStart, now);
                // A night with only safety lines is reported as an empty result with no path and
                // no error.
                if (!lines.Any(IsSample))
                {
                    // Statuses alone are no night of their own.
                    return new SaveResult();
                }

                var path = ConditionsPathFor(excerptPath);
                var sb = new StringBuilder();
                foreach (var line in lines) sb.Append(line).Append('\n');
                // The result is a returned error rather than a throw. A failed write reports the
                // error and no path.
                var error = NightFrontAtomicWrite.TryWriteText(path, sb.ToString());
                return error == null ? new SaveResult { Path = path, Lines = lines.Count } : new SaveResult { Error = error };
            }
            catch (Exception e)
            {
                return new SaveResult { Error = e };
            }
        }

        /// <summary>
        /// The night's lines: every noon file from the day before 'from' to the day after 'to',
        /// filtered to [from, to] and ordered by time, then by read order. A profile with no file of
        /// its own for a day falls back to the file without an id. A line whose time cannot be read
        /// is skipped. The file is opened with shared read/write so a live append does not block it.
        /// </summary>
        internal static List<string> NightLines(string folder, string profileId, DateTimeOffset from, DateTimeOffset to)
        {
            var rows = new List<(DateTimeOffset Time, int Order, string Line)>();
            // A missing or blank folder gives an empty list, which SaveBeside treats as no night.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new List<string>();
            // Read order, to keep lines with the same time in the order they were written.
            var lineOrder = 0;
            // from and to are compared as instants. The noon days only pick which files to open.
            var fromDay = NoonDay(from);
            // This scans from the noon day before 'from' to the noon day after 'to'. A night given
            // in another offset, or lines stamped near noon, can sit in the neighbouring day's
            // file, and the time filter below discards the surplus.
            for (var day = fromDay.AddDays(-1); day <= NoonDay(to).AddDays(1); day = day.AddDays(1))
            {
                var path = WorkingFilePathForDay(folder, day, profileId);
                // When the profile has no file for this day, the file written without an id is
                // read instead. That file is never merged with the profile's own file on the same
                // day.
                if (!File.Exists(path) && profileId != null) path = WorkingFilePathForDay(folder, day, null);
                if (!File.Exists(path)) continue;
                string[] read;
                // FileShare.ReadWrite lets the timer append while this read is open.
                // FileShare.Delete lets the prune remove the file without failing on this handle.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    read = reader.ReadToEnd().Split('\n');
                foreach (var raw in read)
                {
                    // Lines are trimmed of '\r' and empty lines are skipped, so a trailing newline
                    // or a CRLF file yields no bogus rows.
                    var line = raw.TrimEnd('\r');
                    if (line.Length == 0) continue;
                    if (TryTime(line, out var time) && time >= from && time <= to)
                        rows.Add((time, lineOrder++, line));
                }
            }
            // The sort is by time, then by read order. Lines with equal stamps keep their written
            // order, for example a safety line and the sample it forced in the same tick.
            return rows.OrderBy(r => r.Time).ThenBy(r => r.Order).Select(r => r.Line).ToList();
        }

        // 'DateParseHandling.None': the default parse would turn the time string into a local
        // DateTime and lose its offset. The time is read through the exact-format parse instead.
        private static bool TryTime(string line, out DateTimeOffset time)
        {
            time = default;
            try
            {
                // DateParseHandling.None keeps 'time' as the raw string so the offset survives the
                // exact-format parse below.
                using var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None };
                var obj = JObject.Load(reader);
                // A 'time' that is missing, is not a string, or has any other format makes the
                // line unreadable, and the caller skips it.
                return obj["time"] is JValue { Type: JTokenType.String } token
                    ? DateTimeOffset.TryParseExact((string)token, "yyyy-MM-dd'T'HH:mm:sszzz",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                    : false;
            }
            catch (JsonException) { return false; }
        }

        private static bool IsSample(string line)
        {
            try { return JObject.Parse(line)["type"] is JValue { Type: JTokenType.String } token && (string)token == "sample"; }
            catch (JsonException) { return false; }
        }
    }
}
