using System;
using System.IO;
using System.Windows;
using AstroHybrid.App.Services;
using AstroHybrid.App.ViewModels;
using AstroHybrid.App.Views;

namespace AstroHybrid.App
{
    /// <summary>
    /// Opens the setup wizard until the first run is complete, otherwise the main window. The
    /// launcher root is the folder of the launcher's exe.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string root = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            if (new SettingsManager(root).Load().FirstRunComplete)
            {
                ShowMainWindow(root);
                return;
            }

            // The wizard closes after the main window has opened, so no window closing ends the
            // app by itself while the wizard is up.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var wizardModel = new SetupWizardViewModel(root);
            var wizard = new SetupWizardWindow { DataContext = wizardModel };
            bool completed = false;
            wizardModel.SetupCompleted += () =>
            {
                completed = true;
                ShowMainWindow(root);
                wizard.Close();
            };
            wizardModel.SetupCancelled += () => Shutdown();
            // Closing the wizard without finishing ends the app like Cancel.
            wizard.Closed += (sender, args) => { if (!completed) Shutdown(); };
            wizard.Show();
        }

        private void ShowMainWindow(string root)
        {
            MainWindow = new MainWindow(new MainWindowViewModel(root));
            // From here the app lives as long as the main window; trophy pop-ups do not keep it.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
