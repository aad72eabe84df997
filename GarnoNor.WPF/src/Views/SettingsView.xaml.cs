/*
 * Code-behind for a settings user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace GarnoNor.WPF.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
