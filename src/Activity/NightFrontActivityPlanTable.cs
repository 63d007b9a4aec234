using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using NINA.Core.Utility;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.Container.ExecutionStrategy;
using NINA.Sequencer.Interfaces;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;

namespace RenvaLix.NINA.Nightfront.Activity
{
    /// <summary>
    /// The panel's plan table built from a plan item tree: each target's window and the frames
    /// it planned per filter. A target's window ends at the gate of its first TimeCondition;
    /// the next window begins there, and a target with no such condition leaves that end blank.
    /// </summary>
    public static class NightFrontActivityPlanTable
    {
        /// <summary>The whole window plan, targets in plan order.</summary>
        public static List<NightFrontActivityPlanTarget> From(
            IEnumerable<ISequenceItem> items, DateTime now)
        {
            // Each target starts at the previous target's handoff, and the first starts blank. For
            // example, with handoffs at 01:00 and 03:00, A runs "until 01:00" and B runs
            // 01:00–03:00. A target with no handoff makes the next start blank.
            var rows = new List<NightFrontActivityPlanTarget>();
            DateTimeOffset? nextStart = null;
            // Only deep-sky containers directly in the given items become rows. Null items yield
            // an empty table.
            foreach (var dso in (items ?? Enumerable.Empty<ISequenceItem>())
                     .OfType<IDeepSkyObjectContainer>())
            {
                var handoff = HandoffTime(dso, now);
                var (_, _, filters) = Frames(dso);
                rows.Add(new NightFrontActivityPlanTarget
                {
                    Name = NameOf(dso),
                    Start = nextStart,
                    End = handoff,
                    Filters = filters,
                });
                nextStart = handoff;
            }
            return rows;
        }

        public static string NameOf(IDeepSkyObjectContainer dso)
        {
            // A blank target name falls back to the container's own name.
            return string.IsNullOrWhiteSpace(dso?.Target?.TargetName)
                ? dso?.Name
                : dso.Target.TargetName;
        }

        /// <summary>The frames this target has captured and planned, in total and per filter.</summary>
        public static (int Completed, int Planned, List<NightFrontActivityFilterCount> Filters) Frames(
            IDeepSkyObjectContainer dso)
        {
            try
            {
                var filters = NightFrontCollectedRecorder.TrackerFor(dso, NameOf(dso)).FilterProgress();
                return (
                    filters.Sum(f => f.Capped),
                    filters.Sum(f => f.Planned),
                    filters);
            }
            catch (Exception)
            {
                // A target whose progress cannot be read shows zero frames, so one bad target does
                // not break the table.
                return (0, 0, new List<NightFrontActivityFilterCount>());
            }
        }

        /// <summary>The gate of the target's first TimeCondition: its handoff time.</summary>
        private static DateTimeOffset? HandoffTime(ISequenceContainer target, DateTime now)
        {
            try
            {
                var time = FirstTimeCondition(target);
                // A gate that yields no DateTime leaves the end blank.
                return time == null
                    ? (DateTimeOffset?)null
                    : NightFrontFillNight.GateInstant(time, now) is DateTime value
                        ? new DateTimeOffset(value)
                        : (DateTimeOffset?)null;
            }
            catch (Exception)
            {
                // A condition whose gate cannot be computed leaves the time blank.
                return null;
            }
        }

        private static TimeCondition FirstTimeCondition(ISequenceContainer container)
        {
            // The container's own conditions win. After that its child containers are searched
            // depth-first in item order.
            var own = (container as IConditionable)?.GetConditionsSnapshot()
                ?.OfType<TimeCondition>().FirstOrDefault();
            if (own != null)
            {
                return own;
            }

            foreach (var child in container.GetItemsSnapshot().OfType<ISequenceContainer>())
            {
                var nested = FirstTimeCondition(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }
    }
}
