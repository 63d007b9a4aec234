using System.Linq;
using NINA.Core.Enum;
using NINA.Sequencer.Container;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// Which moving visit a STOP-NOW choice must STOP. Reads the sequence tree and nothing else.
/// </summary>
internal static class NightFrontMovingVisits
{
    /// <summary>
    /// Bounds both the walk up the parent links and the search down the tree, so a cycle or a very
    /// deep tree cannot loop forever or overflow the stack.
    /// </summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// The moving visit a STOP-NOW choice must STOP, or null when nothing moving is under way.
    /// A running moving item anywhere in the tree answers first. Otherwise, when the container
    /// is the plan and the plan is running (or the request comes from inside the plan), the
    /// chunk boundary decides - see <see cref="FindAtChunkBoundary"/>.
    /// </summary>
    public static NightFrontMovingVisit FindUnderWay(ISequenceItem? container, bool requestInsidePlan)
    {
        if (container is null)
            return null;
        // A running moving item anywhere in the tree wins over the plan's own boundary reasoning,
        // even when the container passed in is not the plan.
        var running = FindRunning(container);
        if (running is not null)
            return running;
        if (container is not NightFrontContainer plan)
            return null;
        // Outside the plan, a plan that is not running has no boundary worth stopping at; a
        // request from inside the plan still looks, because there the plan is known to be
        // executing.
        if (!requestInsidePlan && plan.Status != SequenceEntityStatus.RUNNING)
            return null;
        return FindAtChunkBoundary(plan);
    }

    /// <summary>
    /// Is <paramref name="item"/> under <paramref name="plan"/>, by the parent links?
    /// </summary>
    public static bool IsInsidePlan(ISequenceItem? item, ISequenceItem plan)
    {
        if (item is null || plan is null)
            return false;
        var parent = item.Parent;
        // Stops silently after MaxDepth parents, so an item buried deeper than that reads as
        // outside the plan.
        for (var depth = 0; parent is not null && depth < MaxDepth; parent = parent.Parent, depth++)
        {
            if (ReferenceEquals(parent, plan))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Walks up to the root of the tree and searches down from there for a running moving
    /// item. A depth ceiling ends the walk on a tree with something wrong in it.
    /// </summary>
    private static NightFrontMovingVisit FindRunning(ISequenceItem anywhere)
    {
        var item = anywhere;
        // Stops at MaxDepth steps, so on a looped parent chain the search starts from whatever
        // item the walk reached, not a true root.
        for (var depth = 0; item.Parent is not null && depth < MaxDepth; depth++)
            item = item.Parent;
        return FindRunningBelow(item, depth: 0);
    }

    private static NightFrontMovingVisit FindRunningBelow(ISequenceItem item, int depth)
    {
        if (item is null || depth > MaxDepth)
            return null;
        // Only a RUNNING item can answer here; its children are still searched when it is not a
        // moving item, so a running container passes the question down.
        if (item.Status == SequenceEntityStatus.RUNNING)
        {
            var movingKind = NightFrontWeatherHold.MovingKindOf(item, false);
            if (movingKind is not null)
                return new NightFrontMovingVisit(NameOf(item), movingKind);
        }
        if (item is not ISequenceContainer container)
            return null;
        // A snapshot is read, not the live list, so the tree may change while it is walked; a null
        // snapshot counts as no children.
        var children = container.GetItemsSnapshot();
        foreach (var child in children ?? Enumerable.Empty<ISequenceItem>())
        {
            var visit = FindRunningBelow(child, depth + 1);
            if (visit is not null)
                return visit;
        }
        return null;
    }

    /// <summary>
    /// The boundary case between plan entries. Root bookkeeping instructions are stepped over;
    /// a finished, failed or skipped child becomes the origin. The first created or running
    /// child answers: a moving visit of the origin's target when the origin was a moving visit
    /// too, otherwise null.
    /// </summary>
    private static NightFrontMovingVisit FindAtChunkBoundary(NightFrontContainer plan)
    {
        ISequenceItem origin = null;
        var children = plan.GetItemsSnapshot();
        foreach (var child in children ?? Enumerable.Empty<ISequenceItem>())
        {
            // Bookkeeping instructions neither become the origin nor end the search.
            if (NightFrontPlanApplier.IsRootBookkeeping(child))
                continue;
            switch (child.Status)
            {
                case SequenceEntityStatus.FINISHED:
                case SequenceEntityStatus.FAILED:
                case SequenceEntityStatus.SKIPPED:
                    // Later finished, failed or skipped children overwrite earlier ones, so the
                    // origin is the last settled entry before the first pending one.
                    origin = child;
                    break;
                case SequenceEntityStatus.CREATED:
                case SequenceEntityStatus.RUNNING:
                    var pendingKind = NightFrontWeatherHold.MovingKindOf(child, false);
                    // The boundary only counts as a move under way when a moving visit continues
                    // the same target the previous moving visit left off; a change of target, or a
                    // non-moving neighbour, gives null.
                    if (pendingKind is null || origin is null
                        || NightFrontWeatherHold.MovingKindOf(origin, false) is null
                        || !SameTarget(origin, child))
                    {
                        return null;
                    }
                    return new NightFrontMovingVisit(NameOf(child), pendingKind);
            }
        }
        return null;
    }


    /// <summary>Are two plan instructions for the same target?</summary>
    internal static bool SameTarget(ISequenceItem a, ISequenceItem b)
    {
        var idA = NightFrontJsonImporter.TargetIdOf(a);
        var idB = NightFrontJsonImporter.TargetIdOf(b);
        // Target ids, when both sides carry one, decide ignoring case; names are only the
        // fallback.
        if (idA is not null && idB is not null)
            return string.Equals(idA, idB, System.StringComparison.OrdinalIgnoreCase);
        return NightFrontTargetNames.SameTarget(NameOf(a), NameOf(b));
    }

    private static string NameOf(ISequenceItem item)
    {
        var targetName = (item as IDeepSkyObjectContainer)?.Target?.TargetName;
        // A blank target name falls back to the item's own name.
        return !string.IsNullOrWhiteSpace(targetName) ? targetName : item.Name;
    }
}
