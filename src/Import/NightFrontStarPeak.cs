using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// Peak estimates for the star monitor. The host's peak is the brightest star-like pixel
/// of the frame's central half, as a fraction of the full scale. Comparison stars are
/// measured in boxes around their positions.
///
/// The full scale is the declared bit depth, or the whole 16-bit range when the image
/// holds values above that depth.
/// </summary>
public static class NightFrontStarPeak {
    public const double NeighbourShare = 0.25;
    public const double DetectionSigma = 10.0;
    public const double DetectionFloorFraction = 0.002;
    public const double BrightnessAgreementMag = 1.5;
    public const double SearchSizeMultiple = 1.0;
    public const int MinSearchRadiusPx = 4;

    /// <summary>
    /// How far the star-size flood fill may reach from its seed.
    /// </summary>
    private const int MaxStarSizeReachPx = 256;

    /// The flux ratio of a comparison to the host predicted from their magnitudes.
    public static System.Nullable<double> ExpectedRatio(System.Nullable<double> vMag, System.Nullable<double> hostVMag) {
        // Missing, NaN or infinite magnitudes yield no prediction rather than a NaN ratio.
        if (vMag is not double vMagValue || hostVMag is not double hostVMagValue
            || double.IsNaN(vMagValue) || double.IsNaN(hostVMagValue)
            || double.IsInfinity(vMagValue) || double.IsInfinity(hostVMagValue)) return null;
        // A comparison 2.5 mag fainter than the host gives 10^-1 = 0.1. Equal magnitudes give 1.
        return System.Math.Pow(10.0, -0.4 * (vMagValue - hostVMagValue));
    }

    /// Brightness test against the predicted ratio. Both clipped is never judged. An
    /// unclipped comparison against an unclipped host may be too bright or too faint;
    /// against a clipped host only too faint. A clipped comparison may only be too bright.
    internal static bool Disagrees(
        double comparisonSignal, bool comparisonClipped,
        double hostSignal, bool hostClipped, double expectedRatio) {
        // A zero, negative or NaN host signal or expected ratio gives no usable comparison, so the
        // pair is never flagged.
        if (!(hostSignal > 0) || !(expectedRatio > 0) || double.IsNaN(expectedRatio) || double.IsInfinity(expectedRatio)) return false;
        if (comparisonClipped && hostClipped) return false;
        double ratio = comparisonSignal / hostSignal;
        // With 1.5 mag agreement the bracket is 10^0.6, about 3.98. An expected ratio of 0.1 then
        // accepts measured ratios from about 0.025 to 0.398.
        double bracket = System.Math.Pow(10.0, 0.4 * BrightnessAgreementMag);
        bool tooBright = ratio > expectedRatio * bracket;
        bool tooFaint = ratio < expectedRatio / bracket;
        // An unclipped comparison beside a clipped host can only be judged too faint, because the
        // host's true signal is at least what was read. A clipped comparison beside an unclipped
        // host can likewise only be judged too bright.
        if (!comparisonClipped) return hostClipped ? tooFaint : tooBright || tooFaint;
        return tooBright;
    }

    public static double? PeakFraction(ushort[] data, int width, int height, int bitDepth) {
        return MeasureHost(data, width, height, bitDepth)?.Fraction;
    }

    private static (double Fraction, double Signal, bool Clipped, double BackgroundFraction)? MeasureHost(
        ushort[] data, int width, int height, int bitDepth) {
        if (data is null || width < 3 || height < 3 || data.Length < width * height) return null;
        // The central half starts at least one pixel in from every edge so that the neighbour test
        // in BrightestStar stays inside the array.
        int x0 = System.Math.Max(1, width / 4), x1 = System.Math.Min(width - 1, width - width / 4);
        int y0 = System.Math.Max(1, height / 4), y1 = System.Math.Min(height - 1, height - height / 4);
        if (x1 <= x0 || y1 <= y0) return null;
        int background = SampledMedian(data, width, x0, x1, y0, y1);
        var (peak, peakNeighbour, _, _) = BrightestStar(data, width, x0, x1, y0, y1, background);
        var (dataMax, dataMaxCount) = FrameMaximum(data, width * height);
        var fullScale = FullScale(bitDepth, dataMax);
        double backgroundFraction = System.Math.Min(1.0, background / (double)fullScale);
        // With no star-like pixel, the host reads at the background level and is unclipped.
        if (peak < 0) peak = background;
        else if (IsClipped(peak, peakNeighbour, dataMax, dataMaxCount))
            return (1.0, peak - background, true, backgroundFraction);
        return (System.Math.Min(1.0, peak / (double)fullScale), peak - background, false, backgroundFraction);
    }

    /// <summary>
    /// Measures the host and every comparison of one frame. The comparisons are first
    /// read with the outer radius; the stars found there set the search radius, with
    /// which the host's own star (when its position is given) and every comparison are
    /// then measured. A comparison whose box reaches the host's position is never
    /// counted as found, and one off its expected ratio is marked as disagreeing.
    /// </summary>
    public static NightFrontTransitFrame MeasureFrame(
        ushort[] data,
        int width,
        int height,
        int bitDepth,
        IReadOnlyList<(double X, double Y)?> comparisons,
        int boxRadiusPx,
        (double X, double Y)? hostPosition = null,
        IReadOnlyList<double?>? expectedRatios = null,
        (double X, double Y)? hostStarPosition = null,
        double searchSlackPx = 0) {
        var central = MeasureHost(data, width, height, bitDepth);
        var host = central;
        var hostMissed = false;
        int n = comparisons?.Count ?? 0;
        var peaks = new double?[n];
        var found = new bool[n];
        var reachesHost = new bool[n];
        var disagrees = new bool[n];
        var neighborOnly = new bool[n];

        NightFrontTransitFrame Result() => new NightFrontTransitFrame {
            HostPeak = host?.Fraction,
            ComparisonPeaks = peaks,
            ComparisonFound = found,
            ComparisonReachesHost = reachesHost,
            ComparisonDisagrees = disagrees,
            ComparisonNeighborOnly = neighborOnly,
            HostStarMissed = hostMissed,
            BackgroundFraction = central?.BackgroundFraction,
        };

        // A host-star position with a NaN or infinite coordinate is treated as not given.
        var hostStarProvided = hostStarPosition is { X: var hsX, Y: var hsY } && double.IsFinite(hsX) && double.IsFinite(hsY);
        // Without a central reading, or with nothing to measure, the frame returns with only the
        // central values. All comparison arrays stay empty or false.
        if (central is null || (n == 0 && !hostStarProvided))
            return Result();
        var (background, sigma) = FrameBackground(data, width, height);
        var (dataMax, dataMaxCount) = FrameMaximum(data, width * height);
        var fullScale = FullScale(bitDepth, dataMax);
        int outer = System.Math.Max(1, boxRadiusPx);
        BoxReading Box(double x, double y, int r) => MeasureBox(data, width, height, x, y, r, background, sigma, dataMax, dataMaxCount, fullScale);
        var measured = new BoxReading?[n];
        for (int i = 0; i < n; i++)
            if (comparisons![i] is var (cx, cy)) measured[i] = Box(cx, cy, outer);
        // The stars that size the search box: every comparison read at the outer radius,
        // and the host's own star when its position is given.
        var sizingBoxes = measured.ToList();
        if (hostStarProvided)
            sizingBoxes.Add(Box(hostStarPosition!.Value.X, hostStarPosition.Value.Y, outer));
        // The search radius is set once per frame from every sizing star, so the host and all
        // comparisons share one box size.
        var searchRadius = SearchRadiusPx(
            FrameStarSize(data, width, height, background, outer, sizingBoxes), searchSlackPx, outer);
        if (hostStarProvided) {
            // The host's own star replaces the central reading when it is found; a miss is
            // recorded for this frame.
            var hostBox = Box(hostStarPosition!.Value.X, hostStarPosition.Value.Y, searchRadius);
            if (hostBox.Found) host = (hostBox.Fraction, hostBox.Signal, hostBox.Clipped, central.Value.BackgroundFraction);
            else hostMissed = true;
        }
        for (int i = 0; i < n; i++) {
            if (comparisons![i] is not var (cx, cy)) continue;
            // Reach is tested on whole pixel cells, the same flooring MeasureBox uses for the box
            // centre.
            int cellX = (int)System.Math.Floor(cx);
            int cellY = (int)System.Math.Floor(cy);
            // The host sits within the radius the comparison's box itself would reach.
            reachesHost[i] = hostPosition is { X: var hx, Y: var hy } && double.IsFinite(hx) && double.IsFinite(hy)
                && System.Math.Floor(hx) >= cellX - searchRadius && System.Math.Floor(hx) <= cellX + searchRadius
                && System.Math.Floor(hy) >= cellY - searchRadius && System.Math.Floor(hy) <= cellY + searchRadius;
            var fixedApertureComparison = Box(cx, cy, searchRadius);
            peaks[i] = fixedApertureComparison.Fraction;
            // When the host's own star is missed, peaks are still recorded, but no comparison is
            // marked found, neighbour-only or disagreeing.
            if (hostMissed) continue;
            found[i] = fixedApertureComparison.Found;
            // Not found in the search box, but found in the outer-radius box.
            neighborOnly[i] = !fixedApertureComparison.Found && !reachesHost[i]
                && measured[i] is { Found: true };
            // Comparisons that are not found or that reach the host skip the ratio test. The test
            // needs the host reading, which is always set here because central is not null.
            if (!found[i] || reachesHost[i]) continue;
            if (expectedRatios is not null && i < expectedRatios.Count && expectedRatios[i] is { } expected
                && Disagrees(fixedApertureComparison.Signal, fixedApertureComparison.Clipped, host!.Value.Signal, host.Value.Clipped, expected)) {
                // A disagreeing comparison is withdrawn from the found set, not just flagged.
                found[i] = false;
                disagrees[i] = true;
            }
        }
        return Result();
    }

    /// <summary>
    /// How far the carrier is allowed to wander into a search box: its star size plus a
    /// non-negative slack, at least <see cref="MinSearchRadiusPx"/> and at most the outer
    /// radius. With no usable star size it is the outer radius alone.
    /// </summary>
    public static int SearchRadiusPx(double? starSizePx, double slackPx, int outerRadiusPx) {
        int outer = System.Math.Max(1, outerRadiusPx);
        // A missing, NaN, infinite or non-positive size leaves the outer radius unchanged.
        if (starSizePx is not double size || double.IsNaN(size) || double.IsInfinity(size) || size <= 0) return outer;
        var tolerance = double.IsFinite(slackPx) && slackPx > 0 ? slackPx : 0;
        var radius = System.Math.Ceiling(tolerance + SearchSizeMultiple * size);
        // The result is clamped to the outer radius last, so an outer radius below 4 wins over the
        // minimum.
        return (int)System.Math.Min(outer, System.Math.Max(MinSearchRadiusPx, radius));
    }

    /// <summary>
    /// The median star size of the found boxes, preferring the unclipped ones.
    /// </summary>
    private static double? FrameStarSize(ushort[] data, int width, int height, int background, int outer,
        IEnumerable<BoxReading?> boxes) {
        var foundBoxes = boxes.Where(b => b is { Found: true }).Select(b => b!.Value).ToList();
        var unclipped = foundBoxes.Where(b => !b.Clipped).ToList();
        // Clipped stars are used only when no unclipped ones were found, since their flat tops
        // widen the half-maximum extent.
        var sizes = (unclipped.Count > 0 ? unclipped : foundBoxes)
            .Select(b => StarSizePx(data, width, height, b.X, b.Y, background, outer))
            .Where(s => s > 0)
            .OrderBy(s => s)
            .ToList();
        if (sizes.Count == 0) return null;
        // With an even count this takes the upper of the two middle sizes.
        return sizes[sizes.Count / 2];
    }

    /// <summary>
    /// The width of the star at (x, y): the larger extent of the connected pixels at or
    /// above half its peak over the background, within <paramref name="reach"/> of the seed.
    /// </summary>
    internal static int StarSizePx(ushort[] data, int width, int height, int x, int y, int background, int reach) {
        if (data is null || x < 0 || y < 0 || x >= width || y >= height) return 0;
        ushort peak = data[y * width + x];
        if (peak <= background) return 0;
        // Half maximum above background. For example, background 100 and peak 900 give threshold
        // 500.
        double threshold = background + (peak - background) / 2.0;
        // Reach is capped at 256 px, which bounds the flood fill on very bright or saturated
        // regions.
        reach = System.Math.Max(1, System.Math.Min(reach, MaxStarSizeReachPx));
        int minX = x, maxX = x, minY = y, maxY = y;
        var seen = new HashSet<int> { y * width + x };
        var stack = new Stack<(int X, int Y)>();
        stack.Push((x, y));
        while (stack.Count > 0) {
            var (px, py) = stack.Pop();
            minX = System.Math.Min(minX, px);
            maxX = System.Math.Max(maxX, px);
            minY = System.Math.Min(minY, py);
            maxY = System.Math.Max(maxY, py);
            foreach (var (qx, qy) in new[]{
                (px - 1, py),
                (px + 1, py),
                (px, py - 1),
                (px, py + 1)}) {
                if (qx < 0 || qy < 0 || qx >= width || qy >= height ||
                    System.Math.Abs(qx - x) > reach || System.Math.Abs(qy - y) > reach) continue;
                int index = qy * width + qx;
                // HashSet.Add returns false for pixels already visited, so each pixel is pushed at
                // most once.
                if (data[index] >= threshold && seen.Add(index)) stack.Push((qx, qy));
            }
        }
        // Width is the larger of the horizontal and vertical extents. A single pixel gives 1.
        return System.Math.Max(maxX - minX + 1, maxY - minY + 1);
    }

    private readonly record struct BoxReading(double Fraction, double Signal, bool Clipped, bool Found, int X, int Y);

    private static BoxReading MeasureBox(ushort[] data, int width, int height, double cx, double cy, int radius,
        int background, double sigma, ushort dataMax, int dataMaxCount, int fullScale) {
        int cellX = (int)System.Math.Floor(cx);
        int cellY = (int)System.Math.Floor(cy);
        // The box is clamped to one pixel inside the frame for the same neighbour test. The +1
        // makes the exclusive upper bound include cellX + radius.
        int x0 = System.Math.Max(1, cellX - radius), x1 = System.Math.Min(width - 1, cellX + radius + 1);
        int y0 = System.Math.Max(1, cellY - radius), y1 = System.Math.Min(height - 1, cellY + radius + 1);
        // When clamping leaves an empty box, nothing is found and the reading falls back to the
        // background level.
        if (x1 <= x0 || y1 <= y0) return new BoxReading(background / (double)fullScale, 0, false, false, cellX, cellY);
        var (peak, peakNeighbour, peakX, peakY) = BrightestStar(data, width, x0, x1, y0, y1, background);
        if (peak < 0) return new BoxReading(System.Math.Min(1.0, background / (double)fullScale), 0, false, false, cellX, cellY);
        var clipped = IsClipped(peak, peakNeighbour, dataMax, dataMaxCount);
        // A star counts as found only when it rises above the larger of ten noise sigmas and 0.2%
        // of full scale. The floor still applies on a frame with zero spread.
        var found = peak - background >= System.Math.Max(DetectionSigma * sigma, DetectionFloorFraction * fullScale);
        return new BoxReading(clipped ? 1.0 : System.Math.Min(1.0, peak / (double)fullScale), peak - background, clipped, found, peakX, peakY);
    }

    /// <summary>
    /// The peak counts as clipped only when it equals the frame maximum and either its brightest
    /// neighbour sits at the same value or at least two pixels in the frame reach that maximum. A
    /// single pixel at the maximum whose neighbour is lower is treated as unclipped.
    /// </summary>
    internal static bool IsClipped(int peak, int peakNeighbour, ushort dataMax, int dataMaxCount) =>
        peak == dataMax && (peakNeighbour == peak || dataMaxCount >= 2);

    /// <summary>
    /// The brightest pixel above the background whose brightest direct neighbour carries
    /// at least <see cref="NeighbourShare"/> of its signal, so lone hot pixels are skipped.
    /// Peak is -1 when there is none.
    /// </summary>
    private static (int Peak, int Neighbour, int X, int Y) BrightestStar(
        ushort[] data, int width, int x0, int x1, int y0, int y1, int background) {
        int peak = -1, neighbour = -1, peakX = -1, peakY = -1;
        for (int y = y0; y < y1; y++) {
            int row = y * width;
            for (int x = x0; x < x1; x++) {
                ushort value = data[row + x];
                // Pixels at or below the current best or the background are skipped, so a later
                // pixel must be strictly brighter to replace an earlier one. Ties keep the first
                // in row order.
                if (value <= peak || value <= background) continue;
                int above = value - background;
                // The neighbour reads at x-1, x+1 and one row up and down are only in range
                // because callers keep x0, y0 >= 1 and x1, y1 <= size - 1.
                ushort brightestNeighbour = System.Math.Max(
                    System.Math.Max(data[row + x - 1], data[row + x + 1]),
                    System.Math.Max(data[row - width + x], data[row + width + x]));
                if (brightestNeighbour - background >= NeighbourShare * above) {
                    peak = value;
                    neighbour = brightestNeighbour;
                    peakX = x;
                    peakY = y;
                }
            }
        }
        return (peak, neighbour, peakX, peakY);
    }

    private static (ushort Max, int Count) FrameMaximum(ushort[] data, int length) {
        ushort max = 0;
        int count = 0;
        for (int i = 0; i < length; i++) {
            ushort value = data[i];
            if (value > max) {
                max = value;
                count = 1;
            } else if (value == max) {
                count++;
            }
        }
        return (max, count);
    }

    private static int FullScale(int bitDepth, ushort dataMax) {
        // A bit depth outside 1..16 falls back to 16 bits, which also keeps the shift from
        // overflowing.
        int bits = bitDepth > 0 && bitDepth <= 16 ? bitDepth : 16;
        int scale = (1 << bits) - 1;
        // When the data exceed the declared depth, the whole 16-bit range is used, so fractions
        // never pass 1 from a wrong bit depth. For example, 12 bits gives 4095.
        return dataMax <= scale ? scale : ushort.MaxValue;
    }

    private static (int Background, double Sigma) FrameBackground(ushort[] data, int width, int height) {
        var sorted = Samples(data, width, 1, width - 1, 1, height - 1);
        if (sorted.Count == 0) return (0, 0);
        var median = sorted[sorted.Count / 2];
        var deviations = sorted.Select(s => System.Math.Abs(s - median)).OrderBy(d => d).ToList();
        // 1.4826 times the median absolute deviation estimates a Gaussian sigma. It is robust to
        // the stars themselves.
        return (median, NightFrontFilterOffsetsEstimator.MadToSigma * deviations[deviations.Count / 2]);
    }

    private static int SampledMedian(ushort[] data, int width, int x0, int x1, int y0, int y1) {
        var sorted = Samples(data, width, x0, x1, y0, y1);
        return sorted.Count != 0 ? sorted[sorted.Count / 2] : 0;
    }

    /// <summary>
    /// About 20000 pixels of the region on an even grid, sorted.
    /// </summary>
    private static List<ushort> Samples(ushort[] data, int width, int x0, int x1, int y0, int y1) {
        // Choosing step as the square root of area / 20000 keeps the sample count near 20000. For
        // example, a 4000x3000 region gives step 24, about 20800 samples.
        int step = System.Math.Max(1, (int)System.Math.Sqrt((double)(x1 - x0) * (y1 - y0) / 20000.0));
        var samples = new List<ushort>();
        for (int y = y0; y < y1; y += step)
            for (int x = x0; x < x1; x += step)
                samples.Add(data[y * width + x]);
        samples.Sort();
        return samples;
    }
}
