/*
 * Builds the launcher's "More" and "Online" pages. The mods and patches page reads the chosen
 * folders into in-memory lists, draws one card per entry, and writes each change straight back
 * through the mod and patch stores. SectionsPage hosts child pages in a frame under a tab strip,
 * creating each page once and forwarding OnShown to whichever one is visible. MorePage only lists
 * its tabs, leaving out cheats where they are unsupported. The online page keeps its switches in
 * the INI settings and runs the account sign-in, sign-out and recovery flows, with a cancellation
 * source that marks a sign-in in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Frame = System.Windows.Controls.Frame;
using Grid = System.Windows.Controls.Grid;
using RowDefinition = System.Windows.Controls.RowDefinition;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>
/// Mods and third-party patches: the folders, the mod load order and a switch for each.
/// </summary>
public sealed class ModsPage : LauncherPage
{
    readonly TextBlock _modsHint;
    readonly TextBlock _patchesHint;
    readonly StackPanel _modList = new();
    readonly StackPanel _patchList = new();
    /// <summary>
    /// Holds the order shown on screen; Move and the switches edit it in place, then save the whole
    /// list.
    /// </summary>
    List<Mods.Entry> _mods = [];
    /// <summary>
    /// Each discovered patch paired with whether it is switched on; a switch replaces only its own
    /// pair before the whole list is saved.
    /// </summary>
    List<(Patches.Patch patch, bool pinned)> _patches = [];

    public ModsPage()
        : base("Mods & patches", "Extract each mod into its own folder (with dvdroot_ps4, or straight chr/, parts/ and so on). Applied when the game starts.")
    {
        Group("Mods");
        SettingToggle(SymbolRegular.RocketScale24, "Load mods",
            "When two mods replace the same file, the one lower in the list wins", "mods_enabled");

        Add(Card(SymbolRegular.Folder24, "Mods folder", "", Row(
            SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) =>
            {
                var path = PickFolder("Mods folder", GameEnvironment.ModsDir(S));
                // A cancelled picker returns null and changes nothing; otherwise the new folder is
                // stored and the list is reloaded from it.
                if (path != null) { S.Set("mods_dir", path); Ws.SaveSoon(); RefreshMods(); }
            }),
            IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.ModsDir(S))),
            IconButton(SymbolRegular.ArrowSync24, "Refresh the list", (_, _) => RefreshMods())), out _modsHint));
        Body.Children.Add(_modList);

        Group("Third-party patches");
        Body.Children.Add(Text(
            "shadPS4-format XML patches for version 01.09 from the patches folder, and the port's built-in ones " +
            "(Bloodborne.xml, off until you switch them on; frame rate, effects and resolution have their own settings). " +
            "Put your own patches in a file of their own: Bloodborne.xml is replaced on every update.", "Faint"));

        Add(Card(SymbolRegular.Folder24, "Patches folder", "", Row(
            SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) =>
            {
                var path = PickFolder("Patches folder", GameEnvironment.PatchesDir(S));
                if (path != null) { S.Set("patches_dir", path); Ws.SaveSoon(); RefreshPatches(); }
            }),
            IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.PatchesDir(S))),
            IconButton(SymbolRegular.ArrowSync24, "Refresh the list", (_, _) => RefreshPatches())), out _patchesHint));
        Body.Children.Add(_patchList);

        // A port change reloads both lists, because the folders and profile they come from can
        // depend on the port.
        Ws.PortChanged += OnShown;
    }

    public override void OnShown()
    {
        RefreshMods();
        RefreshPatches();
    }

    // -- mods -------------------------------------------------------------

    void RefreshMods()
    {
        var folder = GameEnvironment.ModsDir(S);
        _mods = Mods.Load(folder);
        // Pluralises the count: one entry gives "folder — 1 mod", three give "folder — 3 mods",
        // and none gives "folder — no mods".
        SetHint(_modsHint, _mods.Count > 0 ? $"{folder} — {_mods.Count} mod{(_mods.Count == 1 ? "" : "s")}" : folder + " — no mods");
        DrawMods();
    }

    void DrawMods()
    {
        // Rebuilds every card from _mods, so the order labels and the enabled state of the arrows
        // always match the list.
        _modList.Children.Clear();
        for (var index = 0; index < _mods.Count; index++)
        {
            // The for variable is shared by every pass of the loop, so the handlers capture this
            // copy; otherwise every card would act on the index the loop ended at.
            var i = index;
            var mod = _mods[index];

            var toggle = new ToggleSwitch { IsChecked = mod.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // The with expression builds a changed copy of the entry and puts it in the slot, then
            // saves right away, without a redraw.
            toggle.Click += (_, _) => { _mods[i] = mod with { Enabled = toggle.IsChecked == true }; SaveMods(); };

            var up = IconButton(SymbolRegular.ArrowUp24, "Load earlier", (_, _) => Move(i, -1));
            var down = IconButton(SymbolRegular.ArrowDown24, "Load later", (_, _) => Move(i, 1));
            // The first card cannot move up and the last cannot move down; a single mod gets both
            // arrows disabled.
            up.IsEnabled = index > 0;
            down.IsEnabled = index < _mods.Count - 1;

            var card = Card(SymbolRegular.DocumentCopy24, mod.Name, $"Load order {index + 1}", Row(up, down, toggle), out _);
            card.Margin = new Thickness(24, 0, 0, 4);
            _modList.Children.Add(card);
        }
    }

    void Move(int index, int direction)
    {
        var target = index + direction;
        // Guards against moving past either end, for example index 0 with direction -1 gives
        // target -1 and returns with nothing changed.
        if (target < 0 || target >= _mods.Count) return;
        (_mods[index], _mods[target]) = (_mods[target], _mods[index]);
        SaveMods();
        DrawMods();
    }

    void SaveMods()
    {
        // A failed save is only logged, so the screen and _mods keep the change even though the
        // file does not.
        try { Mods.Save(_mods); }
        catch (Exception e) { Ws.Log("Could not save mods.json: " + e.Message, LogLevel.Bad); }
    }

    // -- third-party patches ---------------------------------------------

    void RefreshPatches()
    {
        var folder = GameEnvironment.PatchesDir(S);
        var profile = Patches.LoadProfile();
        // Asks the profile once per patch whether it is on, so each switch starts from the saved
        // state.
        _patches = [.. Patches.Discover(folder).Select(p => (p, Patches.IsOn(p, profile)))];
        SetHint(_patchesHint, _patches.Count == 0 ? folder + " — no patches" : folder);

        _patchList.Children.Clear();
        for (var index = 0; index < _patches.Count; index++)
        {
            var i = index;
            var (patch, _) = _patches[index];
            var toggle = new ToggleSwitch { IsChecked = _patches[i].pinned, VerticalAlignment = VerticalAlignment.Center };
            toggle.Click += (_, _) =>
            {
                // Replaces the tuple in its slot and then saves every patch's state together, not
                // only this one.
                _patches[i] = (patch, toggle.IsChecked == true);
                try { Patches.Save(_patches); }
                catch (Exception e) { Ws.Log("Could not save patches.json: " + e.Message, LogLevel.Bad); }
            };
            // The author is appended only when given, for example "file.xml · by someone", or just
            // the file name.
            var detail = patch.File + (patch.Author.Length > 0 ? " · by " + patch.Author : "");

            var card = Card(SymbolRegular.DocumentToolbox24, patch.Name, detail, toggle, out _);
            card.Margin = new Thickness(24, 0, 0, 4);
            // A patch with an empty note gets no tooltip.
            if (patch.Note.Length > 0) card.ToolTip = patch.Note;
            _patchList.Children.Add(card);
        }
    }
}

/// <summary>
/// A page whose sections are other pages, shown one at a time under a strip of tabs.
/// </summary>
public abstract class SectionsPage : LauncherPage
{
    /// <summary>
    /// Each section has the key ShowSection looks up, the tab title, and the page type created when
    /// the tab is first opened.
    /// </summary>
    readonly (string Key, string Title, Type Page)[] Sections;
    /// <summary>
    /// Keyed by page type, so every section page is built once and keeps its state across tab
    /// switches.
    /// </summary>
    readonly Dictionary<Type, LauncherPage> _pages = [];
    readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Focusable = false };
    readonly Segmented _tabs;
    /// <summary>
    /// Starts at -1 so that the first Open always navigates, since no section is showing yet.
    /// </summary>
    int _current = -1;

    protected SectionsPage(string title, (string Key, string Title, Type Page)[] sections)
        : base(title, "")
    {
        Sections = sections;
        _tabs = new Segmented([.. Sections.Select(s => new Choice(s.Title, s.Key))], null)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = Sections.Length * 104,
            Margin = new Thickness(0, 6, 0, 2),
        };
        _tabs.Changed += Open;

        // Switching tabs keeps no back history.
        _frame.Navigated += (_, _) => { while (_frame.CanGoBack) _frame.RemoveBackEntry(); };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(_tabs);
        Grid.SetRow(_frame, 1);
        grid.Children.Add(_frame);

        Content = grid;
        // Shows the first section straight away, so the sections array must not be empty.
        Open(0);
    }

    public void ShowSection(string key)
    {
        // An unknown key gives -1 and is ignored, leaving the current tab as it is.
        var index = Array.FindIndex(Sections, s => s.Key == key);
        if (index >= 0) Open(index);
    }

    void Open(int index)
    {
        _tabs.Select(index);

        var type = Sections[index].Page;
        // Uses Activator, so every section type needs a public parameterless constructor; later
        // opens reuse the cached page.
        if (!_pages.TryGetValue(type, out var page)) _pages[type] = page = (LauncherPage)Activator.CreateInstance(type)!;
        // Navigates only when the section changes; reopening the current tab still calls OnShown
        // below so that it refreshes.
        if (_current != index) _frame.Navigate(page);
        _current = index;
        page.OnShown();
    }

    public override void OnShown()
    {
        // Forwards only to a page that Open has already created and shown, which is the visible
        // one.
        if (_current >= 0 && _pages.TryGetValue(Sections[_current].Page, out var page))
            page.OnShown();
    }
}

/// <summary>
/// More: mods and patches, cheats where supported, and the log, as tabs.
/// </summary>
public sealed class MorePage : SectionsPage
{
    /// <summary>
    /// Leaves out the cheats entry when CheatsPage.Supported is false, so the strip then has only
    /// Mods and Log.
    /// </summary>
    static readonly (string Key, string Title, Type Page)[] Sections = new (string Key, string Title, Type Page)[]
    {
        ("mods", "Mods", typeof(ModsPage)),
        ("cheats", "Cheats", typeof(CheatsPage)),
        ("output", "Log", typeof(OutputPage)),
    }.Where(s => s.Key != "cheats" || CheatsPage.Supported).ToArray();

    public MorePage() : base("More", Sections) { }
}

/// <summary>
/// Online: the port's online play and its NAT router (Hamachi, ZeroTier).
/// </summary>
public sealed class OnlinePage : LauncherPage
{
    readonly ToggleSwitch _online;
    readonly Button _test;
    readonly Button _hdButton;
    readonly TextBlock _hdHint;
    CancellationTokenSource? _linking;
    readonly StackPanel _results = new();

    public OnlinePage()
        : base("Online", "1. Turn on Play online. 2. Connect your Hunter's Dream account below (with Discord, or without it). " +
                         "3. In the game, choose online at the title screen: The Hunter's Dream's welcome message means you are online. " +
                         "Everyone needs game version 1.09.")
    {
        // Empties these connection keys whenever they hold a value, each time the page is built.
        foreach (var key in new[] { "online_host", "online_port", "online_webapi", "online_game_api", "online_thd_account" })
            if (Ini.Get(key) is { Length: > 0 }) Ini.Set(key, "");
        // Selects the pool only when both a token and a name are stored; if either is missing the
        // pool is cleared.
        Ini.Set("online_pool", S.HuntersDreamToken.Length > 0 && S.Str("hd_name").Length > 0 ? "huntersdream" : "");

        if (HuntersDream.OnlinePaused)
            Body.Children.Add(Text("Online play is paused in this version. The game starts offline whatever is set here; your settings are kept for when it returns.", "Faint"));

        Group("Play");
        _online = ToggleRow(SymbolRegular.Earth24, "Play online", "Off: the game stays offline",
            () => Ini.Get("online_enabled") == "1", v => Ini.Set("online_enabled", v ? "1" : "0"));

        Group("Server");

        // The getter always reports the one server and the setter does nothing, so no choice made
        // here is stored.
        ComboRow(SymbolRegular.CloudLink28, "Server", "Messages, bloodstains, ghosts, co-op and invasions",
            Choices.OnlineServers, () => "huntersdream", _ => { }, width: 240);

        Add(Card(SymbolRegular.Earth24, "The Hunter's Dream", "Players online, the map and your hunter's profile",
            SmallButton("Open website", SymbolRegular.Open24, (_, _) =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://thehuntersdream.com") { UseShellExecute = true })), out _));

        Group("The Hunter's Dream account");
        _hdButton = SmallButton("Connect",
            SymbolRegular.PersonAccounts28, async (_, _) => await LinkAsync());
        Add(Card(SymbolRegular.PersonAccounts24, "Hunter's Dream account", null, _hdButton, out _hdHint));

        ShowLink();

        Group("Connection");
        IniText(SymbolRegular.Link28, "Local P2P port", "Empty: 3658, the PS4's", "3658", "online_p2p_port", 120);
        ComboRow(SymbolRegular.TimerPause24, "Summon sign timeout", "How long a sign you touched waits for its host before giving up",
            Choices.SignTimeout, () => Ini.Get("online_sign_timeout", "30"), v => Ini.Set("online_sign_timeout", v), width: 240);

        _test = SmallButton("Test", SymbolRegular.CloudArrowDown20, async (_, _) => await TestAsync());
        Add(Card(SymbolRegular.PlugConnectedCheckmark20, "Test the connection", "Checks The Hunter's Dream: game server, co-op sessions and the relay summons use", _test, out _));
        Body.Children.Add(_results);
    }

    // Whether a Hunter's Dream account is connected, and under which name.
    void ShowLink()
    {
        var name = S.Str("hd_name");
        // Counts as connected only when both the name and the token are present.
        var linked = name.Length > 0 && S.HuntersDreamToken.Length > 0;
        SetHint(_hdHint, linked ? "Connected as " + name : "Not connected. Connect with Discord, or create an account here without it");
        // While a sign-in runs the button must keep saying "Cancel", so the label is changed only
        // when none is in progress.
        if (_linking == null) _hdButton.Content = linked ? "Disconnect" : "Connect";
    }

    // Creates an account held by this PC, or recovers one with its name and the recovery code
    // given when it was created; keeps the access token and the name.
    async Task AccountWithoutDiscordAsync(bool recover)
    {
        var fields = recover
            ? new[] { new Prompt.Field("Account name"), new Prompt.Field("Recovery code") }
            : new[] { new Prompt.Field("Account name", hint: "Your online name (letters, digits, - and _)") };
        var values = Prompt.Ask(
            recover ? "Recover the account" : "Create an account",
            recover
                ? "The name and the recovery code you wrote down. Other PCs signed in to this account are signed out."
                : "An account held by this PC. You get a recovery code: write it down, it is the only way back in on another PC or after signing out.",
            fields);
        // Closing the prompt, or giving a blank name, stops before any request is sent.
        if (values == null || values[0].Trim().Length == 0) return;

        try
        {
            // Recovery sends the second field as the code, which exists only when the recover form
            // was shown.
            var (name, token, code) = recover
                ? await HuntersDream.RecoverAsync(values[0].Trim(), values[1].Trim())
                : await HuntersDream.CreateAccountAsync(values[0].Trim());
            S.HuntersDreamToken = token;
            S.Set("hd_name", name);
            Ini.Set("online_pool", "huntersdream");
            Ws.SaveNow();
            Ws.Log("The Hunter's Dream: signed in as " + name, LogLevel.Good);
            // An empty code means there is nothing to show, so the dialog and the clipboard copy
            // are skipped.
            if (code.Length > 0)
            {
                // A clipboard failure is ignored, because the dialog below also shows the code.
                try { System.Windows.Clipboard.SetText(code); } catch { }
                Prompt.Tell("Your recovery code", $"Signed in as {name}.\n\nRecovery code (copied to the clipboard):\n\n{code}\n\n" +
                    "Write it down now: it is shown only once, and it is the only way back into this account.");
            }
        }
        catch (Exception e) { Prompt.Tell(recover ? "Recovering failed" : "Creating the account failed", e.Message); }
        finally { ShowLink(); }
    }

    async Task LinkAsync()
    {
        // A second click while a sign-in is waiting cancels it instead of starting another one.
        if (_linking != null) { _linking.Cancel(); return; }

        // Already connected: sign out.
        if (S.HuntersDreamToken is { Length: > 0 } connected)
        {
            // An unreachable service or a refused logout still signs out here: the user asked to
            // disconnect, and the failure goes to the log.
            try { await HuntersDream.LogoutAsync(connected); }
            catch (Exception e) { Ws.Log("The Hunter's Dream: the logout was not confirmed: " + e.Message, LogLevel.Warn); }
            S.HuntersDreamToken = "";
            S.Set("hd_name", "");
            Ini.Set("online_pool", "");
            Ws.SaveNow();
            Ws.Log("The Hunter's Dream: disconnected", LogLevel.Info);
            ShowLink();
            return;
        }

        var with = Prompt.Choose("The Hunter's Dream account", "Sign in with Discord, or use an account held by this PC (a name and a recovery code, no Discord needed).",
            "Cancel", "Discord", "Without Discord…", "Recover with a code…");
        // Zero or less means Cancel; 2 and 3 both take the path without Discord, and 3 switches it
        // to recovery.
        if (with <= 0) return;
        if (with >= 2) { await AccountWithoutDiscordAsync(with == 3); return; }

        // With Discord: a code to approve in the browser, then wait for the name and the token.
        _linking = new CancellationTokenSource();
        _hdButton.Content = "Cancel";
        try
        {
            // The token passed here lets the Cancel button stop both the start request and the
            // wait below.
            var link = await HuntersDream.StartLinkAsync(_linking.Token);

            try { System.Windows.Clipboard.SetText(link.UserCode); } catch { }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.Page) { UseShellExecute = true });
            SetHint(_hdHint, "Enter the code " + link.UserCode + " on the page that opened (it is on the clipboard), then approve");

            // Waits until the code is approved in the browser or the wait is cancelled; only
            // success stores the token and name.
            var (name, token) = await HuntersDream.WaitLinkAsync(link, _linking.Token);
            S.HuntersDreamToken = token;
            S.Set("hd_name", name);
            Ini.Set("online_pool", "huntersdream");
            Ws.SaveNow();
            Ws.Log("The Hunter's Dream: connected as " + name, LogLevel.Good);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Prompt.Tell("Connecting failed", e.Message); }
        finally { _linking.Dispose(); _linking = null; ShowLink(); }
    }

    /// <summary>
    /// Saves the value trimmed, so text that is only spaces is stored empty.
    /// </summary>
    void IniText(SymbolRegular icon, string title, string hint, string placeholder, string key, double width = 300) =>
        TextRow(icon, title, hint, placeholder, () => Ini.Get(key), v => Ini.Set(key, v.Trim()), width: width);

    /// <summary>
    /// Reads the INI value again each time the page appears, so the switch shows what is stored
    /// now.
    /// </summary>
    public override void OnShown() => _online.IsChecked = Ini.Get("online_enabled") == "1";

    async Task TestAsync()
    {
        _results.Children.Clear();
        // Disables the button for the duration so that a second test cannot start while one runs;
        // finally turns it back on whatever the outcome.
        _test.IsEnabled = false;
        _test.Content = "Testing…";
        try
        {
            foreach (var result in await Online.CheckAsync(Online.GameServer(Ini.Get("online_game_api"))))
            {
                // Gives "Reachable: detail" or plain "Reachable" on success, and "Not reachable
                // (detail)" on failure.
                var line = result.Ok ? result.Detail.Length > 0 ? "Reachable: " + result.Detail : "Reachable" : "Not reachable (" + result.Detail + ")";
                var card = Card(result.Ok ? SymbolRegular.CheckmarkUnderlineCircle24 : SymbolRegular.DismissCircle24,
                    result.Name + ": " + result.Address, line, null, out _);
                card.ShowIcon = true;
                // A resource reference, so the icon's colour follows the brush and not a fixed
                // value.
                card.Icon.SetResourceReference(ForegroundProperty, result.Ok ? "GoodTextBrush" : "DangerTextBrush");
                SetHint(card.Hint, line);
                card.Margin = new Thickness(24, 0, 0, 4);
                _results.Children.Add(card);
                // Each result is logged too, as Good when reachable and as Warn otherwise.
                Ws.Log($"{result.Name} {result.Address}: {(result.Ok ? "reachable" : "not reachable " + result.Detail)}", result.Ok ? LogLevel.Good : LogLevel.Warn);
            }
        }
        finally { _test.IsEnabled = true; _test.Content = "Test"; }
    }
}
