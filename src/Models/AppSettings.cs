/*
 * Holds the launcher's persisted settings as one JSON object, with each property bound to a fixed
 * short JSON key, plus helpers that turn stored indices into runtime values. Nothing here runs on
 * deserialization, so Sanitize, NormalizeRumble and NormalizeTrophyNotifications must be called
 * explicitly to bring loaded values back into range. Sanitize also calls NormalizeResolution,
 * which keeps Size and Ultrawide consistent. ResolutionSize turns Size and Ultrawide into pixels,
 * and WindowSizeRequest hands those pixels to WindowSizeOptions for the windowed-mode size. Cheats
 * are stored under enum names, so a missing entry falls back to the catalog's off value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AstroHybrid.App.Services;
using AstroHybrid.App.Services.Trophies;

namespace AstroHybrid.App.Models
{
    /// <summary>
    /// Property initializers supply the value used when a key is absent from the JSON, because
    /// System.Text.Json only assigns the properties it finds.
    /// </summary>
    public class AppSettings
    {
        [JsonPropertyName("lighting")]
        public int Lighting { get; set; }

        [JsonPropertyName("fpsv")]
        public int FpsVersion { get; set; } = 2;

        /// <summary>
        /// Sanitize accepts 0 to 6 and resets anything else to 0.
        /// </summary>
        [JsonPropertyName("fps")]
        public int Fps { get; set; }

        /// <summary>
        /// Index into ResolutionPresets; the default is DefaultResolutionIndex, the 1920 x 1080
        /// entry.
        /// </summary>
        [JsonPropertyName("size")]
        public int Size { get; set; } = DefaultResolutionIndex;

        // 0 = automatic (fit to screen), otherwise a one-based index into WindowSizeOptions.Heights.
        [JsonPropertyName("windowSize")]
        public int WindowSize { get; set; }

        /// <summary>
        /// Tied to Size by NormalizeResolution: forced true when Size already names a wider preset,
        /// and when set on a 16:9 preset it moves Size to a wide one.
        /// </summary>
        [JsonPropertyName("ultrawide")]
        public bool Ultrawide { get; set; }

        /// <summary>
        /// Sanitize accepts 0 to 5 and resets anything else to 0.
        /// </summary>
        [JsonPropertyName("speed")]
        public int Speed { get; set; }

        [JsonPropertyName("realspeed")]
        public bool RealSpeed { get; set; } = true;

        /// <summary>
        /// Sanitize accepts 0 to 3 and resets anything else to 0.
        /// </summary>
        [JsonPropertyName("overlay")]
        public int Overlay { get; set; }

        // 0 Off, 1 DLSS, 2 FSR, 3 XeSS
        [JsonPropertyName("upscale")]
        public int Upscale { get; set; }

        /// <summary>
        /// Sanitize allows 0 to 4, forces 0 unless Upscale is 1 and frame generation is supported
        /// or overridden, and caps modes 3 and up by the multiplier it is given.
        /// </summary>
        [JsonPropertyName("fgmode")]
        public int FrameGenMode { get; set; }

        /// <summary>
        /// Out-of-range values (outside 0 to 6) go back to the default 2, not to 0.
        /// </summary>
        [JsonPropertyName("fgtarget")]
        public int FrameGenTarget { get; set; } = 2;

        /// <summary>
        /// Sanitize clears this whenever FrameGenMode is nonzero, so the two are never both on
        /// afterwards.
        /// </summary>
        [JsonPropertyName("fsrfg")]
        public bool FsrFrameGen { get; set; }

        /// <summary>
        /// Lets FrameGenMode survive Sanitize when supportsFrameGeneration is false, though Upscale
        /// must still be 1.
        /// </summary>
        [JsonPropertyName("allowRtx30FgOverride")]
        public bool AllowRtx30FgOverride { get; set; }

        [JsonPropertyName("fixed1080p")]
        public bool Fixed1080p { get; set; }

        [JsonPropertyName("fixed4K")]
        public bool Fixed4K { get; set; }

        [JsonPropertyName("lowlatency")]
        public bool LowLatency { get; set; }

        /// <summary>
        /// Sanitize accepts 0 to 3 and resets anything else to 0.
        /// </summary>
        [JsonPropertyName("dlssQuality")]
        public int DlssQuality { get; set; }

        [JsonPropertyName("upscaleAuto")]
        public bool UpscaleAuto { get; set; }

        [JsonPropertyName("fgAuto")]
        public bool FrameGenAuto { get; set; }

        /// <summary>
        /// Valid from 0 up to and including KeyBindings.KeyboardControllerIndex; Sanitize resets
        /// anything else to 0.
        /// </summary>
        [JsonPropertyName("pad")]
        public int Controller { get; set; }

        [JsonPropertyName("prompts")]
        public int ControllerPrompts { get; set; }

        [JsonPropertyName("tiltToggle")]
        public bool TiltToggle { get; set; }

        /// <summary>
        /// Null when the key is absent from the JSON; no default dictionary is created here.
        /// </summary>
        [JsonPropertyName("keyBindings")]
        public Dictionary<string, string[]> KeyBindings { get; set; }

        [JsonPropertyName("rumble")]
        public int Rumble { get; set; } = 2;

        /// <summary>
        /// Starts as the RumbleSetting.Unset marker rather than a percentage;
        /// EffectiveRumblePercent resolves it together with Rumble.
        /// </summary>
        [JsonPropertyName("rumblepct")]
        public int RumblePercent { get; set; } = RumbleSetting.Unset;

        [JsonPropertyName("switchboost")]
        public bool SwitchBoost { get; set; } = true;

        [JsonPropertyName("tiltStrength")]
        public int TiltStrength { get; set; } = 100;

        [JsonPropertyName("dsSpeaker")]
        public bool DualSenseSpeaker { get; set; } = true;

        [JsonPropertyName("dsSpeakerVolume")]
        public int DualSenseSpeakerVolume { get; set; } = 100;

        [JsonPropertyName("triggerStrength")]
        public int TriggerStrength { get; set; } = 100;

        [JsonPropertyName("mouseSensitivity")]
        public double MouseSensitivity { get; set; } = 1.0;

        [JsonPropertyName("language")]
        public int Language { get; set; } = -1;

        [JsonPropertyName("installPath")]
        public string InstallPath { get; set; }

        [JsonPropertyName("gameDumpPath")]
        public string GameDumpPath { get; set; }

        [JsonPropertyName("gameVersion")]
        public string GameVersion { get; set; }

        [JsonPropertyName("gameTitleId")]
        public string GameTitleId { get; set; }

        /// <summary>
        /// Null when the key is absent from the JSON.
        /// </summary>
        [JsonPropertyName("installationManifest")]
        public InstallationManifest InstallationManifest { get; set; }

        [JsonPropertyName("triggerState")]
        public bool TriggerState { get; set; } = true;

        [JsonPropertyName("strictVsync")]
        public bool StrictVSync { get; set; }

        [JsonPropertyName("hangWatchdog")]
        public bool HangWatchdog { get; set; }

        [JsonPropertyName("skipIntro")]
        public bool SkipIntro { get; set; }

        /// <summary>
        /// Nullable so that no choice can be told apart from an explicit false;
        /// EffectiveAsyncVulkanStaging supplies the fallback.
        /// </summary>
        [JsonPropertyName("asyncVulkanStaging")]
        public bool? AsyncVulkanStaging { get; set; }

        /// <summary>
        /// An explicit setting wins. Otherwise the result is true only when gpuVendor matches the
        /// literal below, ignoring case, so a null or any other vendor gives false.
        /// </summary>
        public bool EffectiveAsyncVulkanStaging(string gpuVendor)
        {
            if (AsyncVulkanStaging.HasValue)
                return AsyncVulkanStaging.Value;
            return string.Equals(gpuVendor, "AMD", StringComparison.OrdinalIgnoreCase);
        }

        [JsonPropertyName("applyBestOnStart")]
        public bool ApplyBestOnStart { get; set; }

        [JsonPropertyName("firstRunComplete")]
        public bool FirstRunComplete { get; set; }

        [JsonPropertyName("lastLaunched")]
        public DateTime? LastLaunched { get; set; }

        [JsonPropertyName("lastUpdateCheck")]
        public DateTime? LastUpdateCheck { get; set; }

        [JsonPropertyName("ignoredUpdateVersion")]
        public string IgnoredUpdateVersion { get; set; }

        [JsonPropertyName("vsync")]
        public bool VSync { get; set; } = true;

        [JsonPropertyName("controlCentreKey")]
        public string ControlCentreKey { get; set; } = "F9";

        [JsonPropertyName("gpu")]
        public int Gpu { get; set; } = -1;

        [JsonPropertyName("shaderCache")]
        public bool ShaderCache { get; set; } = true;

        [JsonPropertyName("drawPrepTuning")]
        public bool DrawPrepTuning { get; set; } = true;

        /// <summary>
        /// Sanitize accepts only the exact lowercase strings normal, abovenormal or high. Any other
        /// spelling, including a difference in case, reverts to abovenormal.
        /// </summary>
        [JsonPropertyName("priority")]
        public string Priority { get; set; } = "abovenormal";

        /// <summary>
        /// Out-of-range values (outside 0 to 2) revert to the default 2.
        /// </summary>
        [JsonPropertyName("cpPriority")]
        public int CpPriority { get; set; } = 2;

        [JsonPropertyName("padMotion")]
        public bool MotionControls { get; set; } = true;

        [JsonPropertyName("autoCheckUpdates")]
        public bool AutoCheckUpdates { get; set; } = true;

        [JsonPropertyName("trophyNotifications")]
        public bool TrophyNotifications { get; set; } = TrophyNotificationOptions.DefaultEnabled;

        [JsonPropertyName("trophyNotificationPosition")]
        public string TrophyNotificationPosition { get; set; } = TrophyNotificationOptions.DefaultPosition;

        [JsonPropertyName("trophyNotificationDuration")]
        public int TrophyNotificationDuration { get; set; } = TrophyNotificationOptions.DefaultDuration;

        [JsonPropertyName("trophyNotificationSize")]
        public int TrophyNotificationSize { get; set; } = TrophyNotificationOptions.DefaultSize;

        [JsonPropertyName("trophyNotificationSound")]
        public bool TrophyNotificationSound { get; set; } = TrophyNotificationOptions.DefaultSound;

        [JsonPropertyName("trophyNotificationVolume")]
        public int TrophyNotificationVolume { get; set; } = TrophyNotificationOptions.DefaultVolume;

        /// <summary>
        /// Each stored value goes through its matching TrophyNotificationOptions normalizer. The
        /// enabled and sound flags are booleans and are left untouched.
        /// </summary>
        public void NormalizeTrophyNotifications()
        {
            TrophyNotificationPosition = TrophyNotificationOptions.NormalizePosition(TrophyNotificationPosition);
            TrophyNotificationDuration = TrophyNotificationOptions.NormalizeDuration(TrophyNotificationDuration);
            TrophyNotificationSize = TrophyNotificationOptions.NormalizeSize(TrophyNotificationSize);
            TrophyNotificationVolume = TrophyNotificationOptions.NormalizeVolume(TrophyNotificationVolume);
        }

        /// <summary>
        /// Puts back the same defaults as the property initializers above.
        /// </summary>
        public void ResetTrophyNotifications()
        {
            TrophyNotifications = TrophyNotificationOptions.DefaultEnabled;
            TrophyNotificationPosition = TrophyNotificationOptions.DefaultPosition;
            TrophyNotificationDuration = TrophyNotificationOptions.DefaultDuration;
            TrophyNotificationSize = TrophyNotificationOptions.DefaultSize;
            TrophyNotificationSound = TrophyNotificationOptions.DefaultSound;
            TrophyNotificationVolume = TrophyNotificationOptions.DefaultVolume;
        }

        /// <summary>
        /// Computed on each read and not persisted.
        /// </summary>
        [JsonIgnore]
        public int EffectiveRumblePercent => RumbleSetting.EffectivePercent(RumblePercent, Rumble);

        /// <summary>
        /// Order matters: the percentage is resolved first and Rumble is then rebuilt from it, so
        /// the index follows the percentage and not the reverse.
        /// </summary>
        public void NormalizeRumble()
        {
            RumblePercent = EffectiveRumblePercent;
            Rumble = RumbleSetting.ToLegacyIndex(RumblePercent);
        }

        [JsonPropertyName("fullscreen")]
        public bool Fullscreen { get; set; } = true;

        // Resolution presets the launcher offers, in Size-index order.
        public static readonly (int Width, int Height, string Label, string RunName, int Aspect)[] ResolutionPresets = new[]
        {
            (1280, 720, "1280 x 720", "1280x720", 16),
            (1600, 900, "1600 x 900", "1600x900", 16),
            (1920, 1080, "1920 x 1080", "1920x1080", 16),
            (2560, 1440, "2560 x 1440", "2560x1440", 16),
            (2560, 1080, "2560 x 1080 (21:9)", "2560x1080", 21),
            (3440, 1440, "3440 x 1440 (21:9)", "3440x1440", 21),
            (5120, 1440, "5120 x 1440 (32:9)", "5120x1440", 32),
            (3840, 1080, "3840 x 1080 (32:9)", "3840x1080", 32),
            (5120, 2160, "5120 x 2160 (21:9)", "5120x2160", 21),
            (3840, 2160, "3840 x 2160 (4K)", "3840x2160", 16),
            (960, 540, "960 x 540 (540p)", "960x540", 16),
        };

        /// <summary>
        /// Saved Size values are positions in ResolutionPresets, so reordering the array changes
        /// what a stored setting means. The array is not sorted by size: 960 x 540 sits last, at
        /// index 10.
        /// </summary>
        internal const int DefaultResolutionIndex = 2;

        // The aspect tag (16, 21 or 32) for a Size index; out-of-range indices are treated as 16:9.
        public static int GetAspectRatio(int size) => size >= 0 && size < ResolutionPresets.Length ? ResolutionPresets[size].Aspect : 16;

        /// <summary>
        /// True for the 21:9 and 32:9 presets, indices 4 to 8; an out-of-range Size counts as 16:9.
        /// </summary>
        [JsonIgnore]
        public bool IsUltrawideSize => GetAspectRatio(Size) != 16;

        /// <summary>
        /// True only for the two 32:9 presets, indices 6 and 7.
        /// </summary>
        [JsonIgnore]
        public bool IsSuperUltrawideSize => GetAspectRatio(Size) == 32;

        /// <summary>
        /// An out-of-range Size reads the default preset but leaves Size unchanged. With Ultrawide
        /// on a 16:9 preset, a 21:9 size replaces it: index 9 gives 5120 x 2160, index 3 gives 3440
        /// x 1440, and every other 16:9 index, including 540p and 720p, gives 2560 x 1080.
        /// </summary>
        public void ResolutionSize(out int width, out int height)
        {
            var preset = ResolutionPresets[Size >= 0 && Size < ResolutionPresets.Length ? Size : DefaultResolutionIndex];
            width = preset.Width;
            height = preset.Height;
            if (Ultrawide && !IsUltrawideSize)
            {
                width = Size == 9 ? 5120 : Size == 3 ? 3440 : 2560;
                height = Size == 9 ? 2160 : Size == 3 ? 1440 : 1080;
            }
        }

        /// <summary>
        /// Resolves the render resolution first so the window keeps its aspect ratio, then
        /// RuntimeSize returns either 0,0 for automatic or a listed height with a matching width.
        /// </summary>
        public void WindowSizeRequest(out int width, out int height)
        {
            int resolutionWidth, resolutionHeight;
            ResolutionSize(out resolutionWidth, out resolutionHeight);
            WindowSizeOptions.RuntimeSize(WindowSize, resolutionWidth, resolutionHeight, out width, out height);
        }

        /// <summary>
        /// A wider preset forces Ultrawide on. Ultrawide on a 16:9 preset moves Size to the same
        /// wide preset that ResolutionSize would substitute: Size 9 becomes 8 (5120 x 2160), 3
        /// becomes 5, and any other, such as 2, becomes 4 (2560 x 1080).
        /// </summary>
        internal void NormalizeResolution()
        {
            if (Size < 0 || Size >= ResolutionPresets.Length)
                Size = DefaultResolutionIndex;
            if (IsUltrawideSize)
            {
                Ultrawide = true;
                return;
            }
            if (Ultrawide)
                Size = Size == 9 ? 8 : Size == 3 ? 5 : 4;
        }

        /// <summary>
        /// Range checks mostly reset to 0 rather than to the nearest bound; the capability checks
        /// follow in a fixed order. Upscale is settled before FrameGenMode is tested against
        /// Upscale == 1, and FrameGenMode is settled before FsrFrameGen is tested against it, so
        /// reordering these steps can leave contradictory combinations.
        /// </summary>
        public void Sanitize(bool supportsDlss = true, bool supportsFrameGeneration = true, bool supportsReflex = true,
            int maxFrameGenMultiplier = 4, bool supportsFsrFrameGen = true, bool supportsXess = true)
        {
            if (Lighting < 0 || Lighting > 1)
                Lighting = 0;
            if (Fps < 0 || Fps > 6)
                Fps = 0;
            if (Speed < 0 || Speed > 5)
                Speed = 0;
            NormalizeResolution();
            WindowSize = WindowSizeOptions.Normalize(WindowSize);
            if (Overlay < 0 || Overlay > 3)
                Overlay = 0;
            if (Upscale < 0 || Upscale > 3)
                Upscale = 0;
            if (FrameGenMode < 0 || FrameGenMode > 4)
                FrameGenMode = 0;
            if (FrameGenTarget < 0 || FrameGenTarget > 6)
                FrameGenTarget = 2;
            if (DlssQuality < 0 || DlssQuality > 3)
                DlssQuality = 0;
            if (Controller < 0 || Controller > Services.KeyBindings.KeyboardControllerIndex)
                Controller = 0;
            if (ControllerPrompts < 0 || ControllerPrompts > 1)
                ControllerPrompts = 0;
            DualSenseSpeakerVolume = Math.Max(0, Math.Min(100, DualSenseSpeakerVolume));
            if (CpPriority < 0 || CpPriority > 2)
                CpPriority = 2;
            if (Priority != "normal" && Priority != "abovenormal" && Priority != "high")
                Priority = "abovenormal";
            if (!supportsDlss && Upscale == 1)
                Upscale = 0;
            if (!supportsXess && Upscale == 3)
                Upscale = 0;
            // Frame generation also requires Upscale 1 whether or not it is supported, so an
            // Upscale cleared by the two checks above turns it off too.
            if ((!supportsFrameGeneration && !AllowRtx30FgOverride) || Upscale != 1)
                FrameGenMode = 0;
            if (!supportsReflex)
                LowLatency = false;
            // Modes 3 and 4 must not exceed maxFrameGenMultiplier. For example, with a maximum of
            // 3, mode 4 drops to 2 and mode 3 stays. A maximum below 2 counts as 2, so this check
            // never lowers modes 0 to 2.
            if (FrameGenMode >= 3 && FrameGenMode > Math.Max(2, maxFrameGenMultiplier))
                FrameGenMode = 2;
            if (!supportsFsrFrameGen || FrameGenMode != 0)
                FsrFrameGen = false;
        }

        [JsonPropertyName("renderScalePercent")]
        public int RenderScalePercent { get; set; } = 100;

        /// <summary>Cheat values by CheatId name; a cheat never set reads as its off value.</summary>
        [JsonPropertyName("cheats")]
        public Dictionary<string, int> Cheats { get; set; }

        /// <summary>
        /// Looks values up by the enum member's name, so renaming a CheatId member orphans its
        /// stored value. A null dictionary or a missing key yields CheatCatalog.OffValue.
        /// </summary>
        public int GetCheat(CheatId id)
        {
            return Cheats != null && Cheats.TryGetValue(id.ToString(), out int value) ? value : CheatCatalog.OffValue(id);
        }

        public void SetCheat(CheatId id, int value)
        {
            // Created on first write, so Cheats stays null until some cheat is set.
            Cheats ??= new Dictionary<string, int>();
            Cheats[id.ToString()] = value;
        }
    }

    /// <summary>
    /// String fields default to empty and Files to an empty array, so keys absent from the JSON
    /// still read as non-null.
    /// </summary>
    public class InstallationManifest
    {
        [JsonPropertyName("gameVersion")]
        public string GameVersion { get; set; } = "";

        [JsonPropertyName("gameTitleId")]
        public string GameTitleId { get; set; } = "";

        [JsonPropertyName("anyps5Version")]
        public string AnyPs5Version { get; set; } = "";

        [JsonPropertyName("kytyVersion")]
        public string KytyVersion { get; set; } = "";

        [JsonPropertyName("installationPath")]
        public string InstallationPath { get; set; } = "";

        [JsonPropertyName("gameDumpPath")]
        public string GameDumpPath { get; set; } = "";

        /// <summary>
        /// Not nullable, so an absent key leaves DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("installedAt")]
        public DateTime InstalledAt { get; set; }

        [JsonPropertyName("files")]
        public string[] Files { get; set; } = Array.Empty<string>();
    }
}
