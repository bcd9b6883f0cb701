using System.IO;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>Profiles: the players' own saves and trophies, a folder each under the saves folder.</summary>
public sealed class ProfilesPage : LauncherPage
{
    readonly TextBlock _savesHint;
    readonly StackPanel _list = new();

    public ProfilesPage() : base("Profiles", "Each profile keeps its own saves and trophies. The game plays with the one in use.")
    {
        Add(Card(SymbolRegular.Save24, "Saves folder", "", Row(
            SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) =>
            {
                if (PickFolder("Saves folder", GameEnvironment.SavesRoot(S)) is not { } path) return;
                S.Set("user_dir", path);
                Ws.SaveSoon();
                OnShown();
            }),
            IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.SavesRoot(S)))), out _savesHint));

        Group("Profiles");
        Body.Children.Add(_list);
        Add(Card(SymbolRegular.PersonAccounts24, "New profile", "Starts with no saves and no trophies",
            SmallButton("Create…", SymbolRegular.PersonAccounts24, (_, _) => Create()), out _));
    }

    public override void OnShown()
    {
        var root = GameEnvironment.SavesRoot(S);
        SetHint(_savesHint, root);
        var current = PlayerProfiles.Current(S);
        // The profile in use is listed even before the game has made its folder.
        // The engine's shader cache (Settings › Clear shader cache) sits in the default saves folder: no profile.
        var cache = Path.Combine(Paths.PortDir, "user", "cache");
        var names = (Directory.Exists(root) ? Directory.GetDirectories(root).Where(d => d != cache).Select(d => Path.GetFileName(d)) : [])
            .Append(current).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);
        _list.Children.Clear();
        foreach (var name in names)
        {
            var inUse = string.Equals(name, current, StringComparison.OrdinalIgnoreCase);
            var use = SmallButton(inUse ? "In use" : "Use", SymbolRegular.CheckmarkCircle16, (_, _) => Use(name));
            use.IsEnabled = !inUse;
            _list.Children.Add(Card(SymbolRegular.PersonAccounts24, name, inUse ? "The game plays with these saves and trophies" : null, use, out _));
        }
    }

    /// <summary>
    /// Makes <paramref name="name"/> the profile in use. The trophies follow by themselves:
    /// Workspace.Trophies reads the folder of the profile in use each time.
    /// </summary>
    void Use(string name)
    {
        // The game keeps the folder it started with, so a switch now would split its saves from its trophies.
        if (Ws.Game.Running)
        {
            Prompt.Tell("Close the game first", "The game keeps the profile it started with until it closes.");
            return;
        }
        S.Set("profile", name);
        Ws.SaveSoon();
        Ws.Log("Profile in use: " + name, LogLevel.Step);
        OnShown();
    }

    void Create()
    {
        var name = Prompt.Ask("New profile", "A folder of its own under the saves folder, for this profile's saves and trophies.",
            new Prompt.Field("Name"))?[0].Trim();
        if (string.IsNullOrEmpty(name)) return;
        // The name is the folder's name, so it cannot hold a path.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim('.').Length == 0)
        {
            Prompt.Tell("New profile", "A profile's name is its folder's name: leave out \\ / : * ? \" < > |");
            return;
        }
        try { Directory.CreateDirectory(PlayerProfiles.Folder(S, name)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ws.Log("Could not create the profile: " + e.Message, LogLevel.Bad);
            return;
        }
        Use(name);
    }
}
