using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Astrometry;
using NINA.Core.Utility;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Hands a target's exact coordinates to NINA's Framing Assistant, and says what actually
    /// came out of it.
    ///
    /// <para>The result is read back from <c>CameraRectangles</c>, the panels NINA actually
    /// drew, rather than trusted from what was sent. When no sky image is loaded NINA draws
    /// nothing and reports no error, so a framing that did not land must not read as
    /// "Framed".</para>
    /// </summary>
    public static class NightFrontFramingPush
    {
        /// <summary>
        /// Within this many degrees of the target counts as the same place: five seconds of arc.
        /// </summary>
        internal const double NoOpSeparationDeg = 1.0 / 720.0;

        /// <summary>
        /// Within this many degrees counts as the same rotation.
        /// </summary>
        internal const double NoOpRotationDeg = 0.1;

        /// <summary>
        /// Decimals of a degree kept in the coordinates handed to NINA.
        /// </summary>
        internal const int PushDecimalsOfDegree = 9;

        /// <summary>
        /// What a Preview/Update that reports no change would mean, and that it would be lying.
        /// One phrase so the Frame headline, the result header and the refusals all say the same
        /// thing in the same words.
        /// </summary>
        internal const string WouldNotDescribe = "Preview/Update would not describe this target. Press Frame again rather than "
            + "NINA's Load Image, which puts back its last-used rotation instead of the target's.";

        /// <summary>The same warning, over a frame that NINA did accept.</summary>
        internal const string LoadImageCaveat = "NINA's own Load Image button (or a SkyAtlas resize) puts back its last-used "
            + "rotation, so press Frame again rather than reloading there before a Preview/Update.";

        /// <summary>
        /// The value to hand NINA for a declination, rounded to <see cref="PushDecimalsOfDegree"/>
        /// and moved to the next whole degree when NINA would display it with 60 arc-minutes.
        /// </summary>
        internal static double RoundDecForNina(double decDeg)
        {
            // A non-finite declination passes through unchanged, so the caller still sees NaN or
            // infinity rather than a rounded number.
            if (!double.IsFinite(decDeg))
            {
                return decDeg;
            }
            // Rounding comes first so the sixty-minute check judges the exact value NINA will be
            // handed.
            double result = Math.Round(decDeg, PushDecimalsOfDegree);
            double magnitude = Math.Abs(result);
            if (NinaShowsSixtyMinutes(magnitude))
            {
                // A magnitude such as 44.99999999 would display as 44°60′00″; it is moved to 45
                // with its sign kept, so -44.99999999 becomes -45.
                result = Math.CopySign(Math.Truncate(magnitude) + 1, result);
            }
            // Turns a negative zero into plain zero, so a value that rounds to -0 is not shown as
            // "-0".
            return result == 0 ? 0.0 : result;
        }

        /// <summary>
        /// The RA counterpart of <see cref="RoundDecForNina"/>: rounded, folded into one lap, and
        /// moved to the next whole hour when NINA would display it with 60 minutes.
        /// </summary>
        internal static double RoundRaForNina(double raDeg)
        {
            if (!double.IsFinite(raDeg))
            {
                return raDeg;
            }
            // Folding happens after rounding, so a value such as 359.9999999999 that rounds to 360
            // still comes out as 0.
            double result = Fold360(Math.Round(raDeg, PushDecimalsOfDegree));
            // NINA shows RA in hours, so the sixty-minute check works on hours: 15 degrees make
            // one hour.
            double raHours = result / 15.0;
            if (NinaShowsSixtyMinutes(raHours))
            {
                // The next whole hour can be 24h, which folds back to 0 degrees.
                result = Fold360((Math.Truncate(raHours) + 1) * 15.0);
            }
            return result;
        }

        /// <summary>
        /// Whether NINA would display this value with 60 in its minutes field once its seconds
        /// round up.
        /// </summary>
        internal static bool NinaShowsSixtyMinutes(double value)
        {
            // Whole minutes past the unit; the fractional part carries into the seconds test
            // below.
            double arcMinutes = Math.Abs(value * 60.0) % 60.0;
            // Seconds that round up to 60 (59.999995 and above) carry one into the minutes, as a
            // display rounding to whole seconds would.
            if ((int)Math.Round(Math.Abs(value * 60.0 * 60.0) % 60, 5) > 59)
            {
                arcMinutes += 1;
            }
            // Only a carry can push the minutes to 60, because the modulo keeps them below 60
            // before it.
            return (int)Math.Floor(arcMinutes) >= 60;
        }

        /// <summary>
        /// Folds an angle into [0, 360). Finite in, finite out.
        /// </summary>
        private static double Fold360(double deg)
        {
            double folded = deg % 360.0;
            if (folded < 0)
            {
                folded += 360;
            }

            // Adding 360 to a tiny negative remainder can round to exactly 360, so it is folded
            // once more.
            if (folded >= 360)
            {
                folded -= 360;
            }

            // Returns plain zero for a negative zero remainder.
            return folded == 0 ? 0.0 : folded;
        }

        /// <summary>
        /// A ledger target that may be framed, or null for one that cannot be: nameless, or
        /// not frameable as a single target.
        /// </summary>
        internal static Push ForTarget(NightFrontConfigTarget target)
        {
            // The target's RA and Dec are read with the null-forgiving operator below, so
            // IsFrameableTarget must guarantee that both are present.
            if (target == null || string.IsNullOrWhiteSpace(target.Name) || !NightFrontTargetRow.IsFrameableTarget(target))
            {
                return null;
            }

            return new Push(
                target.Name,
                target.RaDeg!.Value,
                target.DecDeg!.Value,
                NightFrontFramingTargets.Normalize360(target.RotationAngleDeg));
        }

        /// <summary>
        /// The target the Framing Assistant is told to frame: its exact J2000 coordinates and its
        /// rotation, with nothing defaulted.
        /// </summary>
        internal static DeepSkyObject BuildDeepSkyObject(Push push)
        {
            // The coordinates are given in degrees, so no hours conversion happens on the way in.
            return new DeepSkyObject(push.Name, new Coordinates(push.RaDeg, push.DecDeg, Epoch.J2000, Coordinates.RAType.Degrees), string.Empty, null)
            {
                RotationPositionAngle = push.PositionAngleDeg
            };
        }

        /// <summary>
        /// What NINA is showing for a push, judged from what it drew. <paramref name="vm"/>
        /// is only read, nothing more.
        /// </summary>
        internal static Check Verify(IFramingAssistantVM vm, Push push)
        {
            if (vm == null || push == null)
            {
                return new Check(PushOutcome.Unreadable);
            }

            try
            {
                // When no sky image is loaded NINA draws nothing and reports no error, so an
                // absent rectangle counts as not framed.
                if (!vm.RectangleCalculated || vm.Rectangle == null)
                {
                    return new Check(PushOutcome.NothingFramed);
                }

                List<FramingRectangle> panels = vm.CameraRectangles?.ToList() ?? new List<FramingRectangle>();
                if (panels.Count == 0)
                {
                    return new Check(PushOutcome.NoCameraRectangle);
                }

                // A push is always one target, so a mosaic of any size is not this push's framing.
                if (panels.Count != 1)
                {
                    return new Check(PushOutcome.WrongPanelCount, panels.Count);
                }

                NightFrontFramingTargets.Panel drawn = NightFrontFramingTargets.ToPanel(panels[0].Coordinates, panels[0].DSOPositionAngle);
                if (drawn == null)
                {
                    return new Check(PushOutcome.Unreadable, 1);
                }

                double separation = SeparationDeg(push.RaDeg, push.DecDeg, drawn.RaDeg, drawn.DecDeg);
                // Written as a negated comparison so that a NaN separation fails the check too.
                if (!(separation <= NoOpSeparationDeg))
                {
                    return new Check(PushOutcome.CenterOff, 1, separation, drawn.RotationDeg);
                }

                // Same NaN-safe form; the rotation is compared around the circle, so 359.95
                // against 0.0 gives 0.05 and passes.
                if (!(AngleDeltaDeg(push.PositionAngleDeg, drawn.RotationDeg) <= NoOpRotationDeg))
                {
                    return new Check(PushOutcome.RotationOff, 1, separation, drawn.RotationDeg);
                }

                // Framed is only returned when both the centre and the rotation match within
                // tolerance.
                return new Check(PushOutcome.Framed, 1, separation, drawn.RotationDeg);
            }
            catch (Exception)
            {
                // The check must never take the Frame down with it.
                return new Check(PushOutcome.Unreadable);
            }
        }

        /// <summary>Angular separation between two sky positions, degrees. The haversine form is stable at arcsecond scale.</summary>
        internal static double SeparationDeg(double ra1Deg, double dec1Deg, double ra2Deg, double dec2Deg)
        {
            double toRad = Math.PI / 180.0;
            double dec1 = dec1Deg * toRad, dec2 = dec2Deg * toRad;
            double deltaRa = (ra2Deg - ra1Deg) * toRad;
            double sinHalf = Math.Sin((dec2 - dec1) / 2);
            double sinHalfRa = Math.Sin(deltaRa / 2);
            double a = (sinHalf * sinHalf) + (Math.Cos(dec1) * Math.Cos(dec2) * sinHalfRa * sinHalfRa);
            // The clamp keeps rounding error from taking Sqrt or Asin outside its domain.
            return (2 * Math.Asin(Math.Sqrt(Math.Min(1.0, Math.Max(0.0, a))))) / toRad;
        }

        /// <summary>The smallest difference between two angles, in [0, 180] degrees.</summary>
        internal static double AngleDeltaDeg(double a, double b)
        {
            // Adding 540 shifts the difference so that the final subtraction of 180 centres it;
            // for example 350 and 10 give 20. The second modulo keeps a negative remainder
            // positive.
            return Math.Abs((((a - b + 540) % 360) + 360) % 360 - 180);
        }

        /// <summary>A separation in the unit a person would say it in.</summary>
        internal static string FormatSeparation(double deg)
        {
            // The negated test also sends NaN to the unknown branch.
            if (!(deg >= 0))
            {
                return "an unknown distance";
            }

            // Below one arc-minute the value is shown in whole arcseconds, for example 0.002°
            // becomes "7″".
            if (deg < 1.0 / 60.0)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:0}″", deg * 3600.0);
            }

            return deg < 1.0
                ? string.Format(CultureInfo.InvariantCulture, "{0:0.0}′", deg * 60.0)
                : string.Format(CultureInfo.InvariantCulture, "{0:0.00}°", deg);
        }

        internal static string Where(Push push)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "RA {0:0.000}°, Dec {1:0.000}°, rotation {2:0.0}°",
                push.RaDeg,
                push.DecDeg,
                push.PositionAngleDeg);
        }

        /// <summary>
        /// What to tell the operator after a Frame.
        /// </summary>
        internal static string Describe(Push push, Check check)
        {
            string name = push?.Name ?? string.Empty;
            // A null check reads as Unreadable and goes to the default message.
            switch (check?.Outcome ?? PushOutcome.Unreadable)
            {
                case PushOutcome.Framed:
                    return $"Framed '{name}' in NINA's Framing Assistant and checked that it landed: {Where(push)}. " +
                        $"Nothing was written to the config. {LoadImageCaveat}";

                case PushOutcome.NothingFramed:
                    return $"Frame '{name}': the sky image did not load, so nothing is framed. " +
                        $"{WouldNotDescribe}";

                // A panel that is away from the target is taken to be the previous framing left
                // behind.
                case PushOutcome.CenterOff:
                    return $"Frame '{name}': the sky image did not load, so nothing is framed. NINA " +
                        $"still shows the previous framing, {FormatSeparation(check.SeparationDeg ?? double.NaN)} " +
                        $"away. {WouldNotDescribe}";

                case PushOutcome.RotationOff:
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "Frame '{0}': NINA framed the right place but at rotation {1:0.0}°, not the {2:0.0}° it was sent. ",
                        name,
                        check.DrawnRotationDeg ?? double.NaN,
                        push.PositionAngleDeg) + WouldNotDescribe;

                case PushOutcome.NoCameraRectangle:
                    return $"Frame '{name}': NINA drew no camera rectangle, so the rotation cannot be read back " +
                        $"and this Frame cannot be checked. {WouldNotDescribe}";

                case PushOutcome.WrongPanelCount:
                    return $"Frame '{name}': NINA drew {check.PanelCount} panels where one was asked " +
                        $"for, so this is not the target's framing. {WouldNotDescribe}";

                default:
                    return $"Frame '{name}': NINA's framing could not be read back, so this Frame cannot be checked. " +
                        $"{WouldNotDescribe}";
            }
        }

        /// <summary>What was asked of NINA. Pure data, so the verification is testable.</summary>
        public sealed class Push
        {
            public Push(string name, double raDeg, double decDeg, double positionAngleDeg)
            {
                Name = name;
                // Rounding is done at construction, so verification compares the drawn panel with
                // exactly what NINA was handed.
                RaDeg = RoundRaForNina(raDeg);
                DecDeg = RoundDecForNina(decDeg);
                // The position angle is not rounded; ForTarget has already folded it into [0,
                // 360).
                PositionAngleDeg = positionAngleDeg;
            }

            public string Name { get; }

            public double RaDeg { get; }

            public double DecDeg { get; }

            public double PositionAngleDeg { get; }
        }

        /// <summary>What NINA drew, and whether that is what the target was asked for.</summary>
        public sealed class Check
        {
            public Check(PushOutcome outcome, int panelCount = 0, double? separationDeg = null, double? drawnRotationDeg = null)
            {
                Outcome = outcome;
                PanelCount = panelCount;
                SeparationDeg = separationDeg;
                DrawnRotationDeg = drawnRotationDeg;
            }

            public PushOutcome Outcome { get; }

            public int PanelCount { get; }

            public double? SeparationDeg { get; }

            public double? DrawnRotationDeg { get; }

            public bool Verified => Outcome == PushOutcome.Framed;
        }

        /// <summary>
        /// The most specific problem found with a Frame.
        /// </summary>
        public enum PushOutcome
        {
            /// <summary>Drawn where asked, at the asked rotation.</summary>
            Framed,

            /// <summary>Nothing drawn at all: the sky image is not loaded.</summary>
            NothingFramed,

            /// <summary>NINA reports the rectangle without its camera panels, so the rotation cannot be read back.</summary>
            NoCameraRectangle,

            /// <summary>Not the target's framing — not one panel, which is what a single target has.</summary>
            WrongPanelCount,

            /// <summary>One panel, but not at the target: NINA still shows the previous framing.</summary>
            CenterOff,

            /// <summary>Right place, wrong rotation.</summary>
            RotationOff,

            /// <summary>NINA's framing could not be read at all.</summary>
            Unreadable
        }
    }
}
