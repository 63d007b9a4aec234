using Newtonsoft.Json;
using NINA.Astrometry;
using NINA.Core.Locale;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Utility;
using NINA.Sequencer.Validations;
using System.ComponentModel;
using System.Windows.Controls;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The sequencer node for one NightFront target group: its child items are the exposure instructions, and its Target names the
    /// group's target.
    /// </summary>
    internal class NightFrontTargetContext : SequentialContainer, IDeepSkyObjectContainer {
        public InputTarget Target { get; set; }
        public bool EndedByPlanReplacement { get; set; }
        /// <summary>
        /// This is always null for this node.
        /// </summary>
        public NighttimeData NighttimeData => null;

        /// <summary>
        /// Only Name, Target and EndedByPlanReplacement are carried over here, and base.Clone is
        /// not called. The clone's Target is the same instance as the original's.
        /// </summary>
        public override object Clone() {
            return new NightFrontTargetContext() {
                Name = Name,
                Target = Target,
                EndedByPlanReplacement = EndedByPlanReplacement,
            };
        }

        public override string ToString() {
            // A null Target leaves the target part empty.
            return $"Category: {Category}, Item: {nameof(NightFrontTargetContext)}, Target: {Target?.TargetName}";
        }
    }

    /// <summary>
    /// Picks the row template for a NightFront plan node: target summaries show as a target row; everything else shows as a generic row.
    /// </summary>
    public class NightFrontTargetRowTemplateSelector : DataTemplateSelector {
        public System.Windows.DataTemplate TargetRowTemplate { get; set; }
        public System.Windows.DataTemplate GenericRowTemplate { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container) {
            // Any other item, null included, gets the generic row.
            return item is NightFrontTargetSummary ? TargetRowTemplate : GenericRowTemplate;
        }
    }
}
