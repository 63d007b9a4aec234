using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Core.Utility.Notification;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.SequenceItem;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;

namespace RenvaLix.NINA.Nightfront.Sequencer;

public static class NightFrontOnlinePlanRunner
{
    public enum RunOutcome
    {
        /// <summary>A fresh standalone plan was produced and its targets placed into the container.</summary>
        Planned,

        /// <summary>NightFront had no work left; the container was emptied.</summary>
        NothingToPlan,

        /// <summary>The run was not attempted (no config, lock held) or produced no plan.</summary>
        NotRun,
    }

    public sealed class RunResult
    {
        public RunOutcome Outcome { get; set; }
        public string StatusMessage { get; set; }
        public int TargetCount { get; set; }

        /// <summary>Tonight's forecast source was <c>stub</c> or <c>stale-cache</c> - an
        /// assumed forecast.</summary>
        public bool ForecastIsAssumed { get; set; }

        /// <summary>Tonight was planned WITHOUT weather - the CLI reported the forecast
        /// source <c>none</c>. Distinct from <see cref="ForecastIsAssumed"/>.</summary>
        public bool PlannedWithoutWeather { get; set; }

        public IReadOnlyList<ISequenceItem> Imported { get; set; }

        /// <summary>The parsed plan result; present whenever a plan was produced.</summary>
        public NightFrontPlanResult Result { get; set; }
    }

    /// <summary>
    /// Outer execution timeout = the plan-time budget the user chose + this fixed margin.
    /// </summary>
    public const int TimeoutMarginSeconds = 120;

    /// <summary>
    /// With the margin, the default gives a 300-second outer limit: 180 + 120.
    /// </summary>
    public const int DefaultTimeBudgetSeconds = 180;

    /// <summary>The outer CLI execution timeout for a given plan-time budget: the budget the user
    /// chose plus the fixed margin.</summary>
    internal static int SubprocessTimeoutSecondsFor(int timeBudgetSeconds) => timeBudgetSeconds + TimeoutMarginSeconds;

    /// <summary>Forecast-source value the CLI reports when the plan was made without weather.</summary>
    internal const string ForecastSourceNone = "none";

    /// <summary>
    /// Generate a fresh standalone plan for tonight with the NightFront CLI, then replace
    /// the container's contents with the result.
    /// </summary>
    public static async Task<RunResult> RunAsync(
        NightFrontContainer container,
        NightFrontJsonImporter importer,
        IWeatherDataMediator weatherDataMediator,
        ISafetyMonitorMediator safetyMonitorMediator,
        IRotatorMediator rotatorMediator,
        ICameraMediator cameraMediator,
        IProfileService profileService,
        ISequenceItem treeAnchor,
        string folder,
        int timeBudgetSeconds,
        DateTime now,
        IProgress<ApplicationStatus> progress,
        CancellationToken token)
    {
        // The CLI path is resolved relative to the plugin assembly, so a co-located CLI is found
        // without any setting.
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        var cliPath = NightFrontMetadataPaths.ResolveCliPath(Settings.Default.NightFrontCliPath, assemblyLocation);
        if (cliPath is null)
        {
            throw new NightFrontImportException(
                "The NightFront CLI could not be found (expected at \"" +
                NightFrontMetadataPaths.CoLocatedCliPath(assemblyLocation) + "\").");
        }

        // Refuse to plan rather than fall back to a default config.
        var configPath = NightFrontMetadataPaths.ResolveConfigPath(
            Settings.Default.NightFrontConfigPath, folder, true);
        if (configPath is null)
        {
            Logger.Warning(
                "NightFront: Nightly Update found no config for planning at the telescope " +
                "(NightFrontConfigPath unset and no session-config.json in '"+ folder + "'). " +
                "No plan was generated; any plan already loaded is untouched.");
            NightFrontNotify.WarningRecordedElsewhere(
                "NightFront: no config found for planning at the telescope. Set NightFrontConfigPath, " +
                "or export a plan from NightFront to create session-config.json in '" + folder + "'.");
            return new RunResult { Outcome = RunOutcome.NotRun, StatusMessage = "No NightFront config found" };
        }

        string cliOutputPath = null;
        // Stays false until the scratch file has been moved into place; every earlier exit,
        // including exceptions, lets the finally block delete the scratch file.
        var planInstalled = false;
        try
        {
            // Conditions are captured before waiting on the lock, so they describe the moment the
            // run was asked for, even when the lock wait is long.
            var conditions = NightFrontConditionsCapture.Capture(weatherDataMediator, safetyMonitorMediator, treeAnchor, now);
            var finalOutputPath = NightFrontMetadataPaths.GetOnlinePlanPath(folder);
            cliOutputPath = BuildCliOutputPath(folder, finalOutputPath);
            var subprocessTimeoutSeconds = SubprocessTimeoutSecondsFor(timeBudgetSeconds);
            progress?.Report(new ApplicationStatus
            {
                Status = $"NightFront: generating tonight's plan (up to {timeBudgetSeconds}s)",
            });

            List<string> arguments;
            int exitCode;
            string stdout, stderr;
            // Only one CLI run at a time across callers; failing to get the lock leaves any loaded
            // plan as it is.
            using (var cliLock = NightFrontCliLock.TryAcquire(NightFrontCliLock.DefaultWait, token))
            {
                if (!cliLock.Acquired)
                {
                    Logger.Warning(
                        "NightFront: Nightly Update could not acquire the CLI lock " +
                        $"within {NightFrontCliLock.DefaultWait.TotalSeconds:0}s, so no plan was " +
                        "generated. Any plan already loaded has been left in place.");
                    NightFrontNotify.WarningRecordedElsewhere(
                        "NightFront: another NightFront CLI run is already in progress, so no plan " +
                        "was generated. Any plan already loaded has been left in place.");
                    return new RunResult { Outcome = RunOutcome.NotRun, StatusMessage = "Another NightFront CLI run is already in progress" };
                }

                // The captured conditions are written only once the lock is held.
                var conditionsArgOrNone = NightFrontConditionsCapture.WriteOrNone(folder, conditions);

                // Feed tonight's collected exposures to the planner before the run.
                var runNow = DateTime.Now;
                var captureRecorder = NightFrontPlanApplier.CurrentCollectedRecorder;
                // The recorder is flushed first so exposures captured up to now reach the
                // collected file the planner reads; a missing recorder skips the flush.
                var inProgress = NightFrontCollectedWriter.NightInProgressAfterFlush(
                    captureRecorder is null ? null : captureRecorder.Flush, runNow);
                var collectedArgOrNone = NightFrontCollectedWriter.WriteOrNone(
                    folder, configPath, NightFrontMetadataPaths.GetLiveMetadataPath(folder), runNow,
                    inProgress);
                arguments = BuildPlanArguments(
                    timeBudgetSeconds, configPath, conditionsArgOrNone, cliOutputPath, collectedArgOrNone,
                    Settings.Default.PlanSelection, Settings.Default.PlanningMode, profileService,
                    NightFrontPluginCapabilities.BuildFlagOrNull(configPath));

                (exitCode, stdout, stderr) = await NightFrontCliRunner.RunAsync(
                    cliPath, arguments, subprocessTimeoutSeconds, token);
            }

            // A non-zero exit throws after logging, so the container is left untouched and the
            // scratch file is discarded.
            if (exitCode != 0)
            {
                NightFrontCliDiagnostics.LogRun("Nightly Update", cliPath, arguments, null);
                // stderr is preferred as the reason; stdout is used only when stderr is blank.
                var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                Logger.Error(
                    $"NightFront: plan generation failed (exit code {exitCode}). " +
                    $"CLI output: {detail}");
                throw new NightFrontImportException(
                    $"NightFront plan generation failed (exit code {exitCode}): {detail}");
            }

            var result = NightFrontPlanResult.TryRead(cliOutputPath, out var hadStatusMarker);
            var fileUsable = File.Exists(cliOutputPath);
            NightFrontCliDiagnostics.LogRun("Nightly Update", cliPath, arguments, result);
            NightFrontCliDiagnostics.Log(result, stderr, "Nightly Update");

            // A status marker with no parsed result is passed on separately, so an unreadable plan
            // is not treated like a missing one.
            switch (NightFrontPlanOutcome.Decide(result, fileUsable, false, hadStatusMarker && result is null))
            {
                case NightFrontPlanDisposition.EmptyContainer:
                    // This is the only branch that clears the container: the planner said there is
                    // no work, as opposed to failing.
                    container.PopulateItems(Enumerable.Empty<ISequenceItem>());
                    NightFrontStatusPublisher.TryPublish(folder, result, conditions, now);
                    var emptyBecause = DescribeNonPlannedOutcome(result, result?.Message ?? "Nothing to plan.");
                    Logger.Warning($"NightFront: Nightly Update EMPTIED the container — {emptyBecause}");
                    Notification.ShowInformation($"NightFront: {emptyBecause}");
                    return new RunResult { Outcome = RunOutcome.NothingToPlan, StatusMessage = emptyBecause, Result = result };

                // Failure leaves any loaded plan in place; the status is still published so the
                // reason is visible elsewhere.
                case NightFrontPlanDisposition.Fail:
                    NightFrontStatusPublisher.TryPublish(folder, result, conditions, now);
                    var nothingToPlanBecause = DescribeNonPlannedOutcome(result, result?.Message ?? "The CLI produced no plan.");
                    Logger.Warning($"NightFront: Nightly Update produced no plan — {nothingToPlanBecause}. Any plan already loaded has been left in place.");
                    NightFrontNotify.WarningRecordedElsewhere($"NightFront: {nothingToPlanBecause}. Any plan already loaded has been left in place.");
                    return new RunResult { Outcome = RunOutcome.NotRun, StatusMessage = nothingToPlanBecause };

                default: // Import
                    progress?.Report(new ApplicationStatus
                    {
                        Status = "NightFront: importing the generated plan",
                    });
                    var json = await File.ReadAllTextAsync(cliOutputPath, token);
                    var imported = NightFrontPlanApplier.Apply(container, importer, json,
                        Path.GetFileName(finalOutputPath), folder, rotatorMediator, profileService, cameraMediator);

                    // Install with the run's clock, once the import has read the plan.
                    NightFrontPlanApplier.InstallPlanFile(
                        folder, cliOutputPath, finalOutputPath, now);
                    planInstalled = true;

                    // Runs only after the install, so cleaning cannot remove the plan just
                    // written.
                    TryHousekeeping(folder, now, finalOutputPath);
                    NightFrontStatusPublisher.TryPublish(folder, result, conditions, now);

                    var count = NightFrontPlanApplier.CountTargets(imported);
                    Logger.Info($"NightFront: Nightly Update planned {count} target(s){ForecastLogSuffix(result)}. {NightFrontPlanApplier.DescribeTargets(imported)}");

                    return new RunResult
                    {
                        Outcome = RunOutcome.Planned,
                        TargetCount = count,
                        ForecastIsAssumed = IsAssumedForecast(result),
                        PlannedWithoutWeather = IsPlannedWithoutWeather(result),
                        StatusMessage = DescribePlannedOutcome(result, count, now),
                        Imported = imported?.ToList(),
                        Result = result,
                    };
            }
        }
        finally
        {
            if (!planInstalled)
                NightFrontPlanApplier.DiscardCliArtifacts(cliOutputPath);
        }
    }

    /// <summary>True when the plan was built over a reused (<c>stale-cache</c>) or synthetic
    /// (<c>stub</c>) forecast.</summary>
    internal static bool IsAssumedForecast(NightFrontPlanResult result) =>
        result is not null && (result.ForecastSource == "stub"
            || result.ForecastSource == "stale-cache");

    /// <summary>True when the plan was built WITHOUT weather - the CLI reported the
    /// <see cref="ForecastSourceNone"/> forecast source.</summary>
    internal static bool IsPlannedWithoutWeather(NightFrontPlanResult result) =>
        result is not null && result.ForecastSource == ForecastSourceNone;

    /// <summary>What tonight's weather basis is, for the plan log line.</summary>
    internal static string ForecastLogSuffix(NightFrontPlanResult result) =>
        IsPlannedWithoutWeather(result) ? " WITHOUT weather (forecast source: None)"
        : IsAssumedForecast(result) ? " on an ASSUMED forecast"
        : string.Empty;

    /// <summary>
    /// The plain-language notice for a plan made without weather.
    /// </summary>
    internal static string PlannedWithoutWeatherNotice(int targetCount) =>
        $"NightFront: generated tonight's plan ({targetCount} target(s)) without weather. The forecast " +
        "source is None, so only altitude, the horizon, the Moon and darkness were planned for; cloud, " +
        "seeing and transparency played no part, except a connected weather device's reading, for the " +
        "hours around it.";

    /// <summary>
    /// The outcome- and forecast-aware one-liner for a completed plan run, e.g.
    /// "Planned at 19:03 (5 target(s)) - forecast: stale-cache". An astrospheric
    /// forecast passes unremarked.
    /// </summary>
    internal static string DescribePlannedOutcome(NightFrontPlanResult result, int targetCount, DateTime now)
    {
        var summary = $"Planned at {now:HH:mm} ({targetCount} target(s))";
        if (result is null)
            return summary;
        if (IsPlannedWithoutWeather(result))
            return summary + " - planned without weather";
        // Astrospheric is the ordinary source and goes unremarked; any other non-empty source is
        // named, e.g. "Planned at 19:03 (5 target(s)) - forecast: stub".
        if (!string.IsNullOrEmpty(result.ForecastSource)
            && result.ForecastSource != "astrospheric")
            summary += " - forecast: " + result.ForecastSource;
        return summary;
    }

    /// <summary>
    /// Known statuses get fixed wording; any other status, or no result, falls back to the given
    /// message.
    /// </summary>
    private static string DescribeNonPlannedOutcome(NightFrontPlanResult result, string message) => result?.Status switch
    {
        "NOTHING_TO_PLAN" => "All targets already complete - nothing to plan",
        "NO_DARK_TIME" => "No astronomical darkness remains tonight",
        "NO_FORECAST" => "No forecast available and no cached one to fall back on",
        _ => message,
    };

    /// <summary>
    /// Best-effort after a successful plan run: trim old completed plan files and the
    /// growing metadata ledger. Neither can fail the run.
    /// </summary>
    private static void TryHousekeeping(string folder, DateTime now, string currentPlanPath)
    {
        try
        {
            NightFrontPlanHistoryCleaner.Clean(folder, now, Settings.Default.PlanRetentionDays, currentPlanPath);
            NightFrontMetadataStore.PruneStaleCompleted(
                NightFrontMetadataPaths.GetLiveMetadataPath(folder), Settings.Default.FlatRefreshDays);
        }
        catch (Exception ex)
        {
            // The plan is already in the container and on disk; the user is told of the missed clean-up.
            NightFrontNotify.Warning($"NightFront: plan generated, but housekeeping failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The plan is written to a randomly named scratch file next to its final location, then
    /// moved into place - see <see cref="NightFrontPlanApplier.InstallPlanFile"/>.
    /// </summary>
    internal static string BuildCliOutputPath(string folder, string finalOutputPath) =>
        Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(finalOutputPath)}.{Guid.NewGuid():N}.plan-tmp.json");

    internal static List<string> BuildPlanArguments(int timeBudgetSeconds, string configPath,
        string conditionsArgOrNone, string outputPath,
        string collectedPathOrNone = "none",
        string planSelectionOrNull = null, string planningModeOrNull = null, IProfileService profileService = null,
        string pluginCapabilitiesFlagOrNull = null)
    {
        var strategyPlanning = NightFrontPlanningMode.UsesStrategy(planningModeOrNull);
        var arguments = new List<string> { "plan" };
        // Strategy planning takes no time budget.
        if (!strategyPlanning)
        {
            arguments.Add($"--time-budget={timeBudgetSeconds}");
        }

        var planningModeFlag = NightFrontPlanningMode.BuildFlagOrNull(planningModeOrNull);
        if (planningModeFlag is not null)
        {
            arguments.Add(planningModeFlag);
        }

        // Plan selection is dropped under strategy planning, like the time budget.
        var planSelectionFlag = strategyPlanning ? null : NightFrontPlanSelection.BuildFlagOrNull(planSelectionOrNull);
        if (planSelectionFlag is not null)
        {
            arguments.Add(planSelectionFlag);
        }
        var horizonFlag = NightFrontHorizon.BuildFlagOrNull(profileService);
        if (horizonFlag is not null)
        {
            arguments.Add(horizonFlag);
        }
        var nearFlag = NightFrontSiteNear.BuildFlagOrNull(profileService, configPath);
        if (nearFlag is not null)
        {
            arguments.Add(nearFlag);
        }

        // "none" is the no-argument sentinel, never a handed-over path.
        if (!string.IsNullOrEmpty(collectedPathOrNone) && collectedPathOrNone != ForecastSourceNone)
        {
            arguments.Add("--collected=" + collectedPathOrNone);
        }

        if (pluginCapabilitiesFlagOrNull is not null)
        {
            arguments.Add(pluginCapabilitiesFlagOrNull);
        }

        // The three positional arguments go last and in this order: config, conditions (a path or
        // "none"), then output path.
        arguments.Add(configPath);
        arguments.Add(conditionsArgOrNone);
        arguments.Add(outputPath);
        return arguments;
    }
}
