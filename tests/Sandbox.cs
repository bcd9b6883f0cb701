using BloodborneLauncher.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BloodborneLauncher.Tests;

/// <summary>
/// A temporary folder per test with a copy of the stand-in engine in it, set as the launcher's
/// engine folder, and a config folder of its own (the launcher's paths are static).
/// </summary>
public sealed class Sandbox : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("bbl-").FullName;
    public string Port => Path.Combine(Root, "port");
    public LauncherSettings Settings { get; }

    public Sandbox(bool engine = true)
    {
        // Made here: for a folder that does not exist .NET gives "" as the app-data folder.
        var config = Directory.CreateDirectory(Path.Combine(Root, "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("APPDATA", config);
        if (engine) Copy(Path.Combine(Repo, "stubs", "engine"), Port);
        Paths.PortDir = engine ? Port : "";
        Settings = new LauncherSettings(Paths.ConfigFile);
    }

    /// <summary>The checkout this test was built from (wherever its build output went).</summary>
    public static string Repo => Path.GetDirectoryName(Here())!;

    private static string Here([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    public static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    public void Dispose()
    {
        Paths.PortDir = "";
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
