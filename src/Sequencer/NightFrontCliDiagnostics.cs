using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// Diagnosing a wrong observation window or a not-feasible night means asking
    /// the CLI what it did and why. The CLI's stderr carries WARN diagnostics even
    /// on success; this surfaces them as NINA warnings, and the plan's structured
    /// diagnostics as info lines.
    /// </summary>
    internal static class NightFrontCliDiagnostics {
        internal const int MaxLines = 50;
        internal const int MaxLineChars = 300;
        internal const string WarnPrefix = "WARN:";

        // Test sinks; production logs via NINA's Logger.
        internal static Action<string> TestInfoSink;
        internal static Action<string> TestWarningSink;

        /// <summary>
        /// Logs the plan's structured diagnostics as info lines and the CLI's
        /// stderr as warnings. Never throws: diagnostics must not be able to turn
        /// a successful import or a successful maintenance run into a failure.
        /// </summary>
        internal static void Log(NightFrontPlanResult result, string stdErr, string subject,
                                 Action<string> logInfo = null, Action<string> logWarning = null) {
            try {
                // An explicit sink wins over a test sink, which wins over NINA's Logger.
                logInfo ??= TestInfoSink ?? ((m) => Logger.Info(m));
                logWarning ??= TestWarningSink ?? ((m) => Logger.Warning(m));

                // A null result or null diagnostics logs no info lines, but stderr warnings are
                // still processed.
                foreach (string line in Bounded(result?.Diagnostics ?? Array.Empty<string>())) {
                    logInfo($"NightFront: {subject}: {line}");
                }
                foreach (string line in Bounded(WarnLines(stdErr))) {
                    logWarning($"NightFront: {subject}: CLI {line}");
                }
            } catch (Exception e) {
                // This fallback goes straight to Logger, bypassing the sinks, since a sink may be
                // what threw.
                Logger.Warning($"NightFront: could not log the CLI's diagnostics: {e.Message}");
            }
        }

        // ---- INFO action line -------------------------------------------------
        // One line with the command that ran and, when a plan came back, what the
        // CLI chose.
        internal static string DescribeRun(string subject, string cliPath, IEnumerable<string> arguments, NightFrontPlanResult result) {
            string command = string.Join(" ", new[] { cliPath }.Concat(arguments ?? Array.Empty<string>()).Select(QuoteArgument));
            string line = $"NightFront: {subject} ran: {command}";
            if (result == null) {
                return line;
            }

            var picked = new List<string>();
            // A CLI may omit the field, so absence is "unknown", never a claim.
            if (!string.IsNullOrEmpty(result.SelectionMode)) {
                picked.Add($"selection {result.SelectionMode}");
            }
            if (result.Utilization.HasValue) {
                // Invariant culture keeps the decimal point stable across locales; "0.####" prints
                // 0.75 as "0.75" and 1 as "1".
                picked.Add($"utilization {result.Utilization.Value.ToString("0.####", CultureInfo.InvariantCulture)}");
            }
            if (result.Quality.HasValue) {
                picked.Add($"quality {result.Quality.Value.ToString("0.####", CultureInfo.InvariantCulture)}");
            }
            // With no chosen fields known, the line stays a bare command with no empty "chose:"
            // suffix.
            return picked.Count > 0 ? $"{line} — chose: {string.Join(", ", picked)}" : line;
        }

        internal static void LogRun(string subject, string cliPath, IEnumerable<string> arguments, NightFrontPlanResult result = null, Action<string> logInfo = null) {
            try {
                logInfo ??= TestInfoSink ?? ((m) => Logger.Info(m));
                logInfo(DescribeRun(subject, cliPath, arguments, result));
            } catch (Exception e) {
                Logger.Warning($"NightFront: could not log the CLI command: {e.Message}");
            }
        }

        private static string QuoteArgument(string arg) {
            // Empty arguments are quoted too, so they still show up in the logged command instead
            // of vanishing between spaces.
            return !string.IsNullOrEmpty(arg) && !arg.Any(char.IsWhiteSpace) ? arg : $"\"{arg}\"";
        }

        /// <summary>The CLI's stderr lines carrying a WARN diagnostic, trimmed.</summary>
        internal static IReadOnlyList<string> WarnLines(string stdErr) {
            if (string.IsNullOrEmpty(stdErr)) {
                return Array.Empty<string>();
            }
            // Splitting on '\n' and trimming also strips a trailing '\r', so CRLF output matches
            // the prefix the same way.
            return stdErr.Split('\n')
                         .Select((l) => l.Trim())
                         .Where((l) => l.StartsWith(WarnPrefix, StringComparison.Ordinal))
                         .ToList();
        }

        /// <summary>
        /// Drops blank lines, truncates over-long ones, and caps the count so a
        /// pathological diagnostic set can't flood the NINA log.
        /// </summary>
        internal static IReadOnlyList<string> Bounded(IEnumerable<string> lines) {
            var kept = lines
                .Where((l) => !string.IsNullOrWhiteSpace(l))
                .Select((l) => l.Length <= MaxLineChars ? l : l.Substring(0, MaxLineChars - 1) + "…")
                .ToList();
            if (kept.Count <= MaxLines) {
                return kept;
            }
            // The last slot goes to the summary line, so the total stays at MaxLines. Example: 80
            // kept lines give 49 shown plus "… and 31 more".
            int omitted = kept.Count - (MaxLines - 1);
            return kept.Take(MaxLines - 1).Append($"… and {omitted} more line(s) not shown.").ToList();
        }
    }
}
