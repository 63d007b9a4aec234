using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Profile;
using NINA.Profile.Interfaces;
using NINA.Sequencer;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// Replans the remainder of the night while a sequence runs. Declines while a transit or a
/// comet / asteroid visit is under way, runs the planner CLI against tonight's progress, and
/// installs the new plan only when it differs from what the container is already running.
/// Until the new plan is installed, the running plan is left as it was.
/// </summary>
internal static class NightFrontReplanRunner
{
    /// <summary>
    /// Runs one replan and reports how it ended. Every early return leaves the running container as
    /// it was, and only the install path changes it. Cancellation is rethrown after logging. On any
    /// path short of an install, the per-run CLI output file is deleted in the finally block.
    /// </summary>
    public static async Task<NightFrontReplanOutcome> RunAsync(
        NightFrontReplanRequest request,
        IProgress<ApplicationStatus> progress,
        CancellationToken token)
    {
        var container = request.Container;
        var folder = request.Folder;
        var now = request.Now;
        var subject = request.LogSubject;

        // A running transit is declined before anything is written or the CLI is spawned; the
        // running plan is untouched.
        var transit = container == null ? null : NightFrontTransits.FindRunning(container);
        if (transit != null)
        {
            Logger.Info($"NightFront: {subject} declined: a transit is running ({transit.Describe()}). " +
                        "Tonight's plan has been left in place.");
            return new NightFrontReplanOutcome
            {
                Kind = NightFrontReplanOutcomeKind.DeclinedTransitRunning,
                RunningTransit = transit.Describe(),
            };
        }

        // A failure while looking for a moving visit is logged and the replan goes ahead. A broken
        // check therefore never blocks a replan; only a visit that is actually found declines it.
        NightFrontMovingVisit underWay = null;
        try
        {
            if (container != null)
            {
                // The moving-config names are refreshed before the lookup so that the visit check
                // sees current names. The refresh is skipped when there is no container, since
                // there is nothing to inspect.
                NightFrontMovingConfigNames.Current.Refresh();
            }

            underWay = container == null ? null : NightFrontMovingVisits.FindUnderWay(container, request.RequestInsidePlan);
        }
        catch (Exception ex)
        {
            Logger.Warning($"NightFront: {subject} could not check for a comet or asteroid visit under way ({ex.Message}); proceeding.");
        }

        if (underWay != null)
        {
            Logger.Info($"NightFront: {subject} declined: {underWay.Describe()}. " +
                        "Tonight's plan has been left in place.");
            return new NightFrontReplanOutcome
            {
                Kind = NightFrontReplanOutcomeKind.DeclinedMovingVisit,
                MovingVisit = underWay.Describe(),
            };
        }

        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        var cliPath = NightFrontMetadataPaths.ResolveCliPath(Settings.Default.NightFrontCliPath, assemblyLocation);
        if (cliPath == null)
        {
            var expected = NightFrontMetadataPaths.CoLocatedCliPath(assemblyLocation);
            Logger.Error(
                $"NightFront: {subject} could not find nightfront-cli.exe (expected at " +
                $"'{expected}') — nothing was replanned, and tonight's existing plan has been left in place.");
            return new NightFrontReplanOutcome { Kind = NightFrontReplanOutcomeKind.CliMissing, ExpectedCliPath = expected };
        }

        var configPath = NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, folder, true);
        if (configPath == null)
        {
            Logger.Warning(
                $"NightFront: {subject} found no config to plan from (data folder '{folder}', " +
                $"NightFrontConfigPath '{Settings.Default.NightFrontConfigPath}') — nothing was replanned.");
            return new NightFrontReplanOutcome { Kind = NightFrontReplanOutcomeKind.NoConfig };
        }

        // Tonight's night and zone are worked out from UTC. Plan-file naming, the stale-name check
        // and the folder scan all use the same night and zone, so they agree on which night
        // "tonight" is.
        var tonight = NightFrontSiteNight.Tonight(now.ToUniversalTime(), request.ProfileService, configPath,
                                                  retry: true, out var zone);

        string cliOutputPath = null;
        // This is set only after the container has been repopulated. The finally block uses it to
        // decide whether to discard the CLI output.
        var committed = false;
        try
        {
            progress?.Report(new ApplicationStatus { Status = "NightFront: reading tonight's progress" });

            // The configured path is carried into the snapshot and the moving-row capture as it
            // stands, which may be empty. The resolved configPath is used only for the CLI and the
            // night computation.
            var carryConfig = Settings.Default.NightFrontConfigPath;

            string planFile = null;
            // This becomes false only when the remembered plan belongs to another night. The
            // snapshot and moving-row capture then treat the container's plan as not tonight's,
            // and KeepsRunningPlan will never keep it.
            var tonightDated = true;
            var scanFolder = string.IsNullOrEmpty(container.SourcePlanFileName);
            if (!scanFolder)
            {
                var rememberedPlan = Path.Combine(folder, container.SourcePlanFileName);
                var staleWarning = StaleRememberedPlanWarning(subject, folder, container.SourcePlanFileName, tonight, zone, now);
                if (staleWarning != null)
                {
                    // The remembered plan belongs to another night — folder scan instead, below.
                    Logger.Warning(staleWarning);
                    scanFolder = true;
                    tonightDated = false;
                }
                else
                {
                    planFile = rememberedPlan;
                }
            }

            if (scanFolder)
            {
                // No remembered name, or one dated to another night: find tonight's own plan.
                planFile = FolderScanPlanFile(subject, folder, tonight, zone, now, warning => Logger.Warning(warning));
            }

            // The progress snapshot of the night so far, handed to the CLI as a file on disk.
            var snapshot = container.BuildReplanSnapshot(now, carryConfig, tonightDated);

            // The replan writes to the plan file the running container was imported from, else
            // to tonight's plan file.
            var finalOutputPath = InstallTargetPath(folder, planFile, tonight);

            // The authorship check runs before anything is written or the CLI lock is taken. A
            // hand-built plan is therefore declined without touching disk.
            var priorAuthorship = AuthorshipOfPlanToReplace(folder, planFile, tonight, zone, now, out var markerOf);
            // The prefix is empty when the marker came from the file being replaced. It is filled
            // in when the marker was borrowed from a nearby ended export.
            var replacingWhat = string.Equals(markerOf, finalOutputPath, StringComparison.OrdinalIgnoreCase) ? "" :
                $"the marker of '{markerOf}', the export a day either side that ended last: ";
            Logger.Info(
                $"NightFront: {subject} reading config '{configPath}', against plan file " +
                $"'{planFile ?? $"(none found; would replace '{finalOutputPath}')"}' " +
                $"({replacingWhat}" + (priorAuthorship?.Describe() ?? "unmarked, i.e. optimizer-authored") + ").");

            if (NightFrontReplanInstruction.ShouldDeclineReplan(priorAuthorship, request.ReplanNonGaPlans))
            {
                Logger.Info($"NightFront: not replanning — tonight's plan is {priorAuthorship.Describe()}, " +
                            $"so it has been left in place (tick \"Replan hand-built plans\" to override).");
                return new NightFrontReplanOutcome
                {
                    Kind = NightFrontReplanOutcomeKind.DeclinedNonGa,
                    Authorship = priorAuthorship,
                };
            }

            var progressSnapshotPath = NightFrontMetadataPaths.GetProgressSnapshotPath(
                folder, Path.GetFileNameWithoutExtension(finalOutputPath));
            // A failed snapshot write is only a warning. The CLI still runs, against whatever the
            // snapshot file already held.
            if (!NightFrontProgressSnapshotWriter.Write(progressSnapshotPath, snapshot))
            {
                Logger.Warning(
                    $"NightFront: could not write tonight's progress snapshot to '{Path.GetFileName(progressSnapshotPath)}'. " +
                    "The replan will be solved against whatever that file already held, so frames already taken tonight " +
                    "may be scheduled again.");
            }

            // The night's conditions as they are now, reported as the evidence for the replan.
            var conditions = NightFrontConditionsCapture.Capture(
                request.WeatherDataMediator, request.SafetyMonitorMediator, request.TreeAnchor, now);

            // The CLI writes to its own per-run path, not to the plan file itself. The live plan
            // file is overwritten only by InstallPlanFile after a successful import.
            cliOutputPath = NightFrontReplanInstruction.BuildCliOutputPath(folder, finalOutputPath);
            List<string> cliArgs = null;
            // This stays "none" unless the lock is taken and the ledger is written. LedgerNote
            // compares against this exact string.
            var ledgerArg = "none";
            int cliExit;
            string cliStdout;
            string cliStderr;
            progress?.Report(new ApplicationStatus { Status = "NightFront: replanning the remainder of the night" });
            // One CLI process at a time.
            using (var cliLock = NightFrontCliLock.TryAcquire(NightFrontCliLock.DefaultWait, token))
            {
            // When the lock is not taken, the method returns before the ledger is flushed or the
            // CLI is started. Cancellation while waiting comes through the token.
            if (!cliLock.Acquired)
            {
                Logger.Warning(
                    $"NightFront: {subject} could not take the CLI lock within {NightFrontCliLock.DefaultWait.TotalSeconds:0}s — another NightFront CLI run " +
                    "is in progress. Tonight's existing plan has been left in place.");
                return new NightFrontReplanOutcome { Kind = NightFrontReplanOutcomeKind.CliBusy, Authorship = priorAuthorship };
            }

            // The night's collected holdings, flushed first so the record is current.
            var conditionsPath = NightFrontConditionsCapture.WriteOrNone(folder, conditions);
            // The flush and the ledger write share one timestamp, so the in-progress flag and the
            // ledger describe the same moment.
            var cliNow = DateTime.Now;
            var recorder = NightFrontPlanApplier.CurrentCollectedRecorder;
            // When there is no recorder, no flush delegate is passed.
            var tonightNightInProgress = RenvaLix.NINA.Nightfront.Import.NightFrontCollectedWriter.NightInProgressAfterFlush(
                recorder == null ? null : new Func<bool>(recorder.Flush), cliNow, flushFailures: null);
            var collectedPath = RenvaLix.NINA.Nightfront.Import.NightFrontCollectedWriter.WriteOrNone(
                folder, configPath,
                NightFrontMetadataPaths.GetLiveMetadataPath(folder), cliNow,
                nightInProgress: tonightNightInProgress);
            ledgerArg = collectedPath;
            cliArgs = NightFrontReplanInstruction.BuildReplanArguments("Fast", configPath, progressSnapshotPath,
                conditionsPath, cliOutputPath, collectedPath, request.ExposureVariant, Settings.Default.PlanSelection,
                request.ProfileService, overfill: request.Overfill,
                movingConfigNameFlag: NightFrontPluginCapabilities.BuildFlagOrNull(configPath),
                planUntil: request.PlanUntil);
            (cliExit, cliStdout, cliStderr) = await NightFrontCliRunner.RunAsync(
                cliPath, cliArgs, timeoutSeconds: 300, token);
            }

            // A nonzero exit never installs anything. Stderr is preferred for the logged text, and
            // stdout is used when stderr is blank.
            if (cliExit != 0)
            {
                NightFrontCliDiagnostics.LogRun(subject, cliPath, cliArgs, null);
                var text = string.IsNullOrWhiteSpace(cliStderr) ? cliStdout : cliStderr;
                Logger.Error($"NightFront: {subject} CLI exited {cliExit}. Output: {text}");
                return new NightFrontReplanOutcome
                {
                    Kind = NightFrontReplanOutcomeKind.CliFailed,
                    Authorship = priorAuthorship,
                    CliExitCode = cliExit,
                    CliOutput = text,
                };
            }

            var result = NightFrontPlanResult.TryRead(cliOutputPath, out var resultFileWasPresent);
            // Existence is checked apart from TryRead, so a missing file can be told from one that
            // is present but unreadable.
            var resultExists = File.Exists(cliOutputPath);
            NightFrontCliDiagnostics.LogRun(subject, cliPath, cliArgs, result);
            NightFrontCliDiagnostics.Log(result, cliStderr, subject);

            var disposition = NightFrontPlanOutcome.Decide(result, resultExists, allowLegacyNoResultContract: true,
                resultFileUnreadable: resultFileWasPresent && result == null);
            if (disposition == NightFrontPlanDisposition.EmptyContainer)
            {
                // Only when emptying is requested does a running last-target continuation win. The
                // outcome is then Unchanged, and nothing is emptied or published.
                if (request.EmptyContainerOnNothingToPlan)
                {
                    // A container whose running item carries the last target to the night's end
                    // keeps it rather than being emptied.
                    if (RunningContinuation(container) is { } keptContinuation)
                    {
                        Logger.Info(
                            $"NightFront: {subject} found nothing to plan ({result?.Status ?? "no result contract, legacy CLI"}: {result?.Message ?? "no message"}) while " +
                            $"{keptContinuation.Name} continues to the night end; kept the continuation, nothing was emptied.");
                        return new NightFrontReplanOutcome
                        {
                            Kind = NightFrontReplanOutcomeKind.Unchanged,
                            Authorship = priorAuthorship,
                            Result = result,
                            KeptContinuation = true,
                        };
                    }
                }

                // The moving rows are captured before the container is emptied, because the
                // populate removes the containers their verdicts live on.
                if (request.EmptyContainerOnNothingToPlan)
                {
                    // The moving-target rows are captured before the populate so their verdicts
                    // can be carried across it.
                    var movingBeforeEmptying = container.CaptureMovingRows(now, carryConfig, tonightDated);
                    // The carry runs even if the populate throws. The populate's exception still
                    // propagates afterwards.
                    PopulateThenCarry(subject,
                        () => container.PopulateItems(Enumerable.Empty<ISequenceItem>()),
                        () => LogCarried(subject, container.CarryMovingVerdicts(movingBeforeEmptying,
                            Enumerable.Empty<ISequenceItem>(), now, carryConfig)));
                    Logger.Warning(
                        $"NightFront: {subject} emptied the container — every target is already fully " +
                        $"imaged tonight ({result?.Status ?? "no result contract, legacy CLI"}). " +
                        $"The remainder of the night has been discarded.");
                }
                else
                {
                    Logger.Info($"NightFront: {subject} found nothing to plan " +
                                $"({result?.Status ?? "no result contract, legacy CLI"}: {result?.Message ?? "no message"}). " +
                                $"The finished plan has been left in place.");
                }
                NightFrontStatusPublisher.TryPublish(folder, result, conditions, now);
                // Reservation and site notes are announced only when the container was emptied.
                // Otherwise the finished plan stays and the suffixes are empty.
                var reservationNotesSuffix = request.EmptyContainerOnNothingToPlan
                    ? NightFrontReservationAnnouncer.Announce(result, request.LogSubject) : string.Empty;
                var siteNotesSuffix = request.EmptyContainerOnNothingToPlan
                    ? NightFrontSiteAnnouncer.Announce(result, request.LogSubject) : string.Empty;
                return new NightFrontReplanOutcome
                {
                    Kind = NightFrontReplanOutcomeKind.NothingToPlan, Authorship = priorAuthorship, Result = result,
                    ReservationNotesSuffix = reservationNotesSuffix, SiteNotesSuffix = siteNotesSuffix,
                };
            }

            // The existing plan stays in place; only the status is published.
            if (disposition == NightFrontPlanDisposition.Fail)
            {
                var reason = result?.Message ?? "Replan produced no plan";
                Logger.Warning($"NightFront: {subject} produced no plan ({result?.Status ?? "no result contract"}: {reason}). " +
                               $"Tonight's existing plan has been left in place.");
                NightFrontStatusPublisher.TryPublish(folder, result, conditions, now);
                return new NightFrontReplanOutcome { Kind = NightFrontReplanOutcomeKind.NoPlan, Authorship = priorAuthorship, Result = result };
            }

            progress?.Report(new ApplicationStatus { Status = $"NightFront: importing replanned {Path.GetFileName(finalOutputPath)}" });

            var json = await File.ReadAllTextAsync(cliOutputPath, token);
            // The import happens before any change to the container. An import that throws leaves
            // the running plan intact, and the finally block discards the CLI output.
            var imported = request.Importer.Import(json);

            // A replan that asks for the same targets, in the same order, as the running
            // container still holds is not installed; the running target carries on.
            if (NightFrontReplanRunner.KeepsRunningPlan(request, container, imported,
                    containerPlanIsTonights: tonightDated, out var keptRunningPlan))
            {
                Logger.Info(
                    $"NightFront: {subject} kept the running plan — the new plan has the same targets in the same " +
                    $"order ({NightFrontPlanApplier.Describe(NightFrontPlanApplier.TargetNames(keptRunningPlan))}); {ConditionsClause(conditions)}" +
                    $"{LedgerNote(ledgerArg)}. Nothing was installed and the running target " +
                    $"carries on.");
                return new NightFrontReplanOutcome
                {
                    Kind = NightFrontReplanOutcomeKind.Unchanged,
                    Authorship = priorAuthorship,
                    Result = result,
                };
            }

            // Target names are taken before the install, so the log can show what was there before
            // and after.
            var before = NightFrontPlanApplier.TargetNames(container.Items);

            // Captured before the install so the moving-target verdicts are carried into the rebuilt tree.
            var movingBeforeReplan = container.CaptureMovingRows(now, carryConfig, tonightDated);
            NightFrontPlanApplier.ApplyImported(container, request.Importer, imported, Path.GetFileName(finalOutputPath), folder,
                request.RotatorMediator, request.ProfileService, request.CameraMediator,
                afterPopulate: installed => LogCarried(subject, container.CarryMovingVerdicts(movingBeforeReplan, installed, now, carryConfig)));
            // The variant is stored normalized so that the next KeepsRunningPlan comparison
            // matches. For example, " Short " is stored as "Short", and a blank variant is stored
            // as null.
            container.InstalledExposureVariant = NormalizedVariant(request.ExposureVariant);

            // Commit the new plan to disk. A failure here is not fatal at run time (the container
            // above already holds it); it only means a restart would still load the previous file.
            var diskUpdated = NightFrontPlanApplier.InstallPlanFile(folder, cliOutputPath, finalOutputPath, now);

            committed = true;

            // Publish the new plan's status now that it is the one in force.
            NightFrontStatusPublisher.TryPublish(folder, result, conditions, now);

            var overfillNote = result?.Overfill == true
                ? " (overfill: every enabled Active target was already finished, so these are extra subs)"
                : "";
            var afterTargets = NightFrontPlanApplier.TargetNames(imported);
            Logger.Info(
                $"NightFront: replanned the remainder of the night — {NightFrontPlanApplier.CountTargets(imported)} target(s)" +
                $"{overfillNote}, {(diskUpdated ? $"installed as '{Path.GetFileName(finalOutputPath)}'" : $"but the on-disk file '{Path.GetFileName(finalOutputPath)}' could NOT be updated — the container is running the new plan, disk still holds the old one")}" +
                $", {ConditionsClause(conditions)}{LedgerNote(ledgerArg)}. " +
                (before.SequenceEqual(afterTargets, StringComparer.Ordinal)
                    ? $"Same targets in the same order as before: {NightFrontPlanApplier.Describe(afterTargets)}."
                    : $"Was: {NightFrontPlanApplier.Describe(before)}. Now: {NightFrontPlanApplier.Describe(afterTargets)}."));

            var movingNotes = NightFrontMovingAnnouncer.Announce(
                result, request.Importer, request.LogSubject);
            var reservationNotes = NightFrontReservationAnnouncer.Announce(result, request.LogSubject);
            var siteNotes = NightFrontSiteAnnouncer.Announce(result, request.LogSubject);

            return new NightFrontReplanOutcome
            {
                Kind = NightFrontReplanOutcomeKind.Installed,
                Authorship = priorAuthorship,
                Result = result,
                Imported = imported,
                DiskUpdated = diskUpdated,
                FinalOutputPath = finalOutputPath,
                MovingNotesSuffix = movingNotes,
                ReservationNotesSuffix = reservationNotes,
                SiteNotesSuffix = siteNotes,
            };
        }
        catch (OperationCanceledException)
        {
            Logger.Info($"NightFront: {subject} was cancelled before it finished (sequence stopped or interrupted). " +
                        "Tonight's existing plan has been left in place.");
            throw;
        }
        finally
        {
            // This covers early returns, CLI failure, nothing-to-plan, unchanged plans and
            // exceptions. When the CLI was never reached, cliOutputPath is still null here.
            if (!committed)
            {
                // Anything short of an install leaves no per-run CLI output behind.
                NightFrontPlanApplier.DiscardCliArtifacts(cliOutputPath);
            }
        }
    }

    /// <summary>
    /// The exposure variant as stored on the container: trimmed, empty collapsed to null.
    /// </summary>
    internal static string NormalizedVariant(string variant)
    {
        // For example, "  Fast " becomes "Fast", and "" or "   " becomes null.
        return string.IsNullOrWhiteSpace(variant) ? null : variant.Trim();
    }

    /// <summary>
    /// Whether the replan asks for exactly the targets, in the same order, that the running
    /// container still has left — in which case the running plan is kept instead of reinstalled.
    /// Never with overfill armed, for a container plan not dated to tonight, for a container that
    /// is not running, or for a different exposure variant.
    /// </summary>
    internal static bool KeepsRunningPlan(
        NightFrontReplanRequest request, NightFrontContainer container,
        IList<ISequenceItem> imported, bool containerPlanIsTonights, out IReadOnlyList<ISequenceItem> remaining)
    {
        // Set first so that every false return hands back an empty list rather than null.
        remaining = Array.Empty<ISequenceItem>();
        // Any of these forces a reinstall. Overfill asks for extra subs, a plan from another night
        // must be replaced, and a different variant changes the exposures.
        if (request.Overfill
            || !containerPlanIsTonights
            || container == null
            || container.Status != SequenceEntityStatus.RUNNING
            || !string.Equals(NormalizedVariant(request.ExposureVariant),
                    container.InstalledExposureVariant, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var current = RemainingTargets(container);
        // At least one remaining item must be running. A container with only unstarted items is
        // reinstalled.
        if (!current.Any(item => item.Status == SequenceEntityStatus.RUNNING))
        {
            return false;
        }

        // A null import counts as an empty plan. Bookkeeping items are dropped on both sides, so
        // only targets are compared.
        var requested = (imported ?? Array.Empty<ISequenceItem>())
            .Where(item => !NightFrontPlanApplier.IsRootBookkeeping(item)).ToList();
        if (requested.Count != current.Count)
        {
            return false;
        }

        // The targets must match one for one and in order. The same targets in a different order
        // means a reinstall.
        for (var i = 0; i < current.Count; i++)
        {
            if (!NightFrontMovingVisits.SameTarget(current[i], requested[i]))
            {
                return false;
            }
        }

        remaining = current;
        return true;
    }

    /// <summary>
    /// The container's items that are running or not yet started, leaving out root bookkeeping
    /// and handed-off items.
    /// </summary>
    internal static IReadOnlyList<ISequenceItem> RemainingTargets(NightFrontContainer container)
    {
        // Finished, skipped or failed items are left out, as are handed-off items. So are null
        // entries in the snapshot.
        return container.GetItemsSnapshot()
            .Where(item => item != null
                        && !NightFrontPlanApplier.IsRootBookkeeping(item)
                        && (item.Status == SequenceEntityStatus.RUNNING || item.Status == SequenceEntityStatus.CREATED)
                        && !IsHandedOff(item))
            .ToList();
    }

    /// <summary>
    /// The running item that continues the last target to the night's end, when the container
    /// is running; otherwise null.
    /// </summary>
    internal static ISequenceItem RunningContinuation(NightFrontContainer container)
    {
        // This is null for a container that is null or not running. The first running item that
        // the container treats as a last-target continuation is returned.
        return container is { Status: SequenceEntityStatus.RUNNING }
            ? RemainingTargets(container).FirstOrDefault(item =>
                item.Status == SequenceEntityStatus.RUNNING && container.IsLastTargetContinuation(item))
            : null;
    }

    /// <summary>
    /// Whether the item carries a hand-off condition.
    /// </summary>
    private static bool IsHandedOff(ISequenceItem item)
        => item is IConditionable conditionable
           && conditionable.GetConditionsSnapshot().OfType<NightFrontHandOffCondition>().Any();

    /// <summary>
    /// The warning to log when a remembered plan file name is dated to another night — by its
    /// name, or, for a site zone, by the file itself. Null when the name still stands.
    /// </summary>
    internal static string StaleRememberedPlanWarning(
        string subject, string folder, string rememberedName,
        NightFrontSiteNight.Night tonight, NightFrontSiteNight.Zone zone, DateTime now)
    {
        // The name is checked first. Only a name that passes, for a site zone and an existing
        // file, has the file's own contents checked.
        var dated = RenvaLix.NINA.Nightfront.Import.NightFrontMetadataPaths.WhyNotTonightsPlanName(folder, rememberedName, tonight, zone);
        if (dated is null)
        {
            var rememberedPath = Path.Combine(folder, rememberedName);
            dated = zone.FromSite && File.Exists(rememberedPath)
                ? NightFrontSiteNight.WhyNotTonightFile(rememberedPath, tonight, zone, now.ToUniversalTime())
                : null;
        }

        return dated is null
            ? null
            : $"NightFront: {subject} found the NightFront Container still holding '{rememberedName}' from another night " +
              $"(a saved sequence?): {dated}. Replanning tonight's own plan instead " +
              $"(TargetsForTonight_{tonight.Token}.json when none is found).";
    }

    /// <summary>
    /// Tonight's plan file found by scanning the folder: the nearest ended export when it lies
    /// closer to now than the matched plan file, otherwise the matched file unless it is not
    /// tonight's. Null when none qualifies.
    /// </summary>
    internal static string FolderScanPlanFile(
        string subject, string folder, NightFrontSiteNight.Night tonight, NightFrontSiteNight.Zone zone,
        DateTime now, Action<string> warn = null)
    {
        var nowUtc = now.ToUniversalTime();
        var matchedFile = RenvaLix.NINA.Nightfront.Import.NightFrontMetadataPaths.FindTonightsPlanFile(folder, tonight, zone, nowUtc);
        var endedExport = RenvaLix.NINA.Nightfront.Import.NightFrontMetadataPaths.NearestEndedExport(
            folder, tonight, zone, nowUtc, out var endedDrift);
        // When both a matched file and an ended export exist, the export wins only if its drift is
        // strictly smaller than the matched file's distance from now. A null distance keeps the
        // matched file.
        if (matchedFile is not null && endedExport is not null)
        {
            var matchedDistance = RenvaLix.NINA.Nightfront.Import.NightFrontMetadataPaths.DistanceFromNow(matchedFile, nowUtc);
            if (matchedDistance is { } dt && endedDrift < dt)
            {
                return endedExport;
            }
        }

        // A matched file that turns out not to be tonight's is dropped with a warning. The caller
        // then plans into tonight's TargetsForTonight file.
        if (matchedFile is not null)
        {
            var why = RenvaLix.NINA.Nightfront.Import.NightFrontSiteNight.WhyNotTonightFile(matchedFile, tonight, zone, nowUtc);
            if (why is not null)
            {
                warn?.Invoke($"NightFront: {subject} does not take '{matchedFile}' as tonight's plan: {why}. " +
                             $"Planning into TargetsForTonight_{tonight.Token}.json instead.");
                matchedFile = null;
            }
        }

        return matchedFile;
    }

    /// <summary>
    /// Where the replan writes its plan file: the matched plan file, otherwise tonight's
    /// <c>TargetsForTonight_{token}.json</c>.
    /// </summary>
    internal static string InstallTargetPath(string folder, string matchedFile, NightFrontSiteNight.Night tonight)
    {
        return matchedFile is not null
            ? matchedFile
            : Path.Combine(folder, $"TargetsForTonight_{tonight.Token}.json");
    }

    /// <summary>
    /// The authorship marker of the plan this replan replaces: the matched file's, else tonight's
    /// plan file's when it is not optimizer-authored, else the nearest ended export's when that
    /// one is not optimizer-authored, else tonight's plan file's.
    /// </summary>
    /// <param name="folder">The data folder.</param>
    /// <param name="matchedFile">The file the replan reads and replaces in place
    /// (<see cref="FolderScanPlanFile"/>) — null when there is none and tonight's file is created.</param>
    /// <returns>The marker that decides whether the replan may proceed.</returns>
    /// <param name="markerOf">The file the returned marker was read from.</param>
    internal static NightFrontPlanAuthorship AuthorshipOfPlanToReplace(
        string folder, string matchedFile, NightFrontSiteNight.Night tonight,
        NightFrontSiteNight.Zone zone, DateTime now, out string markerOf)
    {
        // A matched file's marker decides on its own. This can be null when the file has no
        // readable marker, and the caller logs that as optimizer-authored.
        if (matchedFile is not null)
        {
            markerOf = matchedFile;
            return NightFrontPlanAuthorship.TryRead(matchedFile);
        }

        var tonightFile = InstallTargetPath(folder, matchedFile, tonight);
        markerOf = tonightFile;
        // If tonight's file is missing, or its marker is optimizer-authored, the search goes on to
        // the nearest ended export.
        var tonightMarker = File.Exists(tonightFile) ? NightFrontPlanAuthorship.TryRead(tonightFile) : null;
        if (tonightMarker is not null && !tonightMarker.IsGaAuthored)
        {
            return tonightMarker;
        }

        var dawn = RenvaLix.NINA.Nightfront.Import.NightFrontMetadataPaths.NearestEndedExport(
            folder, tonight, zone, now.ToUniversalTime(), out _);
        // The ended export is skipped when it is tonight's file itself, so the same marker is not
        // read twice.
        if (dawn is not null && !string.Equals(dawn, markerOf, StringComparison.OrdinalIgnoreCase))
        {
            var dawnMarker = NightFrontPlanAuthorship.TryRead(dawn);
            if (dawnMarker is not null && !dawnMarker.IsGaAuthored)
            {
                markerOf = dawn;
                return dawnMarker;
            }
        }

        // When neither marker is hand-built, tonight's file's marker is returned, possibly null.
        // markerOf still names tonight's file in that case.
        return tonightMarker;
    }

    // Runs the populate, then carries the comet/asteroid verdicts across it even when the
    // populate failed; a failure to carry is logged, not thrown.
    internal static void PopulateThenCarry(
        string subject, Action populate, Action carry)
    {
        try
        {
            populate();
        }
        finally
        {
            // A carry failure is swallowed here. It can never hide an exception thrown by the
            // populate.
            try
            {
                carry();
            }
            catch (Exception ex)
            {
                Logger.Warning($"NightFront: {subject} could not carry NINA's comet/asteroid verdicts across the swap ({ex.Message}).");
            }
        }
    }

    private static void LogCarried(string subject, IReadOnlyList<string> carried)
    {
        // Nothing is logged when no verdicts were carried, whether the list is null or empty.
        if (carried is null || carried.Count == 0)
        {
            return;
        }

        // Names are de-duplicated for the log, but the count is taken before de-duplication.
        Logger.Info($"NightFront: {subject} keeps NINA's verdict tonight on {carried.Count} comet/asteroid container(s) " +
                    $"the new plan does not hold ({string.Join(", ", carried.Distinct())}), so a later replan tonight " +
                    $"does not plan them again.");
    }

    // The seeing / cloud clause a replan's log lines carry.
    private static string ConditionsClause(NightFrontConditionsCapture.Conditions conditions)
    {
        // Seeing is shown to two decimals and cloud as a whole figure. For example, 1.8 and 40
        // give "seeing 1.80", cloud 40%". Without a seeing reading the clause says so, and the
        // cloud part is left out when there is no cloud reading.
        var seeing = conditions?.SeeingFwhmArcsec is { } seeingArcsec
            ? $"seeing {seeingArcsec:0.00}\""
            : "no live seeing reading";
        var cloud = conditions?.CloudCoverPct is { } cloudPct ? $", cloud {cloudPct}%" : "";
        return seeing + cloud;
    }

    private static string LedgerNote(string collectedArgUsed)
    {
        // The note appears only when the ledger argument was never set. This happens when the lock
        // or the ledger write was not reached, or when WriteOrNone returned "none".
        return string.Equals(collectedArgUsed, "none", StringComparison.Ordinal)
            ? ", WITHOUT the collected-frames ledger (may re-shoot collected frames)"
            : "";
    }
}
