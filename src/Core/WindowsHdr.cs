using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// Whether the displays can show HDR and whether Windows has it on, from each active display's
/// advanced colour state. Where there is no Windows, neither.
/// </summary>
public static class WindowsHdr
{
    private const uint QdcOnlyActivePaths = 2;
    private const int PathSize = 72, ModeSize = 64, TargetOffset = 20;
    private const int GetAdvancedColorInfo = 9, ColorInfoSize = 32;

    public static bool AnyOn() => States().Any(s => (s & 2) != 0);

    public static bool AnySupported() => States().Any(s => (s & 1) != 0);

    /// <summary>The advanced colour bits of each active display: 1 supported, 2 on.</summary>
    private static List<uint> States()
    {
        var states = new List<uint>();
        if (!OperatingSystem.IsWindows() || GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var paths, out var modes) != 0) return states;
        var pathInfo = new byte[paths * PathSize];
        var modeInfo = new byte[modes * ModeSize];
        if (QueryDisplayConfig(QdcOnlyActivePaths, ref paths, pathInfo, ref modes, modeInfo, IntPtr.Zero) != 0) return states;
        for (var i = 0; i < paths; i++)
        {
            // The request header: its type and size, then the display's adapter and target id as the path names them.
            var packet = new byte[ColorInfoSize];
            BitConverter.TryWriteBytes(packet, GetAdvancedColorInfo);
            BitConverter.TryWriteBytes(packet.AsSpan(4), ColorInfoSize);
            Array.Copy(pathInfo, i * PathSize + TargetOffset, packet, 8, 12);
            if (DisplayConfigGetDeviceInfo(packet) == 0) states.Add(BitConverter.ToUInt32(packet, 20));
        }
        return states;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out int paths, out int modes);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref int paths, byte[] pathInfo, ref int modes, byte[] modeInfo, IntPtr topology);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(byte[] packet);
}
