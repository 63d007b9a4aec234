using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Sequencer;
using NINA.Core.Utility;
using NINA.Sequencer;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Imaging;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Collects what an imported sequence actually shot.
    ///
    /// Ground truth is NINA's own exposure completion counters: each tracked exposure's
    /// completed frames, less what was already counted before its tree was attached, are
    /// summed per target, filter and exposure time and recorded for the observing night.
    /// </summary>
    public class NightFrontCollectedRecorder : IDisposable
    {
        /// <summary>
        /// The least time between two progress-driven flushes. A change that arrives sooner
        /// schedules a single trailing flush for when the interval has passed.
        /// </summary>
        public static readonly TimeSpan MinFlushInterval = TimeSpan.FromMinutes(2);
        private readonly string livePath;
        private readonly string nightDate;
        private readonly NightFrontLedgerFlushFailures flushFailures;
        private readonly IReadOnlyDictionary<ISequenceItem, string> targetIds;
        private readonly Timer trailingFlush;
        // Set by Dispose and read by the progress handlers: a counter still moving after
        // teardown must not trigger another flush.
        private volatile bool disposed;
        private readonly Guid runId = Guid.NewGuid();
        private readonly object flushLock = new object();
        private readonly List<TargetTracker> trackers = new List<TargetTracker>();
        private readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> subscriptions = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        private DateTime lastFlushUtc = DateTime.MinValue;

        /// <param name="flushFailures">Where failed flushes are noted. Null uses the shared instance.</param>
        public NightFrontCollectedRecorder(IEnumerable<ISequenceItem> importedTopLevelItems, string livePath, DateTime now, IReadOnlyDictionary<ISequenceItem, string> targetIds = null, NightFrontLedgerFlushFailures flushFailures = null)
        {
            this.livePath = livePath;
            this.targetIds = targetIds;
            this.flushFailures = flushFailures ?? NightFrontLedgerFlushFailures.Shared;
            // Runs the trailing flush that OnProgress schedules when a change arrives within
            // MinFlushInterval of the last flush.
            trailingFlush = new Timer(_ =>
            {
                Flush();
            }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            nightDate = NightFrontMetadataPaths.ObservingNight(now).Token;
            NightFrontSequenceTreeWalker.ForEachDeepSkyObjectContainer(importedTopLevelItems, AttachTarget);
        }

        /// <summary>The observing night the counts are recorded under.</summary>
        public string NightDate
        {
            get { return nightDate; }
        }

        public void Dispose()
        {
            // Set first, so handlers and timer callbacks that are already running see it and skip
            // the flush.
            disposed = true;

            lock (subscriptions)
            {
                foreach (var subscription in subscriptions)
                    subscription.Source.PropertyChanged -= subscription.Handler;
                subscriptions.Clear();
            }

            // Pending trailing flushes are dropped. Callers who want the final counts kept call
            // Flush before Dispose.
            trailingFlush?.Dispose();
        }

        /// <summary>
        /// What <paramref name="targetContainer"/> has shot, per filter and exposure time.
        /// </summary>
        internal static List<NightFrontCollectedRecord> CountFrames(ISequenceContainer targetContainer, string targetName)
        {
            return TrackerFor(targetContainer, targetName).CurrentCounts();
        }

        /// <summary>
        /// A tracker over every exposure of the container, each filter switch naming the
        /// exposures after it.
        /// </summary>
        internal static TargetTracker TrackerFor(ISequenceContainer targetContainer, string targetName)
        {
            var tracker = new TargetTracker(targetName);
            string currentFilter = null;
            int? currentReadoutMode = null;
            // No own loop is adopted at the top level; only nested containers take their own loop
            // condition.
            CollectSegments(targetContainer, tracker, ref currentFilter, ref currentReadoutMode, targetName, null, false);
            return tracker;
        }

        /// <summary>
        /// Builds a tracker for every deep-sky container of the items, which sets up each
        /// exposure's frame counter. Failures are ignored.
        /// </summary>
        internal static void StartCounting(IEnumerable<ISequenceItem> items)
        {
            try
            {
                NightFrontSequenceTreeWalker.ForEachDeepSkyObjectContainer(items ?? Enumerable.Empty<ISequenceItem>(), dso =>
                {
                    // TrackerFor is called only for its side effect of creating each exposure's
                    // frame counter through NightFrontFrameCounter.For. The tracker itself is
                    // thrown away.
                    try { TrackerFor(dso, dso.Name); }
                    catch (Exception) { }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tracks a continuation attached after the import, which the recorder's initial walk
        /// did not cover.
        /// </summary>
        internal void AttachContinuation(IDeepSkyObjectContainer continuation, string targetId)
        {
            if (disposed || continuation == null)
                return;

            AttachTarget(continuation, targetId);
        }

        private void AttachTarget(IDeepSkyObjectContainer dso)
        {
            AttachTarget(dso, null);
        }

        private void AttachTarget(IDeepSkyObjectContainer dso, string targetIdOverride)
        {
            // A transit container has no exposures to count.
            if (dso is NightFrontTransitContainer)
                return;

            // A blank target name falls back to the container name, so two containers can share a
            // name and be summed together in Flush.
            var targetName = string.IsNullOrWhiteSpace(dso.Target?.TargetName)
                ? dso.Name
                : dso.Target.TargetName;

            string targetId = targetIdOverride;
            // An explicit id from a continuation wins over the id mapped at import.
            if (targetId == null)
                targetIds?.TryGetValue(dso, out targetId);

            try
            {
                var tracker = new TargetTracker(targetName, targetId);
                string currentFilter = null;
                int? currentReadoutMode = null;
                CollectSegments(dso, tracker, ref currentFilter, ref currentReadoutMode, targetName, null, false);
                // A target with no exposure under a named filter gets no tracker and no
                // subscriptions, so it is never recorded.
                if (tracker.Segments.Count == 0)
                    return;

                // Frames completed before this tree was attached are already counted.
                foreach (var segment in tracker.Segments)
                    segment.Baseline = segment.InheritedFrames;

                lock (trackers)
                    trackers.Add(tracker);

                // A segment inside a loop listens to the loop's progress, a loop-free one to
                // its own exposure.
                foreach (var segment in tracker.Segments)
                {
                    // Each segment gets its own handler instance so Dispose can remove exactly the
                    // pairs that were added.
                    PropertyChangedEventHandler handler = (sender, e) => OnProgress(e.PropertyName);
                    // Inside a loop, the exposure's own status can repeat each iteration without
                    // signalling a new frame, so the loop's CompletedIterations change is the
                    // trigger. A loop shared by several segments is subscribed once per segment.
                    INotifyPropertyChanged source = segment.Loop != null ? (INotifyPropertyChanged)segment.Loop : segment.Exposure;
                    source.PropertyChanged += handler;
                    lock (subscriptions)
                        subscriptions.Add((source, handler));
                }
            }
            catch (Exception ex)
            {
                NightFrontNotify.Warning($"NightFront: could not track collected frames for '{targetName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Only a status change, a loop iteration change or an unnamed change can move a count.
        /// </summary>
        internal static bool CanChangeCount(string propertyName)
        {
            return string.IsNullOrEmpty(propertyName)
                || propertyName == nameof(ISequenceEntity.Status)
                || propertyName == nameof(LoopCondition.CompletedIterations);
        }

        private void OnProgress(string propertyName)
        {
            if (disposed || !CanChangeCount(propertyName))
                return;
            lock (flushLock)
            {
                var since = DateTime.UtcNow - lastFlushUtc;
                // Within the interval, the flush is not done now. The single timer is pushed to
                // fire when the interval runs out, so a burst of changes gives one trailing flush.
                // Example: 30 seconds after the last flush, the timer is set for 90 seconds.
                if (since < MinFlushInterval)
                {
                    // Change replaces any earlier due time, so only one trailing flush is ever
                    // pending.
                    trailingFlush?.Change(MinFlushInterval - since, Timeout.InfiniteTimeSpan);
                    return;
                }
            }
            // Flush runs outside flushLock, and Flush takes that lock only briefly to stamp the
            // time. Without that, a slow store write would block the progress handlers.
            Flush();
        }

        /// <summary>
        /// Records every tracked target's current counts. False when any target's counts
        /// could not be recorded; the observing night is then noted as a flush failure.
        /// </summary>
        public bool Flush()
        {
            // After Dispose nothing is written, and the call reports success so callers don't note
            // a failure for the night.
            if (disposed)
                return true;
            lock (flushLock)
                lastFlushUtc = DateTime.UtcNow;
            bool anyRecorded = true;
            List<TargetTracker> snapshot;
            lock (trackers)
                snapshot = trackers.ToList();

            // Trackers sharing a target name are summed per filter and exposure time and
            // recorded under that name once.
            foreach (var group in snapshot.GroupBy(t => NightFrontTargetNames.Normalize(t.TargetName)))
            {
                try
                {
                    var groupRecords = group
                        .SelectMany(t => t.CurrentCounts())
                        .GroupBy(r => (Filter: r.Filter?.ToUpperInvariant(), ExposureSeconds: r.ExposureSeconds))
                        .Select(g => new NightFrontCollectedRecord
                        {
                            Filter = g.First().Filter,
                            ExposureSeconds = g.Key.ExposureSeconds,
                            Count = g.Sum(r => r.Count)
                        })
                        .ToList();

                    // A group whose trackers all counted zero writes nothing, so an earlier stored
                    // value is left as it is.
                    if (groupRecords.Count > 0)
                    {
                        // The first id any tracker of the group resolved.
                        var groupTargetId = group.Select(t => t.TargetId).FirstOrDefault(id => id != null);
                        // The run id goes with each write, which lets the store tell this
                        // recorder's writes apart from other runs for the same night.
                        if (!NightFrontMetadataStore.UpsertCollectedFrames(livePath, runId, group.Key, nightDate, groupRecords, groupTargetId))
                            anyRecorded = false;
                    }
                }
                catch (Exception ex)
                {
                    // One failed target doesn't stop the others; the night is noted once after the
                    // loop.
                    anyRecorded = false;
                    NightFrontNotify.Warning($"NightFront: could not record collected frames for '{group.Key}': {ex.Message}");
                }
            }

            if (!anyRecorded)
                flushFailures.Record(nightDate);

            return anyRecorded;
        }

        /// <summary>
        /// Walks the container in order: a filter switch names the exposures after it, and a
        /// readout mode selection sets their readout mode.
        /// </summary>
        private static void CollectSegments(ISequenceContainer container, TargetTracker tracker, ref string currentFilter, ref int? currentReadoutMode, string targetName, LoopCondition enclosingLoop, bool adoptOwnLoop = true)
        {
            // When adopted, a container's own loop condition applies to its exposures;
            // otherwise the enclosing loop does.
            LoopCondition loop;
            if (adoptOwnLoop)
            {
                loop = (container as IConditionable)?.Conditions?.OfType<LoopCondition>().FirstOrDefault();
                // A child without its own loop stays under the enclosing loop, so a nested block
                // inside a looped block counts by the outer loop.
                loop = loop ?? enclosingLoop;
            }
            else
            {
                loop = enclosingLoop;
            }
            foreach (var item in container.Items)
            {
                // A switch with no filter name leaves the current filter unchanged.
                if (item is SwitchFilter switchFilter && !string.IsNullOrEmpty(switchFilter.Filter?.Name))
                    currentFilter = switchFilter.Filter.Name;
                else if (item is SetReadoutMode setMode)
                    currentReadoutMode = NightFrontJsonImporter.IsDefaultReadoutRestore(setMode) || setMode.Mode < 0
                        ? (int?)null
                        : setMode.Mode;
                else if (item is TakeExposure exposure && currentFilter != null)
                {
                    // A counter that already exists carries frames completed before this tree.
                    var inherited = NightFrontFrameCounter.TryGet(exposure, out var baseCounter) ? baseCounter.Completed : 0;
                    tracker.Segments.Add(new Segment
                    {
                        InheritedFrames = inherited,
                        Filter = currentFilter,
                        ExposureSeconds = (int)Math.Round(exposure.ExposureTime),
                        Exposure = exposure,
                        Loop = loop,
                        Counter = NightFrontFrameCounter.For(exposure, loop),
                        Gain = exposure.Gain,
                        Offset = exposure.Offset,
                        ReadoutMode = currentReadoutMode
                    });
                }
                else if (item is ISequenceContainer child)
                {
                    var before = tracker.Segments.Count;
                    CollectSegments(child, tracker, ref currentFilter, ref currentReadoutMode, targetName, loop);
                    // Only the segments this child added, from index before on, are checked
                    // against the child's cycle.
                    tracker.NoteCycle(child, before);
                }
            }
        }

        internal class Segment
        {
            public string Filter;
            public int ExposureSeconds;
            public TakeExposure Exposure;
            public LoopCondition Loop;
            public NightFrontFrameCounter Counter;
            public int InheritedFrames;
            public int Baseline;
            public int Gain;
            public int Offset;
            public int? ReadoutMode;

            public int ShotFrames() => Counter?.Completed ?? 0;

            /// <summary>
            /// Frames shot since the tree was attached, never negative. Example: 12 completed with
            /// a baseline of 5 gives 7; a counter that reads 3 against a baseline of 5 gives 0
            /// rather than -2.
            /// </summary>
            public int LedgerFrames() => Math.Max(0, ShotFrames() - Baseline);

        }

        /// <summary>
        /// One target's exposure segments, in tree order, and the exposure cycles its
        /// containers declare.
        /// </summary>
        internal class TargetTracker
        {
            public List<Segment> Segments { get; } = new List<Segment>();

            private readonly List<CycleBlock> cycleBlocks = new List<CycleBlock>();

            public TargetTracker(string targetName, string targetId = null)
            {
                TargetName = targetName;
                TargetId = string.IsNullOrWhiteSpace(targetId) ? null : targetId;
            }

            public string TargetName { get; }

            /// <summary>
            /// The id the target was announced under, or null.
            /// </summary>
            public string TargetId { get; }

            /// <summary>
            /// The tree's cycle, when exactly one was noted and it covers every segment;
            /// otherwise null.
            /// </summary>
            public CycleBlock Cycle => cycleBlocks.Count == 1 && cycleBlocks[0].Pairs.Count == Segments.Count ? cycleBlocks[0] : null;

            /// <summary>
            /// Remembers the cycle a container declares, for the segments it contributed, or
            /// logs a warning when its exposures don't match the cycle.
            /// </summary>
            internal void NoteCycle(ISequenceContainer container, int first)
            {
                var cycle = NightFrontExposureCycleTrigger.CycleOf(container);
                if (cycle == null)
                    return;

                var pairs = Segments.Skip(first).ToList();
                var exposures = container.GetItemsSnapshot().OfType<TakeExposure>().ToList();
                // A cycle is accepted only when the container's direct exposures are exactly its
                // segments, in order and compared by reference, and none sits in a loop. Otherwise
                // the frames are counted per segment.
                var mismatch = pairs.Count != exposures.Count || !pairs.All(s => s.Loop == null)
                    || !pairs.Select(s => (object)s.Exposure).SequenceEqual(exposures, ReferenceEqualityComparer.Instance)
                    ? "its exposures are not all bare pairs of its own"
                    : cycle.CheckBody(pairs.Select(s => (s.Filter, s.Exposure.ExposureTime)).ToList());
                if (mismatch != null)
                {
                    Logger.Warning($"NightFront: '{TargetName}' carries an exposure cycle its imaging container does not hold ({mismatch}); " +
                        "its frames are counted as an ordinary container's.");
                    return;
                }

                cycleBlocks.Add(new CycleBlock(cycle, pairs, NightFrontDatedTimeCondition.ReservationIdAround(container)));
            }

            /// <summary>
            /// Planned and completed frames per filter: per cycle unit when the tree is a
            /// cycle, otherwise per segment, each shared loop counted once.
            /// </summary>
            public List<NightFrontActivityFilterCount> FilterProgress()
            {
                var rows = new List<NightFrontActivityFilterCount>();
                var cycleBlock = Cycle;
                if (cycleBlock != null)
                {
                    for (int u = 0; u < cycleBlock.Cycle.Units.Count; u++)
                    {
                        var planned = cycleBlock.Cycle.Units[u].Planned;
                        var filter = cycleBlock.FilterOf(u);
                        var row = rows.FirstOrDefault(r => string.Equals(r.Filter, filter, StringComparison.Ordinal));
                        if (row == null)
                        {
                            row = new NightFrontActivityFilterCount { Filter = filter };
                            rows.Add(row);
                        }
                        var done = cycleBlock.UnitCompleted(u);
                        row.Planned += planned;
                        row.Completed += done;
                        // Capped adds completed frames only up to the planned count, so overshoot
                        // in one unit can't fill a shortfall elsewhere.
                        row.Capped += Math.Min(done, planned);
                    }
                    return rows;
                }

                var loops = new HashSet<LoopCondition>(ReferenceEqualityComparer.Instance);
                foreach (var segment in Segments)
                {
                    // Negative iteration counts are treated as zero planned frames.
                    var planned = segment.Loop != null ? Math.Max(segment.Loop.Iterations, 0) : 1;
                    // Only the first segment of a shared loop is counted, and it stands for the
                    // whole loop's completed and planned frames.
                    if (segment.Loop != null && !loops.Add(segment.Loop))
                        continue;
                    var fired = segment.ShotFrames();
                    var row = rows.FirstOrDefault(r => string.Equals(r.Filter, segment.Filter, StringComparison.Ordinal));
                    if (row == null)
                    {
                        row = new NightFrontActivityFilterCount { Filter = segment.Filter };
                        rows.Add(row);
                    }
                    row.Planned += planned;
                    row.Completed += fired;
                    row.Capped += Math.Min(fired, planned);
                }
                return rows;
            }

            /// <summary>
            /// The frame runs this tree pursues: its cycle's units, or one run per segment,
            /// where only an exposure alone in its loop reports completed frames.
            /// </summary>
            public List<NightFrontFrameRun> FrameRuns()
            {
                var cycleBlock = Cycle;
                if (cycleBlock != null)
                    return cycleBlock.UnitRuns();

                var loopUses = Segments.Where(s => s.Loop != null).GroupBy(s => (object)s.Loop, ReferenceEqualityComparer.Instance)
                    .ToDictionary(g => g.Key, g => g.Count(), ReferenceEqualityComparer.Instance);
                return Segments.Select(s =>
                {
                    var planned = s.Loop != null ? Math.Max(s.Loop.Iterations, 0) : 1;
                    // Under a shared loop no single exposure's counter stands for the loop, so the
                    // run reports null completed.
                    var aloneInLoop = s.Loop == null || loopUses[s.Loop] == 1;
                    return new NightFrontFrameRun
                    {
                        Filter = s.Filter,
                        ExposureSeconds = s.Exposure.ExposureTime,
                        Gain = s.Gain,
                        Offset = s.Offset,
                        ReadoutMode = s.ReadoutMode,
                        Planned = planned,
                        Completed = aloneInLoop ? (int?)Math.Min(s.ShotFrames(), planned) : null
                    };
                }).ToList();
            }

            public List<NightFrontCollectedRecord> CurrentCounts()
            {
                return Segments
                    .GroupBy(s => (s.Filter, s.ExposureSeconds))
                    .Select(g => new NightFrontCollectedRecord
                    {
                        TargetName = TargetName,
                        Filter = g.Key.Filter,
                        ExposureSeconds = g.Key.ExposureSeconds,
                        Count = g.Sum(s => s.LedgerFrames())
                    })
                    .Where(r => r.Count > 0)
                    .ToList();
            }
        }

        /// <summary>
        /// A cycle noted on a container, together with the segments that carry its pairs.
        /// </summary>
        internal sealed class CycleBlock
        {
            public CycleBlock(NightFrontExposureCycle cycle, List<Segment> pairs, string reservationId = null)
            {
                Cycle = cycle;
                Pairs = pairs;
                ReservationId = reservationId;
            }

            public NightFrontExposureCycle Cycle { get; }

            /// <summary>
            /// The reservation id around the block's container, or null.
            /// </summary>
            public string ReservationId { get; }

            /// <summary>The segments, in cycle pair order.</summary>
            public List<Segment> Pairs { get; }

            /// <summary>Frames completed by the segments of a unit.</summary>
            public int UnitCompleted(int unit)
            {
                int completed = 0;
                for (int i = 0; i < Pairs.Count; i++)
                    if (Cycle.Pairs[i] == unit) completed += Pairs[i].ShotFrames();
                return completed;
            }

            /// <summary>
            /// Frames the cycle's units plan in total.
            /// </summary>
            public int PlannedTotal => Cycle.Units.Sum(u => u.Planned);

            /// <summary>
            /// Completed frames, each unit capped at its planned count.
            /// </summary>
            public int CappedTotal()
            {
                int total = 0;
                for (int u = 0; u < Cycle.Units.Count; u++)
                    total += Math.Min(UnitCompleted(u), Cycle.Units[u].Planned);
                return total;
            }

            /// <summary>The filter of a unit's first segment, or else the unit's own filter.</summary>
            public string FilterOf(int unit)
            {
                for (int i = 0; i < Pairs.Count; i++)
                    if (Cycle.Pairs[i] == unit) return Pairs[i].Filter;
                return Cycle.Units[unit].Filter;
            }

            /// <summary>The phase this block's next cycle starts at: the cursor's, or else the cycle's start phase.</summary>
            public int NextPhase()
            {
                var cursors = NightFrontCycleCursors.Current;
                return cursors.NextPhase(cursors.KeyOf(Cycle, ReservationId),
                    LatestCredit(cursors.NightNow())) ?? Cycle.StartPhase;
            }

            /// <summary>
            /// The latest credit time among the pairs in the night, with the phase following
            /// that pair; null when no pair was credited.
            /// </summary>
            public (long SavedTicks, int Phase)? LatestCredit(string night)
            {
                int latest = -1;
                long latestTicks = 0;
                for (int i = 0; i < Pairs.Count; i++)
                {
                    var creditTicks = Pairs[i].Counter?.LastCreditIn(night) ?? 0;
                    // Ticks of zero mean no credit, so only a pair credited in the night can
                    // become the latest. On a tie, the earlier pair is kept.
                    if (creditTicks > latestTicks)
                    {
                        latestTicks = creditTicks;
                        latest = i;
                    }
                }
                // Phase is taken from the pair after the latest credited one, which is where the
                // next cycle resumes.
                return latest >= 0 ? ((long SavedTicks, int Phase)?)(latestTicks, Cycle.PhaseOfPair(latest + 1)) : null;
            }

            public List<NightFrontFrameRun> UnitRuns()
            {
                return Cycle.Units.Select((unit, u) => new NightFrontFrameRun
                {
                    Filter = unit.Filter,
                    ExposureSeconds = unit.ExposureSeconds,
                    Gain = unit.Gain,
                    Offset = unit.Offset,
                    ReadoutMode = unit.ReadoutMode,
                    Planned = unit.Planned,
                    Completed = UnitCompleted(u),
                    CountPerCycle = unit.CountPerCycle
                }).ToList();
            }
        }
    }
}
