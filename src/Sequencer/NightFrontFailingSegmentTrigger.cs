using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Sequencer;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.Trigger;
using Newtonsoft.Json;

namespace RenvaLix.NINA.Nightfront.Sequencer {

    /// <summary>
    /// Appended to a NightFront filter loop: ends the loop for this pass when the iteration's exposures all
    /// failed faster than <see cref="NightFrontFailingPassTrigger.ThresholdFor"/> allows for the shortest of
    /// them and no frame was credited meanwhile — the symptom of disconnected equipment — so the target's
    /// failing-pass wait comes sooner.
    ///
    /// Fires only under a container carrying an enabled <see cref="NightFrontFailingPassTrigger"/>
    /// (<see cref="UnderAFailingPassGuard"/>), never on a loop's last iteration, and at most once per run.
    /// The cut sets the loop's completed count in <see cref="Execute"/>; <see cref="SequenceBlockTeardown"/>
    /// gives the skipped iterations back so the count reads what actually ran.
    /// </summary>
    [ExportMetadata("Name", "NightFront failing-segment end")]
    [ExportMetadata("Description", "Ends a NightFront filter loop for this pass when its first exposure failed at once (equipment disconnected), so the target's failing-pass wait comes sooner. Added by NightFront's import.")]
    [ExportMetadata("Icon", "LoopSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceTrigger))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontFailingSegmentTrigger : SequenceTrigger {
        private readonly object gate = new object();
        private bool runOpen;
        private long runStartTimestamp;
        private int framesAtRunStart;

        // The loop whose iteration is being cut, set while its end is in progress (see Execute). Teardown
        // restores its count.
        private LoopCondition cutLoop;
        private int cutTo;
        private int honestBefore;
        private int cuts;

        [ImportingConstructor]
        public NightFrontFailingSegmentTrigger() {
            Name ??= "NightFront failing-segment end";
            Category ??= "NightFront";
        }

        /// <summary>
        /// Run state and cut bookkeeping are not copied, so a clone starts with no open run and no
        /// cut.
        /// </summary>
        private NightFrontFailingSegmentTrigger(NightFrontFailingSegmentTrigger copyMe) : this() {
            CopyMetaData(copyMe);
            MinimumFastPass = copyMe.MinimumFastPass;
        }

        internal TimeSpan MinimumFastPass { get; set; } = NightFrontFailingPassTrigger.DefaultMinimumFastPass;

        /// <summary>Iterations this instance cut short.</summary>
        internal int Cuts => Volatile.Read(ref cuts);

        public string Summary => "Ends this loop for the pass when its first exposure failed at once";

        /// <summary>The log sentence for a cut.</summary>
        internal static string DescribeCut(string segmentName, string targetName, int ran, int planned) =>
            $"NightFront: {segmentName} of {targetName} ended for this pass after {ran} of {planned} — its exposure failed at " +
            $"once (is the equipment connected?)";

        /// <summary>
        /// Reads the frame count and opens the run — it cuts nothing; the cut runs in Execute.
        /// </summary>
        public override void SequenceBlockInitialize() {
            base.SequenceBlockInitialize();
            try {
                // This is read before taking the lock. If it throws, the run stays closed, so
                // ShouldTriggerAfter refuses to cut for this run.
                int frames = NightFrontFailingPassTrigger.FramesCredited(Parent);
                lock (gate) {
                    runOpen = true;
                    runStartTimestamp = Stopwatch.GetTimestamp();
                    framesAtRunStart = frames;
                    // Clears any cut left over from a run whose teardown never came, so a stale
                    // loop is not restored later.
                    cutLoop = null;
                }
            } catch (Exception ex) {
                lock (gate) {
                    runOpen = false;
                    cutLoop = null;
                }
                Logger.Debug($"NightFront: could not read the frames of '{Parent?.Name}' at a segment's start ({ex.Message}).");
            }
        }

        /// <summary>
        /// Closes the run and gives back the iterations Execute skipped, so the loop's count reads what ran.
        /// </summary>
        public override void SequenceBlockTeardown() {
            base.SequenceBlockTeardown();
            LoopCondition loop;
            int to, before;
            lock (gate) {
                runOpen = false;
                loop = cutLoop;
                to = cutTo;
                before = honestBefore;
                // Cleared under the lock so the restore happens at most once per cut.
                cutLoop = null;
            }
            if (loop == null) {
                return;
            }
            try {
                // Restore only while the counter still holds at least what Execute wrote.
                int now = loop.CompletedIterations;
                // If the count dropped below what Execute wrote, something else has reset it
                // since, and overwriting it would undo that reset.
                if (now >= to) {
                    // This keeps any increments made after the cut and drops only the skipped
                    // iterations. With before = 1, to = 4 and now = 5, the count becomes 2, which
                    // is the iterations that actually ran.
                    loop.CompletedIterations = before + (now - to);
                }
            } catch (Exception ex) {
                Logger.Debug($"NightFront: could not restore the iterations of '{Parent?.Name}' ({ex.Message}).");
            }
        }

        /// <summary>
        /// The cut is judged only after an item has finished, never before one starts.
        /// </summary>
        public override bool ShouldTrigger(ISequenceItem previousItem, ISequenceItem nextItem) => false;

        public override bool ShouldTriggerAfter(ISequenceItem previousItem, ISequenceItem nextItem) {
            try {
                var segment = Parent;
                // This acts only after the segment's last item has run, meaning nextItem is null,
                // and only when that item belongs directly to this segment, so nested containers
                // don't fire it.
                if (nextItem != null || previousItem == null || segment == null ||
                    !ReferenceEquals(previousItem.Parent, segment)) {
                    return false;
                }
                long runStart;
                int frames;
                lock (gate) {
                    // A cut loop means this run has already ended. Together with runOpen, this
                    // gives at most one cut per run.
                    if (!runOpen || cutLoop != null) {
                        return false;
                    }
                    runStart = runStartTimestamp;
                    frames = framesAtRunStart;
                }
                // Never on the loop's last iteration, and only under a failing-pass guard.
                LoopCondition loop = CountLoopOf(segment);
                // On the last iteration the loop ends anyway, so a cut would gain nothing. The + 1
                // counts the iteration that is now finishing.
                if (loop == null || loop.CompletedIterations + 1 >= loop.Iterations || !UnderAFailingPassGuard(segment)) {
                    return false;
                }
                var exposures = NightFrontFailingPassTrigger.Exposures(segment)
                    .Where(e => e.Status != SequenceEntityStatus.DISABLED).ToList();
                // With no enabled exposures there is nothing whose failure could signal a
                // disconnect. This check also keeps Min from throwing on an empty list.
                if (exposures.Count == 0) {
                    return false;
                }
                // A failure no faster than the threshold of the shortest exposure is not the disconnect symptom.
                if (Stopwatch.GetElapsedTime(runStart) >=
                    NightFrontFailingPassTrigger.ThresholdFor(exposures.Min(e => e.ExposureTime), MinimumFastPass)) {
                    return false;
                }
                if (!exposures.All(e => e.Status == SequenceEntityStatus.FAILED)) {
                    return false;
                }
                // If frames were credited during the run, some exposure actually produced output,
                // so it is not a disconnect.
                return NightFrontFailingPassTrigger.FramesCredited(segment) == frames;
            } catch (Exception ex) {
                Logger.Debug($"NightFront: could not judge an iteration of '{Parent?.Name}' ({ex.Message}); not ending it.");
                return false;
            }
        }

        /// <summary>
        /// The cut: sets the parent loop's completed count so the loop ends after this iteration.
        /// </summary>
        public override Task Execute(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token) {
            try {
                var segment = Parent;
                var loop = CountLoopOf(segment);
                if (loop == null) {
                    return Task.CompletedTask;
                }

                int before = loop.CompletedIterations;
                // Setting the count to Iterations - 1 lets the loop's own increment at the end of
                // this iteration reach Iterations, so the loop ends. With 5 planned and 1 done, to
                // = 4. Math.Max keeps the count from moving backwards if it already stands higher.
                int to = Math.Max(before, loop.Iterations - 1);
                lock (gate) {
                    // Recorded before the count is written, so Teardown can undo the cut even if
                    // the write below throws partway through.
                    cutLoop = loop;
                    cutTo = to;
                    honestBefore = before;
                }
                Interlocked.Increment(ref cuts);
                Logger.Info(DescribeCut(
                    segment?.Name, NightFrontFailingPassTrigger.TargetNameOf(segment), before + 1, loop.Iterations) + ".");
                loop.CompletedIterations = to;
            } catch (Exception ex) {
                Logger.Debug($"NightFront: could not end the loop of '{Parent?.Name}' ({ex.Message}).");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// True when a container above the segment carries an enabled <see cref="NightFrontFailingPassTrigger"/>.
        /// </summary>
        internal static bool UnderAFailingPassGuard(ISequenceContainer segment) {
            // The walk starts at the segment's parent, so a failing-pass trigger on the segment
            // itself does not count.
            for (var container = segment?.Parent; container != null; container = container.Parent) {
                if (container is ITriggerable triggerable &&
                    (triggerable.GetTriggersSnapshot() ?? new List<ISequenceTrigger>())
                        .OfType<NightFrontFailingPassTrigger>()
                        .Any(t => t.Status != SequenceEntityStatus.DISABLED)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The container's first enabled loop condition, or null.</summary>
        internal static LoopCondition CountLoopOf(ISequenceContainer container) {
            if (!(container is IConditionable conditionable)) {
                return null;
            }
            var conditions = conditionable.GetConditionsSnapshot();
            if (conditions == null) {
                return null;
            }
            // Disabled loops are skipped, so the cut writes to the loop that is actually counting.
            return conditions.OfType<LoopCondition>().FirstOrDefault(l => l.Status != SequenceEntityStatus.DISABLED);
        }

        /// <summary>
        /// Attach step (called by the importer): appends an instance to a <c>SequentialContainer</c> with a loop
        /// of <c>Iterations &gt;= 2</c> that directly holds exposures — once. Returns true when an instance was added.
        /// </summary>
        internal static bool GuardIfSegment(SequentialContainer container) {
            if (container == null) {
                return false;
            }
            bool hasLoop = (container.GetConditionsSnapshot() ?? Enumerable.Empty<ISequenceCondition>())
                                .OfType<LoopCondition>().Any(l => l.Iterations >= 2);
            if (!hasLoop) {
                return false;
            }
            if (!container.GetItemsSnapshot().OfType<TakeExposure>().Any()) {
                return false;
            }
            // This keeps the attach step idempotent: importing again never stacks a second
            // trigger.
            if ((container.GetTriggersSnapshot() ?? new List<ISequenceTrigger>()).OfType<NightFrontFailingSegmentTrigger>().Any()) {
                return false;
            }
            container.Add(new NightFrontFailingSegmentTrigger());
            return true;
        }

        public override object Clone() => new NightFrontFailingSegmentTrigger(this);

        public override string ToString() => "Category: " + Category + ", Trigger: NightFrontFailingSegmentTrigger";
    }
}
