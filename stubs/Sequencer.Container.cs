// Stands in for the host program: what the NightFront container's plan, continuation and replan need
// from the host's sequencer, written from the plug-in's callers. Entities clone as the host's do (a
// target container clones into a target container), and an imaging mediator counts what it was asked
// to take.
using NINA.Core.Model;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Model;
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

namespace NINA.Equipment.Mediator {
    /// <summary>The imaging mediator: takes a frame at once and counts the frames it was asked for.</summary>
    public partial class ImagingMediator : IImagingMediator {
        public int Captured { get; private set; }

        public Task<IExposureData> CaptureImage(CaptureSequence sequence, CancellationToken token, IProgress<ApplicationStatus> progress) {
            token.ThrowIfCancellationRequested();
            Captured++;
            return Task.FromResult<IExposureData>(null);
        }
    }
}
