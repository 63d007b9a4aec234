using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NINA.Core.Enum;
using NINA.Core.Utility;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// Lets a Center After Drift trigger placed on the NightFront container follow the plan's
    /// targets: NINA's trigger re-centers on the target container it sits in, so while one of the
    /// given targets runs the trigger moves into it, and it moves back to the NightFront container
    /// when that target stops running. Transits are left out, as they pause the trigger themselves.
    /// </summary>
    internal sealed class NightFrontCenterAfterDriftCoordinator {
        internal const string TriggerTypeName = "NINA.Sequencer.Trigger.Platesolving.CenterAfterDriftTrigger";

        private readonly NightFrontContainer container;
        private readonly List<ISequenceTrigger> moved = new List<ISequenceTrigger>();

        /// <summary>Follows each target among <paramref name="items"/>; the targets' own events keep it alive.</summary>
        public NightFrontCenterAfterDriftCoordinator(NightFrontContainer container, IEnumerable<ISequenceItem> items) {
            this.container = container;
            NightFrontSequenceTreeWalker.ForEachDeepSkyObjectContainer(items ?? Enumerable.Empty<ISequenceItem>(), target => {
                if (target is not NightFrontTransitContainer) {
                    target.PropertyChanged += (sender, e) => OnTargetChanged(target, e);
                }
            });
        }

        private void OnTargetChanged(IDeepSkyObjectContainer target, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(ISequenceItem.Status)) {
                return;
            }
            lock (moved) {
                if (target.Status == SequenceEntityStatus.RUNNING) {
                    MoveInto(target);
                } else if (ReferenceEquals(container.DriftTriggerOwner, target)) {
                    MoveBack(target);
                }
            }
        }

        // The NightFront container's drift triggers go into the running target.
        private void MoveInto(IDeepSkyObjectContainer target) {
            var triggers = container.GetTriggersSnapshot().Where(t => t.GetType().FullName == TriggerTypeName).ToList();
            if (triggers.Count == 0) {
                return;
            }
            foreach (var trigger in triggers) {
                container.Remove(trigger);
                target.Add(trigger);
                moved.Add(trigger);
            }
            container.DriftTriggerOwner = target;
            Logger.Info($"NightFront: Center After Drift follows '{target.Name}' while it runs.");
        }

        private void MoveBack(IDeepSkyObjectContainer target) {
            foreach (var trigger in moved) {
                target.Remove(trigger);
                container.Add(trigger);
            }
            moved.Clear();
            container.DriftTriggerOwner = null;
        }
    }
}
