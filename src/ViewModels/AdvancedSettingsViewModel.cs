/*
 * Shows the advanced game settings as bindable properties over the Settings object held by the
 * main view model, without keeping any setting values of its own. Each property reads straight
 * through to _mainViewModel.Settings. A setter writes only on a real change, raises its own
 * notification and then announces Settings on the main view model. That announcement returns
 * through the constructor's handler as an empty-name notification, so the whole page re-reads.
 * Combo properties convert between list positions and stored values: Lighting and Speed store the
 * position as it is, Language shifts it by one with -1 for Auto, and async staging maps a nullable
 * bool onto three positions.
 */
using AstroHybrid.App.Models;

namespace AstroHybrid.App.ViewModels
{
    public class AdvancedSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Settings is read through this reference on every access, so if the main view model swaps
        /// in a new Settings object, the next read sees it.
        /// </summary>
        private readonly MainWindowViewModel _mainViewModel;

        // Display names, indexed as the Language setting: entry 0 follows Windows, entries 1-31
        // are the game's language values 0-30, and the combo index is always this value plus one.
        private static readonly string[] LanguageNames = new[]
        {
            "Auto (Windows language)",
            "Japanese",                    // 0  JA
            "English (United States)",     // 1  US_EN
            "French",                      // 2  FR
            "Spanish",                     // 3  ES
            "German",                      // 4  DE
            "Italian",                     // 5  IT
            "Dutch",                       // 6  nl
            "Portuguese (Portugal)",       // 7  pt
            "Russian",                     // 8  ru
            "Korean",                      // 9  ko
            "Chinese (Traditional)",       // 10 zh_tw
            "Chinese (Simplified)",        // 11 zh_cn
            "Finnish",                     // 12 fi
            "Swedish",                     // 13 sv
            "Danish",                      // 14 da
            "Norwegian",                   // 15 no
            "Polish",                      // 16 pl
            "Portuguese (Brazil)",         // 17 pt_br
            "English (United Kingdom)",    // 18 en
            "Turkish",                     // 19 tr
            "Spanish (Latin America)",     // 20 es_419
            "Arabic",                      // 21 ar
            "French (Canada)",             // 22 fr_ca
            "Czech",                       // 23 cs
            "Hungarian",                   // 24 hu
            "Greek",                       // 25 el
            "Romanian",                    // 26 ro
            "Thai",                        // 27 th
            "Vietnamese",                  // 28 vi
            "Indonesian",                  // 29 id
            "Ukrainian",                   // 30 uk
        };

        /// <summary>
        /// The handler ignores which property changed and raises an empty property name, which WPF
        /// bindings treat as "every property may have changed".
        /// </summary>
        public AdvancedSettingsViewModel(MainWindowViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _mainViewModel.PropertyChanged += (s, e) => OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// LightingIndex stores the combo position itself in Settings.Lighting, so 0 means OFF and
        /// 1 means ON; reordering these entries changes what the stored numbers mean.
        /// </summary>
        public string[] LightingLabels => new[] { "OFF - Faster lighting (Non-RT, recommended)", "ON - Ray Tracing (Original lighting)" };
        public int LightingIndex
        {
            get => _mainViewModel.Settings.Lighting;
            // An unchanged value does nothing. A changed value notifies this property first, then
            // the main view model, so its listeners see the new value already in place.
            set
            {
                if (_mainViewModel.Settings.Lighting != value)
                {
                    _mainViewModel.Settings.Lighting = value;
                    OnPropertyChanged(nameof(LightingIndex));
                    // Announcing Settings is what lets the rest of the program react, and through
                    // the constructor's handler it also refreshes every binding on this page.
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        /// <summary>
        /// Returns the shared static array itself, not a copy, so the combo and the index mapping
        /// always see the same 32 entries.
        /// </summary>
        public string[] LanguageLabels => LanguageNames;

        // Combo index = file value + 1, off-list values land on Auto
        public int LanguageIndex
        {
            get
            {
                var value = _mainViewModel.Settings.Language;
                // For example, a stored 5 gives position 6 (Italian); a stored -1 or 31 gives
                // position 0 (Auto).
                return value >= 0 && value <= 30 ? value + 1 : 0;
            }
            set
            {
                // Position 0 or any negative position stores -1, and position 2 stores 1 (English,
                // United States). The upper end is not bounded here, so a stored value above 30
                // reads back through the getter as Auto.
                int fileValue = value <= 0 ? -1 : value - 1;
                if (_mainViewModel.Settings.Language != fileValue)
                {
                    _mainViewModel.Settings.Language = fileValue;
                    OnPropertyChanged(nameof(LanguageIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        public string LanguageNote =>
            "The language the game shows its text in. Auto follows your Windows language when the game has it.";

        /// <summary>
        /// Settings.Speed holds the position directly, so 0 is real time and 5 is 75%; the six
        /// labels fix the valid range as 0-5.
        /// </summary>
        public string[] SpeedLabels => new[] { "100% - real time", "95%", "90%", "85%", "80%", "75% (recommended)" };
        public int SpeedIndex
        {
            get => _mainViewModel.Settings.Speed;
            set
            {
                if (_mainViewModel.Settings.Speed != value)
                {
                    _mainViewModel.Settings.Speed = value;
                    OnPropertyChanged(nameof(SpeedIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        /// <summary>
        /// The boolean and string properties below follow the same pattern: they write only on
        /// change, notify themselves and then announce Settings.
        /// </summary>
        public bool HangWatchdog
        {
            get => _mainViewModel.Settings.HangWatchdog;
            set { if (_mainViewModel.Settings.HangWatchdog != value) { _mainViewModel.Settings.HangWatchdog = value; OnPropertyChanged(nameof(HangWatchdog)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        public bool ShaderCache
        {
            get => _mainViewModel.Settings.ShaderCache;
            set { if (_mainViewModel.Settings.ShaderCache != value) { _mainViewModel.Settings.ShaderCache = value; OnPropertyChanged(nameof(ShaderCache)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        public bool DrawPrepTuning
        {
            get => _mainViewModel.Settings.DrawPrepTuning;
            set { if (_mainViewModel.Settings.DrawPrepTuning != value) { _mainViewModel.Settings.DrawPrepTuning = value; OnPropertyChanged(nameof(DrawPrepTuning)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        /// <summary>
        /// String != in C# compares by value, so picking the same option again writes nothing.
        /// </summary>
        public string Priority
        {
            get => _mainViewModel.Settings.Priority;
            set { if (_mainViewModel.Settings.Priority != value) { _mainViewModel.Settings.Priority = value; OnPropertyChanged(nameof(Priority)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        /// <summary>
        /// Priority stores the chosen option text itself rather than a position, so these strings
        /// are the values saved in settings.
        /// </summary>
        public string[] PriorityOptions => new[] { "normal", "abovenormal", "high" };

        /// <summary>
        /// The number picked from CpPriorityOptions is stored directly, not its position in the
        /// list.
        /// </summary>
        public int CpPriority
        {
            get => _mainViewModel.Settings.CpPriority;
            set { if (_mainViewModel.Settings.CpPriority != value) { _mainViewModel.Settings.CpPriority = value; OnPropertyChanged(nameof(CpPriority)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        public int[] CpPriorityOptions => new[] { 1, 2 };

        public bool MotionControls
        {
            get => _mainViewModel.Settings.MotionControls;
            set { if (_mainViewModel.Settings.MotionControls != value) { _mainViewModel.Settings.MotionControls = value; OnPropertyChanged(nameof(MotionControls)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        public bool TriggerState
        {
            get => _mainViewModel.Settings.TriggerState;
            set { if (_mainViewModel.Settings.TriggerState != value) { _mainViewModel.Settings.TriggerState = value; OnPropertyChanged(nameof(TriggerState)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        public bool SkipIntro
        {
            get => _mainViewModel.Settings.SkipIntro;
            set { if (_mainViewModel.Settings.SkipIntro != value) { _mainViewModel.Settings.SkipIntro = value; OnPropertyChanged(nameof(SkipIntro)); _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings)); } }
        }

        /// <summary>
        /// A plain auto-property that raises no notification and is not kept in Settings, so it
        /// lives only as long as this view model.
        /// </summary>
        public bool IsExperimentalExpanded { get; set; }

        /// <summary>
        /// The order here matches AsyncStagingIndex: position 0 is null, 1 is false and 2 is true.
        /// </summary>
        public string[] AsyncStagingOptions => new[] { "Automatic (AMD on, others off)", "Off (compatibility)", "On (experimental)" };

        public int AsyncStagingIndex
        {
            get
            {
                var v = _mainViewModel.Settings.AsyncVulkanStaging;
                // A null setting means automatic, so it shows position 0.
                if (v == null) return 0;
                return v.Value ? 2 : 1;
            }
            set
            {
                // Positions outside 0-2, such as -1 from a combo with no selection, are ignored
                // and leave the setting as it is.
                if (value < 0 || value > 2) return;
                // 0 gives null, 1 gives false and 2 gives true. Lifted nullable comparison counts
                // null and false as different, so switching between Automatic and Off still
                // writes.
                bool? newValue = value == 0 ? (bool?)null : value == 2;
                if (_mainViewModel.Settings.AsyncVulkanStaging != newValue)
                {
                    _mainViewModel.Settings.AsyncVulkanStaging = newValue;
                    OnPropertyChanged(nameof(AsyncStagingIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        /// <summary>
        /// These notes are fixed text and do not depend on any setting, so the blanket refresh from
        /// the main view model leaves them unchanged.
        /// </summary>
        public string LightingNote =>
            "Faster lighting uses the NonRT renderer (AstroBot-NonRT.exe) which disables GI probes and some lighting shaders for better performance.";

        public string SpeedNote =>
            "The game runs in real-time regardless of FPS. Lower values slow down the game simulation.";

        public string HangWatchdogNote =>
            "Records diagnostics when the game hangs. Turn on when reporting a freeze; it costs " +
            "about 1.8 ms per frame on RTX 50 cards, so it is off by default.";

        public string ShaderCacheNote =>
            "Persistent shader and pipeline caches eliminate late shader compiles (100-117ms hitches). Requires title ID.";

        public string DrawPrepNote =>
            "Raises draw-prep helper priority to match CP priority, reducing CP spin time by ~1.2ms/frame when other programs run.";

        public string PriorityNote =>
            "Process priority (above normal recommended) and the command-processor thread priority (2 = highest) keep other programs off the reserved core.";

        public string MotionNote =>
            "Enables accelerometer/gyroscope input for shake and tilt moves. Disable if your controller doesn't have motion sensors.";

        public string TriggerStateNote =>
            "Enables DualSense trigger effect state reporting. The game ignores L2/R2 without it.";

        public string SkipIntroNote =>
            "Skips the opening PlayStation Studios and Team Asobi intro videos (-skipIntro).";

        public string ExperimentalWarning =>
            "Experimental features may cause instability. Only enable if you understand the risks and are prepared to debug issues.";
    }
}
