using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>Install: the engine and the launcher's versions.</summary>
public sealed class InstallPage : LauncherPage
{
    readonly TextBlock _listHint;
    readonly StackPanel _list = new();

    /// <summary>
    /// _listHint is assigned through Card's out parameter in the constructor, which is why it can
    /// be readonly without an initialiser.
    /// </summary>
    public InstallPage() : base("Install", "Your settings, saves, mods and profiles stay whichever version you install.")
    {
        Group("Engine");
        Add(Card(SymbolRegular.ArrowDownload24, "Update engine", "Installed: " + (Updater.LocalEngine() ?? "unknown") + ". Downloads the newest package and replaces the engine in place",
            SmallButton("Update engine", SymbolRegular.ArrowDownload24, async (_, _) => await MainWindow.Instance!.UpdateEngineAsync()), out _));

        Group("Versions");
        Add(Card(SymbolRegular.History24, "Releases", "", IconButton(SymbolRegular.ArrowSync24, "Load the list again", async (_, _) => await LoadAsync()), out _listHint));
        Body.Children.Add(_list);
        // LoadAsync catches its own failures into the hint, so the constructor starts it without
        // waiting for it.
        _ = LoadAsync();
    }

    /// <summary>Every published release, each with a Switch button: newer and older ones alike.</summary>
    async Task LoadAsync()
    {
        SetHint(_listHint, "Loading…");
        // Cleared before the fetch so that a reload never shows old cards beside new ones.
        _list.Children.Clear();
        try
        {
            var releases = await Updater.AllAsync();
            foreach (var r in releases)
            {
                var button = SmallButton(r.IsCurrent ? "Installed" : "Switch", SymbolRegular.ArrowRepeatAll24, async (_, _) => await MainWindow.Instance!.InstallVersionAsync(r));
                // The installed release keeps its button only as a label and cannot be switched
                // to.
                button.IsEnabled = !r.IsCurrent;
                var card = Card(SymbolRegular.Archive16, r.Name, r.Tag + (r.Beta > 0 ? " · beta" : ""), button, out _);
                card.Margin = new Thickness(24, 0, 0, 4);
                _list.Children.Add(card);
            }
            SetHint(_listHint, releases.Count > 0 ? "You have " + Updater.CurrentLabel : "No release is published yet");
        }
        catch (Exception e)
        {
            // GetBaseException reaches the innermost failure, whose message is the one worth
            // showing.
            SetHint(_listHint, "Could not load the list: " + e.GetBaseException().Message);
        }
    }
}
