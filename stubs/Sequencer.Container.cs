// Stands in for the host program: what the NightFront container's plan, continuation and replan need
// from the host's sequencer, written from the plug-in's callers. Entities clone as the host's do (a
// target container clones into a target container).
using NINA.Sequencer.Conditions;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;

namespace NINA.Sequencer.SequenceItem {
    /// <summary>Every sequence entity can be cloned through ICloneable, as in the host.</summary>
    public abstract partial class SequenceEntity : ICloneable {
    }
}

namespace NINA.Sequencer.Container {
    using NINA.Astrometry;

    public partial class DeepSkyObjectContainer {
        /// <summary>A target container clones into a target container with the same target and children.</summary>
        public override object Clone() {
            var clone = new DeepSkyObjectContainer(null, null, null, null, null, null, null) {
                Target = new InputTarget {
                    TargetName = Target?.TargetName,
                    PositionAngle = Target?.PositionAngle ?? 0,
                    InputCoordinates = Target?.InputCoordinates?.Clone() ?? new InputCoordinates()
                }
            };
            clone.CopyMetaData(this);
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
    }
}
