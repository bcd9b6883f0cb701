using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BloodborneLauncher.Build;

/// <summary>
/// A fingerprint of the launcher's sources, written beside a build of them, so a copy built from a
/// checkout can tell whether the sources have moved on since.
/// </summary>
public static class SourceStamp
{
    private const string FileName = "source.stamp";

    /// <summary>Where a checkout's launcher is built to (kept out of git).</summary>
    public static string AppDirOf(string root) => Path.Combine(root, "app");

    /// <summary>The stamp of the build in <paramref name="appDir"/>; empty and default when there is none.</summary>
    public static (string Launcher, DateTime Built) Read(string appDir)
    {
        try
        {
            var lines = File.ReadAllLines(Path.Combine(appDir, FileName));
            return (lines[0], DateTime.Parse(lines[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or IndexOutOfRangeException or FormatException)
        {
            return ("", default);
        }
    }

    public static void Write(string appDir, string launcher, DateTime built)
    {
        Directory.CreateDirectory(appDir);
        File.WriteAllLines(Path.Combine(appDir, FileName), [launcher, built.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)]);
    }

    /// <summary>SHA-256 (hex) over every file of the project's folder but its build output, each with its path
    /// relative to that folder, so a renamed file counts as a change too. The project's folder is src/ when it
    /// holds the project, otherwise the folder named after it.</summary>
    public static string Compute(string root, string project)
    {
        var dir = Path.Combine(root, File.Exists(Path.Combine(root, "src", project + ".csproj")) ? "src" : project);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : [];
        foreach (var rel in files.Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
                     .Where(r => r.Split('/') is var parts && !parts[..^1].Any(p => p is "bin" or "obj"))
                     .Order(StringComparer.Ordinal))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(rel + "\n"));
            hash.AppendData(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, rel))));
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
