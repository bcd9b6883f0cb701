using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>What a crash means, and the details a bug report needs.</summary>
public static class CrashReport
{
    /// <summary>A sentence on what the exit code says about the crash.</summary>
    public static string Explain(int code) => (uint)code switch
    {
        // GameRunner reports -1 when the exit code could not be read; Windows also gives it to a
        // process ended from outside.
        0xFFFFFFFF => "The game was ended from outside, or its exit code could not be read.",
        0xC0000005 => "The game crashed reading or writing memory it may not (an access violation, 0xC0000005).",
        0xC0000409 => "The game stopped itself after detecting a fatal error (0xC0000409).",
        0xC0000017 or 0xC000012D => "Windows ran out of memory and page file for the game (0x" + ((uint)code).ToString("X8") + ").",
        0xC00000FD => "The game ran out of stack space (a stack overflow, 0xC00000FD).",
        0xC000001D => "The processor lacks an instruction the game uses (0xC000001D).",
        0xC0000374 => "The game's memory was damaged (heap corruption, 0xC0000374).",
        0xC000013A => "The game's console was closed or interrupted (0xC000013A).",
        _ => $"The game closed with exit code {code} (0x{(uint)code:X8}).",
    };

    /// <summary>The launcher and engine versions, this PC, the exit code and the settings that matter, then the last <paramref name="lines"/> lines of the session log.</summary>
    public static string Build(LauncherSettings s, IniFile ini, int code, int lines)
    {
        var text = new StringBuilder()
            .AppendLine("Launcher: " + Updater.CurrentLabel)
            .AppendLine("Engine: " + (Updater.LocalEngine() ?? "unknown"))
            .AppendLine("OS: " + RuntimeInformation.OSDescription)
            .AppendLine("PC: " + Hardware.Detect().Summary)
            .AppendLine($"Exit code: {code} (0x{(uint)code:X8}). {Explain(code)}");
        // The settings that change how the engine runs; names and folders stay out of a report
        // meant to be pasted in public.
        text.Append("Settings:");
        foreach (var key in new[] { "launch_method", "fps_mode", "draw_pipe", "readbacks", "mods_enabled", "safe_mode_next", "extra_env" })
            text.Append($" {key}={s.Str(key)}");
        foreach (var key in new[] { "upscaler", "preset", "output_res", "fullscreen", "hdr", "online_enabled" })
            text.Append($" {key}={ini.Get(key)}");
        text.AppendLine().Append("Experimental on:");
        foreach (var key in new[] { "exp_vram_cleanup", "exp_frame_pacing", "exp_vram_budget", "exp_thread_priority", "exp_sleep_spin", "exp_async_pipelines",
                     "exp_occlusion", "exp_fast_draws", "exp_compile_skip", "exp_fast_loading", "exp_hot_pages", "exp_sfx_workaround", "exp_camera_easing" })
            if (s.Bool(key)) text.Append(' ').Append(key);
        text.AppendLine().AppendLine().AppendLine($"--- last {lines} lines of {GameRunner.SessionLog} ---");
        try
        {
            // ReadWrite: the game may still hold the log open while it winds down.
            using var reader = new StreamReader(new FileStream(GameRunner.SessionLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var tail = new Queue<string>();
            while (reader.ReadLine() is { } line)
            {
                tail.Enqueue(line);
                if (tail.Count > lines) tail.Dequeue();
            }
            foreach (var line in tail) text.AppendLine(line);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            text.AppendLine("(no session log: " + e.Message + ")");
        }
        return text.ToString();
    }
}
