using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NINA.Astrometry;
using NINA.Core.Utility;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Reads what the Framing Assistant is currently framing — in the units the ledger
    /// stores (decimal degrees, rotation in degrees) so a target can be handed on without
    /// typed re-entry — and builds the <c>add-targets</c>, <c>nearby-targets</c> and
    /// <c>update-target</c> argument lists.
    ///
    /// <para>None of this runs a command.</para>
    /// </summary>
    public static class NightFrontFramingTargets
    {
        /// <summary>
        /// One camera panel: where and how it is rotated.
        /// </summary>
        public class Panel
        {
            public double RaDeg { get; set; }

            public double DecDeg { get; set; }

            public double RotationDeg { get; set; }
        }

        /// <summary>
        /// The Framing Assistant's state, copied out of the view model once and then left
        /// alone.
        /// </summary>
        public class Framing
        {
            /// <summary>
            /// The target's name as the Framing Assistant knows it: the search box's text, or
            /// else the DSO's name. Empty when there is neither.
            /// </summary>
            public string TargetName { get; set; } = string.Empty;

            public int HorizontalPanels { get; set; }

            public int VerticalPanels { get; set; }

            /// <summary>As a fraction, 0..1 — the same unit the Framing Assistant holds.</summary>
            public double OverlapPercentage { get; set; }

            /// <summary>
            /// Every panel NINA is framing, one per pointing. A single pointing is simply a
            /// one-element list, so a one-pointing target and a mosaic go through one code path.
            /// </summary>
            public IReadOnlyList<Panel> Panels { get; set; } = Array.Empty<Panel>();

            /// <summary>
            /// A mosaic is judged by the panels that were drawn, not by NINA's grid counts.
            /// </summary>
            public bool IsMosaic => Panels.Count > 1;

            /// <summary>
            /// NINA's panel counts call for a mosaic, but only one panel was drawn.
            /// </summary>
            public bool GridDisagreesWithPanels => HorizontalPanels * VerticalPanels > 1 && Panels.Count == 1;

            /// <summary>
            /// True when no camera rectangle was read, so the rotation is a placeholder rather
            /// than what NINA drew.
            /// </summary>
            public bool RotationFabricated { get; set; }

            /// <summary>
            /// The drawn rectangle is further than <see cref="NightFrontFramingPush.NoOpSeparationDeg"/>
            /// from the assistant's own target coordinates, or the distance could not be read.
            /// </summary>
            public bool RectangleDisagreesWithTarget => RectangleOffTargetDeg is double sep && !(sep <= NightFrontFramingPush.NoOpSeparationDeg);

            /// <summary>
            /// Degrees between the drawn rectangle and the assistant's target coordinates: null
            /// when either is missing, NaN when they could not be read.
            /// </summary>
            public double? RectangleOffTargetDeg { get; set; }

            public string UnconfirmedFrameRefusal { get; set; }

            public string ChangedSincePushRefusal { get; set; }

            public string FramedPanelOfMosaic { get; set; }

            public bool FramedNameInConfig { get; set; }

            public string ResolvedMosaicId { get; set; }

            public string ResolvedTargetName { get; set; }

            public string AmbiguousFramedName { get; set; }

            /// <summary>
            /// Why the Update button should refuse before it writes anything, or null.
            /// </summary>
            public string UpdateRefusal
            {
                get
                {
                    // The refusals are checked in this order, so a placeholder rotation is
                    // reported ahead of any later reason.
                    if (RotationFabricated)
                    {
                        return "Update is unavailable: NINA reported no camera rectangle, so this framing's " +
                            "rotation was not read and the rotation above is a placeholder. Update would write it over " +
                            "the target's real rotation, and Create would write it too.";
                    }

                    if (RectangleDisagreesWithTarget)
                    {
                        return "Update is unavailable: the drawn rectangle is " +
                            NightFrontFramingPush.FormatSeparation(RectangleOffTargetDeg!.Value) +
                            " from the Framing Assistant's own target coordinates, so it may not frame '" +
                            TargetName + "'. Most likely its sky image did not load and this is the previous " +
                            "framing. NINA also redraws a dragged frame at the image center when the panel count " +
                            "or overlap changes. Drag the frame once, or reload the image, then Preview again. " +
                            "Create would write the rectangle's position.";
                    }

                    if (!string.IsNullOrEmpty(UnconfirmedFrameRefusal))
                    {
                        return UnconfirmedFrameRefusal;
                    }

                    if (!string.IsNullOrEmpty(ChangedSincePushRefusal))
                    {
                        return ChangedSincePushRefusal;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// What NINA is actually framing: the camera rectangles it drew, or else the drawn
        /// rectangle, or else the target's coordinates at rotation 0. The last two carry no
        /// drawn rotation and are marked as such. Returns null when there is no sky position
        /// at all: nothing is framed, and the caller must say so.
        /// </summary>
        public static Framing Read(IFramingAssistantVM vm)
        {
            if (vm == null)
            {
                return null;
            }

            // The search-box text is preferred, and the DSO name is used only when the box is
            // blank.
            string targetName = vm.DeepSkyObjectSearchVM?.TargetName;
            if (string.IsNullOrWhiteSpace(targetName))
            {
                targetName = vm.DSO?.Name;
            }

            List<FramingRectangle> rectangles = vm.CameraRectangles?.ToList() ?? new List<FramingRectangle>();

            List<Panel> panels;
            bool rotationFabricated = false;

            if (rectangles.Count > 0)
            {
                // Panels are sorted by Id so their order is stable; any panel without a finite
                // position is dropped, so there may be fewer panels than rectangles.
                panels = rectangles
                    .OrderBy(r => r.Id)
                    .Select(r => ToPanel(r.Coordinates, r.DSOPositionAngle))
                    .Where(p => p != null)
                    .ToList();
            }
            else if (vm.Rectangle != null)
            {
                panels = new List<Panel> { ToPanel(vm.Rectangle.Coordinates, vm.Rectangle.DSOPositionAngle) };
                panels.RemoveAll(p => p == null);
                // The rectangle's position angle is not a camera panel's reading, so the rotation
                // is marked as a placeholder.
                rotationFabricated = true;
            }
            else if (vm.DSO?.Coordinates != null)
            {
                // With no rectangle drawn, the DSO's coordinates are used at rotation 0, which is
                // a placeholder.
                panels = new List<Panel> { ToPanel(vm.DSO.Coordinates, 0) };
                panels.RemoveAll(p => p == null);
                rotationFabricated = true;
            }
            else
            {
                panels = new List<Panel>();
            }

            // A framing without any position is never returned; callers index Panels[0] on that
            // promise.
            if (panels.Count == 0)
            {
                return null;
            }

            return new Framing
            {
                TargetName = targetName ?? string.Empty,
                HorizontalPanels = vm.HorizontalPanels,
                VerticalPanels = vm.VerticalPanels,
                OverlapPercentage = vm.OverlapPercentage,
                Panels = panels,
                RotationFabricated = rotationFabricated,
                RectangleOffTargetDeg = RectangleOffTargetDeg(vm)
            };
        }

        /// <summary>
        /// Angular separation between the drawn rectangle's coordinates and the assistant's
        /// own target coordinates, in degrees. Null when either is missing, NaN when they
        /// cannot be read.
        /// </summary>
        internal static double? RectangleOffTargetDeg(IFramingAssistantVM vm)
        {
            Coordinates target, drawn;

            // A throw while reading the view model is reported as NaN, meaning unreadable, which
            // is different from null, meaning missing.
            try
            {
                target = vm?.DSO?.Coordinates;
                drawn = vm?.Rectangle?.Coordinates;
            }
            catch (Exception)
            {
                return double.NaN;
            }

            if (target == null || drawn == null)
            {
                return null;
            }

            try
            {
                // Both coordinates are put in J2000 before comparing, so an epoch difference does
                // not read as a separation.
                Coordinates t = target.Transform(Epoch.J2000);
                Coordinates d = drawn.Transform(Epoch.J2000);
                if (!IsFinite(t.RADegrees) || !IsFinite(t.Dec) || !IsFinite(d.RADegrees) || !IsFinite(d.Dec))
                {
                    return double.NaN;
                }

                return NightFrontFramingPush.SeparationDeg(t.RADegrees, t.Dec, d.RADegrees, d.Dec);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// One NINA camera panel in the ledger's units, in J2000. Null if NINA cannot produce a
        /// finite sky position for it, in which case the panel is dropped rather than passed
        /// through as 0/0.
        /// </summary>
        internal static Panel ToPanel(Coordinates coordinates, double positionAngleDeg)
        {
            if (coordinates == null)
            {
                return null;
            }

            Coordinates j2000 = coordinates.Transform(Epoch.J2000);
            if (!IsFinite(j2000.RADegrees) || !IsFinite(j2000.Dec) || !IsFinite(positionAngleDeg))
            {
                return null;
            }

            return new Panel
            {
                RaDeg = Normalize360(j2000.RADegrees),
                DecDeg = j2000.Dec,
                RotationDeg = Normalize360(positionAngleDeg)
            };
        }

        private static bool IsFinite(double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }

        /// <summary>Folds an angle into [0, 360); a non-finite angle gives 0.</summary>
        internal static double Normalize360(double deg)
        {
            if (!IsFinite(deg))
            {
                return 0.0;
            }

            double folded = deg % 360.0;
            double positive = folded < 0 ? folded + 360.0 : folded;
            // A tiny negative remainder plus 360 can equal 360 after rounding, so it becomes 0;
            // adding 0.0 turns -0 into +0.
            return positive >= 360.0 ? 0.0 : positive + 0.0;
        }

        /// <summary>
        /// The <c>add-targets</c> invocation for what the Framing Assistant is currently
        /// framing. A single pointing is addressed by <c>--target-name</c>, a mosaic by
        /// <c>--mosaic-name</c>; each panel is one <c>--panel</c> flag.
        /// </summary>
        public static List<string> BuildAddTargetsArguments(
            string configPath,
            string templateName,
            string mosaicName,
            string targetName,
            IReadOnlyList<Panel> panels,
            int? minimumImagingMinutes)
        {
            List<string> args = new List<string>
            {
                "add-targets",
                "--template=" + templateName,
            };
            // A non-blank mosaic name takes priority, and in that case the target name is not
            // sent.
            if (!string.IsNullOrWhiteSpace(mosaicName))
            {
                args.Add("--mosaic-name=" + mosaicName);
            }
            else
            {
                args.Add("--target-name=" + targetName);
            }

            foreach (Panel c in panels)
            {
                // The invariant culture keeps "." as the decimal mark whatever the machine's
                // locale; six decimals of a degree is about 0.004″.
                args.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "--panel={0:0.######}|{1:0.######}|{2:0.###}",
                    c.RaDeg,
                    c.DecDeg,
                    c.RotationDeg));
            }

            if (minimumImagingMinutes.HasValue)
            {
                args.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "--min-imaging-minutes={0}",
                    minimumImagingMinutes.Value));
            }

            // The config path is always the last argument, after every flag.
            args.Add(configPath);
            return args;
        }

        /// <summary>
        /// The <c>nearby-targets</c> invocation that finds any other ledger target at the sky
        /// position being framed, so Create can learn a target is already there.
        /// </summary>
        public static List<string> BuildNearbyTargetsArguments(string configPath, Framing framing, string outputPath)
        {
            // Only the first panel is searched near; this throws if Panels is empty, which Read
            // never returns.
            Panel centre = framing.Panels[0];

            return new List<string>
            {
                "nearby-targets",
                string.Format(CultureInfo.InvariantCulture, "--at={0:0.######}|{1:0.######}", centre.RaDeg, centre.DecDeg),
                configPath,
                outputPath,
            };
        }

        /// <summary>
        /// The <c>update-target</c> invocation that writes the currently framed panels into an
        /// existing target, addressed by mosaic id when there is one and by name otherwise.
        /// </summary>
        public static List<string> BuildUpdateTargetArguments(string configPath, string mosaicId, string targetName, IReadOnlyList<Panel> panels)
        {
            List<string> args = new List<string> { "update-target" };

            if (!string.IsNullOrWhiteSpace(mosaicId))
            {
                args.Add("--mosaic-id=" + mosaicId);
            }
            else
            {
                args.Add("--target-name=" + targetName);
            }

            foreach (Panel c in panels)
            {
                args.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "--panel={0:0.######}|{1:0.######}|{2:0.###}",
                    c.RaDeg,
                    c.DecDeg,
                    c.RotationDeg));
            }

            args.Add(configPath);
            return args;
        }

        /// <summary>
        /// What the Frame button shows about what is currently framed: a single pointing, or
        /// the mosaic's panel count, grid, overlap and panel names.
        /// </summary>
        public static string Describe(Framing framing, string templateName, string name = null)
        {
            if (framing == null)
            {
                return "Nothing is framed in the Framing Assistant yet.";
            }

            name ??= framing.TargetName;
            // Only the first panel's position is shown, for a mosaic as well as a single pointing.
            Panel first = framing.Panels[0];
            string position = string.Format(
                CultureInfo.InvariantCulture,
                "RA {0:0.000}°, Dec {1:0.000}°, rotation {2:0.0}°",
                first.RaDeg,
                first.DecDeg,
                first.RotationDeg);

            if (!framing.IsMosaic)
            {
                return $"\"{name}\" — one pointing at {position}, from template \"{templateName}\".";
            }

            return $"\"{name}\" — {framing.Panels.Count} panels " +
                $"({framing.HorizontalPanels}×{framing.VerticalPanels}, {framing.OverlapPercentage * 100:0}% overlap), " +
                $"named \"{name} Panel 1\" … \"{name} Panel {framing.Panels.Count}\", " +
                $"from template \"{templateName}\". Panel 1 at {position}.";
        }
    }
}
