using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NINA.Core.Enum;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// One target row of the NightFront container: the target's name, window, status and frames
    /// planned and taken, following its container until disposed.
    /// </summary>
    public sealed class NightFrontTargetSummary : INotifyPropertyChanged, IDisposable {
        // What the row listens to: the container, and each exposure or the loop that counts it.
        private readonly List<INotifyPropertyChanged> sources = new List<INotifyPropertyChanged>();

        public NightFrontTargetSummary(IDeepSkyObjectContainer container) {
            Container = container;
            Name = string.IsNullOrWhiteSpace(container.Target?.TargetName) ? container.Name : container.Target.TargetName;
            SegmentTracker = NightFrontCollectedRecorder.TrackerFor(container, Name);
            WindowEnd = FirstGate(container) is { } gate ? NightFrontFillNight.GateInstant(gate, DateTime.Now) : null;
            sources.Add(container);
            sources.AddRange(SegmentTracker.Segments.Select(s => s.Loop != null ? (INotifyPropertyChanged)s.Loop : s.Exposure).Distinct());
            foreach (var source in sources) {
                source.PropertyChanged += OnSourceChanged;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IDeepSkyObjectContainer Container { get; }

        public string Name { get; }

        /// <summary>Where the target's window starts: the previous row's window end, when there is one.</summary>
        public DateTime? WindowStart { get; set; }

        /// <summary>Where the target's window ends: the gate of its first time condition.</summary>
        public DateTime? WindowEnd { get; }

        /// <summary>The target's exposures as the collected recorder counts them.</summary>
        internal NightFrontCollectedRecorder.TargetTracker SegmentTracker { get; }

        public SequenceEntityStatus Status => Container.Status;

        public int PlannedCount => SegmentTracker.FilterProgress().Sum(f => f.Planned);

        /// <summary>Frames taken, each filter counted up to what it planned.</summary>
        public int CompletedCount => SegmentTracker.FilterProgress().Sum(f => f.Capped);

        public void Dispose() {
            foreach (var source in sources) {
                source.PropertyChanged -= OnSourceChanged;
            }
            sources.Clear();
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e) {
            if (!NightFrontCollectedRecorder.CanChangeCount(e.PropertyName)) {
                return;
            }
            if (ReferenceEquals(sender, Container)) {
                NoteRunInActivityLog();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletedCount)));
        }

        // Tells the activity log that the target started or ended; the log ignores a repeat. A target
        // that a new plan handed off carries the hand-off condition and ends as replaced.
        private void NoteRunInActivityLog() {
            var activityLog = NightFrontActivityLog.Current;
            if (activityLog == null) {
                return;
            }
            if (Status == SequenceEntityStatus.RUNNING) {
                activityLog.TargetStarted(Container, Name);
            } else if (Status == SequenceEntityStatus.FINISHED || Status == SequenceEntityStatus.FAILED) {
                var frames = NightFrontActivityPlanTable.Frames(Container);
                bool replaced = (Container as IConditionable)?.GetConditionsSnapshot()?.OfType<NightFrontHandOffCondition>().Any() == true;
                activityLog.TargetEnded(Container, Name, frames.Completed, frames.Planned, replaced);
            }
        }

        // The container's own first time condition, else the first one in its containers.
        private static TimeCondition FirstGate(ISequenceContainer container) {
            var own = (container as IConditionable)?.GetConditionsSnapshot()?.OfType<TimeCondition>().FirstOrDefault();
            return own ?? container.GetItemsSnapshot().OfType<ISequenceContainer>().Select(FirstGate).FirstOrDefault(gate => gate != null);
        }
    }
}
