using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AstroHybrid.App.Services.Trophies;
using AstroHybrid.App.ViewModels;

namespace AstroHybrid.App.Views
{
    /// <summary>
    /// What XAML cannot bind: the refresh each time the page is shown, and the preview pop-ups
    /// with their chime.
    /// </summary>
    public partial class TrophiesPage : UserControl
    {
        public TrophiesPage()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                if (e.OldValue is TrophiesViewModel old) old.PreviewRequested -= ShowPreview;
                if (e.NewValue is TrophiesViewModel model) model.PreviewRequested += ShowPreview;
            };
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Not awaited: the page stays usable while the list loads.
            if ((bool)e.NewValue && DataContext is TrophiesViewModel model)
                _ = model.RefreshAsync(false);
        }

        private void ShowPreview(List<TrophyPreviewCard> cards)
        {
            var model = (TrophiesViewModel)DataContext;
            for (int i = 0; i < cards.Count; i++)
                new TrophyNoticeWindow(cards[i], i, model.NotificationPosition, model.NotificationSize, model.NotificationDuration).Show();
            TrophySoundPlayer.Play(model.NotificationVolume);
        }
    }
}
