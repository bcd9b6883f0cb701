using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>This launcher's version, the engine's, and the published releases.</summary>
public static partial class Updater
{
    /// <summary>The assembly's informational version, e.g. "1.4.0" or "1.4.0-beta2".</summary>
    private static readonly (Version Version, int Beta) Own =
        ParseTag(typeof(Updater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
        ?? (typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0), 0);

    public static Version Current => Own.Version;

    /// <summary>0 for a stable build, otherwise the beta's number.</summary>
    public static int CurrentBeta => Own.Beta;

    public static string CurrentLabel => Label(Current, CurrentBeta);

    public static string Label(Version version, int beta) =>
        "v" + version.ToString(3) + (beta > 0 ? " beta " + beta : "");

    /// <summary>"v1.4.0", "1.4.0-beta2" or "v1.4.0-beta.2" as a version and a beta number (0: stable).</summary>
    public static (Version Version, int Beta)? ParseTag(string tag)
    {
        var m = TagPattern().Match(tag.Trim());
        if (!m.Success) return null;
        var v = Version.Parse(m.Groups[1].Value);
        return (new Version(v.Major, v.Minor, Math.Max(v.Build, 0)), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
    }

    [GeneratedRegex(@"^v?(\d+\.\d+(?:\.\d+)?)(?:-beta\.?(\d+))?(?:\+.*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex TagPattern();

    /// <summary>The engine folder's own version (version.txt, written with each package), as a label.</summary>
    public static string? LocalEngine() => EngineVersion() is { } v ? Label(v.Version, v.Beta) : null;

    private static (Version Version, int Beta)? EngineVersion()
    {
        try
        {
            var file = Path.Combine(Paths.EngineDir, "version.txt");
            return Paths.IsPortDir(Paths.PortDir) && File.Exists(file) ? ParseTag(File.ReadAllText(file)) : null;
        }
        catch (IOException) { return null; }
    }
}
