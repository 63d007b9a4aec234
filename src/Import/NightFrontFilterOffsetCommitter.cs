using RenvaLix.NINA.Nightfront.Sequencer;
using NINA.Core.Utility;
using Ookii.Dialogs.Wpf;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Only Disabled is documented as saying nothing to the operator; the other outcomes describe
    /// what a commit attempt found or did.
    /// </summary>
    public enum NightFrontFilterOffsetCommitOutcome {
        /// <summary>The feature is off. Nothing happened and nothing is said about it.</summary>
        Disabled,

        /// <summary>
        /// No filter is recorded as the profile's reference, so there is no default
        /// to compare against.
        /// </summary>
        NoReferenceFilter,

        /// <summary>The reference does not resolve in the live profile.</summary>
        ReferenceNotInProfile,

        /// <summary>
        /// The offsets cannot be read, so nothing is compared or written.
        /// </summary>
        SidecarUnavailable,

        /// <summary>No settled filter read differently from its current offset.</summary>
        NothingToCommit,

        /// <summary>Retried on a later touch rather than written now.</summary>
        Deferred,

        /// <summary>The device refused or did not accept the value.</summary>
        WriteFailed,

        /// <summary>One or more offsets were written.</summary>
        Committed,

        /// <summary>
        /// Every committed offset was put back to the value it held before.
        /// </summary>
        Restored,
        /// <summary>
        /// Sits after Restored; appending keeps the numeric values of the earlier members fixed.
        /// </summary>
        NotFound,
    }

    /// <summary>
    /// Reasons a reading is marked doubtful without being refused outright.
    /// </summary>
    public enum NightFrontFilterOffsetFlag {
        Spread,
        Magnitude,
        UnconfirmedStep,
        ExceedsMaxIncrement,
        StepSizeUnknown,
    }

    /// <summary>
    /// Reasons a reading is refused and not used at all.
    /// </summary>
    public enum NightFrontFilterOffsetRefusal {
        SpanTooLong,
        TemperatureChanged,
        ReferenceDisagrees,
    }

    /// <summary>
    /// Insufficient means too little to judge; Flagged means enough to judge but carrying at least
    /// one flag.
    /// </summary>
    public enum NightFrontFilterOffsetStatus {
        Insufficient,
        Ready,
        Flagged,
    }

    public enum NightFrontFilterOffsetTriggerKind {
        AfterAutoFocus,
        OnReference,
    }
}
