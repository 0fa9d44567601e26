/*
 * Graphics tab view model that keeps no settings of its own: every property reads and writes
 * through to the main view model's Settings and HardwareInfo. Selection lists are plain positions,
 * and lookup arrays (ResolutionDisplayOrder, UpscaleValues, FrameGenModes) map each position to
 * the code stored in Settings. Setters follow one pattern: ignore out-of-range or unchanged
 * values, write the setting, call ResolveAutoGraphics when automatic choices may depend on the
 * change, raise change notifications for dependent properties here, then notify Settings on the
 * main view model. The constructor re-raises every main view model change as a full refresh, so
 * all bindings here are re-read after each such notification.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;

namespace AstroHybrid.App.ViewModels
{
    /// <summary>
    /// The graphics settings tab: picture, upscaling and performance. Keeps the rest of the
    /// launcher's settings refreshed when this tab changes hardware-driven values (auto resolution,
    /// frame generation, DLSS availability).
    /// </summary>
    public class GraphicsSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Owner of Settings, HardwareInfo and the installed-runtime flags. Every property below
        /// reads this state directly, so changes made elsewhere are seen on the next read.
        /// </summary>
        private readonly MainWindowViewModel _mainViewModel;
        /// <summary>
        /// UI-only expander state. It is not written to Settings, so it is not saved and is not
        /// reset by RestoreDefaultsCommand.
        /// </summary>
        private bool _advancedExpanded;

        public GraphicsSettingsViewModel(MainWindowViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            // An empty property name tells WPF bindings that every property changed. Every setter
            // here ends by notifying Settings on the main view model, which comes back through
            // this handler, so each successful edit also refreshes the whole tab.
            _mainViewModel.PropertyChanged += (sender, e) => OnPropertyChanged(string.Empty);
            RestoreDefaultsCommand = new RelayCommand(() =>
            {
                // Defaults are restored on the shared settings. The full refresh that follows
                // re-reads every index and label from them.
                _mainViewModel.RestoreGraphicsDefaults();
                OnPropertyChanged(string.Empty);
            });
        }

        public ICommand RestoreDefaultsCommand { get; }

        public bool IsAdvancedExpanded
        {
            get => _advancedExpanded;
            set
            {
                if (_advancedExpanded != value)
                {
                    _advancedExpanded = value;
                    OnPropertyChanged(nameof(IsAdvancedExpanded));
                }
            }
        }

        /// <summary>
        /// The two presets are positions 0 and 1, matching Lighting 0 (faster lighting) and 1 (ray
        /// traced), which is why PresetIndex can reuse RayTracingIndex.
        /// </summary>
        public string[] PresetLabels => new[]
        {
            "Performance - faster lighting (recommended)",
            "Quality - ray-traced lighting"
        };

        /// <summary>
        /// Alias of RayTracingIndex. Its setter also refreshes ActiveSummary, because the summary
        /// begins with the lighting mode.
        /// </summary>
        public int PresetIndex
        {
            get => RayTracingIndex;
            set { RayTracingIndex = value; OnPropertyChanged(nameof(PresetIndex)); OnPropertyChanged(nameof(ActiveSummary)); }
        }

        /// <summary>
        /// List position i shows preset ResolutionDisplayOrder[i], not preset i. For example,
        /// position 5 shows preset 9.
        /// </summary>
        public string[] ResolutionLabels => ResolutionDisplayOrder
            .Select(i => AppSettings.ResolutionPresets[i].Label)
            .ToArray();

        public int ResolutionIndex
        {
            get
            {
                // Converts the stored preset number back to a list position. Size 3 sits at
                // position 4 in ResolutionDisplayOrder.
                var index = System.Array.IndexOf(ResolutionDisplayOrder, _mainViewModel.Settings.Size);
                // A stored Size missing from the display order (IndexOf returns -1) shows as the
                // default preset's position instead of an empty selection.
                return index < 0 ? System.Array.IndexOf(ResolutionDisplayOrder, AppSettings.DefaultResolutionIndex) : index;
            }
            set
            {
                if (value < 0 || value >= ResolutionDisplayOrder.Length) return;
                // Translates the list position into a preset number before anything is stored.
                var size = ResolutionDisplayOrder[value];
                if (_mainViewModel.Settings.Size == size) return;
                _mainViewModel.Settings.Size = size;
                // Runs right after Size changes, because automatic choices and the recommended
                // upscaler take the resolution into account.
                _mainViewModel.ResolveAutoGraphics();
                // Any aspect value other than 16 counts as ultrawide. Settings.Ultrawide is
                // written directly here, bypassing the Ultrawide setter, so the preset just picked
                // is not remapped to another size.
                var ultrawide = AppSettings.GetAspectRatio(size) != 16;
                if (_mainViewModel.Settings.Ultrawide != ultrawide)
                {
                    _mainViewModel.Settings.Ultrawide = ultrawide;
                    OnPropertyChanged(nameof(Ultrawide));
                }
                // The window size labels are worked out from the render resolution, so they must
                // be re-read after Size changes.
                RefreshWindowSizeChoices();
                OnPropertyChanged(nameof(ResolutionIndex));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        /// <summary>
        /// The card picker appears only with two or more adapters. Missing hardware info counts as
        /// zero adapters.
        /// </summary>
        public bool HasGpuChoice => (_mainViewModel.HardwareInfo?.Gpus.Count ?? 0) > 1;

        public string[] GpuLabels
        {
            get
            {
                // Entry 0 is always Automatic and the adapters follow in detection order, so a
                // list position is the adapter index plus one.
                var labels = new List<string> { "Automatic - best graphics card" };
                foreach (var gpu in _mainViewModel.HardwareInfo?.Gpus ?? new List<GpuAdapter>())
                    labels.Add(gpu.Label);
                return labels.ToArray();
            }
        }

        public int GpuIndex
        {
            // A SelectedGpuIndex of -1 (automatic) maps to list position 0. Missing hardware info
            // also shows Automatic.
            get => (_mainViewModel.HardwareInfo?.SelectedGpuIndex ?? -1) + 1;
            set
            {
                var hardware = _mainViewModel.HardwareInfo;
                // Reverses the plus-one offset: position 0 becomes -1 (automatic) and position 1
                // becomes adapter 0. Anything below -1 or past the last adapter is ignored.
                var index = value - 1;
                if (hardware == null || index < -1 || index >= hardware.Gpus.Count) return;
                if (hardware.SelectedGpuIndex == index) return;

                // The card is selected before the capability checks below, because SupportsDlss,
                // SupportsXess and SupportsFrameGeneration report on the newly selected card.
                hardware.SelectGpu(index);
                _mainViewModel.Settings.Gpu = index;
                _mainViewModel.ResolveAutoGraphics();
                // Upscale codes are 1 = DLSS and 3 = XeSS, the same codes as in UpscaleValues. A
                // stored choice the new card cannot run falls back to 0, the game's own upscaling.
                if (!hardware.SupportsDlss && _mainViewModel.Settings.Upscale == 1)
                    _mainViewModel.Settings.Upscale = 0;
                if (!hardware.SupportsXess && _mainViewModel.Settings.Upscale == 3)
                    _mainViewModel.Settings.Upscale = 0;
                // Frame generation the new card cannot run is switched off.
                if (!hardware.SupportsFrameGeneration && !_mainViewModel.Settings.AllowRtx30FgOverride
                    && _mainViewModel.Settings.FrameGenMode != 0)
                    _mainViewModel.Settings.FrameGenMode = 0;
                // Labels, availability flags and notes all depend on the selected card, so each
                // dependent property is refreshed. HardwareInfo is also announced on the main view
                // model for other tabs.
                OnPropertyChanged(nameof(GpuIndex));
                OnPropertyChanged(nameof(GpuNote));
                OnPropertyChanged(nameof(HardwareNote));
                OnPropertyChanged(nameof(UpscaleLabels));
                OnPropertyChanged(nameof(UpscaleIndex));
                OnPropertyChanged(nameof(ShowXessNote));
                OnPropertyChanged(nameof(XessNote));
                OnPropertyChanged(nameof(FrameGenIndex));
                OnPropertyChanged(nameof(SupportsDlss));
                OnPropertyChanged(nameof(SupportsReflex));
                OnPropertyChanged(nameof(IsFrameGenAvailable));
                OnPropertyChanged(nameof(FsrFrameGen));
                OnPropertyChanged(nameof(IsFsrFrameGenAvailable));
                OnPropertyChanged(nameof(FsrNote));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.HardwareInfo));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public string GpuNote
        {
            get
            {
                var hardware = _mainViewModel.HardwareInfo;
                // An empty adapter list and missing hardware info get the same message.
                if (hardware == null || hardware.Gpus.Count == 0) return "No graphics card detected.";
                // Each adapter is tagged discrete, integrated, or the generic "graphics" when
                // neither flag is set. Example: "Detected: CardA (discrete), CardB (integrated)."
                var names = string.Join(", ", hardware.Gpus.Select(g =>
                    g.Name + " (" + (g.IsDiscrete ? "discrete" : g.IsIntegrated ? "integrated" : "graphics") + ")"));
                var note = "Detected: " + names + ".";
                // A SelectedGpuIndex below zero means Automatic is chosen.
                if (hardware.SelectedGpuIndex < 0)
                    note += " Automatic uses the discrete card: the renderer prefers one over integrated graphics.";
                else
                    note += " The choice is passed to the game as ANYPS5_GPU; the renderer also prefers a discrete card by itself.";
                // RtxSeries 20 or more marks a card with DLSS, Reflex and frame generation. If
                // only another adapter qualifies, the note points the user to it.
                if (hardware.SelectedGpu?.RtxSeries >= 20)
                    note += " DLSS, Reflex and frame generation use this card.";
                else if (hardware.Gpus.Any(g => g.RtxSeries >= 20))
                    note += " The NVIDIA options need the RTX card: pick it, or Automatic, to use them.";
                // The XeSS sentence is added only when XeSS is usable (hardware support plus the
                // runtime DLL) and the active card is not RTX 20 or newer.
                if (HasXess && hardware.RtxSeries < 20)
                    note += HasXessXmx ? " Intel XeSS runs on this card's XMX engines." : " Intel XeSS runs on this card.";
                return note;
            }
        }

        // =====================================================================
        // Picture
        // =====================================================================

        public bool Fullscreen
        {
            get => _mainViewModel.Settings.Fullscreen;
            set
            {
                if (_mainViewModel.Settings.Fullscreen == value) return;
                _mainViewModel.Settings.Fullscreen = value;
                OnPropertyChanged(nameof(Fullscreen));
                // The window size selector is disabled in fullscreen, so its enabled state is
                // refreshed along with Fullscreen.
                OnPropertyChanged(nameof(IsWindowSizeEnabled));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public string[] WindowSizeLabels
        {
            get
            {
                // The labels are computed from the current render size. This is why resolution and
                // ultrawide changes call RefreshWindowSizeChoices.
                _mainViewModel.Settings.ResolutionSize(out var renderWidth, out var renderHeight);
                return WindowSizeOptions.Labels(renderWidth, renderHeight);
            }
        }

        public int WindowSizeIndex
        {
            // The getter reports WindowSizeOptions.Normalize of the stored value rather than the
            // raw number. The setter accepts only positions below WindowSizeOptions.Count.
            get => WindowSizeOptions.Normalize(_mainViewModel.Settings.WindowSize);
            set
            {
                if (value < 0 || value >= WindowSizeOptions.Count) return;
                if (_mainViewModel.Settings.WindowSize == value) return;
                _mainViewModel.Settings.WindowSize = value;
                OnPropertyChanged(nameof(WindowSizeIndex));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        /// <summary>
        /// Derived from Fullscreen and refreshed by the Fullscreen setter.
        /// </summary>
        public bool IsWindowSizeEnabled => !Fullscreen;

        public string WindowSizeNote =>
            "The game window's size in pixels in Windowed mode. The picture keeps its aspect ratio and " +
            "fits within the available desktop area.";

        /// <summary>
        /// Labels are refreshed before the index, so the selection is re-applied to the new label
        /// text.
        /// </summary>
        private void RefreshWindowSizeChoices()
        {
            OnPropertyChanged(nameof(WindowSizeLabels));
            OnPropertyChanged(nameof(WindowSizeIndex));
        }

        public bool Ultrawide
        {
            get => _mainViewModel.Settings.Ultrawide;
            set
            {
                if (_mainViewModel.Settings.Ultrawide == value) return;
                _mainViewModel.Settings.Ultrawide = value;
                // Ultrawide has its own resolution list: offer the nearest ultrawide target.
                if (value && !_mainViewModel.Settings.IsUltrawideSize)
                {
                    // Turning ultrawide on from a 16:9 preset maps preset 9 to 8, preset 3 to 5,
                    // and any other preset to 4.
                    _mainViewModel.Settings.Size = _mainViewModel.Settings.Size == 9 ? 8
                        : _mainViewModel.Settings.Size == 3 ? 5
                        : 4;
                }
                else if (!value && _mainViewModel.Settings.IsUltrawideSize)
                {
                    // Turning ultrawide off from an ultrawide preset maps preset 8 to 9, presets 5
                    // and 6 to 3, and any other preset to 2. Presets that already match the new
                    // mode are kept as they are.
                    _mainViewModel.Settings.Size = _mainViewModel.Settings.Size == 8 ? 9
                        : (_mainViewModel.Settings.Size == 5 || _mainViewModel.Settings.Size == 6) ? 3
                        : 2;
                }
                // Called after the size remap, so automatic choices see the final resolution.
                _mainViewModel.ResolveAutoGraphics();
                OnPropertyChanged(nameof(Ultrawide));
                // ResolutionIndex is refreshed because Size may have changed above.
                OnPropertyChanged(nameof(ResolutionIndex));
                RefreshWindowSizeChoices();
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public string UltrawideNote =>
            "Uses the matching 21:9 or 32:9 game patch and render resolution " +
            "(2560x1080 / 3440x1440 / 5120x2160 / 3840x1080 / 5120x1440) when enabled; 16:9 remains unchanged. " +
            "The window size is set separately under Window size.";

        public string[] RenderResolutionLabels =>
            new[] { "Dynamic (game)", "Fixed 1920 × 1080", "Fixed 4K temporal output" };

        public int RenderResolutionIndex
        {
            // Two stored flags encode three states. If both flags were ever set, Fixed4K wins and
            // position 2 is shown.
            get => _mainViewModel.Settings.Fixed4K ? 2 : _mainViewModel.Settings.Fixed1080p ? 1 : 0;
            set
            {
                if (value < 0 || value > 2 || value == RenderResolutionIndex) return;
                // Both flags are written on every change, so at most one of them is true
                // afterwards. Position 0 (Dynamic) clears both.
                _mainViewModel.Settings.Fixed1080p = value == 1;
                _mainViewModel.Settings.Fixed4K = value == 2;
                OnPropertyChanged(nameof(RenderResolutionIndex));
                // The render scale slider exists only for fixed 4K, so its visibility follows this
                // choice.
                OnPropertyChanged(nameof(ShowRenderScale));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public bool ShowRenderScale => _mainViewModel.Settings.Fixed4K;

        public int RenderScalePercent
        {
            // Stored values outside 50-100 are clamped when read. For example, a stored 30 shows
            // as 50.
            get => System.Math.Min(100, System.Math.Max(50, _mainViewModel.Settings.RenderScalePercent));
            set
            {
                // The setter rejects values outside 50-100 instead of clamping them, leaving the
                // stored value unchanged.
                if (value < 50 || value > 100) return;
                if (_mainViewModel.Settings.RenderScalePercent == value) return;
                _mainViewModel.Settings.RenderScalePercent = value;
                OnPropertyChanged(nameof(RenderScalePercent));
                OnPropertyChanged(nameof(RenderScaleText));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public string RenderScaleText
        {
            get
            {
                // Uses the clamped percentage, so the text always shows a valid size. Example: at
                // 75 it reads "75% (W × H)", with W and H from the patcher.
                var (width, height) = Services.RenderResolutionPatcher.Scaled4KRenderSize(RenderScalePercent);
                return $"{RenderScalePercent}% ({width} × {height})";
            }
        }

        public string[] RayTracingLabels => new[]
        {
            "OFF - Faster lighting (Non-RT, recommended)",
            "ON - Ray Tracing (Original lighting)"
        };

        public int RayTracingIndex
        {
            // The list position is stored directly as the Lighting code, 0 for faster lighting and
            // 1 for ray tracing.
            get => _mainViewModel.Settings.Lighting;
            set
            {
                if (_mainViewModel.Settings.Lighting == value) return;
                _mainViewModel.Settings.Lighting = value;
                OnPropertyChanged(nameof(RayTracingIndex));
                OnPropertyChanged(nameof(RayTracingNote));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public string RayTracingNote
        {
            get
            {
                // Only Lighting 1 counts as ray tracing. Any other stored value shows the
                // faster-lighting note.
                return _mainViewModel.Settings.Lighting == 1
                    ? "Ray Tracing ON: runs AstroBot.exe with full GI probes and ray-traced lighting shaders (higher GPU load)."
                    : "Ray Tracing OFF: runs AstroBot-NonRT-SoftAssert.exe for faster performance and steadier frame times.";
            }
        }

        /// <summary>
        /// Constant, yet still notified by the FrameGenIndex setter alongside the VSync note.
        /// </summary>
        public bool IsVSyncAvailable => true;

        public string VSyncNote
        {
            get
            {
                // The longer note appears whenever either kind of frame generation is active,
                // because generated frames are presented under VSync too.
                return _mainViewModel.Settings.FrameGenMode != 0 || FsrFrameGen
                    ? "Locks presentation to your screen's refresh (no tearing), generated frames included. " +
                      "Keep the frame generation target at or below your screen's refresh rate; " +
                      "with a G-Sync / FreeSync screen you can also leave VSync off."
                    : "Locks presentation to your screen's refresh (no tearing).";
            }
        }

        public bool StrictVSync
        {
            get => _mainViewModel.Settings.StrictVSync;
            set
            {
                if (_mainViewModel.Settings.StrictVSync == value) return;
                _mainViewModel.Settings.StrictVSync = value;
                OnPropertyChanged(nameof(StrictVSync));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public bool VSync
        {
            get => _mainViewModel.Settings.VSync;
            set
            {
                if (_mainViewModel.Settings.VSync == value) return;
                _mainViewModel.Settings.VSync = value;
                OnPropertyChanged(nameof(VSync));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        /// <summary>
        /// The same control changes meaning: it is the FPS limit while NVIDIA frame generation is
        /// off (FrameGenMode 0), and the on-screen target otherwise.
        /// </summary>
        public string FpsLimitLabel => IsFpsLimitEnabled
            ? "FPS limit"
            : "Target on screen";

        public bool IsFpsLimitEnabled =>
            _mainViewModel.Settings.FrameGenMode == 0;

        public string FpsLimitNote
        {
            get
            {
                // AMD FSR frame generation doubles the output rate: with the game at
                // 30/35/45/50/55/60 on screen reads 60/70/90/100/110/120.
                if (IsFpsLimitEnabled && FsrFrameGen)
                    return "AMD FSR frame generation is on: this is the game's own rate, and the screen shows twice as many frames (30 -> 60, 45 -> 90, 60 -> 120).";
                // The FSR sentence applies only when the limit is in force, since FsrFrameGen
                // reads false whenever NVIDIA frame generation is on.
                return FpsLimitNoteWithoutFsr;
            }
        }

        private string FpsLimitNoteWithoutFsr => !IsFpsLimitEnabled
            ? "Frame generation is on: the game's own limit comes from the frame generation target below " +
              "(60 on screen = game at 30 x2). Turn frame generation off to use this limit."
            : "The game may run below the selected limit in demanding scenes.";

        public string[] FpsLabels => new[]
        {
            "30 FPS - steady (recommended)",
            "35 FPS",
            "45 FPS",
            "50 FPS",
            "55 FPS",
            "60 FPS",
            "No limit"
        };

        public int FpsIndex
        {
            // The position is stored as the Fps code. Codes 0-6 follow FpsLabels, and 6 means no
            // limit.
            get => _mainViewModel.Settings.Fps;
            set
            {
                if (_mainViewModel.Settings.Fps == value) return;
                _mainViewModel.Settings.Fps = value;
                OnPropertyChanged(nameof(FpsIndex));
                // The FSR note quotes the game rate and doubles it, so it depends on this limit.
                OnPropertyChanged(nameof(FsrNote));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        // =====================================================================
        // Upscaling and performance
        // =====================================================================

        private bool HasDlss => _mainViewModel.HardwareInfo?.SupportsDlss ?? false;
        /// <summary>
        /// Hardware support alone. ShowXessNote uses it to explain a missing runtime.
        /// </summary>
        private bool SupportsXess => _mainViewModel.HardwareInfo?.SupportsXess ?? false;
        /// <summary>
        /// XeSS is offered only when the card supports it and the runtime DLL is installed.
        /// </summary>
        private bool HasXess => SupportsXess && _mainViewModel.XessRuntimeInstalled;
        private bool HasXessXmx => _mainViewModel.HardwareInfo?.XessXmx ?? false;

        public string[] UpscaleLabels
        {
            get
            {
                // Auto-mode labels name the upscaler that would actually be chosen.
                var rec = _mainViewModel.HardwareInfo != null
                    ? HardwareDetector.RecommendUpscaler(_mainViewModel.HardwareInfo, _mainViewModel.Settings.Size, _mainViewModel.XessRuntimeInstalled)
                    : 0;
                // Labels are added in the same order and under the same conditions as
                // UpscaleValues, so position N here always describes UpscaleValues[N].
                var labels = new List<string> { $"Auto - {UpscalerName(rec)}" };
                labels.Add("Off - the game's own upscaling");
                if (HasDlss) labels.Add("NVIDIA DLSS - sharper image");
                labels.Add($"AMD FSR - {FsrVersionNote}");
                if (HasXess) labels.Add(HasXessXmx ? "Intel XeSS - sharper image (XMX on this GPU)" : "Intel XeSS - sharper image");
                return labels.ToArray();
            }
        }

        private int[] UpscaleValues
        {
            get
            {
                // -1 marks the Auto slot and is never written to Settings.Upscale. The entries 1
                // (DLSS) and 3 (XeSS) exist only when the card supports them. Example: without
                // DLSS the values are {-1, 0, 2, 3}.
                var values = new List<int> { -1, 0 };
                if (HasDlss) values.Add(1);
                values.Add(2);
                if (HasXess) values.Add(3);
                return values.ToArray();
            }
        }

        /// <summary>
        /// Unknown codes, including 0 and -1, read as the game's own upscaling. A recommendation of
        /// 2 gives "Auto - AMD FSR".
        /// </summary>
        private static string UpscalerName(int value) => value switch
        {
            3 => "Intel XeSS",
            2 => "AMD FSR",
            1 => "NVIDIA DLSS",
            _ => "the game's own upscaling"
        };

        /// <summary>
        /// Shown when the card supports XeSS but the runtime is missing, to explain the absent
        /// option, or when XeSS (code 3) is the stored choice.
        /// </summary>
        public bool ShowXessNote => SupportsXess && (!_mainViewModel.XessRuntimeInstalled || _mainViewModel.Settings.Upscale == 3);

        public string XessNote
        {
            get
            {
                // The missing runtime is reported first, because neither XeSS path can run without
                // it.
                if (!_mainViewModel.XessRuntimeInstalled)
                    return "XeSS needs the Intel SDK's libxess.dll next to the game or AstroHybrid.exe.";
                if (!HasXessXmx)
                    return "XeSS replaces the game's temporal upscale pass with Intel's (DP4a path on this GPU). " +
                           "It builds its shaders while the game starts; until then the game's own upscaling shows.";
                return "XeSS replaces the game's temporal upscale pass with Intel's, on this GPU's XMX engines. " +
                       "It builds its shaders while the game starts; until then the game's own upscaling shows. " +
                       "Intel's frame generation (XeSS-FG) is D3D12-only; AMD FSR frame generation (below) works together with XeSS.";
            }
        }

        private string FsrVersionNote
        {
            get
            {
                // Missing hardware info gives an empty name, which yields the FSR 3.1 text.
                var name = _mainViewModel.HardwareInfo?.GpuName ?? "";
                // A case-insensitive substring test on the card name decides which FSR version the
                // label names.
                var fsr4 = name.IndexOf("RX 90", System.StringComparison.OrdinalIgnoreCase) >= 0
                          || name.IndexOf("RX 7", System.StringComparison.OrdinalIgnoreCase) >= 0
                          || name.IndexOf("RX 6", System.StringComparison.OrdinalIgnoreCase) >= 0;
                return fsr4 ? "FSR 4 on this card" : "FSR 3.1 on this card (FSR 4 needs a Radeon RX 6000 or newer)";
            }
        }

        public int UpscaleIndex
        {
            get
            {
                var settings = _mainViewModel.Settings;
                // Auto always shows position 0, whatever concrete Upscale value is stored.
                if (settings.UpscaleAuto) return 0;
                // The stored code is looked up in the current option list. Upscale 2 is position 3
                // with DLSS present but position 2 without it.
                var idx = System.Array.IndexOf(UpscaleValues, settings.Upscale);
                // A code missing from the list (for example DLSS stored but no longer offered)
                // gives -1 and shows as "Off", position 1.
                return idx <= 0 ? 1 : idx;
            }
            set
            {
                var values = UpscaleValues;
                if (value < 0 || value >= values.Length || value == UpscaleIndex) return;
                var settings = _mainViewModel.Settings;
                // Choosing Auto only sets the flag and leaves Upscale as it was. An explicit
                // choice clears the flag and stores the mapped code.
                settings.UpscaleAuto = value == 0;
                if (value != 0) settings.Upscale = values[value];
                // Resolves automatic choices after the flag and code are written. Frame generation
                // availability and the summary below depend on the result.
                _mainViewModel.ResolveAutoGraphics();
                OnPropertyChanged(nameof(UpscaleIndex));
                OnPropertyChanged(nameof(IsFrameGenAvailable));
                OnPropertyChanged(nameof(FrameGenIndex));
                OnPropertyChanged(nameof(FrameGenNote));
                OnPropertyChanged(nameof(FsrFrameGen));
                OnPropertyChanged(nameof(IsFsrFrameGenAvailable));
                OnPropertyChanged(nameof(FsrNote));
                OnPropertyChanged(nameof(ShowXessNote));
                OnPropertyChanged(nameof(ActiveSummary));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        /// <summary>
        /// Never below 2. Missing hardware info also gives 2.
        /// </summary>
        private int MaxMultiplier => System.Math.Max(2, _mainViewModel.HardwareInfo?.MaxFrameGenMultiplier ?? 2);

        private int[] FrameGenModes
        {
            get
            {
                // -1 = Auto, 0 = Off, 1 = dynamic or "On", 2 = fixed 2x. The 3x and 4x codes are
                // added only when the card's multiplier allows, in the same order as
                // FrameGenLabels.
                var modes = new List<int> { -1, 0, 1, 2 };
                if (MaxMultiplier >= 3) modes.Add(3);
                if (MaxMultiplier >= 4) modes.Add(4);
                return modes.ToArray();
            }
        }

        public string[] FrameGenLabels
        {
            get
            {
                var hardware = _mainViewModel.HardwareInfo;
                // A non-zero FrameGenMode means the auto choice would turn frame generation on.
                var resolved = hardware != null ? _mainViewModel.BestSettingsFor(hardware).FrameGenMode : 0;
                var labels = new List<string>
                {
                    $"Auto - {(resolved != 0 ? "on, reaches the target below" : "off")}",
                    "Off",
                    MaxMultiplier > 2 ? $"Dynamic - 2x to {MaxMultiplier}x to reach the target" : "On - 2x to reach the target",
                    "Fixed 2x"
                };
                if (MaxMultiplier >= 3) labels.Add("Fixed 3x");
                if (MaxMultiplier >= 4) labels.Add("Fixed 4x");
                return labels.ToArray();
            }
        }

        public int FrameGenIndex
        {
            get
            {
                var settings = _mainViewModel.Settings;
                // Auto shows position 0. Otherwise the stored mode is looked up in FrameGenModes,
                // and a missing mode shows as "Off" (position 1).
                if (settings.FrameGenAuto) return 0;
                var idx = System.Array.IndexOf(FrameGenModes, settings.FrameGenMode);
                return idx <= 0 ? 1 : idx;
            }
            set
            {
                var values = FrameGenModes;
                if (value < 0 || value >= values.Length || value == FrameGenIndex) return;
                var settings = _mainViewModel.Settings;
                // As with upscaling, Auto only sets the flag, and an explicit position stores its
                // mode code.
                settings.FrameGenAuto = value == 0;
                if (value != 0) settings.FrameGenMode = values[value];
                _mainViewModel.ResolveAutoGraphics();
                // NVIDIA frame generation outranks AMD's: turning it on switches the AMD
                // frame generation off.
                if (settings.FrameGenMode != 0)
                    settings.FsrFrameGen = false;
                // The FPS limit, VSync note and FSR controls all switch meaning with NVIDIA frame
                // generation, so each is refreshed.
                OnPropertyChanged(nameof(FrameGenIndex));
                OnPropertyChanged(nameof(FsrFrameGen));
                OnPropertyChanged(nameof(IsFsrFrameGenAvailable));
                OnPropertyChanged(nameof(FsrNote));
                OnPropertyChanged(nameof(IsFrameGenTargetEnabled));
                OnPropertyChanged(nameof(FrameGenNote));
                OnPropertyChanged(nameof(IsFpsLimitEnabled));
                OnPropertyChanged(nameof(IsVSyncAvailable));
                OnPropertyChanged(nameof(VSyncNote));
                OnPropertyChanged(nameof(FpsLimitNote));
                OnPropertyChanged(nameof(ActiveSummary));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        // =====================================================================
        // AMD FSR frame generation
        // =====================================================================

        public bool IsFsrFrameGenInstalled => LauncherService.FsrFrameGenRuntimeAvailable(_mainViewModel.RootDirectory);

        /// <summary>
        /// Available when the AMD runtime is installed and NVIDIA frame generation is off.
        /// </summary>
        public bool IsFsrFrameGenAvailable =>
            IsFsrFrameGenInstalled
            && _mainViewModel.Settings.FrameGenMode == 0;

        public bool FsrFrameGen
        {
            // While NVIDIA frame generation is on, this reads false even if the stored FSR flag is
            // still true.
            get => _mainViewModel.Settings.FsrFrameGen && _mainViewModel.Settings.FrameGenMode == 0;
            set
            {
                // Asking to turn FSR frame generation on while it is unavailable stores false.
                var next = value && IsFsrFrameGenAvailable;
                if (_mainViewModel.Settings.FsrFrameGen != next)
                {
                    _mainViewModel.Settings.FsrFrameGen = next;
                    OnPropertyChanged(nameof(FsrFrameGen));
                    OnPropertyChanged(nameof(FsrNote));
                    OnPropertyChanged(nameof(FpsLimitNote));
                    OnPropertyChanged(nameof(VSyncNote));
                    OnPropertyChanged(nameof(ActiveSummary));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
                else if (value != next)
                {
                    OnPropertyChanged(nameof(FsrFrameGen)); // snap the checkbox back
                }
            }
        }

        public string FsrNote
        {
            get
            {
                // The missing runtime is checked first, then NVIDIA frame generation, because
                // either one rules FSR frame generation out.
                if (!IsFsrFrameGenInstalled)
                    return "Not installed: AMD FSR frame generation needs amd_fidelityfx_loader_vk.dll and " +
                           "amd_fidelityfx_framegeneration_vk.dll (AMD FSR SDK 2.4) in Build\\RunHybrid.";
                if (_mainViewModel.Settings.FrameGenMode != 0)
                    return "NVIDIA frame generation is on: turn it off to use AMD FSR frame generation instead.";
                // Game rates in the order of FpsLabels, with 0 standing for "No limit". An
                // out-of-range index uses 30. Example: FpsIndex 2 gives "game up to 45 FPS x2 = 90
                // on screen".
                var limits = new[] { 30, 35, 45, 50, 55, 60, 0 };
                var game = FpsIndex >= 0 && FpsIndex < limits.Length ? limits[FpsIndex] : 30;
                var shown = game == 0 ? "twice the game's frame rate on screen" : $"game up to {game} FPS x2 = {game * 2} on screen";
                return (FsrFrameGen ? $"On: {shown}. " : $"One generated frame between every two game frames ({shown}). ") +
                       "Works on any graphics card, with any upscaling choice above. NVIDIA Reflex is off while it runs, it adds some input delay, and the HUD can shimmer in fast motion.";
            }
        }

        public string[] DlssQualityLabels => new[]
        {
            "Quality (default)",
            "Balanced",
            "Performance",
            "DLAA - native resolution, sharpest"
        };

        public int DlssQualityIndex
        {
            get => _mainViewModel.Settings.DlssQuality;
            set
            {
                // Only the four DlssQualityLabels positions, 0-3, are accepted.
                if (value < 0 || value > 3 || _mainViewModel.Settings.DlssQuality == value) return;
                _mainViewModel.Settings.DlssQuality = value;
                OnPropertyChanged(nameof(DlssQualityIndex));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        /// <summary>
        /// Shown only when DLSS (code 1) is the stored upscaler and the card supports DLSS.
        /// </summary>
        public bool ShowDlssQuality => _mainViewModel.Settings.Upscale == 1 && HasDlss;

        /// <summary>True where NVIDIA frame generation can run, or where the override allows it on a DLSS card.</summary>
        public bool ShowFrameGen => _mainViewModel.HardwareInfo?.SupportsFrameGeneration == true
            || (_mainViewModel.Settings.AllowRtx30FgOverride && _mainViewModel.HardwareInfo?.SupportsDlss == true);

        /// <summary>Cards without NVIDIA frame generation get a note explaining the missing option instead.</summary>
        public bool ShowFrameGenUnavailable => !ShowFrameGen;

        /// <summary>
        /// The FSR sentence is added only when the AMD runtime is installed.
        /// </summary>
        public string FrameGenUnavailableNote =>
            "NVIDIA frame generation needs an RTX 40 or newer card, so it is not offered on this graphics card." +
            (IsFsrFrameGenInstalled ? " AMD FSR frame generation (below) works on this card." : "");

        public string ActiveSummary
        {
            get
            {
                var settings = _mainViewModel.Settings;
                var parts = new List<string>();
                parts.Add(settings.Lighting == 1 ? "ray-traced lighting" : "faster lighting");
                // The upscaler comes from the main view model's effective choice, so Auto shows
                // the upscaler actually in use rather than the Auto entry.
                var effectiveUpscale = _mainViewModel.EffectiveUpscale;
                parts.Add(effectiveUpscale != 0 ? $"{UpscalerName(effectiveUpscale)} upscaling" : "the game's own upscaling");
                if (settings.FrameGenMode != 0)
                {
                    // Same table as FrameGenTargetLabels, where 0 means no lock. An out-of-range
                    // index uses 60. Example: mode 3 with target index 4 gives "3x frame
                    // generation to 120 FPS on screen".
                    var targets = new[] { 0, 50, 60, 90, 120, 144, 165 };
                    var target = settings.FrameGenTarget >= 0 && settings.FrameGenTarget < targets.Length ? targets[settings.FrameGenTarget] : 60;
                    var label = settings.FrameGenMode == 1 ? "frame generation" : $"{settings.FrameGenMode}x frame generation";
                    parts.Add(target > 0 ? $"{label} to {target} FPS on screen" : $"{label}");
                }
                else
                {
                    // Same order as FpsLabels. An out-of-range Fps code reads as 30.
                    var limits = new[] { "30", "35", "45", "50", "55", "60", "unlimited" };
                    parts.Add($"{(settings.Fps >= 0 && settings.Fps < limits.Length ? limits[settings.Fps] : "30")} FPS limit");
                    if (FsrFrameGen) parts.Add("AMD FSR frame generation (2x on screen)");
                }
                // Reflex is listed when low latency is on or NVIDIA frame generation runs, and
                // left out while FSR frame generation is on. FsrFrameGen is false whenever
                // FrameGenMode is not 0, so that exclusion only matters with LowLatency.
                if (settings.LowLatency || settings.FrameGenMode != 0)
                    if (!FsrFrameGen) parts.Add("Reflex");
                return "Active: " + string.Join(", ", parts) + ".";
            }
        }

        public string[] FrameGenTargetLabels => new[]
        {
            "No lock - game as fast as it can",
            "50 FPS on screen",
            "60 FPS on screen (recommended)",
            "90 FPS on screen",
            "120 FPS on screen",
            "144 FPS on screen",
            "165 FPS on screen"
        };

        public int FrameGenTargetIndex
        {
            // The position is stored directly. ActiveSummary and FrameGenNote map it through the
            // same seven-entry table.
            get => _mainViewModel.Settings.FrameGenTarget;
            set
            {
                if (_mainViewModel.Settings.FrameGenTarget == value) return;
                _mainViewModel.Settings.FrameGenTarget = value;
                OnPropertyChanged(nameof(FrameGenTargetIndex));
                OnPropertyChanged(nameof(FrameGenNote));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        public bool LowLatency
        {
            get => _mainViewModel.Settings.LowLatency;
            set
            {
                if (_mainViewModel.Settings.LowLatency == value) return;
                _mainViewModel.Settings.LowLatency = value;
                OnPropertyChanged(nameof(LowLatency));
                _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
            }
        }

        // ----- On-screen performance display
        public string[] OverlayLabels => new[]
        {
            "Off (F2 shows it)",
            "FPS only",
            "FPS + CPU, GPU, VRAM, RAM",
            "Everything (all stats)"
        };

        public int OverlayIndex
        {
            // The list position is stored directly as the Overlay code.
            get => _mainViewModel.Settings.Overlay;
            set
            {
                if (_mainViewModel.Settings.Overlay != value)
                {
                    _mainViewModel.Settings.Overlay = value;
                    OnPropertyChanged(nameof(OverlayIndex));
                    _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
                }
            }
        }

        /// <summary>
        /// NVIDIA frame generation is offered only with a capable card and DLSS (code 1) as the
        /// stored upscaler.
        /// </summary>
        public bool IsFrameGenAvailable => ShowFrameGen && _mainViewModel.Settings.Upscale == 1;
        public bool IsFrameGenTargetEnabled => _mainViewModel.Settings.FrameGenMode != 0;
        public bool SupportsDlss => _mainViewModel.HardwareInfo?.SupportsDlss ?? false;
        public bool SupportsReflex => _mainViewModel.HardwareInfo?.SupportsReflex ?? false;

        public string FrameGenNote
        {
            get
            {
                var mode = _mainViewModel.Settings.FrameGenMode;
                // Availability is checked before the mode, so the DLSS requirement is explained
                // even when a mode is stored.
                if (!IsFrameGenAvailable)
                    return "Frame generation (NVIDIA DLSS Frame Generation) needs DLSS upscaling: choose Auto or NVIDIA DLSS above.";
                if (mode == 0)
                    return "Frame generation multiplies the frames you see (30 FPS limit x2 = 60 on screen) and turns Reflex on itself. " +
                           "It runs only while the game window is focused. Do not also use NVIDIA Smooth Motion.";
                var targets = new[] { 0, 50, 60, 90, 120, 144, 165 };
                var target = FrameGenTargetIndex >= 0 && FrameGenTargetIndex < targets.Length ? targets[FrameGenTargetIndex] : 60;
                // Mode 1 (dynamic) is treated as 2x for the game rate. Fixed modes use their own
                // number.
                var multiplier = mode == 1 ? 2 : mode;
                if (mode == 1 && target > 0)
                {
                    // On = dynamic 2x-4x: the multiplier is picked in game to reach the target.
                    var floor = System.Math.Max(30, target / multiplier);
                    return $"Game up to {floor} FPS; x2 to x4 picked in game to stay at {target}+ FPS on screen";
                }
                if (target == 0)
                    return $"Game unlocked, x{multiplier} on screen (e.g. 30 -> {30 * multiplier})";
                // Integer division with a floor of 30. Mode 3 at 120 gives 40 x3 = 120. Mode 2 at
                // 165 gives 82 x2 = 164. Mode 2 at 50 gives 25, raised to 30, shown as 30 x2 = 60.
                var shown = System.Math.Max(30, target / multiplier);
                return $"Game up to {shown} FPS x{multiplier} = {shown * multiplier} on screen";
            }
        }

        public string HardwareNote
        {
            get
            {
                // Without hardware info the note is empty.
                if (_mainViewModel.HardwareInfo == null) return "";
                var gpu = _mainViewModel.HardwareInfo.GpuName;
                // AMD FSR frame generation runs on any card, so it is mentioned whenever the
                // runtime is installed.
                if (_mainViewModel.HardwareInfo.RtxSeries >= 50)
                    return gpu + ": DLSS + Multi Frame Gen (up to 4x) + Reflex available";
                if (_mainViewModel.HardwareInfo.RtxSeries >= 40)
                    return gpu + ": DLSS + Frame Gen (2x) + Reflex available";
                if (_mainViewModel.HardwareInfo.RtxSeries >= 20)
                    return gpu + ": DLSS + Reflex available (NVIDIA Frame Gen needs RTX 40+" +
                           (IsFsrFrameGenInstalled ? "; AMD FSR frame generation works on this card)" : ")");
                // NVIDIA features (DLSS, Reflex, NVIDIA frame gen) are RTX 20+ only;
                // FSR frame generation does not need any NVIDIA hardware at all.
                if (_mainViewModel.HardwareInfo.GpuVendor == "Intel" && HasXess)
                    return gpu + ": Intel XeSS" + (_mainViewModel.HardwareInfo.XessXmx ? " (XMX)" : "") + " and AMD FSR upscaling" +
                           (IsFsrFrameGenInstalled ? ", AMD FSR frame generation" : "") + " available (Reflex needs an NVIDIA RTX card)";
                return gpu + ": AMD FSR upscaling" + (IsFsrFrameGenInstalled ? " and frame generation" : "") +
                       " available (DLSS, NVIDIA frame generation and Reflex need an NVIDIA RTX card)";
            }
        }

        /// <summary>
        /// Display order of the resolution presets: each entry is an index into
        /// AppSettings.ResolutionPresets, and each preset from 0 to 10 appears exactly once.
        /// ResolutionLabels, ResolutionIndex and its setter all translate through this array.
        /// </summary>
        private static readonly int[] ResolutionDisplayOrder = { 10, 0, 1, 2, 3, 9, 4, 5, 8, 6, 7 };
    }
}
