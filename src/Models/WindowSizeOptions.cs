/*
 * Maps a stored window-size index to a windowed-mode pixel size and to a menu label. Index 0 means
 * automatic and yields 0 x 0. Index n from 1 upward picks Heights[n - 1], and the width is scaled
 * from the render resolution so the window keeps its aspect ratio. Label and RuntimeSize both
 * normalize first, so an out-of-range index becomes automatic.
 */
using System;

namespace AstroHybrid.App.Models
{
    public static class WindowSizeOptions
    {
        public const int Automatic = 0;
        public const string AutomaticLabel = "Automatic (fit to screen)";
        public const string Description = "The game window's size in pixels in Windowed mode. The picture keeps its aspect ratio and fits within the available desktop area.";
        public const string WidthVariable = "KYTY_GPU_WINDOW_WIDTH";
        public const string HeightVariable = "KYTY_GPU_WINDOW_HEIGHT";

        public static readonly int[] Heights = { 360, 540, 720, 900, 1080, 1440, 2160 };

        /// <summary>
        /// One more than the number of Heights so that index 0 can mean automatic; valid indices
        /// run from 0 to 7.
        /// </summary>
        public static int Count { get { return Heights.Length + 1; } }

        public static int Normalize(int index)
        {
            return index >= 0 && index < Count ? index : Automatic;
        }

        public static int AspectOf(int width, int height)
        {
            if (width <= 0 || height <= 0) return 16;
            double ratio = (double)width / height;
            // 2560 x 1080 (about 2.37) gives 21, 5120 x 1440 (about 3.56) gives 32, and any ratio
            // of 2.0 or less gives 16.
            return ratio > 3.0 ? 32 : ratio > 2.0 ? 21 : 16;
        }

        public static void SizeFor(int index, int resolutionWidth, int resolutionHeight, out int width, out int height)
        {
            // Clamps instead of normalizing, so an index of 0 or less reads 360 and one past the
            // end reads 2160.
            height = Heights[Math.Max(0, Math.Min(Heights.Length - 1, index - 1))];
            if (resolutionWidth <= 0 || resolutionHeight <= 0)
            {
                resolutionWidth = 16;
                resolutionHeight = 9;
            }
            // Rounds height * width / height of the resolution to the nearest integer by adding
            // half the divisor. For example, 1080 at 2560 x 1080 gives 2560, and 720 at 3440 x
            // 1440 gives 1720. The long arithmetic keeps large products from overflowing int.
            width = (int)(((long)height * resolutionWidth * 2 + resolutionHeight) / (2L * resolutionHeight));
        }

        public static string Label(int index, int resolutionWidth, int resolutionHeight)
        {
            index = Normalize(index);
            if (index == Automatic) return AutomaticLabel;
            int width, height;
            SizeFor(index, resolutionWidth, resolutionHeight, out width, out height);
            var aspect = AspectOf(resolutionWidth, resolutionHeight);
            string tag = aspect == 32 ? " (32:9)" : aspect == 21 ? " (21:9)" : "";
            return width + " x " + height + tag;
        }

        public static string[] Labels(int resolutionWidth, int resolutionHeight)
        {
            var labels = new string[Count];
            for (int i = 0; i < labels.Length; i++) labels[i] = Label(i, resolutionWidth, resolutionHeight);
            return labels;
        }

        // 0,0 lets the native renderer fit the current monitor; a nonzero pair is the exact
        // window content rectangle.
        public static void RuntimeSize(int index, int resolutionWidth, int resolutionHeight, out int width, out int height)
        {
            index = Normalize(index);
            if (index == Automatic) { width = 0; height = 0; return; }
            SizeFor(index, resolutionWidth, resolutionHeight, out width, out height);
        }
    }
}
