using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>The monitors attached to the Windows desktop, and handing the chosen one to the game.</summary>
public static class WindowsMonitors
{
    /// <param name="Device">Windows' name for the display, such as \\.\DISPLAY2; what display_device saves.</param>
    public sealed record Monitor(string Device, string Label, int Width, int Height);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Text;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }

    /// <summary>DEVMODEW, only the fields read here at their fixed offsets.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 220)]
    private struct DevMode
    {
        [FieldOffset(68)] public short Size;
        [FieldOffset(172)] public int Width;
        [FieldOffset(176)] public int Height;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, int index, ref DisplayDevice info, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode info);

    private const int AttachedToDesktop = 1, Primary = 4, CurrentSettings = -1;

    /// <summary>Empty where there is no Windows, or when asking Windows fails.</summary>
    public static IReadOnlyList<Monitor> All()
    {
        var list = new List<Monitor>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            var d = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            for (var i = 0; EnumDisplayDevices(null, i, ref d, 0); i++)
            {
                if ((d.Flags & AttachedToDesktop) == 0) continue;
                var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
                if (!EnumDisplaySettings(d.Name, CurrentSettings, ref mode)) continue;
                // Asking again with the adapter's name gives the monitor on it, which carries the
                // name people recognise; the adapter's own text is the fallback.
                var m = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
                var name = EnumDisplayDevices(d.Name, 0, ref m, 0) && m.Text.Length > 0 ? m.Text : d.Text;
                var number = d.Name.TrimStart('\\', '.').Replace("DISPLAY", "", StringComparison.OrdinalIgnoreCase);
                list.Add(new Monitor(d.Name, $"Display {number}: {name}" + ((d.Flags & Primary) != 0 ? " (primary)" : ""),
                    mode.Width, mode.Height));
            }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>
    /// BB_DISPLAY names the chosen monitor to the game when it is connected; otherwise nothing is
    /// set and the game opens on the primary monitor.
    /// </summary>
    public static void ApplyEnvironment(string device, IReadOnlyList<Monitor> monitors, Dictionary<string, string> env)
    {
        // Compared ignoring case, like the Display page does when it finds the saved choice.
        var chosen = monitors.FirstOrDefault(m => device.Length > 0 && string.Equals(m.Device, device, StringComparison.OrdinalIgnoreCase));
        if (chosen != null) env["BB_DISPLAY"] = chosen.Device;
    }
}
