/*
 * Backs the home page: it keeps no state of its own beyond a reference to the main window view
 * model, and each display property recomputes its text from that model's installation, hardware,
 * settings and update data whenever it is read. The constructor forwards every property change on
 * the main view model as one change with an empty name, which WPF bindings treat as "all
 * properties changed", so these computed strings stay current. Navigation commands switch the main
 * view model's CurrentPage, and the ray tracing toggle writes the shared settings before raising
 * notifications on both models.
 */
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace AstroHybrid.App.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _mainViewModel;

        public HomeViewModel(MainWindowViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            _mainViewModel.PropertyChanged += (sender, e) => OnPropertyChanged(string.Empty);

            NavigateToSettingsCommand = new RelayCommand(() => _mainViewModel.CurrentPage = LauncherPage.GraphicsSettings);
            NavigateToControllerCommand = new RelayCommand(() => _mainViewModel.CurrentPage = LauncherPage.ControllerSettings);
            NavigateToInstallationCommand = new RelayCommand(() => _mainViewModel.CurrentPage = LauncherPage.Installation);
        }

        /// <summary>
        /// The ?? binds tighter than ?:, so a null InstallationState counts as not installed.
        /// </summary>
        public string GameStatus => _mainViewModel.InstallationState?.IsInstalled ?? false ? "Installed and Ready" : "Not Installed";
        public string GameVersion => _mainViewModel.InstallationState?.GameVersion ?? "Unknown";
        public string GameTitleId => _mainViewModel.InstallationState?.GameTitleId ?? "Unknown";
        public string CpuInfo => _mainViewModel.HardwareInfo?.CpuName ?? "Unknown";
        public string GpuInfo => _mainViewModel.HardwareInfo?.GpuName ?? "Unknown";
        /// <summary>
        /// With HardwareInfo null, the lifted comparison null &gt; 0 is false, so "Unknown" is
        /// returned before the interpolation dereferences it.
        /// </summary>
        public string RamInfo => _mainViewModel.HardwareInfo?.RamGb > 0 ? $"{_mainViewModel.HardwareInfo.RamGb} GB" : "Unknown";
        /// <summary>
        /// Unlike the compact form, this prints sizes even when they are zero and puts the refresh
        /// rate on a second line.
        /// </summary>
        public string DisplayInfo => _mainViewModel.HardwareInfo != null
            ? $"{_mainViewModel.HardwareInfo.ScreenWidth}x{_mainViewModel.HardwareInfo.ScreenHeight}\n{_mainViewModel.HardwareInfo.RefreshRate} Hz"
            : "Unknown";

        // Compact one-line version: RAM size, then screen resolution and
        // refresh rate, no line break.
        public string CompactMemoryDisplayInfo
        {
            get
            {
                var h = _mainViewModel.HardwareInfo;
                // Example: RamGb 16 at 2560 by 1440 and 144 Hz gives "16 GB / 2560 × 1440 · 144
                // Hz". If either dimension is 0, only "16 GB" is returned.
                if (h == null) return "Detecting...";
                string ram = h.RamGb > 0 ? $"{h.RamGb} GB" : "? GB";
                return h.ScreenWidth > 0 && h.ScreenHeight > 0
                    ? $"{ram} / {h.ScreenWidth} × {h.ScreenHeight} · {h.RefreshRate} Hz"
                    : ram;
            }
        }

        public string ProfileResolution
        {
            get
            {
                var idx = _mainViewModel.Settings.Size;
                // Size is an index into ResolutionPresets, and an out-of-range index shows a fixed
                // label instead of throwing.
                if (idx < 0 || idx >= AppSettings.ResolutionPresets.Length) return "1920 × 1080";
                return AppSettings.ResolutionPresets[idx].Label.Replace(" x ", " × ");
            }
        }

        /// <summary>
        /// Example: a valid preset that is not ultrawide, with Fullscreen, Lighting 1, effective
        /// upscale 1, FrameGenMode 2 and LowLatency gives "&lt;RunName&gt; | Fullscreen | RTX ON |
        /// DLSS | FG 2x | Reflex".
        /// </summary>
        private string BuildGraphicsConfigString()
        {
            var parts = new List<string>();

            int sizeIdx = _mainViewModel.Settings.Size;
            if (sizeIdx >= 0 && sizeIdx < AppSettings.ResolutionPresets.Length)
                parts.Add(AppSettings.ResolutionPresets[sizeIdx].RunName);

            if (_mainViewModel.Settings.Ultrawide)
                parts.Add(_mainViewModel.Settings.IsSuperUltrawideSize ? "32:9 Ultrawide" : "21:9 Ultrawide");

            parts.Add(_mainViewModel.Settings.Fullscreen ? "Fullscreen" : "Windowed");
            parts.Add(_mainViewModel.Settings.Lighting == 1 ? "RTX ON" : "RTX OFF (Non-RT)");

            // Uses the effective upscale so this summary agrees with ProfileUpscale. Values other
            // than 1 to 3 add no entry.
            int up = _mainViewModel.EffectiveUpscale;
            if (up == 1) parts.Add("DLSS");
            else if (up == 2) parts.Add("AMD FSR");
            else if (up == 3) parts.Add("Intel XeSS");

            if (_mainViewModel.Settings.FrameGenMode != 0)
            {
                string[] modes = { "", "Auto", "2x", "3x", "4x" };
                // Modes above 4 add no FG entry.
                if (_mainViewModel.Settings.FrameGenMode < modes.Length)
                    parts.Add("FG " + modes[_mainViewModel.Settings.FrameGenMode]);
            }
            // FSR frame generation counts only while FrameGenMode is 0. When it applies, Reflex is
            // left out even if LowLatency is set.
            bool hasFsr = _mainViewModel.Settings.FsrFrameGen && _mainViewModel.Settings.FrameGenMode == 0;
            if (hasFsr) parts.Add("FSR FG 2x");
            if (_mainViewModel.Settings.LowLatency && !hasFsr) parts.Add("Reflex");

            return string.Join(" | ", parts);
        }

        public string ProfileUpscale
        {
            get
            {
                // Show the EFFECTIVE upscale.
                switch (_mainViewModel.EffectiveUpscale)
                {
                    case 1: return "DLSS";
                    case 2: return "AMD FSR";
                    case 3: return "Intel XeSS";
                    default: return "Native Scale";
                }
            }
        }

        public string ProfileFrameGen
        {
            get
            {
                // Modes: 0=Off, 1=Auto, 2/3/4 (2x/3x/4x). FsrFrameGen=true
                // with Mode 0 shows as FSR Frame Gen 2x.
                string[] modes = { "Frame Gen Off", "Frame Gen Auto", "Frame Gen 2x", "Frame Gen 3x", "Frame Gen 4x" };
                int m = _mainViewModel.Settings.FrameGenMode;
                // The FSR case is checked first, so it wins over mode 0's "Frame Gen Off".
                if (m == 0 && _mainViewModel.Settings.FsrFrameGen)
                    return "FSR Frame Gen 2x";
                if (m < 0 || m >= modes.Length)
                    return "Frame Gen Off";
                return modes[m];
            }
        }
        public string ProfileLowLatency => _mainViewModel.Settings.LowLatency ? "Reflex" : "Reflex Off";
        public string ProfileLighting => _mainViewModel.Settings.Lighting == 1 ? "RTX ON" : "Non-RT";
        public string CurrentGraphicsConfig => BuildGraphicsConfigString();

        public string RayTracingToggleText => _mainViewModel.Settings.Lighting == 1 ? "RTX: ON" : "RTX: OFF";

        /// <summary>
        /// Whether the Launch button should be enabled: true once the game
        /// is installed.
        /// </summary>
        public bool CanLaunch => _mainViewModel.InstallationState?.IsInstalled ?? false;

        /// <summary>
        /// A new RelayCommand is built on each read of this property.
        /// </summary>
        public ICommand ToggleRayTracingCommand => new RelayCommand(() =>
        {
            // Any Lighting value other than 1, including 0, becomes 1, and 1 becomes 0.
            _mainViewModel.Settings.Lighting = _mainViewModel.Settings.Lighting == 1 ? 0 : 1;
            OnPropertyChanged(nameof(CurrentGraphicsConfig));
            OnPropertyChanged(nameof(RayTracingToggleText));
            // Raising Settings on the main view model also reaches this instance through the
            // constructor's handler, which refreshes every binding here, including
            // ProfileLighting.
            _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
        });

        public ICommand NavigateToSettingsCommand { get; }
        public ICommand NavigateToControllerCommand { get; }
        public ICommand NavigateToInstallationCommand { get; }

        /// <summary>
        /// These pass straight through to the main view model and are refreshed by the forwarded
        /// notifications.
        /// </summary>
        public UpdateState UpdateState => _mainViewModel.UpdateState;
        public ICommand DownloadUpdateCommand => _mainViewModel.DownloadUpdateCommand;
        public ICommand IgnoreUpdateCommand => _mainViewModel.IgnoreUpdateCommand;
    }
}
