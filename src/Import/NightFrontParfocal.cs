using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>One filter's place in the configured parfocal grouping.</summary>
public sealed class NightFrontParfocalMember
{
    /// <summary>
    /// The filter and group are stored as given, with no checks.
    /// </summary>
    public NightFrontParfocalMember(string filter, int group)
    {
        Filter = filter;
        Group = group;
    }

    /// <summary>The filter's name.</summary>
    public string Filter { get; }

    /// <summary>The group index the filter belongs to.</summary>
    public int Group { get; }
}

/// <summary>One group's judgment of its filters' offsets against the shared focus
/// tolerance.</summary>
public sealed class NightFrontParfocalGroupJudgment
{
    /// <summary>The group index, echoed from the configured grouping.</summary>
    public int Group { get; init; }

    /// <summary>This instance's reference filter is a member of the group.</summary>
    public bool HoldsReference { get; init; }

    /// <summary>The reference filter the group was judged against.</summary>
    public string ReferenceFilter { get; init; }

    /// <summary>The group's verdict.</summary>
    public NightFrontParfocalVerdict Verdict { get; init; }

    /// <summary>True when the verdict is <see cref="NightFrontParfocalVerdict.Confirmed"/>.</summary>
    public bool Confirmed => Verdict == NightFrontParfocalVerdict.Confirmed;

    /// <summary>The group's focus tolerance, control steps.</summary>
    public double ToleranceSteps { get; init; }

    /// <summary>The tolerance focus in control steps, or null when there is none.</summary>
    public double? ToleranceFocusSteps { get; init; }

    /// <summary>MAD-scale spread of the group's member estimates, or null when there is none yet.</summary>
    public double? SigmaSteps { get; init; }

    /// <summary>The largest member noise bound for this group, control steps, or null.</summary>
    public double? LargestBoundSteps { get; init; }

    /// <summary>The group member with the largest difference.</summary>
    public string WorstFilter { get; init; }

    /// <summary>The filter the worst member is compared against.</summary>
    public string WorstOther { get; init; }

    /// <summary>|difference| of the worst member in control steps, or null when it cannot be
    /// formed.</summary>
    public double? WorstDifferenceSteps { get; init; }

    /// <summary>True when <see cref="WorstOther"/> is the group's reference filter.</summary>
    public bool WorstAgainstReference { get; init; }

    /// <summary>A group member with no estimate yet.</summary>
    public string MissingFilter { get; init; }

    /// <summary>Pooled-bracket count behind this group's judgment, or null when none applies.</summary>
    public int? PooledBrackets { get; init; }

    /// <summary>The minimum bracket count a confirmed difference needs.</summary>
    public int MinimumBrackets { get; init; }

    /// <summary>True when the difference is confirmed but the pooled bracket count has not yet reached
    /// <see cref="MinimumBrackets"/>.</summary>
    public bool AwaitingBrackets
    {
        get
        {
            // A null PooledBrackets never counts as awaiting, even when the verdict is confirmed.
            return Confirmed && PooledBrackets is { } b && b < MinimumBrackets;
        }
    }

    /// <summary>Measured difference in control steps, or null when there is none.</summary>
    public double? OffsetSteps { get; init; }

    /// <summary>The group's filters, echoed from the configured grouping.</summary>
    public IReadOnlyList<string> Members { get; init; } = Array.Empty<string>();
}
