using System;
using System.Collections.Generic;
using System.IO;
using NINA.Equipment.Equipment.MySafetyMonitor;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Interfaces.ViewModel;
using NINA.Profile.Interfaces;
using NINA.Sequencer.SequenceItem;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// Process environment the fill-the-night decisions read, gathered into one object so the
/// policy can be driven from tests instead of leaning on NINA's mediators and the wall clock.
/// <see cref="ForProduction"/> is what the fill-the-night watcher uses; tests overwrite the
/// fields directly.
/// </summary>
internal sealed class NightFrontFillNightEnvironment
{
    /// <summary>The filler that regenerates the container's contents for the rest of the night.</summary>
    public INightFrontNightFiller Filler { get; set; }

    /// <summary>The plan's exposures completed so far.</summary>
    public Func<NightFrontContainer, int> CompletedFrames { get; set; }

    /// <summary>
    /// Each field is a delegate read at the moment of the decision, so a settings change takes
    /// effect on the next check without rebuilding the environment.
    /// </summary>
    public Func<bool> Enabled { get; set; } = static () => Settings.Default.FillNightWhenPlanEndsEarly;

    public Func<DateTime> Now { get; set; } = static () => DateTime.Now;

    /// <summary>The safety monitor's IsSafe reading; null when no safety monitor is connected
    /// or its reading cannot be read.</summary>
    public Func<bool?> IsSafe { get; set; } = static () => null;

    /// <summary>
    /// The plan's last planned moment, read from the plan instructions.
    /// </summary>
    public Func<IEnumerable<ISequenceItem>, DateTime, DateTime?> NightEnd { get; set; } =
        NightFrontFillNight.NightEnd;

    /// <summary>The threshold read from the resolved config file.</summary>
    public Func<TimeSpan> Threshold { get; set; } =
        static () => NightFrontFillNight.ReadThreshold(
            NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, NightFrontFolders.DataFolder));

    /// <summary>The authorship the last applied plan remembers itself with, given its
    /// plan file name; null when the data folder or the name is missing.</summary>
    public Func<string, NightFrontPlanAuthorship> Authorship { get; set; } = static sourcePlanFileName =>
    {
        var folder = NightFrontFolders.DataFolder;
        // Either a missing data folder or a blank file name gives null rather than a path under
        // the current directory.
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(sourcePlanFileName))
            return null;
        return NightFrontPlanAuthorship.TryRead(Path.Combine(folder, sourcePlanFileName));
    };

    /// <summary>Whether any instruction's replan preference asks a fill to regenerate
    /// plans that were not produced by the regular planner.</summary>
    public Func<ISequenceItem, bool> ReplanNonGaPlans { get; set; } =
        NightFrontFillNight.AnyReplanOptsIn;

    /// <summary>The recorder that captured exposures are flushed through.</summary>
    public Func<NightFrontCollectedRecorder> CollectedRecorder { get; set; } =
        static () => NightFrontPlanApplier.CurrentCollectedRecorder;

    /// <summary>
    /// Production wiring over the live settings and NightFrontFolders. Safety reads the
    /// connected safety monitor through the SafetyMonitorMediator.
    /// </summary>
    public static NightFrontFillNightEnvironment ForProduction(
        INightFrontNightFiller filler, ISafetyMonitorMediator safetyMonitorMediator,
        IProfileService profileService = null) => new()
    {
        Filler = filler,
        Authorship = profileService is { } ps
            ? rememberedName =>
            {
                var folder = NightFrontFolders.DataFolder;
                if (string.IsNullOrWhiteSpace(folder))
                    return null;
                // The site night is worked out fresh on every call, so a refill after midnight
                // still lands on the right night.
                var now = DateTime.Now;
                var configPath = NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, folder);
                var tonight = NightFrontSiteNight.Tonight(now.ToUniversalTime(), ps, configPath, false, out var zone);
                return RememberedPlanAuthorship(folder, rememberedName, tonight, zone, now);
            }
            : new NightFrontFillNightEnvironment().Authorship,
        IsSafe = () =>
        {
            try
            {
                // The cast reaches GetInfo through the generic device mediator; a null mediator
                // gives a null info, which reads as no reading.
                var info = ((IDeviceMediator<ISafetyMonitorVM,
                    ISafetyMonitorConsumer, SafetyMonitorInfo>)safetyMonitorMediator)?.GetInfo();
                // A disconnected monitor is treated as no reading at all, never as unsafe.
                return info is { Connected: true } ? info.IsSafe : (bool?)null;
            }
            catch (Exception)
            {
                // A reading we cannot read is withheld, exactly like no hardware.
                return null;
            }
        },
    };

    /// <summary>
    /// The authorship the last applied plan remembers itself with: the remembered plan file
    /// when it is named and not stale, otherwise the plan a folder scan finds for tonight.
    /// </summary>
    internal static NightFrontPlanAuthorship RememberedPlanAuthorship(
        string folder, string rememberedName, NightFrontSiteNight.Night tonight, NightFrontSiteNight.Zone zone, DateTime now)
    {
        // A remembered name is used only when it is named and passes the stale check; otherwise a
        // folder scan picks tonight's plan, which may find none.
        var named = !string.IsNullOrWhiteSpace(rememberedName)
                    && NightFrontReplanRunner.StaleRememberedPlanWarning("fill-the-night refill", folder,
                           rememberedName, tonight, zone, now) is null
            ? Path.Combine(folder, rememberedName)
            : NightFrontReplanRunner.FolderScanPlanFile("fill-the-night refill", folder, tonight, zone, now, null);
        return NightFrontReplanRunner.AuthorshipOfPlanToReplace(
            folder, named, tonight, zone, now, out _);
    }
}
