using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>Whether Windows has the memory the game needs, asked before each start.</summary>
public static class MemoryCheck
{
    /// <summary>
    /// What the game commits at its peak: the PS4's 8 GB of unified memory, mirrored on the host
    /// next to the engine's own caches and shaders, comes to about 16 GB of RAM and page file.
    /// </summary>
    private const long NeededGb = 16;
    private const double Gb = 1024.0 * 1024 * 1024;

    /// <returns>A message for the player when Windows may run out of memory, or null when all is well or it cannot tell.</returns>
    public static string? Problem(IniFile ini)
    {
        if (Status() is not { } m) return null;
        // The commit figures, not RAM alone: Windows ends a process that asks for more than RAM
        // and page file together can back, however much RAM sits idle.
        if (m.ullAvailPageFile / Gb >= NeededGb) return null;
        var text = $"Windows has {m.ullAvailPageFile / Gb:0.#} GB of memory and page file free ({m.ullTotalPhys / Gb:0.#} GB RAM, "
            + $"{m.ullTotalPageFile / Gb:0.#} GB with the page file); the game needs about {NeededGb} GB and may crash when it runs out.\n\n";
        return text + (m.ullTotalPageFile / Gb < NeededGb
            ? "Let Windows manage the page file size: System › About › Advanced system settings › Performance › Settings › Advanced › Virtual memory."
            : "Close other programs, such as browsers, before starting.");
    }

    /// <summary>Windows' memory figures, or null elsewhere.</summary>
    private static MemoryStatus? Status()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var m = new MemoryStatus();
        return GlobalMemoryStatusEx(m) ? m : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private sealed class MemoryStatus
    {
        public uint dwLength = (uint)Marshal.SizeOf<MemoryStatus>();
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys;
        // "Page file" here is the commit limit and what is left of it: RAM plus the page files.
        public ulong ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus buffer);
}
