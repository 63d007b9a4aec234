using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.Utility;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    [ExportMetadata("Name", "Check ExoPlanets' exposure")]
    [ExportMetadata("Description", "NightFront: around the ExoPlanets plugin's Calculate exposure time in a transit window, checks that the exposure it gives the window's Take Exposure loop is one this rig lists (it has darks for), and that it did not skip. If not, the window is skipped rather than imaged without darks. Built by NightFront's transit export; never placed by hand.")]
    [ExportMetadata("Icon", "NightFront_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontExoPlanetsCheck : SequenceItem
    {
        /// <summary>
        /// Placed before the plugin's Calculate exposure time: waits for the sensor to reach the darks'
        /// set point when <see cref="DarkSetTemperatureC"/> is given, then checks the plugin's predefined
        /// exposure times against <see cref="ListedExposures"/>.
        /// </summary>
        public const string BeforeCalculation = "before-calculation";

        /// <summary>
        /// Placed after the plugin's Calculate exposure time, inside the Take Exposure loop: the
        /// calculation must not have skipped, and the exposure it handed over must be a rung
        /// <see cref="ListedExposures"/> lists. <see cref="FilterName"/> is the filter this rung's darks
        /// are kept under, for the log.
        /// </summary>
        public const string AfterHandOff = "after-hand-off";

        private readonly ICameraMediator cameraMediator;

        private bool? lastRunSucceeded;

        /// <summary>
        /// Replace with a stub in tests; when null, the installed ExoPlanets plugin's settings are read.
        /// </summary>
        internal Func<NightFrontExoPlanets.ListSettings> SettingsReader { get; set; }

        /// <summary>
        /// The type for a settings file's recorded plugin guid, injectable so a test can use a
        /// file's own type rather than the installed ExoPlanets pair. Null falls back to
        /// <see cref="NightFrontExoPlanets.ResolveInstalledType"/>.
        /// </summary>
        internal Func<string, Type> TypeResolver { get; set; }

        [ImportingConstructor]
        public NightFrontExoPlanetsCheck(ICameraMediator cameraMediator) : this()
        {
            this.cameraMediator = cameraMediator;
        }

        /// <summary>
        /// The exposures this rig has darks for, in seconds; empty when there is no list.
        /// </summary>
        [JsonProperty]
        public List<int> ListedExposures { get; set; } = new List<int>();

        /// <summary>
        /// True when the transit's camera has a dark library, so the handed-over exposure must be one
        /// of <see cref="ListedExposures"/>.
        /// </summary>
        [JsonProperty]
        public bool MatchDarkLibrary { get; set; } = true;

        private string statusMessage = "Not yet run";

        public NightFrontExoPlanetsCheck()
        {
            // The default makes a refusal abort rather than continue, which is how a failed check
            // skips the transit window.
            ErrorBehavior = InstructionErrorBehavior.AbortOnError;
        }

        private NightFrontExoPlanetsCheck(NightFrontExoPlanetsCheck copyMe) : this(copyMe.cameraMediator)
        {
            CopyMetaData(copyMe);
            Stage = copyMe.Stage;
            // The list is copied so that editing a clone's rungs never changes the original's.
            ListedExposures = new List<int>(copyMe.ListedExposures ?? new List<int>());
            MatchDarkLibrary = copyMe.MatchDarkLibrary;
            FilterName = copyMe.FilterName;
            HostName = copyMe.HostName;
            // Test seams are carried over so a cloned check in a test keeps its stubs.
            SettingsReader = copyMe.SettingsReader;
            TypeResolver = copyMe.TypeResolver;
            DarkSetTemperatureC = copyMe.DarkSetTemperatureC;
            SetupEndsUtc = copyMe.SetupEndsUtc;
            CoolingBudgetSeconds = copyMe.CoolingBudgetSeconds;
            SettleAnchorOverride = copyMe.SettleAnchorOverride;
            SensorTemperatureOverride = copyMe.SensorTemperatureOverride;
            DelayOverride = copyMe.DelayOverride;
            UtcNowOverride = copyMe.UtcNowOverride;
        }

        /// <inheritdoc />
        public override object Clone()
        {
            return new NightFrontExoPlanetsCheck(this);
        }

        /// <summary>Which check this instruction runs: <see cref="BeforeCalculation"/> or <see cref="AfterHandOff"/>.</summary>
        [JsonProperty]
        public string Stage { get; set; }

        /// <summary>The transit's filter, for the log.</summary>
        [JsonProperty]
        public string FilterName { get; set; }

        /// <summary>The host's name for the log; when empty, it is taken from the enclosing target.</summary>
        [JsonProperty]
        public string HostName { get; set; }

        #region Per-window values (written by the transit export; null means none for that window)

        /// <summary>
        /// The darks' set point: when set, the check waits for the sensor to be at it before the
        /// calculation runs, and the window is skipped if the sensor is not there by the deadline.
        /// </summary>
        [JsonProperty]
        public double? DarkSetTemperatureC { get; set; }

        /// <summary>
        /// When the setup is expected to have ended; the cooling deadline is counted from it when
        /// there is no settle anchor.
        /// </summary>
        [JsonProperty]
        public DateTime? SetupEndsUtc { get; set; }

        /// <summary>
        /// The cooling budget, in seconds, the rig gives the sensor.
        /// </summary>
        [JsonProperty]
        public int? CoolingBudgetSeconds { get; set; }

        // Test seams, set only by the tests: there is no real camera or settle anchor in a test.
        internal Func<DateTime?> SettleAnchorOverride { get; set; }
        internal Func<double?> SensorTemperatureOverride { get; set; }
        internal Func<TimeSpan, CancellationToken, Task> DelayOverride { get; set; }
        internal Func<DateTime> UtcNowOverride { get; set; }

        #endregion

        public bool? LastRunSucceeded
        {
            get => lastRunSucceeded;
            set
            {
                lastRunSucceeded = value;
                RaisePropertyChanged(nameof(LastRunSucceeded));
            }
        }

        public string StatusMessage
        {
            get => statusMessage;
            set
            {
                statusMessage = value;
                RaisePropertyChanged(nameof(StatusMessage));
            }
        }

        public string Summary
        {
            get
            {
                if (Stage == BeforeCalculation)
                {
                    return "ExoPlanets' predefined exposure times must be ones this rig lists";
                }

                if (!MatchDarkLibrary)
                {
                    return "ExoPlanets' Calculate exposure time must not have skipped";
                }

                return "the exposure handed to the loop must be one of " +
                       string.Join("/", ListedExposures ?? new List<int>()) + " s";
            }
        }

        /// <inheritdoc />
        public override TimeSpan GetEstimatedDuration() => TimeSpan.Zero;

        /// <inheritdoc />
        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token)
        {
            string failure;
            switch (Stage)
            {
                case BeforeCalculation:
                    // The temperature gate runs first; the live list is read only when the sensor
                    // reached the set point in time, so a cold-sensor refusal is the one reported.
                    failure = await CheckTemperatureAsync(token) ?? CheckLiveList();
                    break;
                case AfterHandOff:
                    failure = CheckHandOff();
                    break;
                default:
                    failure = null;
                    break;
            }

            if (failure == null)
            {
                LastRunSucceeded = true;
                // An unknown or empty Stage still counts as success, so a misconfigured check
                // never stops the window; only the status text tells it apart.
                StatusMessage = Stage == BeforeCalculation || Stage == AfterHandOff
                    ? "Checked"
                    : "Unknown stage \"" + Stage + "\": nothing checked";
                return;
            }

            // An explicit HostName wins over the enclosing target's name; "the host" is used only
            // when neither gives a non-blank name.
            var host = !string.IsNullOrWhiteSpace(HostName) ? HostName : HostFromAncestors() ?? "the host";
            var reason = host + "'s transit window is skipped: " + failure + ".";
            LastRunSucceeded = false;
            StatusMessage = "Stopped: " + failure;
            Logger.Warning("NightFront: " + reason);
            NightFrontNotify.Warning("NightFront: " + reason, "transit-exposure");
            // Throwing is what skips the window: with AbortOnError set in the constructor, the
            // failure stops the enclosing instructions instead of letting the loop image without
            // darks.
            throw new InvalidOperationException(failure);
        }

        /// <summary>
        /// Waits for the sensor to be at the darks' set point until the cooling deadline. Returns the
        /// refusal, or null when the gate is open (including when there is no temperature gate at all).
        /// </summary>
        internal async Task<string> CheckTemperatureAsync(CancellationToken token)
        {
            // No set point means no temperature gate, so the check passes straight through.
            if (DarkSetTemperatureC is not double setPoint)
            {
                return null;
            }

            // The settle anchor from the enclosing transit container is preferred; SetupEndsUtc is
            // used only when there is no anchor, and the budget is added to whichever is chosen.
            var deadline = NightFrontTransitCooling.SettleDeadline(
                SettleAnchorOverride != null
                    ? SettleAnchorOverride()
                    : NightFrontTransitContainer.Above(this)?.SettleAnchorUtc,
                NightFrontTransitCooling.CoolingBudget(CoolingBudgetSeconds),
                SetupEndsUtc);
            var hold = await NightFrontTransitCooling.AwaitSensorAsync(
                ReadSensor, setPoint, deadline, UtcNowOverride ?? (() => DateTime.UtcNow),
                DelayOverride ?? Task.Delay, token);
            // A null hold means the sensor reached the set point before the deadline.
            return hold == null ? null : "before ExoPlanets' Calculate exposure time ran, " + hold;
        }

        private double? ReadSensor()
        {
            if (SensorTemperatureOverride != null)
            {
                return SensorTemperatureOverride();
            }

            // No reading when the camera is missing or disconnected.
            try
            {
                // Any failure reading the camera counts as no reading, leaving the wait to decide,
                // rather than ending the sequence with an exception.
                return cameraMediator?.GetInfo() is CameraInfo info && info.Connected ? info.Temperature : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the ExoPlanets plugin's live predefined exposure settings against the rungs this rig
        /// lists, when this window's camera has a library at all.
        /// </summary>
        internal string CheckLiveList()
        {
            // Without a dark library there are no rungs to match, so the live list is not checked.
            if (!MatchDarkLibrary)
            {
                return null;
            }

            var settings = (SettingsReader ?? (() =>
                NightFrontExoPlanets.ReadListSettings(TypeResolver ?? NightFrontExoPlanets.ResolveInstalledType)))();
            // FilterName only labels the message; a null name becomes "the transit's filter".
            var why = NightFrontExoPlanets.CheckList(true, ListedExposures ?? new List<int>(), FilterName ?? "the transit's filter",
                settings, null);
            return why == null ? null : "before ExoPlanets' Calculate exposure time ran, " + why;
        }

        /// <summary>
        /// The calculation must have found an exposure (so it did not skip), and the Take Exposure
        /// instructions after this check must carry a rung this rig lists. Read live from the window's
        /// own container.
        /// </summary>
        internal string CheckHandOff()
        {
            // A check not inside a container, or not found among its siblings, has nothing to
            // compare and passes.
            var container = Parent;
            if (container is null)
            {
                return null;
            }

            var siblings = container.GetItemsSnapshot().ToList();
            var index = siblings.IndexOf(this);
            if (index < 0)
            {
                return null;
            }

            // The calculation is the last item before this one that is not itself a check.
            var calculation = siblings.Take(index).Where(i => !(i is NightFrontExoPlanetsCheck)).LastOrDefault();
            // The skip check applies even without a dark library: a skipped calculation leaves the
            // loop at an unmeasured exposure.
            if (calculation is not null && calculation.Status == SequenceEntityStatus.SKIPPED)
            {
                return "ExoPlanets' Calculate exposure time skipped (it found no usable exposure), so the loop would " +
                       "have imaged at the exposure nobody measured";
            }

            if (!MatchDarkLibrary)
            {
                return null;
            }

            // An empty list refuses every light exposure after this check, and the message then
            // says "none".
            var rungs = ListedExposures ?? new List<int>();
            // Only items after this check are examined, including those in nested containers, so
            // exposures before the calculation are not judged.
            foreach (var take in siblings.Skip(index + 1).SelectMany(LightExposures))
            {
                // Exposure times compare exactly with the whole-second rungs, so 30.5 s never
                // matches a 30 s rung.
                if (!rungs.Any(step => take.ExposureTime == step))
                {
                    return "ExoPlanets handed the loop " + take.ExposureTime + " s, which this rig does not list for " +
                           (FilterName ?? "the transit's filter") + " (it lists " +
                           (rungs.Count == 0 ? "none" : string.Join(", ", rungs.OrderBy(v => v).Select(v => v + " s"))) +
                           "), so it has no dark";
                }
            }

            return null;
        }

        /// <summary>
        /// The LIGHT exposures in an item, including those inside nested containers.
        /// </summary>
        private static IEnumerable<TakeExposure> LightExposures(ISequenceItem item)
        {
            if (item is TakeExposure take)
            {
                // Only LIGHT frames need a matching dark; other image types are passed over, and a
                // TakeExposure is never searched for children.
                if (string.Equals(take.ImageType, "LIGHT", StringComparison.OrdinalIgnoreCase))
                {
                    yield return take;
                }
                yield break;
            }

            if (item is ISequenceContainer branch)
            {
                foreach (var child in branch.GetItemsSnapshot())
                {
                    foreach (var found in LightExposures(child))
                    {
                        yield return found;
                    }
                }
            }
        }

        /// <summary>
        /// The host's name for the log, from the enclosing deep-sky container (its target's name, or
        /// the container's own), or null when this check is not under one.
        /// </summary>
        private string HostFromAncestors()
        {
            var ancestor = Parent;
            while (ancestor != null)
            {
                if (ancestor is IDeepSkyObjectContainer target)
                {
                    var named = target.Target?.TargetName;
                    // A target with a blank name falls back to the container's own name.
                    return !string.IsNullOrWhiteSpace(named) ? named : ancestor.Name;
                }
                ancestor = ancestor.Parent;
            }
            return null;
        }

        public override string ToString()
        {
            return $"Category: {Category}, Item: {nameof(NightFrontExoPlanetsCheck)}, Stage: {Stage}, Filter: {FilterName}";
        }
    }
}
