using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BloodborneLauncher.Core;

/// <summary>
/// Third-party patches: shadPS4-format XML files in the patches folder and the engine's built-in
/// Bloodborne.xml, one patch per Metadata entry. patches.json in the data folder keeps each one's
/// switch; the engine reads it as BB_PATCHES_CONFIG.
/// </summary>
public static class Patches
{
    /// <param name="File">The XML file's name, which together with the name identifies the patch.</param>
    public sealed record Patch(string Name, string File, string Author, string Note);

    private sealed record State(string File, string Name, bool Enabled);

    private const string BuiltInName = "Bloodborne.xml";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string ConfigFile => Path.Combine(Paths.DataDir, "patches.json");

    /// <summary>Shipped with the engine and replaced on every update.</summary>
    private static string BuiltIn => Path.Combine(Paths.EngineDir, "patches", BuiltInName);

    /// <summary>The patches for game version 01.09 (entries naming no version count too), file by file.</summary>
    public static List<Patch> Discover(string folder)
    {
        var files = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.xml").Order(StringComparer.OrdinalIgnoreCase).ToList() : [];
        // With the default folder the built-in file is already among them.
        if (Paths.IsPortDir(Paths.PortDir) && File.Exists(BuiltIn) && !files.Any(f => Path.GetFullPath(f) == Path.GetFullPath(BuiltIn)))
            files.Insert(0, BuiltIn);
        var found = new List<Patch>();
        foreach (var file in files)
        {
            XDocument doc;
            // A broken file is left out rather than hiding the others.
            try { doc = XDocument.Load(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException) { continue; }
            found.AddRange(doc.Descendants("Metadata")
                .Where(m => (string?)m.Attribute("AppVer") is null or "01.09")
                .Select(m => new Patch((string?)m.Attribute("Name") ?? "", Path.GetFileName(file),
                    (string?)m.Attribute("Author") ?? "", (string?)m.Attribute("Note") ?? ""))
                .Where(p => p.Name.Length > 0));
        }
        return found;
    }

    /// <summary>The saved switches, by file and name.</summary>
    public static Dictionary<(string File, string Name), bool> LoadProfile()
    {
        var profile = new Dictionary<(string, string), bool>();
        try
        {
            foreach (var s in JsonSerializer.Deserialize<List<State>>(File.ReadAllText(ConfigFile), Json) ?? [])
                profile[(s.File, s.Name)] = s.Enabled;
        }
        // A missing or damaged file: every patch at its default.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return profile;
    }

    /// <summary>
    /// The saved switch, else the default: the built-in patches stay off until switched on (the
    /// page says so), while a patch the player put in the folder is on, since adding the file was
    /// the choice.
    /// </summary>
    public static bool IsOn(Patch patch, Dictionary<(string File, string Name), bool> profile) =>
        profile.TryGetValue((patch.File, patch.Name), out var on) ? on : patch.File != BuiltInName;

    public static void Save(IEnumerable<(Patch Patch, bool On)> patches)
    {
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(patches.Select(p => new State(p.Patch.File, p.Patch.Name, p.On)), Json));
    }

    /// <summary>The switched-on patches that move the game to another region (another title id).</summary>
    public static List<Patch> RegionChanging(string folder) => On(folder, @"\bregion\b|\bCUSA\d{5}\b");

    /// <summary>The switched-on patches that set the game's resolution.</summary>
    public static List<Patch> ResolutionSetting(string folder) => On(folder, @"\bresolution\b|\d{3,5}\s*[x×]\s*\d{3,5}");

    private static List<Patch> On(string folder, string pattern)
    {
        var profile = LoadProfile();
        return [.. Discover(folder).Where(p => IsOn(p, profile) && Regex.IsMatch(p.Name + "\n" + p.Note, pattern, RegexOptions.IgnoreCase))];
    }
}
