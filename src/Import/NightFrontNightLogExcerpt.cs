using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// NightFront step "Save Night's Log". It saves the NINA logs written since
/// the night's start to a subfolder of the NightFront data folder. Each log
/// is cut at its first timestamped entry at or after that start, so the
/// archive holds what happened that night and not NINA's whole history.
/// NINA's own logs are only read and are never altered.
///
/// The night's start is the noon that opens the current night. Before noon,
/// or before today's dusk, it is yesterday's noon. After dusk it is today's
/// noon. Dusk is the sunset at the site, or 18:00 when no site is known
/// (see NightStart).
/// </summary>
public static class NightFrontNightLogExcerpt
{
    /// <summary>
    /// The folder inside NightFront's data folder that the excerpts are saved to.
    /// </summary>
    public const string ExcerptFolderName = "nina-logs";

    /// <summary>
    /// NINA log lines are self-delimiting. Every structured line starts with
    /// an ISO timestamp and a pipe. A .NET stack trace's continuation lines
    /// ("   at System…") and a banner do not. Banner lines are kept only
    /// before the first timestamped entry.
    /// </summary>
    private static readonly Regex EntryStart = new(
        @"^(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?)\|",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The fraction takes at most seven digits. A stamp with more digits still matches EntryStart
    /// but fails to parse here, so its line is handled like a continuation line.
    /// </summary>
    private static readonly string[] TimestampFormats =
        { "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss" };

    /// <summary>
    /// The newest bytes of a NINA log that are searched for a flush marker.
    /// Reading only the tail keeps the search fast on a large log.
    /// </summary>
    private const int TailBytes = 512 * 1024;

    /// <summary>
    /// Banner lines are file metadata, not operational evidence. This limit
    /// bounds a pathological file.
    /// </summary>
    private const int MaxBannerLines = 10_000;

    /// <summary>
    /// How often, in lines, cancellation is checked. Cancellation may have
    /// to wait for the current synchronous ReadLine to finish.
    /// </summary>
    private const int CancellationCheckEvery = 4096;

    /// <summary>Sunset: the sun's upper limb on the horizon, with refraction (-0.833 degrees).</summary>
    public const double SunsetAltitudeDeg = -0.833;

    /// <summary>
    /// How long the step waits for its own flush marker to appear in NINA's
    /// log before saving anyway. The wait is cancellable.
    /// </summary>
    public static readonly TimeSpan DefaultFlushWait = TimeSpan.FromSeconds(10);

    /// <summary>Poll cadence while waiting for the marker.</summary>
    internal static readonly TimeSpan FlushPollInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// 18:00 local: the fallback dusk when no site is known or sunset cannot
    /// be found.
    /// </summary>
    public static readonly TimeSpan FallbackDusk = TimeSpan.FromHours(18);

    /// <summary>
    /// Builds the <c>nina-logs</c> folder path under the NightFront data
    /// folder. The method is pure: the folder is created the first time a
    /// log is actually written.
    /// </summary>
    public static string ExcerptFolder(string dataFolder)
    {
        return Path.Combine(dataFolder, ExcerptFolderName);
    }

    /// <summary>
    /// NINA's log folder: the <c>Logs</c> folder under
    /// <c>CoreUtil.APPLICATIONTEMPPATH</c>. If that property cannot be read,
    /// the folder falls back to <c>%LOCALAPPDATA%\NINA\Logs</c>.
    /// </summary>
    public static string DefaultNinaLogFolder()
    {
        try
        {
            return Path.Combine(global::NINA.Core.Utility.CoreUtil.APPLICATIONTEMPPATH, "Logs");
        }
        catch
        {
            // The stock root under the local user's application data.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NINA", "Logs");
        }
    }

    /// <summary>
    /// The night's start: the noon that opens the night containing
    /// <paramref name="now"/>. Before today's noon, or before today's dusk,
    /// it is yesterday's noon. From today's dusk onward it is today's noon.
    /// <paramref name="zone"/> defaults to the local time zone.
    /// </summary>
    public static DateTime NightStart(
        DateTime now, NightFrontSite? site = null, TimeZoneInfo? zone = null)
    {
        var noon = now.Date.AddHours(12);
        // Example: at 03:00 on 26 July the night started at noon on 25 July.
        if (now < noon)
        {
            // Early morning of the run: the session began the evening before.
            return noon.AddDays(-1);
        }

        // Example: with dusk at 21:10, at 15:00 on 25 July the night is still the one that began
        // at noon on 24 July. From 21:10 on it is the night of 25 July.
        return now < DuskToday(noon, site, zone ?? TimeZoneInfo.Local)
            ? noon.AddDays(-1)
            : noon;
    }

    /// <summary>
    /// The dusk of the day whose noon is <paramref name="noonToday"/>. This
    /// is the local sunset at <paramref name="site"/>. A site that is missing
    /// or unusable gives the fixed 18:00 mark.
    /// </summary>
    /// <remarks>
    /// A sun that is already at or below the sunset altitude at noon counts
    /// as dusk at noon. This is the polar night case. When the search finds
    /// no sunset crossing, or when the computation fails, the result falls
    /// back to 18:00.
    /// </remarks>
    internal static DateTime DuskToday(DateTime noonToday, NightFrontSite? site, TimeZoneInfo zone)
    {
        var eighteen = noonToday.Date + FallbackDusk;
        if (site == null || !site.Value.IsUsable) return eighteen;
        try
        {
            var lat = site.Value.LatitudeDeg;
            var lon = site.Value.LongitudeDeg;
            // Unspecified lets zone decide the offset. A Local or Utc kind that disagrees with
            // zone would make ConvertTimeToUtc throw, and dusk would fall back to 18:00.
            var noonUtc = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(noonToday, DateTimeKind.Unspecified), zone);
            // The sun is already at or below the sunset altitude at noon, so the afternoon counts
            // as night and the night starts at today's noon.
            if (NightFrontTwilight.SunAltitudeDeg(noonUtc, lat, lon) <= SunsetAltitudeDeg)
                return noonToday;
            var sunset = NightFrontTwilight.DescendingCrossingUtc(
                noonUtc, TimeSpan.FromHours(18), SunsetAltitudeDeg, lat, lon);
            if (sunset == null) return eighteen;
            // The sunset is converted back to zone's wall-clock time and given noonToday's kind,
            // so it is compared with now on the same terms.
            return DateTime.SpecifyKind(
                TimeZoneInfo.ConvertTimeFromUtc(sunset.Value, zone), noonToday.Kind);
        }
        catch
        {
            return eighteen;
        }
    }

    /// <summary>
    /// The excerpt output name for <paramref name="sourcePath"/>. It is the
    /// source's file name without its extension, plus the night tag and
    /// <c>.log</c> (<c>… (night 2025-07-25).log</c>).
    /// </summary>
    public static string ExcerptFileName(string sourcePath, DateTime nightStart)
    {
        return Path.GetFileNameWithoutExtension(sourcePath) + " (night " +
               nightStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ").log";
    }

    /// <summary>
    /// The timestamp of a structured (ISO-stamped, pipe-delimited) entry
    /// line. The parser uses <see cref="DateTimeStyles.None"/>: NINA writes
    /// local timestamps, and they are compared as they stand. The result is
    /// null for banner lines, continuation lines and timestamps that cannot
    /// be parsed.
    /// </summary>
    internal static DateTime? EntryTimestamp(string line)
    {
        var m = EntryStart.Match(line);
        if (!m.Success) return null;
        // With DateTimeStyles.None the kind stays Unspecified. DateTime comparison ignores kind,
        // so the stamp is compared with the cutoff as wall-clock time.
        return DateTime.TryParseExact(m.Groups[1].Value, TimestampFormats,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp)
            ? stamp
            : null;
    }

    /// <summary>
    /// Copies the banner and every timestamped entry at or after
    /// <paramref name="cutoff"/>. Continuation lines belong to the entry
    /// above them, so a wrapped exception stays with the entry that recorded
    /// it. Banner lines are copied only if they come before the first
    /// timestamped entry, and only once a kept entry follows. When
    /// <paramref name="marker"/> appears in a kept line, the excerpt ends
    /// before that line. The marker is a one-time ping that this step sends
    /// into NINA's log, so it is unique for each save. The output is opened
    /// only when there is something to write.
    /// </summary>
    internal static void Excerpt(
        TextReader reader, DateTime cutoff, Func<TextWriter> openOutput,
        string? marker, CancellationToken token,
        out int keptEntries, out bool sawMarker)
    {
        keptEntries = 0;
        sawMarker = false;
        var pending = new List<string>();
        TextWriter? output = null;
        var beforeEntries = true;
        var keeping = false;
        var linesSeen = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Example: a one-million-line log is checked for cancellation 244 times.
            if (++linesSeen % CancellationCheckEvery == 0) token.ThrowIfCancellationRequested();
            var stamp = EntryTimestamp(line);
            if (stamp.HasValue)
            {
                beforeEntries = false;
                // Each entry is judged by its own stamp, not by a single cut point. An
                // out-of-order entry older than the cutoff is dropped even after kept entries.
                // Continuation lines follow the last stamped entry's decision.
                keeping = stamp.Value >= cutoff;
                if (keeping) keptEntries++;
            }
            else if (beforeEntries)
            {
                // A banner line before any entry. It is held in case an entry
                // at or after the cutoff follows. The limit bounds a file that
                // never yields an entry.
                if (pending.Count >= MaxBannerLines) return;
                // A file that reaches the banner limit returns before any output is opened, so
                // nothing is written for it.
                pending.Add(line);
                continue;
            }
            if (!keeping) continue;
            // The marker is also matched in continuation lines. In that case the entry above it
            // stays counted, because only a stamped marker line was counted.
            if (marker != null && line.Contains(marker, StringComparison.Ordinal))
            {
                sawMarker = true;
                // Entries before the marker stay. The marker line and
                // whatever follows it are dropped, and the marker's own entry
                // does not count as kept.
                if (stamp.HasValue) keptEntries--;
                break;
            }
            // The output opens on the first kept line that is not the marker. A log whose only
            // kept entry is the marker therefore produces no file. The held banner goes out first,
            // and only once.
            if (output == null)
            {
                output = openOutput();
                foreach (var banner in pending)
                    output.WriteLine(banner);
                // The banner has been written. Output is now set, so this branch never runs again.
                pending = null!;
            }
            output.WriteLine(line);
        }
        // A log that is only banner (or empty), or that holds nothing but
        // pre-cutoff entries: nothing is written.
        output?.Flush();
    }

    /// <summary>
    /// The prefix of the version line that <see cref="PluginVersionLine"/> returns.
    /// </summary>
    public const string PluginVersionPrefix = "NightFront Save Night's Log plugin version: ";

    /// <summary>
    /// The version line of this plugin assembly, written into NINA's log
    /// before the flush marker. The result is null when the version is
    /// unavailable.
    /// </summary>
    public static string? PluginVersionLine()
    {
        try
        {
            var version = typeof(NightFrontNightLogExcerpt).Assembly.GetName().Version;
            return version != null ? PluginVersionPrefix + version : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The flush marker's text: a fixed label plus a fresh GUID, so that each
    /// ping can be identified uniquely in NINA's log.
    /// </summary>
    private static string MarkerText()
    {
        // ":N" gives 32 hex digits with no hyphens.
        return $"NightFront Save Night's Log flush marker {Guid.NewGuid():N}";
    }

    /// <summary>
    /// The result of a save attempt. <see cref="FlushTimedOut"/> is true when
    /// this step's own marker never reached the NINA log and the cut was
    /// taken without a confirmed flush. The excerpt still holds every line
    /// that was on disk.
    /// </summary>
    public sealed class Result
    {
        public bool Succeeded { get; init; }

        public bool FlushTimedOut { get; init; }

        public DateTime? NightStart { get; init; }

        public string? CurrentProcessExcerpt { get; init; }

        public string Message { get; init; } = "";

        public IReadOnlyList<string> Written { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Reads the last <see cref="TailBytes"/> of <paramref name="path"/> and
    /// reports whether they contain <paramref name="marker"/>. A file that
    /// cannot be read reads as false.
    /// </summary>
    private static bool TailContains(string path, string marker)
    {
        try
        {
            // Sharing ReadWrite and Delete lets NINA keep writing to the log, or roll it, while it
            // is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var length = stream.Length;
            // At most the last 512 KiB is read. Example: for a 2 MiB log the read starts at byte
            // 1,572,864. The marker text is ASCII, so a multi-byte character cut at the start of
            // the tail cannot hide it.
            var read = (int)Math.Min(length, TailBytes);
            stream.Seek(length - read, SeekOrigin.Begin);
            var buffer = new byte[read];
            var total = 0;
            // Read may return fewer bytes than requested. A zero read ends the loop early if the
            // file shrank, and only the bytes actually read are decoded.
            while (total < read)
            {
                var n = stream.Read(buffer, total, read - total);
                if (n <= 0) break;
                total += n;
            }
            return Encoding.UTF8.GetString(buffer, 0, total).Contains(marker, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Saves the excerpts of every NINA log that was written since the
    /// night's start. When <paramref name="writeMarker"/> is given, the step
    /// first writes the version and site lines and a flush marker through
    /// it. It then waits up to <paramref name="flushWait"/> for the marker to
    /// appear, so the cut includes everything logged before the step. Stopping
    /// the sequence cancels both the wait and the excerpting.
    /// </summary>
    public static Result Save(string dataFolder, string ninaLogFolder, DateTime now,
        CancellationToken token = default, NightFrontSite? site = null,
        TimeZoneInfo? zone = null, Action<string>? writeMarker = null,
        TimeSpan? flushWait = null, string? siteLine = null,
        string? versionLine = null)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            return Fail("The NightFront data folder is not set (NightFront Options tab), " +
                "so the night's log was not saved.");
        }
        if (!Directory.Exists(dataFolder))
        {
            return Fail($"The NightFront data folder \"{dataFolder}\" does not exist, " +
                "so the night's log was not saved.");
        }
        if (string.IsNullOrWhiteSpace(ninaLogFolder) || !Directory.Exists(ninaLogFolder))
        {
            return Fail($"NINA's log folder \"{ninaLogFolder}\" was not found, so the night's log was not saved.");
        }

        string excerptFolder;
        try
        {
            excerptFolder = ExcerptFolder(dataFolder);
            // A data folder inside NINA's own log folder (or vice versa) would
            // feed the excerpts back into the logs being read.
            if (IsSameOrInside(excerptFolder, ninaLogFolder) ||
                IsSameOrInside(ninaLogFolder, excerptFolder))
            {
                return Fail($"The excerpt folder \"{excerptFolder}\" overlaps NINA's own log folder; " +
                    "move the NightFront data folder elsewhere. Nothing was written.");
            }
        }
        catch (Exception ex)
        {
            return Fail("The night's log was not saved: " +
                NightFrontAtomicWrite.Describe(ex));
        }

        var nightStart = NightStart(now, site, zone ?? TimeZoneInfo.Local);
        var written = new List<string>();
        var failures = new List<string>();

        List<string> sources;
        try
        {
            // Only logs written to since the night's start can hold its entries.
            sources = Directory.EnumerateFiles(ninaLogFolder, "*.log", SearchOption.TopDirectoryOnly)
                .Where(f => string.Equals(Path.GetExtension(f), ".log", StringComparison.OrdinalIgnoreCase))
                .Where(f => File.GetLastWriteTime(f) >= nightStart)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            return Fail("NINA's log folder could not be listed: " +
                NightFrontAtomicWrite.Describe(ex));
        }

        string? markerText = null;
        string? markerSource = null;
        var flushTimedOut = false;
        var wait = flushWait ?? DefaultFlushWait;
        // The marker is looked for only in the files listed above. If NINA writes it into a log
        // file created after the listing, the wait ends in a timeout.
        if (writeMarker != null && sources.Count > 0)
        {
            // Send a marker through NINA's logging and wait until it shows up
            // in a log file. Everything logged before the step is then on disk.
            markerText = MarkerText();
            try
            {
                // The version and site lines go out before the ping, so they
                // come before the marker in the log.
                if (versionLine != null) writeMarker(versionLine);
                if (siteLine != null) writeMarker(siteLine);
                writeMarker(markerText);
                markerSource = WaitForMarker(sources, markerText, wait, token);
                // Even after a timeout, markerText is still passed to the excerpts. A marker that
                // reaches disk while they are being cut still ends them.
                flushTimedOut = markerSource == null;
            }
            catch (OperationCanceledException)
            {
                // Stop means stop: no late excerpt.
                throw;
            }
            catch
            {
                // After a failed write the excerpts are cut without a marker. FlushTimedOut stays
                // false, because no wait completed.
                markerText = null;
            }
        }

        foreach (var source in sources)
        {
            // Cancellation is checked between files as well as inside Excerpt.
            token.ThrowIfCancellationRequested();
            try
            {
                var target = Path.Combine(excerptFolder, ExcerptFileName(source, nightStart));
                var error = TryExcerptToFile(source, excerptFolder, target, nightStart, markerText,
                    token, out var wrote);
                if (error != null)
                {
                    failures.Add(Path.GetFileName(source) + ": " + NightFrontAtomicWrite.Describe(error));
                }
                else if (wrote)
                {
                    written.Add(target);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failures.Add(Path.GetFileName(source) + ": " + NightFrontAtomicWrite.Describe(ex));
            }
        }

        var nightLabel = nightStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var currentProcessExcerpt = CurrentProcessExcerptOf(
            sources, written, markerSource, excerptFolder, nightStart);
        var timeoutNote = flushTimedOut
            ? $" NINA's log did not show this step's end-of-night marker within {wait.TotalSeconds:0.#} s, " +
              "so the last lines before it may be missing."
            : "";

        // A partial failure still reports the excerpts that were written and the current one.
        if (failures.Count > 0)
        {
            return new Result
            {
                Succeeded = false,
                Written = written,
                FlushTimedOut = flushTimedOut,
                NightStart = nightStart,
                CurrentProcessExcerpt = currentProcessExcerpt,
                Message = $"Saved {written.Count} of {written.Count + failures.Count} log excerpt(s) for the night of {nightLabel}; " +
                    $"failed: {string.Join("; ", failures)}{timeoutNote}"
            };
        }
        // With no failure and nothing written, the result carries no night start.
        if (written.Count == 0)
        {
            return Fail($"No NINA log was written to since noon on {nightLabel}, so there was nothing to save.");
        }
        return new Result
        {
            Succeeded = true,
            Written = written,
            FlushTimedOut = flushTimedOut,
            NightStart = nightStart,
            CurrentProcessExcerpt = currentProcessExcerpt,
            Message = $"Saved {written.Count} log excerpt(s) for the night of {nightLabel} to {ExcerptFolderName}\\.{timeoutNote}"
        };
    }

    /// <summary>
    /// The excerpt that was cut from the log this process writes to. It is
    /// the excerpt of the source in which the flush marker was found, when
    /// that excerpt was written. Otherwise it is the written excerpt whose
    /// source was modified most recently. The result is null when nothing
    /// was written.
    /// </summary>
    private static string? CurrentProcessExcerptOf(
        IReadOnlyList<string> sources, IReadOnlyList<string> written, string? markerSource,
        string destination, DateTime nightStart)
    {
        // Inside this method, this local function hides the static Excerpt method.
        string Excerpt(string source) => Path.Combine(destination, ExcerptFileName(source, nightStart));
        DateTime LastWrite(string source)
        {
            try
            {
                // UTC avoids daylight-saving ambiguity. An unreadable file gets MinValue and sorts
                // last.
                return File.GetLastWriteTimeUtc(source);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        if (written.Count == 0) return null;
        if (markerSource != null)
        {
            var matched = Excerpt(markerSource);
            // The marker's source is used only if its excerpt was written. Otherwise the most
            // recently written source is used.
            if (written.Contains(matched)) return matched;
        }

        return sources
            .Where(source => written.Contains(Excerpt(source)))
            .OrderByDescending(LastWrite)
            .ThenByDescending(source => source, StringComparer.OrdinalIgnoreCase)
            .Select(Excerpt)
            .FirstOrDefault();
    }

    private static string? WaitForMarker(IReadOnlyList<string> sources, string marker,
        TimeSpan wait, CancellationToken token)
    {
        // The deadline uses UTC, so a local clock change neither stretches nor shortens the wait.
        var deadline = DateTime.UtcNow + wait;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            foreach (var source in sources)
            {
                // Every source is scanned on each poll, and the first whose tail holds the marker
                // is returned.
                if (TailContains(source, marker)) return source;
            }
            var remaining = deadline - DateTime.UtcNow;
            // All sources are scanned at least once, even with a zero wait.
            if (remaining <= TimeSpan.Zero) return null;
            // The wait ends early when the token is cancelled, and the next pass then throws. It
            // never sleeps past the deadline.
            token.WaitHandle.WaitOne(remaining < FlushPollInterval ? remaining : FlushPollInterval);
        }
    }

    /// <summary>
    /// Reads <paramref name="source"/>, cuts it at <paramref name="cutoff"/>
    /// and writes the excerpt (UTF-8 without BOM). The excerpt is staged in a
    /// temporary file and then moved into place, so a failure never leaves a
    /// partial excerpt behind. The method returns the failure, or null when
    /// the file was processed, with or without an output file. NINA's own
    /// log file is only read.
    /// </summary>
    /// <param name="marker">Cut the output at this line when found (this
    /// step's own flush marker; see Excerpt).</param>
    private static Exception? TryExcerptToFile(string source, string destination,
        string target, DateTime cutoff, string? marker, CancellationToken token,
        out bool wrote)
    {
        wrote = false;
        string? temp = null;
        StreamWriter? writer = null;
        try
        {
            using var stream = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            // The callback stores temp and writer in the outer locals. That lets finally close and
            // delete a half-written temp file even when Excerpt throws partway through.
            Excerpt(reader, cutoff, () =>
            {
                Directory.CreateDirectory(destination);
                temp = NightFrontAtomicWrite.NewTempPath(target);
                // CreateNew fails rather than overwriting when the temp path already exists.
                var w = new StreamWriter(
                    new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { NewLine = "\r\n" };
                writer = w;
                return w;
            }, marker, token, out var keptEntries, out _);
            // Returning here leaves wrote false, so finally deletes any temp file that was opened.
            if (writer == null || keptEntries == 0)
            {
                // Nothing kept (banner-only or fully pre-cutoff log): not a
                // failure and not an empty output file.
                return null;
            }
            // The writer is closed before the move, so all text is on disk and the temp file is no
            // longer held open. Setting it to null keeps finally from closing it a second time.
            writer.Dispose();
            writer = null;
            // A failed move is returned as the error, and finally then deletes the temp file.
            var moveError = NightFrontAtomicWrite.TryMove(temp!, target);
            wrote = moveError == null;
            return moveError;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ex;
        }
        finally
        {
            writer?.Dispose();
            // A temp file that was not moved into place is always deleted. This covers a failure,
            // a cancellation and a log with nothing kept. NINA's log itself is only read.
            if (temp != null && !wrote) NightFrontAtomicWrite.DeleteQuietly(temp);
        }
    }

    private static Result Fail(string message)
    {
        return new Result { Succeeded = false, Message = message };
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or inside it.</summary>
    private static bool IsSameOrInside(string path, string folder)
    {
        // The trailing separator stops a sibling with a longer name from matching:
        // "C:\NINA\Logs2\" does not start with "C:\NINA\Logs\". Case is ignored, as it is in
        // Windows paths.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                   Path.DirectorySeparatorChar;
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                   Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
