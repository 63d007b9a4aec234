using RenvaLix.NINA.Nightfront.Sequencer;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Input;

namespace RenvaLix.NINA.Nightfront
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    [Export(typeof(ResourceDictionary))]
    public partial class Options : ResourceDictionary
    {
        public Options() {
            InitializeComponent();
        }

        /// <summary>
        /// Recomputes the Filter Offsets details when the Options tab is shown,
        /// so the header counts and warnings stay current each time the panel loads.
        /// </summary>
        private void FilterOffsets_Loaded(object sender, RoutedEventArgs e) {
            ((sender as FrameworkElement)?.DataContext as NightFrontFilterOffsetsOptions)
                ?.Refresh();
        }

        /// <summary>
        /// The per-filter offset grids' bindings only commit on focus loss.
        /// Enter commits each cell as soon as it's pressed.
        /// </summary>
        private void CommitOnEnter(object sender, KeyEventArgs e) {
            // Only TextBox senders are handled; Enter in any other element passes through
            // untouched, and the key is not marked handled.
            if (e.Key == Key.Enter && sender is System.Windows.Controls.TextBox box) {
                // A cell without a binding on Text yields null here, so the push to the source is
                // skipped rather than throwing.
                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            }
        }
    }
}
