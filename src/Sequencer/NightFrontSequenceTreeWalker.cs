using System.Collections.Generic;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Platesolving;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Shared walkers over N.I.N.A.'s sequence tree — the one place that
    /// knows which containers carry a target (IDeepSkyObjectContainer)
    /// or a solve subtree (CenterAndRotate).
    /// </summary>
    internal static class NightFrontSequenceTreeWalker
    {
        /// <summary>
        /// Every target container in the tree, in tree order — descends only into
        /// plain sequence containers, so targets nested in a target container are
        /// never double-visited.
        /// </summary>
        public static void ForEachDeepSkyObjectContainer(
            IEnumerable<ISequenceItem> items, System.Action<IDeepSkyObjectContainer> onTarget)
        {
            foreach (var item in items)
            {
                // Checked first so a target is reported, not descended into, even when it is also
                // a sequence container.
                if (item is IDeepSkyObjectContainer dso) { onTarget(dso); continue; }
                if (item is ISequenceContainer container)
                {
                    // Depth-first recursion keeps callbacks in tree order; an empty container
                    // yields nothing.
                    ForEachDeepSkyObjectContainer(container.Items, onTarget);
                }
            }
        }

        /// <summary>
        /// The first CenterAndRotate solve node in a container's contents — searched
        /// recursively, since a generated subtree may wrap it in nested containers.
        /// </summary>
        public static CenterAndRotate FindCenterAndRotate(ISequenceContainer container)
        {
            foreach (var item in container.Items)
            {
                if (item is CenterAndRotate centerAndRotate) return centerAndRotate;

                // The search runs depth-first in item order, so a match nested in an earlier item
                // wins over a direct child further down the list.
                if (item is ISequenceContainer nested &&
                    FindCenterAndRotate(nested) is { } match)
                {
                    return match;
                }
            }

            // Null when no CenterAndRotate exists at any depth, so callers must check.
            return null;
        }
    }
}
