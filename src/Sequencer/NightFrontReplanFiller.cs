/*
 * Adapts the replan runner to the night-filler interface. The constructor stores the importer,
 * profile service and mediators, and each FillAsync call packs them, the container and its
 * arguments into one replan request. The request asks for an overfilling replan and asks that the
 * container not be emptied when nothing is left to plan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NINA.Core.Model;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.SequenceItem;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// What fills a container for the night for the fill-the-night watcher: an overfilling
/// replan through <see cref="NightFrontReplanRunner"/>, over the same mediators and importer
/// the instruction uses itself.
/// </summary>
internal sealed class NightFrontReplanFiller : INightFrontNightFiller
{
    /// <summary>
    /// These references are kept for the filler's lifetime and passed unchanged into every request;
    /// nothing here checks them for null.
    /// </summary>
    private readonly NightFrontJsonImporter importer;
    private readonly IProfileService profileService;
    private readonly IWeatherDataMediator weatherDataMediator;
    private readonly ISafetyMonitorMediator safetyMonitorMediator;
    private readonly IRotatorMediator rotatorMediator;
    private readonly ICameraMediator cameraMediator;

    public NightFrontReplanFiller(
        NightFrontJsonImporter importer,
        IProfileService profileService,
        IWeatherDataMediator weatherDataMediator,
        ISafetyMonitorMediator safetyMonitorMediator,
        IRotatorMediator rotatorMediator,
        ICameraMediator cameraMediator)
    {
        this.importer = importer;
        this.profileService = profileService;
        this.weatherDataMediator = weatherDataMediator;
        this.safetyMonitorMediator = safetyMonitorMediator;
        this.rotatorMediator = rotatorMediator;
        this.cameraMediator = cameraMediator;
    }

    /// <summary>
    /// The data folder and DateTime.Now are read on each call, not at construction, so a later fill
    /// sees the current folder and clock. The container doubles as the tree anchor, and planUntil
    /// passes straight through, so a null value sets no end for the plan.
    /// </summary>
    public Task<NightFrontReplanOutcome> FillAsync(
        NightFrontContainer container,
        bool replanNonGaPlans,
        DateTime? planUntil,
        IProgress<ApplicationStatus> progress,
        CancellationToken token) =>
        NightFrontReplanRunner.RunAsync(
            new NightFrontReplanRequest
            {
                Container = container,
                Folder = NightFrontFolders.DataFolder,
                Now = DateTime.Now,
                ReplanNonGaPlans = replanNonGaPlans,
                ExposureVariant = null,
                Overfill = true,
                PlanUntil = planUntil,
                EmptyContainerOnNothingToPlan = false,
                LogSubject = "fill-the-night replan",
                TreeAnchor = container,
                Importer = importer,
                ProfileService = profileService,
                WeatherDataMediator = weatherDataMediator,
                SafetyMonitorMediator = safetyMonitorMediator,
                RotatorMediator = rotatorMediator,
                CameraMediator = cameraMediator,
            },
            progress,
            token);
}
