using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>Each profile is a folder of its own under the saves root, with its saves and trophies.</summary>
public static class PlayerProfiles
{
    public static string Current(LauncherSettings s) => s.Str("profile") is { Length: > 0 } name ? name : "default";

    public static string Folder(LauncherSettings s, string name) => Path.Combine(GameEnvironment.SavesRoot(s), name);
}
