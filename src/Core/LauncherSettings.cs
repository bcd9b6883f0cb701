using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>The launcher's own settings (settings.json in the config folder); bbport.ini holds the engine's.</summary>
public sealed class LauncherSettings
{
    /// <summary>What a key reads before it is ever set, as the pages' hints describe it. Keys not listed read empty, off or 0.</summary>
    private static readonly Dictionary<string, object> Defaults = new()
    {
        ["check_updates"] = true,
        ["mods_enabled"] = true,
        ["dlc_enabled"] = true,
        ["borderless_fullscreen"] = true,
        ["exp_vram_cleanup"] = true,
        ["exp_async_pipelines"] = true,
        ["exp_occlusion"] = true,
        ["exp_fast_draws"] = true,
        ["exp_compile_skip"] = true,
        // "On by default in betas while it is tested"
        ["exp_vram_budget"] = Updater.CurrentBeta > 0,
        ["exp_sharp_ui"] = Updater.CurrentBeta > 0,
        ["trophy_notifications"] = true,
        ["trophy_sound"] = true,
        ["trophy_volume"] = 80,
        ["trophy_position"] = "top-right",
        ["fps_mode"] = "60",
        ["launch_method"] = "port",
        ["draw_pipe"] = "on",
        ["readbacks"] = "relaxed",
        ["ui_layout"] = "modern",
        ["ui_theme"] = "crimson",
        ["ui_background"] = "game",
        ["ui_background_blur"] = "strong",
        ["ui_window_buttons"] = "mac",
        ["ui_window_buttons_side"] = "usual",
    };

    private readonly string _path;
    private readonly JsonObject _values;

    public LauncherSettings(string path)
    {
        _path = path;
        try { _values = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        // A missing or damaged file starts over from the defaults rather than keeping the launcher from opening.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { _values = new JsonObject(); }
    }

    public string Str(string key) => Value(key)?.ToString() ?? "";

    public bool Bool(string key) => Value(key) switch
    {
        bool b => b,
        string t => t is "1" or "true" or "True",
        _ => false,
    };

    public int Int(string key) => Value(key) switch
    {
        int i => i,
        long l => (int)l,
        string t when int.TryParse(t, out var i) => i,
        _ => 0,
    };

    public void Set(string key, string value) => _values[key] = value;
    public void Set(string key, bool value) => _values[key] = value;
    // Stored as long, the type Value reads a number back as.
    public void Set(string key, int value) => _values[key] = (long)value;

    /// <summary>The Hunter's Dream access token, kept with the settings.</summary>
    public string HuntersDreamToken
    {
        get => Str("hd_token");
        set => Set("hd_token", value);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private object? Value(string key)
    {
        if (_values[key] is not JsonValue v) return Defaults.GetValueOrDefault(key);
        return v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.GetValue<long>(),
            _ => v.ToString(),
        };
    }
}
