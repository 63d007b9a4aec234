namespace RenvaLix.NINA.Nightfront.Sequencer { 
    /// <summary>
    /// Picks one template per row kind. Filter rows split into editable and read-only, according to
    /// IsEditable.
    /// </summary>
    public class NightFrontTargetsRowTemplateSelector : System.Windows.Controls.DataTemplateSelector {
        // a mosaic-grouping row, one step above the target-header rows it collapses together
        public System.Windows.DataTemplate MosaicRowTemplate { get; set; }

        public System.Windows.DataTemplate HeaderRowTemplate { get; set; }

        // editable filter rows, and the fallback for everything else
        public System.Windows.DataTemplate FilterRowTemplate { get; set; }

        // filter rows that cannot be edited; when unset, FilterRowTemplate is used
        public System.Windows.DataTemplate ReadOnlyFilterRowTemplate { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container) {
            // Items that are not rows get the filter template, the documented fallback.
            if (!(item is NightFrontTargetRow row)) {
                return FilterRowTemplate;
            }

            // If ReadOnlyFilterRowTemplate is unset, read-only filter rows fall back to
            // FilterRowTemplate.
            return row.Kind switch {
                NightFrontTargetRow.RowKind.Mosaic => MosaicRowTemplate,
                NightFrontTargetRow.RowKind.Target => HeaderRowTemplate,
                _ => row.IsEditable || ReadOnlyFilterRowTemplate == null ? FilterRowTemplate : ReadOnlyFilterRowTemplate,
            };
        }
    }
}
