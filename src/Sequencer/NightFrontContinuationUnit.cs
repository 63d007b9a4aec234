using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.SequenceItem.Camera;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// One capture unit: the filter to set, the exposure to take at it, the camera's readout mode to set, and how
    /// many in a row to take.
    /// </summary>
    internal sealed class NightFrontContinuationUnit
    {
        public SwitchFilter Filter { get; init; }

        public TakeExposure Exposure { get; init; }

        public SetReadoutMode Readout { get; init; }

        /// <summary>
        /// Settable, unlike the other members, so the number left to take can change after the unit
        /// is built.
        /// </summary>
        public int Count { get; set; }
    }
}
