namespace AstroHybrid.App.Services.Trophies
{
    /// <summary>Values index the five-slot grade arrays; Unknown (0) sorts last.</summary>
    public enum TrophyGrade
    {
        Unknown = 0,
        Platinum,
        Gold,
        Silver,
        Bronze,
    }

    /// <summary>In the order of TrophiesViewModel.FilterLabels.</summary>
    public enum TrophyFilter
    {
        All,
        Unlocked,
        Locked,
        Hidden,
        Platinum,
        Gold,
        Silver,
        Bronze,
    }

    /// <summary>In the order of TrophiesViewModel.SortLabels.</summary>
    public enum TrophySort
    {
        Default,
        RecentlyUnlocked,
        Name,
        Grade,
    }
}
