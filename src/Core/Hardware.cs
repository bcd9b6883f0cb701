using System.IO;
using Microsoft.Win32;

namespace BloodborneLauncher.Core;

/// <summary>This PC's graphics card, processor and memory, and the settings that suit them.</summary>
/// <param name="VramBytes">0 when not known</param>
public sealed record Hardware(string Gpu, long VramBytes, string Cpu, int Cores, long RamBytes)
{
    /// <summary>One setting to change; <see cref="Apply"/> sets it without saving.</summary>
    public sealed record Change(string Label, string From, string To, Action Apply);

    private const long Gb = 1024L * 1024 * 1024;

    public string Summary =>
        $"{Gpu}{(VramBytes > 0 ? $" ({Math.Round((double)VramBytes / Gb)} GB)" : "")}, {Cpu} ({Cores} threads), {Math.Round((double)RamBytes / Gb)} GB RAM";

    public static Hardware Detect()
    {
        var (gpu, vram, cpu) = ("Unknown graphics card", 0L, "Unknown processor");
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The display adapter class: one numbered subkey per adapter. With an integrated
                // and a dedicated GPU, the one with more memory is the one that runs the game.
                using var adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                foreach (var name in adapters?.GetSubKeyNames() ?? [])
                {
                    try
                    {
                        using var key = adapters!.OpenSubKey(name);
                        if (key?.GetValue("DriverDesc") is not string desc) continue;
                        var memory = key.GetValue("HardwareInformation.qwMemorySize") is long q ? q : 0;
                        if (memory > vram || gpu.StartsWith("Unknown")) (gpu, vram) = (desc, memory);
                    }
                    catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { }
                }
                using var processor = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                if (processor?.GetValue("ProcessorNameString") is string p) cpu = p.Trim();
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return new(gpu, vram, cpu, Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    }

    /// <summary>The changes from the current settings that suit this PC better, following the pages' hints; empty when they already fit.</summary>
    public List<Change> Recommend(LauncherSettings s, IniFile ini)
    {
        var changes = new List<Change>();
        void Toggle(string label, string key, bool want)
        {
            if (s.Bool(key) != want)
                changes.Add(new(label, want ? "Off" : "On", want ? "On" : "Off", () => s.Set(key, want)));
        }

        // "Needs an NVIDIA GeForce RTX GPU; others fall back to FSR 3.1", and only with the DLL
        // the engine ships in out\.
        if (Gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase) && ini.Get("upscaler") != "dlss"
            && File.Exists(Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll")))
        {
            var from = ini.Get("upscaler") is { Length: > 0 } u ? u.ToUpperInvariant() : "Default";
            changes.Add(new("Upscaler", from, "DLSS", () => ini.Set("upscaler", "dlss")));
        }
        // Keeping textures resident is "the cause of most stutters on 8 GB cards".
        if (VramBytes is > 0 and <= 8 * Gb) Toggle("Use more VRAM for textures", "exp_vram_budget", true);
        // "Costs about 10% FPS": not worth it on a card with 4 GB or less.
        if (VramBytes is > 0 and <= 4 * Gb && ini.Get("object_motion") == "1")
            changes.Add(new("Object motion vectors", "On", "Off", () => ini.Set("object_motion", "0")));
        // "For CPUs with many slower cores (older Xeons and similar)".
        if (Cpu.Contains("Xeon", StringComparison.OrdinalIgnoreCase) && Cores >= 16) Toggle("Sound threads first", "audio_priority", true);
        return changes;
    }
}
