using System;
using System.Windows.Media;
using AstroHybrid.App.Services.Trophies;

namespace AstroHybrid.App.ViewModels
{
    // SKELETON: replaced by the implementation of issue 7.
    public class TrophyItem
    {
        public TrophyItem(TrophyRow row, ImageSource icon)
        {
        }
    }

    // SKELETON: replaced by the implementation of issue 7.
    public static class TrophyBrushes
    {
        public static ImageSource Decode(byte[] png, int size) => throw new NotImplementedException();
    }
}
