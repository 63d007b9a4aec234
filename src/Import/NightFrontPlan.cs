using NINA.Sequencer.SequenceItem.Imaging;

namespace RenvaLix.NINA.Nightfront.Import;
