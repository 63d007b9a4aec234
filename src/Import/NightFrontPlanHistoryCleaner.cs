/*
 * Finds and deletes expired JSON files in a plan folder and in its replan history folder.
 * FindExpired picks three kinds: plan files whose name holds a yyyy-MM-dd date before the cutoff,
 * transient CLI artifacts last written before the current observing night began, and history
 * copies, dated by their leading yyyyMMdd-HHmmss stamp or else by a date in the name. Protected
 * sidecars are skipped, and the one protectPath is removed from the result. Clean deletes what
 * FindExpired returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Deletes plan files older than the retention period by the date in their name, transient
    /// last-session files written before the current observing night, and archived replan copies
    /// by their own stamp.
    /// </summary>
    public static class NightFrontPlanHistoryCleaner {
        /// <summary>
        /// Takes the first yyyy-MM-dd token anywhere in the name; a token that is not a valid
        /// calendar date fails to parse, and the file is left alone.
        /// </summary>
        private static readonly Regex PlanDateToken = new Regex(@"\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);
        private static readonly Regex ReplanHistoryStamp = new Regex(@"^(\d{8}-\d{6})_", RegexOptions.Compiled);

        public static IReadOnlyList<string> FindExpired(
            string folder,
            DateTime now,
            int retentionDays,
            string protectPath = null) {
            // Zero or negative retention turns off all cleaning, including transient artifacts and
            // history copies.
            if (retentionDays <= 0 || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return Array.Empty<string>();

            // Plan dates are date-only, so with retention 7 a file dated exactly 7 days before
            // today equals the cutoff and is kept, while one dated 8 days before is expired.
            var cutoff = now.Date.AddDays(-retentionDays);
            var protectedFullPath = SafeFullPath(protectPath);
            var night = NightFrontMetadataPaths.ObservingNight(now);
            var nightStart = night.StartUtc;
            var found = new List<string>();
            foreach (var file in Directory.EnumerateFiles(folder, "*.json")) {
                if (NightFrontMetadataPaths.IsProtectedSidecar(file)) continue;
                // The CLI's transient last-session artifacts expire once written before the
                // start of the current observing night.
                if (NightFrontMetadataPaths.IsTransientCliArtifact(file)) {
                    // Transient artifacts are judged only by write time; the continue keeps any
                    // date in their name from being checked.
                    if (WrittenBefore(file, nightStart)) found.Add(file);
                    continue;
                }
                if (!TryGetPlanDate(Path.GetFileName(file), out var planDate)) continue;
                if (planDate < cutoff) found.Add(file);
            }

            var historyFolder = NightFrontMetadataPaths.GetReplanHistoryFolder(folder);
            if (Directory.Exists(historyFolder)) {
                foreach (var file in Directory.EnumerateFiles(historyFolder, "*.json")) {
                    if (!TryGetArchiveDate(Path.GetFileName(file), out var archiveDate)) continue;
                    if (archiveDate < cutoff) found.Add(file);
                }
            }

            // Compared as full paths, case-insensitively, so a relative or differently cased
            // protectPath still shields its file.
            if (protectedFullPath != null) {
                found.RemoveAll(f => string.Equals(SafeFullPath(f), protectedFullPath, StringComparison.OrdinalIgnoreCase));
            }

            return found;
        }

        /// <summary>
        /// Returns how many files were actually deleted; a failed delete is logged and the
        /// remaining files are still tried.
        /// </summary>
        public static int Clean(string folder, DateTime now, int retentionDays, string protectPath = null) {
            var deleted = 0;
            foreach (var file in FindExpired(folder, now, retentionDays, protectPath)) {
                try {
                    File.Delete(file);
                    deleted++;
                } catch (Exception ex) {
                    Logger.Warning("NightFront: could not delete expired plan file '" + file + "': " + ex.Message);
                }
            }
            return deleted;
        }

        private static bool TryGetPlanDate(string fileName, out DateTime date) {
            date = default;
            var match = PlanDateToken.Match(fileName);
            return match.Success
                && DateTime.TryParseExact(match.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date);
        }

        private static bool TryGetArchiveDate(string fileName, out DateTime date) {
            var match = ReplanHistoryStamp.Match(fileName);
            if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd-HHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
                // The time of day is dropped so archive copies compare by day against the same
                // cutoff as plan files.
                date = date.Date;
                return true;
            }

            return TryGetPlanDate(fileName, out date);
        }

        private static bool WrittenBefore(string file, DateTime nightStartUtc) {
            try {
                return File.GetLastWriteTimeUtc(file) < nightStartUtc;
            } catch (Exception) {
                // A file whose write time cannot be read is kept.
                return false;
            }
        }

        private static string SafeFullPath(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return Path.GetFullPath(path); } catch (Exception) { return null; }
        }
    }
}
