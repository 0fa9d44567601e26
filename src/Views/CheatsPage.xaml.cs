/*
 * Code-behind for the cheats page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AstroHybrid.App.Views
{
    public partial class CheatsPage : UserControl
    {
        public CheatsPage()
        {
            InitializeComponent();
        }
    }
}
