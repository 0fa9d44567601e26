using System.Windows;
using AstroHybrid.App.ViewModels;

namespace AstroHybrid.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The pages' view models need the main view model in their constructors, which XAML
        /// cannot pass, so they are made here.
        /// </summary>
        public MainWindow(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            ((FrameworkElement)Resources["HomePage"]).DataContext = new HomeViewModel(viewModel);
            ((FrameworkElement)Resources["GraphicsPage"]).DataContext = new GraphicsSettingsViewModel(viewModel);
            ((FrameworkElement)Resources["ControllerPage"]).DataContext = new ControllerSettingsViewModel(viewModel);
            ((FrameworkElement)Resources["AdvancedPage"]).DataContext = new AdvancedSettingsViewModel(viewModel);
            ((FrameworkElement)Resources["CheatsPage"]).DataContext = new CheatsSettingsViewModel(viewModel);
            ((FrameworkElement)Resources["TrophiesPage"]).DataContext = new TrophiesViewModel(viewModel);
        }
    }
}
