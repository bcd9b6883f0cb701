namespace BloodborneLauncher.Core;

/// <summary>
/// The lists the pages offer, with the values the engine and GameEnvironment read. Lists whose key
/// has no default elsewhere (upscaler, model detail, follow camera) put what an unset key means first.
/// </summary>
public static class Choices
{
    /// <summary>A game effect: an ini switch (1 / 0) the engine turns into a patch when the game starts.</summary>
    public sealed record Effect(string Key, string Title, string Hint);

    public static readonly Choice[] Upscalers =
    [
        new("FSR 4", "fsr4", "AMD's machine-learning upscaler"),
        new("FSR 4.1.1", "fsr411", "The newer FSR 4 model, from the fsr4_411 files or through fsr4vk"),
        new("DLSS", "dlss", "NVIDIA GeForce RTX"),
        new("FSR 3.1", "fsr3", "Any GPU"),
        new("TAA", "taa", "Anti-aliasing at the output resolution"),
        new("Off", "off"),
    ];

    /// <summary>"0" renders at the output resolution; each step renders further below it.</summary>
    public static readonly Choice[] Presets =
    [
        new("Native AA", "0"), new("Quality", "1"), new("Balanced", "2"),
        new("Performance", "3"), new("Ultra Performance", "4"),
    ];

    /// <summary>The modes GameEnvironment.Fps accepts; anything else runs at 60.</summary>
    public static readonly Choice[] FpsModes =
    [
        new("30 FPS", "30"), new("60 FPS", "60"), new("90 FPS", "90"),
        new("120 FPS", "120"), new("144 FPS", "144"), new("Uncapped", "uncap"),
    ];

    public static readonly Choice[] OutputResolutions =
    [
        new("1280 × 720", "1280x720"), new("1600 × 900", "1600x900"), new("1920 × 1080", "1920x1080"),
        new("2560 × 1080", "2560x1080"), new("2560 × 1440", "2560x1440"), new("3440 × 1440", "3440x1440"),
        new("3840 × 2160", "3840x2160"), new("5120 × 1440", "5120x1440"),
    ];

    public static readonly Choice[] MenuLanguages =
    [
        new("English", "en"), new("Deutsch", "de"), new("Español", "es"), new("Français", "fr"),
        new("Italiano", "it"), new("日本語", "ja"), new("Polski", "pl"), new("Português", "pt"),
        new("Русский", "ru"), new("中文", "zh"),
    ];

    /// <summary>BB_LANGUAGE; empty leaves the game's own choice.</summary>
    public static readonly Choice[] GameLanguages =
    [
        new("The game's default", ""), new("English", "en"), new("Deutsch", "de"), new("Español", "es"),
        new("Français", "fr"), new("Italiano", "it"), new("日本語", "ja"), new("한국어", "ko"),
        new("Polski", "pl"), new("Português", "pt"), new("Русский", "ru"), new("繁體中文", "zh"),
    ];

    public static readonly Choice[] LiveResolution = [new("Off", "0"), new("On", "1")];

    /// <summary>BB_PRESENT_MODE; empty leaves it to the engine.</summary>
    public static readonly Choice[] PresentModes =
    [
        new("Default", ""), new("V-Sync", "fifo"), new("Mailbox", "mailbox", "No tearing, lower latency"),
        new("Immediate", "immediate", "Lowest latency, may tear"),
    ];

    public static readonly Choice[] HdrMode = [new("Native", "native"), new("Expanded", "expanded")];

    public static readonly Choice[] HdrBoost =
        [new("Off", "0"), new("Subtle", "0.25"), new("Medium", "0.5"), new("Strong", "1")];

    /// <summary>The HUD's brightness as a multiple of paper white.</summary>
    public static readonly Choice[] HdrUiBrightness =
        [new("Dimmer", "0.75"), new("Paper white", "1"), new("Brighter", "1.25"), new("Brightest", "1.5")];

    public static readonly Choice[] HdrUiColor = [new("Vivid", "1"), new("Exact", "0")];

    /// <summary>GameRunner.Custom reads "custom"; anything else starts the engine.</summary>
    public static readonly Choice[] LaunchMethods =
        [new("Bloodborne.exe", "port"), new("Custom command", "custom")];

    public static readonly Choice[] DrawPipe = [new("On", "on"), new("Off", "off")];

    public static readonly Choice[] Readbacks = [new("Relaxed", "relaxed"), new("Strict", "strict")];

    /// <summary>The values GameEnvironment turns into SDL's audio driver and buffer size.</summary>
    public static readonly Choice[] SoundOutput =
    [
        new("Default", ""), new("DirectSound", "directsound"),
        new("DirectSound, larger buffer", "directsound_large"),
    ];

    public static readonly Choice[] ModelLod = [new("Original", "0"), new("High", "1"), new("Maximum", "2")];

    public static readonly Choice[] CameraTuning = [new("Original", "original"), new("FPS++", "fpspp")];

    public static readonly Choice[] OnlineServers = [new("The Hunter's Dream", "huntersdream")];

    /// <summary>Seconds.</summary>
    public static readonly Choice[] SignTimeout =
        [new("30 seconds", "30"), new("1 minute", "60"), new("2 minutes", "120")];

    public static readonly Effect[] Effects =
    [
        new("skip_intro", "Skip intro", "Straight to the title screen, without the logos"),
        new("debug_camera", "Debug camera", "A free camera, for screenshots"),
        new("debug_menu", "Debug menu", "The game's own development menu"),
    ];

    /// <summary>"2560x1440" as (2560, 1440); text that does not parse reads as 1920 × 1080.</summary>
    public static (int Width, int Height) OutputSize(string text)
    {
        var parts = text.Split('x', 'X', '×');
        return parts.Length == 2 && int.TryParse(parts[0].Trim(), out var w) && int.TryParse(parts[1].Trim(), out var h) && w > 0 && h > 0
            ? (w, h) : (1920, 1080);
    }
}
