namespace RenvaLix.NINA.Nightfront.Sequencer;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using global::NINA.Astrometry;
using global::NINA.WPF.Base.Interfaces.ViewModel;

/// <summary>
/// Framing a whole mosaic in NINA's <c>FramingAssistant</c>, from the planner's shipped CLI
/// rather than from the config's body.
/// </summary>
/// <remarks>
/// <para>
/// It has to come from the CLI. An AstroPM import and every NightFront build before this one
/// fit their grid with the gnomonic projection while NINA places its points with the
/// stereographic one, so across a wide grid NINA's panels can land away from what the config
/// says. The CLI names the projection and the layout it recovered, and a layout NINA's grid
/// does not reproduce is refused with its note.
/// </para>
/// <para>
/// Only one overlap and one rotation are available: the Framing Assistant applies both to the
/// whole grid at once. The overlap is solved as a percentage first and in pixels second, and a
/// grid is framed only when every panel would land within the 5″ no-op floor of where the
/// config has it.
/// </para>
/// <para>
/// Drawing the grid does not prove it. NINA's own Load Image puts back its last-used
/// rotation, so the drawn panels are read back and compared with the config's: their count,
/// where each sits, and their rotation, because a wrong frame written over a confirmation is
/// the one failure that costs an imaging night.
/// </para>
/// </remarks>
public static class NightFrontMosaicFrame {
    // The two units NINA's Framing Assistant takes an overlap in.
    internal const string PercentUnit = "%";
    internal const string PixelUnit = "px";

    // What the panels were projected with, and so what NINA reproduces. Read off the report;
    // absent on a report the version before this one wrote, which was always gnomonic.
    internal const string StereographicProjection = "stereographic";
    internal const string GnomonicProjection = "gnomonic";

    // How the panels lie against NINA's grid. Only NINA's own layout is framed; the others
    // are refused.
    internal const string NinaLayout = "nina";
    internal const string LegacyLayout = "legacy";
    internal const string NearRightAngleLayout = "nearRightAngle";
    internal const string AmbiguousLayout = "ambiguous";

    // arcsec/px = pixel_um / focal_mm x 206.265 (= 3600 x 180 / PI / 1000).
    internal const double ArcsecPerPixelFactor = 206.26480624709635;

    // How long the CLI is given to answer.
    internal const int CliTimeoutSeconds = 30;

    // The closing sentence of every refusal.
    internal const string FramePanelsInstead = "Frame its panels one at a time instead.";

    // The farthest a panel may land from where the config has it and still count as not moved: 5″.
    private const double NoOpFloorDeg = NightFrontFramingPush.NoOpSeparationDeg;

    // The same for a panel's rotation, in degrees.
    private const double RotationFloorDeg = NightFrontFramingPush.NoOpRotationDeg;

    // Below an arcminute a distance is written in arcseconds.
    private const double ArcminuteDeg = 0.016666666666666666;

    private const double DegToRad = Math.PI / 180d;

    private const double InverseGoldenRatio = 0.6180339887498949;

    private const string WholeRefusal = "Could not frame '{0}' whole: {1} Nothing was framed. Frame its panels one at a time instead.";

    private const string PressFrameAgain = "Preview/Update would not describe this target. Press Frame again rather than NINA's Load Image, which puts back its last-used rotation instead of the target's.";

    /// <summary>
    /// The CLI's mosaic-grid arguments: the mosaic's id, then the sensor and its scale when
    /// NINA's camera has a size, and last the config's path.
    /// </summary>
    internal static List<string> BuildArguments(string configPath, string mosaicId, NinaOptics optics = null) {
        // The sensor size is passed only when both dimensions are positive, and the scale only
        // when it is positive and finite. The config path always goes last.
        List<string> arguments = ["mosaic-grid", "--mosaic-id=" + mosaicId];
        if (optics is not null && optics.CameraWidthPx > 0 && optics.CameraHeightPx > 0) {
            arguments.Add(string.Format(CultureInfo.InvariantCulture, "--sensor-px={0}x{1}", optics.CameraWidthPx, optics.CameraHeightPx));
            double arcsecPerPixel = optics.ArcsecPerPixel;
            if (arcsecPerPixel > 0d && !double.IsInfinity(arcsecPerPixel)) {
                // The "R" format and the invariant culture let the CLI read the same double back.
                arguments.Add("--arcsec-per-px=" + arcsecPerPixel.ToString("R", CultureInfo.InvariantCulture));
            }
        }
        arguments.Add(configPath);
        return arguments;
    }

    /// <summary>
    /// Ends a refusal with the panels-instead sentence, unless it already carries it; an empty
    /// refusal becomes that sentence alone.
    /// </summary>
    internal static string WithPanelsPointer(string line) {
        string trimmed = (line ?? string.Empty).Trim();
        // The check is ordinal and matches anywhere in the line, so a refusal that already carries
        // the sentence is not given it twice.
        if (trimmed.IndexOf(FramePanelsInstead, StringComparison.Ordinal) >= 0) {
            return trimmed;
        }
        return trimmed.Length == 0 ? FramePanelsInstead : trimmed + " " + FramePanelsInstead;
    }

    /// <summary>
    /// Reads the planner's JSON answer, or returns null to leave: an answer that is not
    /// one, or one for another mosaic.
    /// </summary>
    /// <remarks>
    /// Strict rather than lenient: the node positions are what NINA is asked to draw, so a
    /// missing, mistyped or non-finite coordinate is not a panel to skip but a reason not to
    /// frame at all, and a grid whose counts do not account for every node is not read either.
    /// </remarks>
    public static Report ParseReport(string stdOut, string expectedMosaicId = null) {
        if (string.IsNullOrWhiteSpace(stdOut)) {
            return null;
        }
        JObject o;
        try {
            using JsonTextReader reader = new(new StringReader(stdOut)) {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
            };
            o = JObject.Load(reader);
            // A second token after the first object means stdout held more than one JSON document,
            // and that is read as no answer rather than as the first of them.
            if (reader.Read()) {
                return null;
            }
        } catch (Exception) {
            // Any parse failure, including bad JSON or a non-object top level, leaves the caller
            // with null, never an exception.
            return null;
        }

        // Every top-level field must be present with its exact type. A missing key, a wrong type
        // or a non-finite number refuses the whole report. Only stepXDeg and stepYDeg may be JSON
        // null, and an axis that needs them is checked below.
        if (!TryString(o, "mosaicId", false, out string mosaicId)
         || !TryString(o, "mosaicName", false, out string mosaicName)
         || !TryNumber(o, "centerRaDeg", false, out double? centerRa)
         || !TryNumber(o, "centerDecDeg", false, out double? centerDec)
         || !TryNumber(o, "positionAngleDeg", false, out double? positionAngle)
         || !TryNumber(o, "latticeAngleDeg", false, out double? latticeAngle)
         || !TryBool(o, "ninaSense", out bool ninaSense)
         || !TryInt(o, "columns", false, out int? columns)
         || !TryInt(o, "rows", false, out int? rows)
         || !TryNumber(o, "stepXDeg", true, out double? stepX)
         || !TryNumber(o, "stepYDeg", true, out double? stepY)
         || !TryNumber(o, "residualArcsec", false, out double? residual)
         || !TryInt(o, "panelCount", false, out int? panelCount)
         || !TryInt(o, "missingCount", false, out int? missingCount)
         || !TryString(o, "ordinalOrder", false, out string ordinalOrder)
         || o["panels"] is not JArray panelsToken) {
            return null;
        }
        // A report for another mosaic is dropped even if it parses, so a stale or mixed-up CLI
        // answer is never framed under this mosaic's name.
        if (expectedMosaicId is not null && !string.Equals(mosaicId, expectedMosaicId, StringComparison.Ordinal)) {
            return null;
        }

        // A report with no projection key is read as gnomonic. A key that is present must name one
        // of the two known projections, or the report is refused.
        string projection = GnomonicProjection;
        if (o.ContainsKey("projection")
         && (!TryString(o, "projection", false, out projection)
             || (projection != StereographicProjection && projection != GnomonicProjection))) {
            return null;
        }

        // With no layout key, the layout follows ninaSense. A layout that is given must be one of
        // the four names and must say "nina" exactly when ninaSense is true, so the two fields can
        // never contradict each other.
        string layout = ninaSense ? NinaLayout : LegacyLayout;
        if (o.ContainsKey("layout")) {
            if (!TryString(o, "layout", false, out layout)
             || ((layout != NinaLayout && layout != LegacyLayout && layout != NearRightAngleLayout && layout != AmbiguousLayout) || (layout == NinaLayout) != ninaSense)) {
                return null;
            }
        }
        string layoutNote = null;
        // layoutNote may be absent or null. If it is present it must be a string.
        if (o.ContainsKey("layoutNote") && !TryString(o, "layoutNote", true, out layoutNote)) {
            return null;
        }

        int columnCount = columns.Value;
        int rowCount = rows.Value;
        // The grid is capped at 50 by 50. The panels array must hold exactly one entry per cell: a
        // 3 by 2 grid needs 6 entries, holes included.
        if (columnCount < 1 || rowCount < 1 || columnCount > 50 || rowCount > 50
         || panelsToken.Count != columnCount * rowCount) {
            return null;
        }
        if (centerDec.Value < -90d || centerDec.Value > 90d) {
            return null;
        }
        // RA is held to [0, 360) and Dec to [-90, 90], so 360 itself is refused rather than
        // wrapped.
        if (centerRa.Value < 0d || centerRa.Value >= 360d) {
            return null;
        }
        // A step is required, and must be positive, only on an axis with more than one cell. A
        // one-wide axis may carry any step, or null.
        if ((columnCount > 1 && stepX is null or <= 0d) || (rowCount > 1 && stepY is null or <= 0d)) {
            return null;
        }

        List<Node> panels = [];
        HashSet<int> ordinals = [];
        foreach (JToken token in panelsToken) {
            // Each panel must have column and row inside the grid and an ordinal equal to its
            // row-major position plus one. In a 3-column grid, row 1 column 2 must be ordinal 6.
            // With the HashSet refusing repeats and the count matched above, every cell appears
            // exactly once.
            if (token is not JObject p
                || !TryInt(p, "ordinal", false, out int? ordinal)
                || !TryInt(p, "column", false, out int? column)
                || !TryInt(p, "row", false, out int? row)
                || !TryNumber(p, "raDeg", false, out double? ra)
                || !TryNumber(p, "decDeg", false, out double? dec)
                || !TryBool(p, "missing", out bool missing)
                || !TryString(p, "targetName", true, out string targetName)
                || !TryString(p, "panelLabel", true, out string panelLabel)
                || !TryInt(p, "storedOrdinal", true, out _)
                || !TryNumber(p, "storedRaDeg", true, out double? storedRa)
                || !TryNumber(p, "storedDecDeg", true, out double? storedDec)
                || !TryNumber(p, "storedRotationDeg", true, out double? storedRotation)
                || !TryNumber(p, "residualArcsec", true, out double? panelResidual)
                || column < 0
                || column >= columnCount
                || row < 0
                || row >= rowCount
                || ordinal != ((row * columnCount) + column + 1)
                || !ordinals.Add(ordinal.Value)) {
                return null;
            }
            // A drawn panel needs a name and a stored position and rotation, because VerifyGrid
            // compares against those. A hole needs none of them.
            if (!missing && (string.IsNullOrWhiteSpace(targetName) || storedRa is null || storedDec is null || storedRotation is null)) {
                return null;
            }
            panels.Add(new Node {
                Ordinal = ordinal.Value,
                Column = column.Value,
                Row = row.Value,
                RaDeg = ra.Value,
                DecDeg = dec.Value,
                Missing = missing,
                TargetName = targetName,
                PanelLabel = panelLabel,
                // A missing panel has no stored position, whatever the CLI wrote for it.
                StoredRaDeg = missing ? null : storedRa,
                StoredDecDeg = missing ? null : storedDec,
                StoredRotationDeg = missing ? null : storedRotation,
                ResidualArcsec = panelResidual,
            });
        }
        int drawn = panels.Count(n => !n.Missing);
        // At least one panel must be drawn. panelCount must equal the drawn panels and
        // missingCount the holes, so the totals the CLI reports agree with the cells it lists.
        if (drawn == 0 || panelCount != drawn || missingCount != columnCount * rowCount - drawn) {
            return null;
        }

        return new Report {
            MosaicId = mosaicId,
            MosaicName = mosaicName,
            CenterRaDeg = centerRa.Value,
            CenterDecDeg = centerDec.Value,
            PositionAngleDeg = positionAngle.Value,
            LatticeAngleDeg = latticeAngle.Value,
            NinaSense = ninaSense,
            Layout = layout,
            LayoutNote = string.IsNullOrWhiteSpace(layoutNote) ? null : layoutNote.Trim(),
            Columns = columnCount,
            Rows = rowCount,
            // Kept only where they mean something: on a one-wide axis NINA steps by nothing at
            // all. A zero would be a step of zero degrees, which is not the same answer.
            StepXDeg = columnCount > 1 ? stepX : null,
            StepYDeg = rowCount > 1 ? stepY : null,
            Projection = projection,
            ResidualArcsec = residual.Value,
            PanelCount = panelCount.Value,
            MissingCount = missingCount.Value,
            OrdinalOrder = ordinalOrder,
            // Sorted by ordinal, which is the grid's row-major order.
            Panels = panels.OrderBy(n => n.Ordinal).ToList(),
        };
    }

    /// <summary>
    /// A JSON null counts as a value only when nullable is set. Integer tokens are accepted as
    /// numbers, and NaN or Infinity is refused.
    /// </summary>
    private static bool TryNumber(JObject o, string key, bool nullable, out double? value) {
        value = null;
        if (!o.TryGetValue(key, StringComparison.Ordinal, out JToken token)) {
            return false;
        }
        if (token.Type == JTokenType.Null) {
            return nullable;
        }
        if (token.Type is not JTokenType.Float and not JTokenType.Integer) {
            return false;
        }
        double v = token.Value<double>();
        if (double.IsNaN(v) || double.IsInfinity(v)) {
            return false;
        }
        value = v;
        return true;
    }

    private static bool TryInt(JObject o, string key, bool nullable, out int? value) {
        value = null;
        if (!o.TryGetValue(key, StringComparison.Ordinal, out JToken token)) {
            return false;
        }
        if (token.Type == JTokenType.Null) {
            return nullable;
        }
        // Only integer tokens are accepted, so 3.0 is refused. A value outside the range of int
        // throws inside Value<int>() and is turned into false.
        if (token.Type != JTokenType.Integer) {
            return false;
        }
        try {
            value = token.Value<int>();
            return true;
        } catch (Exception) {
            return false;
        }
    }

    private static bool TryBool(JObject o, string key, out bool value) {
        value = false;
        if (!o.TryGetValue(key, StringComparison.Ordinal, out JToken token) || token.Type != JTokenType.Boolean) {
            return false;
        }
        value = token.Value<bool>();
        return true;
    }

    private static bool TryString(JObject o, string key, bool nullable, out string value) {
        value = null;
        if (!o.TryGetValue(key, StringComparison.Ordinal, out JToken token)) {
            return false;
        }
        if (token.Type == JTokenType.Null) {
            return nullable;
        }
        if (token.Type != JTokenType.String) {
            return false;
        }
        value = token.Value<string>();
        return true;
    }

    /// <summary>
    /// What the Framing Assistant draws the mosaic with: its camera's size, pixel size and
    /// focal length, or null when they cannot be read.
    /// </summary>
    internal static NinaOptics ReadOptics(IFramingAssistantVM vm) {
        if (vm is null) {
            return null;
        }
        // Any of the view model's getters may throw. That is treated as optics that cannot be
        // read, and the caller decides what a null means.
        try {
            return new NinaOptics {
                CameraWidthPx = vm.CameraWidth,
                CameraHeightPx = vm.CameraHeight,
                PixelSizeUm = vm.CameraPixelSize,
                FocalLengthMm = vm.FocalLength,
            };
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Where each drawn panel sits on NINA's stereographic plane, in degrees from the grid's centre.
    /// </summary>
    internal static List<NodeTarget> StereographicTargets(Report report) {
        int columns = report.Columns;
        int rows = report.Rows;
        // A one-wide axis contributes no step, whatever the report holds for it.
        double stepXDeg = columns > 1 ? report.StepXDeg.GetValueOrDefault() : 0d;
        double stepYDeg = rows > 1 ? report.StepYDeg.GetValueOrDefault() : 0d;
        bool stereographic = report.IsStereographic;
        List<NodeTarget> targets = [];
        foreach (Node node in report.Panels.Where(n => !n.Missing)) {
            // Offsets are counted in steps from the grid's centre. 3 columns give -1, 0 and 1, and
            // 4 columns give -1.5, -0.5, 0.5 and 1.5.
            double ix = node.Column - ((columns - 1) / 2d);
            double iy = node.Row - ((rows - 1) / 2d);
            // A gnomonic grid's offsets taken to NINA's stereographic plane:
            // 2 tan(θ/2) = 2 tan θ / (1 + sqrt(1 + tan² θ)).
            double xr = ix * stepXDeg * DegToRad;
            double yr = iy * stepYDeg * DegToRad;
            // For a stereographic report the offsets are used as they are. For a gnomonic one they
            // are shrunk by the radial factor. At xr = 0.1 rad and yr = 0, the factor is 2 / (1 +
            // √1.01) ≈ 0.99751.
            double factor = stereographic ? 1d : 2d / (1d + Math.Sqrt(1d + (xr * xr) + (yr * yr)));
            targets.Add(new NodeTarget(ix, iy, ix * stepXDeg * factor, iy * stepYDeg * factor));
        }
        return targets;
    }

    /// <summary>
    /// Every cell of a plain lattice, holes included, at the given steps.
    /// </summary>
    internal static List<NodeTarget> LatticeTargets(int columns, int rows, double? stepXDeg, double? stepYDeg) {
        List<NodeTarget> targets = [];
        for (int r = 0; r < rows; r++) {
            for (int c = 0; c < columns; c++) {
                // On a one-wide axis the offset is 0, so a null step on that axis does no harm.
                double ix = columns > 1 ? c - ((columns - 1) / 2d) : 0d;
                double iy = rows > 1 ? r - ((rows - 1) / 2d) : 0d;
                targets.Add(new NodeTarget(ix, iy, ix * stepXDeg.GetValueOrDefault(), iy * stepYDeg.GetValueOrDefault()));
            }
        }
        return targets;
    }

    private static double Hypot(double a, double b) => Math.Sqrt((a * a) + (b * b));

    /// <summary>
    /// The plain-lattice targets sit exactly on the lattice, so this overload measures only how
    /// well one overlap reproduces the given steps.
    /// </summary>
    internal static OverlapSolution SolveOverlap(int columns, int rows, double? stepXDeg, double? stepYDeg, NinaOptics optics) {
        return SolveOverlap(LatticeTargets(columns, rows, stepXDeg, stepYDeg), optics);
    }

    /// <summary>
    /// The one overlap NINA can take that lands its grid on every target, as a percentage
    /// first and in pixels second.
    /// </summary>
    internal static OverlapSolution SolveOverlap(IReadOnlyList<NodeTarget> targets, NinaOptics optics) {
        // Field sizes come from NINA's optics, not from the planner's, so a different camera or
        // focal length changes every answer here.
        double degPerPixel = optics.ArcsecPerPixel / 3600d;
        double fieldWidth = optics.FieldWidthDeg;
        double fieldHeight = optics.FieldHeightDeg;
        OverlapSolution solution = new();
        double sumXX = targets.Sum(t => t.Ix * t.Ix);
        double sumYY = targets.Sum(t => t.Iy * t.Iy);
        // Each axis's own best step, fitted through the grid's centre.
        double? stepX = sumXX > 0d ? targets.Sum(t => t.Ix * t.TxDeg) / sumXX : null;
        double? stepY = sumYY > 0d ? targets.Sum(t => t.Iy * t.TyDeg) / sumYY : null;
        // The overlap each axis asks for is 1 - step/field. A 0.9° step on a 1.0° field asks for
        // 10%. A step wider than the field gives a negative share.
        solution.FractionNeededX = stepX.HasValue ? 1d - (stepX.Value / fieldWidth) : null;
        solution.FractionNeededY = stepY.HasValue ? 1d - (stepY.Value / fieldHeight) : null;
        // This is the miss with both axes free, so it is what no single overlap can remove. An
        // axis with no fitted step is scored at a step of zero.
        solution.ProjectionMissDeg = WorstMiss(targets, stepX.GetValueOrDefault(), stepY.GetValueOrDefault());

        // The search runs over v = step/field, so the overlap is 1 - v. The lower bound of 1e-9
        // keeps the step above zero. Each panel's miss is a distance that varies linearly with v,
        // so the worst of them is convex in v, which the golden-section search relies on.
        double share = MinimizeConvex(v => WorstMiss(targets, fieldWidth * v, fieldHeight * v), 1e-9, 1d);
        solution.PercentMissDeg = WorstMiss(targets, fieldWidth * share, fieldHeight * share);
        // A percentage overlap is preferred and is used whenever it lands within the 5″ floor.
        // Pixels are tried only after it fails.
        if (solution.PercentMissDeg <= NoOpFloorDeg) {
            solution.Unit = PercentUnit;
            solution.Value = 1d - share;
            solution.MissDeg = solution.PercentMissDeg;
            return solution;
        }

        // A pixel overlap is solved only when both axes have a fitted step. A one-wide grid is
        // left without a pixel fallback.
        if (stepX.HasValue && stepY.HasValue) {
            solution.PixelsNeededX = (fieldWidth - stepX.Value) / degPerPixel;
            solution.PixelsNeededY = (fieldHeight - stepY.Value) / degPerPixel;
            // One overlap in degrees comes off both fields. The upper bound keeps the narrower
            // axis's step at least one pixel wide.
            double overlapDeg = MinimizeConvex(v => WorstMiss(targets, fieldWidth - v, fieldHeight - v), 0d, Math.Min(fieldWidth, fieldHeight) - degPerPixel);
            solution.PixelMissDeg = WorstMiss(targets, fieldWidth - overlapDeg, fieldHeight - overlapDeg);
            if (solution.PixelMissDeg <= NoOpFloorDeg) {
                solution.Unit = PixelUnit;
                // The overlap is stored in pixels. WorstBoundDeg converts it back with the same
                // arcsec-per-pixel figure.
                solution.Value = overlapDeg / degPerPixel;
                solution.MissDeg = solution.PixelMissDeg.Value;
                return solution;
            }
        }
        // Reaching here leaves Unit null, which is what Fits reads as "no overlap lands".
        return solution;
    }

    private static double WorstMiss(IReadOnlyList<NodeTarget> targets, double stepXDeg, double stepYDeg) {
        double worst = 0d;
        foreach (NodeTarget target in targets) {
            double miss = Hypot((target.Ix * stepXDeg) - target.TxDeg, (target.Iy * stepYDeg) - target.TyDeg);
            if (!(miss <= worst)) {
                worst = miss;
            }
        }
        return worst;
    }

    /// <summary>
    /// A golden-section search for the lowest point of <paramref name="f"/> between the bounds.
    /// </summary>
    private static double MinimizeConvex(Func<double, double> f, double low, double high) {
        // A range that is empty, inverted or NaN returns its lower bound without calling f.
        if (!(high > low)) {
            return low;
        }
        double lo = low;
        double hi = high;
        double left = hi - (InverseGoldenRatio * (hi - lo));
        double right = lo + (InverseGoldenRatio * (hi - lo));
        double fLeft = f(left);
        double fRight = f(right);
        // Each pass shrinks the interval by about 0.618. On a range of width 1, the 1e-15 width
        // stops the search after about 72 passes, long before the cap of 200.
        for (int i = 0; i < 200 && hi - lo > 1e-15; i++) {
            if (fLeft <= fRight) {
                hi = right;
                right = left;
                fRight = fLeft;
                left = hi - (InverseGoldenRatio * (hi - lo));
                fLeft = f(left);
            } else {
                lo = left;
                left = right;
                fLeft = fRight;
                right = lo + (InverseGoldenRatio * (hi - lo));
                fRight = f(right);
            }
        }
        return (lo + hi) / 2d;
    }

    /// <summary>
    /// The grid NINA is to draw for the report, or the sentence for why it will not be framed.
    /// </summary>
    internal static PlanResult Plan(Report report, NinaOptics optics) {
        // A null report, meaning the CLI answer could not be read, still yields a complete refusal
        // sentence.
        if (report is null) {
            return new PlanResult { Refusal = WithPanelsPointer("Could not read the mosaic's grid. Nothing was framed.") };
        }
        string name = report.MosaicName;
        // The push and the message use the position angle normalised to the range 0–360.
        double rotation = NightFrontFramingTargets.Normalize360(report.PositionAngleDeg);
        // The layout refusals come before the single-panel shortcut, so a mirrored or ambiguous
        // layout is refused even for a 1 by 1 grid. The CLI's own note is preferred over the
        // built-in sentence.
        if (report.Layout == AmbiguousLayout) {
            return new PlanResult {
                Refusal = string.Format(CultureInfo.InvariantCulture, WholeRefusal, name, report.LayoutNote ?? string.Format(CultureInfo.InvariantCulture, "at its stored rotation of {0:0.0}° its panels fit NINA's grid both ways round, the columns of one being the rows of the other, and only the camera's shape tells an older NightFront's mirrored layout from NINA's. State the camera's Sensor width (px) and Sensor height (px) (for a single row or column, its Focal length and Pixel size too) on the NightFront desktop app's Imaging System page, or connect the camera in NINA so its size reaches NightFront.", rotation)),
            };
        }
        if (report.Layout == NearRightAngleLayout) {
            return new PlanResult {
                Refusal = string.Format(CultureInfo.InvariantCulture, WholeRefusal, name, report.LayoutNote ?? string.Format(CultureInfo.InvariantCulture, "its panels were laid out mirrored, within 0.1° of a right angle, where there is nothing to correct for imaging, but across a grid this wide NINA's own grid at {0:0.00}° misses them past the 5″ no-op floor.", rotation)),
            };
        }
        // Any layout that is not NINA's falls through to here once ambiguous and near-right-angle
        // have been handled.
        if (!report.NinaSense) {
            if (report.LayoutNote is not null) {
                return new PlanResult { Refusal = string.Format(CultureInfo.InvariantCulture, WholeRefusal, name, report.LayoutNote) };
            }
            return new PlanResult {
                Refusal = string.Format(CultureInfo.InvariantCulture, "Could not frame '{0}' whole: its panels were laid out by an older NightFront or an AstroPM import, in the mirror image of the {2}×{3} grid NINA's Framing Assistant draws at its stored rotation of {1:0.0}°, so NINA's panels would land away from the config's. The two agree only at a multiple of 90°. Nothing was framed. To frame it whole, correct it in the NightFront desktop app first. Frame its panels one at a time instead.", name, rotation, report.Columns, report.Rows),
            };
        }

        NightFrontFramingPush.Push push = new(name, report.CenterRaDeg, report.CenterDecDeg, rotation);
        GridPlan plan = new() {
            Report = report,
            Push = push,
            Columns = report.Columns,
            Rows = report.Rows,
            Optics = optics,
        };
        // A single panel needs no overlap, so it is framed even when no optics are readable, and
        // its plan keeps a null OverlapUnit.
        if (report.Columns == 1 && report.Rows == 1) {
            return new PlanResult { Plan = plan };
        }
        // Unusable optics refuse the grid before any solving, because every field size would be
        // zero, NaN or infinite.
        if (optics is null || !optics.Usable) {
            return new PlanResult {
                Refusal = string.Format(CultureInfo.InvariantCulture, "Could not frame '{0}' whole: NINA's Framing Assistant has no usable camera size, pixel size or focal length ({1}), and the overlap it takes is a share of that field. Nothing was framed. Set them on NINA's Framing tab (connecting the camera fills its size in), or frame its panels one at a time instead.", name, DescribeOptics(optics)),
            };
        }

        List<NodeTarget> targets = StereographicTargets(report);
        OverlapSolution overlap = SolveOverlap(targets, optics);
        if (!overlap.Fits) {
            return new PlanResult { Refusal = DescribeOverlapRefusal(report, optics, overlap) };
        }
        // An overlap that fits the recovered grid is not enough on its own. The per-panel residual
        // off that grid is added before the floor is applied.
        PanelBound bound = WorstBoundDeg(report, targets, overlap, optics);
        // The test is written as not-less-or-equal so that a NaN bound refuses.
        if (!(bound.BoundDeg <= NoOpFloorDeg)) {
            return new PlanResult {
                Refusal = string.Format(CultureInfo.InvariantCulture, "Could not frame '{0}' whole: NINA could draw '{1}' up to {2} from where the config has it: the grid NightFront recovered already sits {3} off that panel (a mosaic within 0.1° of a right angle is read at its stored angle, a few arcseconds off a wide grid), and NINA's one overlap adds up to {4} there. That is past the {5} no-op floor, so the frame could not be confirmed. Nothing was framed. Frame its panels one at a time instead.", name, NodeName(bound.Node), FormatArcsec(bound.BoundDeg), FormatArcsec(bound.ResidualDeg), FormatArcsec(bound.MissDeg), FormatArcsec(NoOpFloorDeg)),
            };
        }

        plan.OverlapUnit = overlap.Unit;
        plan.OverlapValue = overlap.Value;
        plan.ProjectionResidualArcsec = overlap.ProjectionMissDeg * 3600d;
        plan.PredictedMissArcsec = overlap.MissDeg * 3600d;
        return new PlanResult { Plan = plan };
    }

    /// <summary>
    /// The drawn panel NINA could put farthest from where the config has it at the chosen
    /// overlap: its own residual off the recovered grid plus the overlap's miss there.
    /// </summary>
    internal static PanelBound WorstBoundDeg(Report report, IReadOnlyList<NodeTarget> targets, OverlapSolution overlap, NinaOptics optics) {
        double stepXDeg;
        double stepYDeg;
        if (overlap.Unit == PixelUnit) {
            // A pixel overlap is converted back to degrees and taken off both fields alike, the
            // same way SolveOverlap tried it.
            double overlapDeg = overlap.Value * optics.ArcsecPerPixel / 3600d;
            stepXDeg = optics.FieldWidthDeg - overlapDeg;
            stepYDeg = optics.FieldHeightDeg - overlapDeg;
        } else {
            stepXDeg = optics.FieldWidthDeg * (1d - overlap.Value);
            stepYDeg = optics.FieldHeightDeg * (1d - overlap.Value);
        }
        List<Node> drawn = report.Panels.Where(n => !n.Missing).ToList();
        PanelBound worst = new(null, 0d, 0d);
        // targets and drawn both come from the report's non-missing panels in the same order, so
        // index i pairs the same panel in each.
        for (int i = 0; i < drawn.Count && i < targets.Count; i++) {
            NodeTarget target = targets[i];
            double miss = Hypot((target.Ix * stepXDeg) - target.TxDeg, (target.Iy * stepYDeg) - target.TyDeg);
            // A panel with no residual of its own falls back to the grid-wide residual.
            double residualDeg = (drawn[i].ResidualArcsec ?? report.ResidualArcsec) / 3600d;
            PanelBound bound = new(drawn[i], residualDeg, miss);
            // A NaN bound is taken as the worst, and once it is held, no later panel replaces it.
            if (worst.Node is null || (!double.IsNaN(worst.BoundDeg) && (double.IsNaN(bound.BoundDeg) || bound.BoundDeg > worst.BoundDeg))) {
                worst = bound;
            }
        }
        return worst;
    }

    private static string DescribeOptics(NinaOptics optics) {
        if (optics is null) {
            return "none could be read";
        }
        return string.Format(CultureInfo.InvariantCulture, "{0}×{1} px, {2:0.##} µm pixels, {3:0.#} mm", optics.CameraWidthPx, optics.CameraHeightPx, optics.PixelSizeUm, optics.FocalLengthMm);
    }

    private static string DescribeOverlapRefusal(Report report, NinaOptics optics, OverlapSolution overlap) {
        string name = report.MosaicName;
        // A gnomonic report whose free-step fit already misses the floor is explained by the
        // projection alone, before any overlap figures are given.
        if (!report.IsStereographic && !(overlap.ProjectionMissDeg <= NoOpFloorDeg)) {
            return string.Format(CultureInfo.InvariantCulture, "Could not frame '{0}' whole: its panels were laid out on the gnomonic grid an older NightFront used, and NINA places mosaic panels stereographically. Across a grid this wide the two differ by up to {1} even with each axis's step free, past the {2} no-op floor, so no overlap NINA takes lands on every panel. Nothing was framed. Frame its panels one at a time instead.", name, FormatArcsec(overlap.ProjectionMissDeg), FormatArcsec(NoOpFloorDeg));
        }
        List<string> needs = [];
        if (overlap.FractionNeededX.HasValue) {
            needs.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0}% overlap across the sensor width", overlap.FractionNeededX.Value * 100d));
        }
        if (overlap.FractionNeededY.HasValue) {
            needs.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.0}% across its height", overlap.FractionNeededY.Value * 100d));
        }
        // A negative share means the step is wider than NINA's field, which the message states
        // only when it is so.
        bool negative = overlap.FractionNeededX.GetValueOrDefault() < 0d || overlap.FractionNeededY.GetValueOrDefault() < 0d;
        // The pixel clause appears only when a pixel overlap was tried, meaning both axes had a
        // step.
        string pixels = overlap.PixelMissDeg.HasValue
            ? string.Format(CultureInfo.InvariantCulture, ", and the closest single pixel overlap ({0:0} px across, {1:0} px up needed) up to {2}", overlap.PixelsNeededX.GetValueOrDefault(double.NaN), overlap.PixelsNeededY.GetValueOrDefault(double.NaN), FormatArcsec(overlap.PixelMissDeg.Value))
            : string.Empty;
        return string.Format(
            CultureInfo.InvariantCulture,
            "Could not frame '{0}' whole: NINA's Framing Assistant takes one overlap for both axes, and none draws this mosaic. With NINA's camera ({1}×{2} px at {3:0.00}″/px, a {4:0.00}° × {5:0.00}° field) its panels need {6}. The closest single percentage would put panels up to {7} from where the config has them{8}, past the {9} no-op floor.{10} NINA's camera or focal length most likely differs from the optics this mosaic was planned with. Nothing was framed. Frame its panels one at a time instead.",
            name,
            optics.CameraWidthPx,
            optics.CameraHeightPx,
            optics.ArcsecPerPixel,
            optics.FieldWidthDeg,
            optics.FieldHeightDeg,
            string.Join(" and ", needs),
            FormatArcsec(overlap.PercentMissDeg),
            pixels,
            FormatArcsec(NoOpFloorDeg),
            negative ? " A negative overlap means NINA's field is narrower than the mosaic's step." : string.Empty);
    }

    internal static string DescribeGrid(GridPlan plan) {
        // With no overlap unit the plan is the single-panel case.
        string overlap = plan.OverlapUnit == PercentUnit
            ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}% overlap", plan.OverlapValue * 100d)
            : plan.OverlapUnit == PixelUnit
                ? string.Format(CultureInfo.InvariantCulture, "{0:0} px overlap", plan.OverlapValue)
                : "one panel";
        return string.Format(CultureInfo.InvariantCulture, "a {0}×{1} grid at rotation {2:0.0}°, {3}", plan.Columns, plan.Rows, plan.Push.PositionAngleDeg, overlap);
    }

    /// <summary>
    /// Reads NINA's drawn panels back and compares them with the config's: their count,
    /// where each sits, and their rotation.
    /// </summary>
    internal static GridCheck VerifyGrid(IFramingAssistantVM vm, GridPlan plan) {
        if (vm is null || plan is null) {
            return new GridCheck { Outcome = GridOutcome.Unreadable };
        }
        try {
            // Checks run in order. Nothing drawn, no panels, an unreadable centre and a centre off
            // the push each stop the check before any panel is compared.
            if (!vm.RectangleCalculated || vm.Rectangle is null) {
                return new GridCheck { Outcome = GridOutcome.NothingFramed };
            }
            List<FramingRectangle> drawn = vm.CameraRectangles?.ToList() ?? new List<FramingRectangle>();
            if (drawn.Count == 0) {
                return new GridCheck { Outcome = GridOutcome.NoCameraRectangle };
            }
            NightFrontFramingTargets.Panel center = NightFrontFramingTargets.ToPanel(vm.Rectangle.Coordinates, 0d);
            if (center is null) {
                return new GridCheck { Outcome = GridOutcome.Unreadable, PanelCount = drawn.Count };
            }
            double centerSeparation = NightFrontFramingPush.SeparationDeg(plan.Push.RaDeg, plan.Push.DecDeg, center.RaDeg, center.DecDeg);
            // A centre beyond the floor means NINA is still showing an earlier framing, so the
            // panels are not compared.
            if (!(centerSeparation <= NoOpFloorDeg)) {
                return new GridCheck { Outcome = GridOutcome.CenterOff, PanelCount = drawn.Count, CenterSeparationDeg = centerSeparation };
            }
            IReadOnlyList<Node> nodes = plan.Report.Panels;
            // Drawn panels are counted against every cell, holes included, because NINA draws the
            // full grid.
            if (drawn.Count != nodes.Count) {
                return new GridCheck { Outcome = GridOutcome.WrongPanelCount, PanelCount = drawn.Count, CenterSeparationDeg = centerSeparation };
            }
            List<NightFrontFramingTargets.Panel> panels = drawn.Select(r => NightFrontFramingTargets.ToPanel(r.Coordinates, r.DSOPositionAngle)).ToList();
            if (panels.Any(p => p is null)) {
                return new GridCheck { Outcome = GridOutcome.Unreadable, PanelCount = drawn.Count };
            }

            // Each drawn panel to the grid node nearest it; two on one node, or a node left
            // without one, is not this grid.
            int[] matched = new int[nodes.Count];
            for (int i = 0; i < matched.Length; i++) {
                matched[i] = -1;
            }
            // Each drawn panel is matched to the nearest recovered grid node. Two panels nearest
            // one node stop the check, and any node left without a panel stops it too, so the
            // pairing is one to one.
            for (int p = 0; p < panels.Count; p++) {
                int nearest = 0;
                double nearestDeg = double.MaxValue;
                for (int n = 0; n < nodes.Count; n++) {
                    double separation = NightFrontFramingPush.SeparationDeg(panels[p].RaDeg, panels[p].DecDeg, nodes[n].RaDeg, nodes[n].DecDeg);
                    if (separation < nearestDeg) {
                        nearestDeg = separation;
                        nearest = n;
                    }
                }
                if (matched[nearest] >= 0) {
                    return new GridCheck { Outcome = GridOutcome.Unmatched, PanelCount = drawn.Count, Panel = NodeName(nodes[nearest]), SharedNode = true };
                }
                matched[nearest] = p;
            }
            int holes = 0;
            for (int n = 0; n < nodes.Count; n++) {
                if (matched[n] < 0) {
                    return new GridCheck { Outcome = GridOutcome.Unmatched, PanelCount = drawn.Count, Panel = NodeName(nodes[n]) };
                }
                if (nodes[n].Missing) {
                    holes++;
                }
            }

            // Worst values start at -1 so the first panel always sets them. A NaN separation or
            // rotation, once taken, is held to the end.
            Node worstNode = null;
            Node worstRotationNode = null;
            double worstSeparation = -1d;
            double worstRotation = -1d;
            double drawnRotation = 0d;
            double storedRotation = 0d;
            for (int n = 0; n < nodes.Count; n++) {
                Node node = nodes[n];
                if (node.Missing) {
                    continue;
                }
                NightFrontFramingTargets.Panel panel = panels[matched[n]];
                // Positions are compared with the config's stored coordinates, not with the
                // recovered grid used for the matching.
                double separation = NightFrontFramingPush.SeparationDeg(panel.RaDeg, panel.DecDeg, node.StoredRaDeg.Value, node.StoredDecDeg.Value);
                if (!double.IsNaN(worstSeparation) && (double.IsNaN(separation) || separation > worstSeparation)) {
                    worstSeparation = separation;
                    worstNode = node;
                }
                double stored = NightFrontFramingTargets.Normalize360(node.StoredRotationDeg.Value);
                double delta = NightFrontFramingPush.AngleDeltaDeg(panel.RotationDeg, stored);
                if (!double.IsNaN(worstRotation) && (double.IsNaN(delta) || delta > worstRotation)) {
                    worstRotation = delta;
                    worstRotationNode = node;
                    drawnRotation = panel.RotationDeg;
                    storedRotation = stored;
                }
            }

            bool disagree = false;
            // Every pair of panels is compared on rotation. The result only adds the Preserve
            // Alignment hint to a RotationOff message and never changes the outcome.
            for (int i = 0; i < panels.Count && !disagree; i++) {
                for (int j = i + 1; j < panels.Count; j++) {
                    if (!(NightFrontFramingPush.AngleDeltaDeg(panels[i].RotationDeg, panels[j].RotationDeg) <= RotationFloorDeg)) {
                        disagree = true;
                        break;
                    }
                }
            }

            GridCheck check = new() {
                PanelCount = drawn.Count,
                CenterSeparationDeg = centerSeparation,
                Panel = NodeName(worstNode),
                WorstSeparationDeg = worstSeparation,
                DrawnRotationDeg = drawnRotation,
                StoredRotationDeg = storedRotation,
                RotationsDisagree = disagree,
                Holes = holes,
            };
            // A position miss is reported ahead of a rotation miss. Both tests are written so that
            // a NaN fails them.
            if (!(worstSeparation <= NoOpFloorDeg)) {
                check.Outcome = GridOutcome.PanelOff;
            } else if (!(worstRotation <= RotationFloorDeg)) {
                check.Outcome = GridOutcome.RotationOff;
                check.Panel = NodeName(worstRotationNode);
            } else {
                check.Outcome = GridOutcome.Framed;
            }
            return check;
        } catch (Exception) {
            return new GridCheck { Outcome = GridOutcome.Unreadable };
        }
    }

    private static string NodeName(Node node) {
        if (node is null) {
            return "a panel";
        }
        // A panel with no name is named by its ordinal, which counts row-major from 1.
        if (string.IsNullOrWhiteSpace(node.TargetName)) {
            return string.Format(CultureInfo.InvariantCulture, "grid position {0}", node.Ordinal);
        }
        return node.TargetName;
    }

    internal static string FormatArcsec(double deg) {
        // Distances below one arcminute are written in arcseconds: the 5″ floor reads "5.0″".
        // Negative, NaN or larger values go to FormatSeparation.
        if (!(deg >= 0d) || !(deg < ArcminuteDeg)) {
            return NightFrontFramingPush.FormatSeparation(deg);
        }
        return string.Format(CultureInfo.InvariantCulture, "{0:0.0}″", deg * 3600d);
    }

    /// <summary>
    /// The status line for a framed grid and what reading it back found.
    /// </summary>
    internal static string Describe(GridPlan plan, GridCheck check) {
        // A null plan or check still yields a sentence; a null check reads as Unreadable.
        string name = plan?.Name ?? string.Empty;
        string grid = plan is null ? "grid" : string.Format(CultureInfo.InvariantCulture, "{0}×{1} grid", plan.Columns, plan.Rows);
        GridOutcome outcome = check?.Outcome ?? GridOutcome.Unreadable;
        switch (outcome) {
            case GridOutcome.Framed: {
                string holes = check.Holes == 0
                    ? string.Empty
                    : check.Holes == 1
                        ? "One grid position with no panel in the config is drawn as well. "
                        : string.Format(CultureInfo.InvariantCulture, "{0} grid positions with no panel in the config are drawn as well. ", check.Holes);
                return $"Framed mosaic '{name}' in NINA's Framing Assistant, {DescribeGrid(plan)}, and checked "
                    + $"every panel against the config: the farthest, '{check.Panel}', is {FormatArcsec(check.WorstSeparationDeg.GetValueOrDefault(double.NaN))} from its stored position. "
                    + holes
                    + "Nothing was written to the config. NINA's own Load Image button (or a SkyAtlas resize) puts back its last-used rotation, so press Frame again rather than reloading there before a Preview/Update.";
            }
            case GridOutcome.NothingFramed:
                return "Frame '" + name + "': the sky image did not load, so nothing is framed. " + PressFrameAgain;
            case GridOutcome.CenterOff:
                return $"Frame '{name}': the sky image did not load, so nothing is framed. NINA still shows "
                    + $"the previous framing, {NightFrontFramingPush.FormatSeparation(check.CenterSeparationDeg.GetValueOrDefault(double.NaN))} "
                    + "away. " + PressFrameAgain;
            case GridOutcome.NoCameraRectangle:
                return "Frame '" + name + "': NINA drew no panels, so this Frame cannot be checked. " + PressFrameAgain;
            case GridOutcome.WrongPanelCount:
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "Frame '{0}': NINA drew {1} panel{2} where the {3} has {4}, so this is not the mosaic's framing. ",
                    name,
                    check.PanelCount,
                    check.PanelCount == 1 ? "" : "s",
                    grid,
                    plan?.Report?.Panels.Count ?? 0) + PressFrameAgain;
            case GridOutcome.Unmatched:
                return $"Frame '{name}': NINA's {grid} does not line up with the config's panels ("
                    + (check.SharedNode ? "two drawn panels fall nearest '" + check.Panel + "'" : "no drawn panel falls nearest '" + check.Panel + "'")
                    + "). " + PressFrameAgain + " " + FramePanelsInstead;
            case GridOutcome.PanelOff:
                return $"Frame '{name}': NINA drew the {grid}, but '{check.Panel}' landed {FormatArcsec(check.WorstSeparationDeg.GetValueOrDefault(double.NaN))} from where the config has it, "
                    + $"past the {FormatArcsec(NoOpFloorDeg)} no-op floor, so an "
                    + "Update from this framing would move it. "
                    + WhyAMiss(plan)
                    + PressFrameAgain + " " + FramePanelsInstead;
            case GridOutcome.RotationOff:
                return string.Format(CultureInfo.InvariantCulture, "Frame '{0}': NINA drew '{1}' at rotation {2:0.00}° where the config has {3:0.00}°, past the {4:0.0}° no-op floor. ", name, check.Panel, check.DrawnRotationDeg.GetValueOrDefault(double.NaN), check.StoredRotationDeg.GetValueOrDefault(double.NaN), RotationFloorDeg)
                    + (check.RotationsDisagree ? "NINA's panels disagree with each other on rotation, which is what its Preserve Alignment option does: turn it off in the Framing Assistant, then Frame again. " : string.Empty)
                    + PressFrameAgain;
            default:
                return "Frame '" + name + "': NINA's framing could not be read back, so this Frame cannot be checked. " + PressFrameAgain;
        }
    }

    private static string WhyAMiss(GridPlan plan) {
        if (plan is null) {
            return string.Empty;
        }
        List<string> reasons = [];
        // Each reason is given only when it comes to at least 0.5″. The overlap's miss is named
        // only when it adds at least 0.5″ beyond what the projection already leaves.
        if (plan.ProjectionResidualArcsec >= 0.5) {
            reasons.Add(string.Format(CultureInfo.InvariantCulture, "NINA places mosaic panels stereographically and an older NightFront laid this one out gnomonically, and across this grid that alone leaves a panel up to {0:0.0}″ off.", plan.ProjectionResidualArcsec));
        }
        if (plan.PredictedMissArcsec >= 0.5 && plan.PredictedMissArcsec - plan.ProjectionResidualArcsec >= 0.5) {
            reasons.Add(string.Format(CultureInfo.InvariantCulture, "With the one overlap NINA takes, the closest grid it can draw misses by up to {0:0.0}″.", plan.PredictedMissArcsec));
        }
        if (plan.Report is not null && plan.Report.ResidualArcsec >= 0.5) {
            reasons.Add(string.Format(CultureInfo.InvariantCulture, "The config's panels themselves sit up to {0:0.0}″ off a perfect grid.", plan.Report.ResidualArcsec));
        }
        return reasons.Count == 0 ? string.Empty : string.Join(" ", reasons) + " ";
    }

    /// <summary>
    /// One cell of the grid the CLI recovered.
    /// </summary>
    public sealed class Node {
        public int Ordinal { get; set; }

        public int Column { get; set; }

        public int Row { get; set; }

        public double RaDeg { get; set; }

        public double DecDeg { get; set; }

        public bool Missing { get; set; }

        public string TargetName { get; set; }

        public string PanelLabel { get; set; }

        public double? StoredRaDeg { get; set; }

        public double? StoredDecDeg { get; set; }

        public double? StoredRotationDeg { get; set; }

        public double? ResidualArcsec { get; set; }
    }

    /// <summary>
    /// The CLI's answer for one mosaic.
    /// </summary>
    public sealed class Report {
        public string MosaicId { get; set; }

        public string MosaicName { get; set; }

        public double CenterRaDeg { get; set; }

        public double CenterDecDeg { get; set; }

        public double PositionAngleDeg { get; set; }

        public double LatticeAngleDeg { get; set; }

        public bool NinaSense { get; set; }

        public string Layout { get; set; }

        public string LayoutNote { get; set; }

        public int Columns { get; set; }

        public int Rows { get; set; }

        public double? StepXDeg { get; set; }

        public double? StepYDeg { get; set; }

        public string Projection { get; set; }

        public bool IsStereographic => string.Equals(Projection, StereographicProjection, StringComparison.Ordinal);

        public double ResidualArcsec { get; set; }

        public int PanelCount { get; set; }

        public int MissingCount { get; set; }

        public string OrdinalOrder { get; set; }

        public IReadOnlyList<Node> Panels { get; set; } = Array.Empty<Node>();
    }

    /// <summary>
    /// One panel's position in the grid, and where NINA has to put it.
    /// </summary>
    public readonly struct NodeTarget {
        public NodeTarget(double ix, double iy, double txDeg, double tyDeg) {
            Ix = ix;
            Iy = iy;
            TxDeg = txDeg;
            TyDeg = tyDeg;
        }

        public double Ix { get; }

        public double Iy { get; }

        public double TxDeg { get; }

        public double TyDeg { get; }
    }

    /// <summary>
    /// What NINA's overlap has to be for its grid to land on the panels, and how close the
    /// best one it can take comes when nothing lands exactly.
    /// </summary>
    public sealed class OverlapSolution {
        /// <summary>
        /// <see cref="PercentUnit"/>, <see cref="PixelUnit"/>, or null when there is none at
        /// all.
        /// </summary>
        public string Unit { get; set; }

        /// <summary>An overlap, meaningful only when <see cref="Unit"/> is set.</summary>
        public double Value { get; set; }

        /// <summary>How far NINA's chosen grid is from the farthest node, in degrees, at that value.</summary>
        public double MissDeg { get; set; }

        /// <summary>
        /// How far the panels sit from the closest grid NINA could draw with each axis's step
        /// free, in degrees: what the projection alone leaves.
        /// </summary>
        public double ProjectionMissDeg { get; set; }

        /// <summary>
        /// Unit is set only when a percentage or pixel overlap came within the floor.
        /// </summary>
        public bool Fits => Unit is not null;

        /// <summary>The overlap each axis's own step asks for, as a share of the field.</summary>
        public double? FractionNeededX { get; set; }

        public double? FractionNeededY { get; set; }

        // The closest percentage and pixel overlaps, and how far each misses.
        public double PercentMissDeg { get; set; }

        public double? PixelsNeededX { get; set; }

        public double? PixelsNeededY { get; set; }

        public double? PixelMissDeg { get; set; }
    }

    /// <summary>
    /// A grid framed in the Framing Assistant, with the geometry NINA is given for it.
    /// </summary>
    public sealed class GridPlan {
        public Report Report { get; set; }

        public NightFrontFramingPush.Push Push { get; set; }

        // NINA's own terms, rather than the inventory's columnCount x rowCount.
        public int Columns { get; set; }

        public int Rows { get; set; }

        // Set only together: the one overlap both axes take.
        public string OverlapUnit { get; set; }

        public double OverlapValue { get; set; }

        // The optics NINA was reproduced against, kept so the result can say which camera the
        // overlap was taken on rather than leaving it to look like the grid's own.
        public NinaOptics Optics { get; set; }

        public double ProjectionResidualArcsec { get; set; }

        /// <summary>How far the chosen overlap is predicted to put the farthest panel, in arcseconds.</summary>
        public double PredictedMissArcsec { get; set; }

        /// <summary>
        /// This requires Push to be set. Plan always sets it.
        /// </summary>
        public string Name => Push.Name;
    }

    /// <summary>
    /// The whole plan: a target to frame, or the one sentence for why NightFront will not.
    /// </summary>
    public sealed class PlanResult {
        public GridPlan Plan { get; set; }

        /// <summary>Complete, including the panels-instead clause.</summary>
        public string Refusal { get; set; }
    }

    /// <summary>
    /// The camera and telescope NINA's Framing Assistant draws with.
    /// </summary>
    public sealed class NinaOptics {

        public int CameraWidthPx { get; set; }

        public int CameraHeightPx { get; set; }

        public double PixelSizeUm { get; set; }

        public double FocalLengthMm { get; set; }

        // pixel_um / focal_mm x 206.265.
        public double ArcsecPerPixel => PixelSizeUm / FocalLengthMm * ArcsecPerPixelFactor;

        /// <summary>
        /// At 6000 px and 1.5511″/px the field is 6000 × 1.5511 / 3600 ≈ 2.585° wide.
        /// </summary>
        public double FieldWidthDeg => CameraWidthPx * ArcsecPerPixel / 3600d;

        public double FieldHeightDeg => CameraHeightPx * ArcsecPerPixel / 3600d;

        // Every figure present, positive and finite.
        public bool Usable => CameraWidthPx > 0
                              && CameraHeightPx > 0
                              && PixelSizeUm > 0d
                              && !double.IsInfinity(PixelSizeUm)
                              && FocalLengthMm > 0d
                              && !double.IsInfinity(FocalLengthMm)
                              && ArcsecPerPixel > 0d
                              && !double.IsInfinity(ArcsecPerPixel);
    }

    public enum GridOutcome {
        Framed,
        NothingFramed,
        NoCameraRectangle,
        CenterOff,
        WrongPanelCount,
        Unreadable,
        Unmatched,
        PanelOff,
        RotationOff,
    }

    /// <summary>
    /// How far NINA could draw one panel from where the config has it.
    /// </summary>
    internal readonly struct PanelBound {
        public PanelBound(Node node, double residualDeg, double missDeg) {
            Node = node;
            ResidualDeg = residualDeg;
            MissDeg = missDeg;
        }

        /// <summary>The panel the bound is about.</summary>
        public Node Node { get; }

        /// <summary>How far the config's panel sits off the recovered grid.</summary>
        public double ResidualDeg { get; }

        /// <summary>How far NINA would draw the panel from the recovered grid, at the chosen overlap.</summary>
        public double MissDeg { get; }

        /// <summary>The farthest NINA could draw the panel from where the config has it.</summary>
        public double BoundDeg => ResidualDeg + MissDeg;
    }

    public sealed class GridCheck {
        public GridOutcome Outcome { get; set; }

        public int PanelCount { get; set; }

        public double? CenterSeparationDeg { get; set; }

        public string Panel { get; set; }

        public double? WorstSeparationDeg { get; set; }

        public double? DrawnRotationDeg { get; set; }

        public double? StoredRotationDeg { get; set; }

        public bool RotationsDisagree { get; set; }

        public bool SharedNode { get; set; }

        public int Holes { get; set; }

        public bool Verified => Outcome == GridOutcome.Framed;
    }
}
