namespace AstroHybrid.App.ViewModels
{
    /// <summary>The pages of the main window, one shown at a time.</summary>
    public enum LauncherPage
    {
        Home,
        GraphicsSettings,
        ControllerSettings,
        AdvancedSettings,
        Cheats,
        Trophies,
        Installation,
    }
}
