using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AstroHybrid.App.Services;
using AstroHybrid.App.ViewModels;

namespace AstroHybrid.App.Views
{
    /// <summary>
    /// Key capture, which XAML cannot bind: a slot, once clicked, takes the next key or mouse
    /// button pressed on this page.
    /// </summary>
    public partial class ControllerSettingsPage : UserControl
    {
        private KeyBindingRow _captureRow;
        private int _captureSlot;

        public ControllerSettingsPage()
        {
            InitializeComponent();
        }

        private ControllerSettingsViewModel ViewModel => (ControllerSettingsViewModel)DataContext;

        private void OnSlotClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            _captureRow = (KeyBindingRow)button.DataContext;
            _captureSlot = int.Parse((string)button.Tag);
            CaptureHint.Text = "Press a key or mouse button for \"" + _captureRow.Label + "\"...";
        }

        private void OnSlotClear(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            EndCapture();
            ViewModel.AssignKey((KeyBindingRow)button.DataContext, int.Parse((string)button.Tag), null);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_captureRow == null) return;
            // Alt and F10 arrive as System keys.
            Record(KeyBindings.FromKey(e.Key == Key.System ? e.SystemKey : e.Key));
            // Space or Enter must not also press the focused button.
            e.Handled = true;
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_captureRow == null) return;
            Record(KeyBindings.FromMouse(e.ChangedButton));
            e.Handled = true;
        }

        /// <summary>A key the binder refuses (null) ends the capture and changes nothing.</summary>
        private void Record(string key)
        {
            var row = _captureRow;
            EndCapture();
            if (key != null) ViewModel.AssignKey(row, _captureSlot, key);
            else CaptureHint.Text = "That key cannot be bound; nothing was changed.";
        }

        private void EndCapture()
        {
            _captureRow = null;
            CaptureHint.Text = "";
        }

        /// <summary>
        /// "Custom..." (the last entry) opens the strength row: the view model keeps the preset
        /// selected until a value is typed there, and the row's binding to IsCustomRumble takes
        /// over again at the next change.
        /// </summary>
        private void OnRumbleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = (ComboBox)sender;
            if (e.AddedItems.Count > 0 && Equals(e.AddedItems[0], combo.Items[combo.Items.Count - 1]))
                CustomRumbleRow.SetCurrentValue(VisibilityProperty, Visibility.Visible);
        }

        private void OnRefreshControllers(object sender, RoutedEventArgs e) => ViewModel.RefreshControllers();
    }
}
