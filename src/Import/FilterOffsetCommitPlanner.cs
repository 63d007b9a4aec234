using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>The pure decisions behind applying filter focus offsets: when a commit may proceed, what it
/// writes, what an undo writes, and how the commit history reads against the live offsets.</summary>
public static class NightFrontFilterOffsetsCommitRules {
  public const string ConfirmedGroupNote = "confirmed parfocal group";
  public const string WithinToleranceNote = "zero within the focus tolerance";

  public const string TriggerOnReference = "on-reference";
  public const string TriggerAfterAutoFocus = "after-autofocus";

  /// <summary>The timing guard behind a commit (null means it may proceed): never while the wheel is
  /// moving, and only while the wheel sits on the reference filter, or on the filter of an autofocus
  /// that ended within AutoFocusFreshness.</summary>
  public static string? TimingRefusal(string referenceFilter, string? wheelFilter, bool wheelMoving, NightFrontFilterOffsetTrigger? trigger, DateTime nowUtc) {
    if (wheelMoving)
      return "the filter wheel is moving";
    if (string.IsNullOrEmpty(wheelFilter))
      return "the filter wheel reports no current filter";
    // The reference filter always passes, whatever the trigger, once the wheel is still and
    // reports a filter.
    if (SameFilter(wheelFilter, referenceFilter))
      return null;
    if (trigger is { Kind: NightFrontFilterOffsetTriggerKind.AfterAutoFocus }) {
      // An after-autofocus trigger only helps when the wheel sits on the very filter that
      // autofocus used; any other filter is refused.
      if (!SameFilter(wheelFilter, trigger.AutoFocusFilter))
        return $"the wheel is on {wheelFilter}, not on {referenceFilter} or on the autofocus filter {trigger.AutoFocusFilter}";
      var age = nowUtc - trigger.AutoFocusEndedUtc;
      // A negative age, from an autofocus end later than now, is refused as well as one older than
      // AutoFocusFreshness, so clock skew cannot pass as fresh.
      if (age < TimeSpan.Zero || age > AutoFocusFreshness)
        return $"the autofocus through {wheelFilter} is no longer fresh";
      return null;
    }
    return $"the wheel is on {wheelFilter}, not on {referenceFilter}";
  }

  /// <summary>The trigger name a commit records: on-reference when the wheel is on the reference
  /// filter, after-autofocus otherwise.</summary>
  public static string TriggerName(string referenceFilter, string wheelFilter) =>
    SameFilter(wheelFilter, referenceFilter) ? TriggerOnReference : TriggerAfterAutoFocus;

  /// <summary>True when the filter is its anchor filter and that anchor is not the reference, unless
  /// the wheel sits on the anchor behind an after-autofocus trigger through it.</summary>
  public static bool HeldByAnchor(string filter, string? anchorFilter, string referenceFilter, string? wheelFilter, NightFrontFilterOffsetTrigger? trigger) =>
    !string.IsNullOrEmpty(anchorFilter)
    && !SameFilter(anchorFilter, referenceFilter)
    && SameFilter(filter, anchorFilter)
    && (trigger is not { Kind: NightFrontFilterOffsetTriggerKind.AfterAutoFocus } || !SameFilter(trigger.AutoFocusFilter, anchorFilter) || !SameFilter(wheelFilter, anchorFilter));

  /// <summary>Each live filter's offset relative to the reference filter's live offset, for the
  /// filters a landed commit named and for the filters whose offset is set and differs from the
  /// reference's. Empty when the reference filter is not in the live list.</summary>
  public static Dictionary<string, double> CommittedRelative(IReadOnlyList<NightFrontLiveFilter> live, string referenceFilter, IEnumerable<NightFrontFilterOffsetCommit>? history) {
    var committed = new Dictionary<string, double>(StringComparer.Ordinal);
    var reference = Find(live, referenceFilter);
    if (reference is null)
      return committed;
    // Null history and null entry lists are treated as empty so a partly written history still
    // reconciles.
    var landedFilters = (history ?? Enumerable.Empty<NightFrontFilterOffsetCommit>())
      .Where(NightFrontFilterOffsetsStore.Landed)
      .SelectMany(c => c.Entries ?? new List<NightFrontFilterOffsetCommitEntry>())
      .Where(e => e?.Filter is not null)
      .Select(e => e.Filter)
      .ToHashSet(StringComparer.Ordinal);
    foreach (var filter in live.Where(f => f?.Name is not null && !SameFilter(f.Name, referenceFilter)))
      if (!committed.ContainsKey(filter.Name) && (landedFilters.Contains(filter.Name) || filter.FocusOffset != reference.FocusOffset && filter.FocusOffset != 0))
        committed[filter.Name] = (double)filter.FocusOffset - reference.FocusOffset;
    return committed;
  }

  /// <summary>The timestamp of the latest landed restore for each filter a restore names.</summary>
  public static Dictionary<string, DateTime> LatestRestoreUtc(IEnumerable<NightFrontFilterOffsetCommit>? history) {
    var restored = new Dictionary<string, DateTime>(StringComparer.Ordinal);
    foreach (var commit in (history ?? Enumerable.Empty<NightFrontFilterOffsetCommit>()).Where(c => NightFrontFilterOffsetsStore.Landed(c) && c.Kind == "restore"))
      foreach (var entry in commit.Entries.Where(e => e?.Filter is not null))
        if (!restored.TryGetValue(entry.Filter, out var at) || commit.TimestampUtc > at)
          restored[entry.Filter] = commit.TimestampUtc;
    return restored;
  }

  /// <summary>The autofocus runs an estimate is built from: runs on the reference filter and runs
  /// without a filter always, any other run only when it was taken after its filter's latest
  /// restore.</summary>
  public static List<NightFrontAutoFocusRun> RunsForAutoCommit(IEnumerable<NightFrontAutoFocusRun> runs, string referenceFilter, IEnumerable<NightFrontFilterOffsetCommit>? history) {
    var restored = LatestRestoreUtc(history);
    return (runs ?? Enumerable.Empty<NightFrontAutoFocusRun>())
      .Where(r => r is not null)
      .Where(r => SameFilter(r.Filter, referenceFilter) || r.Filter is null || !restored.TryGetValue(r.Filter, out var at) || r.TimestampUtc > at)
      .ToList();
  }

  /// <summary>Evaluates the estimates into a commit plan: an entry for every ready estimate whose
  /// target differs from the live offset, or that the focus tolerance or a parfocal group decides for a
  /// filter with no committed relation yet. Null when the reference filter is not in the live
  /// list.</summary>
  public static NightFrontFilterOffsetCommitPlan? PlanCommit(IEnumerable<NightFrontAutoFocusRun> runs, IReadOnlyList<NightFrontFilterOffsetCommit> history, IReadOnlyList<NightFrontLiveFilter> live, string referenceFilter, DateTime nowUtc, NightFrontFilterOffsetThresholds thresholds, IReadOnlyList<NightFrontParfocalMember>? groups = null) {
    var reference = Find(live, referenceFilter);
    if (reference is null)
      return null;
    var committed = CommittedRelative(live, referenceFilter, history);
    var allRuns = (runs ?? Enumerable.Empty<NightFrontAutoFocusRun>()).ToList();
    // Tolerances are taken from every run, while the estimate uses only the runs RunsForAutoCommit
    // keeps, so a restore narrows the measurements but not the tolerance.
    var tolerances = NightFrontFocusTolerances.PerFilter(allRuns, nowUtc);
    var estimation = NightFrontFilterOffsetsEstimator.EstimateWithGroups(RunsForAutoCommit(allRuns, referenceFilter, history), referenceFilter, nowUtc, committed, thresholds, groups, tolerances);
    var estimates = estimation.Estimates;
    var entries = new List<NightFrontFilterOffsetCommitEntry>();
    foreach (var estimate in estimates.Values.OrderBy(e => e.Filter, StringComparer.Ordinal))
      if (estimate.Status == NightFrontFilterOffsetStatus.Ready && estimate.Offset is { } offset && estimate.ValueToCommit is { } move) {
        var filter = Find(live, estimate.Filter);
        // The reference never receives an entry, even when it has a ready estimate, since every
        // target is relative to it.
        if (filter is null || SameFilter(filter.Name, referenceFilter))
          continue;
        // Rounding is away from zero in long arithmetic: a move of -12.5 becomes -13, and with a
        // reference at 100 the target is 87. The range check below keeps the cast to int exact; a
        // target outside int is silently dropped rather than clamped.
        var target = reference.FocusOffset + (long)Math.Round(move, MidpointRounding.AwayFromZero);
        if (target is >= int.MinValue and <= int.MaxValue) {
          // An unchanged value is still written when the focus tolerance or a parfocal group decides a
          // filter that has no committed relation yet.
          var zeroed = estimate.ToleranceRule == NightFrontToleranceRule.Zeroed;
          // A parfocal group or a tolerance zero only counts as new for a filter with no committed
          // relation; once committed, an unchanged target writes nothing, so repeated evaluations
          // do not stack identical commits.
          var newlyDecided = estimate.ParfocalGroup is not null && !committed.ContainsKey(filter.Name) || zeroed && !committed.ContainsKey(filter.Name);
          if (target != filter.FocusOffset || newlyDecided)
            entries.Add(new NightFrontFilterOffsetCommitEntry {
              // The two notes name the tolerance's own decisions (a zero from the focus tolerance, a
              // confirmation across a parfocal group); any other entry carries no note.
              Note = zeroed ? WithinToleranceNote : target == filter.FocusOffset ? ConfirmedGroupNote : null,
              Filter = filter.Name,
              OldFocusOffset = filter.FocusOffset,
              NewFocusOffset = (int)target,
              EstimateSteps = offset,
              SpreadSigma = estimate.SpreadSigma,
              ConfirmedChange = estimate.ConfirmedChange,
              // The points the offset actually stood on: BracketsUsed is what survived the
              // set-asides, so the stored measurements match the offset stored beside them.
              Measurements = estimate.BracketsUsed.Select(b => new NightFrontFilterOffsetMeasurement {
                TimestampUtc = b.X.TimestampUtc,
                OffsetSteps = b.Offset,
                ReferenceBeforeUtc = b.Before.TimestampUtc,
                ReferenceAfterUtc = b.After.TimestampUtc,
                SessionId = b.X.SessionId,
              }).ToList(),
            });
        }
      }
    // The null-forgiving Name is covered by Find, which only matches a non-null name against a
    // non-null referenceFilter.
    return new NightFrontFilterOffsetCommitPlan { ReferenceFilter = reference.Name!, ReferenceFocusOffset = reference.FocusOffset, Estimates = estimates, Committed = committed, Entries = entries, Groups = estimation.Groups, Tolerances = tolerances };
  }

  /// <summary>The move an undo writes: each entry's old offset, shifted by how far the reference
  /// filter's live offset moved since the commit, for every filter that does not already read it. The
  /// reference is never moved. Null when the reference filter is not in the live list.</summary>
  public static List<NightFrontFilterOffsetCommitEntry>? PlanRestore(NightFrontFilterOffsetCommit target, IReadOnlyList<NightFrontLiveFilter> live) {
    var reference = Find(live, target?.ReferenceFilter);
    if (reference is null)
      return null;
    var entries = new List<NightFrontFilterOffsetCommitEntry>();
    foreach (var entry in target.Entries.Where(e => e?.Filter is not null)) {
      var filter = Find(live, entry.Filter);
      if (filter is null || SameFilter(filter.Name, target.ReferenceFilter))
        continue;
      // The reference's current offset plus the old offset's distance from the reference at commit
      // time (in long arithmetic, so an extreme old offset cannot overflow).
      var offset = (long)reference.FocusOffset + entry.OldFocusOffset - target.ReferenceFocusOffset;
      // An undo that would leave the int range skips that filter instead of failing the whole
      // restore.
      if (offset is < int.MinValue or > int.MaxValue)
        continue;
      // A filter already at the computed value gets no entry, so an undo of an undo, or a repeated
      // undo, can produce an empty list.
      if (offset != filter.FocusOffset)
        entries.Add(new NightFrontFilterOffsetCommitEntry { Filter = filter.Name, OldFocusOffset = filter.FocusOffset, NewFocusOffset = (int)offset });
    }
    return entries;
  }

  /// <summary>Each pending or applied commit's verdict from the live filters, newest first, judging each
  /// filter only by the newest pending, applied or landed commit that names it: verified when every
  /// filter left to judge reads its new offset, not-persisted when every one reads its old offset,
  /// changed-externally otherwise. A commit with no filter left to judge is superseded when applied
  /// and not-persisted when pending.</summary>
  public static Dictionary<string, string> Reconcile(IReadOnlyList<NightFrontFilterOffsetCommit> history, IReadOnlyList<NightFrontLiveFilter> live) {
    var verdicts = new Dictionary<string, string>(StringComparer.Ordinal);
    var judged = new HashSet<string>(StringComparer.Ordinal);
    foreach (var commit in (history ?? Array.Empty<NightFrontFilterOffsetCommit>()).Where(c => c?.Id is not null).OrderByDescending(c => c.TimestampUtc)) {
      var settling = commit.State == "pending" || commit.State == "applied";
      // Only filters not yet claimed by a newer commit are judged here; because history is walked
      // newest first, an older commit never overrides a newer one's reading of a filter.
      var toJudge = commit.Entries.Where(e => e?.Filter is not null && !judged.Contains(e.Filter)).ToList();
      if (settling) {
        string verdict;
        // With nothing left to judge, an applied commit has been overwritten by newer ones, while
        // a pending one never showed its values.
        if (toJudge.Count == 0)
          verdict = commit.State == "applied" ? "superseded" : "not-persisted";
        else {
          // A filter missing from the live list yields null, which equals neither its new nor its
          // old offset, so such a commit reads changed-externally.
          var states = toJudge.Select(e => Find(live, e.Filter)?.FocusOffset).ToList();
          if (states.Zip(toJudge, (v, e) => v == e.NewFocusOffset).All(x => x))
            verdict = "verified";
          else if (states.Zip(toJudge, (v, e) => v == e.OldFocusOffset).All(x => x))
            verdict = "not-persisted";
          else
            verdict = "changed-externally";
        }
        verdicts[commit.Id] = verdict;
      }
      // Landed commits claim their filters too, without getting a verdict, so a pending or applied
      // commit older than a landed one is not judged on filters the landed one has since
      // rewritten.
      if (settling || NightFrontFilterOffsetsStore.Landed(commit))
        foreach (var entry in commit.Entries.Where(e => e?.Filter is not null))
          judged.Add(entry.Filter);
    }
    return verdicts;
  }

  /// <summary>One estimate as a status row.</summary>
  public static NightFrontFilterOffsetFilterStatus StatusRow(NightFrontFilterOffsetEstimate estimate, string referenceFilter, DateTime nowUtc) {
    string code;
    switch (estimate.Status) {
      case NightFrontFilterOffsetStatus.Ready: code = "ready"; break;
      case NightFrontFilterOffsetStatus.Flagged: code = "flagged"; break;
      default: code = "insufficient"; break;
    }
    return new NightFrontFilterOffsetFilterStatus {
      Filter = estimate.Filter,
      ReferenceFilter = referenceFilter,
      Status = code,
      OffsetSteps = estimate.Offset,
      SpreadSigma = estimate.SpreadSigma,
      BracketsUsed = estimate.BracketsUsed.Count,
      BracketsInWindow = estimate.BracketsInWindow,
      ConfirmedChange = estimate.ConfirmedChange,
      Flags = estimate.Flags.Select(FlagName).ToList(),
      SetAside = estimate.SetAside.Select(s => new NightFrontFilterOffsetSetAsideBracket {
        TimestampUtc = s.Bracket.X.TimestampUtc,
        OffsetSteps = s.Bracket.Offset,
        MedianSteps = s.MedianSteps,
        DistanceSteps = s.DistanceSteps,
        LimitSteps = s.LimitSteps,
        OthersKept = estimate.BracketsUsed.Count,
      }).ToList(),
      ParfocalGroup = estimate.ParfocalGroup,
      FocusToleranceSteps = Finite(estimate.FocusToleranceSteps),
      ToleranceNoiseSteps = Finite(estimate.ToleranceNoiseSteps),
      ToleranceRule = ToleranceRuleName(estimate.ToleranceRule),
      EvaluatedUtc = nowUtc,
    };
  }

  /// <summary>One parfocal group as a status row. Non-finite numbers become null.</summary>
  public static NightFrontFilterOffsetGroupStatus GroupStatusRow(NightFrontParfocalGroupJudgment group, DateTime nowUtc) =>
    new() {
      Group = group.Group,
      Members = group.Members.ToList(),
      ReferenceFilter = group.ReferenceFilter,
      HoldsReference = group.HoldsReference,
      Confirmed = group.Confirmed,
      Verdict = VerdictName(group.Verdict),
      ToleranceSteps = Finite(group.ToleranceSteps),
      ToleranceFocusSteps = Finite(group.ToleranceFocusSteps),
      SigmaSteps = Finite(group.SigmaSteps),
      LargestBoundSteps = Finite(group.LargestBoundSteps),
      WorstFilter = group.WorstFilter,
      WorstOther = group.WorstOther,
      WorstDifferenceSteps = Finite(group.WorstDifferenceSteps),
      MissingFilter = group.MissingFilter,
      OffsetSteps = Finite(group.OffsetSteps),
      EvaluatedUtc = nowUtc,
    };

  public static string VerdictName(NightFrontParfocalVerdict verdict) => verdict switch {
    NightFrontParfocalVerdict.Confirmed => "confirmed",
    NightFrontParfocalVerdict.StepSizeUnknown => "step-size-unknown",
    NightFrontParfocalVerdict.TooFewMembers => "too-few-members",
    NightFrontParfocalVerdict.MemberWithoutBrackets => "member-without-brackets",
    NightFrontParfocalVerdict.PairOutsideTolerance => "pair-outside-tolerance",
    _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null),
  };

  public static string? ToleranceRuleName(NightFrontToleranceRule rule) => rule switch {
    NightFrontToleranceRule.None => null,
    NightFrontToleranceRule.Zeroed => "zeroed",
    NightFrontToleranceRule.Held => "held",
    _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, null),
  };

  /// <summary>
  /// NaN and infinities become null so the status rows carry no non-finite numbers.
  /// </summary>
  static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;

  public static string FlagName(NightFrontFilterOffsetFlag flag) => flag switch {
    NightFrontFilterOffsetFlag.Spread => "spread",
    NightFrontFilterOffsetFlag.Magnitude => "magnitude",
    NightFrontFilterOffsetFlag.UnconfirmedStep => "unconfirmed-step",
    NightFrontFilterOffsetFlag.ExceedsMaxIncrement => "max-increment",
    NightFrontFilterOffsetFlag.StepSizeUnknown => "step-size-unknown",
    _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, null),
  };

  /// <summary>Each flag spelled out with the numbers that raised it and the limits it failed.</summary>
  public static string DescribeFlag(NightFrontFilterOffsetFlag flag, NightFrontFilterOffsetEstimate estimate, double? committed, NightFrontFilterOffsetThresholds thresholds) =>
    flag switch {
      NightFrontFilterOffsetFlag.Spread => $"its {estimate.BracketsUsed.Count} measurements scatter by {Steps(estimate.SpreadSigma)} steps (limit {Steps(thresholds.MaxSpreadSteps)}, a quarter of the {Steps(thresholds.AutoFocusStepSize)}-step autofocus step size)",
      NightFrontFilterOffsetFlag.Magnitude => $"{Steps(estimate.Offset)} steps is beyond the {Steps(thresholds.MaxOffsetMagnitudeSteps)}-step limit (one autofocus step)",
      NightFrontFilterOffsetFlag.UnconfirmedStep => $"{Steps(estimate.Offset)} steps would move the committed {Steps(committed)} by more than {Steps(thresholds.MaxUnconfirmedStepSteps)} (a quarter of the autofocus step size) without {thresholds.ConfirmingBrackets} consecutive measurements agreeing",
      NightFrontFilterOffsetFlag.ExceedsMaxIncrement => $"{Steps(estimate.Offset)} steps is beyond the focuser's Max increment of {Steps(thresholds.MaxIncrement)} (NINA's Equipment › Focuser)",
      NightFrontFilterOffsetFlag.StepSizeUnknown => "NINA's Autofocus step size (Options › Autofocus) is not set, and every limit is a share of it",
      _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, null),
    };

  /// <summary>
  /// Invariant culture keeps the digits free of locale separators; a missing or non-finite value
  /// prints as a question mark.
  /// </summary>
  public static string Steps(double? value) => value is { } v && double.IsFinite(v) ? Math.Round(v, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "?";

  internal static NightFrontLiveFilter? Find(IReadOnlyList<NightFrontLiveFilter> live, string? name) =>
    name is null ? null : live?.FirstOrDefault(f => f is not null && SameFilter(f.Name, name));

  internal static bool SameFilter(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

  /// <summary>
  /// How long after an autofocus ends a commit may still run on that autofocus's filter instead of
  /// the reference.
  /// </summary>
  public static readonly TimeSpan AutoFocusFreshness = TimeSpan.FromMinutes(2);
}

/// <summary>The outcome of a commit, with its message and the commit written, if any.</summary>
public sealed class NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome outcome, string? message, NightFrontFilterOffsetCommit? commit = null) {
  public NightFrontFilterOffsetCommitOutcome Outcome { get; } = outcome;
  public string? Message { get; } = message;

  public NightFrontFilterOffsetCommit? Commit { get; } = commit;
}
