/*
 * Tests SettingsManager and AppSettings, each test in its own TempRoot, where the manager keeps
 * Build/astrohybrid-settings.json. Save writes what a later Load reads back, including key
 * bindings and cheats. Load returns defaults for a damaged file and replaces out-of-place rumble
 * and trophy pop-up values. Sanitize keeps the keyboard controller index and resets the index
 * above it.
 */
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;

namespace AstroHybrid.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_come_back_from_load()
    {
        using var root = new TempRoot();
        var manager = new SettingsManager(root.Path);
        var settings = manager.Load();
        settings.Size = 5;
        settings.AsyncVulkanStaging = false;
        settings.TrophyNotificationPosition = "bottom_left";
        // A null slot in a key binding must come back as null after the JSON round trip.
        settings.KeyBindings = new Dictionary<string, string[]> { ["Cross"] = new[] { "Space", null } };
        settings.SetCheat(CheatId.CoinMultiplier, 5);
        manager.Save(settings);

        Assert.True(File.Exists(root.Combine("Build", "astrohybrid-settings.json")));
        // A second manager reads the file from disk, so these values must really have been
        // written.
        var loaded = new SettingsManager(root.Path).Load();
        Assert.Equal(5, loaded.Size);
        Assert.False(loaded.AsyncVulkanStaging);
        Assert.Equal("bottom_left", loaded.TrophyNotificationPosition);
        Assert.Equal(new[] { "Space", null }, loaded.KeyBindings["Cross"]);
        Assert.Equal(5, loaded.GetCheat(CheatId.CoinMultiplier));
        // A cheat never set reads as its off value; resetting writes the off value back.
        Assert.Equal(CheatCatalog.OffValue(CheatId.InfiniteHealth), loaded.GetCheat(CheatId.InfiniteHealth));
        loaded.SetCheat(CheatId.CoinMultiplier, CheatCatalog.OffValue(CheatId.CoinMultiplier));
        manager.Save(loaded);
        // Setting the off value and saving reads back as 1, the coin multiplier's off value.
        Assert.Equal(1, manager.Load().GetCheat(CheatId.CoinMultiplier));
    }

    [Fact]
    public void A_damaged_file_loads_the_defaults()
    {
        using var root = new TempRoot();
        // The JSON is cut off after one property, so the file cannot be parsed at all.
        root.Write(Path.Combine("Build", "astrohybrid-settings.json"), "{ \"size\": 5, ");

        var loaded = new SettingsManager(root.Path).Load();

        // Not even the size 5 that comes before the break is kept; Load falls back to every
        // default.
        Assert.Equal(AppSettings.DefaultResolutionIndex, loaded.Size);
        Assert.False(loaded.FirstRunComplete);
    }

    [Fact]
    public void Load_normalizes_rumble_and_trophy_popups()
    {
        using var root = new TempRoot();
        root.Write(Path.Combine("Build", "astrohybrid-settings.json"),
            "{ \"rumble\": 3, \"rumblepct\": -1, \"trophyNotificationPosition\": \"middle\", " +
            "\"trophyNotificationDuration\": 12, \"trophyNotificationSize\": 110, \"trophyNotificationVolume\": 33 }");

        var loaded = new SettingsManager(root.Path).Load();

        // The legacy index 3 becomes its percent, and the index is derived back from it.
        Assert.Equal(100, loaded.RumblePercent);
        Assert.Equal(3, loaded.Rumble);
        // The unknown position "middle" becomes top_right, and duration 12, size 110 and volume 33
        // are read back as 5, 100 and 70.
        Assert.Equal("top_right", loaded.TrophyNotificationPosition);
        Assert.Equal(5, loaded.TrophyNotificationDuration);
        Assert.Equal(100, loaded.TrophyNotificationSize);
        Assert.Equal(70, loaded.TrophyNotificationVolume);
    }

    [Fact]
    public void Sanitize_keeps_keyboard_and_mouse_mode()
    {
        // KeyboardControllerIndex must survive Sanitize, while the index one above it is reset to
        // 0.
        var settings = new AppSettings { Controller = KeyBindings.KeyboardControllerIndex };
        settings.Sanitize();
        Assert.Equal(KeyBindings.KeyboardControllerIndex, settings.Controller);

        settings.Controller = KeyBindings.KeyboardControllerIndex + 1;
        settings.Sanitize();
        Assert.Equal(0, settings.Controller);
    }
}
