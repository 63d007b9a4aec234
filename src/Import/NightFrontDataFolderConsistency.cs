using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// How the data folder setting and the config path setting relate: which folder is in force,
    /// where the night logs go, and the questions the plugin settings ask when a pick would move
    /// the data folder away from the collected-frames ledger. Every member takes the settings as
    /// values; only the ledger checks and <see cref="FindConfigsIn"/> look at the disk.
    /// </summary>
    public static class NightFrontDataFolderConsistency {
        /// <summary>The export snapshot beside a plan: it holds targets, but is never the config to plan from.</summary>
        private const string SessionConfigFileName = "session-config.json";

        /// <summary>The Active Queue app's report: it holds targets, but is not a config.</summary>
        private const string FeasibilityReportFileName = "nightfront_feasibility.json";

        /// <summary>
        /// The folder in force: the data folder setting when it is set, else the folder of the
        /// config path setting; null when neither names one.
        /// </summary>
        public static string EffectiveDataFolder(string dataFolder, string configPath) {
            return string.IsNullOrWhiteSpace(dataFolder) ? ConfigFolderOf(configPath) : dataFolder;
        }

        /// <summary>
        /// The root of the dated night logs: the config's folder when a config is named, else the
        /// data folder setting; null when neither names one.
        /// </summary>
        public static string NightLogBaseFolder(string dataFolder, string configPath) {
            return ConfigFolderOf(configPath) ?? (string.IsNullOrWhiteSpace(dataFolder) ? null : dataFolder);
        }

        /// <summary>
        /// A reminder when both settings are set and the data folder is not the config's folder;
        /// null when they agree or either one is clear.
        /// </summary>
        public static string DescribeMismatch(string configPath, string dataFolder) {
            var configFolder = ConfigFolderOf(configPath);
            if (configFolder == null || string.IsNullOrWhiteSpace(dataFolder) || SameFolder(configFolder, dataFolder)) {
                return null;
            }

            return $"The data folder \"{dataFolder}\" is not the folder of the NightFront config (\"{configFolder}\"). "
                + "Plans, the collected-frames ledger and the flats queue are kept in the data folder; clear it to have them follow the config.";
        }

        /// <summary>
        /// The question to ask before the data folder moves from <paramref name="currentFolder"/>
        /// to <paramref name="nextFolder"/> (blank for no folder); null when nothing is lost by the
        /// move: the folder stays, the current folder holds no ledger, or the next one has its own.
        /// </summary>
        public static string FolderChangeQuestion(string currentFolder, string nextFolder) {
            if (string.IsNullOrWhiteSpace(currentFolder)) {
                return null;
            }

            bool noNext = string.IsNullOrWhiteSpace(nextFolder);
            if (!noNext && SameFolder(currentFolder, nextFolder)) {
                return null;
            }

            if (!HoldsLedger(currentFolder) || (!noNext && HoldsLedger(nextFolder))) {
                return null;
            }

            var ledger = LedgerFileName(currentFolder);
            var destination = noNext
                ? "no folder at all, so there is no ledger"
                : $"\"{nextFolder}\", which holds no {ledger}";
            return $"This moves the NightFront data folder from \"{currentFolder}\" to {destination}. \"{currentFolder}\" holds {ledger} "
                + "(the collected-frames ledger and the flats queue).\n\n"
                + "Move the data folder? With Yes the plugin starts from an empty ledger: frames already shot are planned again and the queued flats are forgotten. "
                + $"With No the data folder stays at \"{currentFolder}\".";
        }

        /// <summary>The folder a config file sits in; null when the path is blank or names no folder.</summary>
        public static string ConfigFolderOf(string configPath) {
            if (string.IsNullOrWhiteSpace(configPath)) {
                return null;
            }

            var folder = Path.GetDirectoryName(configPath);
            return string.IsNullOrEmpty(folder) ? null : folder;
        }

        /// <summary>
        /// The question to ask when a config is picked while the data folder setting names another
        /// folder: whether the data folder should move to the config's folder. Null when the config
        /// already sits in the data folder. <paramref name="defaultNo"/> is true when the move
        /// would leave the ledger behind (the data folder holds one and the config's folder none).
        /// </summary>
        public static string ConfigPickQuestion(string configPath, string dataFolder, out bool defaultNo) {
            defaultNo = false;
            var configFolder = ConfigFolderOf(configPath);
            if (configFolder == null || string.IsNullOrWhiteSpace(dataFolder) || SameFolder(configFolder, dataFolder)) {
                return null;
            }

            defaultNo = HoldsLedger(dataFolder) && !HoldsLedger(configFolder);
            var question = $"The config \"{Path.GetFileName(configPath)}\" is in \"{configFolder}\", but the NightFront data folder is set to \"{dataFolder}\".\n\n"
                + $"Move the data folder to \"{configFolder}\"?";
            if (defaultNo) {
                question += $" \"{dataFolder}\" holds {LedgerFileName(dataFolder)} (the collected-frames ledger and the flats queue) and the config's folder has none: "
                    + "with Yes the plugin starts from an empty ledger, so frames already shot are planned again and the queued flats are forgotten.";
            }

            return question;
        }

        /// <summary>
        /// The NightFront configs directly in <paramref name="folder"/>: JSON files whose top level
        /// holds a <c>targets</c> array, leaving out the session-config.json export snapshot and
        /// the feasibility report. Sorted by name; empty when the folder is blank or missing.
        /// </summary>
        public static IReadOnlyList<string> FindConfigsIn(string folder) {
            var configs = new List<string>();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) {
                return configs;
            }

            foreach (var file in Directory.EnumerateFiles(folder, "*.json")) {
                var name = Path.GetFileName(file);
                if (string.Equals(name, SessionConfigFileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, FeasibilityReportFileName, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                try {
                    if (JToken.Parse(File.ReadAllText(file)) is JObject root && root["targets"] is JArray) {
                        configs.Add(file);
                    }
                } catch (Exception) {
                    // A file that cannot be read or is not JSON is not a config.
                }
            }

            return configs.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// What to say about configs after <paramref name="pickedFolder"/> became the data folder:
        /// null when the config in force already sits there; a note (no offered config) when the
        /// folder holds none or several; an offer when it holds exactly one.
        /// </summary>
        public static ConfigOffer FolderPickConfigOffer(string pickedFolder, string configPath, IReadOnlyList<string> configs) {
            var configFolder = ConfigFolderOf(configPath);
            if (configFolder != null && SameFolder(configFolder, pickedFolder)) {
                return null;
            }

            bool noConfig = configFolder == null;
            if (configs == null || configs.Count == 0) {
                return new ConfigOffer {
                    Message = noConfig
                        ? $"\"{pickedFolder}\" holds no NightFront config, and none is set. Plans need one: pick it with the config button, "
                            + "or export a plan from NightFront so its session-config.json lands in this folder."
                        : $"\"{pickedFolder}\" holds no NightFront config, so plans are still made from \"{configPath}\". "
                            + $"The plans, the collected-frames ledger and the flats queue are kept in \"{pickedFolder}\".",
                };
            }

            if (configs.Count > 1) {
                return new ConfigOffer {
                    Message = $"\"{pickedFolder}\" holds {configs.Count} NightFront configs ({string.Join(", ", configs.Select(Path.GetFileName))}). "
                        + (noConfig ? "None is set yet" : $"Plans are still made from \"{configPath}\"")
                        + ": pick the config to plan from with the config button.",
                };
            }

            var offered = configs[0];
            return new ConfigOffer {
                Message = noConfig
                    ? $"\"{pickedFolder}\" holds the NightFront config \"{Path.GetFileName(offered)}\". Plan from it?"
                    : $"\"{pickedFolder}\" holds the NightFront config \"{Path.GetFileName(offered)}\", while plans are made from \"{configPath}\". "
                        + $"Plan from \"{Path.GetFileName(offered)}\" instead?",
                OfferedConfig = offered,
                DefaultYes = noConfig,
            };
        }

        /// <summary>What <see cref="FolderPickConfigOffer"/> has to say after a data folder pick.</summary>
        public sealed class ConfigOffer {
            /// <summary>The question, or the note when <see cref="OfferedConfig"/> is null.</summary>
            public string Message { get; init; }

            /// <summary>The config to plan from on a Yes; null when the message is only a note.</summary>
            public string OfferedConfig { get; init; }

            /// <summary>Whether Yes is the default button.</summary>
            public bool DefaultYes { get; init; }
        }

        /// <summary>Whether the folder holds the live metadata file (the collected-frames ledger and the flats queue).</summary>
        private static bool HoldsLedger(string folder) => File.Exists(NightFrontMetadataPaths.GetLiveMetadataPath(folder));

        private static string LedgerFileName(string folder) => Path.GetFileName(NightFrontMetadataPaths.GetLiveMetadataPath(folder));

        /// <summary>Two folders compared as full paths without a trailing separator, ignoring case.</summary>
        private static bool SameFolder(string first, string second) {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) {
                return false;
            }

            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
