using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// One candidate row in the "Transits tonight" panel, with display strings.
    /// </summary>
    public sealed class NightFrontTransitCandidate
    {
        public string PlanetName { get; init; }
        public string HostName { get; init; }
        public double? RaDeg { get; init; }
        public double? DecDeg { get; init; }
        public double? HostVMag { get; init; }
        public double? DepthMmag { get; init; }
        public DateTime? WindowStartUtc { get; init; }
        /// <summary>The daemon's own UTC spelling of the window, copied through
        /// unparsed.</summary>
        public string WindowStartUtcText { get; init; }
        public DateTime? WindowEndUtc { get; init; }
        public DateTime? PredictedMidUtc { get; init; }
        /// <summary>0.0–1.0, fraction of the transit observable from the site.</summary>
        public double? ObservableFraction { get; init; }
        public bool Feasible { get; init; }
        public string ReasonId { get; init; }
        public string Reason { get; init; }
        public string EphemerisSource { get; init; }

        /// <summary>Feasible rows are full-opacity; infeasible ones are shown
        /// dimmed rather than hidden, so the operator can see what was missed
        /// and why.</summary>
        public double RowOpacity => Feasible ? 1.0 : 0.5;

        /// <summary>One-line summary for a row, e.g. "WASP-77 b · 21:40–00:16 UTC
        /// · 100 % · 194 mmag · V 11.0". Depth and host brightness are shown
        /// only for feasible rows; infeasible ones show the reason instead.</summary>
        public string Display
        {
            get
            {
                // Both ends are needed; if either is missing the row says "window unknown" rather
                // than a half range.
                var window = WindowStartUtc is { } start && WindowEndUtc is { } end
                    ? $"{start:HH:mm}–{end:HH:mm} UTC"
                    : "window unknown";
                var parts = new List<string> { PlanetName ?? "?", window };
                if (ObservableFraction is { } frac)
                    parts.Add((frac * 100).ToString("0", CultureInfo.InvariantCulture) + " %");
                if (!Feasible)
                    parts.Add(Reason ?? ReasonId ?? "not feasible");
                else
                {
                    if (DepthMmag is { } depth)
                        parts.Add(depth.ToString("0", CultureInfo.InvariantCulture) + " mmag");
                    if (HostVMag is { } vmag)
                        parts.Add("V " + vmag.ToString("0.0", CultureInfo.InvariantCulture));
                }
                // A missing planet name shows as "?" so that the row keeps its layout.
                return string.Join(" · ", parts);
            }
        }
    }

    /// <summary>One filter choice for the "Transits tonight" panel.</summary>
    public sealed class NightFrontTransitFilter
    {
        public string Name { get; init; }
        /// <summary>
        /// Defaults to empty, not null, so bindings can enumerate it without a check.
        /// </summary>
        public IReadOnlyList<int> ListedExposures { get; init; } = Array.Empty<int>();
    }

    /// <summary>Result of inserting a transit baseline reservation into a
    /// parsed sequence tree.</summary>
    public sealed class NightFrontTransitReserveResult
    {
        public string SequenceJson { get; init; }
        public string Summary { get; init; }
        public string Failure { get; init; }
        /// <summary>Daemon-envelope messages accompanying a successful result.</summary>
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Success depends on the summary's wording; a summary that does not start with exactly
        /// "Reserved " counts as not written, whatever Failure holds.
        /// </summary>
        public bool Wrote => Summary != null && Summary.StartsWith("Reserved ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Outcome of a "Transits tonight" request.
    /// </summary>
    public sealed class NightFrontTransitCandidateReport
    {
        public string Status { get; init; }
        public string Message { get; init; }
        public string NightDate { get; init; }
        public IReadOnlyList<NightFrontTransitCandidate> Candidates { get; init; } = Array.Empty<NightFrontTransitCandidate>();
        public string DefaultFilter { get; init; }
        public IReadOnlyList<NightFrontTransitFilter> Filters { get; init; } = Array.Empty<NightFrontTransitFilter>();
        public IReadOnlyList<int> BaselineMinutesChoices { get; init; } = Array.Empty<int>();
        public int? BaselineMinutes { get; init; }
        /// <summary>Free-text advisories from the daemon envelope.
        /// <see cref="Status"/> answers "what happened"; this answers "why".</summary>
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
        /// <summary>Which observatories the daemon computed for.</summary>
        public string SiteSource { get; init; }
        public string SiteId { get; init; }
    }
}
