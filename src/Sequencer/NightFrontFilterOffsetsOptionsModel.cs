/*
 * Turns a stored filter-offset profile, the live filter list and a few settings into the display
 * model for the filter-offsets options page. Build is the entry point: it normalises missing
 * inputs, works out whether the reference filter is among the live filters, and only then derives
 * committed offsets, newest brackets and parfocal-group text. It then assembles one row per named
 * live filter, a newest-first commit history, a caption, a limits paragraph, group lines and, when
 * managing, a setup note. The helpers are stateless formatters that share the thresholds and
 * tolerances computed once in Build. The Signed and Steps helpers give every number the same
 * rounded, signed form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// Static and stateless, so every call to Build recomputes the whole view from its input with
/// nothing cached between calls.
/// </summary>
public static class NightFrontFilterOffsetsOptionsModel
{
    public const string SetupHeading = "Setup for filter offsets";

    public static NightFrontFilterOffsetsOptionsView Build(NightFrontFilterOffsetsOptionsInput input)
    {
        // A null live list is treated as empty, which later selects the "no filters" caption when
        // a reference is set.
        var live = input.Live ?? Array.Empty<NightFrontLiveFilter>();
        var stored = input.Stored ?? new NightFrontFilterOffsetsProfile();
        // Trimming makes " L " match "L" and turns a whitespace-only setting into an empty string,
        // which the empty check below then treats as unset.
        var reference = input.Reference?.Trim();
        // The match is ordinal and so case-sensitive: a reference of "lum" is unknown when the
        // profile lists "Lum". Null entries in the live list are skipped rather than dereferenced.
        var referenceKnown = !string.IsNullOrEmpty(reference)
            && live.Any(f => f != null && string.Equals(f.Name, reference, StringComparison.Ordinal));
        // Without a known reference no offset can be expressed relative to it, so the dictionary
        // stays empty and every non-reference row reads "none" under Committed.
        var committed = referenceKnown
            ? NightFrontFilterOffsetsCommitRules.CommittedRelative(live.ToList(), reference, stored.Commits)
            : new Dictionary<string, double>();
        // Thresholds are shares of the autofocus step size, so each later limit, flag text and
        // group verdict depends on this one value.
        var thresholds = NightFrontFilterOffsetThresholds.FromRecorded(
            input.AutoFocusStepSize, stored.Sessions);
        var tolerances = NightFrontFocusTolerances.PerFilter(stored.Runs, input.NowUtc);

        // Keeps one status per filter, the one with the latest EvaluatedUtc. The descending sort
        // is stable, so on equal timestamps the entry listed first wins. Entries that are null or
        // have no filter name are dropped before grouping.
        var statuses = (stored.Status ?? new List<NightFrontFilterOffsetFilterStatus>())
            .Where(s => s?.Filter != null)
            .GroupBy(s => s.Filter, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.EvaluatedUtc).First(), StringComparer.Ordinal);
        // Newest brackets are looked up against the reference, so they are skipped entirely when
        // it is unknown, and every non-reference row then reads "none yet".
        var newest = referenceKnown
            ? NightFrontFilterOffsetsPlanning.NewestBracketByFilter(stored.Runs, stored.Commits, reference!, thresholds)
            : new Dictionary<string, DateTime>();

        // With no group setting each row's ParfocalGroup column reads "none".
        var parfocalGroups = input.ParfocalGroups ?? new Dictionary<string, int>();
        // Pre-computed so a row can swap its plain bracket counts for the text that also shows the
        // pooled group count.
        var groupCellsByFilter = ConfirmedGroupCells(
            input, live, stored, reference, referenceKnown, committed, thresholds, tolerances);
        // The setup note is only built while managing offsets is switched on; otherwise the view
        // carries an empty list.
        var note = input.Manage
            ? SetupNoteFor(input, live, reference, referenceKnown, committed)
            : new List<string>();

        var rows = new List<NightFrontFilterOffsetRow>();
        // Rows follow the live list's order, and filters without a name get no row.
        foreach (var filter in live.Where(f => f?.Name != null))
        {
            var isReference = referenceKnown && string.Equals(filter.Name, reference, StringComparison.Ordinal);
            // status stays null for a filter never evaluated; each column below then falls back to
            // its own placeholder.
            statuses.TryGetValue(filter.Name!, out var status);
            // For example, an OffsetSteps of −12.4 with a SpreadSigma of 3.6 gives an Estimate of
            // "−12 steps ± 4". The spread uses Math.Round's default midpoint-to-even rule, so 2.5
            // shows as 2. A group cell, when present, replaces the plain bracket counts entirely.
            // The committed value is passed to DescribeTolerance only when one exists, which
            // selects its fuller "held" wording.
            rows.Add(new NightFrontFilterOffsetRow
            {
                Filter = filter.Name!,
                Status = isReference ? "reference" : status == null ? "no estimate yet" : status.Status,
                Committed = isReference ? "—"
                    : committed.TryGetValue(filter.Name!, out var cv) ? Steps(cv) : "none",
                Estimate = isReference || status == null || !status.OffsetSteps.HasValue ? string.Empty
                    : Steps(status.OffsetSteps.Value)
                        + (status.SpreadSigma.HasValue ? " ± " + Math.Round(status.SpreadSigma.Value).ToString(CultureInfo.InvariantCulture) : string.Empty),
                Brackets = isReference || status == null ? string.Empty
                    : groupCellsByFilter.TryGetValue(filter.Name!, out var cell) ? cell
                    : $"{status.BracketsUsed} used, "
                        + (status.SetAside?.Count > 0 ? $"{status.SetAside.Count} set aside, " : string.Empty)
                        + $"{status.BracketsInWindow} in the last 90 days",
                LastBracket = isReference ? "—"
                    : newest.TryGetValue(filter.Name!, out var when) ? when.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    : "none yet",
                Flags = status?.Flags == null || status.Flags.Count == 0
                    ? string.Empty
                    : string.Join(", ", status.Flags.Select(flag => DescribeFlag(flag, thresholds))),
                SetAside = isReference || status?.SetAside == null ? new List<string>()
                    : status.SetAside.Where(s => s != null).Select(DescribeSetAside).ToList(),
                Tolerance = isReference || status == null
                    ? string.Empty
                    : DescribeTolerance(status, committed.TryGetValue(filter.Name!, out var tolCommitted) ? (double?)tolCommitted : null),
                ParfocalGroup = parfocalGroups.TryGetValue(filter.Name!, out var group) ? group.ToString(CultureInfo.InvariantCulture) : "none",
            });
        }

        // History is newest first and keeps every non-null commit, whether or not it involves a
        // live filter. Changes are shown relative to the commit's own reference focus offset. For
        // example, NewFocusOffset 1520, OldFocusOffset 1510 and ReferenceFocusOffset 1500 read
        // "+20 (was +10)". Any Kind other than "restore" is labelled "commit".
        var history = (stored.Commits ?? new List<NightFrontFilterOffsetCommit>())
            .Where(c => c != null)
            .OrderByDescending(c => c.TimestampUtc)
            .Select(c => new NightFrontFilterOffsetHistoryRow
            {
                Id = c.Id,
                When = c.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Kind = c.Kind == "restore" ? "restore" : "commit",
                State = c.State ?? string.Empty,
                Changes = string.Join(", ", (c.Entries ?? new List<NightFrontFilterOffsetCommitEntry>())
                    .Where(e => e != null)
                    .Select(e => $"{e.Filter} {Signed(e.NewFocusOffset - c.ReferenceFocusOffset)} (was {Signed(e.OldFocusOffset - c.ReferenceFocusOffset)})")),
                CanRestore = NightFrontFilterOffsetsStore.Landed(c),
            }).ToList();

        // The caption stays null when the reference is known; otherwise exactly one reason is
        // chosen, in priority order.
        string? caption = null;
        // Checked first, so an unset reference is reported even when the live list is also empty.
        if (string.IsNullOrEmpty(reference))
        {
            caption = "Set the reference filter (usually Luminance): nothing is committed without one.";
        }
        else if (live.Count > 0 && !referenceKnown)
        {
            // Reached only when filters were read but none matches the reference exactly.
            caption = $"\"{reference}\" is not in the active NINA profile's filter list.";
        }
        else if (live.Count == 0)
        {
            // A reference is set but no filters are available to check it against.
            caption = "The active NINA profile has no filters, or none could be read.";
        }

        return new NightFrontFilterOffsetsOptionsView
        {
            Rows = rows,
            History = history,
            SetupNote = note,
            Caption = caption,
            Limits = LimitsLine(thresholds, tolerances, live.Where(f => f?.Name != null).Select(f => f.Name!)),
            GroupLines = GroupLinesFor(input, live, stored, reference, referenceKnown, committed, thresholds, tolerances),
        };
    }

    /// <summary>
    /// Builds bracket-cell text for non-reference members of confirmed parfocal groups that have a
    /// shared offset. Each cell shows the filter's own counts from the ungrouped estimate alongside
    /// the count pooled across its group. The result is empty when the reference is unknown or no
    /// live filter belongs to a group.
    /// </summary>
    private static Dictionary<string, string> ConfirmedGroupCells(
        NightFrontFilterOffsetsOptionsInput input,
        IReadOnlyList<NightFrontLiveFilter> live,
        NightFrontFilterOffsetsProfile stored,
        string? reference,
        bool referenceKnown,
        Dictionary<string, double> committed,
        NightFrontFilterOffsetThresholds thresholds,
        IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances)
    {
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        var members = NightFrontParfocalGroupsSetting.ForFilters(input.ParfocalGroups,
            live.Where(f => f?.Name != null).Select(f => f.Name!));
        if (!referenceKnown || members.Count == 0)
        {
            return cells;
        }

        // The same runs feed both estimates below, so the plain and grouped counts describe one
        // set of measurements.
        var runs = NightFrontFilterOffsetsCommitRules.RunsForAutoCommit(stored.Runs, reference!, stored.Commits).ToList();
        // The ungrouped estimate supplies each filter's own used, set-aside and in-window counts.
        var plain = NightFrontFilterOffsetsEstimator.Estimate(runs, reference!, input.NowUtc, committed, thresholds, tolerances);
        var grouped = NightFrontFilterOffsetsEstimator.EstimateWithGroups(runs, reference!, input.NowUtc, committed, thresholds, members, tolerances);
        // Only confirmed groups with an offset get a cell; other group members keep their plain
        // counts in the row.
        foreach (var group in grouped.Groups.Where(j => j.Confirmed && j.OffsetSteps.HasValue))
        {
            // The group's reference filter is skipped because its row is the reference row, which
            // shows no bracket text.
            foreach (var name in group.Members.Where(m => !NightFrontFilterOffsetsCommitRules.SameFilter(m, group.ReferenceFilter)))
            {
                // A member without a grouped estimate keeps its plain count text in the row.
                if (!grouped.Estimates.TryGetValue(name, out var estimate))
                {
                    continue;
                }
                // A filter with no plain estimate is shown with zero counts instead of being
                // skipped.
                plain.TryGetValue(name, out var sole);
                var soleUsed = sole == null ? 0 : sole.BracketsUsed.Count;
                var soleSet = sole?.SetAside == null ? 0 : sole.SetAside.Count;
                var soleWindow = sole == null ? 0 : sole.BracketsInWindow;
                // For example, 4 used, 1 set aside and 6 in the window, in group 2 with 11 pooled,
                // reads "4 used, 1 set aside, 6 in the last 90 days · group 2: 11 used". The
                // set-aside clause is left out when the count is zero.
                cells[name] = $"{soleUsed} used, {(soleSet > 0 ? $"{soleSet} set aside, " : string.Empty)}{soleWindow} in the last 90 days"
                    + $" · group {group.Group.ToString(CultureInfo.InvariantCulture)}: {estimate.BracketsUsed.Count} used";
            }
        }
        return cells;
    }

    /// <summary>
    /// Gives one sentence per parfocal group for the options page. It repeats the grouped
    /// estimation with the same inputs as ConfirmedGroupCells, so the lines and the row cells
    /// agree.
    /// </summary>
    private static List<string> GroupLinesFor(
        NightFrontFilterOffsetsOptionsInput input,
        IReadOnlyList<NightFrontLiveFilter> live,
        NightFrontFilterOffsetsProfile stored,
        string? reference,
        bool referenceKnown,
        Dictionary<string, double> committed,
        NightFrontFilterOffsetThresholds thresholds,
        IReadOnlyDictionary<string, NightFrontFocusTolerance> tolerances)
    {
        var members = NightFrontParfocalGroupsSetting.ForFilters(input.ParfocalGroups,
            live.Where(f => f?.Name != null).Select(f => f.Name!));
        // No live filter is in any group, so the page shows no group lines at all.
        if (members.Count == 0)
        {
            return new List<string>();
        }
        // Without a reference no group is judged; each group is still listed, ordered by group
        // number, so its members are visible.
        if (!referenceKnown)
        {
            return members.GroupBy(m => m.Group).OrderBy(g => g.Key).Select(g =>
                GroupName(g.Key, g.Select(m => m.Filter)) + ": not judged — set a reference filter from the profile first.").ToList();
        }
        var runs = NightFrontFilterOffsetsCommitRules.RunsForAutoCommit(stored.Runs, reference!, stored.Commits).ToList();
        var estimation = NightFrontFilterOffsetsEstimator.EstimateWithGroups(runs, reference!, input.NowUtc, committed, thresholds, members, tolerances);
        // Lines follow the estimator's group order rather than being re-sorted here.
        return estimation.Groups.Select(DescribeGroup).ToList();
    }

    /// <summary>
    /// Phrases a group verdict as a sentence. A confirmed group whose focus tolerance is known is
    /// worded as "bound against tolerance" with the ½ τ equation. Every other case falls through to
    /// the switch, where a confirmed group is worded as "within N steps". Either confirmed form
    /// adds a waiting clause while the group awaits its minimum number of pooled brackets; a null
    /// pooled count is shown as 0.
    /// </summary>
    public static string DescribeGroup(NightFrontParfocalGroupJudgment g)
    {
        var name = GroupName(g.Group, g.Members);
        var tolerance = ToleranceText(g.ToleranceSteps, g.ToleranceFocusSteps);
        if (g.ToleranceFocusSteps.HasValue && g.Verdict == NightFrontParfocalVerdict.Confirmed)
        {
            var bound = NightFrontFilterOffsetsCommitRules.Steps(g.LargestBoundSteps);
            if (g.AwaitingBrackets)
            {
                var waiting = $"waiting for {g.MinimumBrackets.ToString(CultureInfo.InvariantCulture)} brackets in all ({(g.PooledBrackets ?? 0).ToString(CultureInfo.InvariantCulture)} so far) before anything is committed.";
                return (g.HoldsReference
                    ? $"{name}: confirmed with the reference {g.ReferenceFilter} (closest: bound {bound} against tolerance {tolerance})"
                    : $"{name}: confirmed (closest: bound {bound} against tolerance {tolerance})") + ", but " + waiting;
            }
            // A group holding the reference commits 0 for every member; a group without it shares
            // the median of its pooled brackets.
            return g.HoldsReference
                ? $"{name}: confirmed with the reference {g.ReferenceFilter}. Every member is bounded inside its tolerance " +
                  $"(closest: bound {bound} against {tolerance}), so each commits 0."
                : $"{name}: confirmed. Every pair is bounded inside its tolerance (closest: bound {bound} against {tolerance}), " +
                  $"so they share one offset, {Steps(g.OffsetSteps.GetValueOrDefault())} (the median of their brackets pooled).";
        }
        switch (g.Verdict)
        {
            case NightFrontParfocalVerdict.Confirmed:
                return g.AwaitingBrackets
                    ? (g.HoldsReference
                        ? $"{name}: confirmed with the reference {g.ReferenceFilter} (largest bound {NightFrontFilterOffsetsCommitRules.Steps(g.LargestBoundSteps)}, within {tolerance} steps)"
                        : $"{name}: confirmed (largest bound {NightFrontFilterOffsetsCommitRules.Steps(g.LargestBoundSteps)}, within {tolerance} steps)")
                      + $", but waiting for {g.MinimumBrackets.ToString(CultureInfo.InvariantCulture)} brackets in all "
                      + $"({(g.PooledBrackets ?? 0).ToString(CultureInfo.InvariantCulture)} so far) before anything is committed."
                    : g.HoldsReference
                        ? $"{name}: confirmed with the reference {g.ReferenceFilter}. Every member is within {tolerance} steps of it " +
                          $"(largest bound {NightFrontFilterOffsetsCommitRules.Steps(g.LargestBoundSteps)}), so each commits 0."
                        : $"{name}: confirmed. Every pair is within {tolerance} steps (largest bound {NightFrontFilterOffsetsCommitRules.Steps(g.LargestBoundSteps)}), " +
                          $"so they share one offset, {Steps(g.OffsetSteps.GetValueOrDefault())} (the median of their brackets pooled).";
            case NightFrontParfocalVerdict.PairOutsideTolerance:
                // The worst pair is named either against the reference or against another member,
                // which changes only the wording.
                var reference = g.WorstAgainstReference ? g.WorstOther + " (the reference)" : g.WorstOther + "'s";
                return $"{name}: not confirmed — {g.WorstFilter}'s brackets average {NightFrontFilterOffsetsCommitRules.Steps(g.WorstDifferenceSteps)} steps from "
                    + $"{reference}, bound {NightFrontFilterOffsetsCommitRules.Steps(g.LargestBoundSteps)}; tolerance {tolerance}."
                    + " Each filter keeps its own offset.";
            case NightFrontParfocalVerdict.MemberWithoutBrackets:
                // A member with no recent bracket blocks the verdict, and the group's filters stay
                // independent.
                return $"{name}: not confirmed — {g.MissingFilter} has no bracket in the last 90 days, so its difference cannot be bounded. Each filter keeps its own offset.";
            case NightFrontParfocalVerdict.TooFewMembers:
                return $"{name}: holds only {string.Join(", ", g.Members)}; a group needs two filters, so it has no effect.";
            case NightFrontParfocalVerdict.StepSizeUnknown:
                return $"{name}: not judged — NINA's Autofocus step size (Options → Autofocus) is not set, and the tolerance is a quarter of it. Each filter keeps its own offset.";
            // Any verdict value not listed here throws instead of returning an empty sentence.
            default:
                throw new ArgumentOutOfRangeException(nameof(g), g.Verdict, null);
        }
    }

    /// <summary>
    /// When the focus tolerance is known it shows the working, for example a focus tolerance of 40
    /// and a tolerance of 20 as "½ × 40 = 20" in the shared step format. The tolerance is printed
    /// as given and is not recomputed from the focus value.
    /// </summary>
    internal static string ToleranceText(double tolerance, double? focusTolerance)
        => focusTolerance is { } focus
            ? "½ × " + NightFrontFilterOffsetsCommitRules.Steps(focus) + " = " + NightFrontFilterOffsetsCommitRules.Steps(tolerance)
            : NightFrontFilterOffsetsCommitRules.Steps(tolerance);

    /// <summary>
    /// Explains which tolerance rule decided a filter's commit. It returns empty unless both the
    /// focus tolerance and an offset are known and the rule is "zeroed" or "held".
    /// </summary>
    internal static string DescribeTolerance(NightFrontFilterOffsetFilterStatus? status, double? committed)
    {
        if (status?.FocusToleranceSteps is not { } focus || status.OffsetSteps is not { } offset)
        {
            return string.Empty;
        }
        // The tolerance applied is half of the filter's focus tolerance τ, so a τ of 40 gives 20.
        var half = 0.5 * focus;
        var tolerance = ToleranceText(half, focus);
        switch (status.ToleranceRule)
        {
            // The bound adds the noise term to the offset's distance from the reference. A missing
            // noise value becomes NaN, and so does the sum.
            case "zeroed":
                return $"{status.Filter} is {NightFrontFilterOffsetsCommitRules.Steps(Math.Abs(offset))} steps from {status.ReferenceFilter}, "
                    + $"bound {NightFrontFilterOffsetsCommitRules.Steps(Math.Abs(offset) + (status.ToleranceNoiseSteps ?? double.NaN))}; "
                    + $"tolerance {tolerance} — inside it, so {status.Filter} commits 0.";
            // For example, an estimate of −18 against a committed −12 reads "6 steps from its
            // committed −12".
            case "held" when committed is { } held:
                return $"{status.Filter}'s estimate is {NightFrontFilterOffsetsCommitRules.Steps(Math.Abs(offset - held))} steps from its committed {Signed(held)}; "
                    + $"tolerance {tolerance} — inside it, so NINA's table is left as it is.";
            // Reached for "held" when no committed value was passed, so no distance can be shown.
            case "held":
                return $"{status.Filter}'s estimate is within {tolerance} steps of its committed offset, so NINA's table is left as it is.";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// For example, group 2 with R, G and B reads "Parfocal group 2 (R, G, B)".
    /// </summary>
    private static string GroupName(int group, IEnumerable<string> members)
        => $"Parfocal group {group.ToString(CultureInfo.InvariantCulture)} ({string.Join(", ", members)})";

    /// <summary>
    /// With no tolerances this returns only the base threshold text.
    /// </summary>
    public static string LimitsLine(NightFrontFilterOffsetThresholds t)
        => LimitsLine(t, null, null);

    /// <summary>
    /// The focus-tolerance sentence is added only when at least one named filter has a known
    /// tolerance; otherwise the base line is returned as is.
    /// </summary>
    public static string LimitsLine(NightFrontFilterOffsetThresholds t,
        IReadOnlyDictionary<string, NightFrontFocusTolerance>? tolerances, IEnumerable<string>? filtersInOrder)
    {
        var baseLine = BaseLimitsLine(t);
        if (tolerances == null || tolerances.Count == 0)
        {
            return baseLine;
        }

        // Null and repeated names are dropped while the caller's order is kept, and a filter with
        // no tolerance is left out of the list.
        var taken = (filtersInOrder ?? Enumerable.Empty<string>()).Where(n => n != null).Distinct(StringComparer.Ordinal)
            .Select(n => (Name: n!, Tolerance: NightFrontFocusTolerances.Of(tolerances, n)))
            .Where(x => x.Tolerance != null)
            .Select(x => x.Name + " " + NightFrontFilterOffsetsCommitRules.Steps(x.Tolerance!.Value))
            .ToList();
        if (taken.Count == 0)
        {
            return baseLine;
        }

        return baseLine
            + " Focus tolerance τ, how far from best focus the stars grow "
            + 5d.ToString("0", CultureInfo.InvariantCulture) + " % (the median of each filter's newest "
            + NightFrontFilterOffsetThresholds.FocusToleranceNewestFits.ToString(CultureInfo.InvariantCulture) + " well-fitted autofocus V-curves): "
            + string.Join(", ", taken) + " steps. Where it is known, a parfocal pair must be bounded within ½ τ, an offset bounded within ½ τ "
            + "of the reference commits 0 (unless the committed offset is itself more than ½ τ from the reference and the estimate is within ½ τ of it, "
            + "which leaves the table as it is), and a committed offset is rewritten only by an estimate more than ½ τ from it; "
            + "elsewhere the quarter-step rules above apply.";
    }

    /// <summary>
    /// The Max increment ceiling is appended in both branches, so it is reported even when the step
    /// size is unknown.
    /// </summary>
    private static string BaseLimitsLine(NightFrontFilterOffsetThresholds t)
    {
        var ceiling = t.MaxIncrement is { } maxIncrement
            ? " No offset beyond the focuser's Max increment (" + NightFrontFilterOffsetsCommitRules.Steps(maxIncrement)
              + " steps, NINA's Equipment → Focuser, as recorded when it last connected) is ever written."
            : " The focuser's Max increment (NINA's Equipment → Focuser) is not known yet — it is recorded when the focuser connects — so that ceiling is not applied.";
        // With no step size every share is unknown, so none of the numeric limits is listed.
        if (!t.StepSizeKnown)
        {
            return "NINA's Autofocus step size (Options → Autofocus) is not set, and every limit is a share of it, so no estimate can be judged: a filter with enough measurements is flagged and nothing is committed." + ceiling;
        }
        // Each figure is read from the thresholds, so the text follows whatever step size was
        // recorded.
        return $"Limits, as shares of NINA's Autofocus step size of {NightFrontFilterOffsetsCommitRules.Steps(t.AutoFocusStepSize)} steps (Options → Autofocus): "
               + $"a bracket's two reference runs within {NightFrontFilterOffsetsCommitRules.Steps(t.MaxReferenceDisagreementSteps)} (half a step); "
               + $"measurements scattering within {NightFrontFilterOffsetsCommitRules.Steps(t.MaxSpreadSteps)} (a quarter step); "
               + $"with {t.OutlierMinimumBrackets} or more brackets, one more than {NightFrontFilterOffsetsCommitRules.Steps(t.OutlierFactor * t.BracketNoiseSteps)} from their median "
               + "(or 3 × their scatter, if larger) is set aside, never deleted; "
               + $"a change of more than {NightFrontFilterOffsetsCommitRules.Steps(t.MaxUnconfirmedStepSteps)} (a quarter step) to a committed offset needs {t.ConfirmingBrackets} agreeing brackets in a row; "
               + $"an offset beyond {NightFrontFilterOffsetsCommitRules.Steps(t.MaxOffsetMagnitudeSteps)} (one step) is flagged, never written." + ceiling;
    }

    /// <summary>
    /// Builds the setup guidance as separate paragraphs. It first branches on whether "Use filter
    /// offsets" is off, on or unknown (null), and on whether every non-reference filter has a
    /// committed offset. It then adds advice about the autofocus-filter flag, and finally a closing
    /// step once all offsets are committed.
    /// </summary>
    private static List<string> SetupNoteFor(NightFrontFilterOffsetsOptionsInput input,
        IReadOnlyList<NightFrontLiveFilter> live, string? reference, bool referenceKnown, Dictionary<string, double> committed)
    {
        // Lists live non-reference filters that still lack a committed offset. It is left empty
        // when the reference is unknown, so an empty list alone does not mean every filter is
        // ready; done below also requires a known reference.
        var uncommitted = referenceKnown
            ? live.Where(f => f?.Name != null && !string.Equals(f.Name, reference, StringComparison.Ordinal)
                              && !committed.ContainsKey(f.Name)).Select(f => f.Name!).ToList()
            : new List<string>();

        var note = new List<string>();
        if (input.UseFilterOffsets == false)
        {
            // Not ready: either no reference, or some filters still uncommitted.
            if (!referenceKnown || uncommitted.Count > 0)
            {
                note.Add("Keep NINA's \"Autofocus after filter change\" trigger in your sequence template for now: until every filter has a committed offset, it is what keeps each filter in focus after a change. NightFront cannot see your template.");
                note.Add(!referenceKnown
                    ? "\"Use filter offsets\" is off in NINA. Turn it on once every filter in the profile has a committed offset; this note then says to change the trigger at the same moment."
                    : "\"Use filter offsets\" is off in NINA. Turn it on only once every filter in use has a committed offset; still waiting on " + string.Join(", ", uncommitted) + ".");
            }
            else
            {
                note.Add("Every filter in the profile has a committed offset. Make two changes in NINA together: turn \"Use filter offsets\" on (Options → Equipment → Focuser) and, at the same time, remove the \"Autofocus after filter change\" trigger from your sequence template. With the trigger left in place NINA 3.2 refocuses on every filter change and ignores the offsets, so they do nothing; with it removed while offsets are still off, a filter change gets no refocus at all. NightFront cannot see your template; temperature and HFR triggers can stay.");
            }
        }
        else if (input.UseFilterOffsets == true)
        {
            if (!referenceKnown || uncommitted.Count > 0)
            {
                // Warns that enabling offsets before they are all committed moves the focuser by
                // unset amounts.
                note.Add(!referenceKnown
                    ? "\"Use filter offsets\" is ON but no reference filter from the profile is set, so no filter has a committed offset yet and NINA moves the focuser by a zero or stale amount on every filter change. Until they are committed, turn it off and keep the \"Autofocus after filter change\" trigger."
                    : "\"Use filter offsets\" is ON but " + string.Join(", ", uncommitted)
                         + " has no committed offset yet, so NINA moves the focuser by a zero or stale amount on every change to or from it. Until they are committed, turn it off and keep the \"Autofocus after filter change\" trigger.");
            }
            else
            {
                note.Add("Remove NINA's \"Autofocus after filter change\" trigger from your sequence template. In NINA 3.2 it ignores \"Use filter offsets\" and runs a fresh autofocus on every filter change, which overwrites each offset move, so with it in place filter offsets do nothing. NightFront cannot see your template; temperature and HFR triggers can stay.");
            }
        }
        else
        {
            // The setting could not be read, so this gives the order of steps without judging the
            // current state.
            note.Add("Keep NINA's \"Autofocus after filter change\" trigger in your sequence template until \"Use filter offsets\" is on and every filter has a committed offset; then remove it at the same time you turn \"Use filter offsets\" on. In NINA 3.2 the trigger ignores \"Use filter offsets\" and refocuses on every filter change, so the offsets do nothing while it is in place. NightFront cannot see your template or read that setting.");
        }

        // Null and empty names are dropped from the flagged autofocus filters.
        var flagged = (input.AutoFocusFlagged ?? Array.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).ToList();
        var flagList = string.Join(", ", flagged);
        // done needs both a known reference and no uncommitted filter.
        var done = referenceKnown && uncommitted.Count == 0;
        var keepReference = referenceKnown && flagged.Any(n => string.Equals(n, reference, StringComparison.Ordinal));
        // clear holds the flagged filters other than the reference; with no known reference every
        // flagged filter is in it.
        var clear = flagged.Where(n => !referenceKnown || !string.Equals(n, reference, StringComparison.Ordinal)).ToList();
        // True only when the reference is the sole flagged filter, which is the intended end
        // state.
        var doneKeeping = keepReference && clear.Count == 0;
        var toKeepFlagged = referenceKnown ? $"the reference filter {reference}" : "the reference filter";

        // Flag advice is given only while offsets are still being measured; once done, the closing
        // note covers the flag instead.
        if (flagged.Count > 0 && !done)
        {
            var swap = doneKeeping
                ? $"flag it again and turn \"Manage filter offsets\" off"
                : $"flag {toKeepFlagged} as the autofocus filter and turn \"Manage filter offsets\" off";
            if (input.UseFilterOffsets == true)
            {
                note.Add($"{flagList} is flagged as the autofocus filter. While \"Use filter offsets\" is on, NINA sends every autofocus through it, "
                         + "so the NightFront Filter Offsets instruction can measure no other filter and exits quietly. "
                         + $"To measure or re-check, unflag it, let the instruction bracket every filter, then {swap}.");
            }
            else if (input.UseFilterOffsets == false)
            {
                note.Add($"{flagList} is flagged as the autofocus filter. Unflag it until every filter has a committed offset: once "
                         + "\"Use filter offsets\" is on, NINA sends every autofocus through the flagged filter and the instruction can measure no other."
                         + (doneKeeping ? "" : $" Once they are, flag {toKeepFlagged} as the autofocus filter instead."));
            }
            else
            {
                note.Add($"{flagList} is flagged as the autofocus filter. Unflag it until every filter has a committed offset, so the instruction "
                         + $"can measure every filter, then {swap}. NightFront cannot read \"Use filter offsets\".");
            }
        }

        if (done)
        {
            // Off gives ", turn "Use filter offsets" on"; unknown makes it conditional; on adds
            // nothing.
            var turnOn = input.UseFilterOffsets != false ? (input.UseFilterOffsets == null ? ", turn \"Use filter offsets\" on if it is off" : string.Empty) : ", turn \"Use filter offsets\" on";
            // Names any other flagged filters that must be unflagged before the reference is
            // flagged.
            var interim = clear.Count > 0 ? $"unflag {string.Join(", ", clear)}, then " : string.Empty;
            note.Add(doneKeeping
                ? $"Every filter has an offset and {reference} is flagged, so you are done measuring: turn \"Manage filter offsets\" off{turnOn}. "
                  + $"Every few months, unflag {reference} and turn Manage back on to re-check the offsets, then flag {reference} and turn Manage off again."
                : $"Once every filter has an offset, turn \"Manage filter offsets\" off{turnOn} and, in NINA's "
                  + $"Options → Equipment → Filter Wheel, {interim}flag the reference filter {reference} as the autofocus filter. Every autofocus then runs "
                  + $"through {reference}, the filter with the most stars, and the offsets carry each filter. "
                  + $"Every few months, reverse that to re-check the offsets: unflag {reference}, turn Manage back on, let the instruction bracket, then flag {reference} and turn Manage off again.");
        }

        return note;
    }

    /// <summary>
    /// Converts a stored flag code into words, with the numeric limit when the step size is known.
    /// Unrecognised codes are shown as stored.
    /// </summary>
    private static string DescribeFlag(string flag, NightFrontFilterOffsetThresholds t)
    {
        return flag switch
        {
            "spread" => t.StepSizeKnown
                ? "scatter beyond " + NightFrontFilterOffsetsCommitRules.Steps(t.MaxSpreadSteps) + " steps"
                : "scatter too wide",
            "magnitude" => t.StepSizeKnown
                ? "offset beyond " + NightFrontFilterOffsetsCommitRules.Steps(t.MaxOffsetMagnitudeSteps) + " steps (one autofocus step)"
                : "offset too large",
            "unconfirmed-step" => "change awaiting three agreeing brackets",
            "max-increment" => t.MaxIncrement is { } m
                ? "offset beyond the focuser's Max increment (" + NightFrontFilterOffsetsCommitRules.Steps(m) + " steps)"
                : "offset beyond the focuser's Max increment",
            "step-size-unknown" => "Autofocus step size not set",
            _ => flag,
        };
    }

    /// <summary>
    /// Explains why one bracket was left out of the estimate. For example, OthersKept 1 reads "the
    /// other bracket" and 5 reads "the other 5".
    /// </summary>
    internal static string DescribeSetAside(NightFrontFilterOffsetSetAsideBracket s)
    {
        var when = s.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var others = s.OthersKept == 1 ? "the other bracket" : "the other " + s.OthersKept.ToString(CultureInfo.InvariantCulture);
        return $"Set aside: the bracket of {when} measured {Steps(s.OffsetSteps)}, "
               + $"{NightFrontFilterOffsetsCommitRules.Steps(s.DistanceSteps)} steps from the median ({Signed(s.MedianSteps)}) — "
               + $"more than the {NightFrontFilterOffsetsCommitRules.Steps(s.LimitSteps)}-step limit; "
               + $"the estimate uses {others}. It stays in the record.";
    }

    /// <summary>
    /// Rounds with Math.Round's default midpoint-to-even rule, so −2.5 gives −2 and 0.4 gives "+0".
    /// Negatives use the typographic minus sign (U+2212), not a hyphen.
    /// </summary>
    private static string Signed(double v)
    {
        var rounded = (long)Math.Round(v);
        return (rounded < 0 ? "−" : rounded > 0 ? "+" : "+") + Math.Abs(rounded).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, 12.6 reads "+13 steps".
    /// </summary>
    private static string Steps(double v) => Signed(v) + " steps";
}
