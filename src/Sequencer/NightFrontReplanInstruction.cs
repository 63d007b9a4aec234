/*
 * A sequence instruction that replans the rest of the night into a NightFront container. On
 * execution it prefers the container that follows it and otherwise takes any in the sequence. It
 * hands a request to NightFrontReplanRunner, then turns the outcome into an exception for a
 * failure or a notification for an installed plan. Its two settings, ReplanNonGaPlans and
 * ExposureVariant, are the only serialized members, and they are carried into clones and into each
 * request. Static helpers decide when a replan is declined, name the scratch plan file and build
 * the planner's replan argument list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NINA.Astrometry.Interfaces;
using NINA.Core.Model;
using NINA.Core.Utility.Notification;
using NINA.Core.Utility.WindowService;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.PlateSolving.Interfaces;
using NINA.Profile.Interfaces;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Utility.DateTimeProvider;
using NINA.WPF.Base.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// Replans the rest of tonight from where the night stands and installs the new plan in the
    /// NightFront Container after it (or, failing that, anywhere in the sequence), through
    /// <see cref="NightFrontReplanRunner"/>. A plan not built by the optimizer is left alone unless
    /// <see cref="ReplanNonGaPlans"/> is ticked; <see cref="ExposureVariant"/> names the config's
    /// exposure variant to plan with, blank for its own exposures.
    /// </summary>
    [ExportMetadata("Name", "NightFront Replan")]
    [ExportMetadata("Description", "Replans the rest of tonight from the frames already taken and puts the new plan in the NightFront Container. " +
                                   "Name an exposure variant to replan with it (e.g. shorter exposures in wind); tick \"Replan hand-built plans\" to replan a plan the optimizer did not build.")]
    [ExportMetadata("Icon", "NightFront_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontReplanInstruction : SequenceItem {
        /// <summary>
        /// Built once in the constructor from the injected services and shared by reference with
        /// every clone.
        /// </summary>
        private readonly NightFrontJsonImporter importer;
        private readonly IProfileService profileService;
        private readonly IWeatherDataMediator weatherDataMediator;
        private readonly ISafetyMonitorMediator safetyMonitorMediator;
        private readonly IRotatorMediator rotatorMediator;
        private readonly ICameraMediator cameraMediator;
        private bool replanNonGaPlans;
        private string exposureVariant;

        /// <summary>
        /// MEF calls this constructor. Most services are only handed to the importer; five are kept
        /// because each replan request needs them.
        /// </summary>
        [ImportingConstructor]
        public NightFrontReplanInstruction(
            IProfileService profileService,
            ICameraMediator cameraMediator,
            IImagingMediator imagingMediator,
            IImageSaveMediator imageSaveMediator,
            IImageHistoryVM imageHistoryVM,
            IFilterWheelMediator filterWheelMediator,
            IGuiderMediator guiderMediator,
            IFocuserMediator focuserMediator,
            IAutoFocusVMFactory autoFocusVMFactory,
            ITelescopeMediator telescopeMediator,
            IRotatorMediator rotatorMediator,
            IDomeMediator domeMediator,
            IDomeFollower domeFollower,
            IPlateSolverFactory plateSolverFactory,
            IWindowServiceFactory windowServiceFactory,
            INighttimeCalculator nighttimeCalculator,
            IFramingAssistantVM framingAssistantVM,
            IApplicationMediator applicationMediator,
            IPlanetariumFactory planetariumFactory,
            IList<IDateTimeProvider> dateTimeProviders,
            ISafetyMonitorMediator safetyMonitorMediator,
            IWeatherDataMediator weatherDataMediator) {
            // Name also becomes the request's LogSubject.
            Name = "NightFront Replan";
            Category = "NightFront";
            importer = new NightFrontJsonImporter(profileService, cameraMediator, imagingMediator, imageSaveMediator, imageHistoryVM,
                filterWheelMediator, guiderMediator, focuserMediator, autoFocusVMFactory, telescopeMediator, rotatorMediator, domeMediator,
                domeFollower, plateSolverFactory, windowServiceFactory, nighttimeCalculator, framingAssistantVM, applicationMediator,
                planetariumFactory, dateTimeProviders,
                new NightFrontReadoutModeDefaults(cameraMediator, profileService, () => NightFrontFolders.DataFolder, () => DateTime.Now),
                safetyMonitorMediator);
            this.profileService = profileService;
            this.weatherDataMediator = weatherDataMediator;
            this.safetyMonitorMediator = safetyMonitorMediator;
            this.rotatorMediator = rotatorMediator;
            this.cameraMediator = cameraMediator;
        }

        /// <summary>
        /// A clone shares the same importer and service instances; only the two settings are copied
        /// by value.
        /// </summary>
        private NightFrontReplanInstruction(NightFrontReplanInstruction copyMe) : base(copyMe) {
            importer = copyMe.importer;
            profileService = copyMe.profileService;
            weatherDataMediator = copyMe.weatherDataMediator;
            safetyMonitorMediator = copyMe.safetyMonitorMediator;
            rotatorMediator = copyMe.rotatorMediator;
            cameraMediator = copyMe.cameraMediator;
            // Assigned through the properties, so the clone raises PropertyChanged for each
            // setting.
            ReplanNonGaPlans = copyMe.ReplanNonGaPlans;
            ExposureVariant = copyMe.ExposureVariant;
        }

        /// <summary>"Replan hand-built plans": replan a plan the optimizer did not build.</summary>
        [JsonProperty]
        public bool ReplanNonGaPlans {
            get => replanNonGaPlans;
            set {
                replanNonGaPlans = value;
                // Notifies bindings; the setter does not validate the value.
                RaisePropertyChanged();
            }
        }

        /// <summary>The config's exposure variant to plan with; blank for the targets' own exposures.</summary>
        [JsonProperty]
        public string ExposureVariant {
            get => exposureVariant;
            set {
                // Stored as entered; blank or whitespace handling happens when the request's
                // arguments are built.
                exposureVariant = value;
                RaisePropertyChanged();
            }
        }

        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            // A container later in this instruction's own list wins over one found elsewhere in
            // the sequence.
            var container = NightFrontContainer.FindNext(Parent?.Items, this) ?? NightFrontContainer.FindAnywhere(this);
            if (container == null) {
                // Throwing marks the instruction as failed in the sequence instead of passing
                // silently.
                throw new InvalidOperationException("There is no NightFront Container in this sequence to replan.");
            }

            // Now is local time. EmptyContainerOnNothingToPlan is always true for this
            // instruction, and TreeAnchor lets the runner locate this instruction in the tree.
            var outcome = await NightFrontReplanRunner.RunAsync(new NightFrontReplanRequest {
                Container = container,
                TreeAnchor = this,
                Folder = NightFrontFolders.DataFolder,
                Now = DateTime.Now,
                ReplanNonGaPlans = ReplanNonGaPlans,
                ExposureVariant = ExposureVariant,
                EmptyContainerOnNothingToPlan = true,
                LogSubject = Name,
                Importer = importer,
                ProfileService = profileService,
                WeatherDataMediator = weatherDataMediator,
                SafetyMonitorMediator = safetyMonitorMediator,
                RotatorMediator = rotatorMediator,
                CameraMediator = cameraMediator,
            }, progress, token);

            // Each failure kind maps to a message; Installed and any other kind map to null and do
            // not throw.
            var failure = outcome.Kind switch {
                NightFrontReplanOutcomeKind.CliMissing => $"the NightFront CLI could not be found (expected at '{outcome.ExpectedCliPath}')",
                NightFrontReplanOutcomeKind.NoConfig => "no NightFront config was found",
                NightFrontReplanOutcomeKind.CliBusy => "another NightFront CLI run is in progress",
                NightFrontReplanOutcomeKind.CliFailed => $"the NightFront CLI exited {outcome.CliExitCode}: {outcome.CliOutput}",
                NightFrontReplanOutcomeKind.NoPlan => outcome.Result?.Message ?? "the replan produced no plan",
                _ => null,
            };
            if (failure != null) {
                // Tells the user the current plan is still in place.
                throw new InvalidOperationException($"NightFront could not replan: {failure}. Tonight's plan has been left in place.");
            }
            // Only an installed plan produces a notification; other non-failure outcomes finish
            // quietly.
            if (outcome.Kind == NightFrontReplanOutcomeKind.Installed) {
                Notification.ShowInformation($"NightFront: replanned the rest of the night — {NightFrontPlanApplier.DescribeTargets(outcome.Imported)}" +
                                             outcome.MovingNotesSuffix + outcome.ReservationNotesSuffix + outcome.SiteNotesSuffix);
            }
        }

        /// <summary>Whether a replan leaves the plan alone: it was not built by the optimizer and hand-built plans are not replanned.</summary>
        internal static bool ShouldDeclineReplan(NightFrontPlanAuthorship authorship, bool replanNonGaPlans) =>
            authorship != null && !authorship.IsGaAuthored && !replanNonGaPlans;

        /// <summary>The replan's scratch plan beside its final plan file, moved into place once imported.</summary>
        internal static string BuildCliOutputPath(string folder, string finalOutputPath) =>
            Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(finalOutputPath)}.{Guid.NewGuid():N}.plan-tmp.json");

        /// <summary>
        /// The planner's replan command: the search preset, overfill, tonight's progress, the exposure
        /// variant, plan selection, horizon, site, collected frames, the plug-in's capabilities and
        /// the plan's end, then the config, the conditions (a path or "none") and the output path.
        /// </summary>
        internal static List<string> BuildReplanArguments(string preset, string configPath, string progressPath,
            string conditionsPathOrNone, string outputPath, string collectedPathOrNone, string exposureVariant,
            string planSelection, IProfileService profileService, bool overfill = false,
            string movingConfigNameFlag = null, DateTime? planUntil = null) {
            // The subcommand comes first and the preset always follows it.
            var arguments = new List<string> { "replan", "--preset=" + preset };
            // A bare switch goes before the --name=value flags, so it never takes a word after it.
            if (overfill) {
                arguments.Add("--overfill");
            }
            arguments.Add("--progress=" + progressPath);
            // A variant that normalizes to null adds no flag, so the planner uses the targets' own
            // exposures.
            if (NightFrontReplanRunner.NormalizedVariant(exposureVariant) is { } variant) {
                arguments.Add("--variant=" + variant);
            }
            // Each optional flag is added only when its builder returns one, and the order of the
            // flags is fixed by these statements.
            if (NightFrontPlanSelection.BuildFlagOrNull(planSelection) is { } selection) {
                arguments.Add(selection);
            }
            if (NightFrontHorizon.BuildFlagOrNull(profileService) is { } horizon) {
                arguments.Add(horizon);
            }
            if (NightFrontSiteNear.BuildFlagOrNull(profileService, configPath) is { } near) {
                arguments.Add(near);
            }
            // "none" is the no-ledger sentinel, never a path.
            if (!string.IsNullOrEmpty(collectedPathOrNone) && collectedPathOrNone != "none") {
                arguments.Add("--collected=" + collectedPathOrNone);
            }
            // Added verbatim, so the caller supplies the whole flag text.
            if (movingConfigNameFlag != null) {
                arguments.Add(movingConfigNameFlag);
            }
            if (planUntil is { } until) {
                // Converted to UTC and formatted with the invariant culture and a literal Z, so
                // locale settings cannot change the text. For example, 23:15 local at UTC+1
                // becomes T22:15:00Z.
                arguments.Add("--plan-until=" + until.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            }
            // The three positional arguments come last, in the order config, conditions, output;
            // the conditions slot is always filled, with a path or the sentinel.
            arguments.Add(configPath);
            arguments.Add(conditionsPathOrNone);
            arguments.Add(outputPath);
            return arguments;
        }

        /// <summary>
        /// Uses the copy constructor, so the clone keeps the same services and settings.
        /// </summary>
        public override object Clone() => new NightFrontReplanInstruction(this);

        /// <summary>
        /// Includes the variant so that copies with different exposure variants can be told apart.
        /// </summary>
        public override string ToString() => $"Category: {Category}, Item: {nameof(NightFrontReplanInstruction)}, Variant: {ExposureVariant}";
    }
}
