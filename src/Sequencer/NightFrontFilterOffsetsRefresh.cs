/*
 * Two init-only data holders for a filter-offsets refresh run: the request carries what the run is
 * given, from the sidecar path and profile id to the deadline and filter lists, and the result
 * carries why the run stopped, its counts and the names it reports.
 */
using System;
using System.Collections.Generic;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Model.Equipment;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// What a filter-offsets refresh run is asked to do.
/// </summary>
public sealed class NightFrontFilterOffsetsRunRequest
{
    public string SidecarPath { get; init; }

    public string ProfileId { get; init; }

    public string ReferenceFilter { get; init; }

    public DateTime DeadlineUtc { get; init; }

    public string EndFilter { get; init; }

    public double AutoFocusStepSize { get; init; }

    public int RefreshDays { get; init; }

    /// <summary>
    /// Left unset, each list property here starts as an empty array, so it can be enumerated
    /// without a null check; an initializer can still assign null.
    /// </summary>
    public IReadOnlyList<FilterInfo> ProfileFilters { get; init; } = Array.Empty<FilterInfo>();

    public IReadOnlyList<string> InUseFilters { get; init; } = Array.Empty<string>();

    public IReadOnlyList<NightFrontParfocalMember> ParfocalGroups { get; init; } = Array.Empty<NightFrontParfocalMember>();
}

/// <summary>
/// How a filter-offsets refresh run ended.
/// </summary>
public sealed class NightFrontFilterOffsetsRunResult
{
    public NightFrontFilterOffsetsStopReason StopReason { get; init; }

    public int FailedRuns { get; init; }

    public int AutoFocusRuns { get; init; }

    public TimeSpan AutoFocusP75 { get; init; }

    public string EndedOn { get; init; }

    public string Message { get; init; }

    /// <summary>
    /// As in the request, these string lists default to empty arrays when the run does not set
    /// them.
    /// </summary>
    public IReadOnlyList<string> CompletedBrackets { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> VoidedBrackets { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Committed { get; init; } = Array.Empty<string>();
}
