namespace BloodborneLauncher.Core;

// SKELETON: helper A replaces this file.
public static class WindowsMonitors
{
    public sealed record Monitor(string Device, string Label, int Width, int Height);

    public static IReadOnlyList<Monitor> All() => [];

    public static void ApplyEnvironment(string device, IReadOnlyList<Monitor> monitors, Dictionary<string, string> env) { }
}
