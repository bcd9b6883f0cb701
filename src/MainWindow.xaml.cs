/*
 * Runs the launcher's main window. The constructor reads command-line switches and settings to
 * choose the classic or the tabbed layout, subscribes to the shared Workspace's log, save,
 * game-state and crash events, and leaves the first prompts until the window has loaded. Rows
 * carry a page Type in their Tag; SidebarItem_Checked builds each page once, keeps it in _pages
 * and navigates the frame to it. Pressing Play runs PlayOrStopAsync, which goes through a chain of
 * prompts (engine version, online account, engine folder, region and resolution patches, leftover
 * processes, memory) before Workspace.StartGame. Update installs go through InstallAsync, which
 * confirms, downloads with progress shown on the title-bar update button, then shuts the
 * application down.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using BloodborneLauncher.Core;
using BloodborneLauncher.Views;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using RadioButton = System.Windows.Controls.RadioButton;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;

namespace BloodborneLauncher;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Null whenever the application's main window is not a MainWindow.
    /// </summary>
    public static MainWindow? Instance => Application.Current.MainWindow as MainWindow;

    /// <summary>
    /// Bound to LogList in the constructor, so each Add shows at once in the log panel; it only
    /// grows until ClearLog_Click empties it.
    /// </summary>
    private readonly ObservableCollection<LogItem> _log = new();
    private bool _logExpanded;
    /// <summary>
    /// Set once the user agrees to stop the game, so the second Close that OnClosing issues passes
    /// straight through instead of asking again.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True while a --play session is in progress; it is cleared when the game fails to start or
    /// stops, so the stop handler in PlayDirectAsync acts only once.
    /// </summary>
    private bool _directPlay;
    /// <summary>
    /// Set by the crash handler that PlayDirectAsync attaches, and read when the game stops to
    /// choose between showing the launcher and closing it.
    /// </summary>
    private bool _directCrashed;
    /// <summary>
    /// One page instance per page Type; ReloadPages empties it so later visits build fresh pages.
    /// </summary>
    private readonly Dictionary<Type, LauncherPage> _pages = new();

    public MainWindow()
    {
        InitializeComponent();
        LogList.ItemsSource = _log;

        var ws = Workspace.Current;
        // Subscribing before Initialise means any log, save or state events that Initialise raises
        // already reach this window.
        ws.Logged += OnLogged;
        // The saved time is taken from the local clock when the event fires, e.g. "Saved
        // 14:05:09".
        ws.Saved += () => SavedText.Text = $"Saved {DateTime.Now:HH:mm:ss}";
        ws.GameStateChanged += UpdatePlayButton;
        ws.GameCrashed += OnGameCrashed;
        ws.Initialise();

        string[] args = Environment.GetCommandLineArgs();
        int li = Array.IndexOf(args, "--layout");
        // A --layout value wins over the ui_layout setting; a trailing --layout with no value
        // after it falls back to the setting.
        string? layout = li >= 0 && li + 1 < args.Length ? args[li + 1] : ws.Settings.Str("ui_layout");
        // Only the exact string "classic" picks the classic layout; anything else, including null,
        // gives the tabbed one.
        SettingRow.Classic = layout == "classic";
        int ti = Array.IndexOf(args, "--test-prompt");
        if (ti >= 0 && ti + 1 < args.Length)
        {
            Prompt.SnapshotPath = args[ti + 1];                // the prompt is rendered into this file, nothing is shown
            ShowActivated = false;                              // for --test-prompt: render and exit, never show, never steal focus
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Far off-screen, so the window never appears while a snapshot is rendered.
            Left = -32000; Top = -32000;
        }
        // --play anywhere in the arguments starts the window minimised; PlayDirectAsync hides it
        // once loading finishes.
        _directPlay = args.Contains("--play");
        if (_directPlay)
        {
            WindowState = WindowState.Minimized;
        }
        // Exactly one of the two navigation strips is visible: the sidebar for classic, the tab
        // strip otherwise.
        Sidebar.Visibility = SettingRow.Classic ? Visibility.Visible : Visibility.Collapsed;
        TabStrip.Visibility = SettingRow.Classic ? Visibility.Collapsed : Visibility.Visible;
        if (!SettingRow.Classic)
        {
            // The glass dictionary and backdrop are only set up for the tabbed layout.
            ApplyGlass();
        }
        LauncherTheme.Apply(ws.Settings, !SettingRow.Classic);
        ApplyWindowButtons();
        Version? v = typeof(MainWindow).Assembly.GetName().Version;
        // The label text comes from Updater; the assembly version only decides whether any label
        // is shown.
        VersionText.Text = v == null ? "" : Updater.CurrentLabel;
        ws.UpdateStateChanged += () =>
        {
            // Shows the title-bar update button only while a release is known, with its tag as the
            // text.
            TitleUpdate.Visibility = ws.Update != null ? Visibility.Visible : Visibility.Collapsed;
            if (ws.Update != null)
            {
                TitleUpdateText.Text = "Update " + ws.Update.Tag;
            }
        };

        // Runs once the window is loaded; the first-run prompts are queued from here so they
        // appear over a window that already exists.
        Loaded += async (_, _) =>
        {
            Updater.CleanUp();
            // A beta build whose update channel is still unset is moved to the beta channel; a
            // channel already chosen is left alone.
            if (Updater.CurrentBeta > 0 && ws.Settings.Str("update_channel").Length == 0)
            {
                ws.Settings.Set("update_channel", "beta");
                ws.SaveSoon();
            }
            if (ws.Settings.Bool("check_updates"))
            {
                // The returned task is not awaited, so start-up goes on without waiting for the
                // network.
                ws.CheckForUpdatesAsync(quiet: true);
            }
            await Task.Yield();          // first run asks on top of a window that is actually on screen
            (SettingRow.Classic ? ClassicPlay : PlayItem).IsChecked = true;
            UpdatePlayButton();
            if (args.Contains("--test-trophy"))
            {
                // --test-trophy shows a trophy toast straight away.
                TrophyToast.Announce(TrophyTracker.ById[14]);
            }
            if (Prompt.SnapshotPath != null && args.Contains("--test-import"))
            {
                // With a snapshot path, one prompt is queued at idle priority so it renders after
                // layout: the import prompt, prefilled with the share code for the current
                // settings, when --test-import is also given, otherwise the layout confirmation.
                Dispatcher.BeginInvoke((Func<string[]?>)(() => Prompt.Ask("Import settings", "Paste the code someone shared (it starts with BBPC1:).",
                    new Prompt.Field("Code", SharedSettings.ToCode(SharedSettings.Take(ws.Ini, ws.Settings)), "", multiline: true))), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            else if (Prompt.SnapshotPath != null)
            {
                Dispatcher.BeginInvoke((Func<bool>)(() => Prompt.Confirm("Switch layout", "The launcher restarts to change its layout.", "Restart now")), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            // IsPortDir is checked twice, once for the message and once for its level, so a found
            // engine logs its folder as Good and a missing one logs a Warn.
            ws.Log(Paths.IsPortDir(Paths.PortDir) ? "Bloodborne Launcher ready. Engine: " + Paths.PortDir : "Bloodborne Launcher ready. Choose the engine folder in Settings.",
                Paths.IsPortDir(Paths.PortDir) ? LogLevel.Good : LogLevel.Warn);
            if (_directPlay)
            {
                // Queued at ApplicationIdle so the direct start runs after the rest of the Loaded
                // work; the returned Task is discarded.
                _ = Dispatcher.BeginInvoke((Func<Task>)PlayDirectAsync, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            else if (!ws.Settings.Bool("hardware_offered") && Prompt.SnapshotPath == null && Paths.IsPortDir(Paths.PortDir))
            {
                // The hardware offer is made at most once per install, since OfferBestSettings
                // sets hardware_offered itself; it is skipped for snapshot renders, for --play and
                // when no engine folder is found.
                Dispatcher.BeginInvoke((Action)(() => OfferBestSettings(firstRun: true)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        };

        // OnClosing saves and, while the game runs, asks before letting the window close.
        Closing += OnClosing;
    }

    /// <summary>Started with --play: the engine starts, the launcher stays hidden until it exits, then closes itself.</summary>
    private async Task PlayDirectAsync()
    {
        Workspace ws = Workspace.Current;
        // Hidden rather than minimised so the launcher stays out of the taskbar while the game
        // runs.
        Hide();
        await PlayOrStopAsync();
        // A start cancelled at one of the prompts or refused by StartGame leaves the game not
        // running, so the launcher is shown normally.
        if (!ws.Game.Running)
        {
            _directPlay = false;
            ShowLauncher();
            return;
        }
        ws.GameCrashed += (_, _) => _directCrashed = true;       // the crash prompt follows, then the launcher does
        // Both handlers stay attached after the session; the _directPlay check makes them do
        // nothing after the first stop.
        ws.GameStateChanged += () =>
        {
            if (!_directPlay || ws.Game.Running)
            {
                return;
            }
            _directPlay = false;
            if (_directCrashed)
            {
                ShowLauncher();                                  // the player can read the report and choose
            }
            else
            {
                // Close runs OnClosing, which saves; the game has already stopped, so no question
                // is asked.
                Close();
            }
        };
    }

    /// <summary>
    /// Restores from the minimised state that --play sets and brings the window to the front.
    /// </summary>
    private void ShowLauncher()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Merges the glass resources into the application; it is only called from the constructor, for
    /// the tabbed layout.
    /// </summary>
    private void ApplyGlass()
    {
        Application.Current.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Glass.xaml", UriKind.Absolute) });
        ApplyBackdrop();
    }

    public void ApplyBackdrop()
    {
        // ApplyTheme calls this in both layouts, so the classic check keeps the backdrop untouched
        // there.
        if (SettingRow.Classic)
        {
            return;                       // the classic layout has no backdrop
        }
        LauncherSettings s = Workspace.Current.Settings;
        Color hue = LauncherTheme.ShadeColour(s);
        // Angle 90 makes the gradient run top to bottom, with the one hue growing more opaque:
        // alpha 0x59 at the top, 0x80 in the middle and 0xB3 at the bottom.
        BackdropShade.Fill = new LinearGradientBrush(
            new GradientStopCollection { new GradientStop(LauncherTheme.WithAlpha(hue, 0x59), 0), new GradientStop(LauncherTheme.WithAlpha(hue, 0x80), 0.5), new GradientStop(LauncherTheme.WithAlpha(hue, 0xB3), 1) }, 90);
        string? mode = s.Str("ui_background");
        // "none" hides both the picture and the shade; the shade brush built above is still kept
        // for later calls.
        if (mode == "none")
        {
            BackdropImage.Visibility = Visibility.Collapsed;
            BackdropShade.Visibility = Visibility.Collapsed;
            return;
        }
        string blur = s.Str("ui_background_blur");
        // "off" gives radius 0, "light" gives 14, and any other value, including an empty one,
        // gives 48.
        int radius = blur == "off" ? 0 : blur == "light" ? 14 : 48;
        BackdropImage.Effect = radius == 0 ? null : new System.Windows.Media.Effects.BlurEffect { Radius = radius, KernelType = System.Windows.Media.Effects.KernelType.Gaussian, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        // With a blur on, the picture is drawn 60 px past each edge, so the blurred edges of the
        // image sit outside the visible area.
        BackdropImage.Margin = new Thickness(radius == 0 ? 0 : -60);
        // A blurred picture hides fine detail, so cheaper scaling is used; an unblurred one scales
        // at high quality.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(BackdropImage, radius == 0 ? System.Windows.Media.BitmapScalingMode.HighQuality : System.Windows.Media.BitmapScalingMode.LowQuality);
        try
        {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the picture file is not held open
            // afterwards.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // For example the light blur gives radius 14, which is under 20, so the picture
            // decodes 1600 px wide.
            bi.DecodePixelWidth = radius == 0 ? 2560 : radius < 20 ? 1600 : 960;   // enough for the screen, fewer bits to brush
            // A custom picture, otherwise the game's own PIC1, then PIC0.
            string? custom = s.Str("ui_background_image");
            // Custom mode with a missing or empty path falls through to the game's pictures; when
            // neither of those exists either, the bundled backdrop is used.
            string? picture = mode == "custom" && File.Exists(custom) ? custom
                : new[] { "pic1.png", "pic0.png" }.Select(n => Path.Combine(GameEnvironment.GameDir(s), "sce_sys", n)).FirstOrDefault(File.Exists);
            bi.UriSource = picture != null ? new Uri(picture, UriKind.Absolute) : new Uri("pack://application:,,,/Assets/backdrop.jpg", UriKind.Absolute);
            bi.EndInit();
            BackdropImage.Source = bi;
            BackdropImage.Visibility = Visibility.Visible;
            BackdropShade.Visibility = Visibility.Visible;
        }
        catch
        {
            BackdropImage.Visibility = Visibility.Collapsed;
            BackdropShade.Visibility = Visibility.Visible;
        }
    }

    // The theme colours and the background picture, from the settings.
    public void ApplyTheme()
    {
        // The shade flag follows the layout, matching the call in the constructor.
        LauncherTheme.Apply(Workspace.Current.Settings, shade: !SettingRow.Classic);
        ApplyBackdrop();
    }

    // Shows the macOS-style or the Windows-style title-bar buttons, on the side the settings ask for.
    public void ApplyWindowButtons()
    {
        LauncherSettings s = Workspace.Current.Settings;
        // Any value other than "windows" gives the round custom buttons.
        bool windows = s.Str("ui_window_buttons") == "windows";
        string side = s.Str("ui_window_buttons_side");
        // For example the Windows style with an empty side goes to the right, and the round style
        // with an empty side goes to the left.
        bool right = side == "right" || (side != "left" && windows);        // an unrecognised value follows the button style
        MacButtons.Visibility = windows ? Visibility.Collapsed : Visibility.Visible;
        WinButtons.Visibility = windows ? Visibility.Visible : Visibility.Collapsed;
        // Each style's own buttons, in the order that suits the side they sit on.
        var macs = MacButtons.Children.OfType<Button>().ToList();
        // The round buttons are found by their tooltip text, so First throws if the XAML tooltips
        // are renamed.
        Button close = macs.First(b => (string?)b.ToolTip == "Close"), minimize = macs.First(b => (string?)b.ToolTip == "Minimize"), max = macs.First(b => (string?)b.ToolTip == "Maximize");
        if (right)
        {
            // Close always sits at the outer edge: last in the row when on the right, first when
            // on the left, in both styles.
            Order(MacButtons, minimize, max, close);
            Order(WinButtons, WinMinimize, WinMaximize, WinClose);
        }
        else
        {
            Order(MacButtons, close, minimize, max);
            Order(WinButtons, WinClose, WinMaximize, WinMinimize);
        }
        // The title tools shift over by the width of the cluster when it sits on the right,
        // so none of them ends up underneath a button.
        foreach (var b in MacButtons.Children.OfType<FrameworkElement>())
        {
            // The 8 px gap goes on the side facing the title, so the outer button stays flush with
            // the cluster's margin.
            b.Margin = right ? new Thickness(8, 0, 0, 0) : new Thickness(0, 0, 8, 0);
        }
        MacButtons.HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        MacButtons.Margin = right ? new Thickness(0, 0, 14, 0) : new Thickness(14, 0, 0, 0);
        WinButtons.HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        // For example Windows buttons on the right move the title tools 10 + 138 = 148 px in from
        // the right edge; on the left they keep 10 px.
        int own = !right ? 0 : windows ? 138 : 74;    // 3 x 46 for the operating system's buttons, 3 x 24 plus spacing for ours
        TitleTools.Margin = new Thickness(0, 0, 10 + own, 0);
    }

    // Puts a cluster's children in the order the names say, whatever order the columns were written in.
    internal static void Order(Panel panel, params UIElement[] order)
    {
        // An element that is already a child cannot be added again, so the panel is emptied before
        // its own buttons are put back in the new order.
        panel.Children.Clear();
        foreach (UIElement b in order)
        {
            panel.Children.Add(b);
        }
    }

    // Lets the window edge resize the window and the whole title bar drag it.
    protected override void SetWindowChrome()
    {
        // The base call creates the chrome that is then adjusted; with NoResize the resize border
        // is left as the base set it.
        base.SetWindowChrome();
        var chrome = System.Windows.Shell.WindowChrome.GetWindowChrome(this);
        if (chrome != null)
        {
            if (ResizeMode != ResizeMode.NoResize)
            {
                chrome.ResizeBorderThickness = new Thickness(8);
            }
            chrome.CaptionHeight = 34;      // the whole of the title bar pulls the window, not only the 8 px edge
        }
    }

    /// <summary>
    /// async void handler: e.Cancel must be set before the first await, because the event has
    /// finished by the time the await resumes.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Saves on every close attempt, including ones that are then cancelled.
        Workspace.Current.SaveNow();
        if (_closing || !Workspace.Current.Game.Running)
        {
            return;
        }

        // Cancel keeps the window open; No lets the close go ahead without stopping the game.
        var res = System.Windows.MessageBox.Show(this, "The game is still running. Stop it and close the launcher?",
            "Bloodborne Launcher", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
        if (res == System.Windows.MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }
        // Yes cancels this close, stops the game and then closes again; _closing makes that second
        // pass return early.
        if (res == System.Windows.MessageBoxResult.Yes)
        {
            e.Cancel = true;
            _closing = true;
            await Workspace.Current.StopGameAsync();
            Close();
        }
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();
    private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximised and normal; a minimised window is maximised.
    /// </summary>
    private void MaximizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>Shows the page of the checked row. Each page is created once and kept, and the
    /// Frame's back history is cleared after every navigation.</summary>
    private void SidebarItem_Checked(object sender, RoutedEventArgs e)
    {
        // Rows without a page Type in their Tag are ignored.
        if (sender is not System.Windows.Controls.RadioButton row || row.Tag is not Type type)
        {
            return;
        }
        if (!_pages.TryGetValue(type, out LauncherPage? page))
        {
            // Each page type needs a public parameterless constructor for Activator to build it.
            _pages[type] = page = (LauncherPage)Activator.CreateInstance(type)!;
        }
        PageFrame.Navigate(page);
        // OnShown runs on every visit, not only when the page is first built.
        page.OnShown();
        // The heading is the row's text: the row itself when it is plain text, otherwise the first text inside it.
        string? title = row.Content as string ?? (row.Content as Panel)?.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault()?.Text;
        // For example a row whose text is "Online" sets the heading to " — Online"; a row with no
        // text clears it.
        TitlePage.Text = string.IsNullOrEmpty(title) ? "" : " — " + title;
    }

    /// <summary>Lets other code pick a page row by name, e.g. "output" from the Play page.</summary>
    public void Show(string page)
    {
        // Unknown names fall back to the Play row; in the tabbed layout both output and mods lead
        // to the More row, with the section picked afterwards.
        RadioButton checkbutton = SettingRow.Classic
            ? page switch
            {
                "output" => ClassicOutput,
                "online" => ClassicOnline,
                "advanced" => ClassicSettings,
                "mods" => ClassicMods,
                "controls" => ClassicControls,
                _ => ClassicPlay,
            }
            : page switch
            {
                "online" => OnlineItem,
                "advanced" => SettingsItem,
                "output" or "mods" => MoreItem,
                "controls" => ControlsItem,
                _ => PlayItem,
            };
        // Checking a row that is already checked raises no Checked event, so a page that
        // lives behind two rows (More's sections) would never be navigated to twice. Show it first.
        if (checkbutton.IsChecked == true)
        {
            SidebarItem_Checked(checkbutton, new RoutedEventArgs());
        }
        checkbutton.IsChecked = true;
        // ShowSection gets the original name, such as "output" or "mods", to pick the section;
        // TryGetValue skips this when no More page has been built.
        if (checkbutton == MoreItem && _pages.TryGetValue(typeof(MorePage), out LauncherPage? more))
        {
            ((MorePage)more).ShowSection(page);
        }
    }

    private void PageFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        // Pages are kept in _pages, so the journal is not needed; emptying it after each
        // navigation stops the back stack from growing and holding on to pages.
        while (PageFrame.CanGoBack)
        {
            PageFrame.RemoveBackEntry();
        }
    }

    #region Title bar, status bar and log
    /// <summary>
    /// async void click handlers; they await the work so it finishes on the UI thread.
    /// </summary>
    private async void TitlePlay_Click(object sender, RoutedEventArgs e) => await PlayOrStopAsync();
    private async void TitleUpdate_Click(object sender, RoutedEventArgs e) => await InstallUpdateAsync();

    /// <summary>Installs the latest release, if one is known from the last check.</summary>
    public async Task InstallUpdateAsync()
    {
        // Update stays null until an update check finds a release, and nothing is shown in that
        // case.
        if (Workspace.Current.Update is not { } release)
        {
            return;
        }
        // Whether the whole package or only the launcher is replaced is decided by
        // Updater.NeedsPackageAsync.
        await InstallAsync(release, await Updater.NeedsPackageAsync(release));
    }

    /// <summary>Installs the newest release with its engine, even when this launcher build is still
    /// current, to bring the engine up to date. Unlike InstallUpdateAsync, it checks the network
    /// itself when no release is known yet.</summary>
    public async Task UpdateEngineAsync()
    {
        Workspace ws = Workspace.Current;
        // A release already known is reused; otherwise one network check is made on the channel
        // the settings choose.
        Updater.Release? release = ws.Latest ?? await Updater.LatestAsync(Updater.BetaChannel(ws.Settings));
        // Covers both no release found and a release without a package URL.
        if (release?.ZipUrl == null)
        {
            Prompt.Tell("Update engine", "No package is published yet. See " + Updater.ReleasesPage);
            return;
        }
        await InstallAsync(release, package: true);
    }

    /// <summary>Installs a specific release, from the install page's version list or its Switch
    /// buttons. A different release may use a different engine (newer or older), so the question is
    /// whether the package has to be swapped, not whether the release is newer than this build.</summary>
    public async Task InstallVersionAsync(Updater.Release release)
    {
        // Picking the installed release only says so; nothing is downloaded.
        if (release.IsCurrent)
        {
            Prompt.Tell("Already installed", "You already have " + Updater.CurrentLabel + ".");
            return;
        }
        await InstallAsync(release, await Updater.SwitchNeedsPackageAsync(release), chosen: true);
    }

    private async Task InstallAsync(Updater.Release release, bool package, bool chosen = false)
    {
        Workspace ws = Workspace.Current;
        // Only a package swap needs the game closed; an update of the launcher alone can go ahead
        // while the game runs.
        if (package && ws.Game.Running)
        {
            Prompt.Tell("Close the game first", "This update replaces the engine, so the game has to be closed.");
            return;
        }
        string notes = release.Notes.Trim();
        // Notes longer than 1200 characters are cut to their first 1200 and end with an ellipsis.
        if (notes.Length > 1200)
        {
            notes = notes[..1200] + "…";
        }
        // The size shown is in whole MB by integer division, e.g. a zip of 314,572,800 bytes shows
        // as 300 MB.
        long size = package ? release.ZipSize : release.ExeSize;
        // True for any release that is not newer than this build, and only used for releases
        // picked by hand.
        bool older = !release.IsNewerThan(Updater.Current, Updater.CurrentBeta);
        string body = "You have " + Updater.CurrentLabel + ". "
            + (package ? (chosen ? "This version has a different engine" : "This update includes a new engine")
                    + $", so the whole package is downloaded ({size / 1048576} MB) and replaced in place."
                : $"The launcher downloads {release.Tag} ({size / 1048576} MB), replaces itself and restarts.")
            + " Your settings, saves, mods and profiles stay."
            + (chosen && older ? "\n\nThis is an older version: settings it doesn't know are kept but not used, and the launcher may offer the newest version again at start." : "")
            + (notes.Length > 0 ? "\n\n" + (chosen && older ? "This version's notes" : "What's new") + ":\n" + notes : "");
        string button = chosen ? "Switch" : "Update";
        if (!Prompt.Confirm(button + " to " + release.Name + "?", body, button + " now"))
        {
            return;
        }
        // The update button doubles as the progress display and stays disabled while the download
        // runs.
        TitleUpdate.Visibility = Visibility.Visible;
        TitleUpdate.IsEnabled = false;
        // Progress raises its callback on the UI thread it was created on; p is a fraction, so
        // 0.42 shows as "Downloading 42%".
        var progress = new Progress<double>(p => TitleUpdateText.Text = $"Downloading {p:P0}");
        try
        {
            // Settings are saved before any file is replaced.
            ws.SaveNow();
            IReadOnlyList<string> missing = await Updater.InstallAsync(release, package, progress);
            if (missing.Count > 0)
            {
                // At most the first five skipped files are listed.
                Prompt.Tell("Updated, with files left out", "Windows or an antivirus would not let these through, so the old ones were kept:\n"
                    + string.Join("\n", missing.Take(5))
                    + "\n\nThe game runs without them; online play may need them. Allow the Bloodborne PC folder in the antivirus and update again, or take them from " + Updater.ReleasesPage);
            }
            // The launcher shuts down after any install that returns, whether or not files were
            // skipped.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // On failure the button is enabled again with its normal text, and the error is both
            // logged and shown.
            TitleUpdate.IsEnabled = true;
            TitleUpdateText.Text = "Update " + release.Tag;
            ws.Log("Update failed: " + ex.GetBaseException().Message, LogLevel.Bad);
            Prompt.Tell("Update failed", ex.GetBaseException().Message + "\n\nYou can download it by hand from " + Updater.ReleasesPage);
        }
    }

    public async Task PlayOrStopAsync()
    {
        Workspace ws = Workspace.Current;
        // The same button stops a running game; none of the start checks below apply then.
        if (ws.Game.Running)
        {
            await ws.StopGameAsync();
            return;
        }
        if (Updater.EngineOutdated)
        {
            // Choose returns the index of the pressed button: 0 or less cancels, 1 plays anyway
            // and 2 updates the engine instead of playing.
            int which = Prompt.Choose("Engine update needed", $"This launcher is {Updater.CurrentLabel}, but the engine in this folder is older ({Updater.LocalEngine() ?? "unknown"}): "
                + "the crash fixes since then are missing. Updating downloads the latest package and keeps your settings, saves and mods.",
                "Cancel", "Play anyway", "Update engine");
            if (which <= 0) { return; }
            if (which == 2)
            {
                await UpdateEngineAsync();
                return;
            }
        }
        LauncherSettings s = ws.Settings;
        IniFile ini = ws.Ini;
        // The pool key is rewritten on every start: the named pool only when both the account
        // token and name are non-empty, otherwise an empty value.
        ini.Set("online_pool", s.HuntersDreamToken.Length > 0 && s.Str("hd_name").Length > 0 ? "huntersdream" : "");
        // Online on with no pool set means no account is connected, so the player is sent to the
        // Online page and the start stops.
        if (!HuntersDream.OnlinePaused && ini.Get("online_enabled", "") == "1" && ini.Get("online_pool", "") != "huntersdream")
        {
            Prompt.Tell("Online", "Connect your Hunter's Dream account on the Online page first (with Discord, or without it).\n\nOr turn \"Play online\" off to play offline.");
            Show("online");
            return;
        }
        // Port folder not found: ask for it instead of having the start fail with a long log of errors.
        if (!GameRunner.Custom(s) && !Paths.IsPortDir(Paths.PortDir))
        {
            // The folder is resolved again first; the player is only asked when that still finds
            // nothing.
            ws.ResolvePort();
            if (!Paths.IsPortDir(Paths.PortDir))
            {
                if (!Prompt.Confirm("Where is the engine?", "The launcher needs the Bloodborne PC engine (the folder with run.py and bin\\bb-probe.exe). "
                    + "It is normally the folder the launcher came in.", "Choose folder"))
                {
                    return;
                }
                var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Port folder (with Bloodborne.exe and run.py)" };
                if (dlg.ShowDialog(this) != true)
                {
                    return;
                }
                // A chosen folder that fails the same check is refused and nothing is saved.
                if (!Paths.IsPortDir(dlg.FolderName))
                {
                    Prompt.Tell("Not the port folder", "That folder has no run.py with Bloodborne.exe or bin\\bb-probe.exe.");
                    return;
                }
                // The folder is stored, resolved and saved at once, so the next start finds it
                // without asking.
                s.Set("port_dir", dlg.FolderName);
                ws.ResolvePort();
                ws.SaveNow();
            }
        }
        // A patch that moves the game to another region keeps Play online from reaching the server.
        GameEnvironment.RegionPatchOnline = null;
        // online_connected counts as on when the key is missing.
        if (!HuntersDream.OnlinePaused && ini.Get("online_enabled", "") == "1" && ini.Get("online_connected", "1") == "1")
        {
            var changing = Patches.RegionChanging(GameEnvironment.PatchesDir(s));
            if (changing != null && changing.Count > 0)
            {
                string names = string.Join(", ", changing.Select(p => "\"" + p.Name + "\""));
                int keep = Prompt.Choose("Play online with " + names + "?",
                    names + " moves the game to a region that has no Bloodborne server, so Play online fails with \"Failure to acquire information from the Bloodborne server\".\n\nLeave it out for this session? It stays on for offline play.",
                    "Cancel", "Keep it on", "Leave it out");
                if (keep <= 0) { return; }
                // Button 1 keeps the patch and 2 leaves it out, for this session only.
                GameEnvironment.RegionPatchOnline = keep == 1 ? "keep" : "skip";
                ws.Log(keep == 1 ? names + ": kept on while online; Play online will not reach the server." : names + ": left out while online; it applies again with online off.", LogLevel.Step);
            }
        }
        if (!HuntersDream.OnlinePaused && ini.Get("online_enabled", "") == "1")
        {
            // Awaited so the preparation is done before the engine starts.
            await Online.PrepareTrustAsync();
        }
        // Reset on each start; the two resolution blocks below may set it.
        GameEnvironment.ResolutionPatchChoice = null;
        (int ow, int oh) = Choices.OutputSize(ini.Get("output_res", "1920x1080"));
        // A resolution patch with a size of its own beside a 1920 × 1080 output: offer that size as the
        // output resolution instead, so the upscaler presets keep working.
        if (ow == 1920 && oh == 1080)
        {
            var res = Patches.ResolutionSetting(GameEnvironment.PatchesDir(s));
            if (res != null && res.Count > 0)
            {
                // The first patch whose name holds a size like "2560x1440" (3 to 5 digits each
                // side) gives the proposed size; e.g. "Mode 3840x2160" gives 3840 and 2160.
                Match? own = res.Select(p => Regex.Match(p.Name, @"(\d{3,5})x(\d{3,5})")).FirstOrDefault(m => m.Success);
                if (own != null)
                {
                    // The regex only matched 3 to 5 digits, so int.Parse cannot overflow or fail
                    // here.
                    int pw = int.Parse(own.Groups[1].Value), ph = int.Parse(own.Groups[2].Value);
                    if (pw != 1920 || ph != 1080)
                    {
                        string names = string.Join(", ", res.Select(p => "\"" + p.Name + "\""));
                        // The stored names are the joined list of enabled resolution patches, so
                        // switching any of them on or off in Mods asks again.
                        if (s.Str("resolution_patch_native") != names)
                        {
                            int rc2 = Prompt.Choose($"Use {pw} × {ph} as the output resolution?", names + $" makes the game draw at {pw} × {ph} by itself, so the upscaler preset can't lower "
                                + "the render resolution (the upscaler runs as DLAA / native AA).\n\n"
                                + $"Setting the output resolution to {pw} × {ph} instead gives the same picture and shape, "
                                + "and the presets (Quality, Balanced, Performance) work. The patch is then left out while that output is set.",
                                "Cancel", $"Use {pw} × {ph}", "Keep the patch");
                            if (rc2 <= 0) { return; }
                            if (rc2 == 1)
                            {
                                // The new output is saved to the ini straight away, and ow and oh
                                // take the new size; the "skip" choice then stops the block below
                                // from asking a second time.
                                ini.Set("output_res", $"{pw}x{ph}");
                                ini.Save();
                                (ow, oh) = (pw, ph);
                                GameEnvironment.ResolutionPatchChoice = "skip";
                                ws.Log($"Output resolution {pw} × {ph}; {names} left out (presets work).", LogLevel.Step);
                            }
                            else
                            {
                                s.Set("resolution_patch_native", names);        // asked once per patch choice, not on every start
                                ws.SaveNow();
                            }
                        }
                    }
                }
            }
        }
        if (ow != 1920 || oh != 1080)
        {
            var res = Patches.ResolutionSetting(GameEnvironment.PatchesDir(s));
            // Skipped when the block above already chose for this start.
            if (res != null && res.Count > 0 && GameEnvironment.ResolutionPatchChoice == null)
            {
                string names = string.Join(", ", res.Select(p => "\"" + p.Name + "\""));
                // When the stored "Always on" names match the current patches, the answer is taken
                // as Keep on without a prompt.
                int rc = s.Str("resolution_patch_always") == names ? 1
                    : Prompt.Choose("Play with " + names + "?", $"The output resolution ({ow} × {oh}) already sets the game's resolution and widens the picture and UI to fill the screen. "
                    + names + " sets its own on top: the picture keeps the patch's shape, with black bars.\n\nLeave it out? It still applies with a 1920 × 1080 output. \"Always on\" keeps it and does not ask again until the resolution patches switched on in Mods change.",
                    "Cancel", "Keep on", "Leave out", "Always on");
                if (rc <= 0) { return; }
                // "Always on" is stored and then treated as Keep on.
                if (rc == 3) { s.Set("resolution_patch_always", names); ws.SaveNow(); rc = 1; }
                GameEnvironment.ResolutionPatchChoice = rc == 1 ? "keep" : "skip";
                ws.Log(rc == 1 ? $"{names}: kept on with the {ow} × {oh} output." : names + ": left out; the output resolution sets the picture.", LogLevel.Step);
            }
        }
        // A bb-probe.exe left running from an earlier start holds the game's memory, so a new start
        // would fail. Offer to close it first.
        var stale = Process.GetProcessesByName("bb-probe");
        if (stale.Length > 0)
        {
            if (Prompt.Choose("The game is still running in the background",
                "bb-probe.exe from an earlier start is still running and holds the game's memory, so a new start would fail. Close it and start?",
                "Cancel", "Close it and start") <= 0)
            {
                foreach (var p in stale) p.Dispose();
                return;
            }
            foreach (var p in stale)
            {
                // Each one is killed with its child processes and waited on for up to 5 seconds;
                // errors from either call are ignored and the start goes on.
                try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
                p.Dispose();
            }
            ws.Log("Closed the game left running in the background.", LogLevel.Step);
        }
        // Warns when Windows may not have enough memory for the game.
        if (!s.Bool("memory_check_off"))
        {
            // A null result means no memory problem was found.
            string? memory = MemoryCheck.Problem(ws.Ini);
            if (memory != null)
            {
                int go = Prompt.Choose("Windows may run out of memory", memory, "Cancel", "Don't ask again", "Start anyway");
                if (go <= 0) { return; }
                // "Don't ask again" turns the check off and still starts the game.
                if (go == 1) { s.Set("memory_check_off", true); }
            }
        }
        // StartGame returns null on success, otherwise a message that is shown to the player.
        string? failed = ws.StartGame();
        if (failed != null)
        {
            System.Windows.MessageBox.Show(this, failed, "Could not start the game", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        else if (s.Bool("switch_to_output"))
        {
            Show("output");
        }
    }

    /// <summary>Offers the best settings for this PC. Runs on the first start and can be run again.</summary>
    public void OfferBestSettings(bool firstRun)
    {
        Workspace ws = Workspace.Current;
        // Marked as offered before anything else, so declining or finding no changes still counts
        // as the offer.
        ws.Settings.Set("hardware_offered", true);
        ws.SaveSoon();
        Hardware hw = Hardware.Detect();
        List<Hardware.Change> changes = hw.Recommend(ws.Settings, ws.Ini);
        // With nothing to change, the first-run offer stays silent; a run started from the menu
        // says the settings already fit.
        if (changes.Count == 0)
        {
            if (!firstRun)
            {
                Prompt.Tell("Best settings for this PC", hw.Summary + "\n\nYour settings already suit this PC.");
            }
            return;
        }
        string list = string.Join("\n", changes.Select(c => $"{c.Label}: {c.From} → {c.To}"));
        if (!Prompt.Confirm(firstRun ? "Settings for this PC" : "Best settings for this PC", hw.Summary + "\n\n" + list + "\n\nYou can change any of them later.", "Apply"))
        {
            return;
        }
        foreach (Hardware.Change c in changes)
        {
            // Changes are applied only after the player confirms, and all of them together.
            c.Apply();
        }
        ws.SaveSoon();
        ws.Log("Settings for this PC applied: " + string.Join(", ", changes.Select(c => c.Label.ToLowerInvariant() + " " + c.To)) + ".", LogLevel.Good);
        // Rebuilds the visible page so it shows the new values.
        ReloadPages();
    }

    /// <summary>Rebuilds the current page so settings changed behind its back show up without
    /// leaving the page and coming back.</summary>
    public void ReloadPages()
    {
        LauncherPage? shown = PageFrame.Content as LauncherPage;
        // Every cached page is dropped; only the visible one is built again now, the rest are
        // built when next shown.
        _pages.Clear();
        if (shown == null)
        {
            return;
        }
        // The new instance is the same type as the visible page and goes straight into the cache.
        LauncherPage page = _pages[shown.GetType()] = (LauncherPage)Activator.CreateInstance(shown.GetType())!;
        PageFrame.Navigate(page);
        page.OnShown();
    }

    private void OnGameCrashed(int code, SessionStats session)
    {
        Workspace ws = Workspace.Current;
        // Button 0 closes, 1 copies the report and 2 turns on safe mode for the next start.
        int rc = Prompt.Choose("The game crashed",
            CrashReport.Explain(code) + " It ran for " + SessionStats.Duration(session.Length) + ".\n\nSafe mode starts the next run with the experimental engine options and mods off. "
            + "Copy report puts the details and the end of the log on the clipboard, for a bug report.",
            "Close", "Copy report", "Use safe mode");
        if (rc == 1)
        {
            try
            {
                // Clipboard access can throw, so a failure is logged as a warning instead of
                // escaping the handler.
                System.Windows.Clipboard.SetText(CrashReport.Build(ws.Settings, ws.Ini, code, 150));
                ws.Log("Crash report copied to the clipboard.", LogLevel.Good);
            }
            catch (Exception ex)
            {
                ws.Log("Could not copy the report: " + ex.Message, LogLevel.Warn);
            }
        }
        else if (rc == 2)
        {
            // Only sets the flag; the next start is the one that acts on it.
            ws.Settings.Set("safe_mode_next", true);
            ws.SaveSoon();
            ws.Log("The next start uses safe mode (once).", LogLevel.Step);
        }
    }

    private void UpdatePlayButton()
    {
        bool running = Workspace.Current.Game.Running;
        TitlePlayText.Text = running ? "Stop" : "Play";
        TitlePlayIcon.Symbol = running ? SymbolRegular.Stop24 : SymbolRegular.Play24;
        // Stop is shown in the danger colour and Play in the accent colour.
        TitlePlayIcon.Foreground = (Brush)FindResource(running ? "DangerTextBrush" : "AccentTextFillColorPrimaryBrush");
        TitlePlay.ToolTip = running ? "Stop the game" : "Start the game";
        // Only Play pages already built are told; a Play page built later reads the state when it
        // is created.
        foreach (var page in _pages.Values)
        {
            (page as PlayPage)?.UpdateRunning();
        }
    }

    private void OnLogged(string message, LogLevel level)
    {
        // Each entry gets the local time and the colour of its level.
        _log.Add(new LogItem { Time = DateTime.Now.ToString("HH:mm:ss"), Message = message, Color = BrushFor(level) });
        LogCount.Text = $"{_log.Count} events";
        LogScroller.ScrollToEnd();
        StatusText.Text = message;
        StatusText.ToolTip = message;
        // The zero value of LogLevel shows the idle dot; every other level takes its own colour.
        StatusDot.Fill = level == default ? (Brush)FindResource("StatusDotIdleBrush") : BrushFor(level);
    }

    /// <summary>
    /// Any level without its own case, including the zero value, uses the secondary text brush.
    /// </summary>
    private Brush BrushFor(LogLevel level) => (Brush)FindResource(level switch
    {
        LogLevel.Good => "GoodTextBrush",
        LogLevel.Bad => "DangerTextBrush",
        LogLevel.Warn => "WarningTextBrush",
        LogLevel.Step => "AccentTextFillColorPrimaryBrush",
        _ => "TextFillColorSecondaryBrush",
    });

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Empties the list and puts the status bar back to Ready with the idle dot.
        _log.Clear();
        LogCount.Text = "";
        StatusText.Text = "Ready";
        StatusText.ToolTip = null;
        StatusDot.Fill = (Brush)FindResource("StatusDotIdleBrush");
    }

    private void ToggleLog_Click(object sender, RoutedEventArgs e) => ToggleLog();
    private void StatusBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => ToggleLog();
    private void ToggleLog()
    {
        // Both the toggle button and a click on the status bar flip the panel; when it opens it
        // scrolls to the newest entry.
        _logExpanded = !_logExpanded;
        LogPanel.Visibility = _logExpanded ? Visibility.Visible : Visibility.Collapsed;
        if (_logExpanded)
        {
            LogScroller.ScrollToEnd();
        }
    }
    #endregion
}
