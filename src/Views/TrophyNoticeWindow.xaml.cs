/*
 * Sets the pop-up's text, size and place once in the constructor, then animates it from a
 * stopwatch. A 15 ms dispatcher timer calls Step, which asks TrophyNoticeTimeline for the frame at
 * the elapsed time and applies that frame's visibility and glow. The clock and timer start only on
 * Loaded, so the animation begins when the window shows. The timer stops on Closed, so no tick
 * reaches a closed window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using AstroHybrid.App.Services.Trophies;
using AstroHybrid.App.ViewModels;

namespace AstroHybrid.App.Views
{
    /// <summary>
    /// A preview pop-up at the chosen corner or edge, scaled by the chosen size, stacked by index,
    /// and played through TrophyNoticeTimeline over the chosen duration; it closes itself when done.
    /// </summary>
    public partial class TrophyNoticeWindow : Window
    {
        private const double BaseWidth = 340, BaseHeight = 84, EdgeMargin = 24, Gap = 8, SlidePixels = 30;
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        private readonly long _totalMs;
        private readonly bool _bottom;

        public TrophyNoticeWindow(TrophyPreviewCard card, int index, string position, int sizePercent, int durationSeconds)
        {
            InitializeComponent();
            IconImage.Source = TrophyBrushes.Decode(card.Icon, 128);
            GradeText.Text = TrophyCatalog.GradeLabel(card.Grade) + " trophy unlocked";
            NameText.Text = card.Name;

            // The base size is scaled by percent: at 100 the pop-up is 340 by 84, and at 150 it is
            // 510 by 126.
            Width = BaseWidth * sizePercent / 100.0;
            Height = BaseHeight * sizePercent / 100.0;
            var area = SystemParameters.WorkArea;
            // The position is normalized before the checks below; any name that does not end in
            // _left or _center lands at the right edge.
            position = TrophyNotificationOptions.NormalizePosition(position);
            _bottom = position.StartsWith("bottom", StringComparison.Ordinal);
            Left = position.EndsWith("_left", StringComparison.Ordinal) ? area.Left + EdgeMargin
                : position.EndsWith("_center", StringComparison.Ordinal) ? area.Left + (area.Width - Width) / 2
                : area.Right - EdgeMargin - Width;
            // Each earlier index pushes this pop-up one height plus the 8-pixel gap further from
            // its edge; at size 100, index 2 moves it 2 × 92 = 184 pixels.
            double offset = index * (Height + Gap);
            Top = _bottom ? area.Bottom - EdgeMargin - Height - offset : area.Top + EdgeMargin + offset;

            _totalMs = TrophyNoticeTimeline.TotalMs(durationSeconds);
            _timer.Tick += (sender, e) => Step();
            Loaded += (sender, e) => { _clock.Start(); _timer.Start(); Step(); };
            Closed += (sender, e) => _timer.Stop();
        }

        private void Step()
        {
            var frame = TrophyNoticeTimeline.At(_clock.ElapsedMilliseconds, _totalMs);
            if (frame.Phase == TrophyNoticePhase.Done)
            {
                // Closing also fires the Closed handler, which stops the timer, so Step does not
                // run again.
                Close();
                return;
            }
            Opacity = frame.Visibility;
            // Slides in from the nearer screen edge.
            Slide.Y = (_bottom ? 1 : -1) * (1 - frame.Visibility) * SlidePixels;
            Glow.Opacity = frame.Glow;
        }
    }
}
