using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AstroHybrid.App.Services.Trophies;

namespace AstroHybrid.App.ViewModels
{
    /// <summary>One card of the trophy list: the row's display values and its icon.</summary>
    public class TrophyItem
    {
        private readonly TrophyRow _row;

        public TrophyItem(TrophyRow row, ImageSource icon)
        {
            _row = row;
            Icon = icon;
        }

        /// <summary>Null for masked rows and for icons that could not be read.</summary>
        public ImageSource Icon { get; }
        public string Name => _row.DisplayName;
        public string Detail => _row.DisplayDetail;
        public string Grade => _row.GradeLabel;
        public string Status => _row.StatusText;
        public bool HasProgress => _row.HasProgress;
        public double Progress => _row.ProgressFraction;
        public string ProgressText => _row.ProgressText;
    }

    public static class TrophyBrushes
    {
        /// <summary>
        /// Decodes a PNG at size pixels wide. The bitmap is frozen, so it can be made off the UI
        /// thread. Null for missing or unreadable bytes.
        /// </summary>
        public static ImageSource Decode(byte[] png, int size)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes during EndInit, so the stream is not needed afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = size;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception) { return null; } // not a picture WPF can decode
        }
    }
}
