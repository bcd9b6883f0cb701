using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace BloodborneLauncher.Views;

/// <summary>Play: starting and stopping the game, the game's folder and its DLC.</summary>
public sealed class PlayPage : LauncherPage
{
    /// <summary>
    /// The button's text is set only by UpdateRunning.
    /// </summary>
    readonly Button _play = new() { Appearance = ControlAppearance.Primary, FontSize = 18, Padding = new Thickness(40, 10, 40, 10), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBlock _gameHint;
    readonly TextBlock _dlcHint;

    public PlayPage() : base("Play", "Starts the game from its folder with the settings on the other pages.")
    {
        // One button both starts and stops the game; MainWindow chooses which from the game's
        // state.
        _play.Click += async (_, _) => await MainWindow.Instance!.PlayOrStopAsync();
        Body.Children.Add(_play);

        Group("Game");
        Add(Card(SymbolRegular.Folder24, "Game folder", "", Row(
            SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) => Pick("Game folder", "game_dir", GameEnvironment.GameDir(S))),
            IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.GameDir(S)))), out _gameHint));
        SettingToggle(SymbolRegular.BoxMultiple24, "The Old Hunters", "Loads the DLC from the folder below", "dlc_enabled");
        Add(Card(SymbolRegular.Folder24, "DLC folder", "", Row(
            SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) => Pick("DLC folder", "dlc_dir", GameEnvironment.DlcDir(S))),
            // An empty setting looks for the DLC inside or beside the game's folder again.
            IconButton(SymbolRegular.ArrowReset24, "Find it by itself", (_, _) => { S.Set("dlc_dir", ""); Ws.SaveSoon(); OnShown(); })), out _dlcHint));

        Group("When the game starts");
        SettingToggle(SymbolRegular.WindowConsole20, "Show the log when the game starts", "Opens the game's output as it starts", "switch_to_output");
    }

    public override void OnShown()
    {
        UpdateRunning();
        var game = GameEnvironment.GameDir(S);
        // An empty result means no game folder is set, so the hint says what to pick.
        SetHint(_gameHint, game.Length > 0 ? game : "Not set: the folder of the game's own files (with sce_sys)");
        var dlc = S.Str("dlc_dir");
        // A dlc_dir set by hand always wins and is shown expanded; otherwise the hint reports what
        // FoundDlc finds from the game folder.
        SetHint(_dlcHint, dlc.Length > 0 ? Paths.Expand(dlc)
            : GameEnvironment.FoundDlc(game) is { } found ? "Found: " + found : "Not found inside or beside the game's folder");
    }

    /// <summary>Follows the game starting or stopping.</summary>
    public void UpdateRunning() => _play.Content = Ws.Game.Running ? "Stop" : "Play";

    /// <summary>
    /// Cancelling the dialog leaves the setting untouched; a choice is saved soon and the hints are
    /// refreshed.
    /// </summary>
    void Pick(string title, string key, string initial)
    {
        if (PickFolder(title, initial) is not { } path) return;
        S.Set(key, path);
        Ws.SaveSoon();
        OnShown();
    }
}
