using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>Controls: the game controllers the launcher sees, read while the page is shown.</summary>
public sealed class ControlsPage : LauncherPage
{
    readonly StackPanel _list = new();

    public ControlsPage() : base("Controls", "The game controllers connected to this PC.")
    {
        Group("Controllers");
        Body.Children.Add(_list);
        // Read while the page is on screen: reading holds the controllers.
        Loaded += (_, _) => Read();
        Unloaded += (_, _) =>
        {
            SdlPad.Changed -= OnChanged;
            SdlPad.Stop();
        };
        // A launch stops the reading so the game has the controllers to itself; it resumes once the game has closed.
        Ws.GameStateChanged += () => { if (IsLoaded) Read(); };
    }

    public override void OnShown() => Draw();

    void Read()
    {
        if (!Ws.Game.Running)
        {
            SdlPad.Changed -= OnChanged;
            SdlPad.Changed += OnChanged;
            SdlPad.Start();
        }
        Draw();
    }

    // Raised on SDL's reading thread.
    void OnChanged() => Dispatcher.BeginInvoke(Draw);

    void Draw()
    {
        _list.Children.Clear();
        foreach (var pad in SdlPad.Pads) _list.Children.Add(Card(SymbolRegular.Options24, pad, "Connected", null, out _));
        if (SdlPad.Pads.Count == 0)
            _list.Children.Add(Text(Ws.Game.Running ? "The game has the controllers while it runs." : "No controller connected.", "Faint"));
    }
}
