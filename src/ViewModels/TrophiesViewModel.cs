/*
 * Backs the trophies page: it loads the trophy list and icons off the UI thread, filters, searches
 * and sorts them into Items, and edits the notification settings held by the main view model.
 * RefreshAsync skips reloading when not forced and the newest write time in the trophy directory
 * is unchanged since the last load. Search, filter and sort changes rebuild Items from the cached
 * result and icons without reloading. Settings edits write straight into the main view model's
 * Settings and then refresh every binding on both view models.
 */
using System;
using AstroHybrid.App.Services;
using AstroHybrid.App.Services.Trophies;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AstroHybrid.App.ViewModels;

public class TrophiesViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public TrophiesViewModel(MainWindowViewModel main)
    {
        _main = main;
        Items = new ObservableCollection<TrophyItem>();
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(true));
        RestoreDefaultsCommand = new RelayCommand(RestoreDefaults);
        PreviewCommand = new RelayCommand(Preview);
    }

    /// <summary>
    /// Last loaded trophy data; null until the first load succeeds, which makes the summary texts
    /// show "-".
    /// </summary>
    private TrophyLoadResult _result;
    private int _filterIndex;
    private int _sortIndex;
    private int _previewIndex = 5;
    private bool _loading;
    /// <summary>
    /// Directory fingerprint taken at the start of the last successful load, compared by
    /// RefreshAsync.
    /// </summary>
    private DateTime _loadedStamp;
    private readonly Random _random = new();

    /// <summary>
    /// Icons by trophy ID, decoded once per load; masked rows map to null.
    /// </summary>
    private readonly Dictionary<int, ImageSource> _icons = new();

    public event Action<List<TrophyPreviewCard>> PreviewRequested;

    private string _search = "";

    public string[] FilterLabels { get; } =
        { "All Trophies", "Unlocked", "Locked", "Hidden", "Platinum", "Gold", "Silver", "Bronze" };

    public string[] SortLabels { get; } = { "Default", "Recently unlocked", "Name", "Grade" };

    public ObservableCollection<TrophyItem> Items { get; }
    public ICommand RefreshCommand { get; }
    public ICommand RestoreDefaultsCommand { get; }
    public ICommand PreviewCommand { get; }

    public string[] PositionLabels => TrophyNotificationOptions.PositionLabels;
    public string[] DurationLabels => TrophyNotificationOptions.DurationLabels;
    public string[] SizeLabels => TrophyNotificationOptions.SizeLabels;
    public string[] PreviewLabels => TrophyNotificationOptions.PreviewLabels;

    /// <summary>
    /// Loading the trophy list takes a moment, so the page says so instead of
    /// looking empty until the first load lands.
    /// </summary>
    public bool IsLoading
    {
        get => _loading;
        // EmptyText depends on the loading flag, so it is re-raised with it.
        private set { if (SetProperty(ref _loading, value)) OnPropertyChanged(nameof(EmptyText)); }
    }

    public bool HasCatalog => _result?.Catalog != null;
    public bool HasMessage => !string.IsNullOrEmpty(_result?.Message);
    public string Message => _result?.Message ?? "";
    public bool ShowEmpty => !IsLoading && Items.Count == 0;

    /// <summary>
    /// Loading wins over everything; then a loaded catalog means the filter emptied the list, then
    /// the loader's message, then a generic text.
    /// </summary>
    public string EmptyText => IsLoading ? "Reading the trophy list..."
        : HasCatalog ? "No trophies match the current filter and search."
        : Message.Length > 0 ? Message
        : "No trophy list yet.";

    public string GameTitle => _result?.Package?.Title ?? "";

    private TrophySummary Summary => _result?.Catalog?.Summary;

    public string TotalText => Summary?.Total.ToString() ?? "-";
    public string UnlockedText => Summary?.Unlocked.ToString() ?? "-";
    public double CountPercent => Summary?.CountPercent ?? 0;
    public string CountPercentText => Summary == null ? "-" : $"{Summary.CountPercent}%";
    public string WeightedText => Summary == null
        ? ""
        : $"PSN-style weighted progress: {Summary.WeightedPercent}% (Gold 6, Silver 2, Bronze 1 points)";

    public string PlatinumText => Summary?.GradeText(TrophyGrade.Platinum) ?? "-";
    public string GoldText => Summary?.GradeText(TrophyGrade.Gold) ?? "-";
    public string SilverText => Summary?.GradeText(TrophyGrade.Silver) ?? "-";
    public string BronzeText => Summary?.GradeText(TrophyGrade.Bronze) ?? "-";

    public string SearchText
    {
        get => _search;
        set { if (SetProperty(ref _search, value ?? "")) ApplyQuery(); }
    }

    public int FilterIndex
    {
        get => _filterIndex;
        set { if (SetProperty(ref _filterIndex, value)) ApplyQuery(); }
    }

    public int SortIndex
    {
        get => _sortIndex;
        set { if (SetProperty(ref _sortIndex, value)) ApplyQuery(); }
    }

    public int PreviewIndex
    {
        get => _previewIndex;
        set => SetProperty(ref _previewIndex, value);
    }

    public bool NotificationsEnabled
    {
        get => _main.Settings.TrophyNotifications;
        set { _main.Settings.TrophyNotifications = value; SettingsChanged(); }
    }

    public int PositionIndex
    {
        // A stored position missing from the keys gives -1, which is shown as the first option
        // instead.
        get => Math.Max(0, Array.IndexOf(TrophyNotificationOptions.PositionKeys,
            _main.Settings.TrophyNotificationPosition));
        // Out-of-range indices, such as -1 from a cleared selection, are ignored rather than
        // written to settings.
        set { if (value >= 0 && value < TrophyNotificationOptions.PositionKeys.Length) { _main.Settings.TrophyNotificationPosition = TrophyNotificationOptions.PositionKeys[value]; SettingsChanged(); } }
    }

    public int DurationIndex
    {
        get => Math.Max(0, Array.IndexOf(TrophyNotificationOptions.Durations,
            _main.Settings.TrophyNotificationDuration));
        set { if (value >= 0 && value < TrophyNotificationOptions.Durations.Length) { _main.Settings.TrophyNotificationDuration = TrophyNotificationOptions.Durations[value]; SettingsChanged(); } }
    }

    public int SizeIndex
    {
        get => Math.Max(0, Array.IndexOf(TrophyNotificationOptions.Sizes,
            _main.Settings.TrophyNotificationSize));
        set { if (value >= 0 && value < TrophyNotificationOptions.Sizes.Length) { _main.Settings.TrophyNotificationSize = TrophyNotificationOptions.Sizes[value]; SettingsChanged(); } }
    }

    public bool SoundEnabled
    {
        get => _main.Settings.TrophyNotificationSound;
        set { _main.Settings.TrophyNotificationSound = value; SettingsChanged(); }
    }

    public double Volume
    {
        get => _main.Settings.TrophyNotificationVolume;
        set
        {
            // Snaps the slider value to the nearest multiple of VolumeStep, with exact midpoints
            // following Math.Round's default rounding to even, before NormalizeVolume.
            _main.Settings.TrophyNotificationVolume =
                TrophyNotificationOptions.NormalizeVolume((int)(Math.Round(value / TrophyNotificationOptions.VolumeStep) * TrophyNotificationOptions.VolumeStep));
            SettingsChanged();
        }
    }

    public string VolumeText => $"{_main.Settings.TrophyNotificationVolume}%";
    public bool VolumeEnabled => NotificationsEnabled && SoundEnabled;
    public int NotificationDuration => _main.Settings.TrophyNotificationDuration;
    public int NotificationSize => _main.Settings.TrophyNotificationSize;
    public string NotificationPosition => _main.Settings.TrophyNotificationPosition;
    /// <summary>
    /// Muted sound is reported as volume 0 rather than the stored level.
    /// </summary>
    public int NotificationVolume => _main.Settings.TrophyNotificationSound
        ? _main.Settings.TrophyNotificationVolume
        : 0;

    private void SettingsChanged()
    {
        // An empty property name tells WPF every property changed, since one setting feeds several
        // derived ones such as VolumeEnabled and VolumeText; the main view model is told its
        // Settings changed too.
        OnPropertyChanged(string.Empty);
        _main.OnPropertyChanged(nameof(MainWindowViewModel.Settings));
    }

    private void RestoreDefaults()
    {
        _main.Settings.ResetTrophyNotifications();
        SettingsChanged();
    }

    private void Preview()
    {
        var cards = TrophyPreview.Cards(PreviewIndex, _result?.Package, _random);
        PreviewRequested?.Invoke(cards);
    }

    public async Task RefreshAsync(bool force)
    {
        // A load already in flight is neither repeated nor queued.
        if (IsLoading) return;

        // Taken before loading, so a file written during the load makes the next unforced refresh
        // reload.
        var stamp = ProgressStamp();
        if (!force && _result != null && stamp == _loadedStamp)
            return;

        IsLoading = true;
        try
        {
            var root = _main.RootDirectory;
            var game = _main.Settings.GameDumpPath;
            // The language setting is used only within 0 to 30; anything else falls back to the
            // Windows language.
            var language = _main.Settings.Language is >= 0 and <= 30
                ? _main.Settings.Language
                : LauncherService.WindowsLanguage();

            // Reading and icon decoding run on the thread pool; the code after the awaits resumes
            // on the caller's context.
            var result = await Task.Run(() => TrophyLoader.Load(root, game, language, TrophyArchive.ReadEntry));
            var icons = await Task.Run(() => LoadIcons(result));

            // The cache is replaced only after both steps succeed; an exception leaves the
            // previous list, icons and stamp intact and propagates after the finally block.
            _result = result;
            _icons.Clear();
            foreach (var icon in icons)
                _icons[icon.Key] = icon.Value;

            _loadedStamp = stamp;
            ApplyQuery();
        }
        finally
        {
            IsLoading = false;
            // Refreshes every binding, since the summary and title texts all derive from _result.
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Returns an empty map when package or catalog is missing; masked rows get null, so their
    /// images are never decoded.
    /// </summary>
    private static Dictionary<int, ImageSource> LoadIcons(TrophyLoadResult result)
    {
        var icons = new Dictionary<int, ImageSource>();
        if (result.Package == null || result.Catalog == null)
            return icons;

        foreach (var row in result.Catalog.Rows)
            icons[row.Id] = row.Masked ? null : TrophyBrushes.Decode(result.Package.IconBytes(row.Id), 96);
        return icons;
    }

    /// <summary>
    /// A cheap fingerprint of the trophy directory: the newest write time of its files.
    /// </summary>
    private DateTime ProgressStamp()
    {
        try
        {
            var directory = TrophyLoader.TrophyDirectory(_main.RootDirectory);
            if (!Directory.Exists(directory)) return DateTime.MinValue;
            // DefaultIfEmpty keeps Max from throwing on an empty directory; missing, empty or
            // unreadable directories all yield DateTime.MinValue.
            return Directory.GetFiles(directory)
                .Select(File.GetLastWriteTimeUtc)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
        }
        catch (IOException) { return DateTime.MinValue; }
        catch (UnauthorizedAccessException) { return DateTime.MinValue; }
    }

    /// <summary>
    /// Rebuilds Items from scratch from the cached catalog, casting the selected indices to
    /// TrophyFilter and TrophySort; with no catalog the list stays empty.
    /// </summary>
    private void ApplyQuery()
    {
        Items.Clear();
        var catalog = _result?.Catalog;
        if (catalog != null)
            foreach (var row in catalog.Query((TrophyFilter)FilterIndex, SearchText, (TrophySort)SortIndex))
                Items.Add(new TrophyItem(row,
                    row.Masked ? null : _icons.TryGetValue(row.Id, out var icon) ? icon : null));

        // Clear and Add don't raise these derived properties, so they are raised by hand.
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }
}
