using System;
using System.Collections.Generic;
using System.Windows;
using NINA.Astrometry;

namespace RenvaLix.NINA.Nightfront.Import
{
    // A catalog star expected on the frame, in J2000 (FK5) degrees.
    public sealed class NightFrontTransitStar
    {
        public string Name { get; set; }
        public double RaDeg { get; set; }
        public double DecDeg { get; set; }
        public double? VMag { get; set; }

        // A detached copy with the same name, position and magnitude.
        public NightFrontTransitStar Copy() => new NightFrontTransitStar
        {
            Name = Name,
            RaDeg = RaDeg,
            DecDeg = DecDeg,
            VMag = VMag
        };

        /// <summary>
        /// Rejects NaN and infinity and keeps RA in 0..360 and Dec in -90..90 degrees; both bounds
        /// include their end values.
        /// </summary>
        public bool HasPosition =>
            double.IsFinite(RaDeg) && double.IsFinite(DecDeg) &&
            RaDeg >= 0 && RaDeg <= 360 && Math.Abs(DecDeg) <= 90;
    }

    // A pixel grid the comparison pipeline can work on.
    public sealed class NightFrontTestFrame
    {
        public NightFrontTestFrame(ushort[] data, int width, int height, int bitDepth)
        {
            Data = data;
            Width = width;
            Height = height;
            BitDepth = bitDepth;
        }

        public ushort[] Data { get; }
        public int Width { get; }
        public int Height { get; }
        public int BitDepth { get; }
    }

    // Where the preview frame points, with which axis direction.
    public sealed class NightFrontFramePlacement
    {
        public double CenterRaDeg { get; init; }
        public double CenterDecDeg { get; init; }

        // The frame's position angle, in degrees.
        public double PositionAngleDeg { get; init; }

        // The optics' scale in arcsec per unbinned pixel.
        public double ArcsecPerUnbinnedPixel { get; init; }

        // True when the frame is mirrored horizontally.
        public bool Flipped { get; init; }

        // True when the center came from a plate solve rather than a fallback. Diagnostic
        // only: the placement math is unchanged by this flag.
        public bool FromPlateSolve { get; init; }

        // The frame-center slack, in arcsec, added to the search radii.
        public double SlackArcsec { get; init; }
    }

    // Comparison-frame geometry, at the PREVIEW's scale.
    //
    // The catalog stars are J2000 (FK5).
    public static class NightFrontComparisonGeometry
    {
        public const int EnoughComparisonStars = 3;
        public const int MinBoxRadiusPx = 16;

        public const double BoxRadiusArcsec = 20.0;
        public const double PositionToleranceArcsec = 4.0;

        public static double ArcsecPerFramePixel(NightFrontFramePlacement placement, int binning)
        {
            // Binning below 1, including 0 or negative, counts as 1. Example: 1.2 arcsec per
            // unbinned pixel at bin 2 is 2.4 per frame pixel.
            return placement.ArcsecPerUnbinnedPixel * Math.Max(1, binning);
        }

        public static (double X, double Y) ToPixel(
            NightFrontFramePlacement placement,
            double raDeg,
            double decDeg, int width, int height,
            int binning)
        {
            double arcsecPerFramePixel = ArcsecPerFramePixel(placement, binning);
            Coordinates center = new Coordinates(
                placement.CenterRaDeg,
                placement.CenterDecDeg,
                Epoch.J2000, Coordinates.RAType.Degrees);
            Coordinates star = new Coordinates(
                raDeg,
                decDeg,
                Epoch.J2000, Coordinates.RAType.Degrees);

            // The projection center is the frame's geometric center, so a width of 1000 puts the
            // center at 500.0, not at pixel 499 or 500 as an index.
            double centerX = width / 2.0;
            double centerY = height / 2.0;

            // WCS->Pixel, " Note that for a clockwise rotation (your typical use case),
            // rotation needs to be negated."
            double rotationDegrees = 360.0 - placement.PositionAngleDeg;
            Point pixel = star.XYProjection(
                center, new Point(centerX, centerY),
                arcsecPerFramePixel, arcsecPerFramePixel,
                rotationDegrees, Coordinates.ProjectionType.Gnomonic);

            // The flip mirrors X about the frame center: with width 1000, X = 200 becomes 800, and
            // Y is unchanged.
            return (placement.Flipped ? (2 * centerX) - pixel.X : pixel.X, pixel.Y);
        }

        public static IReadOnlyList<(double X, double Y)?> Place(
            NightFrontFramePlacement placement,
            IReadOnlyList<NightFrontTransitStar> stars,
            int width, int height, int binning)
        {
            List<(double X, double Y)?> placed = new List<(double X, double Y)?>();
            // The output is index-aligned with the input, so every unplaceable or off-frame star
            // adds a null rather than being skipped.
            foreach (NightFrontTransitStar star in stars ?? Array.Empty<NightFrontTransitStar>())
            {
                if (placement == null || star == null || !star.HasPosition
                    || !Usable(placement))
                {
                    placed.Add(null);
                    continue;
                }

                (double x, double y) = ToPixel(
                    placement, star.RaDeg, star.DecDeg, width, height, binning);
                bool onFrame = double.IsFinite(x) && double.IsFinite(y)
                    && x >= 0 && x < width && y >= 0 && y < height;
                placed.Add(onFrame ? (x, y) : null);
            }

            return placed;
        }

        // The host star's pixel. A missing host star
        // or an unprojectable position falls back to the frame center.
        public static (double X, double Y)? HostPixel(
            NightFrontFramePlacement placement,
            NightFrontTransitStar hostStar,
            int width, int height, int binning)
        {
            // An unusable placement gives null; only a valid placement can fall back to the frame
            // center.
            if (placement == null || !Usable(placement))
            {
                return null;
            }
            if (hostStar != null && hostStar.HasPosition)
            {
                (double x, double y) = ToPixel(
                    placement, hostStar.RaDeg, hostStar.DecDeg,
                    width, height, binning);
                // This checks only for finite values, not the frame bounds, so the result may lie
                // outside the frame.
                if (double.IsFinite(x) && double.IsFinite(y))
                {
                    return (x, y);
                }
            }
            return (width / 2.0, height / 2.0);
        }

        // CONTRACT: null when the star is absent, not on the frame, or the placement
        // isn't usable — no frame-center fallback here.
        public static (double X, double Y)? HostStarPixel(
            NightFrontFramePlacement placement,
            NightFrontTransitStar hostStar,
            int width, int height, int binning)
        {
            if (placement == null || !Usable(placement)
                || hostStar == null || !hostStar.HasPosition)
            {
                return null;
            }
            (double x, double y) = ToPixel(
                placement, hostStar.RaDeg, hostStar.DecDeg,
                width, height, binning);
            if (!double.IsFinite(x) || !double.IsFinite(y)
                || x < 0 || x >= width || y < 0 || y >= height)
            {
                return null;
            }
            return (x, y);
        }

        // How far a catalog star may drift from its predicted spot and still be used.
        //
        // Search radius BoxRadiusArcsec + slack, in frame pixels, clamped to
        // MinBoxRadiusPx..2000.
        public static int BoxRadiusPx(NightFrontFramePlacement placement, int binning)
        {
            if (placement == null || !Usable(placement))
            {
                return MinBoxRadiusPx;
            }

            // A negative, NaN or infinite slack counts as 0, so the radius never shrinks below the
            // 20 arcsec base.
            double slack = double.IsFinite(placement.SlackArcsec) && placement.SlackArcsec > 0
                ? placement.SlackArcsec
                : 0;
            double arcsec = BoxRadiusArcsec + slack;
            double scale = ArcsecPerFramePixel(placement, binning);

            // The radius is rounded up to whole pixels. Example: 20 arcsec at 1.5 arcsec per pixel
            // is 13.33, which rounds up to 14, and the 16 pixel floor then gives 16.
            double px = Math.Ceiling(arcsec / scale);
            return (int)Math.Max(MinBoxRadiusPx, Math.Min(px, 2000));
        }

        // How far a REAL star may hide from its catalog prediction and still be seen.
        //
        // Deliberately separate from BoxRadiusPx: position tolerance plus slack, in frame pixels.
        public static double SearchSlackPx(NightFrontFramePlacement placement, int binning)
        {
            if (placement == null || !Usable(placement))
            {
                return 0;
            }
            double slack = double.IsFinite(placement.SlackArcsec) && placement.SlackArcsec > 0
                ? placement.SlackArcsec
                : 0;
            // This stays fractional, not rounded. Example: 4 arcsec plus 2 arcsec slack at 2.4
            // arcsec per pixel is 2.5 pixels.
            return (PositionToleranceArcsec + slack) / ArcsecPerFramePixel(placement, binning);
        }

        private static bool Usable(NightFrontFramePlacement p)
        {
            // The scale must be positive and every value finite, because ToPixel divides by the
            // scale and ArcsecPerUnbinnedPixel has no default.
            return double.IsFinite(p.CenterRaDeg) && double.IsFinite(p.CenterDecDeg)
                && double.IsFinite(p.PositionAngleDeg)
                && double.IsFinite(p.ArcsecPerUnbinnedPixel) && p.ArcsecPerUnbinnedPixel > 0;
        }

        // The optics' scale: 206.2648 * pixel size (um) / focal length (mm).
        public static double ArcsecPerPixel(double pixelSizeUm, double focalLengthMm)
        {
            if (!double.IsFinite(pixelSizeUm) || !double.IsFinite(focalLengthMm)
                || pixelSizeUm <= 0 || focalLengthMm <= 0)
            {
                return double.NaN;
            }
            // Example: 3.76 um pixels at 800 mm focal length give 206.264806 × 3.76 / 800, or
            // about 0.969 arcsec per pixel.
            return 206.264806 * pixelSizeUm / focalLengthMm;
        }
    }
}
