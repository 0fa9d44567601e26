/*
 * Tests hardware detection and the choices that depend on the card. HardwareInfo holds a list of
 * GpuAdapter, and SelectGpu decides which adapter's facts it reports: name, vendor, series,
 * feature flags and frame-generation multiplier. Those facts feed
 * HardwareDetector.RecommendUpscaler and AppSettings.Sanitize, which drops settings the card
 * cannot run. The two tests that call the real detectors expect this machine to report no hardware
 * and no controllers.
 */
using AstroHybrid.App.Models;
using AstroHybrid.App.Services;

namespace AstroHybrid.Tests;

public class HardwareTests
{
    private const string Uhd = "Intel(R) UHD Graphics 770";
    private const string Rtx4070 = "NVIDIA GeForce RTX 4070";

    private static HardwareInfo Pc(params GpuAdapter[] gpus) => new HardwareInfo { Gpus = gpus.ToList() };

    private static HardwareInfo Card(string name)
    {
        var pc = Pc(new GpuAdapter { Name = name });
        // -1 asks for the automatic choice; with a single adapter, that adapter's facts are the
        // ones reported.
        pc.SelectGpu(-1);
        return pc;
    }

    [Fact]
    public void MainWindowStart_OnThisMachine_KnowsNothingAndSanitizesForNoCard()
    {
        // As InitializeAsync: detect, apply the saved card, sanitize against the facts.
        var pc = new HardwareDetector().DetectHardware();
        // Index 1 is out of range for an empty list, so the selection stays -1 and every card fact
        // stays null, false or zero.
        pc.SelectGpu(1);
        var settings = new AppSettings { Upscale = 1, FrameGenMode = 1, LowLatency = true };
        // With every card flag false, Sanitize brings Upscale 1, FrameGenMode 1 and LowLatency
        // true back to 0, 0 and false.
        settings.Sanitize(pc.SupportsDlss, pc.SupportsFrameGeneration, pc.SupportsReflex, pc.MaxFrameGenMultiplier, true, pc.SupportsXess);

        Assert.Null(pc.CpuName);
        Assert.Null(pc.GpuName);
        Assert.Equal(0, pc.RamGb);
        Assert.Equal((0, 0, 0), (pc.ScreenWidth, pc.ScreenHeight, pc.RefreshRate));
        Assert.Empty(pc.Gpus);
        Assert.Equal(-1, pc.SelectedGpuIndex);
        Assert.Null(pc.SelectedGpu);
        // Even with the runtime flag passed as true, having no card yields upscaler index 0.
        Assert.Equal(0, HardwareDetector.RecommendUpscaler(pc, settings.Size, true));
        Assert.Equal((0, 0, false), (settings.Upscale, settings.FrameGenMode, settings.LowLatency));
    }

    [Fact]
    public void ControllerRefresh_OnThisMachine_FindsNone()
    {
        Assert.Empty(new ControllerDetector().DetectControllers());
    }

    [Fact]
    public void GameControllers_AreKnownByTheirIds_NotTheirTranslatedName()
    {
        // A DualSense's HID pad, a HID keyboard, a device WMI gives no ids for.
        Assert.True(ControllerDetector.IsGameController(new[] { @"HID\VID_054C&PID_0CE6&REV_0100&MI_03", @"HID\VID_054C&PID_0CE6&MI_03" },
            new[] { "HID_DEVICE_SYSTEM_GAME", "HID_DEVICE_UP:0001_U:0005", "HID_DEVICE" }));
        Assert.False(ControllerDetector.IsGameController(new[] { @"HID\VID_046D&PID_C31C&MI_00" },
            new[] { "HID_DEVICE_SYSTEM_KEYBOARD", "HID_DEVICE_UP:0001_U:0006", "HID_DEVICE" }));
        Assert.False(ControllerDetector.IsGameController(null, null));
    }

    [Fact]
    public void CardChoice_AutomaticTakesTheDiscreteCard_AnIndexSwitchesEveryFact_OutOfRangeChangesNothing()
    {
        var uhd = new GpuAdapter { Name = Uhd, IsIntegrated = true, VramMb = 128 };
        var rtx = new GpuAdapter { Name = Rtx4070, IsDiscrete = true, VramMb = 12288 };
        var pc = Pc(uhd, rtx);
        // The automatic choice takes the discrete adapter even though the integrated one comes
        // first in the list.
        pc.SelectGpu(-1);

        Assert.Same(rtx, pc.SelectedGpu);
        Assert.Equal((Rtx4070, "NVIDIA", 40), (pc.GpuName, pc.GpuVendor, pc.RtxSeries));
        Assert.True(pc.SupportsDlss && pc.SupportsReflex && pc.SupportsFrameGeneration);
        Assert.False(pc.SupportsXess);
        Assert.Equal(2, pc.MaxFrameGenMultiplier);

        pc.SelectGpu(0);
        Assert.Equal(0, pc.SelectedGpuIndex);
        Assert.Same(uhd, pc.SelectedGpu);
        Assert.Equal((Uhd, "Intel", 0), (pc.GpuName, pc.GpuVendor, pc.RtxSeries));
        Assert.False(pc.SupportsDlss || pc.SupportsReflex || pc.SupportsFrameGeneration || pc.XessXmx);
        Assert.True(pc.SupportsXess);

        // Index 2 past the end and -2 below automatic both leave index 0 and its facts in place;
        // neither falls back to the automatic choice.
        pc.SelectGpu(2);
        pc.SelectGpu(-2);
        Assert.Same(uhd, pc.SelectedGpu);
        Assert.Equal(Uhd, pc.GpuName);
    }

    /// <summary>
    /// Columns: card name, expected RtxSeries, one flag checked against both SupportsDlss and
    /// SupportsReflex, SupportsFrameGeneration, MaxFrameGenMultiplier, SupportsXess and XessXmx.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 5080", 50, true, true, 4, false, false)]
    [InlineData("NVIDIA GeForce RTX 3060 Laptop GPU", 30, true, false, 2, false, false)]
    [InlineData("NVIDIA GeForce GTX 1660 SUPER", 0, false, false, 2, false, false)]
    [InlineData("Intel(R) Arc(TM) A770 Graphics", 0, false, false, 2, true, true)]
    public void CardFacts_FollowTheNamedCard(string name, int series, bool dlss, bool frameGen, int multiplier, bool xess, bool xmx)
    {
        var pc = Card(name);

        // dlss appears twice because SupportsDlss and SupportsReflex must agree on every row.
        Assert.Equal((series, dlss, dlss, frameGen, multiplier), (pc.RtxSeries, pc.SupportsDlss, pc.SupportsReflex, pc.SupportsFrameGeneration, pc.MaxFrameGenMultiplier));
        Assert.Equal((xess, xmx), (pc.SupportsXess, pc.XessXmx));
    }

    /// <summary>
    /// Rows give the card name, the Size index, the xessRuntime flag and the expected upscaler
    /// index. The same card expects 3 at size 2 with the runtime present, and 2 at size 3 without
    /// it.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 2060", 2, false, 1)]
    [InlineData("Intel(R) Arc(TM) B580 Graphics", 2, true, 3)]
    [InlineData("Intel(R) Arc(TM) B580 Graphics", 3, false, 2)]
    [InlineData("AMD Radeon RX 6600", 4, true, 0)]
    public void RecommendUpscaler_DlssThenXessWithItsRuntimeThenFsrAbove1080p(string name, int size, bool xessRuntime, int expected)
    {
        Assert.Equal(expected, HardwareDetector.RecommendUpscaler(Card(name), size, xessRuntime));
    }

    /// <summary>
    /// Rows give the card, the requested Upscale and FrameGenMode, and what Sanitize keeps.
    /// FrameGenMode 4 on a card whose MaxFrameGenMultiplier is 2 comes back as 2. Upscale 3
    /// survives only on the row whose card reports SupportsXess. LowLatency survives only where
    /// SupportsReflex holds.
    /// </summary>
    [Theory]
    [InlineData(Rtx4070, 1, 4, 1, 2, true)]
    [InlineData("NVIDIA GeForce RTX 3060", 1, 3, 1, 0, true)]
    [InlineData("Intel(R) Arc(TM) A770 Graphics", 3, 0, 3, 0, false)]
    [InlineData("AMD Radeon RX 7800 XT", 3, 0, 0, 0, false)]
    public void Sanitize_WithTheCardsFacts_DropsWhatTheCardCannotRun(string name, int upscale, int frameGenMode, int keptUpscale, int keptFrameGen, bool keptReflex)
    {
        var pc = Card(name);
        var settings = new AppSettings { Upscale = upscale, FrameGenMode = frameGenMode, LowLatency = true };

        settings.Sanitize(pc.SupportsDlss, pc.SupportsFrameGeneration, pc.SupportsReflex, pc.MaxFrameGenMultiplier, true, pc.SupportsXess);

        Assert.Equal((keptUpscale, keptFrameGen, keptReflex), (settings.Upscale, settings.FrameGenMode, settings.LowLatency));
    }
}
