/*
 * Builds argument lists for the CLI's `transits` and `reserve-transit` verbs, runs them through a
 * swappable runner, and turns what they produce into report or result objects. FetchAsync builds
 * arguments with BuildArguments and runs them with a longer timeout when refreshing. It then reads
 * the JSON the CLI wrote to a temp file and passes it to Parse. ReserveAsync builds arguments with
 * BuildReserveArguments, holds the shared CLI lock while it runs, splits stdout into a header and
 * notes, and returns the temp file's text. Both report failures as message strings, rethrow
 * cancellation, and delete their temp file in `finally`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Sequencer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Runs <c>nightfront-cli transits</c> and parses its transit-candidate JSON for the transit
    /// picker pane.
    /// </summary>
    public static class NightFrontTransitCandidates
    {
        /// <summary>Per-attempt ceiling.</summary>
        public const int TimeoutSeconds = 120;

        /// <summary>With <c>--refresh</c> the CLI re-downloads its input sources first, so the
        /// attempt gets extra headroom.</summary>
        public const int RefreshTimeoutSeconds = 300;

        /// <summary>CLI verb that reserves one transit observation.</summary>
        public const string ReserveVerb = "reserve-transit";

        /// <summary>
        /// Signature of the process runner. FetchAsync and ReserveAsync both fall back to
        /// NightFrontCliRunner.RunAsync when this is null, so tests can swap in a fake that returns
        /// canned exit code and output.
        /// </summary>
        public delegate Task<(int ExitCode, string StandardOutput, string StandardError)> CliRun(
            string cliPath,
            List<string> arguments,
            int timeoutSeconds,
            CancellationToken token);

        /// <summary>
        /// CLI arguments for the candidate list. Pure and testable —
        /// the profile service is null-guarded so headless/test callers pass none.
        /// </summary>
        /// <param name="baselineMinutes">Baseline minutes as <c>--baseline-minutes=N</c>;
        /// null (the default) omits the flag.</param>
        public static List<string> BuildArguments(
            string configPath, DateTime? night, bool refresh, string outPath,
            IProfileService profileService = null, int? baselineMinutes = null)
        {
            // The verb always comes first and the config path always comes last. The optional
            // flags in between appear in the order of the checks below.
            var arguments = new List<string> { "transits" };
            if (night.HasValue)
            {
                // Formatted with a fixed pattern and invariant culture, so the flag does not
                // depend on the machine's locale. The time of day is dropped.
                arguments.Add("--night=" + night.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            if (refresh)
            {
                arguments.Add("--refresh");
            }

            if (baselineMinutes.HasValue)
            {
                arguments.Add(BaselineFlag(baselineMinutes.Value));
            }

            // The horizon and site helpers return null when they have nothing to add, and then
            // their flag is simply left out.
            var horizon = NightFrontHorizon.BuildFlagOrNull(profileService);
            if (horizon != null)
            {
                arguments.Add(horizon);
            }

            var siteNear = NightFrontSiteNear.BuildFlagOrNull(profileService, configPath);
            if (siteNear != null)
            {
                arguments.Add(siteNear);
            }

            // A null or empty outPath leaves out `--out`. FetchAsync always passes a temp path, so
            // its runs always carry the flag.
            if (!string.IsNullOrEmpty(outPath))
            {
                arguments.Add("--out=" + outPath);
            }

            arguments.Add(configPath);
            return arguments;
        }

        /// <summary>Parses the candidate JSON. Null on unreadable input OR the wrong container
        /// (missing formatVersion/status markers) — the caller maps that to
        /// a message rather than an empty list.</summary>
        public static NightFrontTransitCandidateReport Parse(string json)
        {
            JObject root;
            try
            {
                // Any parse failure gives null, not an exception. This includes null input,
                // malformed text, and a top-level JSON array, which JObject.Parse rejects.
                root = JObject.Parse(json);
            }
            catch (Exception)
            {
                return null;
            }

            // Both markers are required. `formatVersion` only has to be present, with any type,
            // while `status` must be a JSON string. So `{"formatVersion":1}` with no status
            // returns null.
            if (root["formatVersion"] == null || !(root["status"]?.Type == JTokenType.String))
            {
                return null;
            }

            // A missing or non-array `candidates` gives an empty list, and non-object entries are
            // skipped. Each field helper returns null on a type mismatch, so one malformed field
            // blanks only that field, not the whole candidate. `feasible` is true only for a real
            // JSON `true`; the string "true" or a missing key gives false.
            var candidates = (root["candidates"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Select(c => new NightFrontTransitCandidate
                {
                    PlanetName = Str(c, "planetName"),
                    HostName = Str(c, "hostName"),
                    RaDeg = Num(c, "raDeg"),
                    DecDeg = Num(c, "decDeg"),
                    HostVMag = Num(c, "hostVMag"),
                    DepthMmag = Num(c, "depthMmag"),
                    WindowStartUtc = Utc(c, "windowStartUtc"),
                    WindowStartUtcText = UtcText(c, "windowStartUtc"),
                    WindowEndUtc = Utc(c, "windowEndUtc"),
                    PredictedMidUtc = Utc(c, "predictedMidUtc"),
                    ObservableFraction = Num(c, "observableFraction"),
                    Feasible = c["feasible"]?.Type == JTokenType.Boolean && (bool)c["feasible"],
                    ReasonId = Str(c, "reasonId"),
                    Reason = Str(c, "reason"),
                    EphemerisSource = Str(c, "ephemerisSource")
                })
                .ToList();

            // In `filters`, entries without a string `name` are dropped. Their `listedExposures`
            // keep only integer tokens, so 30.5 is discarded. Both site fields come from the same
            // `site` object and are both null when it is absent. `baselineMinutes` must be a JSON
            // integer: 30.0 yields null.
            return new NightFrontTransitCandidateReport
            {
                Status = Str(root, "status"),
                Message = Str(root, "message"),
                NightDate = Str(root, "nightDate"),
                Candidates = candidates,
                Notes = (root["notes"] as JArray ?? new JArray())
                    .Where(t => t.Type == JTokenType.String).Select(t => (string)t).ToList(),
                Filters = (root["filters"] as JArray ?? new JArray())
                    .OfType<JObject>().Where(f => f["name"]?.Type == JTokenType.String)
                    .Select(f => new NightFrontTransitFilter
                    {
                        Name = (string)f["name"],
                        ListedExposures = (f["listedExposures"] as JArray ?? new JArray())
                            .Where(t => t.Type == JTokenType.Integer).Select(t => (int)t).ToList()
                    }).ToList(),
                DefaultFilter = Str(root, "defaultFilter"),
                SiteSource = (root["site"] as JObject) is { } siteA ? Str(siteA, "source") : null,
                SiteId = (root["site"] as JObject) is { } siteB ? Str(siteB, "id") : null,
                BaselineMinutes = root["baselineMinutes"]?.Type == JTokenType.Integer
                    ? (int?)(int)root["baselineMinutes"] : null,
                BaselineMinutesChoices = (root["baselineMinutesChoices"] as JArray ?? new JArray())
                    .Where(t => t.Type == JTokenType.Integer).Select(t => (int)t).ToList()
            };
        }

        /// <summary>
        /// Invariant culture keeps the digits plain ASCII whatever the current culture is; 45
        /// becomes `--baseline-minutes=45`.
        /// </summary>
        internal static string BaselineFlag(int minutes) =>
            "--baseline-minutes=" + minutes.ToString(CultureInfo.InvariantCulture);

        /// <summary>Arguments to reserve one candidate: reserve-transit --night --planet
        /// --window-start [--filter] [--replace] [--baseline-minutes] [--horizon|--horizon-profile]
        /// [--site|--site-near|--site-profile] --out, then the config path.</summary>
        public static List<string> BuildReserveArguments(
            string configPath, string nightDate, NightFrontTransitCandidate candidate,
            string filter, string replaceReservationId, string outPath,
            IProfileService profileService = null, int? baselineMinutes = null)
        {
            // nightDate is passed through as given, unlike the DateTime formatting in
            // BuildArguments. `--window-start` uses the re-formatted WindowStartUtcText from
            // Parse. A null candidate throws here, and ReserveAsync turns that into a failure
            // message.
            var arguments = new List<string>
            {
                ReserveVerb,
                "--night=" + nightDate,
                "--planet=" + candidate.PlanetName,
                "--window-start=" + candidate.WindowStartUtcText
            };
            if (!string.IsNullOrEmpty(filter))
            {
                arguments.Add("--filter=" + filter);
            }

            if (!string.IsNullOrEmpty(replaceReservationId))
            {
                arguments.Add("--replace=" + replaceReservationId);
            }

            if (baselineMinutes.HasValue)
            {
                arguments.Add(BaselineFlag(baselineMinutes.Value));
            }

            var horizon = NightFrontHorizon.BuildFlagOrNull(profileService);
            if (horizon != null)
            {
                arguments.Add(horizon);
            }

            var siteNear = NightFrontSiteNear.BuildFlagOrNull(profileService, configPath);
            if (siteNear != null)
            {
                arguments.Add(siteNear);
            }

            // `--out` is added without checking outPath, unlike BuildArguments, because
            // reservation output is always read back from that file.
            arguments.Add("--out=" + outPath);
            arguments.Add(configPath);
            return arguments;
        }

        /// <summary>Runs the reserving CLI: writes the transit container to a temp file, reads its
        /// stdout for the reservation header/notes (same NightFrontCliLock as planning so only one
        /// CLI run works at a time).</summary>
        public static async Task<NightFrontTransitReserveResult> ReserveAsync(
            string cliPath,
            string configPath,
            string nightDate,
            NightFrontTransitCandidate candidate,
            string filter,
            string replaceReservationId,
            IProfileService profileService,
            CliRun run,
            CancellationToken token,
            int? baselineMinutes = null)
        {
            // A GUID in "N" format (32 hex digits, no hyphens) makes the name unique per call, so
            // concurrent reservations never share an output file.
            var outPath = Path.Combine(Path.GetTempPath(), $"nightfront-transit-pick-{Guid.NewGuid():N}.json");
            try
            {
                var arguments = BuildReserveArguments(
                    configPath, nightDate, candidate, filter, replaceReservationId, outPath,
                    profileService, baselineMinutes);

                // The lock waits up to DefaultWait and honours the token. `using` disposes it when
                // the block ends, on every return path below.
                using (var cliLock = NightFrontCliLock.TryAcquire(NightFrontCliLock.DefaultWait, token))
                {
                    if (!cliLock.Acquired)
                    {
                        // When the lock cannot be taken, the CLI is never started. The user gets a
                        // retry message instead of a queued run.
                        return new NightFrontTransitReserveResult
                        {
                            Failure = "NightFront is busy planning right now — nothing was reserved. Pick again in a minute."
                        };
                    }

                    // Reservation always uses the 120-second ceiling. It has no refresh mode, so
                    // the longer timeout never applies here.
                    var (exitCode, stdout, stderr) = await (run ?? NightFrontCliRunner.RunAsync)(
                        cliPath, arguments, TimeoutSeconds, token).ConfigureAwait(false);

                    if (exitCode != 0)
                    {
                        // Only the first non-blank stderr line reaches the message; later lines
                        // are ignored.
                        var firstErrorLine = Lines(stderr).FirstOrDefault();
                        return new NightFrontTransitReserveResult { Failure = ReserveFailure(firstErrorLine) };
                    }

                    // The first non-note stdout line is the header; "Note:" lines are notes.
                    var header = Lines(stdout).FirstOrDefault(l => !l.StartsWith("Note:", StringComparison.Ordinal));
                    // For example, stdout "Note: a\nReserved X\nNote: b" gives the header
                    // "Reserved X" and the notes ["a", "b"]. A bare "Note:" with nothing after it
                    // is dropped. The prefix match is case-sensitive, so "note:" becomes the
                    // header.
                    var notes = Lines(stdout)
                        .Where(l => l.StartsWith("Note:", StringComparison.Ordinal))
                        .Select(l => l.Substring("Note:".Length).Trim())
                        .Where(l => l.Length > 0)
                        .ToList();

                    // Exit code 0 is not enough: a missing, empty or whitespace-only file counts
                    // as failure. If the header is null the concatenation leaves a trailing space,
                    // which TrimEnd removes.
                    var sequenceJson = File.Exists(outPath) ? File.ReadAllText(outPath) : null;
                    if (string.IsNullOrWhiteSpace(sequenceJson))
                    {
                        return new NightFrontTransitReserveResult
                        {
                            Failure = ("The NightFront CLI wrote no transit container. " + header).TrimEnd()
                        };
                    }

                    return new NightFrontTransitReserveResult
                    {
                        SequenceJson = sequenceJson,
                        Summary = header,
                        Notes = notes
                    };
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including TaskCanceledException, is rethrown so callers see a
                // cancel rather than a failure message.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an IO error or a runner fault, becomes a failure
                // result.
                return new NightFrontTransitReserveResult { Failure = "Nothing was reserved: " + ex.Message };
            }
            finally
            {
                // Runs on every path, including the busy return and cancellation, so temp files do
                // not pile up.
                NightFrontAtomicWrite.DeleteQuietly(outPath);
            }
        }

        /// <summary>Maps a reserve-transit stderr line to the failure sentence the pane shows.
        /// A CLI line that already says "Nothing was reserved" passes through verbatim instead of
        /// being prefixed with "Nothing was reserved: " a second time.</summary>
        internal static string ReserveFailure(string firstStderrLine)
        {
            // The verbatim pass-through applies only when Describe produced exactly the plain
            // prefixed form. For " Nothing was reserved: slot taken ", the trimmed line is
            // returned instead of a doubled prefix. Any other wording Describe picks is kept.
            var generic = NightFrontCliFailure.Describe(ReserveVerb, firstStderrLine, "Nothing was reserved");
            var trimmed = firstStderrLine?.Trim();
            if (!string.IsNullOrEmpty(trimmed)
                && trimmed.IndexOf("Nothing was reserved", StringComparison.OrdinalIgnoreCase) >= 0
                && generic == "Nothing was reserved: " + trimmed)
            {
                return trimmed;
            }

            return generic;
        }

        /// <summary>
        /// Trim also strips the '\r' from CRLF output, and blank lines are dropped. The sequence is
        /// lazy, so each enumeration re-splits the text.
        /// </summary>
        static IEnumerable<string> Lines(string text) =>
            (text ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

        /// <summary>
        /// Runs the candidate list to a temp JSON file. <paramref name="run"/> is the test seam.
        /// </summary>
        public static async Task<(NightFrontTransitCandidateReport Report, string Failure)> FetchAsync(
            string cliPath,
            string configPath,
            DateTime? night,
            bool refresh,
            IProfileService profileService,
            CancellationToken token,
            CliRun run = null,
            int? baselineMinutes = null)
        {
            // Uses a different name prefix from reservation, so list files and pick files are easy
            // to tell apart in the temp folder.
            var outPath = Path.Combine(Path.GetTempPath(), $"nightfront-transits-{Guid.NewGuid():N}.json");
            try
            {
                var arguments = BuildArguments(configPath, night, refresh, outPath, profileService, baselineMinutes);
                // A refresh gets 300 seconds because the CLI re-downloads its sources first;
                // otherwise the ceiling is 120 seconds.
                var (exitCode, _, stderr) = await (run ?? NightFrontCliRunner.RunAsync)(
                    cliPath, arguments, refresh ? RefreshTimeoutSeconds : TimeoutSeconds, token).ConfigureAwait(false);

                if (exitCode != 0)
                {
                    // Does the same work as Lines: the first trimmed, non-blank stderr line, or
                    // null when stderr is empty.
                    var firstErrorLine = (stderr ?? string.Empty).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
                    return (null, NightFrontCliFailure.Describe("transits", firstErrorLine, "Could not list tonight's transits"));
                }

                // A missing file and an unparseable file give the same message. A valid report
                // with zero candidates still counts as success.
                var report = File.Exists(outPath) ? Parse(File.ReadAllText(outPath)) : null;
                return report != null
                    ? (report, null)
                    : (null, "The NightFront CLI wrote no transit list.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (null, "Could not list tonight's transits: " + ex.Message);
            }
            finally
            {
                NightFrontAtomicWrite.DeleteQuietly(outPath);
            }
        }

        /// <summary>
        /// Only JSON strings are read; numbers and booleans give null rather than being converted
        /// to text.
        /// </summary>
        static string Str(JObject o, string name) =>
            o[name]?.Type == JTokenType.String ? (string)o[name] : null;

        /// <summary>
        /// Integers are accepted and widened to double. A numeric string such as "12.3" gives null.
        /// </summary>
        static double? Num(JObject o, string name) =>
            (o[name]?.Type == JTokenType.Float || o[name]?.Type == JTokenType.Integer) ? (double?)o[name] : null;

        static DateTime? Utc(JObject o, string name) => NightFrontJsonImporter.ReadUtc(o, name);

        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local time. The seconds-only pattern drops
        /// fractions, so 21:05:30.750 becomes `…T21:05:30Z`.
        /// </summary>
        static string UtcText(JObject o, string name) =>
            Utc(o, name) is { } dt
                ? dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                : null;
    }
}
