/*
 * Code-behind for the setup wizard window; it only loads its XAML.
 */
using System.Windows;

namespace AstroHybrid.App.Views
{
    public partial class SetupWizardWindow : Window
    {
        public SetupWizardWindow()
        {
            InitializeComponent();
        }
    }
}
