using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.ViewModels
{
    /// <summary>
    /// View model for the Settings page Cheats tab. The cheats are memory writes into the game's
    /// own code, so each one is only applied on a verified build. <see cref="IsAvailable"/>
    /// therefore derives from the installed version (via <see cref="CheatCatalog"/>) rather than
    /// being a caller-supplied flag. Changes commit through the shared settings VM.
    /// </summary>
    public sealed class CheatsSettingsViewModel : ViewModelBase
    {
        private readonly MainWindowViewModel _mainViewModel;

        public CheatsSettingsViewModel(MainWindowViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            // Any change on the main view model re-announces every property here, including
            // GameBuild and UnavailableReason once the installed build is known.
            _mainViewModel.PropertyChanged += (s, e) => OnPropertyChanged(string.Empty);

            Rows = new ObservableCollection<CheatRowViewModel>();
            foreach (var id in CheatCatalog.DisplayOrder)
            {
                // foreach gives each pass its own id, so each row's read and write lambdas address
                // that row's cheat.
                Rows.Add(new CheatRowViewModel(this, id,
                    () => _mainViewModel.Settings.GetCheat(id),
                    value => _mainViewModel.Settings.SetCheat(id, value)));
            }

            ResetAllCommand = new RelayCommand(ResetAll);
        }

        /// <summary>Rows in the order they are shown.</summary>
        public ObservableCollection<CheatRowViewModel> Rows { get; }

        public ICommand ResetAllCommand { get; }

        /// <summary>Installed title build, for the hint text. Falls back when not yet known.</summary>
        public string GameBuild
        {
            get
            {
                var title = _mainViewModel.Settings.GameTitleId;
                var ver = _mainViewModel.Settings.GameVersion;
                // Title and version must both be non-blank. If either is missing, the hint text is
                // shown instead.
                if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(ver))
                    return title + " " + ver;
                return "The installed build is checked at launch.";
            }
        }

        /// <summary>Why a cheat is not offered on the installed game, shown on the unavailable rows.</summary>
        public string UnavailableReason
        {
            get
            {
                var title = _mainViewModel.Settings.GameTitleId;
                // Ordinal, case-insensitive comparison. Any other title gets the generic message.
                if (!string.Equals(title, CheatCatalog.VerifiedTitleId, StringComparison.OrdinalIgnoreCase))
                    return "Not available in this build.";
                return "Not verified for this game version. Update to PPSA21567 01.019.000.";
            }
        }

        /// <summary>
        /// A cheat is available when it is supported for the installed title build.
        /// Delegates to the catalog, keyed by the installed build read at launch; unknown version
        /// (not yet read) hides nothing.
        /// </summary>
        public bool IsAvailable(CheatId id)
        {
            var title = _mainViewModel.Settings.GameTitleId;
            var ver = _mainViewModel.Settings.GameVersion;
            // Until both are read, every cheat shows as available.
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(ver)) return true;
            return CheatCatalog.IsSupported(id, title, ver);
        }

        /// <summary>Whether any cheat is gated off for this game version.</summary>
        public bool AnyUnavailable
        {
            get
            {
                // False when there are no rows.
                foreach (var row in Rows)
                    if (!row.IsAvailable) return true;
                return false;
            }
        }

        /// <summary>
        /// Announces a change of the shared Settings object after a cheat value changes.
        /// </summary>
        public void Commit() => _mainViewModel.OnPropertyChanged(nameof(MainWindowViewModel.Settings));

        private void ResetAll()
        {
            // Goes over every catalog entry, not only the displayed rows. Rows are then refreshed
            // because their values changed outside their setters, and Commit runs once at the end
            // rather than once per cheat.
            foreach (var def in CheatCatalog.All)
                _mainViewModel.Settings.SetCheat(def.Id, CheatCatalog.OffValue(def.Id));
            foreach (var row in Rows) row.Refresh();
            Commit();
        }
    }
}
