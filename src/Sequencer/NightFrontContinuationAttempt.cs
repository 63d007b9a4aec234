using System;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using NINA.Sequencer;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Imaging;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// One attempt that could not be dispatched, kept to re-ask for next pass.
    /// </summary>
    internal sealed class NightFrontContinuationAttempt
    {
        /// <summary>The container the attempt ran before.</summary>
        public IDeepSkyObjectContainer Target { get; init; }

        /// <summary>The name of the object the attempt is for.</summary>
        public string TargetName { get; init; }

        /// <summary>Why dispatch failed.</summary>
        public string Why { get; init; }

        /// <summary>The unfinished attempt itself, fed back in.</summary>
        public IDeepSkyObjectContainer Continuation { get; init; }

        /// <summary>When the attempt ends, or null when none was set.</summary>
        public DateTime? Until { get; init; }
    }
}
