using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Imaging;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// What an import leaves on the items it builds, and how a container's exposures are read: the
    /// marks other classes ask about without importing.
    /// </summary>
    public partial class NightFrontJsonImporter {
        // The id each imported target container was planned under; weak, so it goes with the item.
        private static readonly ConditionalWeakTable<ISequenceItem, string> targetIds = new ConditionalWeakTable<ISequenceItem, string>();

        // The readout-mode settings that put the night's default mode back.
        private static readonly ConditionalWeakTable<SetReadoutMode, object> defaultRestores = new ConditionalWeakTable<SetReadoutMode, object>();

        /// <summary>The target id an imported target container (or its continuation) was planned under, or null.</summary>
        public static string TargetIdOf(ISequenceItem item) => item != null && targetIds.TryGetValue(item, out var id) ? id : null;

        /// <summary>Gives <paramref name="to"/> the target id of <paramref name="from"/>, when it has one.</summary>
        public static void AdoptTargetId(ISequenceItem from, ISequenceItem to) {
            if (to != null && TargetIdOf(from) is { } id) {
                targetIds.AddOrUpdate(to, id);
            }
        }

        /// <summary>Whether a readout-mode setting was imported to put the night's default mode back.</summary>
        public static bool IsDefaultReadoutRestore(SetReadoutMode setReadoutMode) =>
            setReadoutMode != null && defaultRestores.TryGetValue(setReadoutMode, out _);

        /// <summary>The container's own exposures in order, each with the filter the switch before it set.</summary>
        public static IReadOnlyList<(string Filter, double ExposureSeconds)> BodyPairs(ISequenceContainer container) {
            var pairs = new List<(string Filter, double ExposureSeconds)>();
            string filter = null;
            foreach (var item in container?.GetItemsSnapshot() ?? new List<ISequenceItem>()) {
                if (item is SwitchFilter switchFilter) {
                    filter = switchFilter.Filter?.Name;
                } else if (item is TakeExposure exposure) {
                    pairs.Add((filter, exposure.ExposureTime));
                }
            }
            return pairs;
        }
    }
}
