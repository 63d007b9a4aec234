using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Sequencer.Container;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// Which target of the loaded plan a light frame belongs to.
    /// </summary>
    internal static class NightFrontLightOwner {

        /// <summary>
        /// The plan's targets: each target container directly in the plan container, by its target
        /// name (the container's own name when the target has none) and its target id. No
        /// container gives no rows.
        /// </summary>
        public static IReadOnlyList<NightFrontPlanTargetRow> RowsOf(ISequenceContainer container) {
            if (container == null) {
                return Array.Empty<NightFrontPlanTargetRow>();
            }
            return container.GetItemsSnapshot()
                .OfType<IDeepSkyObjectContainer>()
                .Select(target => new NightFrontPlanTargetRow(
                    NightFrontJsonImporter.TargetIdOf(target),
                    string.IsNullOrWhiteSpace(target.Target?.TargetName) ? target.Name : target.Target.TargetName))
                .ToList();
        }

        /// <summary>
        /// The plan's target a frame's target name names, or null for a blank name or one the plan
        /// does not hold. Names are compared trimmed and ignoring case; the first match wins.
        /// </summary>
        public static NightFrontPlanTargetRow Match(IEnumerable<NightFrontPlanTargetRow> rows, string name) {
            if (rows == null || string.IsNullOrWhiteSpace(name)) {
                return null;
            }
            return rows.FirstOrDefault(row => row != null
                && string.Equals(row.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
