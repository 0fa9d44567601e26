/*
 * Drives the first-run setup screen: the user picks a game folder or archive, the choice is
 * validated asynchronously, and a valid source is then installed and recorded in settings. Every
 * path change or new validation bumps a generation counter and cancels the running check. Each
 * progress report, result and error handler compares its captured generation and path before
 * touching state, so late results from an abandoned check are dropped. Installation uses GameSetup
 * when the root has a release layout and BuildManager otherwise; BuildManager's events are wired
 * to the status, progress and error properties in the constructor. The owner learns the outcome
 * through SetupCompleted and SetupCancelled.
 */
using System;
using System.Threading;
using System.Windows;
using AstroHybrid.App.Services;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.ViewModels;

public class SetupWizardViewModel : ViewModelBase
{
    private readonly GameValidator _gameValidator;
    private readonly BuildManager _buildManager;
    private readonly SettingsManager _settingsManager;
    private readonly string _rootDirectory;
    /// <summary>
    /// Validation routine used for every check; a caller may pass its own, otherwise it forwards to
    /// the GameValidator.
    /// </summary>
    private readonly Func<string, IProgress<ArchiveProgress>, CancellationToken,
        System.Threading.Tasks.Task<GameInfo>> _validateSelectedSource;
    /// <summary>
    /// Token source of the validation in flight, or null when none runs; each new validation
    /// replaces it and CancelValidation clears it.
    /// </summary>
    private CancellationTokenSource _validationCts;
    /// <summary>
    /// Incremented on every cancellation; a validation captures it at start and treats any later
    /// mismatch as a sign it has been superseded.
    /// </summary>
    private int _validationGeneration;

    /// <summary>
    /// Public entry that uses the GameValidator by passing no validation delegate.
    /// </summary>
    public SetupWizardViewModel(string rootDirectory)
        : this(rootDirectory, null)
    {
    }

    internal SetupWizardViewModel(string rootDirectory,
        Func<string, IProgress<ArchiveProgress>, CancellationToken,
        System.Threading.Tasks.Task<GameInfo>> validateSelectedSource)
    {
        _rootDirectory = rootDirectory;
        _gameValidator = new GameValidator(100_000_000);
        _buildManager = new BuildManager(rootDirectory);
        _settingsManager = new SettingsManager(rootDirectory);
        _validateSelectedSource = validateSelectedSource ??
            ((path, progress, token) => _gameValidator.ValidateGameDumpAsync(path, progress, token));

        // BuildManager reports through events rather than a progress object, so its messages,
        // percentages and errors are mapped straight onto the bound properties; these fire only on
        // the non-release install path.
        _buildManager.ProgressChanged += message => StatusMessage = message;
        _buildManager.ProgressPercentChanged += percent => ProgressPercent = percent;
        _buildManager.ErrorOccurred += error =>
        {
            ValidationError = error;
            ShowError = true;
        };

        BrowseCommand = new RelayCommand(BrowseForGameFolder);
        BrowseArchiveCommand = new RelayCommand(BrowseForGameArchive);
        // Enabled only while no check runs and a non-blank path is set; RelayCommand leaves
        // re-evaluation to WPF's CommandManager.
        ValidateCommand = new RelayCommand(async () => await ValidateGameDumpAsync(),
            () => !IsValidating && !string.IsNullOrWhiteSpace(GameDumpPath));
        // Install needs a validated GameInfo and no install already running.
        InstallCommand = new RelayCommand(async () => await InstallAsync(),
            () => !IsInstalling && GameInfo?.IsValid == true);
        // Blocked during installation, since InstallAsync takes no cancellation.
        CancelCommand = new RelayCommand(Cancel, () => !IsInstalling);
    }

    private string _gameDumpPath = "";
    public string GameDumpPath
    {
        get => _gameDumpPath;
        set
        {
            // Strips surrounding whitespace, then quotes, then whitespace again, so a pasted value
            // like ` "C:\Games\Dump" ` becomes C:\Games\Dump.
            var normalized = (value ?? "").Trim().Trim('"').Trim();
            // Any real change invalidates the previous check: the running validation is abandoned
            // and its result, error and proceed state are cleared, so installation cannot start
            // against a path that was not validated.
            if (SetProperty(ref _gameDumpPath, normalized))
            {
                CancelValidation();
                IsValidating = false;
                GameInfo = null;
                CanProceed = false;
                ShowError = false;
            }
        }
    }

    private GameInfo _gameInfo;
    public GameInfo GameInfo
    {
        get => _gameInfo;
        set => SetProperty(ref _gameInfo, value);
    }

    private bool _isValidating;
    public bool IsValidating
    {
        get => _isValidating;
        set => SetProperty(ref _isValidating, value);
    }

    private bool _isInstalling;
    public bool IsInstalling
    {
        get => _isInstalling;
        set => SetProperty(ref _isInstalling, value);
    }

    private string _statusMessage = "Welcome to AstroHybrid Setup";
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    private int _progressPercent;
    public int ProgressPercent
    {
        get => _progressPercent;
        set => SetProperty(ref _progressPercent, value);
    }

    private SetupStep _currentStep;
    public SetupStep CurrentStep
    {
        get => _currentStep;
        set => SetProperty(ref _currentStep, value);
    }

    private bool _canProceed;
    public bool CanProceed
    {
        get => _canProceed;
        set
        {
            if (SetProperty(ref _canProceed, value))
            {
                (InstallCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private string _validationError = "";
    public string ValidationError
    {
        get => _validationError;
        set => SetProperty(ref _validationError, value);
    }

    private bool _showError;
    public bool ShowError
    {
        get => _showError;
        set => SetProperty(ref _showError, value);
    }

    public System.Windows.Input.ICommand BrowseCommand { get; }
    public System.Windows.Input.ICommand BrowseArchiveCommand { get; }
    public System.Windows.Input.ICommand ValidateCommand { get; }
    public System.Windows.Input.ICommand InstallCommand { get; }
    public System.Windows.Input.ICommand CancelCommand { get; }
    public event Action SetupCompleted;
    public event Action SetupCancelled;

    /// <summary>
    /// The WinForms dialog is disposable, hence the using block; a chosen folder is validated at
    /// once.
    /// </summary>
    private void BrowseForGameFolder()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select your Astro Bot PS5 game dump folder (containing eboot.bin)",
            ShowNewFolderButton = false
        })
        {
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Setting the path first cancels any earlier validation before the new one starts.
                GameDumpPath = dialog.SelectedPath;
                ValidateCommand.Execute(null);
            }
        }
    }

    private void BrowseForGameArchive()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select your Astro Bot ZArchive, package or image",
            Filter = "Game archives (*.zar, *.pkg, *.ffpfsc, *.ffpfs, *.ffpkg, *.exfat)|*.zar;*.pkg;*.ffpfsc;*.ffpfs;*.ffpkg;*.exfat|" +
                     "ZArchive files (*.zar)|*.zar|" +
                     "PS5 fake packages (*.pkg)|*.pkg|" +
                     "PS5 images (*.ffpfsc, *.ffpfs, *.ffpkg, *.exfat)|*.ffpfsc;*.ffpfs;*.ffpkg;*.exfat|" +
                     "All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, so both false and null count as no selection.
        if (dialog.ShowDialog() == true)
        {
            GameDumpPath = dialog.FileName;
            ValidateCommand.Execute(null);
        }
    }

    private async System.Threading.Tasks.Task ValidateGameDumpAsync()
    {
        // CancelValidation must run before the generation is read, so this run holds the newest
        // value and every older run sees a mismatch.
        if (string.IsNullOrWhiteSpace(GameDumpPath)) return;
        CancelValidation();
        var generation = _validationGeneration;
        var selectedPath = GameDumpPath;
        var cts = new CancellationTokenSource();
        _validationCts = cts;
        GameInfo = null;
        IsValidating = true;
        ShowError = false;
        ValidationError = "";
        StatusMessage = "Validating game source...";
        ProgressPercent = 0;
        CanProceed = false;

        // Reports that arrive after the path changed or a newer run started are ignored, so a
        // stale check cannot overwrite the progress bar.
        var progress = new Progress<ArchiveProgress>(p =>
        {
            if (generation != _validationGeneration || selectedPath != GameDumpPath) return;
            ProgressPercent = p.Percent;
            // With a known total, the byte counts are appended: ProcessedBytes 1536 and TotalBytes
            // 3072 give the message followed by (1.5 KB / 3.0 KB).
            StatusMessage = p.TotalBytes > 0
                ? $"{p.Message} ({FormatBytes(p.ProcessedBytes)} / {FormatBytes(p.TotalBytes)})"
                : p.Message;
        });

        try
        {
            var info = await _validateSelectedSource(selectedPath, progress, cts.Token);
            // The result is discarded if the user picked another source, a newer run began, or
            // this run was cancelled while the validator was finishing.
            if (generation != _validationGeneration || selectedPath != GameDumpPath ||
                cts.IsCancellationRequested) return;
            GameInfo = info;

            if (info.IsValid)
            {
                StatusMessage = "Game source validated successfully!";
                ProgressPercent = 100;
                CanProceed = true;

                // A valid source can still carry a warning; it is shown in a modal box after the
                // state has been set to valid.
                if (!string.IsNullOrEmpty(info.Warning))
                {
                    System.Windows.MessageBox.Show(
                        info.Warning,
                        "AstroHybrid - Game version",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            else
            {
                StatusMessage = "Validation failed";
                ValidationError = info.ValidationError ?? "Unknown error";
                ShowError = true;
                ProgressPercent = 0;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation through CancelValidation bumps the generation, so this message appears
            // only when the token fired without a newer run superseding this one.
            if (generation == _validationGeneration)
            {
                StatusMessage = "Validation cancelled";
                ProgressPercent = 0;
            }
        }
        catch (Exception ex)
        {
            if (generation != _validationGeneration || selectedPath != GameDumpPath) return;
            ValidationError = $"Validation error: {ex.Message}";
            ShowError = true;
            StatusMessage = "Validation error";
            ProgressPercent = 0;
        }
        finally
        {
            // Only the current run may clear IsValidating and the stored token source; otherwise a
            // superseded run would reset the flag of the run that replaced it.
            if (generation == _validationGeneration)
            {
                IsValidating = false;
                if (ReferenceEquals(_validationCts, cts)) _validationCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or the unit list ends: 1536 gives 1.5 KB, and anything past
    /// the TB range stays in TB, so 2^50 bytes gives 1024.0 TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        var order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.0} {sizes[order]}";
    }

    /// <summary>
    /// Installs from the validated source, stores path, version and title ID in settings, and
    /// raises SetupCompleted after a one-second pause that leaves the completion message on screen.
    /// </summary>
    private async System.Threading.Tasks.Task InstallAsync()
    {
        if (GameInfo?.IsValid != true) return;
        // The path and its validation are taken now: the path box stays editable while installing,
        // and a change there clears GameInfo.
        var gameDumpPath = GameDumpPath;
        var gameInfo = GameInfo;

        IsInstalling = true;
        ShowError = false;
        StatusMessage = "Preparing installation...";
        ProgressPercent = 0;
        CanProceed = false;

        try
        {
            bool success;
            var setup = new GameSetup(_rootDirectory);
            // GameSetup reports through its own tuple progress and counts as successful unless
            // RunAsync throws; BuildManager instead returns a flag and reports through the events
            // wired in the constructor.
            if (setup.IsReleaseLayout)
            {
                var progress = new Progress<(int Percent, string Message)>(p =>
                {
                    ProgressPercent = p.Percent;
                    StatusMessage = p.Message;
                });
                await setup.RunAsync(gameDumpPath, progress);
                success = true;
            }
            else
            {
                success = await _buildManager.BuildRunHybridAsync(gameDumpPath);
            }

            if (success)
            {
                // Settings are loaded fresh and only these fields are overwritten, so other stored
                // options are kept.
                var settings = _settingsManager.Load();
                settings.GameDumpPath = gameDumpPath;
                settings.GameVersion = gameInfo.Version;
                settings.GameTitleId = gameInfo.TitleId;
                settings.FirstRunComplete = true;
                settings.ApplyBestOnStart = true;
                _settingsManager.Save(settings);

                StatusMessage = "Installation complete!";
                ProgressPercent = 100;
                await System.Threading.Tasks.Task.Delay(1000);
                SetupCompleted?.Invoke();
            }
            else
            {
                StatusMessage = "Installation failed";
            }
        }
        catch (Exception ex)
        {
            ValidationError = $"Installation error: {ex.Message}";
            ShowError = true;
            StatusMessage = "Installation error";
        }
        finally
        {
            // Runs after success, failure or an exception, which re-enables the install and cancel
            // commands.
            IsInstalling = false;
        }
    }

    /// <summary>
    /// The generation is bumped before cancelling so callbacks of the old run see the mismatch even
    /// if they run before the cancellation is observed.
    /// </summary>
    private void CancelValidation()
    {
        _validationGeneration++;
        _validationCts?.Cancel();
        _validationCts?.Dispose();
        _validationCts = null;
    }

    /// <summary>
    /// Clears validation state as a path change does, then tells the owner the wizard was
    /// cancelled.
    /// </summary>
    private void Cancel()
    {
        CancelValidation();
        IsValidating = false;
        GameInfo = null;
        CanProceed = false;
        ShowError = false;
        SetupCancelled?.Invoke();
    }
}
