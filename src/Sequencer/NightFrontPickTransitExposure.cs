using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using RenvaLix.NINA.Nightfront.Activity;
using NINA.Astrometry;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Model.Equipment;
using NINA.Core.Utility;
using NINA.Core.Utility.Notification;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Model;
using NINA.Image.Interfaces;
using NINA.PlateSolving;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.SequenceItem.Platesolving;
using NINA.Sequencer.Interfaces;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Utility;
using NINA.Sequencer.Validations;
using Newtonsoft.Json;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// Takes test frames after centering, the filter and any defocus, and picks the longest listed
    /// exposure whose host and comparison stars stay under the plan's share of their saturation level,
    /// no longer than the rig's maximum. The choice is confirmed with one more frame (one exposure shorter
    /// if that one is over), written into the light Take Exposure items of the container right after this
    /// item, and remembered for next time. A comparison star that saturates even at the shortest exposure
    /// is dropped from the check; if the host saturates there, the item stops and the window is skipped.
    /// Built by NightFront's transit export.
    /// </summary>
    [ExportMetadata("Name", "Pick transit exposure")]
    [ExportMetadata("Description", "NightFront: after centering, the filter and any defocus, takes a test frame, predicts the longest listed exposure (no longer than the rig's maximum transit exposure) whose host and comparison stars stay under the ceiling, confirms it with one more frame (one exposure shorter if that one is over) and gives it to the window's Take Exposure loop (the container right after it). A comparison star that saturates even at the shortest exposure is dropped from the check; if the host saturates there it stops and skips the window. Built by NightFront's transit export; rarely placed by hand.")]
    [ExportMetadata("Icon", "NightFront_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontPickTransitExposure : SequenceItem, IValidatable {
        internal const string ActivitySource = "Pick transit exposure";

        private readonly IProfileService profileService;
        private readonly ICameraMediator cameraMediator;
        private readonly IImagingMediator imagingMediator;

        private bool? lastRunSucceeded;
        private string lastReport;
        private int? chosenExposureSeconds;
        private DateTime? lastRunTimestamp;

        /// <summary>
        /// Test-only: when set, takes the place of imaging — gets the exposure length and returns the
        /// host's peak (ADU).
        /// </summary>
        internal Func<int, CancellationToken, Task<double?>> MeasureOverride { get; set; }

        /// <summary>
        /// Test-only: when set, takes the place of imaging for the whole frame while still going through
        /// the same placement and measurement code.
        /// </summary>
        internal Func<int, CancellationToken, Task<Import.NightFrontTestFrame>> FrameOverride { get; set; }

        /// <summary>
        /// Test-only: takes the place of <see cref="ResolvePlacement"/>.
        /// </summary>
        internal Func<Import.NightFrontFramePlacement> PlacementOverride { get; set; }

        /// <summary>
        /// Test-only: a folder for the exposure memory instead of the app's data folder.
        /// </summary>
        internal Func<string> DataFolderOverride { get; set; }

        /// <summary>Test-only clock.</summary>
        internal Func<DateTime> UtcNowOverride { get; set; }

        [ImportingConstructor]
        public NightFrontPickTransitExposure(
            IProfileService profileService, ICameraMediator cameraMediator, IImagingMediator imagingMediator) {
            this.profileService = profileService;
            this.cameraMediator = cameraMediator;
            this.imagingMediator = imagingMediator;
            // A failed pick throws, and AbortOnError makes that stop the window.
            ErrorBehavior = InstructionErrorBehavior.AbortOnError;
        }

        private NightFrontPickTransitExposure(NightFrontPickTransitExposure copyMe)
            : this(copyMe.profileService, copyMe.cameraMediator, copyMe.imagingMediator) {
            // The test hooks are copied too, so a cloned item in a test keeps the same fakes.
            CopyMetaData(copyMe);
            ReservationId = copyMe.ReservationId;
            HostTargetId = copyMe.HostTargetId;
            HostName = copyMe.HostName;

            FilterName = copyMe.FilterName;
            // The list, the binning and the stars are copied, so editing a clone does not change
            // the original.
            ListedExposures = new List<int>(copyMe.ListedExposures ?? new List<int>());
            MatchDarkLibrary = copyMe.MatchDarkLibrary;
            SeedExposureSeconds = copyMe.SeedExposureSeconds;
            PeakCeilingFraction = copyMe.PeakCeilingFraction;
            MaxExposureSeconds = copyMe.MaxExposureSeconds;
            Gain = copyMe.Gain;
            Offset = copyMe.Offset;
            Binning = copyMe.Binning == null ? null : new BinningMode(copyMe.Binning.X, copyMe.Binning.Y);

            SetupEndsUtc = copyMe.SetupEndsUtc;
            DarkSetTemperatureC = copyMe.DarkSetTemperatureC;
            CoolingBudgetSeconds = copyMe.CoolingBudgetSeconds;
            ExoPlanetsFallbackReason = copyMe.ExoPlanetsFallbackReason;
            HostStar = copyMe.HostStar?.Copy();
            // Null entries in the comparison list stay null in the copy.
            ComparisonStars = copyMe.ComparisonStars?.Select(c => c?.Copy()).ToList();

            MeasureOverride = copyMe.MeasureOverride;
            FrameOverride = copyMe.FrameOverride;
            PlacementOverride = copyMe.PlacementOverride;
            DataFolderOverride = copyMe.DataFolderOverride;
            UtcNowOverride = copyMe.UtcNowOverride;
            SensorTemperatureOverride = copyMe.SensorTemperatureOverride;
            DelayOverride = copyMe.DelayOverride;
            SettleAnchorOverride = copyMe.SettleAnchorOverride;
        }

        public override object Clone() {
            return new NightFrontPickTransitExposure(this);
        }

        // ---- the plan ---------------------------------------------------------------------------

        [JsonProperty] public string ReservationId { get; set; }

        /// <summary>The host star's target id.</summary>
        [JsonProperty] public string HostTargetId { get; set; }
        [JsonProperty] public string HostName { get; set; }

        /// <summary>The filter the comparison stars were chosen for.</summary>
        [JsonProperty] public string FilterName { get; set; }

        /// <summary>The exposures the ladder may choose from, in seconds.</summary>
        [JsonProperty] public List<int> ListedExposures { get; set; } = new List<int>();

        /// <summary>The plan's starting exposure, in seconds.</summary>
        [JsonProperty] public int? SeedExposureSeconds { get; set; }

        /// <summary>Whether the plan asks to match the dark library.</summary>
        [JsonProperty] public bool MatchDarkLibrary { get; set; } = true;

        /// <summary>Ceiling as a fraction of each star's own saturation level.</summary>
        [JsonProperty] public double PeakCeilingFraction { get; set; } = 0.7;

        /// <summary>The top cap, in whole seconds; null leaves it to the camera's limits.</summary>
        [JsonProperty] public int? MaxExposureSeconds { get; set; }

        /// <summary>The camera's gain and offset; -1 leaves the camera as it is.</summary>
        [JsonProperty] public int Gain { get; set; } = -1;
        [JsonProperty] public int Offset { get; set; } = -1;

        /// <summary>Test frames are binned 1x1 by default.</summary>
        [JsonProperty] public BinningMode Binning { get; set; } = new BinningMode(1, 1);

        // ---- the exposure estimate ---------------------------------------------------------------

        /// <summary>The predicted end of this night's setup.</summary>
        [JsonProperty] public DateTime? SetupEndsUtc { get; set; }

        /// <summary>The libraries' dark temperature (°C); null disables the cooling wait.</summary>
        [JsonProperty] public double? DarkSetTemperatureC { get; set; }

        /// <summary>The cool-down budget, seconds.</summary>
        [JsonProperty] public int? CoolingBudgetSeconds { get; set; }

        /// <summary>Why the plan used this item in place of ExoPlanets' "Calculate exposure time";
        /// prefixed to the reports.</summary>
        [JsonProperty] public string ExoPlanetsFallbackReason { get; set; }

        /// <summary>The host star's position and brightness.</summary>
        [JsonProperty] public Import.NightFrontTransitStar HostStar { get; set; }

        /// <summary>The comparison stars, in plan order.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<Import.NightFrontTransitStar> ComparisonStars { get; set; }

        public bool? LastRunSucceeded {
            get { return lastRunSucceeded; }
            set { lastRunSucceeded = value; RaisePropertyChanged(); }
        }

        private string statusMessage = "Not yet run";

        public string StatusMessage {
            get { return statusMessage; }
            set { statusMessage = value; RaisePropertyChanged(); }
        }

        public string LastReport {
            get { return lastReport; }
            set { lastReport = value; RaisePropertyChanged(); }
        }

        public int? ChosenExposureSeconds {
            get { return chosenExposureSeconds; }
            set { chosenExposureSeconds = value; RaisePropertyChanged(); }
        }

        public string Summary {
            get {
                // Without dark-library matching, the listed exposures are not shown, because the
                // length is solved within the camera's limits.
                var ladder = MatchDarkLibrary
                    ? $"ladder {string.Join("/", ListedExposures ?? new List<int>())} s"
                    : "solved within the camera's limits";
                // Cap turns MaxExposureSeconds into the shown limit. When it returns no value, no
                // limit is shown.
                var cap = Import.NightFrontTransitLadder.Cap(MaxExposureSeconds);
                return $"{ladder}{(cap.HasValue ? $" · at most {cap.Value} s" : "")} · {FilterName} · ceiling {PeakCeilingFraction * 100:0} %";
            }
        }

        private IList<string> issues = new List<string>();

        public IList<string> Issues {
            get { return issues; }
            set { issues = value; RaisePropertyChanged(); }
        }

        public bool Validate() {
            var issues = new List<string>();

            CameraInfo camera = null;
            // An error while reading the camera counts as not connected.
            try { camera = cameraMediator?.GetInfo(); } catch (Exception) { }
            if (camera == null || !camera.Connected) {
                issues.Add("The camera is not connected, so no test frame can be taken.");
            }

            Issues = issues;
            return issues.Count == 0;
        }

        /// <summary>Roughly the first three listed exposures (30 s when none are listed), at least 10 s.</summary>
        public override TimeSpan GetEstimatedDuration() {
            // For example, listed exposures of 60/120/180 s give an estimate of 360 s. An empty
            // list gives 30 s, and the estimate is never below 10 s.
            int rungs = ListedExposures?.Count > 0 ? ListedExposures.Take(3).Sum() : 30;
            return TimeSpan.FromSeconds(Math.Max(10, rungs));
        }

        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            DateTime now = UtcNowOverride?.Invoke() ?? DateTime.UtcNow;
            string hostName = !string.IsNullOrWhiteSpace(HostName)
                ? HostName
                : (HostFromAncestors() ?? "the host");

            // The cooling wait runs before anything else, so a window skipped for temperature
            // takes no test frame and leaves the remembered exposure untouched.
            string skipCause = await AwaitDarkSetTemperatureAsync(token);
            if (skipCause != null) {
                string cooling = WithFallbackReason($"{hostName}: the transit window is skipped — {skipCause}.");
                LastReport = cooling;
                LastRunTimestamp = DateTime.Now;
                LastRunSucceeded = false;
                ChosenExposureSeconds = null;
                StatusMessage = $"Stopped: {skipCause}";
                Logger.Warning($"NightFront: {cooling}");
                NightFrontNotify.Warning($"NightFront: {cooling}", "transit-exposure");
                // The throw lets AbortOnError, set in the constructor, stop the sequence so the
                // window is skipped. The state fields are set first so the panel shows the cause.
                throw new InvalidOperationException(skipCause);
            }

            string folder = SafeFolder();
            string profileId = SafeProfileId();
            // Only the X binning is used for the memory key and the geometry, and it is clamped to
            // at least 1. A null Binning counts as 1.
            int binning = Math.Max(1, Binning?.X ?? 1);

            int? remembered = Import.NightFrontTransitExposureMemory.Recall(
                folder, profileId, HostTargetId, FilterName, binning);

            CameraInfo cameraState = cameraMediator?.GetInfo();
            // With no camera info, the limits are left open (0 to infinity), so only the listed
            // exposures and the cap bound the ladder.
            double minExposure = cameraState?.ExposureMin ?? 0.0;
            double maxExposure = cameraState?.ExposureMax ?? double.PositiveInfinity;

            // A comparison star is kept only if it has a position and a finite V magnitude. Null
            // entries are skipped, so the plan may list stars that never take part.
            var stars = (ComparisonStars ?? new List<Import.NightFrontTransitStar>())
                .Where(c => c != null && c.HasPosition && c.VMag is double v && double.IsFinite(v)).ToList();
            // The host V counts only when it is finite; NaN or infinity is treated as no V.
            double? hostVMag = HostStar?.VMag is double h && double.IsFinite(h) ? h : (double?)null;
            Import.NightFrontFramePlacement placement = null;
            string noPlacement = null;
            string comparisonNote = null;

            bool needsPlacement = HostStar != null && HostStar.HasPosition;
            // Placement is resolved only when frames are really taken and something needs it: the
            // host has a position, or comparison stars can be checked against a host V. With
            // MeasureOverride set, only a host peak comes back, so no placement is needed.
            if (MeasureOverride == null && (needsPlacement || (stars.Count > 0 && hostVMag != null))) {
                if (PlacementOverride != null) {
                    placement = PlacementOverride();
                } else {
                    (placement, noPlacement) = ResolvePlacement();
                }
            }

            // The order of these branches sets which note reaches the report. A measure override
            // comes first, then a missing host V, then a missing placement. Each branch empties
            // the star list, so the ladder then checks the host alone.
            if (stars.Count > 0 && MeasureOverride != null) {
                comparisonNote = "this step measured the host alone";
                stars = new List<Import.NightFrontTransitStar>();
            } else if (stars.Count > 0 && hostVMag == null) {
                comparisonNote = "the plan states no V for the host star, so a comparison star's "
                    + "brightness could not be checked against it";
                stars = new List<Import.NightFrontTransitStar>();
            } else if (stars.Count > 0) {
                // A placement built from the target's coordinates still carries a note here. When
                // the placement exists, that note is reported but the stars are kept.
                comparisonNote = noPlacement;
                if (placement == null) {
                    // The frame could not be placed, so no comparison star can be looked up in it.
                    comparisonNote = comparisonNote ?? "nothing to place them in the frame with";
                    stars = new List<Import.NightFrontTransitStar>();
                }
            }

            // With no comparison stars left, the report says how the host was found in the frame.
            string hostNote = null;
            // This applies only when the host must be placed and no comparison star survived. With
            // no placement, the measurement reads the brightest star near the middle of the frame
            // as the host. With a placement, any note on how it was made is passed on.
            if (MeasureOverride == null && needsPlacement && stars.Count == 0) {
                hostNote = placement == null
                    ? $"host star not placed in the frame ({noPlacement ?? "nothing to place it with"}), "
                      + "so the brightest star in the middle of the frame was read as the host"
                    : (noPlacement == null ? null : $"host star {noPlacement}");
            }
            // Both branches give the ladder the same frame shape. The override fills only
            // HostPeak, so comparison peaks stay empty, which matches the star list emptied above.
            Func<int, CancellationToken, Task<Import.NightFrontTransitFrame>> measure = MeasureOverride != null
                ? (async (seconds, t) => new Import.NightFrontTransitFrame { HostPeak = await MeasureOverride(seconds, t) })
                : (seconds, t) => MeasureFrameAsync(
                    seconds, stars, hostVMag, placement, binning, progress, t);
            // The stop check reads the clock each time it is called, not the 'now' taken at the
            // start. A long ladder can therefore stop once the stored setup end passes.
            // SetupEndsUtc is normalised with AsUtc before the compare.
            Import.NightFrontTransitPick pick = await Import.NightFrontTransitLadder.RunAsync(
                ListedExposures, MatchDarkLibrary, remembered, SeedExposureSeconds,
                PeakCeilingFraction, minExposure, maxExposure, stars.Select(c => c.Name).ToList(),
                measure, () => SetupEndsUtc.HasValue && (UtcNowOverride?.Invoke() ?? DateTime.UtcNow) >= Import.NightFrontUtc.AsUtc(SetupEndsUtc.Value), token,
                MaxExposureSeconds);

            string report = WithFallbackReason(Import.NightFrontTransitLadder.Describe(pick, hostName, FilterName, PeakCeilingFraction, comparisonNote, hostNote));
            string evidence = Import.NightFrontTransitLadder.ComparisonStatus(pick);
            LastReport = report;
            LastRunTimestamp = DateTime.Now;
            if (!pick.Succeeded) {
                LastRunSucceeded = false;
                ChosenExposureSeconds = null;
                StatusMessage = $"Stopped: {pick.Failure}";
                Logger.Warning($"NightFront: {report}");
                NightFrontNotify.Warning($"NightFront: {report}", "transit-exposure");
                // On failure the chosen exposure is cleared and nothing is written into the Take
                // Exposure items or the memory.
                throw new InvalidOperationException(pick.Failure);
            }

            // The exposure is written into the following container before the memory is updated.
            // HandOff returning 0 is not a failure; it only changes the status text.
            int set = HandOff(pick.ChosenSeconds.Value);
            ChosenExposureSeconds = pick.ChosenSeconds;
            LastRunSucceeded = true;
            StatusMessage = $"{pick.ChosenSeconds} s chosen — {evidence}{(set == 0 ? " — but no Take Exposure followed to receive it" : "")}";

            // The memory key matches the one used for Recall: folder, profile id, host target id,
            // filter and horizontal binning. 'now' is the time captured when Execute began, not
            // the time the pick finished.
            bool saved = Import.NightFrontTransitExposureMemory.Remember(
                folder, profileId, HostTargetId, FilterName, pick.ChosenSeconds.Value, now, binning);

            string note = $"{report}{(saved ? $" Remembered for next time: {pick.ChosenSeconds} s." : "")}";
            // Dropped, unchecked or unplaced stars mean the exposure went out without the full check,
            // so the outcome is logged as a warning.
            bool starsUnknown = pick.ComparisonsDropped.Count > 0
                || ((ComparisonStars ?? new List<Import.NightFrontTransitStar>()).Any(c => c != null && c.HasPosition)
                    && pick.ComparisonsChecked.Count == 0)
                || pick.Rungs.Any(r => r.HostStarMissed) || (MeasureOverride == null && needsPlacement && placement == null);
            if (starsUnknown) {
                Logger.Warning($"NightFront: {note}");
            } else {
                Logger.Info($"NightFront: {note}");
            }
            NightFrontActivityLog.Record("transit-exposure", starsUnknown ? "warning" : "info", note);
            Notification.ShowInformation($"NightFront: {hostName} — {pick.ChosenSeconds} s chosen for the transit window.");
        }

        /// <summary>
        /// Takes one frame at the given length and measures the host's peak and each comparison star's
        /// in it, using the placement to find them. Without pixel data the frame stays empty.
        /// </summary>
        private async Task<Import.NightFrontTransitFrame> MeasureFrameAsync(
            int seconds, IReadOnlyList<Import.NightFrontTransitStar> stars, double? hostVMag,
            Import.NightFrontFramePlacement placement, int binning,
            IProgress<ApplicationStatus> progress, CancellationToken token) {
            Import.NightFrontTestFrame exposure = FrameOverride != null
                ? await FrameOverride(seconds, token)
                : await CaptureAsync(seconds, progress, token);
            // A missing frame or missing pixel data yields an empty measurement rather than an
            // error. The ladder decides what an empty frame means.
            if (exposure?.Data == null) return new Import.NightFrontTransitFrame();

            // There are two host positions. HostPixel is where the host is looked for by default,
            // and HostStarPixel is the host star's own plate position. Both scale with binning,
            // because the frame is measured at the binning it was taken with.
            IReadOnlyList<(double X, double Y)?> boxes = Import.NightFrontComparisonGeometry.Place(
                placement, stars, exposure.Width, exposure.Height, binning);
            (double X, double Y)? hostPixel = Import.NightFrontComparisonGeometry.HostPixel(
                placement, HostStar, exposure.Width, exposure.Height, binning);

            (double X, double Y)? hostStarPixel = Import.NightFrontComparisonGeometry.HostStarPixel(
                placement, HostStar, exposure.Width, exposure.Height, binning);
            return Import.NightFrontStarPeak.MeasureFrame(
                exposure.Data, exposure.Width, exposure.Height, exposure.BitDepth, boxes,
                Import.NightFrontComparisonGeometry.BoxRadiusPx(placement, binning), hostPixel,
                stars.Select(c => Import.NightFrontStarPeak.ExpectedRatio(c.VMag, hostVMag)).ToList(),
                hostStarPixel, Import.NightFrontComparisonGeometry.SearchSlackPx(placement, binning));
        }

        /// <summary>
        /// Takes a snapshot exposure and returns its pixel data; the image is not saved.
        /// </summary>
        private async Task<Import.NightFrontTestFrame> CaptureAsync(
            int seconds, IProgress<ApplicationStatus> progress, CancellationToken token) {
            // The image type is a snapshot and one frame is taken, so the test frames are not
            // saved as lights. A Gain or Offset of -1 leaves the camera setting unchanged.
            var sequence = new CaptureSequence(
                seconds, CaptureSequence.ImageTypes.SNAPSHOT, null, Binning ?? new BinningMode(1, 1), 1) {
                Gain = Gain, Offset = Offset,
            };

            progress?.Report(new ApplicationStatus { Status = $"NightFront: transit test frame, {seconds} s" });
            IExposureData exposureData = await imagingMediator.CaptureImage(sequence, token, progress);
            if (exposureData == null) return null;

            IImageData imageData = await exposureData.ToImageData(progress, token);
            ushort[] flat = imageData?.Data?.FlatArray;
            var properties = imageData?.Properties;
            // Only 16-bit flat data is passed on. A missing array or missing properties gives
            // null, which MeasureFrameAsync turns into an empty frame.
            return flat == null || properties == null ? null : new Import.NightFrontTestFrame(flat, properties.Width, properties.Height, properties.BitDepth);
        }

        /// <summary>
        /// Where the comparison stars are in the camera's frame: the Center item's newest successful
        /// plate solve when there is one, otherwise the target's coordinates and rotation with the
        /// profile's pixel size and focal length. The second value is the reason there is no placement,
        /// or a note on how it was made.
        /// </summary>
        internal (Import.NightFrontFramePlacement Placement, string Skip) ResolvePlacement() {
            try {
                IDeepSkyObjectContainer target = null;
                // The nearest target container above this item supplies both the Center items
                // searched and the fallback coordinates.
                for (ISequenceContainer p = Parent; p != null; p = p.Parent) {
                    if (p is IDeepSkyObjectContainer c) { target = c; break; }
                }

                IProfile profile = profileService?.ActiveProfile;
                double pixelSize = profile?.CameraSettings?.PixelSize ?? double.NaN;
                double focalLength = profile?.TelescopeSettings?.FocalLength ?? double.NaN;

                // This is NaN when the pixel size or focal length is missing, which the checks
                // below reject.
                double scaleUnbinned = Import.NightFrontComparisonGeometry.ArcsecPerPixel(pixelSize, focalLength);

                var centerSolve = target != null ? NewestCenterSolve(target) : null;
                // A meridian flip after the solve means the solve no longer describes the frame.
                string flipNote = null;
                if (centerSolve != null) {
                    var flipSince = FlipSinceSolve(centerSolve.SolveTime);
                    if (flipSince != null) {
                        flipNote = flipSince;
                        centerSolve = null;
                    }
                }
                if (centerSolve != null) {
                    // The solve's pixel scale is for the plate-solve binning, so it is divided
                    // back to one unbinned pixel. For example, 2.4″/px solved at bin 2 gives 1.2″
                    // per unbinned pixel.
                    int solveBinning = Math.Max(1, (int)(profileService?.ActiveProfile?.PlateSolveSettings?.Binning ?? 1));
                    // The scale per unbinned pixel: the solve's own scale when it has one, else the profile's.
                    double unbinnedScale = double.IsFinite(centerSolve.Pixscale) && centerSolve.Pixscale > 0
                        ? centerSolve.Pixscale / solveBinning
                        : scaleUnbinned;
                    // If no usable scale comes from either source, the solve is ignored and the
                    // fallback below then fails on the same scale.
                    if (double.IsFinite(unbinnedScale) && unbinnedScale > 0) {
                        return (new Import.NightFrontFramePlacement {
                            CenterRaDeg = centerSolve.Coordinates.RADegrees,
                            CenterDecDeg = centerSolve.Coordinates.Dec,
                            PositionAngleDeg = centerSolve.PositionAngle,
                            ArcsecPerUnbinnedPixel = unbinnedScale,
                            Flipped = centerSolve.Flipped,
                            FromPlateSolve = true,
                        }, null);
                    }
                }

                // Fallback: the target's coordinates and rotation, the nominal scale and the plate solve
                // threshold as slack. The frame is assumed not mirrored.
                var center = target?.Target?.InputCoordinates?.Coordinates?.Transform(Epoch.J2000);
                string noSolve = flipNote ?? "no plate solve from Center";
                if (center == null) {
                    return (null, $"{noSolve}, and no target coordinates to place them in the frame with");
                }
                if (!double.IsFinite(scaleUnbinned) || !(scaleUnbinned > 0)) {
                    return (null, $"{noSolve}, and NINA's profile states no pixel size and focal length to place them with");
                }
                // The plate-solve threshold is in arcminutes and the slack is in arcseconds. For
                // example, a 2′ threshold gives 120″ of search slack; a zero or invalid threshold
                // gives none.
                double threshold = profileService?.ActiveProfile?.PlateSolveSettings?.Threshold ?? 0;
                return (new Import.NightFrontFramePlacement {
                    CenterRaDeg = center.RADegrees,
                    CenterDecDeg = center.Dec,
                    PositionAngleDeg = target.Target.PositionAngle,
                    ArcsecPerUnbinnedPixel = scaleUnbinned,
                    Flipped = false,
                    FromPlateSolve = false,
                    SlackArcsec = double.IsFinite(threshold) && threshold > 0 ? threshold * 60.0 : 0.0,
                }, flipNote != null
                    ? $"placed from the target's coordinates and rotation, assuming the frame is not mirrored: {flipNote}"
                    : "placed from the target's coordinates and rotation: no plate solve from Center was found, so the frame is assumed not mirrored");
            } catch (Exception ex) {
                Logger.Warning($"NightFront: Pick transit exposure could not place the comparison stars: {ex.Message}", nameof(ResolvePlacement));
                return (null, "they could not be placed in the frame");
            }
        }

        /// <summary>
        /// Whether a meridian flip trigger above this item has flipped after the given plate solve. The
        /// trigger keeps its last-flip time in a non-public field, so it is read by reflection. Returns
        /// the reason the solve can no longer be used, or null when it still describes the frame.
        /// </summary>
        internal string FlipSinceSolve(DateTime solveTime) {
            for (ISequenceContainer p = Parent; p != null; p = p.Parent) {
                if (!(p is ITriggerable triggerable)) continue;
                // Every meridian flip trigger on every ancestor is checked. The first one that
                // cannot report its time, or that flipped after the solve, makes the solve
                // unusable.
                foreach (ISequenceTrigger trigger in triggerable.GetTriggersSnapshot()) {
                    if (!(trigger is IMeridianFlipTrigger)) continue;
                    DateTime? flipped = LastFlipTime(trigger);
                    if (flipped == null) {
                        return $"the sequence's {trigger.Name ?? "meridian flip trigger"} does not say when it last flipped, so Center's plate solve may be from before a flip";
                    }
                    // The flip time and the solve time are compared as they are, with no
                    // conversion between time kinds.
                    if (flipped.Value > solveTime) {
                        return $"a meridian flip ran at {Clock(flipped.Value)} after Center's plate solve at {Clock(solveTime)}, so that solve no longer describes the frame";
                    }
                }
            }
            return null;
        }

        private static string Clock(DateTime t) => t.ToString("HH':'mm':'ss", CultureInfo.InvariantCulture);

        /// <summary>The trigger's last-flip time by name, wherever its base declares it.</summary>
        internal static DateTime? LastFlipTime(ISequenceTrigger trigger) {
            try {
                // Walk base classes because the field may be declared on a base type.
                for (Type type = trigger?.GetType(); type != null; type = type.BaseType) {
                    // DeclaredOnly together with the base-type walk finds the field on whichever
                    // class in the hierarchy declares it. Public and NonPublic cover either
                    // visibility.
                    var field = type.GetField("lastFlipTime",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.DeclaredOnly);
                    // A field of any other type is passed over, and the walk continues to the base
                    // class.
                    if (field != null && field.FieldType == typeof(DateTime)) {
                        return (DateTime)field.GetValue(trigger);
                    }
                }
            } catch (Exception) { }
            return null;
        }

        /// <summary>
        /// The most recent successful plate solve made by a finished Center item in the container.
        /// </summary>
        private static PlateSolveResult NewestCenterSolve(ISequenceContainer container) {
            PlateSolveResult newest = null;
            foreach (Center item in Centers(container)) {
                // Only finished Center items with a successful solve that has coordinates count.
                // Among those, the latest SolveTime wins, wherever the item sits in the tree.
                if (item.Status != SequenceEntityStatus.FINISHED) continue;
                var result = item.PlateSolveStatusVM?.PlateSolveResult;
                if (result == null || !result.Success || result.Coordinates == null) continue;
                if (newest == null || result.SolveTime > newest.SolveTime) newest = result;
            }
            return newest;
        }

        private static IEnumerable<Center> Centers(ISequenceContainer container) {
            foreach (var item in container.GetItemsSnapshot()) {
                if (item is Center center) yield return center;
                else if (item is ISequenceContainer c) foreach (var inner in Centers(c)) yield return inner;
            }
        }

        /// <summary>The nearest enclosing target container's name, for messages only.</summary>
        internal string HostFromAncestors() {
            for (ISequenceContainer p = Parent; p != null; p = p.Parent) {
                if (p is IDeepSkyObjectContainer t) {
                    string tn = t.Target?.TargetName;
                    return !string.IsNullOrWhiteSpace(tn) ? tn : p.Name;
                }
            }
            return null;
        }

        /// <summary>The exposure-memory folder: NightFront's data folder, apart from tests.</summary>
        private string SafeFolder() {
            // A failure to read the folder gives null, which is passed to the memory calls
            // unchanged.
            try { return DataFolderOverride != null ? DataFolderOverride() : NightFrontFolders.DataFolder; } catch (Exception) { return null; }
        }

        private string SafeProfileId() {
            // Without a profile the id becomes an empty string, so memory entries are not tied to
            // a profile.
            try { return profileService?.ActiveProfile?.Id.ToString() ?? string.Empty; } catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Waits for the camera's sensor to reach the dark library's temperature, up to this night's
        /// settle deadline. Does not wait when the plan has no dark temperature. Returns the skip cause
        /// or null.
        /// </summary>
        internal Task<string> AwaitDarkSetTemperatureAsync(CancellationToken token) {
            // With no dark temperature, no wait takes place and no skip is possible.
            if (!(DarkSetTemperatureC is double dark)) return Task.FromResult<string>(null);
            return Import.NightFrontTransitCooling.AwaitSensorAsync(
                ReadSensor, dark, SettleDeadlineUtc(),
                UtcNowOverride ?? (() => DateTime.UtcNow),
                DelayOverride ?? Task.Delay, token);
        }

        /// <summary>Test-only: the camera sensor temperature (°C), null when it has no thermometer.</summary>
        internal Func<double?> SensorTemperatureOverride { get; set; }

        /// <summary>Test-only delay.</summary>
        internal Func<TimeSpan, CancellationToken, Task> DelayOverride { get; set; }

        /// <summary>
        /// Test-only: takes the place of the enclosing transit container's settle anchor.
        /// </summary>
        internal Func<DateTime?> SettleAnchorOverride { get; set; }

        /// <summary>The cooling wait's deadline, from the enclosing transit container's settle anchor,
        /// the cooling budget and the stored setup end.</summary>
        internal DateTime? SettleDeadlineUtc() {
            return Import.NightFrontTransitCooling.SettleDeadline(
                SettleAnchorOverride != null
                    ? SettleAnchorOverride()
                    : NightFrontTransitContainer.Above(this)?.SettleAnchorUtc,
                Import.NightFrontTransitCooling.CoolingBudget(CoolingBudgetSeconds),
                SetupEndsUtc);
        }

        /// <summary>The camera's sensor temperature, or null when it is not connected.</summary>
        private double? ReadSensor() {
            if (SensorTemperatureOverride != null) return SensorTemperatureOverride();
            try {
                CameraInfo state = cameraMediator?.GetInfo();
                // A disconnected camera reads as null, the same as a camera with no thermometer.
                return state == null || !state.Connected ? (double?)null : state.Temperature;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>Prefixes the reason this item replaced ExoPlanets' one, when the plan gives it.</summary>
        internal string WithFallbackReason(string report) =>
            string.IsNullOrWhiteSpace(ExoPlanetsFallbackReason)
                ? report
                : $"Pick transit exposure instead of ExoPlanets' Calculate exposure time: {ExoPlanetsFallbackReason}. {report}";

        /// <summary>
        /// Writes the exposure into every light Take Exposure item inside the first container after this
        /// item. Returns the number of items written.
        /// </summary>
        internal int HandOff(int seconds) {
            // Only the siblings that follow this item in the same parent are searched. The first
            // of them that is a container receives the exposure, and any later containers do not.
            ISequenceContainer parent = Parent;
            if (parent == null) return 0;
            var items = parent.GetItemsSnapshot().ToList();
            // If this item is not found among its parent's items, nothing is written.
            int mine = items.IndexOf(this);
            var below = mine < 0 ? null : items.Skip(mine + 1).OfType<ISequenceContainer>().FirstOrDefault();
            if (below == null) return 0;

            int written = 0;
            foreach (var exposure in LightExposures(below)) {
                // The exposure is written even when the item already has that value, and every
                // write is counted.
                exposure.ExposureTime = seconds;
                written++;
            }
            return written;
        }

        private static IEnumerable<TakeExposure> LightExposures(ISequenceContainer container) {
            foreach (var item in container.GetItemsSnapshot()) {
                if (item is TakeExposure te
                        && string.Equals(te.ImageType, "LIGHT", StringComparison.OrdinalIgnoreCase)) {
                    yield return te;
                } else if (item is ISequenceContainer inner) {
                    foreach (var t in LightExposures(inner)) yield return t;
                }
            }
        }

        public DateTime? LastRunTimestamp {
            get { return lastRunTimestamp; }
            set { lastRunTimestamp = value; RaisePropertyChanged(); }
        }
        public override string ToString() {
            return $"Category: {Category}, Item: {nameof(NightFrontPickTransitExposure)}, Host: {HostName}, Filter: {FilterName}";
        }
    }
}
