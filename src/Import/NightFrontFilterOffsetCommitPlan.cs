using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// The one decision that both updates the filters' offsets and is logged.
/// </summary>
public sealed class NightFrontFilterOffsetCommitPlan {

    /// <summary>
    /// The reference filter's name.
    /// </summary>
    public string ReferenceFilter { get; init; }

    /// <summary>
    /// Defaults to zero when not set in the initializer.
    /// </summary>
    public int ReferenceFocusOffset { get; init; }

    /// <summary>
    /// Every filter decided this cycle, by name — the full proposal.
    /// <see cref="Entries"/> is what was committed.
    /// </summary>
    public IReadOnlyDictionary<string, NightFrontFilterOffsetEstimate> Estimates { get; init; }
        = new Dictionary<string, NightFrontFilterOffsetEstimate>(StringComparer.Ordinal);

    /// <summary>
    /// The committed value for each decided filter, by name.
    /// </summary>
    public IReadOnlyDictionary<string, double> Committed { get; init; }
        = new Dictionary<string, double>(StringComparer.Ordinal);

    /// <summary>
    /// The decision: one entry per filter, committed in order.
    /// </summary>
    public IReadOnlyList<NightFrontFilterOffsetCommitEntry> Entries { get; init; }
        = Array.Empty<NightFrontFilterOffsetCommitEntry>();

    /// <summary>
    /// One judgment per parfocal group of filters.
    /// </summary>
    public IReadOnlyList<NightFrontParfocalGroupJudgment> Groups { get; init; }
        = Array.Empty<NightFrontParfocalGroupJudgment>();

    /// <summary>
    /// Each filter's focus tolerance, by name.
    /// </summary>
    public IReadOnlyDictionary<string, NightFrontFocusTolerance> Tolerances { get; init; }
        = new Dictionary<string, NightFrontFocusTolerance>(StringComparer.Ordinal);
}
