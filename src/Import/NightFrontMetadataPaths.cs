using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Where every NightFront file lives, relative to the config and the data folder, and how
    /// the plan files in the data folder are told apart by their names.
    /// </summary>
    public static class NightFrontMetadataPaths {
        /// <summary>The config snapshot an export from NightFront leaves in the data folder.</summary>
        private const string SessionConfigFileName = "session-config.json";

        /// <summary>The live metadata file: the collected-frames record and the flats queue.</summary>
        private const string LiveMetadataFileName = "calibration.metadata.json";

        /// <summary>The filter offsets file, beside the config.</summary>
        private const string FilterOffsetsFileName = "filter-offsets.json";

        /// <summary>The collected-frames ledger handed to the planner.</summary>
        private const string CollectedFramesFileName = "collected_frames.json";

        /// <summary>The run status file: the latest plan result and conditions.</summary>
        private const string StatusFileName = "nightfront-status.json";

        /// <summary>The readout mode captured as the night's default.</summary>
        private const string ReadoutModeDefaultFileName = "readout-mode-default.json";

        /// <summary>Tonight's transit cooling record.</summary>
        private const string TransitCoolingFileName = "transit-cooling.json";

        /// <summary>The folder, inside the data folder, that keeps the plan files a replan displaced.</summary>
        private const string ReplanHistoryFolderName = "replan-history";

        /// <summary>The planner program, by the name it has on Windows and elsewhere.</summary>
        private const string CliFileName = "nightfront-cli.exe";
        private const string CliFileNameWithoutExtension = "nightfront-cli";

        // A plan file's side files are named after the plan file: its name without the extension,
        // then one of these endings.
        private const string AuthorshipSuffix = ".authorship.json";
        private const string CliResultSuffix = ".result.json";
        private const string ProgressSnapshotSuffix = ".progress.json";
        // The planner's scratch output, and every side file named after it, carries this part.
        private const string ScratchPlanPart = ".plan-tmp.";

        // The same date token the plan-history cleaner reads: the first yyyy-MM-dd in the name.
        private static readonly Regex PlanDateToken = new Regex(@"\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);

        private static readonly HashSet<string> ProtectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            SessionConfigFileName,
            LiveMetadataFileName,
            FilterOffsetsFileName,
            StatusFileName,
            ReadoutModeDefaultFileName,
            TransitCoolingFileName,
        };

        /// <summary>
        /// The observing night that holds <paramref name="now"/>: noon to noon in the site's zone
        /// (see <see cref="NightFrontSiteNight.Current"/>).
        /// </summary>
        public static NightFrontSiteNight.Night ObservingNight(DateTime now) => NightFrontSiteNight.Current(now);

        /// <summary>
        /// The config to read: the configured file when it exists, else the
        /// <c>session-config.json</c> an export left in the data folder, else null. With
        /// <paramref name="refuseFallback"/>, a configured file that does not exist is reported
        /// and null returned instead of falling back to the export's snapshot.
        /// </summary>
        public static string ResolveConfigPath(string configSetting, string dataFolder, bool refuseFallback = false) {
            if (!string.IsNullOrWhiteSpace(configSetting)) {
                if (File.Exists(configSetting)) return configSetting;
                if (refuseFallback) {
                    Logger.Warning($"NightFront: the configured NightFront config '{configSetting}' does not exist; "
                                   + "not falling back to the session-config.json snapshot in the data folder.");
                    return null;
                }
            }

            if (string.IsNullOrWhiteSpace(dataFolder)) return null;
            var sessionConfig = Path.Combine(dataFolder, SessionConfigFileName);
            return File.Exists(sessionConfig) ? sessionConfig : null;
        }

        /// <summary>
        /// The planner program to run: the configured one when it exists, else the one beside the
        /// plug-in assembly when it exists, else null.
        /// </summary>
        public static string ResolveCliPath(string cliSetting, string assemblyLocation) {
            if (!string.IsNullOrWhiteSpace(cliSetting) && File.Exists(cliSetting)) return cliSetting;
            var coLocated = CoLocatedCliPath(assemblyLocation);
            return File.Exists(coLocated) ? coLocated : null;
        }

        /// <summary>
        /// Where the planner program sits beside the plug-in assembly: <c>nightfront-cli.exe</c>
        /// on Windows, <c>nightfront-cli</c> elsewhere.
        /// </summary>
        public static string CoLocatedCliPath(string assemblyLocation)
            => Path.Combine(Path.GetDirectoryName(assemblyLocation) ?? string.Empty,
                OperatingSystem.IsWindows() ? CliFileName : CliFileNameWithoutExtension);

        /// <summary>
        /// The live metadata file when it exists; otherwise null, with the reason in
        /// <paramref name="problem"/>.
        /// </summary>
        public static string ResolveExistingMetadataPath(string dataFolder, out string problem) {
            if (string.IsNullOrWhiteSpace(dataFolder)) {
                problem = "no NightFront data folder is set";
                return null;
            }

            var path = GetLiveMetadataPath(dataFolder);
            if (!File.Exists(path)) {
                problem = $"there is no {LiveMetadataFileName} in '{dataFolder}'";
                return null;
            }

            problem = null;
            return path;
        }

        /// <summary>The live metadata file in the data folder: <c>calibration.metadata.json</c>.</summary>
        public static string GetLiveMetadataPath(string dataFolder) => Path.Combine(dataFolder, LiveMetadataFileName);

        /// <summary>
        /// The filter offsets file beside the config: <c>filter-offsets.json</c>. Null when there
        /// is no config for it to sit beside.
        /// </summary>
        public static string GetFilterOffsetsPath(string configPath) {
            if (string.IsNullOrWhiteSpace(configPath)) return null;
            return Path.Combine(Path.GetDirectoryName(configPath) ?? string.Empty, FilterOffsetsFileName);
        }

        /// <summary>The collected-frames ledger in the data folder: <c>collected_frames.json</c>.</summary>
        public static string GetCollectedFramesPath(string dataFolder) => Path.Combine(dataFolder, CollectedFramesFileName);

        /// <summary>
        /// The plan file the nightly plan is installed as: tonight's
        /// <c>TargetsForTonight_{yyyy-MM-dd}.json</c>, the same file a replan falls back to.
        /// </summary>
        public static string GetOnlinePlanPath(string dataFolder)
            => Path.Combine(dataFolder, $"TargetsForTonight_{ObservingNight(DateTime.Now).Token}.json");

        /// <summary>The authorship marker beside a plan file: <c>{plan name}.authorship.json</c>.</summary>
        public static string GetPlanAuthorshipPath(string planFilePath) => SideFilePath(planFilePath, AuthorshipSuffix);

        /// <summary>The planner's result envelope beside its output plan: <c>{plan name}.result.json</c>.</summary>
        public static string GetCliResultPath(string outputPlanPath) => SideFilePath(outputPlanPath, CliResultSuffix);

        /// <summary>The run status file in the data folder: <c>nightfront-status.json</c>.</summary>
        public static string GetStatusPath(string dataFolder) => Path.Combine(dataFolder, StatusFileName);

        /// <summary>
        /// The progress snapshot handed to a replan of one plan file:
        /// <c>{plan name}.progress.json</c> in the data folder.
        /// </summary>
        public static string GetProgressSnapshotPath(string dataFolder, string planFileNameWithoutExtension)
            => Path.Combine(dataFolder, planFileNameWithoutExtension + ProgressSnapshotSuffix);

        /// <summary>The night's captured readout-mode default: <c>readout-mode-default.json</c>.</summary>
        public static string GetReadoutModeDefaultPath(string dataFolder) => Path.Combine(dataFolder, ReadoutModeDefaultFileName);

        /// <summary>Tonight's transit cooling record: <c>transit-cooling.json</c>.</summary>
        public static string GetTransitCoolingPath(string dataFolder) => Path.Combine(dataFolder, TransitCoolingFileName);

        /// <summary>The folder that keeps displaced plan files: <c>replan-history</c>.</summary>
        public static string GetReplanHistoryFolder(string dataFolder) => Path.Combine(dataFolder, ReplanHistoryFolderName);

        /// <summary>
        /// The archive copy of a displaced plan file: <c>{yyyyMMdd-HHmmss}_{file name}</c> in the
        /// replan-history folder, stamped with <paramref name="now"/>.
        /// </summary>
        public static string GetReplanHistoryPath(string dataFolder, string planFileName, DateTime now)
            => Path.Combine(GetReplanHistoryFolder(dataFolder),
                now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_" + planFileName);

        /// <summary>
        /// Whether a file in the data folder is one of NightFront's fixed-name files, which the
        /// plan-history cleaner never deletes.
        /// </summary>
        public static bool IsProtectedSidecar(string path) => ProtectedNames.Contains(Path.GetFileName(path));

        /// <summary>
        /// Whether a file in the data folder is a planner run's transient artifact: the scratch
        /// output and its side files, a result envelope, a progress snapshot, or the
        /// collected-frames ledger.
        /// </summary>
        public static bool IsTransientCliArtifact(string path) {
            var name = Path.GetFileName(path);
            return name.Contains(ScratchPlanPart, StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(CliResultSuffix, StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(ProgressSnapshotSuffix, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(name, CollectedFramesFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tonight's plan file in the data folder: a plan file whose name is dated tonight, the
        /// one whose dated times lie nearest <paramref name="nowUtc"/> when there are several.
        /// Under a zone not taken from the site, whose night can differ from the site's by a day,
        /// a plan file dated a day either side that has not ended stands in when none is dated
        /// tonight. Null when none is found.
        /// </summary>
        public static string FindTonightsPlanFile(string folder, NightFrontSiteNight.Night tonight,
            NightFrontSiteNight.Zone zone, DateTime nowUtc) {
            var plans = DatedPlanFiles(folder);
            var candidates = plans.Where(p => p.Date == tonight.Date).Select(p => p.Path).ToList();
            if (candidates.Count == 0 && !zone.FromSite) {
                candidates = plans
                    .Where(p => Math.Abs((p.Date - tonight.Date).TotalDays) == 1
                                && NightFrontSiteNight.WhyNotTonightFile(p.Path, tonight, zone, nowUtc) is null)
                    .Select(p => p.Path).ToList();
            }

            // Files whose dated times cannot be read come after those that can; among equals the
            // one written last wins.
            return candidates
                .OrderBy(p => DistanceFromNow(p, nowUtc) ?? TimeSpan.MaxValue)
                .ThenByDescending(LastWriteUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Why a remembered plan file name is not tonight's, or null when it still stands. An
        /// undated name says nothing. Under the site's zone the name must be dated tonight; under
        /// a zone not taken from the site, a name a day either side stands unless the folder holds
        /// a plan file dated tonight.
        /// </summary>
        public static string WhyNotTonightsPlanName(string folder, string planFileName,
            NightFrontSiteNight.Night tonight, NightFrontSiteNight.Zone zone) {
            if (!TryGetNameDate(planFileName, out var date) || date == tonight.Date) return null;
            var dated = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (zone.FromSite)
                return $"its name is dated {dated}, not tonight ({tonight.Token})";
            if (Math.Abs((date - tonight.Date).TotalDays) == 1 && DatedPlanFiles(folder).All(p => p.Date != tonight.Date))
                return null;
            return $"its name is dated {dated}, not tonight ({tonight.Token}) in {zone.Source}";
        }

        /// <summary>
        /// The plan file dated tonight or a day either side whose dated times ended most recently
        /// before <paramref name="nowUtc"/>; under the site's zone only one that ended within
        /// tonight. <paramref name="endedDrift"/> is how long ago it ended. Null, with
        /// <see cref="TimeSpan.MaxValue"/>, when there is none.
        /// </summary>
        public static string NearestEndedExport(string folder, NightFrontSiteNight.Night tonight,
            NightFrontSiteNight.Zone zone, DateTime nowUtc, out TimeSpan endedDrift) {
            var now = NightFrontUtc.AsUtc(nowUtc);
            string nearest = null;
            endedDrift = TimeSpan.MaxValue;
            foreach (var plan in DatedPlanFiles(folder)) {
                if (Math.Abs((plan.Date - tonight.Date).TotalDays) > 1) continue;
                var span = SpanOf(plan.Path);
                if (!span.Judged || span.Last > now) continue;
                if (zone.FromSite && span.Last < tonight.StartUtc) continue;
                var drift = now - span.Last;
                if (drift < endedDrift) {
                    endedDrift = drift;
                    nearest = plan.Path;
                }
            }
            return nearest;
        }

        /// <summary>
        /// How far a plan file's dated times lie from <paramref name="nowUtc"/>: zero while now is
        /// inside them, else the gap to the nearer end. Null when the file names no dated times or
        /// cannot be read.
        /// </summary>
        public static TimeSpan? DistanceFromNow(string planFilePath, DateTime nowUtc) {
            var span = SpanOf(planFilePath);
            if (!span.Judged) return null;
            var now = NightFrontUtc.AsUtc(nowUtc);
            if (now < span.First) return span.First - now;
            if (now > span.Last) return now - span.Last;
            return TimeSpan.Zero;
        }

        private static string SideFilePath(string planFilePath, string suffix)
            => Path.Combine(Path.GetDirectoryName(planFilePath) ?? string.Empty,
                Path.GetFileNameWithoutExtension(planFilePath) + suffix);

        private static NightFrontSiteNight.DatedSpan SpanOf(string path) {
            try {
                return NightFrontSiteNight.SpanOf(File.ReadAllText(path));
            } catch (Exception) {
                // An unreadable file names no dated times.
                return default;
            }
        }

        private static DateTime LastWriteUtc(string path) {
            try {
                return File.GetLastWriteTimeUtc(path);
            } catch (Exception) {
                return DateTime.MinValue;
            }
        }

        // The top-level .json files of the folder that are plan files, not side files, with the
        // date in their names.
        private static List<(string Path, DateTime Date)> DatedPlanFiles(string folder) {
            var plans = new List<(string Path, DateTime Date)>();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return plans;
            foreach (var file in Directory.EnumerateFiles(folder, "*.json")) {
                if (IsProtectedSidecar(file) || IsTransientCliArtifact(file)
                    || file.EndsWith(AuthorshipSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                if (TryGetNameDate(Path.GetFileName(file), out var date)) plans.Add((file, date));
            }
            return plans;
        }

        private static bool TryGetNameDate(string fileName, out DateTime date) {
            date = default;
            var match = PlanDateToken.Match(fileName ?? string.Empty);
            return match.Success
                   && DateTime.TryParseExact(match.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out date);
        }
    }
}
