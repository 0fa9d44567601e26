/*
 * Code-behind for the graphics settings page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AstroHybrid.App.Views
{
    public partial class GraphicsSettingsPage : UserControl
    {
        public GraphicsSettingsPage()
        {
            InitializeComponent();
        }
    }
}
