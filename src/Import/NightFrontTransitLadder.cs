/*
 * Picks the exposure for a transit window by shooting test frames and reading the host star's
 * peak, and the plan's comparison stars' peaks, as fractions of full scale against a ceiling.
 * RunAsync cleans the listed exposures and the ceiling, ChooseStart picks the first exposure, and
 * then one of two searches runs: PredictAsync stays on listed exposures when they must match the
 * dark library, and SolveAsync scales freely between the camera's limits. Every frame passes
 * through ShootAsync, which stores the peaks in a rung and updates one shared Comparisons object.
 * That object decides which comparisons count toward the governing peak and can drop comparisons
 * that are clipped at the shortest exposure, after which earlier rungs are judged again. Fill then
 * copies the result and sorts the comparison names into reporting lists, which Describe,
 * DescribeComparisons and ComparisonStatus turn into status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Import;

public static class NightFrontTransitLadder
{
    /// <summary>
    /// Used only when neither the seed, nor a remembered value, nor any listed exposure within the
    /// cap supplies a start, and then clamped to what the camera can shoot.
    /// </summary>
    public const int DefaultStartSeconds = 10;
    /// <summary>
    /// SolveAsync allows this many frames plus one, plus at most one more for a comparison probe;
    /// PredictAsync has no frame limit and stops when the ladder runs out.
    /// </summary>
    public const int MaxVerifyFrames = 4;
    /// <summary>
    /// A peak at or above this fraction is treated as clipped: PredictAsync jumps straight to the
    /// shortest shorter exposure, SolveAsync at least halves the exposure, and it marks the
    /// comparisons worth probing.
    /// </summary>
    public const double SaturatedFraction = 0.98;
    /// <summary>
    /// PredictAsync only tries an exposure whose predicted peak stays below this share of the
    /// ceiling, e.g. under 0.665 for a 0.7 ceiling.
    /// </summary>
    public const double PredictionHeadroom = 0.95;

    /// <summary>
    /// Scales the part of the peak above the background linearly with exposure time, e.g. peak 0.5,
    /// background 0.1, 10 s to 20 s: 0.1 + 0.4 × 20 / 10 = 0.9.
    /// </summary>
    public static double Predict(double peak, double? background, int fromSeconds, int toSeconds)
    {
        // The background counts as a floor only if it is positive, finite and below the peak;
        // otherwise the whole peak scales, as if there were no sky.
        var floor = background is > 0 and var b && double.IsFinite(b) && b < peak ? b : 0.0;
        // Math.Max keeps a zero or negative source exposure from dividing by zero; it is then
        // treated as 1 s.
        return floor + (peak - floor) * toSeconds / Math.Max(1, fromSeconds);
    }

    /// <summary>
    /// Zero, a negative value or null all mean that the exposure has no cap.
    /// </summary>
    public static int? Cap(int? maxExposureSeconds)
        => maxExposureSeconds is > 0 and var s ? s : null;

    /// <summary>
    /// The seed is tried first, then the remembered value; each one that is refused adds a note
    /// explaining why, and the returned reason joins those notes before the start that was used.
    /// With a seed of 45, a cap of 30, dark matching off and a remembered value of 20, the seed is
    /// refused and the reason reads "the reservation's start 45 s is longer…; started at the
    /// exposure remembered… (20 s)". With dark matching on, the result is always a listed exposure
    /// no longer than the cap.
    /// </summary>
    public static (int Seconds, string Reason) ChooseStart(
        IReadOnlyList<int> ladder, bool matchDarkLibrary, int? remembered, int? seed,
        double cameraMinSeconds, double cameraMaxSeconds, int? maxExposureSeconds = null)
    {
        var cap = Cap(maxExposureSeconds);
        // within[0] is the shortest allowed exposure only because RunAsync passes the ladder
        // sorted in ascending order.
        var within = cap is { } c ? ladder.Where(e => e <= c).ToList() : ladder.ToList();
        // The longest exposure that may be used is the cap or the camera maximum, whichever is
        // smaller.
        var shootable = cap is { } s && s < cameraMaxSeconds ? s : cameraMaxSeconds;
        var notes = new List<string>();

        // Returns null when the value is acceptable. With dark matching on, a value must be on the
        // list; with or without matching, it must not exceed the cap.
        var reject = (int value, string what) =>
        {
            if (matchDarkLibrary && !ladder.Contains(value))
            {
                return $"the {what} {value} s is not one of the exposures this rig lists";
            }
            return cap is { } over && value > over
                ? $"the {what} {value} s is longer than this transit's max exposure ({over} s)"
                : null;
        };

        // The reservation's seed takes priority over the remembered exposure, and non-positive
        // values are ignored.
        if (seed is > 0 and var from)
        {
            var rejected = reject(from, "reservation's start");
            if (rejected is null)
            {
                // A dark-matched start is already a listed value, so it is not clamped; a free
                // start is rounded down to whole seconds and kept within the camera's range.
                return (matchDarkLibrary ? from : ClampWhole(from, cameraMinSeconds, shootable),
                    $"started at the reservation's start exposure ({from} s)");
            }

            notes.Add(rejected);
        }

        if (remembered is > 0 and var mem)
        {
            var rejected = reject(mem, "remembered");
            if (rejected is null)
            {
                return (matchDarkLibrary ? mem : ClampWhole(mem, cameraMinSeconds, shootable),
                    Join(notes, $"started at the exposure remembered for this host, rig and filter ({mem} s)"));
            }

            notes.Add(rejected);
        }

        // The cap check in reject has already filtered both earlier candidates, and within filters
        // this one.
        if (within.Count > 0)
        {
            return (within[0], Join(notes, $"started at the shortest listed exposure ({within[0]} s)"));
        }

        // Reached only when there is no allowed listed exposure, which RunAsync prevents when dark
        // matching is on, so this fallback serves the free search.
        var fixedStart = ClampWhole(DefaultStartSeconds, cameraMinSeconds, shootable);
        return (fixedStart, Join(notes, $"started at {fixedStart} s (nothing remembered and no listed exposure)"));
    }

    /// <summary>
    /// Rejection notes come first and are separated by "; ", so the reason reads in the order the
    /// candidates were tried.
    /// </summary>
    private static string Join(List<string> notes, string tail) =>
        notes.Count == 0 ? tail : string.Join("; ", notes) + "; " + tail;

    /// <summary>
    /// Rounds down to whole seconds within [ceil(min), floor(max)], e.g. 7.9 s with limits 0.001
    /// and 5.5 gives lo 1, hi 5 and a result of 5. A minimum that is not positive or not finite
    /// becomes 1. A maximum below that bound, or one that is not finite, leaves no upper limit. The
    /// result is never below 1.
    /// </summary>
    public static int ClampWhole(double seconds, double cameraMinSeconds, double cameraMaxSeconds)
    {
        var lo = double.IsFinite(cameraMinSeconds) && cameraMinSeconds > 0 ? Math.Ceiling(cameraMinSeconds) : 1.0;
        var hi = double.IsFinite(cameraMaxSeconds) && cameraMaxSeconds >= lo ? Math.Floor(cameraMaxSeconds) : double.MaxValue;
        var whole = Math.Floor(seconds);
        if (whole < lo)
        {
            whole = lo;
        }
        if (whole > hi)
        {
            whole = hi;
        }
        // The cap at int.MaxValue stops the unbounded upper limit from overflowing the cast.
        return (int)Math.Max(1, Math.Min(whole, int.MaxValue));
    }

    /// <summary>
    /// Holds per-comparison state that is shared across every test frame of one run; all arrays are
    /// indexed like names and like each rung's ComparisonPeaks. The flags are only ever set, never
    /// cleared, so what one frame reveals holds for the rest of the run.
    /// </summary>
    private sealed class Comparisons
    {
        /// <summary>
        /// Blank names are replaced by "comparison N", numbered from 1, so every report can name
        /// each star.
        /// </summary>
        private readonly string[] names;
        /// <summary>
        /// Set only by TryDropAtShortest; a dropped comparison no longer counts toward any
        /// governing peak, including those of rungs already shot.
        /// </summary>
        private readonly bool[] dropped;
        /// <summary>
        /// The frame's flag said the comparison itself was found at its position.
        /// </summary>
        private readonly bool[] found;
        /// <summary>
        /// A peak was measured for it, together with a usable host peak, in at least one frame.
        /// </summary>
        private readonly bool[] inFrame;
        // The host star was found at its own position in a frame that had one to measure, so the
        // comparison was measured against it too.
        private readonly bool[] judged;
        // Too close to the host, or outside the stars in it that could not be matched, so what was
        // measured there was not known to belong to it.
        private readonly bool[] reachesHost;
        // The star where the plan said was not as bright as its V said, so not what the comparison
        // was meant to be.
        private readonly bool[] disagrees;
        // Another star was there instead, which is what the comparison is meant to stand beside.
        private readonly bool[] neighborOnly;
        /// <summary>
        /// Set when a drop leaves fewer checked comparisons than EnoughComparisonStars; it is
        /// reported, and the window is still imaged.
        /// </summary>
        private bool shortSet;

        /// <summary>
        /// The fraction of full scale that governing peaks must stay below, already validated by
        /// RunAsync.
        /// </summary>
        public double Ceiling { get; }
        // A target that may only carry a shorter exposure than the plan's own. 
        public int? MaxExposureSeconds { get; }

        public int Count => names.Length;

        public Comparisons(IReadOnlyList<string> names, double ceiling, int? maxExposureSeconds = null)
        {
            this.names = (names ?? Array.Empty<string>())
                .Select((n, i) => string.IsNullOrWhiteSpace(n) ? $"comparison {i + 1}" : n.Trim()).ToArray();
            dropped = new bool[this.names.Length];
            found = new bool[this.names.Length];
            inFrame = new bool[this.names.Length];
            judged = new bool[this.names.Length];
            reachesHost = new bool[this.names.Length];
            disagrees = new bool[this.names.Length];
            neighborOnly = new bool[this.names.Length];
            Ceiling = ceiling;
            MaxExposureSeconds = maxExposureSeconds;
        }

        public void MarkFound(int i) => found[i] = true;
        public void MarkInFrame(int i) => inFrame[i] = true;
        public void MarkJudged(int i) => judged[i] = true;
        public void MarkReachesHost(int i) => reachesHost[i] = true;
        public void MarkDisagrees(int i) => disagrees[i] = true;
        public void MarkNeighborOnly(int i) => neighborOnly[i] = true;

        // Out of the reference but still measured, so they stay visible as well as out of it. A
        // visibly partial set reads as a mistake; one that says why does not.
        private bool SetAside(int i) => reachesHost[i] || disagrees[i];

        // In the reference: found, there to judge, and with a star of its own left to measure. What dropped,
        // missed or failed its own- position check does not decide for what is being imaged.
        private bool Checked(int i) => found[i] && !SetAside(i) && !dropped[i];

        /// <summary>
        /// Brightest peak among the host and the checked comparisons.
        /// A checked comparison that failed, is outside the frame, was dropped, or wasn't found is skipped.
        /// A frame with no usable host star gets null.
        /// </summary>
        public double? Governing(double? host, IReadOnlyList<double?> peaks)
        {
            if (host is not { } best)
            {
                return null;
            }
            for (var i = 0; i < Count; i++)
            {
                // Only checked comparisons can raise the peak above the host's. A peaks list that
                // is null or too short just leaves the extra comparisons out.
                if (Checked(i) && peaks is not null && i < peaks.Count && peaks[i] is { } p && p > best)
                {
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Recomputes from the stored peaks using the current flags, so a rung shot before a drop
        /// can become under afterwards. Only a rung with no host peak and no comparison peaks falls
        /// back to its stored PeakFraction.
        /// </summary>
        public double? Governing(NightFrontTransitRung rung)
            => rung.HostPeak is not null || rung.ComparisonPeaks.Count > 0
                ? Governing(rung.HostPeak, rung.ComparisonPeaks)
                : rung.PeakFraction;

        /// <summary>
        /// An unmeasured rung is never under; callers rely on this to treat a failed frame as a
        /// barrier.
        /// </summary>
        public bool Under(NightFrontTransitRung rung) => Governing(rung) is { } g && g < Ceiling;

        // The host alone is under- the level, so the ladder may climb for the host's sake.
        public bool HostUnder(NightFrontTransitRung rung) =>
            (rung.HostPeak ?? (rung.ComparisonPeaks.Count > 0 ? null : rung.PeakFraction)) is { } host && host < Ceiling;

        /// <summary>
        /// Returns the indexes of checked comparisons whose peak in this rung is at or above the
        /// limit.
        /// </summary>
        private List<int> Over(NightFrontTransitRung rung, double limit) =>
            Enumerable.Range(0, Count)
                .Where(i => Checked(i) && i < rung.ComparisonPeaks.Count
                            && rung.ComparisonPeaks[i] is { } p && p >= limit)
                .ToList();

        // A comparison measured at or over full-scale even at this frame.
        public bool AnyCheckedClipped(NightFrontTransitRung rung) => Over(rung, NightFrontTransitLadder.SaturatedFraction).Count > 0;

        /// <summary>
        /// Empty when the host itself is over, because then it is the host, not the comparisons,
        /// that keeps the window from being imaged.
        /// </summary>
        public IReadOnlyList<string> OverWhileHostUnder(NightFrontTransitRung rung) =>
            HostUnder(rung) ? Over(rung, Ceiling).Select(i => names[i]).ToList() : Array.Empty<string>();

        // Takes them out of the reference. Reports whether it was.
        public bool TryDropAtShortest(NightFrontTransitRung rung)
        {
            // Dropping comparisons cannot help when the host alone is at or over the ceiling, so
            // nothing is dropped.
            if (rung.HostPeak is { } h && h >= Ceiling)
            {
                return false;
            }
            // Every checked comparison at or over the ceiling is dropped at once, not only the
            // brightest, so a single call leaves this rung under whenever its host is under.
            var over = Over(rung, Ceiling);
            if (over.Count == 0)
            {
                return false;
            }
            foreach (var i in over)
            {
                dropped[i] = true;
            }
            // The count covers all checked comparisons, not only those in this frame.
            if (Enumerable.Range(0, Count).Count(Checked) < NightFrontComparisonGeometry.EnoughComparisonStars)
            {
                shortSet = true;
            }
            return true;
        }

        /// <summary>
        /// Copies the search result and adds the name lists. Their conditions place each name in
        /// exactly one list: dropped names go only to Dropped, names never measured go to
        /// OutsideFrame, and an in-frame name goes to ReachingHost before Disagreeing, then to
        /// Checked if found, and otherwise to NotFound, BesideAnother or Unjudged.
        /// </summary>
        public NightFrontTransitPick Fill(NightFrontTransitPick pick) => new()
        {
            ChosenSeconds = pick.ChosenSeconds,
            Rungs = pick.Rungs,
            StartReason = pick.StartReason,
            Failure = pick.Failure,
            StoppedAtSetupEnd = pick.StoppedAtSetupEnd,
            MaxExposureSeconds = MaxExposureSeconds,
            ComparisonNames = names,
            ComparisonsChecked = Pick(i => inFrame[i] && Checked(i)),
            ComparisonsDropped = Pick(i => dropped[i]),
            ComparisonSetShort = shortSet,
            ComparisonsOutsideFrame = Pick(i => !inFrame[i] && !dropped[i]),
            ComparisonsReachingHost = Pick(i => inFrame[i] && reachesHost[i] && !dropped[i]),
            ComparisonsDisagreeing = Pick(i => inFrame[i] && disagrees[i] && !reachesHost[i] && !dropped[i]),
            ComparisonsNotFound = Pick(i =>
                inFrame[i] && judged[i] && !found[i] && !neighborOnly[i] && !SetAside(i) && !dropped[i]),
            ComparisonsBesideAnother = Pick(i =>
                inFrame[i] && judged[i] && !found[i] && neighborOnly[i] && !SetAside(i) && !dropped[i]),
            ComparisonsUnjudged = Pick(i =>
                inFrame[i] && !judged[i] && !found[i] && !SetAside(i) && !dropped[i]),
        };

        /// <summary>
        /// Keeps the names in plan order.
        /// </summary>
        private IReadOnlyList<string> Pick(Func<int, bool> keep) =>
            Enumerable.Range(0, Count).Where(keep).Select(i => names[i]).ToList();
    }

    /// <summary>
    /// Host-only form: it passes no comparison names and wraps each measured peak as a frame's host
    /// peak, so the governing peak is just the host's.
    /// </summary>
    public static Task<NightFrontTransitPick> RunAsync(
        IReadOnlyList<int> listedExposures,
        bool matchDarkLibrary,
        int? remembered,
        int? seed,
        double ceilingFraction,
        double cameraMinSeconds,
        double cameraMaxSeconds,
        Func<int, CancellationToken, Task<double?>> measure,
        Func<bool> setupOver,
        CancellationToken token,
        int? maxExposureSeconds = null)
        => RunAsync(listedExposures, matchDarkLibrary, remembered, seed,
            ceilingFraction, cameraMinSeconds, cameraMaxSeconds, Array.Empty<string>(),
            async (seconds, t) => new NightFrontTransitFrame { HostPeak = await measure(seconds, t) },
            setupOver, token, maxExposureSeconds);

    /// <summary>
    /// Returns a pick holding either a chosen exposure or a Failure, together with every test frame
    /// taken. Cancellation comes out as an exception from ShootAsync before a frame is shot, not as
    /// a Failure.
    /// </summary>
    public static async Task<NightFrontTransitPick> RunAsync(
        IReadOnlyList<int> listedExposures,
        bool matchDarkLibrary,
        int? remembered,
        int? seed,
        double ceilingFraction,
        double cameraMinSeconds,
        double cameraMaxSeconds,
        IReadOnlyList<string> comparisonNames,
        Func<int, CancellationToken, Task<NightFrontTransitFrame>> measureFrame,
        Func<bool> setupOver,
        CancellationToken token,
        int? maxExposureSeconds = null)
    {
        // Non-positive and duplicate exposures are removed and the rest sorted, because
        // ChooseStart and PredictAsync read the first entry as the shortest and step through
        // entries in order.
        var ladder = (listedExposures ?? Array.Empty<int>())
            .Where(e => e > 0)
            .Distinct()
            .OrderBy(e => e)
            .ToList();
        // A ceiling that is not finite or lies outside (0, 1] falls back to 0.7.
        var ceiling = double.IsFinite(ceilingFraction) && ceilingFraction is > 0 and <= 1
            ? ceilingFraction
            : 0.7;
        var cap = Cap(maxExposureSeconds);
        var stars = new Comparisons(comparisonNames, ceiling, cap);
        // Without a callback, the setup never counts as over, so a search only stops on its own
        // rules.
        setupOver ??= () => false;

        // With dark matching on, there is nothing to shoot unless some exposure is listed; these
        // early failures still go through Fill so the comparison names are reported.
        if (matchDarkLibrary && ladder.Count == 0)
        {
            return stars.Fill(new NightFrontTransitPick
            {
                Failure = "\"Transit exposures must match my dark library\" is on and the plan lists no exposure to pick from",
            });
        }

        // Listed exposures longer than the cap are removed here; PredictAsync only ever sees what
        // remains.
        var within = cap is { } c ? ladder.Where(e => e <= c).ToList() : ladder.ToList();
        if (matchDarkLibrary && within.Count == 0)
        {
            return stars.Fill(new NightFrontTransitPick
            {
                Failure = $"every exposure this rig lists ({string.Join(", ", ladder.Select(e => $"{e} s"))}) "
                          + $"is longer than its maximum transit exposure ({cap} s), so the window was not imaged",
            });
        }

        // The raw maximum is passed on, and ChooseStart applies Cap itself.
        var (start, reason) = ChooseStart(ladder, matchDarkLibrary, remembered, seed,
            cameraMinSeconds, cameraMaxSeconds, maxExposureSeconds);

        // All frames share the token and the same Comparisons object, so every measurement updates
        // one set of flags.
        Task<NightFrontTransitRung> shoot(int seconds) => ShootAsync(seconds, stars, measureFrame, token);
        var shootable = cap is { } s && s < cameraMaxSeconds ? s : cameraMaxSeconds;

        // Fill runs after the search finishes, so the reported lists reflect every frame and every
        // drop.
        return stars.Fill(matchDarkLibrary
            ? await PredictAsync(within, start, reason, stars, shoot, setupOver)
            : await SolveAsync(start, reason, stars, cameraMinSeconds, shootable, shoot, setupOver));
    }

    /// <summary>
    /// Turns one measurement into a rung and updates the comparison flags as a side effect; it must
    /// run for each frame so that later Under and Governing calls see those flags.
    /// </summary>
    private static async Task<NightFrontTransitRung> ShootAsync(int seconds, Comparisons stars,
        Func<int, CancellationToken, Task<NightFrontTransitFrame>> measure, CancellationToken token)
    {
        // Checked before every frame, so cancelling stops the search between frames.
        token.ThrowIfCancellationRequested();
        var raw = await measure(seconds, token) ?? new NightFrontTransitFrame();
        // A negative, infinite or NaN host peak counts as not measured.
        var host = raw.HostPeak is { } h && double.IsFinite(h) && h >= 0 ? (double?)h : null;
        var comparisons = new double?[stars.Count];
        for (var i = 0; i < stars.Count; i++)
        {
            var p = raw.ComparisonPeaks is not null && i < raw.ComparisonPeaks.Count ? raw.ComparisonPeaks[i] : null;
            // A comparison peak is kept only when the host was measured in the same frame;
            // otherwise the comparison counts as not in frame for this rung.
            comparisons[i] = host is not null && p is { } c && double.IsFinite(c) && c >= 0 ? (double?)c : null;
            if (comparisons[i] is not null)
            {
                stars.MarkInFrame(i);
                if (!raw.HostStarMissed)
                {
                    // A frame where the host star was missed cannot judge comparisons, so they
                    // stay unjudged unless another frame judges them.
                    stars.MarkJudged(i);
                }
                if (Flag(raw.ComparisonReachesHost, i))
                {
                    stars.MarkReachesHost(i);
                }
                if (Flag(raw.ComparisonDisagrees, i))
                {
                    stars.MarkDisagrees(i);
                }
                if (Flag(raw.ComparisonFound, i))
                {
                    stars.MarkFound(i);
                }
                if (Flag(raw.ComparisonNeighborOnly, i))
                {
                    stars.MarkNeighborOnly(i);
                }
            }
        }

        // UnderCeiling and PeakFraction capture the flags as they stand now; the searches call
        // Comparisons.Under(rung) to pick up later drops.
        var governing = stars.Governing(host, comparisons);
        return new NightFrontTransitRung
        {
            ExposureSeconds = seconds,
            HostPeak = host,
            ComparisonPeaks = comparisons,
            PeakFraction = governing,
            UnderCeiling = governing is { } g && g < stars.Ceiling,
            BackgroundFraction = raw.BackgroundFraction is { } b && double.IsFinite(b) && b >= 0 ? (double?)b : null,
            HostStarMissed = raw.HostStarMissed,
        };
    }

    /// <summary>
    /// A null or short flag list reads as false.
    /// </summary>
    private static bool Flag(IReadOnlyList<bool> flags, int i) => flags is not null && i < flags.Count && flags[i];

    // The predicted exposure is the longest listed one that leaves
    // headroom against the comparison stars too.
    private static async Task<NightFrontTransitPick> PredictAsync(
        List<int> ladder, int start, string reason, Comparisons stars, Func<int, Task<NightFrontTransitRung>> shoot, Func<bool> setupOver)
    {
        // Every frame shot here is added in order, so the pick lists every test frame, repeats
        // included.
        var rungs = new List<NightFrontTransitRung>();
        // Wraps shoot so that recording a rung cannot be skipped.
        Task<NightFrontTransitRung> run(int seconds) { return Run(); async Task<NightFrontTransitRung> Run() { var r = await shoot(seconds); rungs.Add(r); return r; } }

        // With a ceiling of 0.7, candidates must be predicted below 0.665.
        var limit = PredictionHeadroom * stars.Ceiling;
        // The first frame is the start exposure; if it cannot be measured there is no basis for
        // any prediction.
        var current = await run(start);
        if (current.PeakFraction is null)
        {
            return Fail(rungs, reason, $"the {current.ExposureSeconds} s test frame could not be measured");
        }

        NightFrontTransitRung best;
        while (true)
        {
            // best is the longest frame under the ceiling so far; it is recomputed each pass
            // because a drop can turn earlier frames under.
            best = rungs.Where(r => r.PeakFraction is { } p && stars.Under(r))
                .OrderByDescending(r => r.ExposureSeconds).FirstOrDefault();
            // barrier is the shortest exposure already seen over the ceiling or unmeasured;
            // nothing at or above it is tried again.
            var barrier = rungs.Where(r => r.PeakFraction is null || !stars.Under(r))
                .Select(r => r.ExposureSeconds).DefaultIfEmpty(int.MaxValue).Min();

            // Under the ceiling: try the longest listed exposure predicted to stay under it.
            if (stars.Under(current))
            {
                // Predictions start from the longest frame known to be under, even when that is
                // not the current one.
                var basis = best ?? current;
                var peak = stars.Governing(basis)!.Value;
                // As an example, with the ladder 5, 10, 30, 60 and 120 s and a 10 s basis at 0.2
                // with background 0.05, 30 s predicts 0.5 and 60 s predicts 0.95, so only 30 s is
                // tried.
                var toTry = ladder.Where(e => e > basis.ExposureSeconds && e < barrier
                    && rungs.LastOrDefault(r => r.ExposureSeconds == e) is null
                    && Predict(peak, basis.BackgroundFraction, basis.ExposureSeconds, e) < limit).ToList();
                if (toTry.Count == 0)
                {
                    return Chosen(rungs, reason, basis.ExposureSeconds, false);
                }

                // The setup is checked only when a longer frame would be shot, and
                // StoppedAtSetupEnd records that a longer exposure was left untried.
                if (setupOver())
                {
                    return Chosen(rungs, reason, basis.ExposureSeconds, true);
                }
                // The longest candidate is shot, so a correct prediction finishes in one frame.
                current = await run(toTry.Max());
                if (current.PeakFraction is null)
                {
                    return Chosen(rungs, reason, basis.ExposureSeconds, false);
                }
                continue;
            }

            // Over the level on the shortest listed exposure: a clipped
            // comparison there has no shorter exposure to re-take, so it is
            // counted out of the reference instead of taking the window's
            // only exposure with it.
            if (current.ExposureSeconds <= ladder[0])
            {
                // This only fails when the host itself is over or no checked comparison is over,
                // since neither case can be resolved by dropping comparisons.
                if (!stars.TryDropAtShortest(current))
                {
                    return Fail(rungs, reason,
                        $"the shortest listed exposure ({ladder[0]} s) already peaks over the ceiling, "
                        + "so the window was not imaged");
                }

                // After the drop this frame is itself under, so First always finds a rung.
                current = rungs.Where(r => r.PeakFraction is { } p && stars.Under(r))
                    .OrderByDescending(r => r.ExposureSeconds).First();
                continue;
            }

            // Over: step down to a shorter listed exposure predicted to stay under.
            var shorter = ladder.Where(e => e < current.ExposureSeconds).ToList();
            // shorter always holds at least ladder[0], since every frame here is a listed exposure
            // longer than the shortest.
            var governing = stars.Governing(current)!.Value;
            // Once any frame is under, the search steps to the next shorter listed exposure.
            // Otherwise an unclipped peak picks the longest shorter exposure predicted under the
            // limit, and a clipped one goes straight to the shortest. For example, 60 s at 0.9
            // with no background predicts 0.45 at 30 s, so 30 s is next.
            var stepDownSeconds = best is not null
                ? shorter[^1]
                : governing < SaturatedFraction
                ? Math.Max(shorter.Where(e => Predict(governing, current.BackgroundFraction,
                        current.ExposureSeconds, e) < limit).DefaultIfEmpty(shorter[0]).Max(), shorter[0])
                : shorter[0];

            // A listed exposure that was already shot is reused rather than shot again.
            var known = rungs.LastOrDefault(r => r.ExposureSeconds == stepDownSeconds);
            if (known is not null)
            {
                // An earlier frame that now counts as under ends the search at that exposure.
                if (known.PeakFraction is not null && stars.Under(known))
                {
                    return Chosen(rungs, reason, known.ExposureSeconds, false);
                }
                // Stepping down continues from the known over frame, below its exposure.
                current = known;
                continue;
            }
            // An unmeasured step-down frame ends the loop, and the result falls back to best if
            // there is one.
            current = await run(stepDownSeconds);
            if (current.PeakFraction is null)
            {
                break;
            }
        }

        return best is not null
            ? Chosen(rungs, reason, best.ExposureSeconds, false)
            : Fail(rungs, reason, $"the {current.ExposureSeconds} s test frame could not be measured");
    }

    /// <summary>
    /// Without a listed exposure to match, each test frame scales the next
    /// exposure so that its governing peak lands just under the ceiling; a
    /// frame over the ceiling steps shorter, halving when it is at full scale.
    ///
    /// The comparison stars run alongside. Host and comparisons are one frame,
    /// so each step costs one frame however many stars there are: a comparison
    /// over the ceiling while the host is under is dropped at the shortest
    /// exposure, or probed once with an extra frame at the shortest exposure.
    /// </summary>
    private static async Task<NightFrontTransitPick> SolveAsync(
        int start, string reason, Comparisons stars, double cameraMin, double cameraMax,
        Func<int, Task<NightFrontTransitRung>> shoot, Func<bool> setupOver)
    {
        // Every frame is recorded here in order, including the probe frame.
        var rungs = new List<NightFrontTransitRung>();
        var ceiling = stars.Ceiling;
        // Clamping 0 yields the camera's shortest whole-second exposure, at least 1 s.
        var floor = NightFrontTransitLadder.ClampWhole(0, cameraMin, cameraMax);
        var current = start;
        // The default budget is five frames, and the probe adds one.
        var frames = NightFrontTransitLadder.MaxVerifyFrames + 1;
        // Limits the extra probe frame to one per run.
        var probed = false;
        NightFrontTransitRung? lastUnder = null;

        for (var frame = 0; frame < frames; frame++)
        {
            var raw = await shoot(current);
            rungs.Add(raw);
            if (raw.PeakFraction is null)
            {
                return lastUnder is not null
                    ? Chosen(rungs, reason, lastUnder.ExposureSeconds, false)
                    : Fail(rungs, reason, $"the {raw.ExposureSeconds} s test frame could not be measured");
            }

            // basis is the frame the next exposure is scaled from; it only differs from raw after
            // a drop at the floor.
            var basis = raw;
            // A host past the level even at the shortest exposure is not one a shorter one can fix.
            if (!stars.Under(raw) && current <= floor && !stars.HostUnder(raw))
            {
                return Fail(rungs, reason, $"the camera's shortest exposure ({floor} s) already peaks over the ceiling, "
                                           + "so the window was not imaged");
            }

            // The host is under and a comparison is over. At the camera's
            // shortest exposure the comparison is dropped and the longest
            // frame under the ceiling is read instead; otherwise, once, an
            // extra frame at the shortest exposure is spent to probe it.
            if (!stars.Under(raw) && stars.HostUnder(raw))
            {
                // At the floor no shorter frame exists, so the clipped comparisons are dropped
                // instead. The host is known to be under here, so the drop happens, raw becomes
                // under, and First finds a rung.
                if (current <= floor)
                {
                    stars.TryDropAtShortest(raw);
                    // The longest under frame may be an earlier, longer one that the drop has just
                    // turned under.
                    basis = rungs
                        .Where(stars.Under)
                        .OrderByDescending(r => r.ExposureSeconds)
                        .First();
                }
                else if (!probed && stars.AnyCheckedClipped(raw))
                {
                    // A clipped comparison above the floor is probed once at the floor, so that if
                    // it is still over there it can be dropped.
                    probed = true;
                    // Adds one frame to the budget so the probe does not use up a verification
                    // frame.
                    frames++;
                    current = floor;
                    continue;
                }
            }

            // The next exposure is scaled to the governing peak.
            var under = stars.Under(basis);
            var governing = stars.Governing(basis)!.Value;
            if (under)
            {
                lastUnder = basis;
            }
            // Scales exposure by ceiling over peak, with a 0.1 % margin, e.g. 10 s at 0.35 with a
            // 0.7 ceiling gives 19.98 s and then 19 s. A zero peak jumps straight to the camera
            // maximum.
            var scaled = governing > 0
                ? ClampWhole(basis.ExposureSeconds * ceiling / governing * 0.999, cameraMin, cameraMax)
                : ClampWhole(cameraMax, cameraMin, cameraMax);
            if (!under)
            {
                // Past the level, the prediction gets a chance to rescue the
                // frame; a full-scale measurement starts that chance much
                // shorter, since its clip could be anywhere upstream of what
                // was measured.
                var clipped = governing >= SaturatedFraction;
                // A clipped peak at least halves the exposure, e.g. 60 s at 0.99 with a 0.7
                // ceiling scales to 42 s, but 30 s is used.
                var stepDown = clipped ? Math.Min(scaled, current / 2) : scaled;
                // Each over frame shortens the exposure by at least 1 s, and never below the
                // floor, where the next pass either fails or drops comparisons.
                current = Math.Max(floor, Math.Min(stepDown, current - 1));
                continue;
            }

            // The search ends once scaling would not lengthen the exposure, so the result is the
            // longest frame measured under the ceiling.
            if (scaled <= basis.ExposureSeconds || setupOver())
            {
                // StoppedAtSetupEnd is true only when the setup ended while a longer exposure was
                // still due.
                return Chosen(rungs, reason, basis.ExposureSeconds,
                    setupOver() && scaled > basis.ExposureSeconds);
            }
            current = scaled;
        }

        // When the frames run out, the last frame under the ceiling still gives a usable exposure.
        if (lastUnder is not null)
        {
            return Chosen(rungs, reason, lastUnder.ExposureSeconds, false);
        }
        // The failure names comparisons only when the host was under in the last frame, since a
        // host over the ceiling explains the failure by itself.
        var stillOver = stars.OverWhileHostUnder(rungs[^1]);
        return Fail(rungs, reason, stillOver.Count > 0
                                       ? $"comparison star{(stillOver.Count == 1 ? "" : "s")} {List(stillOver)} "
                                         + $"still peaked over the ceiling when the {rungs.Count} test frames "
                                         + "ran out, so the window was not imaged"
                                       : "no test frame peaked under the ceiling");
    }

    /// <summary>
    /// A pick without a Failure; the caller supplies the exposure.
    /// </summary>
    private static NightFrontTransitPick Chosen(List<NightFrontTransitRung> rungs, string reason, int seconds, bool setupEnded)
        => new() { ChosenSeconds = seconds, Rungs = rungs, StartReason = reason, StoppedAtSetupEnd = setupEnded };

    /// <summary>
    /// A failed pick keeps every rung so that Describe can list what was tried.
    /// </summary>
    private static NightFrontTransitPick Fail(List<NightFrontTransitRung> rungs, string reason, string why)
        => new() { Rungs = rungs, StartReason = reason, Failure = why };

    /// <summary>
    /// Joins names as "a, b and c"; a single name comes back unchanged and no names give an empty
    /// string.
    /// </summary>
    private static string List(IEnumerable<string> names)
    {
        var all = names.ToList();
        return all.Count > 1 ? string.Join(", ", all.Take(all.Count - 1)) + " and " + all[^1] : string.Concat(all);
    }

    /// <summary>
    /// Builds one status line: a title with the ceiling and cap, the outcome, each test frame, the
    /// start reason, the comparison summary and, when there is one, the host note.
    /// </summary>
    public static string Describe(
        NightFrontTransitPick pick, string hostLabel, string filterName, double ceilingFraction,
        string comparisonNote = null, string hostNote = null)
    {
        // Rounds to a whole percent with the invariant culture, e.g. 0.665 becomes "67 %".
        string pct(double f) => (f * 100).ToString("0", CultureInfo.InvariantCulture) + " %";
        var tested = string.Join(", ", pick.Rungs.Select(r =>
        {
            // The frame's peak is the host's own, or the governing value when no host peak was
            // stored.
            var governing = r.HostPeak ?? r.PeakFraction;
            var head = $"{r.ExposureSeconds} s → " + (governing is { } p ? pct(p) : "not measured");
            // Lists the highest comparison peak in each frame, including comparisons that were
            // dropped or never checked.
            var others = r.ComparisonPeaks.Where(c => c is not null).Select(c => c.Value).ToList();
            return others.Count == 0 ? head : head + $" (comparison stars up to {pct(others.Max())})";
        }));
        // The cap clause only appears when the pick carries a maximum exposure.
        var cap = pick.MaxExposureSeconds is { } m ? $", at most {m} s, this transit's max exposure" : "";
        var title = $"Pick transit exposure · {hostLabel} · {filterName} "
                    + $"(ceiling {pct(ceilingFraction)} of full scale{cap})";
        // A failure also states that the window's exposures were skipped.
        var outcome = pick.Succeeded
            ? $"{pick.ChosenSeconds} s chosen"
              + (pick.StoppedAtSetupEnd ? " (the setup shoulder ended before a longer exposure was tried)" : "")
            : "stopped — " + pick.Failure + ". The window's exposures were skipped; nothing saturated was imaged";
        // An empty host part adds nothing, not even a space.
        var host = DescribeHost(pick, hostNote);
        return $"{title}: {outcome}. Test frames: {(tested.Length == 0 ? "none" : tested)}. "
               + $"{Capitalize(pick.StartReason)}. {DescribeComparisons(pick, comparisonNote)}" +
               (host.Length == 0 ? "" : " " + host);
    }

    /// <summary>
    /// The host note, and the test frames in which the host star was not found at its own position.
    /// Empty when nothing is to say about it.
    /// </summary>
    public static string DescribeHost(NightFrontTransitPick pick, string hostNote = null)
    {
        // Either part may be absent, and with neither the result is empty.
        var notes = new List<string>();
        if (!string.IsNullOrWhiteSpace(hostNote))
        {
            // Trims trailing periods and adds a single one, so a note that already ends in a
            // period is not doubled.
            notes.Add(Capitalize(hostNote.Trim().TrimEnd('.')) + ".");
        }
        // With no rungs nothing is missed, so no host sentence is added.
        var missed = pick.Rungs.Where(r => r.HostStarMissed).ToList();
        if (missed.Count > 0)
        {
            // A miss in every frame is reported as "in any test frame"; otherwise the frames are
            // named, with "frames" used for more than one.
            var where = missed.Count == pick.Rungs.Count
                ? "in any test frame"
                : "in the " + List(missed.Select(r => $"{r.ExposureSeconds} s")) + " test frame"
                  + (missed.Count == 1 ? "" : "s");
            notes.Add($"Host star not found at its own position {where}, so the brightest star in the middle "
                      + $"of the frame was read as the host{(missed.Count == pick.Rungs.Count ? "" : " there")}.");
        }
        return string.Join(" ", notes);
    }

    /// <summary>
    /// What the cross-check did with the plan's comparison stars, in one line the status can carry.
    /// </summary>
    public static string DescribeComparisons(NightFrontTransitPick pick, string comparisonNote = null)
    {
        // Without comparison names, the note explains why, falling back to "the plan carries
        // none".
        var total = pick.ComparisonNames.Count;
        if (total == 0)
        {
            return "Comparison stars not checked: " + (comparisonNote ?? "the plan carries none") + ".";
        }

        var parts = new List<string>();
        // The first part is always present and counts the checked comparisons against the plan's
        // total.
        parts.Add(pick.ComparisonsChecked.Count == 0
            ? $"none of the {total} comparison stars could be checked"
            : $"{pick.ComparisonsChecked.Count} of {total} checked ({List(pick.ComparisonsChecked)})");
        if (pick.ComparisonsDropped.Count > 0)
        {
            // The remaining count is the checked list, which drops have already reduced.
            parts.Add($"dropped {List(pick.ComparisonsDropped)} — over the ceiling even at the shortest exposure; "
                      + $"{pick.ComparisonsChecked.Count} remain"
                      + (pick.ComparisonSetShort
                          ? $", fewer than the {NightFrontComparisonGeometry.EnoughComparisonStars} a comparison set "
                            + "needs, so the window is imaged with a short comparison set"
                          : ""));
        }
        if (pick.ComparisonsOutsideFrame.Count > 0)
        {
            parts.Add("outside the frame: " + List(pick.ComparisonsOutsideFrame));
        }
        if (pick.ComparisonsReachingHost.Count > 0)
        {
            parts.Add("too close to the host to measure apart from it, so not checked: "
                      + List(pick.ComparisonsReachingHost));
        }
        if (pick.ComparisonsDisagreeing.Count > 0)
        {
            parts.Add("the star where expected is not as bright as its V says (beyond "
                      + $"±{NightFrontStarPeak.BrightnessAgreementMag.ToString("0.0", CultureInfo.InvariantCulture)} mag "
                      + $"against the host), so not checked: {List(pick.ComparisonsDisagreeing)}");
        }
        if (pick.ComparisonsNotFound.Count > 0)
        {
            parts.Add("not found where expected, so not checked: " + List(pick.ComparisonsNotFound));
        }
        if (pick.ComparisonsBesideAnother.Count > 0)
        {
            parts.Add("no star at its own position, only another star near it, so not checked: "
                      + List(pick.ComparisonsBesideAnother));
        }
        if (pick.ComparisonsUnjudged.Count > 0)
        {
            parts.Add("the host star was not found at its own position, so there was nothing to check these "
                      + "against: " + List(pick.ComparisonsUnjudged));
        }
        // Parts follow the order of the reporting lists and are separated by "; ".
        var line = "Comparison stars: " + string.Join("; ", parts) + ".";
        // A blank note is left out, and a given one is capitalised with exactly one final period.
        return string.IsNullOrWhiteSpace(comparisonNote) ? line : line + " " + Capitalize(comparisonNote.TrimEnd('.')) + ".";
    }

    /// <summary>What joins the autofocus, the guiding and the solves in the idle line.</summary>
    public static string ComparisonStatus(NightFrontTransitPick pick)
    {
        // && binds tighter than ||, so this reads as no comparisons at all, or none checked and
        // none dropped.
        if (pick.ComparisonNames.Count == 0 || pick.ComparisonsChecked.Count == 0 && pick.ComparisonsDropped.Count == 0)
        {
            return "comparison stars not checked";
        }
        // "star" is pluralised for every count except 1, so zero checked reads "0 comparison stars
        // checked".
        var head = $"{pick.ComparisonsChecked.Count} comparison star{(pick.ComparisonsChecked.Count == 1 ? "" : "s")} checked";
        return pick.ComparisonsDropped.Count > 0
            ? head + "; dropped " + List(pick.ComparisonsDropped) + " (saturated at the shortest exposure)"
              + (pick.ComparisonSetShort ? "; comparison set short" : "")
            : head;
    }

    /// <summary>
    /// Capitalises only the first character and leaves null or empty input unchanged.
    /// </summary>
    private static string Capitalize(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
