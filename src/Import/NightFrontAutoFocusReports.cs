/*
 * Finds the autofocus report JSON that belongs to a given run and reduces it to a
 * NightFrontAutoFocusReportSummary. TryRead converts the run time to UTC and then to local time in
 * the chosen zone. Candidates keeps the *.json files whose name starts with a local stamp within
 * NameTolerance, nearest first. Each candidate is parsed, and the first one whose Timestamp equals
 * the run to the tick is summarized. Any failure along the way yields null rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NINA.Core.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import;

public static class NightFrontAutoFocusReports
{
    /// <summary>
    /// File names carry only local whole seconds, so a name can sit up to five seconds either side
    /// of the run; a run at 21:04:07 local accepts stamps from 21:04:02 through 21:04:12.
    /// </summary>
    public static readonly TimeSpan NameTolerance = TimeSpan.FromSeconds(5);

    /// <summary>
    /// If any one of these keys is present, Summarize reads the star counts, the fit errors, the
    /// final HFR and the duration; the fit coefficients are read either way.
    /// </summary>
    private static readonly string[] HocusFocusKeys =
    [
        "AcceptedStarCountMin",
        "AcceptedStarCountMax",
        "HyperbolicMinimumStdError",
        "HyperbolicLeaveOneOutStdError"
    ];

    /// <summary>
    /// Tries three locations in order: the report directory NINA exposes when it is non-blank and
    /// reading it does not throw, then AutoFocus under the application temp path, then
    /// NINA\AutoFocus under LocalApplicationData.
    /// </summary>
    public static string DefaultFolder()
    {
        try
        {
            var fromNina = global::NINA.WPF.Base.ViewModel.AutoFocus.AutoFocusVM.ReportDirectory;
            if (!string.IsNullOrWhiteSpace(fromNina))
            {
                return fromNina;
            }
        }
        catch
        {
        }

        try
        {
            return Path.Combine(global::NINA.Core.Utility.CoreUtil.APPLICATIONTEMPPATH, "AutoFocus");
        }
        catch
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NINA", "AutoFocus");
        }
    }

    public static NightFrontAutoFocusReportSummary? TryRead(string? folder, DateTime runTimestampUtc, TimeZoneInfo? zone = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return null;
            }

            // An Unspecified kind is taken to be UTC already and is not shifted; only a Local kind
            // is converted.
            var utc = runTimestampUtc.Kind == DateTimeKind.Utc
                ? runTimestampUtc
                : runTimestampUtc.Kind == DateTimeKind.Local
                    ? runTimestampUtc.ToUniversalTime()
                    : DateTime.SpecifyKind(runTimestampUtc, DateTimeKind.Utc);

            // Report names are stamped in local wall time, so Candidates must compare against
            // local time; a null zone means the machine's zone.
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(utc, zone ?? TimeZoneInfo.Local);
            // A file whose name is close can still describe a different run, so the exact
            // Timestamp check decides, and nearer names are tried first.
            foreach (var file in Candidates(folder, localTime))
            {
                var report = TryParse(file);
                if (report != null && SameInstant(report, utc))
                {
                    return Summarize(report);
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    internal static IEnumerable<string> Candidates(string folder, DateTime localTime)
    {
        var ranked = new List<(string Path, TimeSpan Gap)>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            var stamp = NameStamp(Path.GetFileName(file));
            if (stamp == null)
            {
                continue;
            }

            var gap = (stamp.Value - localTime).Duration();
            if (gap <= NameTolerance)
            {
                ranked.Add((file, gap));
            }
        }

        // ToList finishes the directory enumeration here, so IO errors surface inside the caller's
        // try.
        return ranked.OrderBy(f => f.Gap).Select(f => f.Path).ToList();
    }

    /// <summary>
    /// Only the first twenty characters are parsed, so any text after the stamp is ignored. The
    /// result has Unspecified kind and is compared as local time; names that are too short or
    /// malformed give null.
    /// </summary>
    internal static DateTime? NameStamp(string? fileName)
    {
        const string stampFormat = "yyyy-MM-dd--HH-mm-ss";
        if (fileName == null || fileName.Length < stampFormat.Length)
        {
            return null;
        }

        return DateTime.TryParseExact(
            fileName[..stampFormat.Length],
            stampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var stamp)
            ? stamp
            : null;
    }

    private static JObject? TryParse(string file)
    {
        try
        {
            // DateParseHandling.None keeps Timestamp as its raw string, so SameInstant can parse
            // it with its own offset rules.
            using var reader = new JsonTextReader(new StreamReader(file)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
            // A root that is valid JSON but not an object, such as an array, gives null and the
            // file is skipped.
            return JToken.ReadFrom(reader) as JObject;
        }
        catch
        {
            return null;
        }
    }

    private static bool SameInstant(JObject report, DateTime utc)
    {
        var timestamp = report["Timestamp"];
        if (timestamp == null || timestamp.Type != JTokenType.String)
        {
            return false;
        }

        // RoundtripKind honours a Z or offset suffix before the UTC conversion; tick equality
        // means even a sub-second difference rejects the file.
        return DateTimeOffset.TryParse((string)timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            && parsed.UtcDateTime.Ticks == utc.Ticks;
    }

    internal static NightFrontAutoFocusReportSummary? Summarize(JObject report)
    {
        var summary = new NightFrontAutoFocusReportSummary();

        if (HocusFocusKeys.Any(k => report[k] != null))
        {
            var countMin = Number(report["AcceptedStarCountMin"]);
            var countMax = Number(report["AcceptedStarCountMax"]);
            // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            summary.StarCountMin = countMin.HasValue ? (int?)Math.Round(countMin.Value) : null;
            summary.StarCountMax = countMax.HasValue ? (int?)Math.Round(countMax.Value) : null;
            summary.FitStdError = Number(report["HyperbolicMinimumStdError"]);
            summary.LooStdError = Number(report["HyperbolicLeaveOneOutStdError"]);
            summary.FinalHfr = Number(report["FinalHFR"]);
            summary.DurationSec = Duration(report["Duration"]);
        }

        var fit = NightFrontVCurveFit.TryRead(report);
        if (fit != null)
        {
            summary.FitKind = fit.Kind;
            summary.FitA = fit.A;
            summary.FitB = fit.B;
            summary.FitC = fit.C;
            summary.FitD = fit.D;
            summary.FitRSquared = fit.RSquared;
        }

        // A report that filled no field counts as no match for the caller.
        return summary.IsEmpty ? null : summary;
    }

    internal static double? Number(JToken? token)
    {
        double value;
        // A null or absent token, a boolean, an object and an array all give null.
        switch (token?.Type)
        {
            case JTokenType.Float:
            case JTokenType.Integer:
                value = token.Value<double>();
                break;
            case JTokenType.String:
                // Strings are accepted in invariant exponent form, so "1.5e3" becomes 1500.
                if (!double.TryParse((string)token!, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return null;
                }
                break;
            default:
                return null;
        }

        // NaN and infinities become null, whether they came from a float token or from a string
        // such as "NaN".
        return double.IsNaN(value) || double.IsInfinity(value) ? null : value;
    }

    /// <summary>
    /// Only TimeSpan-formatted strings count: "00:01:30" gives 90, while a negative span or a
    /// numeric token gives null.
    /// </summary>
    private static double? Duration(JToken? token)
    {
        return token?.Type == JTokenType.String
            && TimeSpan.TryParse((string)token!, CultureInfo.InvariantCulture, out var span)
            && span >= TimeSpan.Zero
                ? span.TotalSeconds
                : null;
    }
}
