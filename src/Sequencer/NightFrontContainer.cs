using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using Newtonsoft.Json;
using NINA.Astrometry.Interfaces;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Core.Utility.Notification;
using NINA.Core.Utility.WindowService;
using NINA.Equipment.Equipment.MyDome;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.PlateSolving.Interfaces;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.Platesolving;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.SequenceItem.Telescope;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Utility.DateTimeProvider;
using NINA.WPF.Base.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    // The visible container on the sequence canvas that holds the imaging
    // instructions imported from a NightFront plan. It is an ordinary,
    // droppable sequence container: its items start empty and are populated
    // at execution time by a NightFrontNightlyUpdate instruction placed as an
    // earlier sibling of this container (or any of its ancestors). Placing it
    // in a sequence is enough for the engine to run its own Execute.
    [Export(typeof(ISequenceContainer))]
    [Export(typeof(ISequenceItem))]
    [ExportMetadata("Name", "NightFront Container")]
    [ExportMetadata("Description", "Holds the imaging instructions imported from a NightFront plan for the night. " +
                                   "Place a Nightly Update instruction earlier in the sequence (as a preceding sibling " +
                                   "of this container, or an ancestor of one) to populate it.")]
    [ExportMetadata("Icon", "NightFront_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontContainer : SequentialContainer, ITriggerable {
        // When the current non-work idle stretch began, in utc; null while a
        // target is running or queued. The hold timer counts from here.
        private DateTime? idleSinceUtc;

        // Whether a nested leaf qualified as target work this pass.
        private volatile bool targetWorkThisPass;

        // How many holds the idle mount had latched when target work last
        // ran, so it is known whether it has moved since.
        private int? holdsAtLastTargetWork;

        // Set the moment a stop/pause/cancel is in progress; latched until
        // the next run starts, so a fill replan that came back after the
        // operator stopped never installs into a frozen sequence.
        private volatile bool interruptRequested;

        // Cancels the fill replan or the idle rest the moment a stop arrives.
        private CancellationTokenSource fillCancellation;

        // Centerings skipped because the mount already holds their pointing,
        // so they still count as centered.
        private readonly ConditionalWeakTable<CenterAndRotate, object> continuedCentering =
            new ConditionalWeakTable<CenterAndRotate, object>();

        // The continuations added to extend the last target into the rest of
        // the night.
        private readonly ConditionalWeakTable<ISequenceItem, object> lastTargetContinuations =
            new ConditionalWeakTable<ISequenceItem, object>();

        // The running items a replan handed off, kept until each of them
        // leaves the running state.
        private readonly object handOffLock = new object();
        private readonly HashSet<ISequenceItem> handedOff =
            new HashSet<ISequenceItem>(ReferenceEqualityComparer.Instance);

        // The live rows last read, queued for the UI thread; at most
        // one read is ever in flight.
        private readonly object pendingSummaryGate = new object();
        private ISequenceItem[] pendingSummaryItems;

        // The moving-target verdicts kept across a replan.
        private readonly NightFrontMovingVerdicts movingVerdicts = new NightFrontMovingVerdicts();

        // The fill-the-night settings, read from the sequence settings
        // where the container is built; tests inject a controlled fake.
        internal NightFrontFillNightEnvironment FillEnvironment { get; set; } =
            new NightFrontFillNightEnvironment();

        // How long a run rests after a pass that shot nothing, so it does
        // not loop hot. Tests speed it up.
        internal static readonly TimeSpan DefaultEmptyPassDelay = TimeSpan.FromSeconds(60);

        internal TimeSpan EmptyPassDelay { get; set; } = DefaultEmptyPassDelay;

        // The state the fill rules carry between passes: a verdict, or a
        // refill already spent, so it is not repeated every empty pass.
        private readonly NightFrontFillNightState fillState = new NightFrontFillNightState();

        // The one line that says what the sequence is waiting on right
        // now, shown on the canvas.
        private string fillStatus = string.Empty;

        public ObservableCollection<object> TargetSummaries { get; } = new ObservableCollection<object>();

        public NightFrontContainer() {
            Name = "NightFront Container";
            if (Items is INotifyCollectionChanged notifyingItems) {
                notifyingItems.CollectionChanged += (sender, e) => RebuildTargetSummaries();
            }
        }

        // Constructor invoked by the plugin discovery. The container uses
        // the sequencer dependencies to build the importer its replans use.
        [ImportingConstructor]
        public NightFrontContainer(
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
            IWeatherDataMediator weatherDataMediator)
            : this() {
                var importer = new NightFrontJsonImporter(profileService,
                                    cameraMediator,
                                    imagingMediator,
                                    imageSaveMediator,
                                    imageHistoryVM,
                                    filterWheelMediator,
                                    guiderMediator,
                                    focuserMediator,
                                    autoFocusVMFactory,
                                    telescopeMediator,
                                    rotatorMediator,
                                    domeMediator,
                                    domeFollower,
                                    plateSolverFactory,
                                    windowServiceFactory,
                                    nighttimeCalculator,
                                    framingAssistantVM,
                                    applicationMediator,
                                    planetariumFactory,
                                    dateTimeProviders,
                                    new NightFrontReadoutModeDefaults(cameraMediator,
                                                                      profileService,
                                                                      () => NightFrontFolders.DataFolder,
                                                                      () => DateTime.Now),
                                    safetyMonitorMediator);
            FillEnvironment = NightFrontFillNightEnvironment.ForProduction(
                new NightFrontReplanFiller(importer, profileService, weatherDataMediator,
                                           safetyMonitorMediator, rotatorMediator, cameraMediator),
                safetyMonitorMediator,
                profileService);
            IdleMountServices = NightFrontIdleMountServices.ForProduction(
                telescopeMediator, guiderMediator, safetyMonitorMediator);
        }

        private NightFrontContainer(NightFrontContainer copyMe) : this() {
            CopyMetaData(copyMe);
            FillEnvironment = copyMe.FillEnvironment;
            IdleMountServices = copyMe.IdleMountServices;
            IdleMount = copyMe.IdleMount;
        }

        internal NightFrontIdleMountServices IdleMountServices { get; set; }

        internal NightFrontIdleMount IdleMount { get; set; } = NightFrontIdleMount.Shared;

        // Whether the mount is held now, or has been held since the last
        // target work.
        internal bool MountMovedSinceLastTargetWork {
            get {
                var idleMount = IdleMount;
                if (idleMount == null) {
                    return false;
                }

                // IsHeld covers a hold that is still in place. The count comparison covers a hold
                // that came and went. With no target work yet, only IsHeld can report movement.
                return idleMount.IsHeld ||
                       (holdsAtLastTargetWork.HasValue && idleMount.Holds != holdsAtLastTargetWork.Value);
            }
        }

        // Puts a held mount back before target work (or the first
        // presentation of an open target) and notes that target work ran.
        async Task ITriggerable.RunTriggers(ISequenceItem previousItem, ISequenceItem nextItem, IProgress<ApplicationStatus> progress, CancellationToken token) {
            // This decides before the base triggers run for the same item. The mount is therefore
            // back on target before any enclosing trigger, such as a centering, acts on the next
            // item.
            var work = IsTargetWork(nextItem);
            // An open target container is also released, the first time it is presented, so that
            // its own triggers run with the mount back in place.
            if (work || IsFirstPresentationOfAnOpenTarget(nextItem)) {
                var idleMount = IdleMount;
                if (idleMount != null && idleMount.IsHeld && IdleMountServices != null) {
                    try {
                        await idleMount.ReleaseAsync(IdleMountServices,
                                                     NightFrontIdleMount.TargetNameOf(nextItem),
                                                     progress, token);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception ex) {
                        Logger.Warning($"NightFront: could not put the mount back before the next target ({ex.Message}).");
                    }
                }

                if (work) {
                    targetWorkThisPass = true;
                    // The hold count is snapshotted at target work. A later hold and release
                    // changes Holds, which MountMovedSinceLastTargetWork detects even after the
                    // mount is released.
                    holdsAtLastTargetWork = idleMount?.Holds;
                }
            }

            await base.RunTriggers(previousItem, nextItem, progress, token);
        }

        // A direct child container, judged once per instance: true when none
        // of its enabled conditions would stop it from starting.
        private bool IsFirstPresentationOfAnOpenTarget(ISequenceItem item) {
            // Only direct child containers count. Nested containers are presented by their own
            // parent, not by this one.
            if (!(item is ISequenceContainer) || !ReferenceEquals(item.Parent, this)) {
                return false;
            }

            // Each container is judged once per instance, so the release happens at most once even
            // when it is presented again.
            if (targetsPresented.TryGetValue(item, out _)) {
                return false;
            }

            try {
                if (item is IConditionable conditionable) {
                    // Check(null, null) assumes the conditions tolerate null items. If any
                    // condition throws, the catch below still marks the target as presented.
                    foreach (var condition in conditionable.GetConditionsSnapshot() ?? new List<ISequenceCondition>()) {
                        if (condition is SequenceCondition sequenceCondition &&
                            sequenceCondition.Status != SequenceEntityStatus.DISABLED &&
                            !sequenceCondition.Check(null, null)) {
                            return false;
                        }
                    }
                }
            } catch (Exception) {
                // Judgement stays with the engine.
            }

            targetsPresented.AddOrUpdate(item, null);
            return true;
        }

        private readonly ConditionalWeakTable<ISequenceItem, object> targetsPresented =
            new ConditionalWeakTable<ISequenceItem, object>();

        // Whether running this item needs the mount: any leaf that is not a
        // dated wait and not the root book-keeping of this container.
        internal bool IsTargetWork(ISequenceItem item) {
            if (item == null || item is ISequenceContainer) {
                return false;
            }

            // A dated wait does not need the mount, so it neither releases a hold nor counts as
            // target work. A wait without a date does.
            if (item is NightFrontDatedWaitForTime dated && dated.UntilUtc.HasValue) {
                return false;
            }

            // Root book-keeping placed directly in this container is not target work. The same
            // item type nested deeper does count.
            return !ReferenceEquals(item.Parent, this) || !NightFrontPlanApplier.IsRootBookkeeping(item);
        }

        // The mount goes up once the idle stretch has lasted at least the
        // configured minimum time, measured in utc.
        private async Task HoldTheMountIfIdleLongEnoughAsync(CancellationToken token) {
            var services = IdleMountServices;
            var idleMount = IdleMount;
            if (services == null || idleMount == null) {
                return;
            }

            // Target work ran during the last pass: the stretch restarts here.
            if (targetWorkThisPass) {
                idleSinceUtc = null;
                return;
            }

            DateTime nowUtc;
            // The services clock is preferred. A failing clock falls back to system UTC rather
            // than abandoning the hold.
            try {
                nowUtc = services.UtcNow();
            } catch (Exception) {
                nowUtc = DateTime.UtcNow;
            }

            // The first idle pass stamps the start time. Later passes keep that stamp, so the
            // stretch grows across rests.
            var idleSinceUtcValue = idleSinceUtc ?? (idleSinceUtc = nowUtc).Value;

            // Already up: keep it held.
            if (idleMount.IsHeld) {
                await idleMount.HoldAsync(services, null, null, token);
                return;
            }

            var minimum = services.MinimumNow();
            // For example, with a 30-minute minimum, a stretch that began at 01:00 holds the mount
            // on the first pass at or after 01:30.
            if (nowUtc - idleSinceUtcValue < minimum) {
                return;
            }

            await idleMount.HoldAsync(services,
                                      $"after {minimum.TotalMinutes:0} min with no target",
                                      null, token);
        }

        // The line for what the sequence is waiting on right now. The
        // PropertyChanged events are posted to the UI thread.
        public string FillStatus {
            get => fillStatus;
            private set {
                if (string.Equals(fillStatus, value, StringComparison.Ordinal)) {
                    return;
                }

                fillStatus = value ?? string.Empty;
                NightFrontUiThread.Post(() => {
                    RaisePropertyChanged(nameof(FillStatus));
                    RaisePropertyChanged(nameof(HasFillStatus));
                });
            }
        }

        public bool HasFillStatus => !string.IsNullOrEmpty(fillStatus);

        // Shows a line for a wait that lives only for its pass and returns
        // what it replaced, for EndPassStatus to put back.
        internal string ShowPassStatus(string line) {
            var before = FillStatus;
            FillStatus = line;
            return before;
        }

        internal void EndPassStatus(string line, string before) {
            if (string.Equals(FillStatus, line, StringComparison.Ordinal)) {
                FillStatus = before;
            }
        }

        [JsonProperty]
        public string SourcePlanFileName { get; private set; }

        // Makes the container's content `newItems`, in that order. Existing
        // items that are among the new ones are removed before being added
        // again; running ones are handed off; the first pending tracking
        // reset is kept; everything else is skipped (if pending) and removed.
        public void PopulateItems(IEnumerable<ISequenceItem> newItems, string sourcePlanFileName = null) {
            // A null plan becomes an empty list, which empties the container except for running
            // items and one pending tracking reset.
            var incoming = (newItems ?? Enumerable.Empty<ISequenceItem>()).ToList();
            // Counting is armed before any item joins, so frames collected from the first exposure
            // onward are recorded.
            NightFrontCollectedRecorder.StartCounting(incoming);
            movingVerdicts.Forget();
            InstalledExposureVariant = null;
            // This runs before the loop below. The running target it compares against is still in
            // the container and still RUNNING at this point.
            ContinueCenteringIfUnmoved(incoming);
            ISequenceItem keptSiderealReset = null;
            foreach (var existing in Items.ToList()) {
                // An item that reappears in the new plan is removed and added back, so it takes
                // its new position instead of being skipped.
                if (incoming.Any(item => ReferenceEquals(item, existing))) {
                    Remove(existing);
                    continue;
                }

                // A running item cannot be removed mid-run. It is handed off and stays in the
                // container until it leaves RUNNING.
                if (existing.Status == SequenceEntityStatus.RUNNING) {
                    NoteHandOffFrames(existing);
                    HandOff(existing);
                    continue;
                }

                // Only the first pending SetTracking survives. Any later ones are skipped and
                // removed with the rest.
                if (keptSiderealReset == null && KeepsTheSiderealReset(existing)) {
                    keptSiderealReset = existing;
                    continue;
                }

                // Only pending items are skipped. Finished or failed ones are just removed.
                if (existing.Status == SequenceEntityStatus.CREATED) {
                    existing.Skip();
                }
                Remove(existing);
            }

            foreach (var item in incoming) {
                Add(item);
            }

            // A null name keeps the previous plan's file name, so authorship checks still see the
            // last plan.
            if (sourcePlanFileName != null) {
                SourcePlanFileName = sourcePlanFileName;
            }

            NightFrontActivityLog.Current?.NotePlanContainer(this);
        }

        // A pending tracking instruction is kept in the sequence by a replan.
        private static bool KeepsTheSiderealReset(ISequenceItem item) {
            return item is SetTracking && item.Status == SequenceEntityStatus.CREATED;
        }

        // Tells the activity log how far a handed-off target had come.
        private static void NoteHandOffFrames(ISequenceItem running) {
            var activityLog = NightFrontActivityLog.Current;
            if (activityLog == null || !(running is IDeepSkyObjectContainer target)) {
                return;
            }

            var frames = NightFrontActivityPlanTable.Frames(target);
            activityLog.NoteHandOff(target, frames.Item1, frames.Item2);
        }

        internal void MarkLastTargetContinuation(ISequenceItem continuation) {
            lastTargetContinuations.AddOrUpdate(continuation, null);
        }

        internal bool IsLastTargetContinuation(ISequenceItem item) {
            return item != null && lastTargetContinuations.TryGetValue(item, out _);
        }

        // When the new plan's first target centers on the pointing a running
        // target is already centered on, and the mount has not moved since,
        // its centering is skipped and the plan continues there.
        private void ContinueCenteringIfUnmoved(IReadOnlyList<ISequenceItem> incoming) {
            var firstTarget = incoming.OfType<IDeepSkyObjectContainer>().FirstOrDefault();
            // A transit's first target is never continued, so its centering always runs.
            var centering = firstTarget == null || firstTarget is NightFrontTransitContainer
                ? null
                : NightFrontSequenceTreeWalker.FindCenterAndRotate(firstTarget);
            // Only a centering that is still pending can be skipped. One that is already running
            // or done is left alone.
            if (centering == null || centering.Status != SequenceEntityStatus.CREATED) {
                return;
            }

            if (MountMovedSinceLastTargetWork) {
                return;
            }

            foreach (var existing in GetItemsSnapshot()) {
                if (existing.Status != SequenceEntityStatus.RUNNING ||
                    !(existing is IDeepSkyObjectContainer runningTarget) ||
                    incoming.Any(item => ReferenceEquals(item, existing))) {
                    continue;
                }

                var runningCentering = NightFrontSequenceTreeWalker.FindCenterAndRotate(runningTarget);
                if (IsCentered(runningCentering) && SamePointing(runningCentering, centering)) {
                    centering.Skip();
                    continuedCentering.AddOrUpdate(centering, null);
                    Logger.Info($"NightFront: the new plan starts on the pointing '{runningTarget.Name}' is already centered on, " +
                                $"so '{firstTarget.Name}' continues there without re-centering.");
                    return;
                }
            }
        }

        internal bool IsContinuedCentering(CenterAndRotate centering) {
            return centering != null &&
                   centering.Status == SequenceEntityStatus.SKIPPED &&
                   continuedCentering.TryGetValue(centering, out _);
        }

        internal IDeepSkyObjectContainer DriftTriggerOwner { get; set; }

        internal string InstalledExposureVariant { get; set; }

        private bool IsCentered(CenterAndRotate centering) {
            return centering != null &&
                   (centering.Status == SequenceEntityStatus.FINISHED ||
                    (centering.Status == SequenceEntityStatus.SKIPPED && continuedCentering.TryGetValue(centering, out _)));
        }

        // Same pointing: within 5 arcseconds and 0.1 degree of position angle.
        internal static bool SamePointing(CenterAndRotate first, CenterAndRotate second) {
            var firstCoordinates = first.Coordinates?.Coordinates;
            var secondCoordinates = second.Coordinates?.Coordinates;
            if (firstCoordinates == null || secondCoordinates == null) {
                return false;
            }

            var values = new[] {
                firstCoordinates.RADegrees, firstCoordinates.Dec,
                secondCoordinates.RADegrees, secondCoordinates.Dec,
                first.PositionAngle, second.PositionAngle
            };
            // A NaN or infinite value anywhere means the pointings are not compared and are
            // treated as different.
            if (values.Any(v => !double.IsFinite(v))) {
                return false;
            }

            // 0.001388888888888889 degrees is 5 arcseconds, since 5 / 3600 = 0.0013889.
            return NightFrontFramingPush.SeparationDeg(firstCoordinates.RADegrees, firstCoordinates.Dec,
                                                       secondCoordinates.RADegrees, secondCoordinates.Dec) <= NightFrontFramingPush.NoOpSeparationDeg &&
                   NightFrontFramingPush.AngleDeltaDeg(first.PositionAngle, second.PositionAngle) <= NightFrontFramingPush.NoOpRotationDeg;
        }

        // Ends a running item at the next item boundary and remembers it
        // until it leaves the running state, then removes it.
        private void HandOff(ISequenceItem running) {
            lock (handOffLock) {
                // A second hand-off of the same item is ignored, so only one watcher is ever
                // attached.
                if (!handedOff.Add(running)) {
                    return;
                }
            }

            Logger.Info($"NightFront: a new plan replaced '{running.Name}' while it was running; it ends at this item boundary and the new plan takes over, still under every enclosing trigger.");
            // This runs outside the lock because it mutates the item's children and conditions.
            StopAtNextBoundary(running);

            // An item that reports no changes cannot be watched, so it is retired at once even
            // though it may still be running.
            if (!(running is INotifyPropertyChanged observable)) {
                RetireHandedOff(running);
                return;
            }

            PropertyChangedEventHandler handler = null;
            handler = (_, e) => {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Status") {
                    // Sample the latest status rather than trusting the event.
                    if (running.Status != SequenceEntityStatus.RUNNING) {
                        observable.PropertyChanged -= handler;
                        RetireHandedOff(running);
                    }
                }
            };
            observable.PropertyChanged += handler;

            // Re-check once the handler is attached in case the transition
            // completed before we got here.
            if (running.Status != SequenceEntityStatus.RUNNING) {
                observable.PropertyChanged -= handler;
                RetireHandedOff(running);
            }
        }

        private void RetireHandedOff(ISequenceItem item) {
            lock (handOffLock) {
                // Only the first retire proceeds. A handler that fires again after the re-check
                // retires nothing.
                if (!handedOff.Remove(item)) {
                    return;
                }
            }

            // It may already be gone: the plan that retired it can have
            // replaced the whole container while it was winding down.
            if (GetItemsSnapshot().Any(child => ReferenceEquals(child, item))) {
                Remove(item);
            }
        }

        // Skips what has not started inside the item and adds a hand-off
        // condition, once, so the item ends at its next boundary.
        internal static void StopAtNextBoundary(ISequenceItem running) {
            if (running is ISequenceContainer container) {
                SkipWhatHasNotStarted(container);
            }

            if (running is IConditionable conditionable &&
                !conditionable.GetConditionsSnapshot().OfType<NightFrontHandOffCondition>().Any()) {
                conditionable.Add(new NightFrontHandOffCondition());
            }
        }

        // Skips every child that has not started, descending into running
        // child containers.
        private static void SkipWhatHasNotStarted(ISequenceContainer container) {
            foreach (var child in container.GetItemsSnapshot()) {
                if (child.Status == SequenceEntityStatus.CREATED) {
                    child.Skip();
                } else if (child.Status == SequenceEntityStatus.RUNNING && child is ISequenceContainer childContainer) {
                    SkipWhatHasNotStarted(childContainer);
                }
            }
        }

        // Rebuilds the live summaries on the UI thread. The read is
        // coalesced so a burst of changes costs one more read at most.
        private void RebuildTargetSummaries() {
            // The snapshot is taken on the changing thread. Only the latest one is applied, so a
            // burst of changes leads to one UI rebuild.
            var snapshot = Items.ToArray();
            bool first;
            lock (pendingSummaryGate) {
                // Only the first change since the last apply posts to the UI thread. Later ones
                // just replace the pending snapshot.
                first = pendingSummaryItems == null;
                pendingSummaryItems = snapshot;
            }

            if (first) {
                NightFrontUiThread.Post(ApplyPendingTargetSummaries);
            }
        }

        private void ApplyPendingTargetSummaries() {
            ISequenceItem[] items;
            lock (pendingSummaryGate) {
                items = pendingSummaryItems;
                pendingSummaryItems = null;
            }

            if (items != null) {
                RebuildTargetSummariesOnCurrentThread(items);
            }
        }

        private void RebuildTargetSummariesOnCurrentThread(IReadOnlyList<ISequenceItem> items) {
            // Old summary rows are disposed before clearing, so they stop following their
            // containers.
            foreach (var stale in TargetSummaries.OfType<NightFrontTargetSummary>()) {
                stale.Dispose();
            }

            TargetSummaries.Clear();
            NightFrontTargetSummary current = null;
            foreach (var item in items) {
                if (item is IDeepSkyObjectContainer target) {
                    try {
                        // Carry the previous target's window end forward as
                        // this one's window start.
                        var summary = new NightFrontTargetSummary(target) {
                            WindowStart = current?.WindowEnd,
                        };
                        TargetSummaries.Add(summary);
                        current = summary;
                    } catch (Exception ex) {
                        NightFrontNotify.Warning($"NightFront: could not build a summary row for '{target.Name}': {ex.Message}");
                        // A row that cannot be built falls back to the raw item and breaks the
                        // window chain, so the next target starts with no window start.
                        TargetSummaries.Add(item);
                        current = null;
                    }
                } else if (!NightFrontPlanApplier.IsRootBookkeeping(item)) {
                    TargetSummaries.Add(item);
                }
            }
        }

        public NightFrontProgressSnapshot BuildProgressSnapshot() {
            return ReadSummaries(BuildProgressSnapshotOnCurrentThread);
        }

        // Runs the read on the UI thread. The moving names are warmed on the
        // calling thread first when that is not the UI thread, so the UI
        // thread does not do the catalog lookups.
        private T ReadSummaries<T>(Func<T> read, bool warmNames = true)
        {
            var dispatcher = NightFrontUiThread.Current;
            // Off the UI thread, the names are warmed before the blocking Invoke, so the UI thread
            // does not do the catalog lookups.
            if (dispatcher != null && !dispatcher.CheckAccess()) {
                if (warmNames) WarmMovingNames();
                return dispatcher.Invoke(read);
            }

            // With no dispatcher, the read runs inline and still warms names. Running on the UI
            // thread itself skips the warm.
            if (dispatcher == null && warmNames) WarmMovingNames();
            return read();
        }

        private static void WarmMovingNames()
        {
            try {
                NightFrontMovingConfigNames.Current.Refresh();
            } catch (Exception ex) {
                Logger.Warning($"NightFront: could not refresh the config's comet names for the progress snapshot ({ex.Message}).");
            }
        }

        private NightFrontProgressSnapshot BuildProgressSnapshotOnCurrentThread()
        {
            var snapshot = new NightFrontProgressSnapshot
            {
                MarksReservationRows = true,
                MarksMovingFrames = true
            };
            snapshot.Targets.AddRange(BuildRowsOnCurrentThread(out var _));
            snapshot.MarksVisitRows = NightFrontProgressSnapshot.VisitRowsMarked(snapshot.Targets);
            return snapshot;
        }

        // The progress rows, and separately the moving-target rows together
        // with their live containers.
        private List<NightFrontTargetProgress> BuildRowsOnCurrentThread(out List<NightFrontMovingRow> moving)
        {
            // Any rebuild still queued is applied first, so the rows reflect the current items and
            // not a stale list.
            ApplyPendingTargetSummaries();
            var rows = new List<NightFrontTargetProgress>();
            moving = new List<NightFrontMovingRow>();
            foreach (var item in TargetSummaries) {
                if (item is NightFrontTargetSummary summary) {
                    var row = new NightFrontTargetProgress
                    {
                        Name = summary.Name,
                        PlannedCount = summary.PlannedCount,
                        CompletedCount = summary.CompletedCount,
                        Status = summary.Status.ToString(),
                        ReservationId = ReservationIdOf(summary.Container)
                    };
                    if (AddMovingFrames(row, summary)) {
                        // Only moving rows are paired with their live container for the verdict
                        // carry-over.
                        row.VisitsUnjudged = !NightFrontDatedTimeCondition.VisitsJudged(summary.Container);
                        moving.Add(new NightFrontMovingRow(summary.Container, row));
                    }

                    rows.Add(row);
                    continue;
                }

                if (item is ISequenceItem plainItem) {
                    rows.Add(new NightFrontTargetProgress {
                        Name = plainItem.Name,
                        Status = plainItem.Status.ToString(),
                        ReservationId = ReservationIdOf(plainItem),
                        VisitsUnjudged = NightFrontWeatherHold.MovingKindOf(plainItem, true) != null
                                         && !NightFrontDatedTimeCondition.VisitsJudged(plainItem)
                    });
                }
            }

            return rows;
        }

        // The progress snapshot a replan works from, with the kept
        // moving-target verdicts appended.
        internal NightFrontProgressSnapshot BuildReplanSnapshot(DateTime now, string configPath, bool includeContainerRows = true) {
            var snapshot = includeContainerRows
                ? BuildProgressSnapshot()
                : new NightFrontProgressSnapshot { MarksReservationRows = true, MarksMovingFrames = true };
            snapshot.Targets.AddRange(movingVerdicts.For(now, configPath));
            snapshot.MarksVisitRows = NightFrontProgressSnapshot.VisitRowsMarked(snapshot.Targets);
            return snapshot;
        }

        // The kept moving-target verdicts followed by the live moving rows.
        internal List<NightFrontMovingRow> CaptureMovingRows(DateTime now, string configPath, bool includeLiveRows = true) {
            var rows = includeLiveRows
                ? ReadSummaries(() => { BuildRowsOnCurrentThread(out var moving); return moving; })
                : new List<NightFrontMovingRow>();
            var verdicts = movingVerdicts.For(now, configPath)
                .Select(row => new NightFrontMovingRow(null, row))
                .ToList();
            verdicts.AddRange(rows);
            return verdicts;
        }

        // Carries the captured moving-target verdicts onto the installed plan.
        internal IReadOnlyList<string> CarryMovingVerdicts(IEnumerable<NightFrontMovingRow> captured, IEnumerable<ISequenceItem> installed, DateTime now, string configPath) {
            return movingVerdicts.Carry(captured, installed, now, configPath);
        }

        private static bool AddMovingFrames(NightFrontTargetProgress row, NightFrontTargetSummary summary) {
            // Only moving targets carry their frame runs.
            if (NightFrontWeatherHold.MovingKindOf(summary.Container, true) == null) {
                return false;
            }

            row.TargetId = NightFrontJsonImporter.TargetIdOf(summary.Container);
            try {
                var tracker = summary.SegmentTracker;
                var runs = tracker?.FrameRuns();
                // An empty run list is reported as null rather than as an empty list.
                row.Frames = runs is { Count: > 0 } ? runs : null;
                // A cycle reports its own position by its next phase.
                if (tracker?.Cycle is { } block && row.Frames != null) {
                    row.Cycle = true;
                    row.NextUnit = block.NextPhase();
                }
            } catch (Exception ex) {
                Logger.Warning($"NightFront: could not read the frames of '{summary.Name}' for the progress snapshot ({ex.Message}).");
                row.Frames = null;
                row.Cycle = null;
                row.NextUnit = null;
            }

            return true;
        }

        // A transit keys by its own reservation id; anything else through
        // its dated time condition.
        internal static string ReservationIdOf(object item) {
            return item is NightFrontTransitContainer transit
                ? transit.ReservationId ?? ""
                : NightFrontDatedTimeCondition.ReservationIdOf(item);
        }

        // The first NightFront container found, depth first, among the
        // siblings after `after`. Null when none does.
        public static NightFrontContainer FindNext(IList<ISequenceItem> siblings, ISequenceItem after) {
            if (siblings == null) {
                return null;
            }

            // An `after` that is not among the siblings gives null, even when a container follows.
            var index = siblings.IndexOf(after);
            if (index < 0) {
                return null;
            }

            var visited = new HashSet<ISequenceContainer>(ReferenceEqualityComparer.Instance);
            for (var i = index + 1; i < siblings.Count; i++) {
                var found = FindInSubtree(siblings[i], visited);
                if (found != null) {
                    return found;
                }
            }

            return null;
        }

        private static NightFrontContainer FindInSubtree(ISequenceItem item, HashSet<ISequenceContainer> visited) {
            if (item is NightFrontContainer nightFrontContainer) {
                return nightFrontContainer;
            }

            // The visited set stops a container reachable twice from being searched twice.
            if (item is ISequenceContainer container && visited.Add(container)) {
                foreach (var child in container.Items) {
                    var found = FindInSubtree(child, visited);
                    if (found != null) {
                        return found;
                    }
                }
            }

            return null;
        }

        // Walks up to the outermost container above the instruction and
        // searches downward from there, depth first in position order.
        public static NightFrontContainer FindAnywhere(ISequenceItem from) {
            // With a null `from` or no parent, the search starts from null and finds nothing.
            var root = from?.Parent;
            while (root?.Parent != null) {
                root = root.Parent;
            }

            return FindInSubtree(root, new HashSet<ISequenceContainer>(ReferenceEqualityComparer.Instance));
        }

        // Commits the night's collected frames when work can no longer follow.
        private static void FlushCollectedFrames() {
            try {
                NightFrontPlanApplier.CurrentCollectedRecorder?.Flush();
            } catch (Exception ex) {
                NightFrontNotify.Warning($"NightFront: could not record the final collected frames: {ex.Message}");
            }
        }

        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            // The interrupt latch starts clear: a run only starts once any
            // earlier stop has finished.
            interruptRequested = false;

            NightFrontActivityLog.Current?.NoteRunningContainer(this);

            // Each round runs the children once. A successful refill or continuation adds new
            // children, so the loop runs them straight away. Otherwise the run rests once and
            // returns, which leaves the outer sequence to decide whether to run this container
            // again.
            while (true) {
                // The frames credited before the pass, so the rest can judge
                // whether the pass shot anything.
                var framesBefore = FramesCreditedSoFar();
                // This is reset before the children run. RunTriggers sets it again the moment any
                // leaf counts as target work, and the idle-mount hold reads it after the pass.
                targetWorkThisPass = false;
                await base.Execute(progress, token);

                if (await TryFillTheNightAsync(progress, token)) {
                    continue;
                }

                await WaitOutAnIdlePassAsync(framesBefore, token);
                return;
            }
        }

        // Nothing in the container is planned target work any more, only
        // root book-keeping.
        private bool HoldsNoPlan() {
            return !GetItemsSnapshot().Any(item => !NightFrontPlanApplier.IsRootBookkeeping(item));
        }

        // The frames the contained exposures have completed so far; -1
        // when they could not be read.
        private int FramesCreditedSoFar() {
            try {
                var counted = 0;
                SumFramesCredited(this, ref counted, 0);
                return counted;
            } catch (Exception) {
                return -1;
            }
        }

        // Sums the frame counters of the exposures in the tree, to a depth
        // of 64.
        private static void SumFramesCredited(ISequenceContainer container, ref int total, int depth) {
            if (container == null || depth > 64) {
                return;
            }

            foreach (var child in container.GetItemsSnapshot()) {
                if (child is TakeExposure exposure) {
                    if (NightFrontFrameCounter.TryGet(exposure, out var counter)) {
                        total += counter.Completed;
                    }
                    continue;
                }

                if (child is ISequenceContainer subContainer) {
                    SumFramesCredited(subContainer, ref total, depth + 1);
                }
            }
        }

        // A pass that shot nothing, or a container without a plan, rests
        // for the delay while the idle mount may be held; the line it shows
        // is noted once in the activity window.
        private async Task WaitOutAnIdlePassAsync(int framesBefore, CancellationToken token) {
            var delay = EmptyPassDelay;
            // A zero or negative delay turns the idle rest off entirely. A stop already in
            // progress also skips it.
            if (delay <= TimeSpan.Zero || interruptRequested || token.IsCancellationRequested) {
                return;
            }

            var idle = JudgeIdlePass(framesBefore);
            // A productive or stopped pass ends any idle stretch, so the hold timer starts over
            // next time.
            if (idle == IdlePass.None) {
                idleSinceUtc = null;
                return;
            }

            string shownBefore = null;
            string line;
            if (idle == IdlePass.Empty) {
                // The Empty line replaces the status outright and is not put back afterwards,
                // unlike the finished-pass line below.
                line = NightFrontFillNight.DescribeEmptyPassWait(delay, lowerCase: false);
                FillStatus = line;
                // The open-ended wording reaches the log and activity window only once per fill
                // state, so an idle night does not log a line every minute.
                if (!fillState.EmptyPassNoted) {
                    fillState.EmptyPassNoted = true;
                    NoteIdlePass(NightFrontFillNight.DescribeEmptyPassWait(delay, lowerCase: true));
                }
            } else {
                shownBefore = FillStatus;
                line = NightFrontFillNight.DescribeFinishedPassWait(delay, shownBefore, lowerCase: false);
                ShowPassStatus(line);
                if (!fillState.FinishedPassNoted) {
                    fillState.FinishedPassNoted = true;
                    NoteIdlePass(NightFrontFillNight.DescribeFinishedPassWait(delay, null, lowerCase: true));
                }
            }

            try {
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    fillCancellation = cancellation;
                    try {
                        // This is the same publish-then-check as in the refill. An Interrupt that
                        // ran before fillCancellation was set still cancels this rest.
                        if (interruptRequested) {
                            cancellation.Cancel();
                        }

                        await HoldTheMountIfIdleLongEnoughAsync(cancellation.Token);
                        await Task.Delay(delay, cancellation.Token);
                    } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                        // Interrupted — end the rest normally.
                    } finally {
                        fillCancellation = null;
                    }
                }
            } finally {
                // A pass that shot nothing puts back the line it replaced.
                if (idle == IdlePass.FinishedShotNothing) {
                    EndPassStatus(line, shownBefore);
                }
            }
        }

        // Empty when no plan is left; None when the sequence stopped the
        // plan, it is unsafe, or frames were credited (or could not be
        // read); otherwise the pass finished and shot nothing.
        private IdlePass JudgeIdlePass(int framesBefore) {
            // A container with only root book-keeping is judged Empty before anything else. So an
            // empty plan always rests, whatever the stop or safety state.
            if (HoldsNoPlan()) {
                return IdlePass.Empty;
            }

            if (NightFrontFillNight.SequenceStoppedThePlan(GetItemsSnapshot())) {
                return IdlePass.None;
            }

            // Only a definite false blocks the rest. An unknown safety state (null) lets the idle
            // judgement carry on.
            var glanceSafety = SafeRead<bool?>((FillEnvironment ?? new NightFrontFillNightEnvironment()).IsSafe, null);
            if (glanceSafety == false) {
                return IdlePass.None;
            }

            var framesNow = FramesCreditedSoFar();
            // An unreadable count on either side counts as frames taken, so a read failure never
            // parks the mount. For example, before=12 and now=12 means the pass shot nothing;
            // before=-1 means None.
            if (framesBefore < 0 || framesNow != framesBefore) {
                return IdlePass.None;
            }

            return IdlePass.FinishedShotNothing;
        }

        // One line goes to the log and the activity window.
        private void NoteIdlePass(string clause) {
            Logger.Info($"NightFront Container: {clause}.");
            RecordRefill($"NightFront Container: {clause}", "info");
        }

        public override async Task Interrupt() {
            // The latch is set before the cancel, so a fill replan that returns after this point
            // sees interruptRequested and does not install.
            interruptRequested = true;
            try {
                // The source can be disposed by the using block between this read and Cancel. That
                // race is why ObjectDisposedException is swallowed.
                fillCancellation?.Cancel();
            } catch (ObjectDisposedException) {
                // Disposed between the read and the call.
            }

            await base.Interrupt();
        }

        // The fill-the-night rules, once per pass: when the rules decide to
        // refill, the filler replans the rest of the night; otherwise the
        // reason is shown and logged, at most once per reason. True when the
        // refreshed plan should be run right away.
        private async Task<bool> TryFillTheNightAsync(IProgress<ApplicationStatus> progress, CancellationToken token) {
            // A missing environment falls back to a default one, so the decision still runs and
            // declines.
            var env = FillEnvironment ?? new NightFrontFillNightEnvironment();
            var now = env.Now();

            // A night rolled over since the last pass: the counts start clean.
            fillState.RollTo(now);

            var children = GetItemsSnapshot().ToList();
            var decision = NightFrontFillNight.Decide(new NightFrontFillNightInputs {
                Enabled = SafeRead(env.Enabled, false),
                HasFiller = env.Filler != null,
                Cancelled = interruptRequested || token.IsCancellationRequested,
                Children = children,
                IsSafe = SafeRead(env.IsSafe, null),
                Now = now,
                NightEnd = SafeRead<DateTime?>(() => env.NightEnd(children, now), null),
                CompletedFrames = env.CompletedFrames != null
                    ? SafeRead(() => env.CompletedFrames(this), 0)
                    : CompletedFramesInPlan(),
                Threshold = () => SafeRead(env.Threshold, TimeSpan.FromMinutes(NightFrontFillNight.MinimumFillMinutes)),
                Authorship = () => SafeRead(() => env.Authorship(SourcePlanFileName), null),
                ReplanNonGaPlans = () =>
                    SafeRead(() => env.ReplanNonGaPlans(this), false),
                RunningTransit = () =>
                    SafeRead(() => NightFrontTransits.FindRunning(this)?.Describe(), null),
                MovingVisitUnderWay = () =>
                    SafeRead(() => NightFrontMovingVisits.FindUnderWay(this, false)?.Describe(), null),
                EffectiveEnd = nightEnd =>
                    SafeRead(() => NightFrontLastTargetContinuation.EffectiveEnd(this, now, nightEnd), nightEnd),
                ShutEnclosingGate = () =>
                    SafeRead(() => {
                        var gate = NightFrontLastTargetContinuation.ShutEnclosingGate(this);
                        return gate == null ? null : NightFrontLastTargetContinuation.WhyEnclosingTime(
                            NightFrontFillNight.GateInstant(gate, now));
                    }, null)
            }, fillState);

            if (!decision.Refill) {
                // After a latch, the status line from that latch is shown again each pass and
                // nothing else is logged.
                if (decision.Reason == NightFrontFillNightReason.AlreadyStopped) {
                    FillStatus = fillState.StoppedStatus ?? FillStatus;
                    return false;
                }

                if (decision.Quiet) {
                    return false;
                }

                // Too little time left for another target: what is left goes
                // to continuing the last one.
                if (decision.Reason == NightFrontFillNightReason.TooLittleTimeLeft &&
                    decision.TimeLeft is { } tooLittle && tooLittle > TimeSpan.Zero) {
                    return ContinueTheLastTarget(decision, now, tooLittle, children, env);
                }

                var declined = NightFrontFillNight.DescribeDecline(decision, now);
                if (decision.Latch) {
                    StopFilling(decision.Reason, declined);
                }

                FillStatus = declined;

                // Each decline reason is logged once per night, although the status line updates
                // every pass.
                if (fillState.Reported.Add(decision.Reason)) {
                    Logger.Info($"NightFront: {declined}.");
                    RecordRefill(declined, "info");
                }

                return false;
            }

            var left = decision.TimeLeft ?? TimeSpan.Zero;
            var gate = decision.NightEndGate;
            var refilling = NightFrontFillNight.DescribeRefilling(now, left, gate);
            FillStatus = refilling;
            RecordRefill(refilling, "info");
            // The +1 reflects that the counter is only incremented on the next line. For example,
            // the first refill reads "refill 1 of at most 3".
            Logger.Info($"NightFront: {refilling} (refill {fillState.Refills + 1} of at most 3 tonight, threshold {NightFrontFillNight.FormatDuration(decision.Threshold ?? TimeSpan.Zero)}).");

            // The attempt counts whatever its outcome.
            fillState.Refills++;
            fillState.LastRefillAt = now;
            NightFrontReplanOutcome outcome;
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                fillCancellation = cancellation;
                try {
                    // A stop can land between creating this source and publishing it in
                    // fillCancellation, where Interrupt would miss it. Checking the latch after
                    // publishing closes that gap.
                    if (interruptRequested) {
                        cancellation.Cancel();
                    }

                    outcome = await env.Filler.FillAsync(this,
                                                         SafeRead(() => env.ReplanNonGaPlans(this), false),
                                                         decision.PlanUntil, progress, cancellation.Token);
                } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                    // A stop or pause arrived while the replan ran: latch once.
                    var cancelled = refilling + " — cancelled";
                    StopFilling(NightFrontFillNightReason.Cancelled, cancelled);
                    FillStatus = cancelled;
                    RecordRefill(cancelled, "info");
                    return false;
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception ex) {
                    FailFilling(now, left, ex.Message, gate);
                    Logger.Error($"NightFront: the fill-the-night replan failed — {ex.Message}", ex);
                    return false;
                } finally {
                    fillCancellation = null;
                }
            }

            var finished = NightFrontFillNight.FinishedClause(now, left, gate);
            // A null outcome falls to the default branch and fails filling as "no outcome".
            switch (outcome?.Kind) {
                case NightFrontReplanOutcomeKind.Installed:
                    var names = NightFrontPlanApplier.TargetNames(outcome.Imported);
                    var filled = NightFrontFillNight.DescribeFilled(now, left, names, outcome.Overfilled, gate);
                    FillStatus = filled;
                    Logger.Info($"NightFront: {filled}.");
                    // The plan record keeps the imported items, so the activity window can list
                    // the refill's targets.
                    NightFrontActivityLog.RecordPlan("refill", "Refill", filled, "info", outcome.Imported, now, text: filled);
                    Notification.ShowInformation($"NightFront: {filled}.");
                    // True makes Execute rerun the container at once on the installed plan.
                    return true;
                case NightFrontReplanOutcomeKind.NothingToPlan:
                    var nothing = finished + " — nothing to fill it with (" + (outcome.Result?.Message ?? "the replan found nothing to plan") + ")";
                    StopFilling(NightFrontFillNightReason.NothingToFill, nothing);
                    FillStatus = nothing;
                    RecordRefill(nothing, "info");
                    Logger.Info($"NightFront: {nothing}.");
                    return false;
                case NightFrontReplanOutcomeKind.DeclinedNonGa:
                    var replanDeclined = finished + " — not refilling " +
                                         (outcome.Authorship?.Describe() ?? "a hand-built plan") +
                                         " (tick \"Replan hand-built plans\" on a Replan instruction to allow it)";
                    StopFilling(NightFrontFillNightReason.HandBuilt, replanDeclined);
                    FillStatus = replanDeclined;
                    RecordRefill(replanDeclined, "info");
                    return false;
                case NightFrontReplanOutcomeKind.DeclinedMovingVisit:
                    var deferred = finished + " — " + outcome.MovingVisit + ", so not refilling while it runs";
                    FillStatus = deferred;
                    RecordRefill(deferred, "info");
                    Logger.Info($"NightFront: {deferred}.");
                    return false;
                // Unlike the other declines, a moving visit or a running transit does not latch,
                // so later passes can refill once it ends.
                case NightFrontReplanOutcomeKind.DeclinedTransitRunning:
                    // Not latched: the next pass asks again.
                    var parked = finished + " — a transit is running (" + outcome.RunningTransit + "), so not refilling while it runs";
                    FillStatus = parked;
                    RecordRefill(parked, "info");
                    Logger.Info($"NightFront: {parked}.");
                    return false;
                default:
                    FailFilling(now, left, DescribeFailure(outcome), gate);
                    return false;
            }
        }

        // Less time than another target needs: the last target is continued
        // into what is left. Its centering is skipped when the mount still
        // holds the same pointing, and the readout-mode settings after it are
        // added again after the continuation.
        private bool ContinueTheLastTarget(NightFrontFillNightDecision decision, DateTime now,
                                           TimeSpan left, IReadOnlyList<ISequenceItem> children,
                                           NightFrontFillNightEnvironment env) {
            var declined = NightFrontFillNight.DescribeDecline(decision, now);
            var hardEnd = now + left;
            // A missing clock delegate falls back to local time, the same base as env.Now.
            Func<DateTime> envClock = env.Now ?? (() => DateTime.Now);
            NightFrontContinuationAttempt attempt;
            try {
                attempt = NightFrontLastTargetContinuation.Prepare(children, now, hardEnd,
                    () => SafeRead(envClock, DateTime.Now), this);
            } catch (Exception ex) {
                Logger.Error($"NightFront: could not continue the last target — {ex.Message}", ex);
                attempt = new NightFrontContinuationAttempt { Why = "could not build it: " + ex.Message };
            }

            if (attempt.Continuation == null) {
                var notContinuing = NightFrontFillNight.DescribeNotContinuing(declined, attempt.TargetName, attempt.Why);
                StopFilling(decision.Reason, notContinuing);
                FillStatus = notContinuing;
                if (fillState.Reported.Add(decision.Reason)) {
                    Logger.Info($"NightFront: {notContinuing}.");
                    RecordRefill(notContinuing, "info");
                }

                return false;
            }

            var continuation = attempt.Continuation;
            var original = attempt.Target;
            var installed = new List<ISequenceItem>();
            try {
                // Skip the continuation's centering when the mount still
                // holds the target's pointing.
                var originalCenter = NightFrontSequenceTreeWalker.FindCenterAndRotate(original);
                var continuationCenter = NightFrontSequenceTreeWalker.FindCenterAndRotate(continuation);
                // Centering is skipped only if it is still pending, the mount has not moved, and
                // the original target is centered on the same pointing.
                if (continuationCenter is { Status: SequenceEntityStatus.CREATED } &&
                    !MountMovedSinceLastTargetWork &&
                    IsCentered(originalCenter) &&
                    SamePointing(originalCenter, continuationCenter)) {
                    continuationCenter.Skip();
                    continuedCentering.AddOrUpdate(continuationCenter, null);
                }

                // Frames are counted before the container joins the sequence.
                var continuationJobs = new List<ISequenceItem> { continuation };
                // Counting is armed before Add. A frame taken as soon as the continuation joins is
                // then counted.
                NightFrontCollectedRecorder.StartCounting(continuationJobs);
                // Attaching to the recorder is best effort. If it fails, the continuation still
                // runs.
                SafeRead(() => {
                    env.CollectedRecorder?.Invoke()?.AttachContinuation(continuation,
                        NightFrontJsonImporter.TargetIdOf(original));
                    return true;
                }, false);

                new NightFrontCenterAfterDriftCoordinator(this, continuationJobs);
                MarkLastTargetContinuation(continuation);
                installed.Add(continuation);
                Add(continuation);
                // The readout-mode settings are copied, not moved, so the originals stay where
                // they are and the continuation is followed by the same restore.
                foreach (var restore in RestoresAfter(original)) {
                    installed.Add(restore);
                    Add(restore);
                }
            } catch (Exception ex) {
                Logger.Error($"NightFront: could not continue {attempt.TargetName} — {ex.Message}", ex);
                // Items that joined before the failure are removed again, so a half-built
                // continuation never runs.
                foreach (var added in installed) {
                    try {
                        if (Items.Contains(added)) {
                            Remove(added);
                        }
                    } catch (Exception removeEx) {
                        Logger.Error($"NightFront: could not remove {added.Name} after the failed continuation — {removeEx.Message}", removeEx);
                    }
                }

                var notContinuing = NightFrontFillNight.DescribeNotContinuing(declined, attempt.TargetName, "could not build it: " + ex.Message);
                StopFilling(decision.Reason, notContinuing);
                FillStatus = notContinuing;
                RecordRefill(notContinuing, "warning");
                return false;
            }

            var continuing = NightFrontFillNight.DescribeContinuing(decision, now, attempt.TargetName, attempt.Until ?? hardEnd);
            // A continuation also latches the reason, so the night is extended only once and never
            // refilled afterwards.
            StopFilling(decision.Reason, continuing);
            fillState.Reported.Add(decision.Reason);
            FillStatus = continuing;
            Logger.Info($"NightFront: {continuing}.");
            RecordRefill(continuing, "info");
            return true;
        }

        // Copies of the "Set Readout Mode" instructions that follow the
        // target in this container.
        private List<ISequenceItem> RestoresAfter(ISequenceItem target) {
            var items = GetItemsSnapshot().ToList();
            var index = items.FindIndex(item => ReferenceEquals(item, target));
            // Without the target in the container, no readout restores are copied.
            return index < 0
                ? new List<ISequenceItem>()
                : items.Skip(index + 1).OfType<SetReadoutMode>()
                    .Select(item => (ISequenceItem)item.Clone()).ToList();
        }

        // Nothing fills tonight any more; the groups that already run finish.
        private void StopFilling(NightFrontFillNightReason reason, string statusLine) {
            fillState.Stopped = reason;
            fillState.StoppedStatus = statusLine;
        }

        private void FailFilling(DateTime finishedAt, TimeSpan left, string why, DateTime? nightEndGate) {
            var finished = NightFrontFillNight.FinishedClause(finishedAt, left, nightEndGate) +
                           " — the refill failed (" + why + "); not refilling again tonight";
            StopFilling(NightFrontFillNightReason.RefillFailed, finished);
            FillStatus = finished;
            Logger.Warning($"NightFront: {finished}.");
            RecordRefill(finished, "warning");
            NightFrontNotify.WarningRecordedElsewhere($"NightFront: {finished}.");
        }

        internal const string RefillSource = "Refill";

        // Mirrored into the plugin's activity window.
        private static void RecordRefill(string line, string level) {
            NightFrontActivityLog.Record("refill", level, line);
        }

        private static string DescribeFailure(NightFrontReplanOutcome outcome) {
            switch (outcome?.Kind) {
                case NightFrontReplanOutcomeKind.CliMissing:
                    return "the NightFront CLI could not be found";
                case NightFrontReplanOutcomeKind.NoConfig:
                    return "no NightFront config found";
                case NightFrontReplanOutcomeKind.CliBusy:
                    return "another NightFront CLI run is already in progress";
                case NightFrontReplanOutcomeKind.CliFailed:
                    return $"the NightFront CLI exited {outcome.CliExitCode}";
                case NightFrontReplanOutcomeKind.NoPlan:
                    return outcome.Result?.Message ?? "the replan produced no plan";
                default:
                    return "no outcome";
            }
        }

        internal int CompletedFramesInPlan() {
            try {
                // Read without warming the moving names: this runs on the
                // container's own execution path.
                var snapshot = ReadSummaries(
                    BuildProgressSnapshotOnCurrentThread, warmNames: false);
                // A missing or negative count contributes 0. Any read failure returns 0 for the
                // whole plan.
                return snapshot.Targets.Sum(t => Math.Max(0, t.CompletedCount ?? 0));
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>
        /// Every fill input goes through here so that one failing read falls back to a default
        /// instead of aborting the pass. A null delegate also yields the fallback, which lets an
        /// environment leave a member unset.
        /// </summary>
        private static T SafeRead<T>(Func<T> read, T fallback) {
            try {
                return read == null ? fallback : read();
            } catch (Exception) {
                return fallback;
            }
        }

        // Both teardowns commit the recorded frames before the base teardown.
        public override void Teardown() {
            FlushCollectedFrames();
            base.Teardown();
        }

        public override void SequenceBlockTeardown() {
            FlushCollectedFrames();
            base.SequenceBlockTeardown();
        }

        public override object Clone() {
            // The clone shares the fill environment, mount services and idle mount with the
            // source. It does not share fill state, hand-offs or verdicts.
            var clone = new NightFrontContainer(this) {
                SourcePlanFileName = SourcePlanFileName
            };

            foreach (var item in Items) {
                clone.Add((ISequenceItem)item.Clone());
            }

            foreach (var condition in Conditions) {
                clone.Add((ISequenceCondition)condition.Clone());
            }

            foreach (var trigger in Triggers) {
                clone.Add((ISequenceTrigger)trigger.Clone());
            }

            return clone;
        }

        public override string ToString() {
            return $"Category: {Category}, Item: {nameof(NightFrontContainer)}, Items: {Items.Count}";
        }

        private enum IdlePass {
            None = 0,
            Empty = 1,
            FinishedShotNothing = 2,
        }
    }
}
