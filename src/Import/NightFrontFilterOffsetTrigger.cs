using System;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// What just happened that means the per-filter focus offsets may be stale, and
/// therefore whether they may be rewritten.
/// </summary>
public sealed class NightFrontFilterOffsetTrigger {

    /// <summary>
    /// Private so that only OnReference and AfterAutoFocus can build a trigger, keeping kind and
    /// fields consistent.
    /// </summary>
    private NightFrontFilterOffsetTrigger(NightFrontFilterOffsetTriggerKind kind, string filter, DateTime endedUtc) {
        Kind = kind;
        AutoFocusFilter = filter;
        AutoFocusEndedUtc = endedUtc;
    }

    /// <summary>
    /// The reference filter's own trigger; it names no autofocus filter or time.
    /// </summary>
    public static readonly NightFrontFilterOffsetTrigger OnReference = new(NightFrontFilterOffsetTriggerKind.OnReference, null, default);

    /// <summary>
    /// An autofocus run that just finished in <paramref name="filter"/> at
    /// <paramref name="endedUtc"/>.
    /// </summary>
    public static NightFrontFilterOffsetTrigger AfterAutoFocus(string filter, DateTime endedUtc) {
        // Filter and time are stored as given, without checks on null or on DateTimeKind being
        // UTC.
        return new(NightFrontFilterOffsetTriggerKind.AfterAutoFocus, filter, endedUtc);
    }

    public NightFrontFilterOffsetTriggerKind Kind { get; }

    /// <summary>
    /// The filter the just-completed AF ran in; <c>null</c> when none was given.
    /// </summary>
    public string AutoFocusFilter { get; }

    /// <summary>
    /// When the just-completed AF finished, UTC; default when none was given.
    /// </summary>
    public DateTime AutoFocusEndedUtc { get; }
}
