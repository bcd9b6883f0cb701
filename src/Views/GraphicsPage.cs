/*
 * Builds two settings pages for the launcher: DisplayPage (language, monitor, screen, HDR and
 * frame rate) and GraphicsPage (upscaler, picture, camera, experimental switches and game
 * patches). Each constructor adds its rows in display order through LauncherPage helpers, and each
 * row reads and writes one key when its control changes. Both pages override OnShown to recompute
 * state that depends on the machine: DisplayPage rebuilds its monitor list, and GraphicsPage
 * rebuilds its upscaler hints and enables or disables dependent rows. GraphicsPage also checks
 * upscaler asset folders on disk and picks the text and choices it shows from what it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>
/// Unlike the other rows, the monitor picker is a hand-built ComboBox whose items are rebuilt from
/// the live monitor list, so its selection is tied to the "display_device" key by hand.
/// </summary>
public sealed class DisplayPage : LauncherPage
{
    /// <summary>
    /// Created in the field initializer so it exists before the constructor passes it to Card as
    /// the row's control.
    /// </summary>
    private readonly ComboBox _monitor = new ComboBox { Width = 360, VerticalAlignment = System.Windows.VerticalAlignment.Center };
    /// <summary>
    /// True only while RefreshMonitors is rewriting the items, so the SelectionChanged handler can
    /// ignore the selection changes that Items.Clear and SelectedItem produce.
    /// </summary>
    private bool _refreshingMonitors;

    public DisplayPage() : base("Display", "Resolution, window mode, frame rate and menu language. Applied when the game starts.")
    {
        // SetResourceReference binds the style dynamically, so the combo follows the same themed
        // style as the other combos rather than the WPF default.
        _monitor.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "DefaultComboBoxStyle");

        Group("Language");
        ComboRow(SymbolRegular.Translate24, "In-game menu language", "The port's settings menu (Insert or L3 + R3)", Choices.MenuLanguages,
            () => Ini.Get("menu_language", "en"),
            v => Ini.Set("menu_language", v), null, label: 240);
        SettingCombo(SymbolRegular.Globe24, "Game language", "The game's own text and voices", Choices.GameLanguages, "language");

        Group("Screen");
        Add(Card(SymbolRegular.Desktop20, "Monitor", "The game opens here from the start, including fullscreen and HDR. If this monitor is disconnected, the Windows primary monitor is used. Applied on the next launch.", _monitor, out _));
        // Filled before the SelectionChanged handler is attached, so the first fill cannot write
        // the setting.
        RefreshMonitors();
        _monitor.SelectionChanged += (_, _) =>
        {
            // Ignores changes made while the list is being rebuilt, and a cleared selection, where
            // SelectedItem is null.
            if (_refreshingMonitors || _monitor.SelectedItem is not ComboBoxItem selected) return;
            // The default item's Tag is "", so choosing "Default" stores an empty string.
            S.Set("display_device", selected.Tag as string ?? "");
            Ws.SaveSoon();
        };
        IniCombo(SymbolRegular.Image24, "Output resolution", "The upscaler renders below this and fills it in", Choices.OutputResolutions, "output_res");
        SettingToggle(SymbolRegular.TextFontInfo24, "Sharp UI", "Menus, HUD and text drawn at the output resolution instead of 1080p stretched up: much sharper at 1440p and 4K. New: on by default in betas while it is tested. Applied on the next launch", "exp_sharp_ui");
        IniCombo(SymbolRegular.ScreenLine24, "Live resolution change", "Change the resolution in the game menu without restarting. Off is faster; turn on only if you switch resolutions in game", Choices.LiveResolution, "live_resolution");
        IniToggle(SymbolRegular.Notepad24, "Fullscreen", "The game covers the whole screen", "fullscreen");
        SettingToggle(SymbolRegular.Box24, "Borderless fullscreen", "Keeps fullscreen a borderless window, so trophy notifications and other windows show on top. Off: the driver may switch to exclusive fullscreen (lowest latency, G-SYNC fullscreen-only mode), which hides them", "borderless_fullscreen");
        // Default "1"; any stored value other than "0" counts as on.
        ToggleRow(SymbolRegular.Wand24, "Widescreen", "21:9 and 32:9 outputs (3440 × 1440, 5120 × 1440) with the right field of view",
            () => Ini.Get("widescreen", "1") != "0", v => Ini.Set("widescreen", v ? "1" : "0"));
        SettingCombo(SymbolRegular.LineHorizontal120, "Presentation mode", null, Choices.PresentModes, "present_mode");

        Group("HDR");
        // Picks one of three hints: HDR already on in Windows, supported but turned off, or not
        // supported at all.
        var hdrHint = WindowsHdr.AnyOn() ? "The game's picture on an HDR screen, with brighter highlights. Applied when the game starts"
            : WindowsHdr.AnySupported() ? "Turn on Use HDR in Windows' display settings first (Settings › System › Display)" : "This display shows no HDR";
        IniToggle(SymbolRegular.Image20, "HDR output", hdrHint, "hdr");
        ComboRow(SymbolRegular.DataUsage24, "HDR source", "Native: highlights as bright as they are in the game's scene. Expanded: the SDR picture's bright parts made brighter", Choices.HdrMode,
            () => Ini.Get("hdr_mode", "native"),
            v => Ini.Set("hdr_mode", v), null, label: 240);
        // Stored as a whole number with the invariant culture. For example, 215.6 is written as
        // "216", and the value reads back as 216. The 200 passed to ParseDouble is the value shown
        // when the key is missing or unreadable.
        SliderRow(SymbolRegular.Brightness24, "Paper white", "How bright the game's white is, in nits. Range: 10–500", 10, 500, 1,
            () => ParseDouble(Ini.Get("hdr_paper_white", "200"), 200),
            v => Ini.Set("hdr_paper_white", v.ToString("0", System.Globalization.CultureInfo.InvariantCulture)), "0' nits'", null, 82);
        // Same storage as paper white, but with a step of 10 and a fallback of 1000.
        SliderRow(SymbolRegular.DesktopPulse24, "Peak brightness", "Your display's peak brightness, in nits. Range: 10–4000", 10, 4000, 10,
            () => ParseDouble(Ini.Get("hdr_peak", "1000"), 1000),
            v => Ini.Set("hdr_peak", v.ToString("0", System.Globalization.CultureInfo.InvariantCulture)), "0' nits'", null, 82);
        ComboRow(SymbolRegular.Brightness16, "Highlight boost", "Off keeps the game's own look; higher makes lamps, fire and the sky brighter", Choices.HdrBoost,
            () => Ini.Get("hdr_boost", "0.25"),
            v => Ini.Set("hdr_boost", v), null, label: 240);
        ComboRow(SymbolRegular.TextFontInfo24, "UI brightness", "Native source only: how bright the HUD, menus and subtitles are, against paper white", Choices.HdrUiBrightness,
            () => Ini.Get("hdr_ui_brightness", "1"),
            v => Ini.Set("hdr_ui_brightness", v), null, label: 240);
        ComboRow(SymbolRegular.Color16, "UI colour", "Native source only: Vivid shows the HUD and menus with the colours a wide-gamut monitor gives SDR; Exact keeps sRGB's", Choices.HdrUiColor,
            () => Ini.Get("hdr_ui_color", "1"),
            v => Ini.Set("hdr_ui_color", v), null, label: 240);
        Group("Frame rate");
        SettingCombo(SymbolRegular.WindowWrench20, "Frame rate", "30, 60, 90, 120 and 144 are the game's frame-rate patches for that rate; Uncapped uses the community uncapped patch", Choices.FpsModes, "fps_mode");
    }

    /// <summary>
    /// Rebuilt each time the page is shown, so monitors connected or removed since the last visit
    /// appear.
    /// </summary>
    public override void OnShown() => RefreshMonitors();

    /// <summary>
    /// Rebuilds the items as Default, then one item per connected monitor, then, if needed, a
    /// placeholder for the saved device. It selects the saved one without triggering a write.
    /// </summary>
    private void RefreshMonitors()
    {
        _refreshingMonitors = true;
        try
        {
            // Read before the items are cleared, so the current setting is what gets matched.
            var saved = S.Str("display_device");
            _monitor.Items.Clear();
            _monitor.Items.Add(new ComboBoxItem { Content = "Default (Windows primary monitor)", Tag = "" });
            foreach (var monitor in WindowsMonitors.All())
                _monitor.Items.Add(new ComboBoxItem { Content = monitor.Label, Tag = monitor.Device, ToolTip = $"{monitor.Width} × {monitor.Height}; {monitor.Device}" });
            // Matching is case-insensitive on the device Tag. An empty saved value matches the
            // Default item's "" Tag, so the Default item is selected.
            var selected = _monitor.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                string.Equals(i.Tag as string, saved, StringComparison.OrdinalIgnoreCase));
            // A saved device that is no longer connected gets its own item and stays selected,
            // instead of falling back to Default. The stored value is therefore not lost while the
            // monitor is unplugged.
            if (selected is null && saved.Length > 0)
            {
                selected = new ComboBoxItem { Content = "Disconnected monitor (" + saved + ")", Tag = saved };
                _monitor.Items.Add(selected);
            }
            // Item 0 is always the Default entry added above, so this fallback always has a
            // target.
            _monitor.SelectedItem = selected ?? _monitor.Items[0];
        }
        finally { _refreshingMonitors = false; }
    }
}

/// <summary>
/// Several rows here are looked up after they are added, so their position in the constructor
/// matters. UpdateUpscaler then changes their hint text and enabled state.
/// </summary>
public sealed class GraphicsPage : LauncherPage
{
    /// <summary>
    /// Hint text block of the Upscaler row, taken from that row's Tag.
    /// </summary>
    private readonly TextBlock _upscalerHint;
    /// <summary>
    /// Hint of the DLSS card, returned through the out parameter of Card. Its text is set only by
    /// UpdateUpscaler.
    /// </summary>
    private readonly TextBlock _dlssHint;
    /// <summary>
    /// The Preset, Sharpening and Sharpness rows, kept so UpdateUpscaler can enable or disable them
    /// for the chosen upscaler.
    /// </summary>
    private readonly SettingRow _presetCard;
    private readonly SettingRow _sharpenCard;
    private readonly SettingRow _sharpnessCard;

    public GraphicsPage() : base("Graphics", "Stored in bbport.ini; the upscaler can also be changed in game (Insert or L3 + R3).")
    {
        // The button asks MainWindow to offer settings with firstRun: false. The card text is the
        // summary of Hardware.Detect.
        Add(Card(SymbolRegular.WindowWrench20, "Best settings for this PC", Hardware.Detect().Summary,
            SmallButton("Recommend…", SymbolRegular.Brightness16, (_, _) => MainWindow.Instance.OfferBestSettings(firstRun: false)), out _));

        Group("Upscaler");
        // The fsr411 option counts as available if the fsr4vk library exists or the folder from
        // Fsr411Dir exists. Its contents are not checked here.
        var fsr411Found = Fsr4VkFound() || Directory.Exists(Fsr411Dir());
        // When the option is unavailable, a stored "fsr411" is rewritten to "fsr4" before the
        // combo is built, so the combo never holds a value missing from its filtered list.
        if (!fsr411Found && Ini.Get("upscaler") == "fsr411")
            Ini.Set("upscaler", "fsr4");
        IniCombo(SymbolRegular.Brightness16, "Upscaler", null, fsr411Found ? Choices.Upscalers : Choices.Upscalers.Where(c => c.Value != "fsr411").ToArray(), "upscaler", onChange: UpdateUpscaler);
        // Body.Children[^1] is the row IniCombo just added. Any row added between these two lines
        // would make the cast fail or return the wrong row. The same holds for the three lookups
        // below.
        _upscalerHint = (TextBlock)((SettingRow)Body.Children[^1]).Tag;
        IniCombo(SymbolRegular.Full24, "Quality preset", "How far below the output resolution the game renders", Choices.Presets, "preset", onChange: UpdateUpscaler);
        _presetCard = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.Sparkle24, "Sharpening (RCAS)", "Works with every option above, TAA included: turn it up if the picture looks soft", "sharpen");
        _sharpenCard = (SettingRow)Body.Children[^1];
        // Ini.Get is called without a default here, so a missing or unreadable value shows as 0.5
        // through the ParseDouble fallback.
        SliderRow(SymbolRegular.DataUsageEdit24, "Sharpening strength", "Up to 1: the upscaler's own sharpening. Above 1: an extra pass", 0, 2, 0.05,
            () => ParseDouble(Ini.Get("sharpness"), 0.5),
            v => Ini.Set("sharpness", Fmt(v)));
        _sharpnessCard = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.Cube24, "Object motion vectors", "Less ghosting on characters; costs about 10% FPS", "object_motion");
        IniToggle(SymbolRegular.Eye12, "Show FPS", null, "show_fps");
        var fpsLines = new[]
        {
            (SymbolRegular.GaugeMax20, "show_fps_rate", "Frame rate"),
            (SymbolRegular.Timeline20, "show_fps_frame_time", "Frame time"),
            (SymbolRegular.Image24, "show_fps_upscaler", "Upscaler"),
            (SymbolRegular.Developer20, "show_fps_cpu", "CPU usage"),
            (SymbolRegular.WindowWrench20, "show_fps_gpu", "GPU usage"),
        };
        // Adds one sub-toggle per FPS overlay line under "Show FPS".
        foreach (var (icon, key, title) in fpsLines)
        {
            // CPU and GPU usage default to off; frame rate, frame time and upscaler default to on.
            var fallback = key is "show_fps_cpu" or "show_fps_gpu" ? "0" : "1";
            ToggleRow(icon, title, "Shown in the FPS counter", () => Ini.Get(key, fallback) == "1", v => Ini.Set(key, v ? "1" : "0"));
            ((System.Windows.FrameworkElement)Body.Children[^1]).Margin = new System.Windows.Thickness(24, 0, 0, 4);
        }

        // The hint starts empty and is filled by UpdateUpscaler on each OnShown and upscaler
        // change.
        Add(Card(SymbolRegular.Developer20, "DLSS", "", null, out _dlssHint));

        Group("Picture");
        // The tuning rows are built into this panel, and the panel is appended to Body only after
        // they are all in it. The rows therefore sit as one block after the "Picture tuning"
        // toggle.
        var tuningPanel = new System.Windows.Controls.StackPanel();
        IniToggle(SymbolRegular.Color16, "Picture tuning", "Turns the settings below on, live. Also in the game's System menu (PC Graphics, PC Effects, PC Colour) and the Insert menu", "graphics_controls");
        IniToggle(SymbolRegular.ViewDesktop16, "Vignette", null, "graphics_vignette", into: tuningPanel);
        IniSlider(SymbolRegular.DataUsage16, "Ambient occlusion strength", 0, 3, "graphics_ao_strength", tuningPanel);
        IniSlider(SymbolRegular.DesktopPulse24, "Shadow distance", 0.5, 4, "graphics_shadow_scale", tuningPanel);
        IniSlider(SymbolRegular.DataUsage24, "Bloom", 0, 3, "graphics_bloom", tuningPanel);
        IniSlider(SymbolRegular.Color16, "Saturation", 0, 3, "graphics_saturation", tuningPanel);
        IniSlider(SymbolRegular.Brightness24, "Brightness", 0, 3, "graphics_brightness", tuningPanel);
        IniSlider(SymbolRegular.DataUsage16, "Contrast", 0.8, 1.2, "graphics_contrast", tuningPanel, 0.01);
        // Hue passes step 1 and fallback 0, so a missing key shows 0 instead of the usual fallback
        // of 1.
        IniSlider(SymbolRegular.Color16, "Hue", -180, 180, "graphics_hue", tuningPanel, 1, 0);
        IniSlider(SymbolRegular.Circle24, "Fog", 0, 3, "graphics_fog", tuningPanel);
        Body.Children.Add(tuningPanel);

        Group("Camera");
        IniToggle(SymbolRegular.Video20, "Camera tuning", "Turns the three settings below on", "camera_controls");
        // Without an into panel, these camera sliders go straight into Body.
        IniSlider(SymbolRegular.LocationFocus20, "Field of view", 1, 1.5, "camera_fov_scale");
        IniSlider(SymbolRegular.ArrowUpRight12, "Distance", 0.5, 1.5, "camera_distance_scale");
        IniSlider(SymbolRegular.ArrowUpDown16, "Height", 0.5, 1.5, "camera_height_scale");

        Group("Experimental");
        SettingToggle(SymbolRegular.CheckmarkCircle16, "VRAM cleanup", "Frees video memory held by textures the GPU drew, so long sessions don't fill up VRAM and slow down. Recommended: on", "exp_vram_cleanup");
        SettingToggle(SymbolRegular.Timeline20, "Precise frame pacing", "A high-resolution timer and even spacing between frames: steadier frame times and less VRR flicker. Uses a little CPU. Off by default", "exp_frame_pacing");
        SettingToggle(SymbolRegular.DataHistogram16, "Use more VRAM for textures", "Keeps textures in video memory up to 80% of the card instead of about 40%, so they aren't thrown out and loaded again (the cause of most stutters on 8 GB cards). On by default in betas while it is tested", "exp_vram_budget");
        SettingToggle(SymbolRegular.GaugeMax20, "Graphics threads first", "Runs the engine's graphics threads at a higher CPU priority than the game's other threads, so a frame isn't held up behind them. Off by default", "exp_thread_priority");
        SettingToggle(SymbolRegular.PulseChart16, "Shorter sleep spin", "The game's many short sleeps busy-wait only as long as the timer needs (about 0.2–0.4 ms instead of 0.6 ms), leaving that CPU time to the graphics threads. Off by default", "exp_sleep_spin");
        SettingToggle(SymbolRegular.Archive16, "Background shader compiling", "New shaders compile on helper threads instead of freezing the frame: much shorter hitches when you reach a new area. On by default", "exp_async_pipelines");
        SettingToggle(SymbolRegular.BoxMultiple24, "Occlusion culling", "The game skips objects hidden behind walls instead of drawing them all: much higher FPS in dense areas. Turn it off if lamps or glare flicker", "exp_occlusion");
        SettingToggle(SymbolRegular.FastForward24, "Faster draw thread", "Remembers texture and sampler lookups and hands the end of each frame to the draw thread: higher FPS in busy areas. New: turn it off if the game hangs or crashes", "exp_fast_draws");
        SettingToggle(SymbolRegular.SubtractCircle16, "No shader freezes", "While a new shader compiles, the objects that need it appear a moment later instead of the game freezing. New: turn it off if something stays missing", "exp_compile_skip");
        SettingToggle(SymbolRegular.DataArea24, "Fast loading", "Loading screens run at 30 FPS: fewer frames leave the CPU to the loading work itself. Not before cutscenes. New: off by default while it is tested", "exp_fast_loading");
        SettingToggle(SymbolRegular.ChatWarning16, "Fewer memory write checks", "Memory the game rewrites before almost every use is no longer watched for changes, saving up to about 2 ms a frame in busy areas. New: off by default while it is tested", "exp_hot_pages");
        SettingToggle(SymbolRegular.Warning20, "Effect trail crash fix", "For crashes while drawing effect trails on newer Intel CPUs (Witch of Hemwick, for example): stops the crash, and that kind of trail is not drawn. Off by default", "exp_sfx_workaround");
        SettingToggle(SymbolRegular.Video20, "Camera easing for high FPS", "With the FPS++ follow camera only: its eases converted for 60 FPS and above. Off by default", "exp_camera_easing");
        SettingToggle(SymbolRegular.LaptopSparkle16, "Sharper motion (FSR 4)", "Uses FSR 4's balanced model at Performance and Ultra Performance: fewer trails behind moving characters, a little more GPU time", "fsr4_balanced");

        Group("Game effects");
        Body.Children.Add(Text("Patches to the game, applied when it starts.", "Faint"));
        IniCombo(SymbolRegular.Key20, "Model detail", null, Choices.ModelLod, "model_lod");
        IniCombo(SymbolRegular.Video20, "Follow camera", "Original keeps the game's camera distance, angle and follow speed at 60 FPS and above", Choices.CameraTuning, "camera_tuning");
        // Each effect's Key serves both as its ini key and as the EffectIcon lookup.
        foreach (var e in Choices.Effects)
            IniToggle(EffectIcon(e.Key), e.Title, e.Hint, e.Key);
        // UpdateUpscaler also runs whenever PortChanged is raised, not just on OnShown and the two
        // combos.
        Ws.PortChanged += UpdateUpscaler;
    }

    /// <summary>
    /// Slider bound to one ini key. The default is written as Fmt(fallback), and ParseDouble falls
    /// back to the same value, so a missing key and an unreadable key both show the fallback.
    /// </summary>
    private void IniSlider(SymbolRegular icon, string title, double min, double max, string key, System.Windows.Controls.Panel? into = null, double step = 0.05, double fallback = 1)
    {
        SliderRow(icon, title, null, min, max, step,
            () => ParseDouble(Ini.Get(key, Fmt(fallback)), fallback), v => Ini.Set(key, Fmt(v)), into: into);
    }

    /// <summary>
    /// Keys without an entry here, including any new effects, get the Color16 icon.
    /// </summary>
    private static SymbolRegular EffectIcon(string key) => key switch
    {
        "skip_intro" => SymbolRegular.FastForward24,
        "debug_camera" => SymbolRegular.Video20,
        "debug_menu" => SymbolRegular.WindowConsole20,
        _ => SymbolRegular.Color16,
    };

    /// <summary>
    /// Re-run on show so hints match files added or removed since the page was built.
    /// </summary>
    public override void OnShown() => UpdateUpscaler();

    /// <summary>
    /// Checks only that nvngx_dlss.dll exists in BinariesDir, not its version or whether it loads.
    /// </summary>
    private static bool DlssFound() => File.Exists(Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll"));

    /// <summary>
    /// Rebuilds the upscaler hint from the stored upscaler and the files on disk, sets which
    /// dependent rows are enabled, and refreshes the DLSS card. Values not listed give a null hint.
    /// </summary>
    private void UpdateUpscaler()
    {
        var u = Ini.Get("upscaler");
        string? upscaler = u switch
        {
            "fsr4" => Directory.Exists(Path.Combine(Paths.EngineDir, "fsr4_shaders"))
                ? "Assets found. GPUs without the needed shader features fall back to FSR 3.1"
                : "fsr4_shaders is missing from the port folder: the game falls back to FSR 3.1",
            "fsr411" => Fsr4VkFound() ? "Through fsr4vk (included, experimental): runs on any GPU with the needed Vulkan features. Prefer FSR 4 if it looks wrong"
                : Fsr411Problem() is { } fsr411Problem ? fsr411Problem + ": the game falls back to FSR 4"
                : "Assets for the chosen resolution and preset found",
            "dlss" => DlssFound()
                ? "Needs an NVIDIA GeForce RTX GPU; others fall back to FSR 3.1" + (Ini.Get("preset", "0") == "0" ? ". With Native AA this is DLAA: DLSS as anti-aliasing at full resolution" : "")
                : "DLSS files are missing: the game falls back to FSR 3.1",
            "taa" => "Anti-aliasing at the output resolution, without an FSR model. Softer than DLAA or FSR Native AA: add sharpening below",
            _ => null,
        };
        SetHint(_upscalerHint, upscaler);
        // The quality preset has no effect without an upscaler that scales, so it is disabled for
        // taa and off. Sharpening stays enabled for taa and is disabled only for off.
        _presetCard.IsEnabled = u is not ("taa" or "off");
        _sharpenCard.IsEnabled = u != "off";
        _sharpnessCard.IsEnabled = u != "off";
        var dlss = Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll");
        // FileVersionInfo is read only in the branch where DlssFound reported the file present.
        SetHint(_dlssHint, DlssFound()
            ? "NVIDIA DLSS " + System.Diagnostics.FileVersionInfo.GetVersionInfo(dlss).FileVersion + " is included (out\\nvngx_dlss.dll). Choose it as the upscaler above"
            : "out\\nvngx_dlss.dll is missing from the engine folder");
    }

    private static bool Fsr4VkFound() => File.Exists(Path.Combine(Paths.EngineDir, "fsr4vk", "amd_fidelityfx_upscaler_vk.dll"));

    /// <summary>
    /// A non-empty BB_FSR411_DIR wins. Otherwise the engine folder's fsr4_411 is used if it exists,
    /// else the data folder's fsr4_411 path is returned even when that folder is missing.
    /// </summary>
    private static string Fsr411Dir()
    {
        var env = Environment.GetEnvironmentVariable("BB_FSR411_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        var engine = Path.Combine(Paths.EngineDir, "fsr4_411");
        return Directory.Exists(engine) ? engine : Path.Combine(Paths.DataDir, "fsr4_411");
    }

    /// <summary>What is wrong with the 4.1.1 folder for the current settings, or null if it is complete.</summary>
    private static string? Fsr411Problem()
    {
        // Picks the subfolder from the output size and preset. For example, 2560x1440 has a width
        // over 1920 and gives "t2160". Preset "4", which is also the default here, adds "_m1",
        // giving t2160_m1, and 1920x1080 with preset 2 gives t1080_m0.
        var (w, h) = Choices.OutputSize(Ini.Get("output_res", "1920x1080"));
        var folder = (w > 1920 || h > 1080 ? "t2160" : "t1080")
                     + (Ini.Get("preset", "4") == "4" ? "_m1" : "_m0");
        // Expects 29 shader files: spd, prepass and pass0_post, then pass1 through pass12 each
        // with a _post file, then postpass and rcas.
        var files = new List<string> { "spd", "prepass", "pass0_post" };
        // Each loop step adds two names, so the 12 passes add 24 files.
        for (var i = 1; i <= 12; i++) { files.Add($"pass{i}"); files.Add($"pass{i}_post"); }
        files.Add("postpass"); files.Add("rcas");
        var dir = Path.Combine(Fsr411Dir(), folder);
        foreach (var name in files)
        {
            var file = new FileInfo(Path.Combine(dir, name + ".spv"));
            // A SPIR-V module is a stream of 32-bit words with a five-word header. A file shorter
            // than 20 bytes, or not a multiple of 4, cannot be one. Only the first failing file is
            // reported.
            if (!file.Exists || file.Length < 20 || file.Length % 4 != 0)
                return $"Missing or damaged fsr4_411\\{folder}\\{name}.spv";
        }
        var init = new FileInfo(Path.Combine(dir, "initializer.bin"));
        // initializer.bin must be exactly 131072 bytes; any other size is reported as damaged.
        return init.Exists && init.Length == 131072 ? null : "Missing or damaged fsr4_411\\" + folder + "\\initializer.bin";
    }
}
