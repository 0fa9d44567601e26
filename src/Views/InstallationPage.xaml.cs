/*
 * Code-behind for the installation page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AstroHybrid.App.Views
{
    public partial class InstallationPage : UserControl
    {
        public InstallationPage()
        {
            InitializeComponent();
        }
    }
}
