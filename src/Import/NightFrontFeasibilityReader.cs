using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// Reads the <c>nightfront_feasibility.json</c> report that NightFront's Active
/// Queue app writes.
///
/// Deliberately tolerant: every field is optional, and a report that parses
/// but carries only part of the picture still produces a (partial) judgment.
/// A missing or unreadable file returns <c>null</c>.
/// </summary>
public static class NightFrontFeasibilityReader {
    /// <summary>
    /// Returns null for a blank path or a file that does not exist, the same as for one that fails
    /// to parse, so callers treat every unreadable report alike.
    /// </summary>
    public static Report Read(string reportPath) {
        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath)) {
            return null;
        }

        JObject root;
        try {
            // Any parse or read failure is logged and turned into null rather than thrown, so a
            // bad report never stops the session.
            root = JObject.Parse(File.ReadAllText(reportPath));
        } catch (Exception ex) {
            Logger.Warning(
                "NightFront: could not parse the feasibility report '" + reportPath + "': " + ex.Message);
            return null;
        }

        // Status and NightDate fall back to empty strings, so a status switch never sees null;
        // Message stays null when absent.
        Report result = new() {
            Status = (string)root["status"] ?? string.Empty,
            NightDate = (string)root["nightDate"] ?? string.Empty,
            Message = (string)root["message"]
        };

        // movingTargets is optional: an absent array is simply no moving-target
        // line, and non-string entries are skipped rather than failing the whole
        // report.
        JArray movingTargets = root["movingTargets"] as JArray;
        result.MovingTargets = movingTargets == null
            ? Array.Empty<string>()
            : movingTargets.Where(t => t.Type == JTokenType.String).Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

        // A siteSource or siteId of any non-string type is dropped to null instead of being
        // converted.
        result.SiteSource = root["siteSource"]?.Type == JTokenType.String ? (string)root["siteSource"] : null;
        result.SiteId = root["siteId"]?.Type == JTokenType.String ? (string)root["siteId"] : null;
        // Plain strings, carried as-is.
        JArray siteNotes = root["siteNotes"] as JArray;
        result.SiteNotes = siteNotes == null
            ? Array.Empty<string>()
            : siteNotes.Where(t => t.Type == JTokenType.String).Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

        JArray targets = root["targets"] as JArray;
        if (targets == null) {
            // A report with no targets array still returns its status, moving-target and site
            // lines.
            return result;
        }

        // Entries that are not objects, or have no usable name, are skipped rather than failing
        // the report.
        foreach (JObject entry in targets.OfType<JObject>()) {
            string name = (string)entry["name"];
            if (string.IsNullOrWhiteSpace(name)) {
                continue;
            }

            // Each blocked filter is cast to string, so a non-string entry that cannot be
            // converted would throw here, outside the parse try block.
            string[] blockedFilters = entry["blockedFilters"] is JArray bf
                ? bf.Select(f => (string)f).Where(f => !string.IsNullOrWhiteSpace(f)).ToArray()
                : Array.Empty<string>();

            // Keyed by the normalized name, so two entries that normalize alike leave only the
            // last; Name keeps the spelling from the file.
            result.Targets[NightFrontTargetNames.Normalize(name)] = new TargetFeasibility {
                Name = name,
                Schedulable = (bool?)entry["schedulable"] ?? true,
                Reason = (string)entry["reason"] ?? "NONE",
                FeasibleSeconds = (long?)entry["feasibleSeconds"] ?? 0,
                BestUninterruptedSeconds = (long?)entry["bestUninterruptedSeconds"] ?? 0,
                MinimumImagingMinutes = (int?)entry["minimumImagingMinutes"] ?? 0,
                MeetsMinimumImagingTime = (bool?)entry["meetsMinimumImagingTime"] ?? true,
                Contested = (bool?)entry["contested"] ?? false,
                BlockedFilters = blockedFilters
            };
        }

        return result;
    }

    /// <summary>
    /// What to say about a report that has nothing to diagnose — and <c>null</c>
    /// when it has. A missing report is reported as unreadable.
    /// </summary>
    public static string DescribeNonDiagnosis(Report report) {
        if (report == null) {
            return "Could not read the feasibility report.";
        }

        // Only these three statuses count as having nothing to diagnose; any other status,
        // including empty, returns null and means diagnose the targets.
        switch (report.Status) {
            case "NO_FORECAST": {
                // The report's message is appended as is, so a missing message leaves the sentence
                // ending with a trailing space.
                return "No forecast available, so tonight's sky could not be checked. " + (report.Message ?? string.Empty);
            }
            case "NO_DARK_TIME":
                return "No astronomical darkness tonight.";
            case "NOTHING_TO_PLAN":
                return "Every Active target is already complete.";
        }

        return null;
    }

    /// <summary>One-line summary for the card: how "Check tonight's sky" went.</summary>
    public static string Describe(Report report, DateTime now) {
        // When the report is null, DescribeNonDiagnosis returns a string, so report.Targets is
        // never dereferenced on null here.
        string header =
            DescribeNonDiagnosis(report)
            ?? $"Checked tonight's sky at {now:HH:mm} — {report.Targets.Count} target{(report.Targets.Count == 1 ? "" : "s")} diagnosed.";

        // Whole sentences from the app, one per moving target, joined after the
        // header. Empty when the report's targets are all still.
        IReadOnlyList<string> moving = report?.MovingTargets ?? Array.Empty<string>();
        // Null-conditional access above keeps a null report to the header alone.
        return moving.Count == 0 ? header : header + " " + string.Join(" ", moving.Select(line => EndWithStop(line)));
    }

    /// <summary>The app's sentences may carry no terminator; the card joins them after
    /// its own, so it supplies the full stop rather than gluing two prose lines.</summary>
    private static string EndWithStop(string line) {
        string trimmed = line.Trim();
        // A line already ending in a full stop is kept; any other ending, including "?" or "!",
        // gets a full stop added, so "Comet up" becomes "Comet up.".
        return trimmed.EndsWith(".", StringComparison.Ordinal) ? trimmed : trimmed + ".";
    }

    public class Report {
        public string Status { get; set; } = string.Empty;

        public string NightDate { get; set; } = string.Empty;

        public string Message { get; set; }

        /// <summary>
        /// The app's whole sentences about moving targets, one per entry, shown on
        /// the card after the normal verdict — empty when there are none (or the
        /// file predates the field).
        /// </summary>
        public IReadOnlyList<string> MovingTargets { get; set; } = Array.Empty<string>();

        /// <summary>The app's siteSource token.</summary>
        public string SiteSource { get; set; }

        public string SiteId { get; set; }

        public IReadOnlyList<string> SiteNotes { get; set; } = Array.Empty<string>();

        public IReadOnlyList<string> SiteLines { get {
            // The fallback sentence is handed over for the case where the site source is not one
            // of the config's sites.
            return NightFrontSiteNotes.Lines(SiteNotes, SiteSource, "Checked at NINA's profile location, which is not one of this config's sites.");
        } }

        public bool SiteIsUnlisted { get {
            return NightFrontSiteNotes.IsUnlistedSource(SiteSource);
        } }

        /// <summary>
        /// Keys are the normalized names and are compared ordinally, so lookups must normalize the
        /// name first.
        /// </summary>
        public Dictionary<string, TargetFeasibility> Targets { get; } = new(StringComparer.Ordinal);
    }

    public class TargetFeasibility {
        public string Name { get; set; }

        public bool Schedulable { get; set; }

        public string Reason { get; set; } = "NONE";

        public long FeasibleSeconds { get; set; }

        public long BestUninterruptedSeconds { get; set; }

        public int MinimumImagingMinutes { get; set; }

        public bool MeetsMinimumImagingTime { get; set; }

        public bool Contested { get; set; }

        public IReadOnlyList<string> BlockedFilters { get; set; } = Array.Empty<string>();

        /// <summary>The one-line verdict shown under a target's name in the plan list.</summary>
        public string Caption() {
            // An unschedulable target shows only its reason; unknown reason codes fall to the
            // generic text.
            if (!Schedulable) {
                return Reason switch {
                    "ALTITUDE" => "never high enough tonight",
                    "MOON" => "too close to the moon tonight",
                    "ALTITUDE_AND_MOON" => "high, or clear of the moon, but never both at once",
                    "NO_DEMAND" => "nothing left to shoot",
                    "OUTSIDE_WINDOW" => "outside its date window tonight",
                    "CYCLE_UNITS_APART" => "its cycle's filters are never imageable together tonight",
                    _ => "not imageable tonight"
                };
            }

            // Seconds to hours with one decimal, so 5400 s reads "imageable 1.5 h".
            double feasibleHours = FeasibleSeconds / 3600.0;
            string caption = $"imageable {feasibleHours:0.0} h";

            // Contested takes precedence, and blocked filters are then not listed; 2700 s best
            // uninterrupted shows as "best 45 min".
            if (Contested) {
                double best = BestUninterruptedSeconds / 60.0;
                caption += $", but never {MinimumImagingMinutes} min unbroken (best {best:0} min)";
            } else if (BlockedFilters.Count > 0) {
                caption += " · blocked: " + string.Join(", ", BlockedFilters);
            }

            return caption;
        }
    }
}
