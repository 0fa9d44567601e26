/*
 * Backs the launcher's main window. It builds the settings, installation, hardware, controller,
 * launcher and update services over one root folder, exposes their state as bindable properties
 * and commands, and turns button presses into calls on those services. The constructor starts
 * InitializeAsync, which loads settings, detects hardware and controllers, fills in the automatic
 * graphics choices and saves once; IsLoading holds back the automatic save in OnPropertyChanged
 * while this runs. Repair, rebuild and uninstall follow one order: set IsLoading, run the service
 * call, read the installation state again, then reload Settings from disk because the service
 * wrote to the file. After a launch, a non-zero exit code is explained from the run logs or from
 * the code itself, and update events from UpdateService replace UpdateState and decide whether the
 * update banner is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;

namespace AstroHybrid.App.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly SettingsManager _settingsManager;
        private readonly InstallationManager _installationManager;
        private readonly HardwareDetector _hardwareDetector;
        private readonly ControllerDetector _controllerDetector;
        private readonly LauncherService _launcherService;
        /// <summary>
        /// Base folder for every path built here: Build\RunHybrid for the installed game, Logs for
        /// the run and setup logs, and Build for the settings file put in the support bundle.
        /// </summary>
        private readonly string _rootDirectory;

        private LauncherPage _currentPage;
        private AppSettings _settings = new AppSettings();
        private InstallationState _installationState;
        private HardwareInfo _hardwareInfo;
        private ObservableCollection<ControllerInfo> _controllers = new ObservableCollection<ControllerInfo>();
        private ControllerInfo _selectedController;
        /// <summary>
        /// True while a launch is in progress. LaunchGameCommand reports it cannot run while this
        /// is set, and RestartToUpdateAsync refuses to restart.
        /// </summary>
        private bool _isLaunching;
        /// <summary>
        /// While true, raising a change for Settings does not write the settings file. Startup,
        /// repair, rebuild, move and uninstall each set it and clear it in a finally block.
        /// </summary>
        private bool _isLoading;
        private string _statusMessage = "";
        private UpdateService _updateService;
        /// <summary>
        /// Starts as an empty state, so the bindings and command checks that read its members have
        /// an object before the first update event arrives.
        /// </summary>
        private UpdateState _updateState = new UpdateState();
        private bool _showUpdateNotification;

        public const string SupportUrl = "https://support.example/donate";
        public const string ContributeUrl = "https://code.example/astrohybrid";

        public SettingsManager SettingsManager { get { return _settingsManager; } }
        /// <summary>
        /// Points at the most recently constructed view model; each constructor call replaces it.
        /// </summary>
        public static MainWindowViewModel Current { get; private set; }
        public string RootDirectory { get { return _rootDirectory; } }

        /// <summary>
        /// Checks the file system on every read, so it reflects a runtime folder added or removed
        /// while the launcher is open.
        /// </summary>
        internal bool XessRuntimeInstalled { get { return LauncherService.XessFolder(_rootDirectory) != null; } }
        /// <summary>
        /// The upscale value the launch should use. A saved 3 becomes 0 when no XeSS runtime folder
        /// is found, and any other value passes through. For example, Upscale 3 without the folder
        /// gives 0, and Upscale 1 gives 1.
        /// </summary>
        internal int EffectiveUpscale { get { return Settings.Upscale == 3 && !XessRuntimeInstalled ? 0 : Settings.Upscale; } }

        /// <summary>
        /// Every service shares this root folder, and the installation and update services share
        /// the one SettingsManager, so a file they write is what Load returns here later. Event
        /// handlers are attached before InitializeAsync starts, so status messages raised during
        /// startup already reach StatusMessage.
        /// </summary>
        public MainWindowViewModel(string rootDirectory)
        {
            Current = this;
            _rootDirectory = rootDirectory;
            _settingsManager = new SettingsManager(rootDirectory);
            _installationManager = new InstallationManager(rootDirectory, _settingsManager);
            _hardwareDetector = new HardwareDetector();
            _controllerDetector = new ControllerDetector();
            _launcherService = new LauncherService(rootDirectory);
            _updateService = new UpdateService(rootDirectory, _settingsManager);

            _installationManager.StatusChanged += msg => { StatusMessage = msg; };
            _installationManager.ProgressChanged += pct => { };
            _updateService.StateChanged += OnUpdateStateChanged;
            // The download progress is written into the existing UpdateState object, whose
            // reference does not change. The change is therefore announced by name so the bindings
            // read it again.
            _updateService.DownloadProgressChanged += (progress, status) =>
            {
                UpdateState.DownloadProgress = progress;
                UpdateState.DownloadStatus = status;
                OnPropertyChanged("UpdateState");
            };
            _updateService.StatusChanged += msg => StatusMessage = msg;

            NavigateCommand = new RelayCommand<LauncherPage>(page => CurrentPage = page);
            // Execute returns at the first await inside the lambda, before the launch ends. The
            // command reports it cannot run while IsLaunching is true.
            LaunchGameCommand = new RelayCommand(async () => await LaunchGameAsync(), () => !IsLaunching);
            ApplyBestSettingsCommand = new RelayCommand(ApplyBestSettings);
            OpenSupportCommand = new RelayCommand(() => OpenLink(SupportUrl));
            OpenContributeCommand = new RelayCommand(() => OpenLink(ContributeUrl));
            RefreshControllersCommand = new RelayCommand(RefreshControllers);
            RepairInstallationCommand = new RelayCommand(async () => await RepairInstallationAsync());
            RebuildInstallationCommand = new RelayCommand(async () => await RebuildInstallationAsync());
            OpenInstallFolderCommand = new RelayCommand(() => _installationManager.OpenInstallFolder());
            OpenLogFolderCommand = new RelayCommand(() => _installationManager.OpenLogFolder());
            ExportSupportLogsCommand = new RelayCommand(ExportSupportLogs);
            ChangeInstallLocationCommand = new RelayCommand(async () => await ChangeInstallLocationAsync());
            UninstallCommand = new RelayCommand(async () => await UninstallAsync());

            // Passes forceCheck true, so a manual check runs even when AutoCheckUpdates is off.
            CheckForUpdatesCommand = new RelayCommand(async () => await CheckForUpdatesAsync(true));
            // Enabled only while there is an offered or ignored update to install and no download
            // or install is running. OnUpdateStateChanged asks the command to re-evaluate this
            // after each state change.
            DownloadUpdateCommand = new RelayCommand(async () => await DownloadAndInstallUpdateAsync(), () => HasUpdateAction && !UpdateState.IsDownloading && !UpdateState.IsInstalling);
            IgnoreUpdateCommand = new RelayCommand(IgnoreUpdate);
            DismissUpdateNotificationCommand = new RelayCommand(() => ShowUpdateNotification = false);
            // Enabled only once the update service reports the downloaded update is ready to
            // restart into.
            RestartToUpdateCommand = new RelayCommand(async () => await RestartToUpdateAsync(), () => UpdateState.IsReadyToRestart);

            // Started without awaiting. The constructor returns at the first pending await inside
            // InitializeAsync; by then IsLoading is already true and Settings has been loaded, and
            // hardware, controllers and the rest finish on later continuations.
            InitializeAsync();
        }

        /// <summary>
        /// Every change raised for Settings is also written to disk unless a load is running. A
        /// failing save is ignored, so a property change never throws back to the code that raised
        /// it.
        /// </summary>
        public override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Skipped while IsLoading is set, so the load-then-assign steps in startup, repair and
            // uninstall do not write the file straight back.
            if (propertyName == nameof(Settings) && !IsLoading && _settingsManager != null)
                try { _settingsManager.Save(Settings); } catch { }
        }

        public LauncherPage CurrentPage { get { return _currentPage; } set { SetProperty(ref _currentPage, value, "CurrentPage"); } }
        public AppSettings Settings { get { return _settings; } set { SetProperty(ref _settings, value, "Settings"); } }
        /// <summary>
        /// The hero image lookup starts only when the state object actually changes, and it is not
        /// awaited. _heroLoaded then decides whether any file is read.
        /// </summary>
        public InstallationState InstallationState { get { return _installationState; } set { if (SetProperty(ref _installationState, value, "InstallationState")) RefreshHeroImageAsync(); } }

        // The game's own title-card artwork (sce_sys/pic0.png ...) as the hero backdrop.
        // The lookup and decode run off the UI thread; the bitmap is decoded at 1600px width and frozen.
        private ImageSource _heroImage;
        /// <summary>
        /// Latch for the hero image. Once an image has been found it stays set, so later state
        /// changes keep the current picture; LaunchGameAsync clears it so the image is looked up
        /// again after the game exits.
        /// </summary>
        private bool _heroLoaded;
        public ImageSource HeroImage
        {
            get { return _heroImage; }
            private set { SetProperty(ref _heroImage, value, "HeroImage"); }
        }

        /// <summary>
        /// Picks the first readable title-card picture from a list of candidate game folders and
        /// publishes it as HeroImage. If none is found, the latch stays clear and the previous
        /// HeroImage, possibly null, is left as it is, so a later call tries again.
        /// </summary>
        private async Task RefreshHeroImageAsync()
        {
            if (_heroLoaded) return; // it's the same game; keep the image
            // Candidate roots in priority order: the dump path in the settings, the dump path the
            // installation reports, app0 under the install folder, and the app0 under
            // Build\RunHybrid. Null or empty entries are skipped in the loop below.
            string[] roots =
            {
                _settings?.GameDumpPath,
                _installationState?.GameDumpPath,
                _installationState?.InstallPath == null ? null : Path.Combine(_installationState.InstallPath, "app0"),
                Path.Combine(_rootDirectory, "Build", "RunHybrid", "app0")
            };
            // The search and decode run on a thread-pool thread over the array built above on the
            // calling thread. Later edits to the settings do not change the roots of this search.
            ImageSource loaded = await Task.Run<ImageSource>(() =>
            {
                foreach (string root in roots)
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    // Within a root, pic0 is preferred over pic1 and pic2. The first file that
                    // decodes ends the whole search.
                    foreach (string pic in new[] { "pic0.png", "pic1.png", "pic2.png" })
                    {
                        try
                        {
                            string path = Path.Combine(root, "sce_sys", pic);
                            if (!File.Exists(path)) continue;
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            bmp.BeginInit();
                            // OnLoad reads the whole image during EndInit, so the file is not kept
                            // open afterwards, and a locked or broken file fails inside this try.
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bmp.DecodePixelWidth = 1600; // bound the decoded size
                            bmp.UriSource = new Uri(path, UriKind.Absolute);
                            bmp.EndInit();
                            // A frozen bitmap can be used from a thread other than the one that
                            // created it. The UI thread needs that, because this bitmap was built
                            // on the thread pool.
                            bmp.Freeze();
                            return bmp;
                        }
                        catch { /* unreadable/locked file — try the next one */ }
                    }
                }
                return null;
            });
            // Only a successful load sets the latch.
            if (loaded != null)
            {
                _heroLoaded = true;
                HeroImage = loaded;
            }
        }
        public HardwareInfo HardwareInfo { get { return _hardwareInfo; } set { SetProperty(ref _hardwareInfo, value, "HardwareInfo"); } }
        public ObservableCollection<ControllerInfo> Controllers { get { return _controllers; } set { SetProperty(ref _controllers, value, "Controllers"); } }
        public ControllerInfo SelectedController { get { return _selectedController; } set { SetProperty(ref _selectedController, value, "SelectedController"); } }
        public UpdateState UpdateState { get { return _updateState; } set { SetProperty(ref _updateState, value, "UpdateState"); } }
        /// <summary>
        /// True when an update is offered or one was ignored, unless a downloaded update is already
        /// waiting for a restart. Example: after IgnoreUpdate, UpdateAvailable is false and
        /// IgnoredUpdate is set, so this stays true and the download is still offered.
        /// </summary>
        public bool HasUpdateAction { get { return (UpdateState.UpdateAvailable || UpdateState.IgnoredUpdate != null) && !UpdateState.IsReadyToRestart; } }
        public bool IsUpdateReady { get { return UpdateState.IsReadyToRestart; } }
        /// <summary>
        /// True only in the ignored case: no update is currently offered, but an earlier one was
        /// set aside.
        /// </summary>
        public bool HasIgnoredUpdate { get { return !UpdateState.UpdateAvailable && UpdateState.IgnoredUpdate != null; } }
        public bool ShowUpdateNotification { get { return _showUpdateNotification; } set { SetProperty(ref _showUpdateNotification, value, "ShowUpdateNotification"); } }
        public bool IsLaunching { get { return _isLaunching; } set { SetProperty(ref _isLaunching, value, "IsLaunching"); } }
        public bool IsLoading { get { return _isLoading; } set { SetProperty(ref _isLoading, value, "IsLoading"); } }
        public string StatusMessage { get { return _statusMessage; } set { SetProperty(ref _statusMessage, value, "StatusMessage"); } }
        /// <summary>
        /// Built from the executing assembly's version using Major, Minor and Build; Revision is
        /// dropped. When there is no version, only the product name is shown.
        /// </summary>
        public string AppVersionText
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "AstroHybrid" : string.Format("AstroHybrid v{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }

        public ICommand NavigateCommand { get; }
        public ICommand LaunchGameCommand { get; }
        public ICommand ApplyBestSettingsCommand { get; }
        public ICommand OpenSupportCommand { get; }
        public ICommand OpenContributeCommand { get; }

        /// <summary>
        /// Hands the link to the shell so its default handler opens it. Any failure is reported
        /// both in the status bar and in a message box showing the link and the error text.
        /// </summary>
        private void OpenLink(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                StatusMessage = "Could not open the browser";
                MessageBox.Show("Could not open " + url + "\n" + ex.Message, "AstroHybrid", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        public ICommand RefreshControllersCommand { get; }
        public ICommand RepairInstallationCommand { get; }
        public ICommand RebuildInstallationCommand { get; }
        public ICommand OpenInstallFolderCommand { get; }
        public ICommand OpenLogFolderCommand { get; }
        public ICommand ExportSupportLogsCommand { get; }
        public ICommand ChangeInstallLocationCommand { get; }
        public ICommand UninstallCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand DownloadUpdateCommand { get; }
        public ICommand IgnoreUpdateCommand { get; }
        public ICommand DismissUpdateNotificationCommand { get; }
        public ICommand RestartToUpdateCommand { get; }

        /// <summary>
        /// Startup sequence, and the order matters. Settings load first because the GPU choice, the
        /// apply-best flag and the auto flags come from them. Hardware must be known before
        /// ApplyBestSettings, ResolveAutoGraphics and Sanitize, which read it. Any exception stops
        /// the remaining steps, ends up in StatusMessage and still clears IsLoading.
        /// </summary>
        private async Task InitializeAsync()
        {
            // IsLoading keeps the Settings assignments below from saving the file one by one. The
            // result is written once near the end of the try.
            IsLoading = true;
            StatusMessage = "Loading...";
            try
            {
                Settings = _settingsManager.Load();
                InstallationState = await _installationManager.GetInstallationStateAsync();
                // Hardware detection runs on the thread pool; the saved GPU index is then applied
                // to the result in place.
                HardwareInfo = await Task.Run(() => _hardwareDetector.DetectHardware());
                HardwareInfo.SelectGpu(Settings.Gpu);
                // SelectGpu changed the object already assigned, so the setter would not announce
                // it; the change is raised by name instead.
                OnPropertyChanged("HardwareInfo");
                await RefreshControllersAsync();
                if (Settings.ApplyBestOnStart)
                {
                    // The flag is cleared before ApplyBestSettings runs, so the save inside it
                    // already stores false and the preset is applied only once. When the game is
                    // not installed, the flag stays set for a later start.
                    if (InstallationState?.IsInstalled == true) { Settings.ApplyBestOnStart = false; ApplyBestSettings(); }
                }
                // Normalize first, then fill the automatic choices, then Sanitize. Sanitize runs
                // last so whatever the auto step picked is still limited to what this GPU and the
                // FSR frame generation runtime support.
                Settings.NormalizeResolution();
                ResolveAutoGraphics();
                var fsrAvailable = LauncherService.FsrFrameGenRuntimeAvailable(_rootDirectory);
                if (HardwareInfo != null) Settings.Sanitize(HardwareInfo.SupportsDlss, HardwareInfo.SupportsFrameGeneration, HardwareInfo.SupportsReflex, HardwareInfo.MaxFrameGenMultiplier, fsrAvailable, HardwareInfo.SupportsXess);
                else Settings.Sanitize(true, true, true, 4, fsrAvailable, true);
                // The one save for the whole startup, made while IsLoading is still true.
                _settingsManager.Save(Settings);
                StatusMessage = (InstallationState?.IsInstalled == true) ? "Ready" : "Setup required";

                // An installed conversion without the processor-specific conversion hangs on some
                // Intel processors; offer to convert the game again from the saved dump.
                var installedFeatures = GameFeatures.Load(Path.Combine(_rootDirectory, "Build", "RunHybrid"));
                var setup = new GameSetup(_rootDirectory);
                // Every condition must hold, and they are checked left to right, stopping at the
                // first false one. The question box therefore appears only for an installed
                // release layout whose features file exists without the conversion, on a processor
                // that needs it, with a dump path saved.
                if ((InstallationState?.IsInstalled == true) && setup.IsReleaseLayout && installedFeatures != null && !installedFeatures.IntelConversion
                    && GameSetup.NeedsIntelConversion()
                    && !string.IsNullOrEmpty(Settings.GameDumpPath)
                    && MessageBox.Show("This PC's processor needs an updated conversion of the game (it fixes the hang after the title screen on Intel processors).\n\nConvert the game again now? It takes about a minute.", "AstroHybrid", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    StatusMessage = "Converting the game for this processor...";
                    try
                    {
                        // RepairAsync works from Settings.GameDumpPath, which the condition above
                        // required to be non-empty.
                        await _installationManager.RepairAsync();
                        InstallationState = await _installationManager.GetInstallationStateAsync();
                        // The repair saved the dump's version and manifest to the file.
                        Settings = _settingsManager.Load();
                        StatusMessage = "Ready";
                    }
                    catch (Exception ex) { StatusMessage = "Conversion failed: " + ex.Message; }
                }
            }
            catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
            finally { IsLoading = false; }

            // Runs after IsLoading has been cleared, and only when automatic checks are on and the
            // RECOMPLAUNCHER environment variable is not "1". It is not awaited.
            if (Settings.AutoCheckUpdates && Environment.GetEnvironmentVariable("RECOMPLAUNCHER") != "1")
                CheckForUpdatesAfterStartupAsync();
        }

        /// <summary>
        /// Waits three seconds, then runs a non-forced check. CheckForUpdatesAsync still returns at
        /// once if AutoCheckUpdates was turned off in the meantime.
        /// </summary>
        private async Task CheckForUpdatesAfterStartupAsync()
        {
            await Task.Delay(3000);
            await CheckForUpdatesAsync(false);
        }

        /// <summary>
        /// Launch flow: refuse without an installation, verify the dump link, then run the game
        /// through LauncherService and read its exit code. A non-zero code is turned into a dialog
        /// by DescribeExitFailure, which may return nothing to show.
        /// </summary>
        private async Task LaunchGameAsync()
        {
            if (InstallationState?.IsInstalled != true)
            {
                MessageBox.Show("Please complete the setup first.", "AstroHybrid", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Catch a dump folder that was moved, renamed or lives on an unplugged drive BEFORE
            // the emulator tries to open it, and offer the repair that fixes it.
            if (!await EnsureGameLinkAsync()) return;

            IsLaunching = true;
            StatusMessage = "Launching Astro Bot...";
            HeroImage = null; // the game owns the screen from now on
            // Clearing the latch lets the lookup in the finally block load the picture again after
            // the game has exited.
            _heroLoaded = false;

            try
            {
                // The returned value is the game's exit code, and 0 is taken as a normal exit.
                int exitCode = await _launcherService.LaunchGameAsync(Settings, HardwareInfo);

                // Example: code 321 with nothing recognized in the logs shows "Game exited with
                // code 321" in the status bar, and the dialog below adds the renderer explanation
                // from DescribeKnownExitCode.
                StatusMessage = exitCode == 0 ? "Game exited normally" : string.Format("Game exited with code {0}", exitCode);

                if (exitCode != 0)
                {
                    string hint = DescribeExitFailure(exitCode);
                    // An empty hint means an unknown code and nothing recognized in the logs. No
                    // dialog is shown then, and the status bar still carries the code.
                    if (!string.IsNullOrEmpty(hint))
                        MessageBox.Show(hint, "AstroHybrid - Game Exited With Error",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Launch error: " + ex.Message;
                MessageBox.Show("Failed to launch game:\n" + ex.Message, "AstroHybrid", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsLaunching = false; RefreshHeroImageAsync(); }
        }

        /// <summary>
        /// Overwrites the settings with the preset from PickBestSettings plus fixed values:
        /// lighting, FPS and speed at 0, fullscreen on, both auto flags on, controller 0 and rumble
        /// at 70 percent. Nothing changes when hardware detection has not produced a result.
        /// </summary>
        private void ApplyBestSettings()
        {
            if (HardwareInfo == null) return;
            var preset = PickBestSettings(HardwareInfo);
            Settings.Lighting = 0; Settings.Fps = 0; Settings.Speed = 0;
            Settings.Size = preset.Size; Settings.Ultrawide = preset.Ultrawide; Settings.Fullscreen = true;
            Settings.Upscale = preset.Upscale; Settings.FrameGenMode = preset.FrameGenMode; Settings.FrameGenTarget = preset.FrameGenTarget;
            Settings.LowLatency = preset.LowLatency;
            Settings.UpscaleAuto = true; Settings.FrameGenAuto = true;
            // RumblePercent and the older Rumble index are written together, so both forms hold
            // the same 70 percent.
            Settings.Controller = 0; Settings.RumblePercent = 70; Settings.Rumble = RumbleSetting.ToLegacyIndex(70);
            // Saved explicitly here; the Settings change raised below saves again unless a load is
            // running.
            _settingsManager.Save(Settings);
            StatusMessage = "Applied best settings for this PC";
            // The fields changed in place, so the pages are told to read them again.
            OnPropertyChanged("Settings");
        }

        /// <summary>
        /// Fills in the graphics values the user left on automatic. Only the upscaler and frame
        /// generation fields change, and the two rules at the end hold whether or not the auto
        /// flags are set.
        /// </summary>
        public void ResolveAutoGraphics()
        {
            if (HardwareInfo == null) return;
            var preset = PickBestSettings(HardwareInfo);
            // The upscaler recommendation depends on the chosen resolution tier and on whether the
            // XeSS runtime is present.
            if (Settings.UpscaleAuto)
                Settings.Upscale = HardwareDetector.RecommendUpscaler(HardwareInfo, Settings.Size, XessRuntimeInstalled);
            if (Settings.FrameGenAuto)
            {
                // Example: frame generation was off, the upscaler resolves to 1 and the preset
                // mode is 1, so the mode becomes 1 and the preset's target is copied. If frame
                // generation was already on, the user's target is kept.
                bool wasOff = Settings.FrameGenMode == 0;
                Settings.FrameGenMode = Settings.Upscale == 1 ? preset.FrameGenMode : 0;
                if (wasOff && Settings.FrameGenMode != 0) Settings.FrameGenTarget = preset.FrameGenTarget;
            }
            // Frame generation is only kept with upscaler value 1, even when FrameGenAuto is off.
            if (Settings.Upscale != 1) Settings.FrameGenMode = 0;
            // Non-zero frame generation turns FSR frame generation off, so after this method the
            // two are never on together.
            if (Settings.FrameGenMode != 0) Settings.FsrFrameGen = false;
        }

        /// <summary>
        /// Puts the display and graphics settings back to AppSettings defaults and this PC's
        /// preset, and returns the GPU choice to automatic. Controller, rumble and paths are left
        /// as they are.
        /// </summary>
        public void RestoreGraphicsDefaults()
        {
            if (HardwareInfo == null) return;

            // A fresh AppSettings supplies default values for the fields that have no
            // hardware-dependent preset.
            var defaults = new AppSettings();
            var preset = PickBestSettings(HardwareInfo);

            Settings.Lighting = defaults.Lighting;
            Settings.Fps = defaults.Fps;
            Settings.Size = preset.Size;
            Settings.Ultrawide = preset.Ultrawide;
            Settings.Fullscreen = defaults.Fullscreen;
            Settings.WindowSize = defaults.WindowSize;
            Settings.VSync = defaults.VSync;
            Settings.Overlay = defaults.Overlay;
            Settings.DlssQuality = defaults.DlssQuality;
            // -1 is stored and applied to HardwareInfo together, so the saved choice and the
            // detected selection agree before the preset is recomputed.
            Settings.Gpu = -1;
            HardwareInfo.SelectGpu(-1);
            // Recomputed after the GPU selection returns to automatic, because the selected GPU's
            // VRAM and RTX series feed the resolution tier, upscaler, frame generation and latency
            // values.
            preset = PickBestSettings(HardwareInfo);
            Settings.Size = preset.Size;
            Settings.UpscaleAuto = true;
            Settings.FrameGenAuto = true;
            Settings.Upscale = preset.Upscale;
            Settings.FrameGenMode = preset.FrameGenMode;
            Settings.FrameGenTarget = preset.FrameGenTarget;
            Settings.LowLatency = preset.LowLatency;
            // Written explicitly; the Settings notification below can write it once more unless a
            // load is running.
            _settingsManager.Save(Settings);
            StatusMessage = "Graphics settings restored to the defaults for this PC";
            // Both objects changed in place, so both are raised by name for the pages to read them
            // again.
            OnPropertyChanged("HardwareInfo");
            OnPropertyChanged("Settings");
        }

        // Exposes the recommended preset for a given PC to other parts of the launcher.
        internal (int Size, bool Ultrawide, int Upscale, int FrameGenMode, int FrameGenTarget, bool LowLatency) BestSettingsFor(HardwareInfo pc)
        {
            return PickBestSettings(pc);
        }

        /// <summary>
        /// Command entry point with a void signature; the refresh is started and not awaited.
        /// </summary>
        private void RefreshControllers()
        {
            RefreshControllersAsync();
        }

        private async Task RefreshControllersAsync()
        {
            // Detection runs on the thread pool, and the list is refilled after the await on the
            // caller's context.
            var detected = await Task.Run(() => _controllerDetector.DetectControllers());
            // The same collection is cleared and refilled rather than replaced, so views bound to
            // it keep their reference and see the item changes.
            Controllers.Clear();
            foreach (var c in detected) Controllers.Add(c);
            // The pages reading from the list (the recommended controller) are told it changed.
            OnPropertyChanged("Controllers");
        }

        /// <summary>
        /// Verifies the game dump link before the game is launched. Returns false (and explains) when
        /// the link is broken, offering a repair.
        /// </summary>
        private async Task<bool> EnsureGameLinkAsync()
        {
            string broken;
            // The helper examines the installed copy under Build\RunHybrid and returns a
            // description of the problem, or null when the link is intact.
            try { broken = GameSetup.DescribeBrokenGameLink(Path.Combine(_rootDirectory, "Build", "RunHybrid")); }
            catch { return true; } // unreadable link info: let the launch try

            if (broken == null) return true;

            // The advice depends on whether the saved dump still exists. If it does, the links are
            // stale and a repair helps; if not, the drive or folder is gone and the user must
            // reconnect it or pick a new source.
            bool hasDump = GameSource.Exists(Settings.GameDumpPath);
            string advice = hasDump
                ? "This usually means the game links are out of date. Repair the installation now?"
                : ("The game dump" + (string.IsNullOrEmpty(Settings.GameDumpPath) ? "" : " (" + Settings.GameDumpPath + ")")
                   + " was moved, renamed or is on a drive that is not connected. Connect the drive and press Play again, or choose the dump's new folder and repair now?");
            var choice = MessageBox.Show("Astro Bot can't start: " + broken + ".\n\n" + advice,
                "AstroHybrid", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // No, or closing the box, cancels the launch without repairing.
            if (choice != MessageBoxResult.Yes) return false;

            // The repair asks for its own source and confirmation, so it may still be cancelled.
            // False is returned in every case after it.
            await RepairInstallationAsync();
            return false; // the dump may have changed; the user presses Play again
        }

        /// <summary>
        /// Returns the saved dump path without asking when it still exists; otherwise the user
        /// picks a folder or an archive, which is then validated. Returns null when a dialog is
        /// cancelled or validation fails. A version warning is shown but does not reject the
        /// source.
        /// </summary>
        private async Task<string> SelectRepairSourceAsync()
        {
            if (GameSource.Exists(Settings.GameDumpPath)) return Settings.GameDumpPath;
            var choice = MessageBox.Show(
                "Select your game source.\n\nYes: extracted game folder\nNo: standalone ZArchive (.zar), PS5 fake package (.pkg) or image (.ffpfsc, .ffpfs, .ffpkg, .exfat)\nCancel: keep the saved path",
                "Select game source", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            string selected;
            // Yes picks a folder, No picks an archive file, and Cancel returns null.
            if (choice == MessageBoxResult.Yes)
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog()
                {
                    Description = "Select the extracted Astro Bot dump folder",
                    ShowNewFolderButton = false
                })
                {
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
                    selected = dialog.SelectedPath;
                }
            }
            else if (choice == MessageBoxResult.No)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog()
                {
                    Title = "Select your Astro Bot ZArchive, package or image",
                    Filter = "Game archives (*.zar, *.pkg, *.ffpfsc, *.ffpfs, *.ffpkg, *.exfat)|*.zar;*.pkg;*.ffpfsc;*.ffpfs;*.ffpkg;*.exfat|ZArchive files (*.zar)|*.zar|PS5 fake packages (*.pkg)|*.pkg|PS5 images (*.ffpfsc, *.ffpfs, *.ffpkg, *.exfat)|*.ffpfsc;*.ffpfs;*.ffpkg;*.exfat",
                    CheckFileExists = true,
                    Multiselect = false
                };
                // The WPF dialog returns a nullable bool, so null and false both count as cancel.
                if (dialog.ShowDialog() != true) return null;
                selected = dialog.FileName;
            }
            else return null;

            // The chosen source is validated before use, with no progress reporting and no
            // cancellation.
            var info = await new GameValidator(100000000L)
                .ValidateGameDumpAsync(selected, null, System.Threading.CancellationToken.None);
            if (!info.IsValid)
            {
                MessageBox.Show(info.ValidationError ?? "That source is not an Astro Bot dump.",
                    "AstroHybrid", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            if (!string.IsNullOrEmpty(info.Warning))
            {
                MessageBox.Show(info.Warning, "AstroHybrid - Game version",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return selected;
        }
        /// <summary>
        /// Repair flow: choose and validate a source, confirm, save the source, run RepairAsync,
        /// then reload both the installation state and the settings file. A false result only
        /// changes the status, and an exception is reported in the status bar.
        /// </summary>
        private async Task RepairInstallationAsync()
        {
            var source = await SelectRepairSourceAsync();
            if (source == null) return;
            var result = MessageBox.Show("This will rebuild the installation from your game dump. Continue?",
                "Repair Installation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            IsLoading = true;
            StatusMessage = "Repairing installation...";
            try
            {
                // Save the selected source before Repair reads Settings.GameDumpPath.
                Settings.GameDumpPath = source; _settingsManager.Save(Settings);
                var success = await _installationManager.RepairAsync();
                if (success)
                {
                    InstallationState = await _installationManager.GetInstallationStateAsync();
                    // The repair saved the dump's version and manifest to the file; IsLoading keeps this from saving.
                    Settings = _settingsManager.Load();
                    StatusMessage = "Repair complete";
                }
                else StatusMessage = "Repair failed";
            }
            catch (Exception ex) { StatusMessage = "Repair error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Same flow as the repair, but calls RebuildAsync after the source has been saved.
        /// </summary>
        private async Task RebuildInstallationAsync()
        {
            var source = await SelectRepairSourceAsync();
            if (source == null) return;
            var result = MessageBox.Show("This will completely rebuild the installation. Continue?",
                "Rebuild Installation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            IsLoading = true;
            StatusMessage = "Rebuilding installation...";
            try
            {
                // Save the selected source before Rebuild reads Settings.GameDumpPath.
                Settings.GameDumpPath = source; _settingsManager.Save(Settings);
                var success = await _installationManager.RebuildAsync();
                if (success)
                {
                    InstallationState = await _installationManager.GetInstallationStateAsync();
                    // The rebuild saved the dump's version and manifest to the file; IsLoading keeps this from saving.
                    Settings = _settingsManager.Load();
                    StatusMessage = "Rebuild complete";
                }
                else StatusMessage = "Rebuild failed";
            }
            catch (Exception ex) { StatusMessage = "Rebuild error: " + ex.Message; }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Moves the installation to a folder the user picks, and cancelling the dialog does
        /// nothing. Only the installation state is read again afterwards; the settings are not
        /// reloaded.
        /// </summary>
        private async Task ChangeInstallLocationAsync()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "Select new installation location",
                ShowNewFolderButton = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                IsLoading = true;
                StatusMessage = "Moving installation...";
                try
                {
                    await _installationManager.ChangeInstallLocationAsync(dialog.SelectedPath);
                    InstallationState = await _installationManager.GetInstallationStateAsync();
                    StatusMessage = "Installation moved successfully";
                }
                catch (Exception ex) { StatusMessage = "Move error: " + ex.Message; }
                finally { IsLoading = false; }
            }
        }

        /// <summary>
        /// Two confirmations are required before UninstallAsync runs, and declining either one
        /// leaves everything as it was.
        /// </summary>
        private async Task UninstallAsync()
        {
            var result = MessageBox.Show(
                "This will remove all AstroHybrid generated files. Your original game dump will NOT be deleted. Continue?",
                "Uninstall AstroHybrid", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                var confirm = MessageBox.Show("Are you sure? This cannot be undone.",
                    "Confirm Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    IsLoading = true;
                    StatusMessage = "Uninstalling...";
                    try
                    {
                        await _installationManager.UninstallAsync();
                        // Read again so the bindings see the installation state after the removal.
                        InstallationState = await _installationManager.GetInstallationStateAsync();
                        // The uninstall cleared FirstRunComplete in the file, so setup runs again on the next start.
                        Settings = _settingsManager.Load();
                        StatusMessage = "Uninstall complete. Run setup to reinstall.";
                    }
                    catch (Exception ex) { StatusMessage = "Uninstall error: " + ex.Message; }
                    finally { IsLoading = false; }
                }
            }
        }

        /// <summary>
        /// Derives the recommended resolution tier, ultrawide flag, upscaler, frame generation
        /// mode, target index and low-latency flag from the screen and the selected GPU. The tier
        /// comes from the aspect ratio first and video memory second, and the upscaler is
        /// recommended for the final tier.
        /// </summary>
        private (int Size, bool Ultrawide, int Upscale, int FrameGenMode, int FrameGenTarget, bool LowLatency) PickBestSettings(HardwareInfo pc)
        {
            int size = AppSettings.DefaultResolutionIndex; bool ultrawide = false;
            // A height of 0 would divide by zero, so such a screen is treated as 16:9 and falls
            // into the standard branch.
            double aspect = pc.ScreenHeight > 0 ? (double)pc.ScreenWidth / pc.ScreenHeight : 16.0 / 9.0;
            // At aspect 3.2 or more, 5120x1440 (3.56) gives tier 6, 3840x1080 (3.56) gives tier 7,
            // and other such screens get 4. From 2.1 to below 3.2, 5120x2160 (2.37) gives 8,
            // 3440x1440 (2.39) gives 5, and others get 4. Narrower screens walk presets 0, 1, 2, 3
            // and 9 in that order and keep the last one that fits in both dimensions. If none
            // fits, the default index stays.
            if (aspect >= 3.2) { ultrawide = true; size = pc.ScreenWidth >= 5120 && pc.ScreenHeight >= 1440 ? 6 : pc.ScreenWidth >= 3840 && pc.ScreenHeight >= 1080 ? 7 : 4; }
            else if (aspect >= 2.1) { ultrawide = true; size = pc.ScreenWidth >= 5120 && pc.ScreenHeight >= 2160 ? 8 : pc.ScreenWidth >= 3440 && pc.ScreenHeight >= 1440 ? 5 : 4; }
            else foreach (int preset in new[] { 0, 1, 2, 3, 9 }) { var p = AppSettings.ResolutionPresets[preset]; if (p.Width <= pc.ScreenWidth && p.Height <= pc.ScreenHeight) size = preset; }

            // Step the resolution tier down on cards with less than 11 GB of video memory.
            int vram = pc.SelectedGpu == null ? 0 : pc.SelectedGpu.VramMb;
            // Unknown video memory, reported as 0 or with no selected GPU, skips the step-down.
            // Example: 8192 MB is below 11264, so tier 9 becomes 3 and tier 8 becomes 5; other
            // tiers are kept.
            if (vram > 0 && vram < 11 * 1024)
            {
                if (size == 9) size = 3;
                if (size == 8) size = 5;
            }
            int upscale = HardwareDetector.RecommendUpscaler(pc, size, XessRuntimeInstalled);
            // Low latency is recommended for RtxSeries 20 and higher.
            bool lowLatency = pc.RtxSeries >= 20;
            // Defaults when frame generation is not recommended: mode 0 and target index 2.
            int frameGenMode = 0; int frameGenTarget = 2;
            // The target is a frame rate mapped to its index in steps. Example: RtxSeries 50 at
            // 144 Hz gives 120, index 4; RtxSeries 50 at 100 Hz gives 90, index 3; RtxSeries 40 at
            // any rate gives 60, index 2. An index of -1 falls back to 2.
            if (pc.RtxSeries >= 40) { frameGenMode = 1; int target = pc.RtxSeries >= 50 && pc.RefreshRate >= 120 ? 120 : pc.RtxSeries >= 50 && pc.RefreshRate >= 90 ? 90 : 60; int[] steps = { 0, 50, 60, 90, 120, 144, 165 }; frameGenTarget = Array.IndexOf(steps, target); if (frameGenTarget < 0) frameGenTarget = 2; }
            return (size, ultrawide, upscale, frameGenMode, frameGenTarget, lowLatency);
        }

        /// <summary>
        /// Handles UpdateService state changes. The new state object replaces the current one, then
        /// the banner rules run in order, so the last rule wins. An offered update shows the banner
        /// unless a download or install is running, a state with nothing to offer hides it, and any
        /// busy or ready-to-restart state shows it again.
        /// </summary>
        private void OnUpdateStateChanged(UpdateState state)
        {
            UpdateState = state;

            if (state.UpdateAvailable && state.LatestUpdate != null && !state.IsChecking)
            {
                if (!ShowUpdateNotification && !state.IsDownloading && !state.IsInstalling)
                {
                    ShowUpdateNotification = true;
                }
            }
            else if (!state.UpdateAvailable && !state.IsBusy && !state.IsReadyToRestart)
            {
                ShowUpdateNotification = false;
            }

            if (state.IsBusy || state.IsReadyToRestart)
            {
                ShowUpdateNotification = true;
            }

            // The computed properties read UpdateState, so each is raised by name for its bindings
            // to refresh; the two commands then re-check whether they can run.
            OnPropertyChanged("UpdateState");
            OnPropertyChanged("HasUpdateAction");
            OnPropertyChanged("HasIgnoredUpdate");
            OnPropertyChanged("IsUpdateReady");
            (DownloadUpdateCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RestartToUpdateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A forced check runs whatever the settings say; an automatic one returns at once when
        /// AutoCheckUpdates is off.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool forceCheck = false)
        {
            if (_updateService == null) return;
            if (!forceCheck && !Settings.AutoCheckUpdates) return;
            await _updateService.CheckForUpdatesAsync(forceCheck);
        }

        /// <summary>
        /// Installs the offered update, or the ignored one when none is offered, so an ignored
        /// version can still be installed on request. The banner is shown first so download
        /// progress is visible, and nothing is installed when the download fails.
        /// </summary>
        private async Task DownloadAndInstallUpdateAsync()
        {
            if (_updateService == null) return;
            var updateInfo = UpdateState.LatestUpdate ?? UpdateState.IgnoredUpdate;
            if (updateInfo == null) return;

            ShowUpdateNotification = true;
            var downloadSuccess = await _updateService.DownloadUpdateAsync(updateInfo);

            if (!downloadSuccess) return;

            var result = await _updateService.InstallUpdateAsync(updateInfo);
            if (result)
            {
                // After a successful install, the ignore entry is cleared in a copy loaded from
                // the file, which is saved straight back.
                var settings = _settingsManager.Load();
                settings.IgnoredUpdateVersion = null;
                _settingsManager.Save(settings);
            }
        }

        /// <summary>
        /// Refuses while a launch is running or LauncherService reports the game process alive. A
        /// failing restart leaves the launcher running and tells the user to download the update
        /// again.
        /// </summary>
        private async Task RestartToUpdateAsync()
        {
            if (_updateService == null) return;
            // Never restart while the game is running; ask the user to close Astro Bot first.
            if (IsLaunching || _launcherService.IsGameRunning())
            {
                MessageBox.Show("Close Astro Bot first, then press Restart launcher to finish the update.",
                    "AstroHybrid", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try { await _updateService.RestartToApplyUpdateAsync(); }
            catch (Exception ex)
            {
                MessageBox.Show("The update could not be finished: " + ex.Message + "\n\nPress Update to download it again.",
                    "AstroHybrid", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Moves the offered update into the ignored slot: the update service and Settings both
        /// record the version, the banner is hidden and UpdateAvailable is cleared. Nothing happens
        /// when no update is offered. The ignored update stays in UpdateState, so HasUpdateAction
        /// still offers it.
        /// </summary>
        private void IgnoreUpdate()
        {
            if (UpdateState.LatestUpdate != null)
            {
                _updateService?.IgnoreVersion(UpdateState.LatestUpdate.Version);
                // The window's copy too, or its next save writes the version away again.
                Settings.IgnoredUpdateVersion = UpdateState.LatestUpdate.Version;
                ShowUpdateNotification = false;
                UpdateState.IgnoredVersion = UpdateState.LatestUpdate.Version;
                UpdateState.IgnoredUpdate = UpdateState.LatestUpdate;
                UpdateState.LatestUpdate = null;
                UpdateState.UpdateAvailable = false;
                OnPropertyChanged("UpdateState");
                OnPropertyChanged("HasUpdateAction");
                OnPropertyChanged("HasIgnoredUpdate");
            }
        }

        /// <summary>
        /// Starts a new instance from the executing assembly's file and shuts this one down; if the
        /// start fails, it shuts down anyway.
        /// </summary>
        private void RestartLauncher()
        {
            try
            {
                var exePath = Assembly.GetExecutingAssembly().Location;
                Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch { Application.Current.Shutdown(); }
        }

        /// <summary>
        /// Turns an emulator exit code into a user-facing explanation. A hint found in the run
        /// logs wins over the explanation of the exit code.
        /// </summary>
        private string DescribeExitFailure(int exitCode)
        {
            // Scans the error log first, then the output log. A missing file, a locked file or a
            // log with no known signature moves on to the next one. A whole-message hint is
            // returned at once, while a partial hint ends the scan and is kept as the explanation.
            string explanation = null;
            foreach (var name in new[] { "hybrid-run.err.log", "hybrid-run.out.log" })
            {
                try
                {
                    string logPath = Path.Combine(_rootDirectory, "Logs", name);
                    if (!File.Exists(logPath)) continue;
                    bool wholeMessage;
                    var hint = HintFromLog(ReadCrashLogSample(logPath), Settings.GameVersion, out wholeMessage);
                    if (hint == null) continue;
                    if (wholeMessage) return hint; // a self-contained hint replaces the whole message
                    explanation = hint;
                }
                catch (IOException) { continue; /* log still open/locked; try the next one */ }
                catch (UnauthorizedAccessException) { continue; /* same */ }
                // Reached only after a partial hint was stored, so the output log is not read when
                // the error log already gave one.
                break;
            }
            // Without a log hint, fall back to the explanation of the exit code.
            if (string.IsNullOrEmpty(explanation))
                explanation = DescribeKnownExitCode(exitCode, Path.Combine(_rootDirectory, "Build", "RunHybrid"));
            // With no log hint and an unknown exit code, an empty string is returned and the
            // caller shows no dialog.
            if (string.IsNullOrEmpty(explanation)) return "";

            // Example: exit code -1073741819 with no log hint yields the access-violation text,
            // framed by the code and the log locations.
            return string.Format(
                "Astro Bot exited with code {0}.\n\n{1}\n\nLogs are in Logs\\hybrid-run.out.log and Logs\\hybrid-run.err.log (or use 'Export Support Logs' on the Installation page).",
                exitCode, explanation);
        }

        /// <summary>
        /// Explanation for a known AstroHybrid exit code (as returned by
        /// <see cref="AstroHybrid.App.Services.LauncherService.LaunchGameAsync"/>). Returns an
        /// empty string for any other code.
        /// </summary>
        internal static string DescribeKnownExitCode(int exitCode, string runHybridPath = null)
        {
            // Known codes are compared as signed 32-bit values, and the returned texts give their
            // hexadecimal forms.
            if (exitCode == 321)
            {
                return "Renderer initialization or runtime failure (code 321). "
                    + "Make sure your GPU supports Vulkan VK_EXT_mesh_shader "
                    + "and drivers are up to date.";
            }
            if (exitCode == -1073741819)
            {
                return "Access violation (0xC0000005). "
                    + "Try 'Repair Installation' or 'Rebuild Installation' on the Installation page.";
            }
            if (exitCode == -1073740791)
            {
                return "The game stopped itself after a fatal error (0xC0000409). "
                    + "The last lines of Logs\\hybrid-run.err.log say which one; please attach both logs when you report it.";
            }
            // A missing runtime file is named directly; otherwise the generic prerequisites hint applies.
            if (exitCode == -1073741515) // 0xC0000135 STATUS_DLL_NOT_FOUND
            {
                // Only the release files are checked. A null or absent runHybridPath yields an
                // empty list, which leads to the generic prerequisites advice below.
                var missing = FindMissingRuntimeFiles(runHybridPath);
                if (missing.Count > 0)
                {
                    return "A required runtime file is missing (0xC0000135): "
                        + string.Join(", ", missing)
                        + ". Extract the complete AstroHybrid release zip (and check that antivirus "
                        + "did not quarantine any DLL), then try again.";
                }
                return "A required DLL was not found at startup (0xC0000135). "
                    + "Install or repair the Microsoft Visual C++ 2015-2022 Redistributable (x64), "
                    + "ensure your Vulkan GPU driver is up to date, and verify antivirus did not "
                    + "quarantine any files in Build\\RunHybrid.";
            }
            if (exitCode == -1073741511) // 0xC0000139 STATUS_ENTRYPOINT_NOT_FOUND
            {
                return "A DLL entry point was not found at startup (0xC0000139). "
                    + "This usually happens when files from different AstroHybrid releases are "
                    + "mixed together or an outdated Visual C++ / system DLL is loaded. Extract the "
                    + "latest AstroHybrid release into a clean folder (keep Build\\RunHybrid\\_sd_mem "
                    + "for your saves), install the latest Microsoft Visual C++ 2015-2022 "
                    + "Redistributable (x64), and run 'Rebuild Installation'.";
            }
            return "";
        }

        /// <summary>
        /// The runtime files that ship with every AstroHybrid release, checked after an exit
        /// code 0xC0000135. Returns the ones that are missing.
        /// </summary>
        private static System.Collections.Generic.List<string> FindMissingRuntimeFiles(string runHybridPath)
        {
            var missing = new System.Collections.Generic.List<string>();
            // A null, empty or absent folder gives an empty list rather than reporting every file
            // as missing.
            if (string.IsNullOrEmpty(runHybridPath) || !Directory.Exists(runHybridPath)) return missing;
            // Names are reported as relative paths, for example libs\libkernel.prx.
            foreach (var name in new[] { "kyty_gpu.dll", "astrohybrid_host.dll",
                Path.Combine("libs", "libkernel.prx"), Path.Combine("libs", "libc.prx") })
            {
                if (!File.Exists(Path.Combine(runHybridPath, name))) missing.Add(name);
            }
            return missing;
        }

        /// <summary>
        /// Reads the part of a crash log worth scanning without loading a huge file: logs up to
        /// 256 KB are read whole, bigger ones as their first and last 128 KB. The tail is decoded
        /// with the encoding detected for the head, from a boundary aligned to that encoding's
        /// code-unit size (2 bytes for UTF-16LE/BE, 4 for UTF-32LE/BE, else 1).
        /// </summary>
        public static string ReadCrashLogSample(string path)
        {
            // Opened with read, write and delete sharing, so a log the game still holds open can
            // be read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // Stream.Read may return fewer bytes than asked, so every request is completed explicitly.
                int ReadSample(byte[] buffer)
                {
                    int total = 0;
                    while (total < buffer.Length)
                    {
                        // Keeps reading until the buffer is full or the stream ends. A return of 0
                        // means end of file, and the count so far is returned.
                        int n = stream.Read(buffer, total, buffer.Length - total);
                        if (n == 0) break;
                        total += n;
                    }
                    return total;
                }
                long length = stream.Length;
                // Example: a 200 KB log is read whole, while a 1 MB log yields its first and last
                // 131072 bytes. These two regions cannot overlap, because such a file is larger
                // than 262144 bytes.
                bool whole = length <= 256 * 1024;
                var headBytes = new byte[(int)Math.Min(length, whole ? length : 128 * 1024)];
                int head = ReadSample(headBytes);
                // The reader detects a byte order mark in the head; without one, it decodes as
                // UTF-8.
                using (var headReader = new StreamReader(new MemoryStream(headBytes, 0, head), true))
                {
                    string headText = headReader.ReadToEnd();
                    if (whole) return headText;

                    // The tail starts mid-file, after any byte order mark, so it is decoded with
                    // the encoding found for the head rather than detected again.
                    Encoding encoding = headReader.CurrentEncoding;
                    long tailPos = length - 128 * 1024;
                    int unit =
                        encoding.CodePage == 12000 || encoding.CodePage == 12001 ? 4 : // UTF-32LE, UTF-32BE
                        encoding.CodePage == 1200 || encoding.CodePage == 1201 ? 2 : 1; // UTF-16LE, UTF-16BE
                    // Example: a UTF-16 log of 1,000,001 bytes gives tailPos 868,929, which is
                    // aligned down to 868,928. That means 131,073 bytes are read, and decoding
                    // starts on a character boundary.
                    tailPos -= tailPos % unit; // align the boundary for this encoding
                    stream.Position = tailPos;
                    var tailBytes = new byte[length - tailPos];
                    int tail = ReadSample(tailBytes);
                    // A marker line separates the head and the tail, so the gap is visible in the
                    // returned text.
                    return headText + "\n--- middle of log omitted ---\n" + encoding.GetString(tailBytes, 0, tail);
                }
            }
        }

        /// <summary>
        /// Maps known fatal-error signatures from the emulator log(s) to actionable advice.
        /// Returns null when nothing in the text is recognized.  `wholeMessage` is set when the
        /// hint is self-contained and should replace the generic "exited with code" message.
        /// </summary>
        public static string HintFromLog(string text, string gameVersion, out bool wholeMessage)
        {
            // Plain substring match ignoring case; text must not be null.
            bool Has(string s) { return text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0; }
            wholeMessage = false;
            if (Has("VK_EXT_mesh_shader") || Has("meshShader"))
            {
                wholeMessage = true;
                return "Your GPU or Vulkan driver does not support VK_EXT_mesh_shader (required by "
                    + "Astro Bot's NGG mesh shaders).\n\nIf you have an RTX 20+, RX 6000+, or Intel "
                    + "Arc GPU, update your GPU drivers or select your discrete GPU in "
                    + "Graphics Settings.\n(Older GPUs such as GTX 10/16 or RX 5000/RDNA1 lack "
                    + "hardware mesh shader support.)";
            }
            if (Has("VK_ERROR_DEVICE_LOST") || Has("ErrorDeviceLost"))
            {
                return "The graphics driver reset the GPU (Vulkan device lost). Update the GPU driver, "
                    + "close GPU overlays and recording tools, and try a lower resolution or Frame Generation "
                    + "off. If it keeps happening at the same spot, please report it with the logs.";
            }
            if (Has("ErrorOutOfDeviceMemory") || Has("failed to create image") || Has("allocate sparse image memory failed"))
            {
                return "The GPU ran out of video memory. Lower the resolution, use 'Ray Tracing OFF' "
                    + "(faster lighting), turn Frame Generation off, and close other programs that use the GPU "
                    + "(browsers, recording, overlays). Cards with 8 GB or less are the most affected.";
            }
            // Unlike the substring checks, this pattern is case-sensitive and stays on one line.
            // Example: "what(): sceFooBar not implemented" captures sceFooBar, which is quoted in
            // the hint.
            var notImplemented = Regex.Match(text, @"what\(\):\s+(\S[^\r\n]*?) not implemented");
            if (notImplemented.Success)
            {
                return "The game called a PS5 system function that AstroHybrid does not support yet ("
                    + notImplemented.Groups[1].Value + "). Please report this with the logs; "
                    + "it usually happens at the same place every time.";
            }
            if (Has("param.json or param.sfo not found"))
            {
                return "The game's files could not be found (param.json). The dump was probably moved, "
                    + "renamed or is on a drive that is not connected. Reconnect it, or use "
                    + "'Repair Installation' on the Installation page and pick the dump's current folder.";
            }
            // The asset loader signature needs one of the first two strings, or both parts of the
            // Xml message together.
            if (Has("ObjectDefinitionContext") || Has("Duplicated definition name") || (Has("Xml.cpp:") && Has("is broken and failed to load")))
            {
                // A null version is treated as empty, so it gets the general advice. Only a
                // version starting with 01.007.000 gets the advice to update the dump.
                string version = gameVersion ?? "";
                string advice = version.StartsWith("01.007.000")
                    ? "Your dump is game version 01.007.000, which is known to crash this way. "
                    + "Please update the dump to 01.019.000 and run 'Repair Installation'."
                    : "This is known from game version 01.007.000; 01.019.000 is recommended. "
                    + "If your dump is already 01.019.000, please report it with the logs.";
                return "The game stopped in its asset loader (\"Duplicated definition name\" / \"Xml file is broken\"). " + advice;
            }
            return null;
        }

        /// <summary>
        /// Bundles the setup and run logs, the settings file and the installed game description
        /// into a new zip in Logs. Files that do not exist are skipped, each entry is stored under
        /// its bare file name, and any failure is shown in an error box.
        /// </summary>
        private void ExportSupportLogs()
        {
            try
            {
                string logDir = Path.Combine(_rootDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                // The name carries the local date and time to the second, in yyyyMMdd-HHmmss form.
                string zipPath = Path.Combine(logDir, string.Format("astrohybrid-support-{0:yyyyMMdd-HHmmss}.zip", DateTime.Now));
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (var file in new[] {
                        Path.Combine(logDir, "setup.log"),
                        Path.Combine(logDir, "setup-relinker.log"),
                        Path.Combine(logDir, "hybrid-run.out.log"),
                        Path.Combine(logDir, "hybrid-run.err.log"),
                        Path.Combine(_rootDirectory, "Build", "astrohybrid-settings.json"),
                        Path.Combine(_rootDirectory, "Build", "RunHybrid", "astrohybrid-game.json") })
                    {
                        if (File.Exists(file)) zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
                StatusMessage = "Exported support logs to " + Path.GetFileName(zipPath);
                MessageBox.Show("Support logs bundle created (no copyrighted game files included):\n" + zipPath,
                    "Export Support Logs", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to export logs: " + ex.Message, "Export Support Logs", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
