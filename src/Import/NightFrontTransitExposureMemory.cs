using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The transit exposure last chosen for a host, remembered per NINA profile, filter and binning in
    /// a file of NightFront's data folder, so the next window's exposure ladder starts there.
    /// </summary>
    public static class NightFrontTransitExposureMemory {
        /// <summary>The memory file, in NightFront's data folder.</summary>
        public const string FileName = "transit-exposures.json";

        private static readonly object Gate = new object();

        /// <summary>The remembered exposure in whole seconds, or null when there is none.</summary>
        public static int? Recall(string folder, string profileId, string hostTargetId, string filterName, int binning) {
            if (Key(folder, profileId, hostTargetId, filterName, binning) is not string key) {
                return null;
            }
            lock (Gate) {
                return Read(folder)?[key]?["Seconds"] is JToken seconds && seconds.Type == JTokenType.Integer && (int)seconds > 0
                    ? (int)seconds
                    : null;
            }
        }

        /// <summary>Remembers the exposure chosen at <paramref name="nowUtc"/>; false when it could not be saved.</summary>
        public static bool Remember(string folder, string profileId, string hostTargetId, string filterName, int seconds,
            DateTime nowUtc, int binning) {
            if (seconds <= 0 || Key(folder, profileId, hostTargetId, filterName, binning) is not string key) {
                return false;
            }
            lock (Gate) {
                var root = Read(folder) ?? new JObject();
                root[key] = new JObject {
                    ["Seconds"] = seconds,
                    ["RememberedUtc"] = NightFrontUtc.AsUtc(nowUtc).ToString("o", CultureInfo.InvariantCulture),
                };
                try {
                    Directory.CreateDirectory(folder);
                } catch (Exception) {
                    return false;
                }
                return NightFrontAtomicWrite.TryWriteText(Path.Combine(folder, FileName), root.ToString()) is null;
            }
        }

        /// <summary>The entry's key; null without a folder or a host to remember it for.</summary>
        private static string Key(string folder, string profileId, string hostTargetId, string filterName, int binning) =>
            string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(hostTargetId)
                ? null
                : $"{profileId}|{hostTargetId.Trim()}|{filterName}|{Math.Max(1, binning)}";

        /// <summary>The file's entries; null when it is missing or unreadable.</summary>
        private static JObject Read(string folder) {
            try {
                var path = Path.Combine(folder, FileName);
                return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) as JObject : null;
            } catch (Exception) {
                return null;
            }
        }
    }
}
