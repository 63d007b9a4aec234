using NINA.Core.Enum;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Locates a running NightFront Transit Container anywhere in the sequence tree that holds the given item.
    ///
    /// The lookup climbs from <c>anywhere</c> to the root of its tree and then searches every item below it
    /// for a transit container whose status is running.
    /// </summary>
    internal static class NightFrontTransits
    {
        /// <summary>
        /// Returns null when anywhere is null or when no transit container in the tree is running.
        /// </summary>
        public static NightFrontTransitContainer FindRunning(ISequenceItem anywhere)
        {
            var top = anywhere;
            // Climbing first means a call from any nested item still searches the whole sequence,
            // not just the branch it sits in.
            while (top?.Parent != null)
                top = top.Parent;
            return top == null ? null : FindRunningBelow(top);
        }

        private static NightFrontTransitContainer FindRunningBelow(ISequenceItem item)
        {
            // A running container is returned without searching its children, so an inner running
            // container is never reached past it.
            if (item is NightFrontTransitContainer container
                && container.Status == SequenceEntityStatus.RUNNING)
                return container;

            if (item is ISequenceContainer parent)
            {
                // A null snapshot is treated as an empty container. Search is depth-first and
                // stops at the first running container found.
                foreach (var child in parent.GetItemsSnapshot() ?? Enumerable.Empty<ISequenceItem>())
                {
                    var found = FindRunningBelow(child);
                    if (found != null) return found;
                }
            }

            return null;
        }
    }
}
