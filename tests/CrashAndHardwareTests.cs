/*
 * Checks two launcher features against files the sandbox sets up. The crash report built after a
 * failed run must hold the end of the session log and describe the exit code. The hardware
 * recommendations must list only the settings that differ from what the given PC should use, and
 * must list nothing once those changes are applied.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class CrashAndHardwareTests
{
    [Fact]
    public void CrashReportHoldsTheLogsTail()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(Path.GetDirectoryName(GameRunner.SessionLog)!);
        // Held open for writing, as by a game still winding down.
        using var log = new StreamWriter(new FileStream(GameRunner.SessionLog, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        for (var i = 0; i < 200; i++) log.WriteLine("line " + i);

        var lines = CrashReport.Build(box.Settings, new IniFile(Paths.IniPath), unchecked((int)0xC0000005), 150).Split(Environment.NewLine);
        Assert.Contains("line 199", lines);
        Assert.Contains("line 50", lines);
        Assert.DoesNotContain("line 49", lines);
        Assert.Contains(lines, l => l.Contains("0xC0000005") && l.Contains("access violation"));
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 3070", 8, "AMD Ryzen 7 5800X", 16, "Upscaler, Use more VRAM for textures")]
    [InlineData("NVIDIA GeForce GTX 1050 Ti", 4, "Intel Xeon E5-2680 v4", 28, "Use more VRAM for textures, Object motion vectors, Sound threads first")]
    [InlineData("AMD Radeon RX 7900 XTX", 24, "Intel Core i5-12400", 12, "")]
    [InlineData("Unknown graphics card", 0, "Intel Xeon E3-1230", 8, "")]
    public void RecommendOnlyWhereThisPcDiffers(string gpu, int vramGb, string cpu, int cores, string expected)
    {
        // Every row starts from the same fixed switches and ini values, so the expected labels
        // depend only on the hardware passed in.
        using var box = new Sandbox();
        Directory.CreateDirectory(Paths.BinariesDir);
        File.WriteAllText(Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll"), "");
        var (s, ini) = (box.Settings, new IniFile(Paths.IniPath));
        s.Set("exp_vram_budget", false);
        s.Set("audio_priority", false);
        ini.Set("upscaler", "fsr4");
        ini.Set("object_motion", "1");
        // VRAM is given in gigabytes and scaled to bytes, so 8 becomes 8 × 1024³. 16L << 30 is 16
        // GiB of memory in every row.
        var hw = new Hardware(gpu, vramGb * 1024L * 1024 * 1024, cpu, cores, 16L << 30);

        var changes = hw.Recommend(s, ini);
        Assert.Equal(expected, string.Join(", ", changes.Select(c => c.Label)));
        // Applying every offered change and then asking again must give nothing. So each change's
        // Apply has to write the same setting or ini key that Recommend reads.
        changes.ForEach(c => c.Apply());
        Assert.Empty(hw.Recommend(s, ini));
    }
}
