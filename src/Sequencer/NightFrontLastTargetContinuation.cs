using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Guider;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.Utility.DateTimeProvider;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// Decides whether the last target of a sequence may keep imaging after it has finished,
/// and builds the container that does so.
/// </summary>
internal static class NightFrontLastTargetContinuation
{
    internal const string WhyNoTarget = "no target";
    internal const string WhyNotFinished = "it did not finish";
    internal const string WhyTransit = "a transit";
    internal const string WhyNoExposurePlan = "no exposure plan found";
    internal const string WhyBelowFloor = "below its altitude floor";
    internal const string WhyNoTimeForASub = "less than one sub left";

    internal static string WhyMoving(string kind) => (kind == "asteroid" ? "an asteroid" : "a " + kind);

    internal static string WhyEnclosingTime(DateTime? end)
        => (end is DateTime t ? "your sequence's time condition ends at " + t.ToString("HH:mm") : "your sequence's time condition has ended");

    /// <summary>
    /// Decides whether the last requested target can keep imaging and how long it may run.
    /// </summary>
    internal static NightFrontContinuationAttempt Prepare(
        System.Collections.Generic.IReadOnlyList<global::NINA.Sequencer.SequenceItem.ISequenceItem> children,
        System.DateTime now,
        System.DateTime nightEnd,
        System.Func<System.DateTime> gateClock,
        global::NINA.Sequencer.Container.ISequenceContainer enclosing = null)
    {
        // A null list reads as empty and returns WhyNoTarget. Only the last target among the
        // direct children is considered.
        var target = (children ?? System.Array.Empty<global::NINA.Sequencer.SequenceItem.ISequenceItem>())
            .OfType<global::NINA.Sequencer.Container.IDeepSkyObjectContainer>().LastOrDefault();
        if (target == null) return new NightFrontContinuationAttempt { Why = WhyNoTarget };

        string name = NameOf(target);
        NightFrontContinuationAttempt Not(string why) => new() { Target = target, TargetName = name, Why = why };

        // Only a target that has finished is continued.
        if (target.Status != global::NINA.Core.Enum.SequenceEntityStatus.FINISHED) return Not(WhyNotFinished);
        // Transit containers are never continued, even when finished.
        if (target is NightFrontTransitContainer) return Not(WhyTransit);

        // Moving targets are not continued.
        var moving = NightFrontWeatherHold.MovingKindOf(target, false);
        if (moving != null) return Not(WhyMoving(moving));

        var units = ReadExposurePlan(target, out var dithers);
        if (units.Count == 0) return Not(WhyNoExposurePlan);

        // Example: counts [3, 1, 2] give the order 0, 1, 2, 0, 2, 0.
        var order = CycleOrder(units.Select(u => u.Count).ToList());

        // A sub that would run past the night has no chance of completing.
        var longest = TimeSpan.FromSeconds(Math.Max(0, units[order[0]].Exposure.ExposureTime));
        if (now + longest > nightEnd)
        {
            // MaxValue is the bound here, so the earliest enclosing gate comes back unclipped by
            // the night end. That shows whether the sequence's own time condition is what ends the
            // night.
            var ends = EffectiveEnd(enclosing, now, DateTime.MaxValue);
            return Not(NightFrontFillNight.IsNightEndGate(ends, nightEnd) ? WhyEnclosingTime(ends) : WhyNoTimeForASub);
        }

        // ...nor past the sequence's own time conditions.
        var until = EffectiveEnd(enclosing, now, nightEnd);
        // The bound here is the earlier of the night end and every enclosing time gate.
        if (now + longest > until) return Not(WhyEnclosingTime(until));

        if (enclosing != null)
        {
            // An enclosing time condition that no longer passes has no further gate instant.
            var expired = ShutEnclosingGate(enclosing);
            // An expired condition is still reported by its gate instant when that instant can be
            // worked out.
            if (expired != null) return Not(WhyEnclosingTime(NightFrontFillNight.GateInstant(expired, now)));
        }

        var continuation = Build(target, units, order, dithers, until, gateClock);

        // Any other condition the continuation carries (such as an altitude floor) must pass now.
        bool Blocks(ISequenceCondition condition)
            => condition is not TimeCondition && condition is not LoopCondition
               && condition is SequenceCondition sequenceCondition && !sequenceCondition.Check(null, null);
        // Time and loop conditions are skipped because Build has already replaced them with the
        // night-end gate and a single pass. Whatever is left must pass now, or the continuation
        // would stop at once.
        var blocking = ((IConditionable)continuation).GetConditionsSnapshot().FirstOrDefault(Blocks);
        if (blocking != null) return Not(WhyBelowFloor);

        return new NightFrontContinuationAttempt { Target = target, TargetName = name, Continuation = continuation, Until = until };
    }

    /// <summary>
    /// The earliest gate among the enabled TimeConditions of the enclosing containers,
    /// bounded by the given night end.
    /// </summary>
    internal static DateTime EffectiveEnd(global::NINA.Sequencer.Container.ISequenceContainer enclosing, DateTime now, DateTime nightEnd)
    {
        var until = nightEnd;
        foreach (var condition in EnclosingTimeConditions(enclosing))
        {
            var gate = NightFrontFillNight.GateInstant(condition, now);
            if (gate is DateTime end && end < until) until = end;
        }
        return until;
    }

    /// <summary>
    /// The first enabled enclosing TimeCondition that no longer passes, or null when all pass.
    /// A condition whose check throws counts as not passing.
    /// </summary>
    internal static TimeCondition ShutEnclosingGate(ISequenceContainer enclosing)
    {
        foreach (var condition in EnclosingTimeConditions(enclosing))
        {
            bool passing;
            // The check runs without a container or next item, as at the moment of deciding.
            try { passing = condition.Check(null, null); }
            catch (Exception) { passing = false; }
            if (!passing) return condition;
        }
        return null;
    }

    private static IEnumerable<TimeCondition> EnclosingTimeConditions(ISequenceContainer enclosing)
    {
        // Walks up through every parent, so the time conditions of outer containers also bound the
        // end.
        for (var container = enclosing; container != null; container = container.Parent)
        {
            if (container is not IConditionable conditionable) continue;
            foreach (var condition in conditionable.GetConditionsSnapshot() ?? Enumerable.Empty<ISequenceCondition>())
            {
                // Disabled time conditions never gate the continuation.
                if (condition is TimeCondition time && time.Status != global::NINA.Core.Enum.SequenceEntityStatus.DISABLED) yield return time;
            }
        }
    }

    internal static string NameOf(IDeepSkyObjectContainer target)
        => string.IsNullOrWhiteSpace(target?.Name) ? target?.Target?.TargetName : target.Name;

    /// <summary>
    /// Collects the sub-exposures in the target's children in order, each with the filter and
    /// readout mode in effect, so the continuation cycles the same plan the target was written
    /// with. Nested containers are walked with their own loop count; a target container inside
    /// is not descended into.
    /// </summary>
    internal static List<NightFrontContinuationUnit> ReadExposurePlan(global::NINA.Sequencer.Container.ISequenceContainer target, out bool dithers)
    {
        var units = new List<NightFrontContinuationUnit>();
        SwitchFilter filter = null;
        SetReadoutMode readout = null;
        var dithered = false;

        // A nested container counts with its own LoopCondition's iterations, or the count
        // passed down when it has none.
        void Walk(global::NINA.Sequencer.Container.ISequenceContainer container, int count, bool isTarget)
        {
            foreach (var child in container.GetItemsSnapshot())
            {
                switch (child)
                {
                    case SwitchFilter sf: filter = sf; break;
                    case SetReadoutMode srm: readout = srm; break;
                    case Dither: dithered = true; break;
                    case TakeExposure te: Accumulate(te, count); break;
                    // A target container nested inside is neither counted nor walked into.
                    case IDeepSkyObjectContainer: break; // a continuation names the target, never descends into it
                    case ISequenceContainer nested:
                        // A nested loop's iteration count replaces the count passed down; it is
                        // not multiplied by it. A negative count is clamped to 0, and Accumulate
                        // then drops those exposures.
                        Walk(nested, Math.Max((nested as IConditionable)?.GetConditionsSnapshot()?.OfType<LoopCondition>().FirstOrDefault()?.Iterations ?? count, 0), false);
                        break;
                }
            }
        }

        void Accumulate(TakeExposure exposure, int count)
        {
            // A container looped zero times adds nothing, so no unit is ever created with a count
            // of 0.
            if (count <= 0) return;
            // Subs that match on filter name, exposure settings and readout mode are merged into
            // one unit, so the same filter met twice adds to a single count. Two units without a
            // filter count as the same filter.
            var existing = units.FirstOrDefault(u => SameUnit(u, filter, exposure, readout));
            if (existing != null) { existing.Count += count; return; }
            units.Add(new NightFrontContinuationUnit { Filter = filter, Exposure = exposure, Readout = readout, Count = count });
        }

        Walk(target, 1, isTarget: true);
        dithers = dithered;
        return units;
    }

    private static bool SameUnit(NightFrontContinuationUnit unit, SwitchFilter filter, TakeExposure exposure, SetReadoutMode readout)
        => string.Equals(unit.Filter?.Filter?.Name, filter?.Filter?.Name, StringComparison.OrdinalIgnoreCase)
           && unit.Exposure.ExposureTime == exposure.ExposureTime
           && unit.Exposure.Gain == exposure.Gain
           && unit.Exposure.Offset == exposure.Offset
           && unit.Exposure.Binning?.X == exposure.Binning?.X
           && unit.Exposure.Binning?.Y == exposure.Binning?.Y
           && string.Equals(unit.Exposure.ImageType, exposure.ImageType, StringComparison.OrdinalIgnoreCase)
           && unit.Readout?.Mode == readout?.Mode;

    /// <summary>
    /// Round-robin: one sub of each still-needed unit per pass, dropping units as they run out,
    /// rather than finishing one filter's whole run before starting the next.
    /// </summary>
    internal static List<int> CycleOrder(IReadOnlyList<int> counts)
    {
        var order = new List<int>();
        // An empty list has no passes and gives an empty order.
        var longest = counts.Count == 0 ? 0 : counts.Max();
        for (var pass = 0; pass < longest; pass++)
        {
            for (var i = 0; i < counts.Count; i++)
            {
                if (pass < counts[i]) order.Add(i);
            }
        }
        return order;
    }

    private static IDeepSkyObjectContainer Build(
        IDeepSkyObjectContainer target,
        IReadOnlyList<NightFrontContinuationUnit> units,
        IReadOnlyList<int> order,
        bool dithers,
        DateTime nightEnd,
        Func<DateTime> gateClock)
    {
        // A dither is added once per cycle, and only when the source dithered at all.
        var dither = dithers ? FindFirst<Dither>(target) : null;

        // The target is cloned so its coordinates and settings carry over; its time and loop
        // conditions are replaced by the night-end gate and a single pass.
        var appended = (IDeepSkyObjectContainer)((ICloneable)target).Clone();
        NightFrontJsonImporter.AdoptTargetId(target, appended);
        var gate = NightEndGate(target, nightEnd, gateClock);

        var wrapper = (IConditionable)appended;
        // The conditions are copied before removal so the collection is not changed while it is
        // being read.
        foreach (var condition in wrapper.GetConditionsSnapshot().ToList())
        {
            if (condition is TimeCondition or LoopCondition) wrapper.Remove(condition);
        }
        wrapper.Add(gate);
        wrapper.Add(new LoopCondition { Iterations = 1 });

        // Non-imaging children are kept in place; the imaging items are replaced by one cycle
        // at the position of the first of them.
        var preserved = new List<global::NINA.Sequencer.SequenceItem.ISequenceItem>();
        var firstImaging = -1;
        // Every child is removed, and the non-imaging ones are added back later in their original
        // order around the new cycle.
        foreach (var child in appended.GetItemsSnapshot().ToList())
        {
            if (IsImaging(child))
            {
                // Records the position in the preserved list where the cycle goes, so the kept
                // items before and after it stay in place.
                if (firstImaging < 0) firstImaging = preserved.Count;
            }
            else
            {
                preserved.Add(child);
            }
            appended.Remove(child);
        }
        // With no imaging items at all, the cycle is placed after everything that was kept.
        if (firstImaging < 0) firstImaging = preserved.Count;

        // The cycle carries its own copy of the gate. Each sub is preceded by its filter switch,
        // and by its readout mode whenever that changes.
        var cycle = new global::NINA.Sequencer.Container.SequentialContainer { Name = "Targets_For_Tonight" };
        // The cycle gets a clone so it does not share one condition instance with the outer
        // container.
        cycle.Add((global::NINA.Sequencer.Conditions.ISequenceCondition)gate.Clone());

        // Holds the last readout mode added. A readout step is added only when the mode changes,
        // so the first unit that has a readout always gets one.
        short? readout = null;
        foreach (var index in order)
        {
            var unit = units[index];
            if (unit.Readout is { } mode && readout != mode.Mode)
            {
                cycle.Add((global::NINA.Sequencer.SequenceItem.ISequenceItem)unit.Readout.Clone());
                readout = mode.Mode;
            }
            // The filter switch is repeated before every sub, even when the filter has not
            // changed, so each sub starts on its own filter.
            if (unit.Filter is { } swap) cycle.Add((global::NINA.Sequencer.SequenceItem.ISequenceItem)swap.Clone());
            cycle.Add((global::NINA.Sequencer.SequenceItem.ISequenceItem)unit.Exposure.Clone());
        }
        // Only one dither is added, at the end of the whole cycle.
        if (dither is not null) cycle.Add((global::NINA.Sequencer.SequenceItem.ISequenceItem)dither.Clone());
        NightFrontFailingPassTrigger.GuardIfImagingLoop(cycle);

        for (var i = 0; i < preserved.Count; i++)
        {
            if (i == firstImaging) appended.Add(cycle);
            appended.Add(preserved[i]);
        }
        // Covers the case where the cycle belongs after the last preserved item, which the loop
        // above never reaches.
        if (firstImaging >= preserved.Count) appended.Add(cycle);

        return appended;
    }

    private static bool IsImaging(global::NINA.Sequencer.SequenceItem.ISequenceItem item)
    {
        // Steps that set up a sub count as imaging too, so they are removed and then emitted again
        // inside the cycle.
        if (item is TakeExposure or SwitchFilter or Dither or SetReadoutMode) return true;
        // A nested container counts as imaging only if it holds an exposure somewhere. A nested
        // target container never counts.
        return item is ISequenceContainer nested && item is not IDeepSkyObjectContainer
               && FindFirst<TakeExposure>(nested) != null;
    }

    private static T FindFirst<T>(global::NINA.Sequencer.Container.ISequenceContainer container) where T : class, global::NINA.Sequencer.SequenceItem.ISequenceItem
    {
        foreach (var child in container.GetItemsSnapshot())
        {
            if (child is T hit) return hit;
            // The search is depth-first, so the first match in item order wins even when it lies
            // deep inside a nested container.
            if (child is ISequenceContainer nested && FindFirst<T>(nested) is { } inner) return inner;
        }
        return null;
    }

    /// <summary>
    /// The gate that ends the continuation at the given time. It reuses the providers of the
    /// first TimeCondition found in the target, preferring a fixed-time provider.
    /// </summary>
    private static NightFrontDatedTimeCondition NightEndGate(ISequenceContainer target, DateTime nightEnd, Func<DateTime> gateClock)
    {
        // Searches the target's own conditions first, then those of its nested containers in
        // depth-first order.
        var existing = TimeConditionsIn(target).FirstOrDefault();
        var providersInUse = existing?.DateTimeProviders;
        // Falls back to the selected provider when none of the listed providers is a TimeProvider.
        // The result may still be null.
        var localProvider = providersInUse?.FirstOrDefault(p => p is global::NINA.Sequencer.Utility.DateTimeProvider.TimeProvider)
            ?? (existing?.SelectedProvider as global::NINA.Sequencer.Utility.DateTimeProvider.TimeProvider);

        // The gate reads the given clock, in UTC.
        var condition = new NightFrontDatedTimeCondition(providersInUse, localProvider)
        {
            UntilUtc = RenvaLix.NINA.Nightfront.Import.NightFrontUtc.AsUtc(nightEnd),
            MarksMovingChunk = false,
            UtcNow = () => RenvaLix.NINA.Nightfront.Import.NightFrontUtc.AsUtc(gateClock())
        };
        // The time fields are set in local time. A Local or Unspecified night end is taken as
        // already local.
        var local = nightEnd.Kind == DateTimeKind.Utc ? nightEnd.ToLocalTime() : nightEnd;
        condition.Hours = local.Hour;
        condition.Minutes = local.Minute;
        condition.Seconds = local.Second;
        return condition;
    }

    private static IEnumerable<TimeCondition> TimeConditionsIn(global::NINA.Sequencer.Container.ISequenceContainer container)
    {
        if (container is IConditionable conditionable)
        {
            foreach (var condition in conditionable.GetConditionsSnapshot().OfType<TimeCondition>())
                yield return condition;
        }
        foreach (var child in container.GetItemsSnapshot().OfType<ISequenceContainer>())
        {
            foreach (var condition in TimeConditionsIn(child)) yield return condition;
        }
    }
}
