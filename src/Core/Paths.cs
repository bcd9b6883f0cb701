using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>Where the engine, its data and the launcher's own settings live.</summary>
public static class Paths
{
    /// <summary>The Bloodborne PC folder in use; empty until ResolvePort finds one.</summary>
    public static string PortDir { get; set; } = "";

    /// <summary>An engine folder has run.py beside Bloodborne.exe or bin\bb-probe.exe.</summary>
    public static bool IsPortDir(string? dir) =>
        !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "run.py"))
        && (File.Exists(Path.Combine(dir, "Bloodborne.exe")) || File.Exists(Path.Combine(dir, "bin", "bb-probe.exe")));

    /// <summary>The package the launcher came in: its own folder or one of the folders above it.</summary>
    public static string? DetectPortDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (IsPortDir(dir.FullName)) return dir.FullName.TrimEnd(Path.DirectorySeparatorChar);
        return null;
    }

    public static string EngineDir => PortDir;

    /// <summary>The engine's built programs and libraries (bb-probe.exe, nvngx_dlss.dll).</summary>
    public static string BinariesDir => Path.Combine(EngineDir, "out");

    /// <summary>Mods, patches, saves and bbport.ini sit in the engine folder; without one, in the config folder.</summary>
    public static string DataDir => IsPortDir(PortDir) ? PortDir : ConfigDir;

    public static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BloodborneLauncher");

    public static string ConfigFile => Path.Combine(ConfigDir, "settings.json");

    public static string IniPath => Path.Combine(DataDir, "bbport.ini");

    public static string Start => Path.Combine(EngineDir, "Bloodborne.exe");

    /// <summary>The interpreter bundled with the engine, used when there is no Bloodborne.exe.</summary>
    public static string Python => Path.Combine(EngineDir, "python", "python.exe");

    /// <summary>The source checkout above a launcher built from it (the folder with src\BloodborneLauncher.csproj), or null.</summary>
    public static string? SourceRoot
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "BloodborneLauncher.csproj"))) return dir.FullName;
            return null;
        }
    }

    /// <summary>%VARIABLES% and a leading ~ as the user's folder, so settings can hold either.</summary>
    public static string Expand(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        return expanded == "~" || expanded.StartsWith("~/") || expanded.StartsWith("~\\")
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + expanded[1..]
            : expanded;
    }

    public static void OpenFolder(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception) { }
    }
}
