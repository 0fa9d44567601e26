using System.Globalization;
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;
using AstroHybrid.App.ViewModels;

namespace AstroHybrid.Tests;

public class LaunchTests
{
    /// <summary>A game folder as setup leaves it: app0 with param.json and data, the runtime stand-in under the given names.</summary>
    private static TempRoot Installed(params string[] executables)
    {
        var root = new TempRoot();
        root.Write("Build/RunHybrid/app0/sce_sys/param.json", "{}");
        root.Write("Build/RunHybrid/app0/data/level.bin", "level");
        foreach (string exe in executables) Stubs.Install("astrobot", root.Combine("Build", "RunHybrid", exe));
        return root;
    }

    /// <summary>The game's output lines; the launcher's own lines carry a "[launcher] " prefix.</summary>
    private static string[] OutLog(TempRoot root) => File.ReadAllLines(root.Combine("Logs", "hybrid-run.out.log"));

    [Fact]
    public async Task LaunchHandsTheSettingsToTheGameAndItsFailureToTheExitHint()
    {
        using var root = Installed("AstroBot.exe", "AstroBot-NonRT.exe");
        var settings = new AppSettings
        {
            Size = 3, Fullscreen = false, WindowSize = 3, Language = 4, SkipIntro = true, Gpu = 1,
            TrophyNotificationPosition = "bottom_left", TrophyNotificationDuration = 7,
            FrameGenMode = 1, FsrFrameGen = true,
        };
        var launcher = new LauncherService(root.Path);
        // A PC with two cards, the second chosen; one with the same cards where a saved index is stale.
        HardwareInfo TwoCards(int chosen)
        {
            var hardware = new HardwareInfo { Gpus = { new GpuAdapter { Name = "AMD Radeon RX 7800 XT" }, new GpuAdapter { Name = "AMD Radeon RX 6600" } } };
            hardware.SelectGpu(chosen);
            return hardware;
        }

        Assert.Equal(0, await launcher.LaunchGameAsync(settings, TwoCards(settings.Gpu)));
        var seen = OutLog(root);
        Assert.Contains("AstroBot started with arguments: -skipIntro", seen);
        foreach (string expected in new[]
        {
            "ASTROHYBRID_EXE=AstroBot-NonRT.exe", "KYTY_GPU_WIDTH=2560", "KYTY_GPU_HEIGHT=1440",
            "KYTY_GPU_WINDOW_WIDTH=1280", "KYTY_GPU_WINDOW_HEIGHT=720", "KYTY_GPU_FULLSCREEN=0",
            "ASTROHYBRID_LANGUAGE=4", "ASTROHYBRID_TROPHY_POSITION=bottom_left", "ASTROHYBRID_TROPHY_DURATION=7",
            "ANYPS5_GPU=1", "ASTROHYBRID_ASYNC_VULKAN_STAGING=1", "ASTROHYBRID_RUMBLE=70", "ASTROHYBRID_SWITCH_FLOOR=67",
            // NVIDIA frame generation is on, so AMD's stays off as the Graphics page shows it.
            "ASTROHYBRID_FRAME_GEN_MODE=1", "ASTROHYBRID_FSR_FRAME_GEN=0",
        })
            Assert.Contains(expected, seen);

        // The data is no longer reachable: the game stops, and the hint the player is shown names the cause.
        // The card index saved on another PC is not handed on: the renderer picks the card.
        Directory.Delete(root.Combine("Build", "RunHybrid", "app0", "data"), true);
        settings.Gpu = 4;
        Assert.NotEqual(0, await launcher.LaunchGameAsync(settings, TwoCards(settings.Gpu)));
        Assert.DoesNotContain(OutLog(root), line => line.Contains("ANYPS5_GPU"));
        string log = MainWindowViewModel.ReadCrashLogSample(root.Combine("Logs", "hybrid-run.err.log"));
        Assert.Contains("param.json", MainWindowViewModel.HintFromLog(log, settings.GameVersion, out _));
    }

    [Fact]
    public async Task TheExecutableFollowsTheLightingAndAMissingOneIsExplained()
    {
        using var root = Installed("AstroBot.exe", "AstroBot-NonRT.exe", "AstroBot-NonRT-SoftAssert.exe");
        var settings = new AppSettings();
        var launcher = new LauncherService(root.Path);

        await launcher.LaunchGameAsync(settings, null);
        Assert.Contains("ASTROHYBRID_EXE=AstroBot-NonRT-SoftAssert.exe", OutLog(root));
        settings.Lighting = 1;
        await launcher.LaunchGameAsync(settings, null);
        Assert.Contains("ASTROHYBRID_EXE=AstroBot.exe", OutLog(root));

        File.Delete(root.Combine("Build", "RunHybrid", "AstroBot.exe"));
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => launcher.LaunchGameAsync(settings, null));
        Assert.Contains("Repair Installation", missing.Message);
    }

    [Fact]
    public async Task ShaderPreparationRunsOnceUntilAnInputOfItsKeyChanges()
    {
        using var root = Installed("AstroBot-NonRT.exe");
        root.Write("Build/RunHybrid/PipelineLists/PPSA21567.kyplst", "a\nb\n");
        root.Write("Build/RunHybrid/PipelineLists/PPSA21567.hybrid.kyplst", "c\n");
        string journal = root.Combine("Build", "RunHybrid", "_PipelineCache", "journal.txt");
        var settings = new AppSettings();
        var launcher = new LauncherService(root.Path);
        async Task<bool> Prepared()
        {
            if (File.Exists(journal)) File.Delete(journal);
            Assert.Equal(0, await launcher.LaunchGameAsync(settings, null));
            return File.Exists(journal);
        }

        Assert.True(await Prepared());
        // Both lists reached the runtime: two shaders from the main list, one from the hybrid list.
        Assert.Equal("3", File.ReadAllText(journal).Trim());
        Assert.False(await Prepared());
        settings.Size = 9; // the render size is a runtime-only switch
        Assert.False(await Prepared());
        settings.Gpu = 0; // the chosen card is part of the key
        Assert.True(await Prepared());
        settings.Gpu = 1;
        settings.ShaderCache = false; // the shader cache off turns preparation off
        Assert.False(await Prepared());
    }

    [Fact]
    public async Task FixedResolutionRunsThePatchedVariantOrRefusesWithThePatchersMessage()
    {
        using var root = Installed("AstroBot-NonRT.exe");
        var settings = new AppSettings { Fixed1080p = true };
        var launcher = new LauncherService(root.Path);

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => launcher.LaunchGameAsync(settings, null));
        Assert.Contains("Fixed 1080p", refused.Message);
        Assert.False(Directory.Exists(root.Combine("Logs")));

        // The 4K render-tier pattern once, after the stand-in's final exit; Fixed4K wins over Fixed1080p.
        using (var exe = File.Open(root.Combine("Build", "RunHybrid", "AstroBot-NonRT.exe"), FileMode.Append))
            exe.Write(Convert.FromHexString("80B8D58A30000074108B80B093300039C80F846FFDFFFFEB0E8B83F023000039C8"));
        settings.Fixed4K = true;
        Assert.Equal(0, await launcher.LaunchGameAsync(settings, null));
        Assert.Contains("ASTROHYBRID_EXE=AstroBot-NonRT-Fixed4K.exe", OutLog(root));
    }

    [Fact]
    public async Task TheLaunchPassesAnActiveCheatOnTheVerifiedBuildAndLeavesItOutOnAnotherOne()
    {
        using var root = Installed("AstroBot-NonRT.exe");
        var settings = new AppSettings { GameTitleId = CheatCatalog.VerifiedTitleId, GameVersion = CheatCatalog.VerifiedVersion };
        settings.SetCheat(CheatId.InfiniteHealth, 1);
        var launcher = new LauncherService(root.Path);

        await launcher.LaunchGameAsync(settings, null);
        var seen = OutLog(root);
        Assert.Contains("ASTROHYBRID_CHEAT_INFINITE_HEALTH=1", seen);
        Assert.DoesNotContain(seen, line => line.StartsWith("ASTROHYBRID_CHEAT_COIN_MULTIPLIER=")); // at its off value

        settings.GameVersion = "01.007.000";
        await launcher.LaunchGameAsync(settings, null);
        Assert.DoesNotContain(OutLog(root), line => line.StartsWith("ASTROHYBRID_CHEAT_"));
    }

    [Fact]
    public void XessAndFsrRuntimesAreFoundWhereTheNotesSay()
    {
        using var root = new TempRoot();
        Assert.Null(LauncherService.XessFolder(root.Path));
        root.Write("libxess.dll", "");
        Assert.Equal(root.Path, LauncherService.XessFolder(root.Path));
        root.Write("Build/RunHybrid/libxess.dll", "");
        Assert.Equal(root.Combine("Build", "RunHybrid"), LauncherService.XessFolder(root.Path));

        root.Write("Build/RunHybrid/amd_fidelityfx_loader_vk.dll", "");
        Assert.False(LauncherService.FsrFrameGenRuntimeAvailable(root.Path));
        root.Write("Build/RunHybrid/amd_fidelityfx_framegeneration_vk.dll", "");
        Assert.True(LauncherService.FsrFrameGenRuntimeAvailable(root.Path));
    }

    [Theory]
    [InlineData("fr-FR", 2)]  // exact tag
    [InlineData("pt-BR", 17)] // exact tag before the first Portuguese one
    [InlineData("zh-CN", 11)] // its parent zh-Hans
    [InlineData("de-AT", 4)]  // the same language
    [InlineData("sw-KE", 1)]  // none: English (US)
    public void WindowsLanguageFollowsTheDisplayLanguage(string culture, int expected)
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            Assert.Equal(expected, LauncherService.WindowsLanguage());
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }
}
