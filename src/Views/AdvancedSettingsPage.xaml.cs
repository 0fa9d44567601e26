/*
 * Code-behind for the advanced settings page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AstroHybrid.App.Views
{
    public partial class AdvancedSettingsPage : UserControl
    {
        public AdvancedSettingsPage()
        {
            InitializeComponent();
        }
    }
}
