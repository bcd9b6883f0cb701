using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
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

    public const string ReleasesPage = "https://github.com/Elnezo/BloodBorneButPc/releases";

    /// <summary>The releases service: the repository's GitHub API, unless the launcher setting
    /// "releases_server" points at a stand-in that answers the same way.</summary>
    public const string DefaultServer = "https://api.github.com/repos/Elnezo/BloodBorneButPc";

    private static string _server = DefaultServer;

    /// <summary>Empty sets the real service back.</summary>
    public static string Server
    {
        get => _server;
        set => _server = value.Trim().TrimEnd('/') is { Length: > 0 } v ? v : DefaultServer;
    }

    /// <summary>The two downloads a release offers: the launcher alone, and the whole package (engine and launcher).</summary>
    public const string LauncherAsset = "BloodborneLauncher.exe", PackageAsset = "BloodbornePC.zip";

    // GitHub refuses API calls without a User-Agent.
    private static readonly HttpClient Http = new() { DefaultRequestHeaders = { { "User-Agent", "BloodborneLauncher" } } };

    public static bool BetaChannel(LauncherSettings s) => s.Str("update_channel") == "beta";

    /// <summary>One published release and its downloads (null URL: not attached to it).</summary>
    public sealed record Release(string Tag, string Name, Version Version, int Beta, string Notes,
        string? ZipUrl, long ZipSize, string? ExeUrl, long ExeSize)
    {
        public bool IsCurrent => Version == Current && Beta == CurrentBeta;

        public bool IsNewerThan(Version version, int beta) => Order(Version, Beta).CompareTo(Order(version, beta)) > 0;
    }

    /// <summary>Sorts releases: by version, and a stable release after its own betas.</summary>
    private static (Version, int) Order(Version version, int beta) => (version, beta == 0 ? int.MaxValue : beta);

    /// <summary>Which engine a version ships. The rule releases follow: a patch release (1.4.1, 1.4.2)
    /// changes only the launcher and keeps the engine of its x.y.0; a new x.y and every beta bring their own.</summary>
    private static (Version, int) EngineOf(Version version, int beta) =>
        Order(beta > 0 ? version : new Version(version.Major, version.Minor, 0), beta);

    /// <summary>The engine folder's version.txt names an engine older than this launcher's; false when unknown.</summary>
    public static bool EngineOutdated =>
        EngineVersion() is { } e && EngineOf(e.Version, e.Beta).CompareTo(EngineOf(Current, CurrentBeta)) < 0;

    /// <summary>Every release with a version tag, stable and beta, newest first.</summary>
    public static async Task<IReadOnlyList<Release>> AllAsync()
    {
        var list = JsonNode.Parse(await Http.GetStringAsync(Server + "/releases?per_page=100"))!.AsArray();
        return list.Select(n => n is null ? null : FromJson(n)).OfType<Release>()
            .OrderByDescending(r => Order(r.Version, r.Beta)).ToList();
    }

    /// <summary>The newest release of the channel: stable only, or stable and beta.</summary>
    public static async Task<Release?> LatestAsync(bool beta) =>
        (await AllAsync()).FirstOrDefault(r => beta || r.Beta == 0);

    private static Release? FromJson(JsonNode n)
    {
        var tag = (string?)n["tag_name"] ?? "";
        if (ParseTag(tag) is not { } v) return null;
        JsonNode? Asset(string name) => n["assets"]?.AsArray()
            .FirstOrDefault(a => string.Equals((string?)a?["name"], name, StringComparison.OrdinalIgnoreCase));
        var (zip, exe) = (Asset(PackageAsset), Asset(LauncherAsset));
        var name = (string?)n["name"];
        return new Release(tag, string.IsNullOrWhiteSpace(name) ? Label(v.Version, v.Beta) : name, v.Version, v.Beta,
            (string?)n["body"] ?? "", (string?)zip?["browser_download_url"], (long?)zip?["size"] ?? 0,
            (string?)exe?["browser_download_url"], (long?)exe?["size"] ?? 0);
    }

    /// <summary>Whether installing <paramref name="r"/> needs its package: it ships another engine than the
    /// installed one (or the engine is unknown), or it has no launcher of its own. Never without a package to get.</summary>
    public static Task<bool> NeedsPackageAsync(Release r) => Task.FromResult(r.ZipUrl != null
        && (r.ExeUrl == null || EngineVersion() is not { } e || EngineOf(e.Version, e.Beta) != EngineOf(r.Version, r.Beta)));

    /// <summary>Moving to any chosen release, older ones too, asks the same: is its engine the installed one.</summary>
    public static Task<bool> SwitchNeedsPackageAsync(Release r) => NeedsPackageAsync(r);

    /// <summary>True when this code runs as the launcher itself: only then is there a launcher to replace and restart
    /// (the tests host it otherwise, and start nothing).</summary>
    private static bool Self => Assembly.GetEntryAssembly() == typeof(Updater).Assembly;

    private static string LauncherFile => Self ? Environment.ProcessPath! : Path.Combine(AppContext.BaseDirectory, LauncherAsset);

    /// <summary>Downloads and installs <paramref name="r"/>: the launcher alone, or the package over the engine folder
    /// (the launcher's folder without one). Then starts the new launcher; the caller shuts this one down.</summary>
    /// <returns>The package's files that could not be replaced (their old ones stay).</returns>
    public static async Task<IReadOnlyList<string>> InstallAsync(Release r, bool package, IProgress<double>? progress)
    {
        var url = (package ? r.ZipUrl : r.ExeUrl)
            ?? throw new InvalidOperationException(r.Tag + " has no " + (package ? PackageAsset : LauncherAsset) + " attached.");
        var temp = Path.GetTempFileName();
        try
        {
            await DownloadAsync(url, package ? r.ZipSize : r.ExeSize, temp, progress);
            var left = new List<string>();
            if (package) left = Extract(temp, Paths.IsPortDir(Paths.PortDir) ? Paths.PortDir : AppContext.BaseDirectory);
            else
            {
                // Windows lets a running program be renamed, not overwritten; CleanUp removes the .old at the next start.
                var exe = LauncherFile;
                if (File.Exists(exe)) File.Move(exe, exe + ".old", true);
                try { File.Move(temp, exe); }
                catch { if (File.Exists(exe + ".old")) File.Move(exe + ".old", exe); throw; }
            }
            if (Self) Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
            return left;
        }
        finally { File.Delete(temp); }
    }

    private static async Task DownloadAsync(string url, long size, string file, IProgress<double>? progress)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? size;
        await using var from = await response.Content.ReadAsStreamAsync();
        await using var to = File.Create(file);
        var buffer = new byte[1 << 16];
        long done = 0;
        for (int n; (n = await from.ReadAsync(buffer)) > 0;)
        {
            await to.WriteAsync(buffer.AsMemory(0, n));
            done += n;
            if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
        }
    }

    /// <summary>Writes the package over <paramref name="dir"/> file by file, so one file that is held (by an antivirus,
    /// or a program still running) costs that file only.</summary>
    private static List<string> Extract(string zip, string dir)
    {
        var left = new List<string>();
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            var rel = entry.FullName.Replace('\\', '/');
            var dest = Path.GetFullPath(Path.Combine(root, rel));
            if (rel.EndsWith('/') || !dest.StartsWith(root) || PlayersOwn(rel, dest)) continue;
            var old = dest + ".old";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // A file in use can be renamed but not overwritten.
                if (File.Exists(dest)) File.Move(dest, old, true);
                entry.ExtractToFile(dest);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                try { if (File.Exists(old)) File.Move(old, dest, true); } catch (Exception) { }
                left.Add(rel);
            }
        }
        return left;
    }

    /// <summary>What the player made in the engine folder stays as it is: saves and profiles (user), mods, logs, the
    /// engine's settings and the mods page's lists. A package adds its patches but leaves a patch of the same name alone,
    /// except the built-in Bloodborne.xml, which the Mods page says every update replaces.</summary>
    private static bool PlayersOwn(string rel, string path) =>
        rel.Split('/')[0].ToLowerInvariant() is "user" or "mods" or "logs" or "bbport.ini" or "mods.json" or "patches.json"
        || rel.StartsWith("patches/", StringComparison.OrdinalIgnoreCase)
            && !rel.Equals("patches/Bloodborne.xml", StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    /// <summary>Deletes the .old files a replacement left: the launcher's beside it, the package's throughout the engine
    /// folder (judged by the file each one was, so a replaced Bloodborne.xml goes and the player's own files stay).</summary>
    public static void CleanUp()
    {
        static void Delete(IEnumerable<string> files)
        {
            foreach (var file in files)
                try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        try
        {
            // Only the launcher's own folder, not below it: it may sit among the player's other files.
            Delete(Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old"));
            var dir = Paths.PortDir;
            if (Paths.IsPortDir(dir))
                Delete(Directory.EnumerateFiles(dir, "*.old", SearchOption.AllDirectories)
                    .Where(f => !PlayersOwn(Path.GetRelativePath(dir, f[..^4]).Replace('\\', '/'), f[..^4])));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
