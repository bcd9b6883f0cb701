using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>Everything the port reads, as BB_* environment variables.</summary>
public static class GameEnvironment
{
    /// <summary>
    /// Cache of the last lookup, keyed by the game path it was made for; a null DlcDir is cached
    /// too, so a failed search is not repeated for the same path.
    /// </summary>
    private static (string For, string? DlcDir) _foundDlc = ("", null);

    public static string GameDir(LauncherSettings s) => Paths.Expand(s.Str("game_dir"));

    /// <summary>The parent of the per-profile folders.</summary>
    public static string SavesRoot(LauncherSettings s)
    {
        var set = s.Str("user_dir");
        return set.Length > 0 ? Paths.Expand(set) : Path.Combine(Paths.DataDir, "user");
    }

    /// <summary>The folder the port reads, writes and backs up: the folder of the active profile.</summary>
    public static string UserDir(LauncherSettings s) => PlayerProfiles.Folder(s, PlayerProfiles.Current(s));

    public static string DlcDir(LauncherSettings s)
    {
        var set = s.Str("dlc_dir");
        if (set.Length > 0)
            return Paths.Expand(set);

        // An empty setting means: look for the addon folder inside or beside the game's folder.
        return FoundDlc(GameDir(s)) ?? "";
    }

    /// <summary>The addon folder sitting inside or beside <paramref name="game"/>, if there is one.</summary>
    public static string? FoundDlc(string game)
    {
        if (game.Length == 0 || !Directory.Exists(game)) return null;
        // The cache holds one entry and is compared by exact string, so a different spelling of
        // the same folder searches again.
        if (_foundDlc.For == game) return _foundDlc.DlcDir;

        string? dir = null;
        try
        {
            // The folder may sit inside the game's folder, beside it, or under a plain "addcont".
            static IEnumerable<string> Children(string dir)
            {
                try { return Directory.EnumerateDirectories(dir); }
                catch (Exception) { return Array.Empty<string>(); }
            }

            // Trailing separators are trimmed first, otherwise GetParent of "C:\Game\" would
            // return the game folder itself rather than its parent.
            var parent = Directory.GetParent(Path.GetFullPath(game).TrimEnd('\\', '/'))?.FullName;
            var folders = Children(game).ToList();
            if (parent != null)
                foreach (var sibling in Children(parent).Take(200))
                {
                    folders.Add(sibling);
                    folders.AddRange(Children(sibling).Take(50));
                    // Under an "addcont" folder the addon folders sit one level deeper, one folder
                    // per content id, so that level is enumerated in full.
                    if (string.Equals(Path.GetFileName(sibling), "addcont", StringComparison.OrdinalIgnoreCase))
                        foreach (var id in Children(sibling))
                            folders.AddRange(Children(id));
                }

            // Only folders whose param.sfo says they are addon content.
            var found = folders.FirstOrDefault(IsAddon);
            if (found != null)
            {
                // A match directly beside the game is returned as is; a match found one level down
                // returns its containing folder instead, so the port gets the folder that holds
                // the addon.
                var parentDir = Path.GetDirectoryName(found);
                dir = parent != null && string.Equals(parentDir, parent, StringComparison.OrdinalIgnoreCase)
                    ? found
                    : parentDir;
            }
        }
        catch (Exception) { }
        _foundDlc = (game, dir);
        return dir;
    }

    private static bool IsAddon(string dir)
    {
        try
        {
            var sfo = Path.Combine(dir, "sce_sys", "param.sfo");
            // Files over 64 KiB are rejected before reading, so a stray large file named param.sfo
            // is never loaded whole.
            if (!File.Exists(sfo) || new FileInfo(sfo).Length > 64 * 1024) return false;
            var data = File.ReadAllBytes(sfo);
            // The header needs 20 bytes: magic at 0..3, key table offset at 8, value table offset
            // at 12, entry count at 16.
            if (data.Length < 20 || data[0] != 0 || data[1] != 'P' || data[2] != 'S' || data[3] != 'F')
                return false;

            int U32(int at) => BitConverter.ToInt32(data, at);
            var keys = U32(8);
            var vals = U32(12);
            var count = U32(16);
            // Each index entry is 16 bytes starting at offset 20; the loop stops at the first
            // entry that would run past the end, even if count claims more.
            for (var i = 0; i < count && 20 + 16 * (i + 1) <= data.Length; i++)
            {
                var e = 20 + 16 * i;
                // The key offset is a little-endian 16-bit value at the start of the entry; for
                // example keys=0x30 and entry bytes 0x08,0x00 give keyPos 0x38.
                var keyPos = keys + (data[e] | data[e + 1] << 8);
                var valPos = vals + U32(e + 12);
                // Both positions are bounds-checked before reading; the 9 bytes include the
                // terminating NUL, so a key such as "CATEGORYX" does not match.
                if (keyPos + 9 <= data.Length && valPos + 2 <= data.Length
                    && System.Text.Encoding.ASCII.GetString(data, keyPos, 9) == "CATEGORY\0")
                    return data[valPos] == 'a' && data[valPos + 1] == 'c';
            }
        }
        catch (Exception) { }
        return false;
    }

    public static string ModsDir(LauncherSettings s)
    {
        var set = s.Str("mods_dir");
        return set.Length > 0 ? Paths.Expand(set) : Path.Combine(Paths.DataDir, "mods");
    }

    public static string PatchesDir(LauncherSettings s)
    {
        var set = s.Str("patches_dir");
        return set.Length > 0 ? Paths.Expand(set) : Path.Combine(Paths.DataDir, "patches");
    }

    public static string Fps(LauncherSettings s)
    {
        var f = s.Str("fps_mode");
        // Anything outside the listed modes, including an empty setting, falls back to "60".
        return f is "30" or "60" or "90" or "120" or "144" or "uncap" ? f : "60";
    }

    /// <summary>Which region's servers the game domains point at this launch; a runtime value, never a setting.</summary>
    public static string? RegionPatchOnline { get; set; }

    /// <summary>Which resolution patch this launch uses; a runtime value, never a setting.</summary>
    public static string? ResolutionPatchChoice { get; set; }

    /// <summary>Every BB_* variable the port expects, built from the settings.</summary>
    public static Dictionary<string, string> Build(LauncherSettings s)
    {
        var fps = Fps(s);
        var env = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BB_PREBUILT"] = "1",
            ["BB_DATA_DIR"] = Paths.DataDir,
            ["BB_CONFIG"] = Paths.IniPath,
            ["BB_GAME_DIR"] = GameDir(s),
            ["BB_USER_DIR"] = UserDir(s),
            ["BB_MODS_DIR"] = ModsDir(s),
            ["BB_MODS_CONFIG"] = Path.Combine(Paths.DataDir, "mods.json"),
            ["BB_MODS_ENABLED"] = s.Bool("mods_enabled") ? "1" : "0",
            ["BB_PATCHES_DIR"] = PatchesDir(s),
            ["BB_PATCHES_CONFIG"] = Path.Combine(Paths.DataDir, "patches.json"),
            ["BB_LANGUAGE"] = s.Str("language"),
            ["BB_FPS"] = fps,
            ["BB_FPS_LIMIT"] = fps == "uncap" ? "0" : fps,
            ["BB_VBLANK_HZ"] = fps switch { "90" => "90", "60" or "30" => "60", _ => "0" },
            ["PYTHONUNBUFFERED"] = "1",
        };
        env["BB_DLC"] = s.Bool("dlc_enabled") ? "1" : "0";
        if (s.Bool("dlc_enabled"))
        {
            var dlc = DlcDir(s);
            if (dlc.Length > 0) env["BB_DLC_DIR"] = dlc;
        }
        if (RegionPatchOnline is { } regionPatch) env["BB_REGION_PATCH_ONLINE"] = regionPatch;
        if (ResolutionPatchChoice is { } resPatch) env["BB_RESOLUTION_PATCH"] = resPatch;
        if (s.Str("present_mode").Length > 0) env["BB_PRESENT_MODE"] = s.Str("present_mode");
        if (s.Bool("frame_stats")) env["BB_FRAME_STATS"] = "1";
        if (s.Bool("fsr_profile")) env["BB_FSR4_PROFILE"] = "1";
        if (s.Bool("audio_stats")) env["BB_AUDIO_STATS"] = "1";
        if (s.Bool("load_profile")) env["BB_SAMPLE_THREADS"] = "load";
        if (s.Bool("fsr4_balanced")) env["BB_FSR4_BALANCED"] = "1";
        // Written either way, so the setting can also switch a build's default off
        env["BB_PRECISE_PACING"] = s.Bool("exp_frame_pacing") ? "1" : "0";
        env["BB_IMAGE_WRITEBACK_GC"] = s.Bool("exp_vram_cleanup") ? "1" : "0";
        // Controller wiring (see SdlHints)
        foreach (var (k, v) in SdlHints()) env[k] = v;

        // Each experimental switch below writes an explicit off value, because leaving the
        // variable unset would keep the port's own default, which may be on.
        if (!s.Bool("exp_vram_budget"))
        {
            // an off switch has to be able to turn the default back off
            env["BB_GC_PRESSURE_PERCENT"] = "0";
            env["BB_GC_PRESSURE_SECONDS"] = "0";
        }
        if (!s.Bool("exp_thread_priority"))
        {
            env["BB_GPU_THREAD_PRIORITY"] = "0";
        }
        if (!s.Bool("exp_sleep_spin"))
        {
            // off means the plain 600us spin
            env["BB_SLEEP_SPIN_US"] = "600";
        }
        if (!s.Bool("exp_async_pipelines")) env["BB_ASYNC_PIPELINES"] = "0";
        if (!s.Bool("exp_occlusion")) env["BB_OCCLUSION"] = "0";
        if (s.Bool("exp_sharp_ui")) env["BB_SHARP_UI"] = "1";
        if (!s.Bool("exp_fast_draws"))
        {
            env["BB_SUBMIT_END_TASKS"] = "0";
            env["BB_MEMO_REVALIDATE"] = "0";
            env["BB_SAMPLER_MEMO"] = "0";
            env["BB_DRAIN_SLEEP"] = "0";
            env["BB_FAULT_SKIP_TEXTURES"] = "0";
        }
        // Safe mode forces this off even when audio priority is enabled.
        if (!s.Bool("audio_priority") || s.Bool("safe_mode_next"))
        {
            env["BB_AUDIO_THREAD_PRIORITY"] = "0";
        }

        // Safe mode ignores the sound output choice, so SDL picks its default driver.
        var sound = s.Bool("safe_mode_next") ? "" : s.Str("sound_output");
        if (sound.StartsWith("directsound")) env["SDL_AUDIO_DRIVER"] = "directsound";
        if (sound == "directsound_large") env["SDL_AUDIO_DEVICE_SAMPLE_FRAMES"] = "2048";
        if (s.Bool("exp_fast_loading")) env["BB_FAST_LOADING"] = "1";
        if (s.Bool("exp_hot_pages")) env["BB_HOT_PAGES"] = "2";
        if (s.Bool("exp_sfx_workaround")) env["BB_SFX_WORKAROUND"] = "1";
        if (s.Bool("exp_camera_easing")) env["BB_CAMERA_FIX"] = "1";
        if (s.Bool("borderless_fullscreen")) env["BB_EXCLUSIVE_FULLSCREEN"] = "0";
        if (!s.Bool("exp_compile_skip"))
        {
            env["BB_SKIP_UNCOMPILED"] = "0";
            env["BB_LATE_PIPELINE_BIND"] = "0";
            env["BB_PIPELINE_TAKE"] = "0";
        }
        if (s.Bool("section_stats")) env["BB_SECTIONS"] = "1";

        // This block runs after all the per-setting writes so that safe mode overrides them; only
        // extra_env, applied later, can still change these values.
        if (s.Bool("safe_mode_next"))
        {
            env.Remove("BB_FAST_LOADING");
            env.Remove("BB_HOT_PAGES");
            env.Remove("BB_CAMERA_FIX");
            env["BB_PRECISE_PACING"] = "0";
            env["BB_IMAGE_WRITEBACK_GC"] = "0";
            env["BB_GC_PRESSURE_PERCENT"] = "0";
            env["BB_GC_PRESSURE_SECONDS"] = "0";
            env["BB_GPU_THREAD_PRIORITY"] = "0";
            env["BB_SLEEP_SPIN_US"] = "600";
            env["BB_ASYNC_PIPELINES"] = "0";
            env["BB_OCCLUSION"] = "0";
            env["BB_SUBMIT_END_TASKS"] = "0";
            env["BB_MEMO_REVALIDATE"] = "0";
            env["BB_SAMPLER_MEMO"] = "0";
            env["BB_DRAIN_SLEEP"] = "0";
            env["BB_FAULT_SKIP_TEXTURES"] = "0";
            env["BB_SKIP_UNCOMPILED"] = "0";
            env["BB_LATE_PIPELINE_BIND"] = "0";
            env["BB_PIPELINE_TAKE"] = "0";
            env["BB_MODS_ENABLED"] = "0";
        }

        // Hunter's Dream login: the token goes only together with the online name it belongs to.
        if (s.HuntersDreamToken is { Length: > 0 } hdToken && s.Str("hd_name") is { Length: > 0 } hdName)
        {
            env["BB_THD_TOKEN"] = hdToken;
            env["BB_THD_ONLINE_ID"] = hdName;
        }
        // every HTTP request identifies itself this way
        env["BB_CLIENT_VERSION"] = "shadPS4 Elnezo/v0.20.0";

        // the free-text box for anything not listed above; always wins
        foreach (var token in s.Str("extra_env").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = token.IndexOf('=');
            // Tokens are split on spaces, so values cannot contain spaces; a token without "=" or
            // starting with "=" is skipped, and a later duplicate key replaces an earlier one.
            if (i > 0) env[token[..i]] = token[(i + 1)..];
        }
        // Applied last, after extra_env, so the display choice can override what extra_env sets.
        WindowsMonitors.ApplyEnvironment(s.Str("display_device"), WindowsMonitors.All(), env);
        return env;
    }

    /// <summary>SDL settings worth having on their own, regardless of wrapper choice.</summary>
    public static IEnumerable<(string Name, string Value)> SdlHints()
    {
        // Sony controllers: unlock the real PS3/PS4 HID drivers (gyro/motion access, better battery reporting).
        yield return ("SDL_JOYSTICK_HIDAPI_PS3", "1");
        yield return ("SDL_JOYSTICK_HIDAPI_PS3_SIXAXIS_DRIVER", "1");

        // A mapping database for pads SDL ships no mapping for, when it is present.
        var db = Path.Combine(Paths.EngineDir, "gamecontrollerdb.txt");
        if (File.Exists(db)) yield return ("SDL_GAMECONTROLLERCONFIG_FILE", db);
    }
}
