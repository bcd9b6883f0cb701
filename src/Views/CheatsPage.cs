using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>Cheats: a switch for each cheat the engine lists, kept in bbport.ini as cheat_&lt;key&gt;.</summary>
public sealed class CheatsPage : LauncherPage
{
    /// <summary>The engine's cheat list: [{"key", "title", "hint"}].</summary>
    static string ListFile => Path.Combine(Paths.EngineDir, "cheats.json");

    /// <summary>Whether the engine in use offers cheats: it ships a cheat list.</summary>
    public static bool Supported => Paths.IsPortDir(Paths.PortDir) && File.Exists(ListFile);

    public CheatsPage() : base("Cheats", "The engine's own cheats, kept in bbport.ini.")
    {
        try
        {
            foreach (var cheat in JsonNode.Parse(File.ReadAllText(ListFile))?.AsArray() ?? [])
                IniToggle(SymbolRegular.Wand24, (string?)cheat?["title"] ?? "", (string?)cheat?["hint"], "cheat_" + (string?)cheat?["key"]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Body.Children.Add(Text("Could not read the engine's cheats.json: " + e.Message, "Faint"));
        }
    }
}
