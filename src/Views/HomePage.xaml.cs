/*
 * Code-behind for the home page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace AstroHybrid.App.Views
{
    public partial class HomePage : UserControl
    {
        public HomePage()
        {
            InitializeComponent();
        }
    }
}
