using System.Windows;
using BloodborneLauncher.Core;
using BloodborneLauncher.Views;

namespace BloodborneLauncher;

/// <summary>The start: the theme (App.xaml), the main window, and the in-game trophy banner.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var ws = Workspace.Current;
        // The click handlers are async void: what escapes them (a service offline, a busy clipboard)
        // goes to the log, and the launcher carries on.
        DispatcherUnhandledException += (_, args) =>
        {
            ws.Log(args.Exception.Message, LogLevel.Bad);
            args.Handled = true;
        };
        // The banner belongs on the game's screen, so unlocks seen while it is closed are not announced.
        ws.TrophyUnlocked += trophy =>
        {
            if (ws.Settings.Bool("trophy_notifications") && ws.Game.Running) TrophyToast.Announce(trophy);
        };
    }
}
