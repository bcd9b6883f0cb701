using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Settings to share: graphics, effects, camera, controls, cheats and engine options, as a code
/// ("BBPC1:" and compressed JSON, short enough for a chat message) or a JSON file. Display and HDR,
/// the online account, folders and languages stay with each PC: they belong to its screen, its
/// owner and its disks. Only the keys listed here are ever written on import, each with a value it
/// may take, so a code cannot set a command to run or break a line of bbport.ini.
/// </summary>
public static class SharedSettings
{
    public enum Part { Settings, Controls, Cheats }

    /// <summary>Who made it, and each part's values by key.</summary>
    public sealed record Snapshot(string From, Dictionary<string, string>? Settings,
        Dictionary<string, string>? Controls, Dictionary<string, string>? Cheats);

    /// <summary>One value importing would change.</summary>
    public sealed record Change(Part Part, string Key, string From, string To);

    /// <summary>A key, whether it is a launcher setting (else bbport.ini), what it reads as when unset, and the values it may take (null: any one line).</summary>
    private sealed record Entry(string Name, bool Launcher, string Absent, Choice[]? Values);

    private const string Prefix = "BBPC1:";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static readonly Choice[] OnOff = [new("Off", "0"), new("On", "1")];

    /// <summary>
    /// The launcher sets no control keys itself: the engine's in-game menu writes its controller,
    /// keyboard and mouse mapping to bbport.ini under these prefixes.
    /// </summary>
    private static readonly string[] ControlPrefixes = ["pad_", "key_", "mouse_"];

    /// <summary>
    /// The Settings part: the Graphics page's bbport.ini keys at what the page shows for an unset
    /// key (so unset and default compare equal), and the engine options among the launcher's settings.
    /// The frame rate stays out with the display: it follows the monitor.
    /// </summary>
    private static readonly Entry[] SettingKeys =
    [
        Ini("upscaler", Choices.Upscalers), Ini("preset", Choices.Presets),
        Ini("model_lod", Choices.ModelLod), Ini("camera_tuning", Choices.CameraTuning),
        // IniToggle reads an unset key as off; the FPS counter shows its lines but CPU and GPU.
        .. new[] { "sharpen", "object_motion", "show_fps", "show_fps_cpu", "show_fps_gpu", "graphics_controls",
            "graphics_vignette", "camera_controls" }.Concat(Choices.Effects.Select(e => e.Key)).Select(k => Ini(k, OnOff)),
        .. new[] { "show_fps_rate", "show_fps_frame_time", "show_fps_upscaler" }.Select(k => new Entry(k, false, "1", OnOff)),
        new("sharpness", false, "0.5", null), new("graphics_hue", false, "0", null),
        .. new[] { "graphics_ao_strength", "graphics_shadow_scale", "graphics_bloom", "graphics_saturation",
            "graphics_brightness", "graphics_contrast", "graphics_fog", "camera_fov_scale", "camera_distance_scale",
            "camera_height_scale" }.Select(k => new Entry(k, false, "1", null)),
        // Launcher settings read their unset state from LauncherSettings' defaults.
        .. new[] { "exp_vram_cleanup", "exp_frame_pacing", "exp_vram_budget", "exp_thread_priority", "exp_sleep_spin",
            "exp_async_pipelines", "exp_occlusion", "exp_fast_draws", "exp_compile_skip", "exp_fast_loading",
            "exp_hot_pages", "exp_sfx_workaround", "exp_camera_easing", "fsr4_balanced", "audio_priority" }
            .Select(k => new Entry(k, true, "", OnOff)),
        new("draw_pipe", true, "", Choices.DrawPipe), new("readbacks", true, "", Choices.Readbacks),
        new("sound_output", true, "", Choices.SoundOutput),
    ];

    private static Entry Ini(string name, Choice[] values) => new(name, false, values[0].Value, values);

    public static Snapshot Take(IniFile ini, LauncherSettings s)
    {
        // Control and cheat keys are named by what the engine wrote to the file and by its cheat list.
        var inFile = File.Exists(ini.Path) ? File.ReadAllLines(ini.Path).Select(l => l.Split('=')[0].Trim()).ToList() : [];
        Dictionary<string, string> Values(Part part, IEnumerable<string> names) =>
            Entries(part, names.Distinct()).ToDictionary(e => e.Name, e => Current(e, ini, s));
        var from = (s.Str("hd_name") is { Length: > 0 } name ? name + ", " : "") + "Bloodborne Launcher " + Updater.CurrentLabel;
        return new Snapshot(from, Values(Part.Settings, []), Values(Part.Controls, inFile), Values(Part.Cheats, inFile.Concat(CheatKeys())));
    }

    public static string ToJson(Snapshot snap, bool indented) => JsonSerializer.Serialize(snap, indented ? Indented : Json);

    public static string ToCode(Snapshot snap)
    {
        using var buffer = new MemoryStream();
        using (var z = new DeflateStream(buffer, CompressionLevel.SmallestSize)) z.Write(Encoding.UTF8.GetBytes(ToJson(snap, false)));
        return Prefix + Base64Url.EncodeToString(buffer.ToArray());
    }

    /// <summary>A code (anywhere in the text) or a settings file's text.</summary>
    /// <exception cref="FormatException">Neither, or a damaged one.</exception>
    public static Snapshot Parse(string text)
    {
        text = text.Trim();
        var code = Regex.Match(text, Prefix + "([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
        try
        {
            if (code.Success)
            {
                using var z = new DeflateStream(new MemoryStream(Base64Url.DecodeFromChars(code.Groups[1].Value)), CompressionMode.Decompress);
                text = new StreamReader(z).ReadToEnd();
            }
            // Any other JSON (the launcher's own settings.json, say) has none of the parts.
            if (text.StartsWith('{') && JsonSerializer.Deserialize<Snapshot>(text, Json) is { } snap
                && (snap.Settings ?? snap.Controls ?? snap.Cheats) != null)
                return snap with { From = snap.From ?? "someone" };
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or JsonException) { }
        throw new FormatException(code.Success
            ? "The code is damaged or cut short: copy all of it, from BBPC1: to its end."
            : "That is neither a settings code (it starts with BBPC1:) nor a settings file.");
    }

    /// <summary>The values in <paramref name="parts"/> that differ from these settings, in the order the parts are listed.</summary>
    public static List<Change> Changes(Snapshot snap, IniFile ini, LauncherSettings s, IEnumerable<Part> parts)
    {
        var changes = new List<Change>();
        foreach (var part in parts.Distinct().Order())
        {
            var values = part switch { Part.Settings => snap.Settings, Part.Controls => snap.Controls, _ => snap.Cheats } ?? [];
            foreach (var e in Entries(part, values.Keys))
                if (values.TryGetValue(e.Name, out var to) && (e.Values?.Any(c => c.Value == to) ?? !to.Any(char.IsControl))
                    && Current(e, ini, s) is var from && !Same(from, to))
                    changes.Add(new Change(part, e.Name, from, to));
        }
        return changes;
    }

    /// <summary>"Upscaler: FSR 4 → DLSS".</summary>
    public static string Describe(Change c)
    {
        var values = c.Part switch { Part.Settings => SettingKeys.First(e => e.Name == c.Key).Values, Part.Cheats => OnOff, _ => null };
        string Show(string v) => values?.FirstOrDefault(x => x.Value == v)?.Title ?? (v.Length > 0 ? v : "none");
        var label = Choices.Effects.FirstOrDefault(e => e.Key == c.Key)?.Title ?? Regex.Replace(c.Key, "^(exp|cheat)_", "").Replace('_', ' ');
        return $"{char.ToUpperInvariant(label[0])}{label[1..]}: {Show(c.From)} → {Show(c.To)}";
    }

    /// <summary>Writes the changes in <paramref name="parts"/> and saves both files: the launcher restarts right after.</summary>
    public static void Apply(Snapshot snap, IniFile ini, LauncherSettings s, IEnumerable<Part> parts)
    {
        foreach (var c in Changes(snap, ini, s, parts))
        {
            if (c.Part != Part.Settings || SettingKeys.First(e => e.Name == c.Key) is not { Launcher: true } e) ini.Set(c.Key, c.To);
            else if (e.Values == OnOff) s.Set(c.Key, c.To == "1");
            else s.Set(c.Key, c.To);
        }
        ini.Save();
        s.Save();
    }

    private static IEnumerable<Entry> Entries(Part part, IEnumerable<string> names) => part switch
    {
        Part.Settings => SettingKeys,
        Part.Controls => names.Where(n => ControlPrefixes.Any(n.StartsWith) && Plain(n)).Select(n => new Entry(n, false, "", null)),
        _ => names.Where(n => n.StartsWith("cheat_") && n.Length > 6 && Plain(n)).Select(n => Ini(n, OnOff)),
    };

    private static bool Plain(string key) => key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>An unset or empty ini key reads as its default.</summary>
    private static string Current(Entry e, IniFile ini, LauncherSettings s) =>
        !e.Launcher ? (ini.Get(e.Name) is { Length: > 0 } v ? v : e.Absent)
        : e.Values == OnOff ? (s.Bool(e.Name) ? "1" : "0") : s.Str(e.Name);

    /// <summary>Slider values written as "1" and "1.00" are the same.</summary>
    private static bool Same(string a, string b) => a == b
        || double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
        && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && x == y;

    /// <summary>The ini keys of the engine's cheat list (cheats.json: [{"key", "title", "hint"}]).</summary>
    private static List<string> CheatKeys()
    {
        try
        {
            return Paths.IsPortDir(Paths.PortDir) && JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.EngineDir, "cheats.json"))) is JsonArray list
                ? [.. list.Select(c => "cheat_" + (string?)c?["key"])] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return []; }
    }
}
