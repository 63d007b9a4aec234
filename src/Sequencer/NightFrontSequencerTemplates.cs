/*
 * Exports this WPF resource dictionary through MEF, so hosts importing ResourceDictionary can
 * merge its templates.
 */
using System.ComponentModel.Composition;
using System.Windows;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    [Export(typeof(ResourceDictionary))]
    public partial class NightFrontSequencerTemplates : ResourceDictionary
    {
        public NightFrontSequencerTemplates()
        {
            // Loads the entries from the paired XAML; without this call the dictionary stays
            // empty.
            InitializeComponent();
        }
    }
}
