using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Interfaces.ViewModel;
using NINA.Sequencer;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Utility.DateTimeProvider;
namespace RenvaLix.NINA.Nightfront.Sequencer {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using RenvaLix.NINA.Nightfront.Activity;
    using RenvaLix.NINA.Nightfront.Import;
    using Newtonsoft.Json;

    /// <summary>
    /// The wait taken between passes of a NightFront imaging loop whose every exposure failed at once.
    ///
    /// When the equipment is disconnected, every exposure of a pass fails within moments and the loop would retry straight away.
    /// This trigger judges each finished pass of the loop it sits in: if the pass was faster than half its shortest exposure (and
    /// never faster than a floor), every exposure failed and no frame was credited, it waits between passes, shows a status line on
    /// the NightFront container above and warns once per observing night per target. Cancelling ends the wait.
    /// </summary>
    [ExportMetadata("Name", "NightFront failing-pass wait")]
    [ExportMetadata("Description",
        "Waits a minute between passes of a NightFront imaging loop whose every exposure failed at once (equipment disconnected), instead " +
        "of retrying straight away. Added by NightFront's import.")]
    [ExportMetadata("Icon", "LoopSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceTrigger))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontFailingPassTrigger : SequenceTrigger {

        /// <summary>The wait taken between failing passes.</summary>
        internal static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(60);

        /// <summary>The floor of the threshold below which a pass is judged too fast to have taken a frame.</summary>
        internal static readonly TimeSpan DefaultMinimumFastPass = TimeSpan.FromSeconds(5);

        internal TimeSpan Delay { get; set; } = DefaultDelay;
        internal TimeSpan MinimumFastPass { get; set; } = DefaultMinimumFastPass;

        /// <summary>
        /// The clock the observing night is read from. Injected so a test does not depend on the day.
        /// </summary>
        internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

        /// <summary>
        /// The targets and nights the wait has already been announced for; the shared set when none is given.
        /// </summary>
        internal NotedNights Noted { get => noted; set => noted = value ?? NotedNights.Shared; }

        /// <summary>How many waits this trigger has sat through, for the test rig.</summary>
        internal int Waits => Volatile.Read(ref waits);

        /// <summary>Whether it is waiting now — for the test rig and something watching a long wait.</summary>
        internal bool Waiting => Volatile.Read(ref waitingFlag) != 0;

        /// <summary>What the trigger shows: the wait's status line while it waits, otherwise what it does.</summary>
        public string Summary => Waiting && lastPassLine != null ? lastPassLine : $"Waits {NightFrontFillNight.DescribeWaitLength(Delay)} between passes whose every exposure failed at once";

        /// <summary>
        /// How long a pass may have taken and still be called a fast pass. Half its <i>shortest</i> exposure, and never less than the
        /// floor, so a pass of sub-second frames is judged against the floor.
        /// </summary>
        internal static TimeSpan ThresholdFor(double shortestExposureSeconds, TimeSpan floor) {
            // A NaN, infinite, zero or negative exposure time gives no half, so the floor decides
            // alone. With a 5 s floor, a 30 s shortest exposure gives a 15 s threshold, while a 4
            // s one gives 2 s and falls back to 5 s.
            TimeSpan half = double.IsFinite(shortestExposureSeconds) && shortestExposureSeconds > 0
                ? TimeSpan.FromSeconds(shortestExposureSeconds / 2)
                : TimeSpan.Zero;
            return half > floor ? half : floor;
        }

        /// <summary>The line a target's waits are announced by, once a night.</summary>
        internal static string DescribeWait(string targetName, TimeSpan delay) => $"NightFront: every exposure of {targetName} failed in its last pass (is the equipment connected?) — waiting {NightFrontFillNight.DescribeWaitLength(delay)} between passes until frames are saved again";

        /// <summary>What the footer and the loop's author read while this target waits, each pass — naming the target because more than one loop can be waiting at once.</summary>
        internal static string DescribeStatus(string targetName, TimeSpan delay) => $"{targetName}: every exposure failed — waiting {NightFrontFillNight.DescribeWaitLength(delay)} between passes";
        private readonly object gate = new object();
        private bool passOpen;
        private long passStartTimestamp;
        private int framesAtPassStart;
        private NotedNights noted = NotedNights.Shared;
        private int waits;
        private int waitingFlag;
        private string lastPassLine;

        /// <summary>
        /// The targets whose wait was announced, each with its observing night; nights before the one being noted are forgotten.
        /// </summary>
        internal sealed class NotedNights {
            internal static readonly NotedNights Shared = new NotedNights();
            private readonly object sync = new object();
            private readonly HashSet<(string Target, DateTime Night)> said = new HashSet<(string, DateTime)>();
            internal int Count { get { lock (sync) { return said.Count; } } }
            /// <summary>True when this target has not been said to this night — and then it is recorded, so the wait that follows goes unannounced.</summary>
            internal bool TryNote(string target, DateTime night) {
                lock (sync) {
                    // Only earlier nights are dropped, so the set holds at most the current
                    // night's targets and cannot grow across a long run.
                    said.RemoveWhere(k => k.Night < night);
                    // Add returns false for a target already noted this night, which is what keeps
                    // the warning to once a night. A null target is stored as the empty string, so
                    // all unnamed targets share one entry.
                    return said.Add((target ?? string.Empty, night));
                }
            }
        }

        #region constructors

        [ImportingConstructor]
        public NightFrontFailingPassTrigger() {
            // Values that were already set are kept, and only missing ones fall back to these
            // defaults.
            Name = Name ?? "NightFront failing-pass wait";
            Category = Category ?? "NightFront";
        }

        private NightFrontFailingPassTrigger(NightFrontFailingPassTrigger copyMe) : this() {
            this.CopyMetaData(copyMe);
            Delay = copyMe.Delay;
            MinimumFastPass = copyMe.MinimumFastPass;
            Now = copyMe.Now;
            // The noted set is passed by reference, so a clone and its source share the
            // once-per-night record and a copied loop does not warn again for the same target.
            Noted = copyMe.Noted;
        }
        #endregion

        #region sequence lifecycle — the pass's window and its equipment

        public override void SequenceBlockInitialize() {
            base.SequenceBlockInitialize();
            // A new run starts with no open pass, so an earlier run's start time is never judged.
            lock (gate) { passOpen = false; }
        }

        public override void SequenceBlockStarted() {
            base.SequenceBlockStarted();

            // The pass's start time and the frames credited before it, against which the pass is judged when it ends.
            try {
                // The count is read before taking the lock, so the lock is never held while
                // walking the sequence tree.
                int atStart = FramesCredited(Parent);
                lock (gate) {
                    passOpen = true;
                    passStartTimestamp = Stopwatch.GetTimestamp();
                    framesAtPassStart = atStart;
                }
            } catch (Exception ex) {
                // If the count cannot be read, the pass stays closed and is never judged. The
                // trigger then does not wait rather than compare against an unknown starting
                // count.
                lock (gate) { passOpen = false; }
                Logger.Debug($"NightFront: could not read the frames of '{Parent?.Name}' at a pass's start ({ex.Message}).");
            }
        }

        public override void SequenceBlockFinished() {
            base.SequenceBlockFinished();
            lock (gate) { passOpen = false; }
        }

        /// <summary>
        /// No. This trigger only acts after a pass has run.
        /// </summary>
        public override bool ShouldTrigger(ISequenceItem previousItem, ISequenceItem nextItem) => false;

        /// <summary>
        /// Yes, between passes of the loop this belongs to — when the pass was fast, every exposure failed and no frame was credited.
        /// </summary>
        public override bool ShouldTriggerAfter(ISequenceItem previousItem, ISequenceItem nextItem) {
            try {
                ISequenceContainer loop = Parent;
                // Only at the end of a pass, and only for an item of the loop this trigger sits in.
                if (nextItem != null || previousItem == null || loop == null || !ReferenceEquals(previousItem.Parent, loop)) {
                    // A null next item marks the end of the pass. Items from nested containers are
                    // ignored because their parent is not this loop.
                    return false;
                }
                long startedAt; int frames;
                lock (gate) {
                    // The pass is judged only if SequenceBlockStarted recorded a start, and only
                    // until SequenceBlockFinished closes it.
                    if (!passOpen) return false;
                    startedAt = passStartTimestamp;
                    frames = framesAtPassStart;
                }

                // The pass's own duration, measured on the monotonic clock.
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startedAt);

                // Disabled exposures are dropped here because Exposures still yields them. A loop
                // with no enabled exposure is never judged.
                List<TakeExposure> exposures = Exposures(loop).Where(e => e.Status != SequenceEntityStatus.DISABLED).ToList();
                if (exposures.Count == 0) return false;

                // A pass that reaches the threshold is treated as one in which exposures really
                // ran, even if they failed.
                if (elapsed >= ThresholdFor(exposures.Min(e => e.ExposureTime), MinimumFastPass)) {
                    return false;
                }

                // One exposure that did not fail rules the whole pass out.
                if (!exposures.All(e => e.Status == SequenceEntityStatus.FAILED)) {
                    return false;
                }

                // A pass that credited frames to this container made progress.
                return FramesCredited(loop) == frames;
            } catch (Exception ex) {
                Logger.Debug($"NightFront: could not judge a pass of '{Parent?.Name}' ({ex.Message}); not waiting.");
                // Any error while judging means no wait, so a fault here can never slow a working
                // loop.
                return false;
            }
        }

        public override async Task Execute(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token) {
            TimeSpan delay = Delay;
            // A zero or negative delay turns the trigger off without announcing anything.
            if (delay <= TimeSpan.Zero) return;

            // Announced once per night per target, and shown on the NightFront container above while the wait lasts. Both are
            // best-effort, and neither may end the wait.
            string waitStatus = null;
            NightFrontContainer nightFront = null; string shown = null;
            try {
                string targetName = TargetNameOf(Parent);
                waitStatus = DescribeStatus(targetName, delay);
                NoteOncePerNight(targetName, delay);
                nightFront = NightFrontContainerAbove(Parent);
                // The returned value is kept so that the end of the wait clears only what this
                // wait put up.
                shown = nightFront?.ShowPassStatus(waitStatus);
            } catch (Exception ex) { Logger.Debug($"NightFront: could not announce the failing-pass wait ({ex.Message})."); }

            // The line is set before the waiting flag, so Summary never shows the flag without its
            // line.
            lastPassLine = waitStatus;
            Interlocked.Increment(ref waits);
            Volatile.Write(ref waitingFlag, 1);
            RaisePropertyChanged(nameof(Summary));
            try {
                // On cancellation Task.Delay throws, and the exception propagates to the caller
                // after the finally block runs.
                await Task.Delay(delay, token);
            } finally {
                // The flag is cleared in finally, so a cancelled wait does not leave Summary
                // showing a stale status.
                Volatile.Write(ref waitingFlag, 0);
                RaisePropertyChanged(nameof(Summary));
                // Only over this wait's own status, so a later waiter's message is not cleared.
                try { nightFront?.EndPassStatus(waitStatus, shown); }
                catch (Exception ex) { Logger.Debug($"NightFront: could not clear the failing-pass status ({ex.Message})."); }
            }
        }

        /// <summary>
        /// Warns once per observing night per target that the wait has begun, in the log and through the notifier.
        /// </summary>
        private void NoteOncePerNight(string name, TimeSpan delay) {
            DateTime night;
            try {
                // The observing night can differ from the calendar date, for example after
                // midnight. If it cannot be worked out, the calendar date is used so the warning
                // is still rate-limited.
                night = NightFrontMetadataPaths.ObservingNight(Now()).Date;
            } catch (Exception) {
                night = Now().Date;
            }
            // The set records the target before the warning is written, so two loops racing on one
            // target warn only once.
            if (!Noted.TryNote(name, night)) return;
            string line = DescribeWait(name, delay);
            Logger.Warning(line + " (said once a night).");
            NightFrontNotify.Warning(line);
        }

        /// <summary>
        /// The loop's target: the name of the nearest deep-sky container above it, else that container's target name, else the
        /// loop's own name.
        /// </summary>
        internal static string TargetNameOf(ISequenceContainer loop) {
            for (ISequenceContainer c = loop; c != null; c = c.Parent) {
                if (c is IDeepSkyObjectContainer deepSky) {
                    string targetName = deepSky.Target?.TargetName;
                    // The container's own name takes precedence over its target's name. The search
                    // stops at the first deep-sky container, even if that container has no usable
                    // name.
                    if (!string.IsNullOrWhiteSpace(c.Name)) {
                        return c.Name;
                    }
                    return string.IsNullOrWhiteSpace(targetName) ? "a NightFront target" : targetName;
                }
            }

            string loopName = loop != null ? loop.Name : null;
            // Outside any deep-sky container the loop's name is used, and a fixed phrase is used
            // when that name is blank as well.
            return !string.IsNullOrWhiteSpace(loopName) ? loopName : "a NightFront target";
        }

        /// <summary>
        /// The nearest NightFront container a loop sits in, or null for a loop outside one.
        /// </summary>
        private static NightFrontContainer NightFrontContainerAbove(ISequenceContainer loop) {
            for (ISequenceContainer c = loop; c != null; c = c.Parent) {
                if (c is NightFrontContainer nightFront) return nightFront;
            }
            return null;
        }
        /// <summary>
        /// Every exposure of a container, down through its containers, skipping disabled containers.
        /// </summary>
        internal static IEnumerable<TakeExposure> Exposures(ISequenceContainer container) {
            if (container == null) yield break;

            // Iterated over a snapshot — the host changes these lists while it runs.
            foreach (ISequenceItem item in container.GetItemsSnapshot()) {
                // Disabled exposures are yielded too; the callers decide whether to skip them.
                if (item is TakeExposure e) { yield return e; continue; }
                // The contents of a disabled container are skipped as a whole.
                if (item is ISequenceContainer c && c.Status != SequenceEntityStatus.DISABLED) {
                    foreach (var inner in Exposures(c)) yield return inner;
                }
            }
        }

        /// <summary>
        /// The frames credited as completed to the exposures of a loop, each judged by its innermost loop condition. The measure of
        /// whether a pass made progress.
        /// </summary>
        internal static int FramesCredited(ISequenceContainer loop) {
            int total = 0;
            // The loop's own condition, if any, judges the exposures directly inside it.
            Walk(loop, OwnLoop(loop), ref total);
            return total;
        }

        /// <summary>The loop condition of a container, or null.</summary>
        private static LoopCondition OwnLoop(ISequenceContainer container) {
            // A container that cannot hold conditions has no loop condition of its own.
            if (!(container is IConditionable conditionable)) return null;
            ICollection<ISequenceCondition> conditions = conditionable.GetConditionsSnapshot();
            if (conditions == null) return null;

            return conditions.OfType<LoopCondition>().FirstOrDefault();
        }

        private static void Walk(ISequenceContainer container, LoopCondition loopHere, ref int total) {
            if (container == null) return;
            foreach (ISequenceItem item in container.GetItemsSnapshot()) {
                if (item is TakeExposure exposure) {
                    // The exposure's registered counter when there is one, otherwise one judged by the enclosing loop condition.
                    NightFrontFrameCounter frames = NightFrontFrameCounter.TryGet(exposure, out NightFrontFrameCounter resolved)
                        ? resolved
                        : NightFrontFrameCounter.For(exposure, loopHere);
                    // The completed counts are summed across all exposures in the tree, so one
                    // frame from any exposure is enough to show progress.
                    total += frames.Completed;
                } else if (item is ISequenceContainer nested) {
                    // The innermost loop condition owns the exposures below it.
                    Walk(nested, OwnLoop(nested) ?? loopHere, ref total);
                }
            }
        }

        #endregion

        #region Loop setup

        /// <summary>
        /// Wires this trigger once into a container that is an imaging loop: one with a time condition, no loop condition and at
        /// least one exposure. A container that already holds the trigger is left alone.
        /// </summary>
        /// <returns>True when the trigger was added, false when the container has nothing to act on.</returns>
        internal static bool GuardIfImagingLoop(SequentialContainer container) {
            if (container == null) return false;

            ICollection<ISequenceCondition> conditions = container.GetConditionsSnapshot() ?? new List<ISequenceCondition>();

            bool timeBounded = conditions.OfType<TimeCondition>().Any();
            // A container with a loop condition is excluded, as is one without a time condition;
            // only time-bounded imaging loops get the trigger.
            if (!timeBounded || conditions.OfType<LoopCondition>().Any()) {
                return false;
            }
            // A container whose tree holds no exposure has nothing to judge.
            if (!Exposures(container).Any()) return false;

            // A null trigger snapshot counts as none, so the trigger is added in that case.
            if (container.GetTriggersSnapshot()?.OfType<NightFrontFailingPassTrigger>().Any() == true) {
                // Never two of these per loop.
                return false;
            }

            container.Add(new NightFrontFailingPassTrigger());
            return true;
        }
        #endregion

        public override object Clone() => new NightFrontFailingPassTrigger(this);

        public override string ToString() => $"Category: {Category}, Trigger: {nameof(NightFrontFailingPassTrigger)}";
    }
}
