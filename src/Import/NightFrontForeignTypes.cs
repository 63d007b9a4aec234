using NINA.Sequencer.Interfaces;

namespace RenvaLix.NINA.Nightfront.Import;
