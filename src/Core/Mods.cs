using System.IO;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>
/// The mod folders in the mods folder, in load order with a switch each. mods.json in the data
/// folder keeps both; the engine reads it as BB_MODS_CONFIG, a later mod winning over an earlier one.
/// </summary>
public static class Mods
{
    public sealed record Entry(string Name, bool Enabled);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string ConfigFile => Path.Combine(Paths.DataDir, "mods.json");

    /// <summary>
    /// Every folder in <paramref name="folder"/>: the saved ones in their saved order, then new
    /// ones by name, switched on. Saved mods whose folder is gone drop out.
    /// </summary>
    public static List<Entry> Load(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var present = Directory.GetDirectories(folder).Select(Path.GetFileName).OfType<string>()
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
        List<Entry> saved;
        // A damaged file loses the order, not the mods.
        try { saved = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(ConfigFile), Json) ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { saved = []; }
        var list = saved.Where(m => present.Contains(m.Name)).DistinctBy(m => m.Name).ToList();
        list.AddRange(present.Where(n => !list.Any(m => m.Name == n)).Select(n => new Entry(n, true)));
        return list;
    }

    /// <summary>Writes the list as it stands: [{"name", "enabled"}, ...] in load order.</summary>
    public static void Save(IEnumerable<Entry> mods)
    {
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(mods, Json));
    }
}
