/*
 * Binds the controller settings page to the Settings object on the main view model, converting
 * combo positions to stored values and back. Each property reads through _mainViewModel.Settings.
 * A setter writes only on a valid or changed value, raises its own and any dependent
 * notifications, and then announces Settings on the main view model, which re-announces every
 * property here. Keyboard bindings come as a table from KeyBindings.Effective: AssignKey edits
 * that table, stores it in Settings.KeyBindings and pushes each control's keys into its
 * KeyBindingRow. Rumble keeps a percentage and a legacy index in step through SetRumblePercent.
 * The connected-controller members pass through to the main view model's collection and refresh
 * command.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;

namespace AstroHybrid.App.ViewModels
{
    public class ControllerSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The source of every stored value; nothing on this page is cached except the key rows.
        /// </summary>
        private readonly MainWindowViewModel _mainViewModel;

        public ControllerSettingsViewModel(MainWindowViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            // Any change on the main view model re-announces every property here
            _mainViewModel.PropertyChanged += (s, e) => OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Settings.Controller stores the position in this list, so the entry order is the stored
        /// meaning, and IsKeyboardMode tests the position against
        /// KeyBindings.KeyboardControllerIndex.
        /// </summary>
        public string[] ControllerLabels => new[]
        {
            "Auto - the controller you press (recommended)",
            "PlayStation (DualSense, DualShock 4)",
            "Xbox",
            "Switch Pro (and compatible pads)",
            "Other / generic",
            "Keyboard & Mouse",
        };

        public int ControllerIndex
        {
            get => _mainViewModel.Settings.Controller;
            // IsKeyboardMode is also notified because it is derived from the controller choice, so
            // the keyboard section shows or hides with the switch.
            set
            {
                if (_mainViewModel.Settings.Controller != value)
                {
                    _mainViewModel.Settings.Controller = value;
                    OnPropertyChanged(nameof(ControllerIndex));
                    OnPropertyChanged(nameof(IsKeyboardMode));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        /// <summary>
        /// PromptIndex hands the stored prompt value straight to the combo as a position.
        /// </summary>
        public string[] PromptLabels => new[] { "PlayStation (Default)", "Xbox" };

        /// <summary>
        /// Settings.ControlCentreKey stores the key name text, not its position.
        /// </summary>
        public string[] CentreShortcutOptions => new[] { "F9", "Home", "F12", "Insert" };

        // The CentreShortcutOptions array rebuilds each call; compare by value, not reference
        public int CentreShortcutIndex
        {
            // Array.IndexOf matches strings by value. A stored key that is not in the list, or
            // null, gives -1, which Math.Max turns into 0 so F9 shows; a stored Home gives 1.
            get => Math.Max(0, Array.IndexOf(CentreShortcutOptions, _mainViewModel.Settings.ControlCentreKey));
            set
            {
                // Unlike the other setters there is no check for an unchanged value, so every
                // valid set writes and notifies again.
                if (value < 0 || value >= CentreShortcutOptions.Length) return;
                _mainViewModel.Settings.ControlCentreKey = CentreShortcutOptions[value];
                OnPropertyChanged(nameof(CentreShortcutIndex));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public int PromptIndex
        {
            get => _mainViewModel.Settings.ControllerPrompts;
            set
            {
                // Anything other than the Xbox value is stored as PlayStation, so a combo's -1 or
                // any stray number collapses to the default.
                int clamped = value == ControllerPrompts.Xbox ? ControllerPrompts.Xbox : ControllerPrompts.PlayStation;
                if (_mainViewModel.Settings.ControllerPrompts != clamped)
                {
                    _mainViewModel.Settings.ControllerPrompts = clamped;
                    OnPropertyChanged(nameof(PromptIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        // Index 5 is the Keyboard & Mouse entry of ControllerLabels
        public bool IsKeyboardMode => ControllerIndex == KeyBindings.KeyboardControllerIndex;

        /// <summary>
        /// Built lazily by KeyRows and then kept, so the rows are reused for the life of this view
        /// model.
        /// </summary>
        private ObservableCollection<KeyBindingRow> _keyRows;

        /// <summary>
        /// One row per entry of KeyBindings.Actions, in that order. Later reads return the same
        /// collection, and RefreshKeyRows updates these rows in place rather than replacing them.
        /// </summary>
        public ObservableCollection<KeyBindingRow> KeyRows =>
            _keyRows ?? (_keyRows = new ObservableCollection<KeyBindingRow>(
                KeyBindings.Actions.Select(action => new KeyBindingRow(action))));

        /// <summary>
        /// Slot 0 is the row's main key and slot 1 its second key. For example, assigning F to
        /// control A's slot 0 while control B holds F in slot 1 empties B's slot 1, then puts F in
        /// A's slot 0. A null key only empties the chosen slot and leaves the rest untouched. The
        /// code assumes row.Control is a key in the table and slot is within its array.
        /// </summary>
        public void AssignKey(KeyBindingRow row, int slot, string key)
        {
            var bindings = KeyBindings.Effective(_mainViewModel.Settings);

            if (key != null)
            {
                // A key does one thing: any control that used it before is emptied, so the
                // settings file can never hold an ambiguous binding
                foreach (var keys in bindings.Values)
                    for (int i = 0; i < keys.Length; i++)
                        if (keys[i] == key) keys[i] = null;
            }

            // Written after the sweep, so the sweep cannot erase the new key even if it was
            // already in this slot.
            bindings[row.Control][slot] = key;
            // Storing the edited table back is what puts the change into the settings.
            _mainViewModel.Settings.KeyBindings = bindings;
            // The rows are refreshed before the announcement, so listeners of Settings see rows
            // that already match it.
            RefreshKeyRows();
            _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
        }

        /// <summary>
        /// A new command object is built on each read. Clearing the stored table leaves
        /// KeyBindings.Effective to supply the bindings, and the rows then show those.
        /// </summary>
        public System.Windows.Input.ICommand ResetKeysCommand => new RelayCommand(() =>
        {
            _mainViewModel.Settings.KeyBindings = null;
            RefreshKeyRows();
            _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
        });

        private void RefreshKeyRows()
        {
            // The table is read once and each row gets its control's array. Touching KeyRows here
            // builds the rows if they do not exist yet.
            var bindings = KeyBindings.Effective(_mainViewModel.Settings);
            foreach (var row in KeyRows) row.Update(bindings[row.Control]);
        }

        public double MouseSensitivity
        {
            // The stored value is clamped for display only and is not written back.
            get => KeyBindings.ClampSensitivity(_mainViewModel.Settings.MouseSensitivity);
            set
            {
                // The value is clamped and then rounded to one decimal, so 1.26 becomes 1.3. The
                // 0.001 tolerance compares it with the raw stored value to skip writes that change
                // nothing.
                double clamped = Math.Round(KeyBindings.ClampSensitivity(value), 1);
                if (Math.Abs(_mainViewModel.Settings.MouseSensitivity - clamped) < 0.001) return;
                _mainViewModel.Settings.MouseSensitivity = clamped;
                OnPropertyChanged(nameof(MouseSensitivity));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        // The last entry opens a percentage box rather than applying directly
        public string[] RumbleLabels => new[]
        {
            "Off",
            "Almost off (5%)",
            "Minimal (10%)",
            "Very light (20%)",
            "Light (40%)",
            "Medium (70%, recommended)",
            "Full (100%)",
            "Strong (150%)",
            "Custom...",
        };

        // Parallel to RumbleLabels; -1 marks the Custom entry
        private static readonly int[] RumblePresets = { 0, 5, 10, 20, 40, 70, 100, 150, -1 };

        public int RumbleIndex
        {
            get
            {
                // The effective percent is matched against the presets: 70 gives position 5
                // (Medium), while 55 matches nothing.
                int current = _mainViewModel.Settings.EffectiveRumblePercent;
                int index = Array.IndexOf(RumblePresets, current);
                // A value off the preset list shows as Custom, never a position that lies
                return index < 0 ? RumblePresets.Length - 1 : index;
            }
            set
            {
                // Positions outside the list are ignored, including -1 from a combo with no
                // selection.
                if (value < 0 || value >= RumblePresets.Length) return;
                // Custom keeps the current value
                if (RumblePresets[value] < 0)
                {
                    // Nothing is written; these notifications only make the view re-read the
                    // position and whether the custom controls show.
                    OnPropertyChanged(nameof(RumbleIndex));
                    OnPropertyChanged(nameof(IsCustomRumble));
                    return;
                }
                // Preset percentages go through the same path as custom ones, so clamping and the
                // legacy index stay consistent.
                SetRumblePercent(RumblePresets[value]);
            }
        }

        /// <summary>Whether the controls for a freely chosen strength are shown.</summary>
        public bool IsCustomRumble => RumblePresets[RumbleIndex] < 0;

        /// <summary>0-200, the whole range the game itself accepts as vibration.</summary>
        public int RumbleCustomPercent
        {
            get => _mainViewModel.Settings.EffectiveRumblePercent;
            // The value is clamped inside SetRumblePercent, so a typed 250 does not reach settings
            // unclamped.
            set => SetRumblePercent(value);
        }

        /// <summary>
        /// The single write path for rumble. It clamps through RumbleSetting.ClampPercent, skips
        /// the write when the raw stored percent already equals the result, then sets both
        /// RumblePercent and the legacy Rumble index so the two fields agree. The three rumble
        /// views are all re-announced because each is derived from the same percent.
        /// </summary>
        private void SetRumblePercent(int percent)
        {
            var settings = _mainViewModel.Settings;
            int clamped = RumbleSetting.ClampPercent(percent);
            if (settings.RumblePercent == clamped) return;

            settings.RumblePercent = clamped;
            settings.Rumble = RumbleSetting.ToLegacyIndex(clamped);
            OnPropertyChanged(nameof(RumbleIndex));
            OnPropertyChanged(nameof(RumbleCustomPercent));
            OnPropertyChanged(nameof(IsCustomRumble));
            _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
        }

        public bool SwitchBoost
        {
            get => _mainViewModel.Settings.SwitchBoost;
            set
            {
                if (_mainViewModel.Settings.SwitchBoost != value)
                {
                    _mainViewModel.Settings.SwitchBoost = value;
                    OnPropertyChanged(nameof(SwitchBoost));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        // Index 0 = hold, 1 = toggle - maps to the settings bool
        public string[] TiltModeLabels => new[] { "Hold View/Back to tilt", "Press View/Back to turn tilt on/off" };

        /// <summary>
        /// Any position other than 1 means hold, so -1 or a stray value stores false.
        /// </summary>
        public int TiltModeIndex
        {
            get => _mainViewModel.Settings.TiltToggle ? 1 : 0;
            set
            {
                bool toggle = value == 1;
                if (_mainViewModel.Settings.TiltToggle != toggle)
                {
                    _mainViewModel.Settings.TiltToggle = toggle;
                    OnPropertyChanged(nameof(TiltModeIndex));
                    // MotionNote's text depends on TiltToggle, so it is re-announced with the
                    // mode.
                    OnPropertyChanged(nameof(MotionNote));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        // How far the edit mode tilts the camera. Higher means less input needed for the same
        // movement - 100% is the game's own speed without a gyro sensor.
        public string[] TiltStrengthLabels => new[]
        {
            "Very gentle (25%)",
            "Gentle (50%)",
            "Reduced (75%)",
            "Default (100%)",
            "Strong (150%)",
            "Very strong (200%)",
        };
        /// <summary>
        /// Parallel to TiltStrengthLabels, so a position and its percentage share an index.
        /// </summary>
        private static readonly int[] TiltStrengthPresets = { 25, 50, 75, 100, 150, 200 };

        public int TiltStrengthIndex
        {
            get
            {
                // A stored 150 gives position 4, while 120 matches nothing.
                int index = System.Array.IndexOf(TiltStrengthPresets, _mainViewModel.Settings.TiltStrength);
                return index < 0 ? 3 : index;  // whatever the file holds maps to Default's slot
            }
            set
            {
                // Out-of-range positions are ignored, so only these six percentages are ever
                // stored from here.
                if (value < 0 || value >= TiltStrengthPresets.Length) return;
                if (_mainViewModel.Settings.TiltStrength != TiltStrengthPresets[value])
                {
                    _mainViewModel.Settings.TiltStrength = TiltStrengthPresets[value];
                    OnPropertyChanged(nameof(TiltStrengthIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        // How hard the DualSense triggers resist. Full defers to whatever the game asked for.
        public string[] TriggerStrengthLabels => new[]
        {
            "Off",
            "Light (33%)",
            "Medium (66%)",
            "Full (as the game asks)",
        };
        /// <summary>
        /// Parallel to TriggerStrengthLabels; 100 is the Full entry.
        /// </summary>
        private static readonly int[] TriggerStrengthPresets = { 0, 33, 66, 100 };

        public int TriggerStrengthIndex
        {
            get
            {
                // A stored 66 gives position 2, while 50 matches nothing.
                int index = System.Array.IndexOf(TriggerStrengthPresets, _mainViewModel.Settings.TriggerStrength);
                return index < 0 ? TriggerStrengthPresets.Length - 1 : index;  // anything else reads as Full
            }
            set
            {
                if (value < 0 || value >= TriggerStrengthPresets.Length) return;
                if (_mainViewModel.Settings.TriggerStrength != TriggerStrengthPresets[value])
                {
                    _mainViewModel.Settings.TriggerStrength = TriggerStrengthPresets[value];
                    OnPropertyChanged(nameof(TriggerStrengthIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        public bool DualSenseSpeaker
        {
            get => _mainViewModel.Settings.DualSenseSpeaker;
            set
            {
                if (_mainViewModel.Settings.DualSenseSpeaker != value)
                {
                    _mainViewModel.Settings.DualSenseSpeaker = value;
                    OnPropertyChanged(nameof(DualSenseSpeaker));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        public int DualSenseSpeakerVolume
        {
            get => _mainViewModel.Settings.DualSenseSpeakerVolume;
            set
            {
                // Clamped to 0-100 before comparing, so 150 stores 100 and -5 stores 0.
                int clamped = Math.Max(0, Math.Min(100, value));
                if (_mainViewModel.Settings.DualSenseSpeakerVolume == clamped) return;
                _mainViewModel.Settings.DualSenseSpeakerVolume = clamped;
                OnPropertyChanged(nameof(DualSenseSpeakerVolume));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        /// <summary>
        /// Chosen on each read from TiltToggle, so it changes with the tilt mode while the other
        /// notes stay fixed.
        /// </summary>
        public string MotionNote => _mainViewModel.Settings.TiltToggle
            ? "Motion sensors (shake/tilt) work on DualSense and Switch Pro controllers. Xbox and generic pads: press View/Back to tilt with the right stick, press it again to get the camera back."
            : "Motion sensors (shake/tilt) work on DualSense and Switch Pro controllers. Xbox and generic pads: hold View/Back and move the right stick to tilt; release it to get the camera back.";

        public string VibrationNote =>
            "Vibration sets Xbox, Switch and other pads; a DualSense keeps its own haptics. Pick Custom to type any strength from 0 to 200%. A very light setting can be too weak for a third-party Switch-style pad, which then needs 'Stronger vibration' or a higher strength.";

        public string TriggerNote =>
            "DualSense adaptive triggers are supported. Trigger effect state is sent to the game so L2/R2 work correctly.";

        // ---- Connected controllers ----

        public ObservableCollection<ControllerInfo> ConnectedControllers => _mainViewModel.Controllers;

        /// <summary>
        /// Reads the main view model's live collection on each access and reports the Type of the
        /// first entry, or "None detected" when the collection is empty.
        /// </summary>
        public string RecommendedController => _mainViewModel.Controllers.Count > 0
            ? _mainViewModel.Controllers[0].Type
            : "None detected";

        public void RefreshControllers()
        {
            // Runs the main view model's command with a null parameter; the refreshed list is that
            // view model's Controllers collection.
            _mainViewModel.RefreshControllersCommand.Execute(null);
        }
    }

    /// <summary>One row of the keyboard bindings list: one game control, up to two keys.</summary>
    public class KeyBindingRow : ViewModelBase
    {
        /// <summary>
        /// Starts as two empty slots. After Update it holds the array passed in, not a copy.
        /// </summary>
        private string[] _keys = new string[2];

        /// <summary>
        /// Uses the static MainWindowViewModel.Current to show the effective keys at once. If that
        /// is null, the row stays empty until RefreshKeyRows calls Update.
        /// </summary>
        public KeyBindingRow(KeyBindings.Action action)
        {
            Control = action.Control;
            Label = action.Label;
            var main = MainWindowViewModel.Current;
            if (main != null) Update(KeyBindings.Effective(main.Settings)[Control]);
        }

        /// <summary>The game control this row binds; the key into the bindings table.</summary>
        public string Control { get; }

        public string Label { get; }

        /// <summary>
        /// Reads slot 0, and SecondKey reads slot 1, so the array is expected to hold at least two
        /// entries.
        /// </summary>
        public string MainKey => KeyBindings.Display(_keys[0]);

        public string SecondKey => KeyBindings.Display(_keys[1]);

        /// <summary>
        /// Replaces the array and re-announces both display strings; the row has no other state to
        /// keep in step.
        /// </summary>
        public void Update(string[] keys)
        {
            _keys = keys;
            OnPropertyChanged(nameof(MainKey));
            OnPropertyChanged(nameof(SecondKey));
        }
    }
}
