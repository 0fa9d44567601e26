using System;
using AstroHybrid.App.Models;

namespace AstroHybrid.App.ViewModels
{
    /// <summary>
    /// One cheat line on the Cheats settings page: the label, the caveat, and a combo box.
    /// <see cref="IsAvailable"/> gates on the game build, derived by <see cref="CheatsSettingsViewModel"/>.
    /// </summary>
    public sealed class CheatRowViewModel : ViewModelBase
    {
        private readonly CheatsSettingsViewModel _owner;
        private readonly Func<int> _read;
        private readonly Action<int> _write;

        /// <summary>
        /// read and write are the row's only access to the stored value, so the row keeps no copy
        /// that could fall out of step.
        /// </summary>
        public CheatRowViewModel(CheatsSettingsViewModel owner, CheatId id,
            Func<int> read, Action<int> write)
        {
            _owner = owner;
            _read = read;
            _write = write;

            var def = CheatCatalog.Get(id);
            Id = id;
            Label = def.Label;
            Help = def.Help;
            Labels = CheatCatalog.Labels(id);
        }

        public CheatId Id { get; }
        public string Label { get; }
        public string Help { get; }
        public string[] Labels { get; }

        /// <summary>
        /// Two-way over the catalog so the combo can never offer a value the catalog did not
        /// name. A negative index is tolerated as a no-op so whatever WPF transiently reports
        /// never stores it.
        /// </summary>
        public int SelectedIndex
        {
            get => CheatCatalog.IndexOf(Id, _read());
            set
            {
                if (value < 0) return;
                var newValue = CheatCatalog.ValueAt(Id, value);
                // Picking the value already stored writes nothing and commits nothing.
                if (newValue == _read()) return;
                _write(newValue);
                OnPropertyChanged(nameof(SelectedIndex));
                OnPropertyChanged(nameof(ValueLabel));
                // Commit runs after the row's own notifications.
                _owner.Commit();
            }
        }

        public string ValueLabel => CheatCatalog.Label(Id, _read());

        // Delegates to _owner.IsAvailable(Id)
        public bool IsAvailable => _owner.IsAvailable(Id);

        public string Status => IsAvailable ? "" : _owner.UnavailableReason;

        /// <summary>
        /// For values changed outside SelectedIndex, such as when every cheat is reset.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(SelectedIndex));
            OnPropertyChanged(nameof(ValueLabel));
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(Status));
        }
    }
}
