using NINA.Sequencer.Conditions;
using NINA.Sequencer.SequenceItem;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// A condition that never lets its container continue, marking a plan that has been
    /// replaced by a new one.
    /// </summary>
    internal sealed class NightFrontHandOffCondition : SequenceCondition
    {
        public NightFrontHandOffCondition()
        {
            Name = "NightFront: replaced by a new plan";
        }

        /// <summary>
        /// Always false, so the container never continues past this condition.
        /// </summary>
        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem)
        {
            return false;
        }

        public override object Clone()
        {
            return new NightFrontHandOffCondition();
        }

        public override string ToString()
        {
            return "Condition: NightFrontHandOffCondition (replaced by a new plan)";
        }
    }
}
