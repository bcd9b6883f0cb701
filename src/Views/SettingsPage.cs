/*
 * Builds the launcher's settings screen in the constructor, one group after another, binding each
 * row or card to a key in the settings store S; most changes are saved through Ws.SaveSoon.
 * ShowAppearance and ShowMethod show or hide dependent rows as the theme, background and launch
 * method change. Refresh and UpdateUpdates rewrite hint texts, and they run again when Ws raises
 * PortChanged or UpdateStateChanged. OnShown refreshes these and loads the release list, with a
 * flag that keeps two loads from overlapping. A layout change, a settings import or a rebuild
 * saves at once and then restarts the launcher or hands over to a separate builder process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BloodborneLauncher.Core;
using WpfApp = System.Windows.Application;

namespace BloodborneLauncher.Views;

/// <summary>
/// Every setting the launcher keeps, and the actions it offers: appearance, the engine
/// folder, how the game starts, diagnostics, shared settings and updates.
/// </summary>
public sealed class SettingsPage : LauncherPage
{
    /// <summary>
    /// Holds the custom command and arguments rows, so ShowMethod can hide them together unless the
    /// chosen launch method is a custom one.
    /// </summary>
    private readonly StackPanel _customRows = new();
    /// <summary>
    /// Filled through Card's out parameter in the constructor; Refresh writes the engine folder, or
    /// the advice for finding it, into it.
    /// </summary>
    private readonly TextBlock _portHint;
    /// <summary>
    /// Receives BuildStatus's text on every Refresh, even when the Build card is not added to the
    /// page.
    /// </summary>
    private readonly TextBlock _buildHint;
    /// <summary>
    /// Rewritten by UpdateUpdates each time the update state changes.
    /// </summary>
    private readonly TextBlock _updateHint;
    /// <summary>
    /// Visible only while Ws.Update holds an available update.
    /// </summary>
    private readonly Wpf.Ui.Controls.Button _updateNow;

    /// <summary>
    /// Each item's Tag carries its Updater.Release, which both the Install button's enabling and
    /// InstallChosenVersionAsync read back.
    /// </summary>
    private readonly ComboBox _versions = new() { Width = 300, VerticalAlignment = VerticalAlignment.Center };
    private readonly Wpf.Ui.Controls.Button _installVersion;
    private readonly TextBlock _versionHint;
    /// <summary>
    /// Null until the first successful load, and again after a failed one; a non-null list makes
    /// LoadVersionsAsync return early unless forced.
    /// </summary>
    private IReadOnlyList<Updater.Release>? _releases;
    /// <summary>
    /// Set for the whole of a load, so a second call made while one is awaiting returns at once.
    /// </summary>
    private bool _versionsLoading;
    /// <summary>
    /// Assigned through Card's out parameter when the Picture card is built, before ShowAppearance
    /// first runs at the end of the Appearance group.
    /// </summary>
    private TextBlock _pictureHint = null!;
    /// <summary>
    /// Container passed to Add with the theme colour card and then placed in Body, so
    /// ShowAppearance can hide the card by collapsing it.
    /// </summary>
    private readonly StackPanel _themeColour = new();
    private readonly StackPanel _picture = new();

    public SettingsPage()
        : base("Settings", "The Bloodborne PC engine, how the game is started, and keeping this launcher up to date.")
    {
        // Appearance first. Classic draws its own solid panes, so the background row says so.
        Group("Appearance");
        // Declared before it is assigned so the selection handler can capture it and put the old
        // choice back; reverting keeps that handler from prompting a second time.
        FrameworkElement? layout = null;
        bool reverting = false;
        layout = ComboRow(Wpf.Ui.Controls.SymbolRegular.StackSparkle24, "Layout",
            "Modern: tabs and compact rows. Classic: the sidebar and one card per setting",
            new Choice[] { new Choice("Modern", "modern", null), new Choice("Classic", "classic", null) },
            () => S.Str("ui_layout") == "classic" ? "classic" : "modern", v => S.Set("ui_layout", v),
            null, 240, () =>
            {
                // Declining restores the button, so the setting and the screen do not disagree.
                if (!reverting && !RestartForLayout())
                {
                    // Set before reselecting, because changing a ComboBox's SelectedIndex raises
                    // its selection event, which can run this handler again.
                    reverting = true;
                    // SettingRow.Classic is the layout the running window was built with. For
                    // example, running Modern, picking Classic and declining stores "modern" again
                    // and selects index 0.
                    string now = SettingRow.Classic ? "classic" : "modern";
                    S.Set("ui_layout", now);
                    // Saved at once, so the file holds the layout that is actually on screen.
                    Ws.SaveNow();
                    int idx = now == "classic" ? 1 : 0;
                    // ComboRow may return either control, so both are handled; Select with raise:
                    // false changes the Segmented control without raising its event.
                    if (layout is Segmented sg) sg.Select(idx, raise: false);
                    else if (layout is ComboBox cb) cb.SelectedIndex = idx;
                    reverting = false;
                }
            });
        // Picking a theme re-evaluates whether the custom colour card shows, then repaints the
        // window.
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.PaintBrush24, "Theme",
            "The accent colour, and a faint tint of it in the launcher's surfaces",
            LauncherTheme.Themes, "ui_theme",
            onSelected: () => { ShowAppearance(); MainWindow.Instance?.ApplyTheme(); });

        // A live swatch beside the text box.
        var swatch = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference, so the swatch's outline follows the current theme's brush.
        swatch.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        var colour = new Wpf.Ui.Controls.TextBox
        {
            Text = S.Str("ui_theme_colour"), PlaceholderText = "#C41E3A",
            PlaceholderEnabled = true, Width = 120, VerticalAlignment = VerticalAlignment.Center,
        };
        // Paints the swatch with the parsed colour, or makes it transparent when the text is not a
        // colour.
        void Swatch()
        {
            swatch.Background = LauncherTheme.ParseColour(colour.Text) is { } c ? new SolidColorBrush(c) : System.Windows.Media.Brushes.Transparent;
        }
        Swatch();
        // The swatch follows every keystroke. The setting, the save and the repaint happen only
        // for text that ParseColour accepts; any other text leaves the stored colour as it was.
        colour.TextChanged += (_, _) =>
        {
            Swatch();
            if (LauncherTheme.ParseColour(colour.Text) is null) return;
            S.Set("ui_theme_colour", colour.Text.Trim());
            Ws.SaveSoon();
            MainWindow.Instance?.ApplyTheme();
        };
        var colourRow = Row(swatch, colour);
        // Ready-made colours shown as dots after the text box; the ! below relies on every one of
        // them parsing.
        string[] presets = ["#C41E3A", "#E0643A", "#D99A2B", "#3FA86B", "#2BB3B3",
            "#4C9DFF", "#8FB8E8", "#8E63D6", "#D65DA8", "#B8B8BE"];
        for (int pi = 0; pi < presets.Length; pi++)
        {
            // Copied into a variable of the loop body so each dot's handler captures its own
            // colour; capturing pi, which the for loop shares across passes, would give every dot
            // the value left after the loop.
            string preset = presets[pi];
            var dot = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(LauncherTheme.ParseColour(preset)!.Value),
                Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = preset,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Sets the text box rather than the setting, so a dot goes through the same
            // TextChanged path as typing.
            dot.MouseLeftButtonUp += (_, _) => colour.Text = preset;
            colourRow.Children.Add(dot);
        }
        // Added into _themeColour, which is appended to Body straight after, so the card sits
        // right under the Theme row.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.Colorize24, "Theme colour",
            "Pick a dot or type a colour as #RRGGBB", colourRow, out _), _themeColour);
        Body.Children.Add(_themeColour);
        // The description is chosen once, from the layout in use when the page is built.
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.Image24, "Background",
            SettingRow.Classic
                ? "Shown in the Modern layout (Classic's panes are solid)"
                : "The picture behind the glass panes",
            new Choice[]
            {
                new Choice("Game artwork", "game", null), new Choice("Your picture", "custom", null),
                new Choice("None", "none", null),
            },
            "ui_background", onSelected: () => { ShowAppearance(); MainWindow.Instance?.ApplyBackdrop(); });
        // The picture's own card, shown only where it is used.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.Image24, "Picture",
            "A PNG, JPG or BMP; it fills the window",
            SmallButton("Choose", Wpf.Ui.Controls.SymbolRegular.FolderOpen24,
                (_, _) => ChoosePicture()), out _pictureHint), _picture);
        // Shown only while the background setting is "custom" (see ShowAppearance).
        Body.Children.Add(_picture);
        // Blur, window-button style and side apply immediately through MainWindow when a choice is
        // picked.
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.Blur24, "Background blur", null,
            new Choice[]
            {
                new Choice("Strong", "strong", null), new Choice("Light", "light", null),
                new Choice("Off", "off", null),
            },
            "ui_background_blur", onSelected: () => MainWindow.Instance?.ApplyBackdrop());
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.WindowApps24, "Window buttons",
            "macOS: the red, yellow and green dots. Windows: – □ ✕",
            new Choice[] { new Choice("macOS", "mac", null), new Choice("Windows", "windows", null) },
            "ui_window_buttons", onSelected: () => MainWindow.Instance?.ApplyWindowButtons());
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.AlignLeft24, "Window buttons side", null,
            new Choice[]
            {
                new Choice("Usual", "usual", "macOS on the left, Windows on the right"),
                new Choice("Left", "left", null), new Choice("Right", "right", null),
            },
            "ui_window_buttons_side", onSelected: () => MainWindow.Instance?.ApplyWindowButtons());
        // Sets the starting visibility of the two optional cards and the picture hint from the
        // stored settings.
        ShowAppearance();

        // The engine's own folder.
        Group("Bloodborne PC");
        // The description starts empty; Refresh fills the card's hint with the folder in use or
        // with advice.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.Folder24, "Engine folder", "", Row(
            SmallButton("Browse", Wpf.Ui.Controls.SymbolRegular.FolderOpen24, (_, _) => ChoosePort()),
            IconButton(Wpf.Ui.Controls.SymbolRegular.Open24, "Open in Explorer",
                (_, _) => Paths.OpenFolder(Paths.PortDir)),
            IconButton(Wpf.Ui.Controls.SymbolRegular.ArrowReset24, "Detect automatically", (_, _) =>
            {
                // Clears the stored folder, asks Ws to resolve the engine folder again, saves soon
                // and shows the result.
                S.Set("port_dir", "");
                Ws.ResolvePort();
                Ws.SaveSoon();
                Refresh();
            })), out _portHint), null);

        Group("Launch");
        // A change shows or hides the custom command rows and is saved soon.
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.PlayCircle24, "Start the game with", null,
            Choices.LaunchMethods, "launch_method",
            onSelected: () => { ShowMethod(); Ws.SaveSoon(); });
        // Both text rows are placed in _customRows rather than directly in Body, and the container
        // is appended afterwards.
        TextRow(Wpf.Ui.Controls.SymbolRegular.CodeBlock24, "Command",
            "A program to run instead of Bloodborne.exe --run, with the settings as environment variables",
            "C:\\path\\to\\game.exe", () => S.Str("custom_command"), v => S.Set("custom_command", v), _customRows, 380);
        TextRow(Wpf.Ui.Controls.SymbolRegular.Options24, "Arguments", null, "Optional",
            () => S.Str("custom_args"), v => S.Set("custom_args", v), _customRows, 380);
        Body.Children.Add(_customRows);

        // Speed
        Group("Performance");
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.Speedometer24, "Two-stage GPU pipeline",
            "20–30% faster; turn off if the game is unstable", Choices.DrawPipe, "draw_pipe");
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.Database24, "CPU reads of GPU data", "Relaxed is the default",
            Choices.Readbacks, "readbacks");
        SettingToggle(Wpf.Ui.Controls.SymbolRegular.MusicNote124, "Sound threads first",
            "For CPUs with many slower cores (older Xeons and similar): the game's sound runs " +
            "before its other threads, against late or stuttering sound. Off by default",
            "audio_priority");
        SettingCombo(Wpf.Ui.Controls.SymbolRegular.MusicNote124, "Sound output",
            "If the sound jitters or crackles, try DirectSound. The larger buffer is steadier " +
            "but the sound comes a little later", Choices.SoundOutput, "sound_output");

        Group("Diagnostics");
        // For these diagnostic toggles the description names the BB_ environment variable that the
        // option stands for.
        SettingToggle(Wpf.Ui.Controls.SymbolRegular.DataLine24, "Frame statistics in the log",
            "BB_FRAME_STATS", "frame_stats");
        SettingToggle(Wpf.Ui.Controls.SymbolRegular.Sparkle24, "FSR 4 profile in the log",
            "BB_FSR4_PROFILE", "fsr_profile");
        SettingToggle(Wpf.Ui.Controls.SymbolRegular.MusicNote124, "Audio statistics in the log",
            "BB_AUDIO_STATS", "audio_stats");
        SettingToggle(Wpf.Ui.Controls.SymbolRegular.Gauge24, "Loading profile in the log",
            "BB_SAMPLE_THREADS: where the game's main, render and file threads spend their " +
            "time, every 5 seconds. For slow loading; costs a little speed", "load_profile");
        SettingToggle(Wpf.Ui.Controls.SymbolRegular.Timer24, "Render stage timings in the log",
            "BB_SECTIONS: where each frame's CPU time goes (with frame statistics). It " +
            "costs FPS, so it applies to the next game only", "section_stats");
        // The value is trimmed before it is stored.
        TextRow(Wpf.Ui.Controls.SymbolRegular.CodeBlock24, "Extra variables",
            "NAME=value pairs separated by spaces, passed to the game", "BB_EXAMPLE=1",
            () => S.Str("extra_env"), v => S.Set("extra_env", v.Trim()), width: 300);

        // The folders
        Group("Files");
        // Each file card shows the file's full path as its description, and its button opens the
        // folder that holds it.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.TextEditStyle24, "Launcher settings", Paths.ConfigFile, IconButton(Wpf.Ui.Controls.SymbolRegular.Open24,
                "Open in Explorer", (_, _) => Paths.OpenFolder(Paths.ConfigDir)), out _));
        // The ini's folder is derived from its path, since Paths exposes only the file here.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.TextEditStyle24, "Port settings (bbport.ini)", Paths.IniPath, IconButton(Wpf.Ui.Controls.SymbolRegular.Open24,
                "Open in Explorer", (_, _) => Paths.OpenFolder(Path.GetDirectoryName(Paths.IniPath))), out _));
        // The Clear button goes through ClearShaderCache, which refuses while the game process
        // exists.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.DatabaseSettings24, "Shader cache",
            "The game's compiled shaders, kept between starts (a new engine version clears them " +
            "itself). Clear them if something draws wrong in every save, such as missing skin or " +
            "hair; the next start compiles them again and stutters for a while",
            SmallButton("Clear", Wpf.Ui.Controls.SymbolRegular.DatabaseSettings24,
                (_, _) => ClearShaderCache()), out _));

        // Share settings: codes and files.
        Group("Share settings");
        // Both buttons export the same snapshot, SharedSettings.Take of the ini and the launcher
        // settings: as a pasteable code or as a file.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.ArrowImport24, "Share your settings",
            "Graphics, effects, camera, controls, cheats and engine options, as a code to paste in " +
            "Discord or a file. Not included: display and HDR, the online account, folders and " +
            "languages", Row(
            SmallButton("Copy code", Wpf.Ui.Controls.SymbolRegular.Copy24, (_, _) => CopySettingsCode()),
            SmallButton("Save as file", Wpf.Ui.Controls.SymbolRegular.Save24, (_, _) => SaveSettingsFile())),
            out _));
        // Both import routes end in OfferSettings, which shows the changes and asks before
        // anything is written.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.ArrowExport24, "Import settings",
            "Someone's code or file. You see what changes before anything is applied", Row(
            SmallButton("Paste code", Wpf.Ui.Controls.SymbolRegular.Clipboard24,
                (_, _) => ImportSettingsCode()),
            SmallButton("Open file", Wpf.Ui.Controls.SymbolRegular.FolderOpen24, (_, _) => ImportSettingsFile())),
            out _));

        // Community
        Group("Community");
        // UseShellExecute hands the address to the system's default handler.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.Chat24, "Discord", "Help, news, co-op partners and beta feedback",
            SmallButton("Join", Wpf.Ui.Controls.SymbolRegular.Open24, (_, _) => Process.Start(
                new ProcessStartInfo("https://discord.gg/examplecode") { UseShellExecute = true })), out _));

        Group("Updates");
        // Installs the update that Ws found; the button is hidden by UpdateUpdates whenever there
        // is none.
        _updateNow = SmallButton("Update now", Wpf.Ui.Controls.SymbolRegular.ArrowDownload24,
            async (_, _) => await MainWindow.Instance.InstallUpdateAsync(),
            Wpf.Ui.Controls.ControlAppearance.Primary);
        // The card's hint starts empty and is written by UpdateUpdates.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.ArrowDownload24, "Launcher updates", "", Row(
            SmallButton("Check now", Wpf.Ui.Controls.SymbolRegular.ArrowSync24,
                async (_, _) => await Ws.CheckForUpdatesAsync()),
            _updateNow,
            IconButton(Wpf.Ui.Controls.SymbolRegular.Open24, "Open the releases page", (_, _) =>
                Process.Start(new ProcessStartInfo(Updater.ReleasesPage) { UseShellExecute = true }))), out _updateHint));

        // The current value is worked out from Updater.BetaChannel rather than read straight from
        // the stored key.
        ComboRow(Wpf.Ui.Controls.SymbolRegular.BranchFork24, "Update channel",
            "Stable: releases that have been tested. Beta: every change as soon as it is done, " +
            "before it is tested",
            new Choice[] { new Choice("Stable", "stable", null), new Choice("Beta", "beta", null) },
            () => Updater.BetaChannel(S) ? "beta" : "stable",
            v =>
            {
                // Picking the channel already in force does nothing, so no save, log entry or
                // update check happens.
                string old = Updater.BetaChannel(S) ? "beta" : "stable";
                if (v == old) return;
                S.Set("update_channel", v);
                Ws.SaveSoon();
                Ws.Log(v == "beta"
                    ? "Update channel: beta."
                    : "Update channel: stable.", LogLevel.Step);
                // A quiet check after a switch; the task is deliberately not awaited and the
                // setter returns at once.
                _ = Ws.CheckForUpdatesAsync(explicitCheck: false);
            });

        SettingToggle(Wpf.Ui.Controls.SymbolRegular.ShieldCheckmark24, "Check for updates at start",
            "Looks at github.com/Elnezo/BloodBorneButPc/releases", "check_updates");

        // Any release, newest first: install one of them to move the launcher to that
        // version, by hand rather than as the Update prompt does. Nothing else is touched.
        _installVersion = SmallButton("Install", Wpf.Ui.Controls.SymbolRegular.ArrowDownload24,
            async (_, _) => await InstallChosenVersionAsync());
        // Stays disabled until a release other than the installed one is selected.
        _installVersion.IsEnabled = false;
        // Enabled only for an item carrying a Release that is not the current one, so the
        // "Loading…" placeholder and the installed version never enable it.
        _versions.SelectionChanged += (_, _) =>
            _installVersion.IsEnabled = _versions.SelectedItem is ComboBoxItem it
                && it.Tag is Updater.Release r && !r.IsCurrent;
        // The card's hint starts as the running version until LoadVersionsAsync replaces it.
        Add(Card(Wpf.Ui.Controls.SymbolRegular.History24, "Version",
            "Every published release, stable and beta, newest first. Install any of them, older ones " +
            "too, to go back if a version gives you trouble. Your settings, saves, mods and profiles stay",
            Row(_versions, _installVersion,
                IconButton(Wpf.Ui.Controls.SymbolRegular.ArrowSync24, "Reload the list",
                    async (_, _) => await LoadVersionsAsync(force: true))), out _versionHint));
        SetHint(_versionHint, "You have " + Updater.CurrentLabel);

        // Subscribed for the page's lifetime; the direct call shows the state as it is now.
        Ws.UpdateStateChanged += UpdateUpdates;
        UpdateUpdates();

        // The card is always built so _buildHint exists for Refresh, but it joins the page only in
        // a source checkout.
        var build = Card(Wpf.Ui.Controls.SymbolRegular.ArrowClockwise24, "Build", "", Row(
            SmallButton("Rebuild", Wpf.Ui.Controls.SymbolRegular.ArrowSync24, (_, _) => Rebuild(false)),
            SmallButton("Force rebuild", Wpf.Ui.Controls.SymbolRegular.ArrowRepeatAll24, (_, _) => Rebuild(true))), out _buildHint);
        // A source checkout only: a built copy has no sources to rebuild from.
        if (Paths.SourceRoot != null)
        {
            Group("Build from source");
            Add(build);
        }

        // A new engine folder from anywhere in the launcher rewrites this page's hints.
        Ws.PortChanged += Refresh;
    }

    /// <summary>
    /// Each visit refreshes the hints and custom rows; the version list is fetched on the first
    /// visit and after a failed load, since otherwise _releases is kept.
    /// </summary>
    public override void OnShown()
    {
        Refresh();
        ShowMethod();
        _ = LoadVersionsAsync(force: false);
    }

    /// <summary>The full list of releases: stable and beta both, newest first.</summary>
    private async Task LoadVersionsAsync(bool force)
    {
        // For example, a second OnShown while the first fetch is pending returns here, and so does
        // a later OnShown once a list is held, unless force is true.
        if (_versionsLoading || (_releases != null && !force)) return;
        _versionsLoading = true;
        _versions.IsEnabled = false;
        _installVersion.IsEnabled = false;
        // The list is disabled and shows one placeholder item while the fetch runs.
        _versions.Items.Clear();
        _versions.Items.Add(new ComboBoxItem { Content = "Loading…" });
        _versions.SelectedIndex = 0;
        try
        {
            // Any exception from the fetch goes to the catch below, which clears the list.
            _releases = await Updater.AllAsync();
            _versions.Items.Clear();

            ComboBoxItem? current = null;
            foreach (var r in _releases)
            {
                // For example, a release with Beta 0 that is installed reads as its label, then "
                // · stable", then "  (installed)"; a beta release gets neither of the first two
                // suffixes.
                string tag = Updater.Label(r.Version, r.Beta) + (r.Beta > 0 ? "" : "  · stable")
                    + (r.IsCurrent ? "  (installed)" : "");
                var item = new ComboBoxItem { Content = tag, Tag = r };
                _versions.Items.Add(item);
                if (r.IsCurrent) current = item;
            }
            // The installed build when the launcher knows it was installed from a release;
            // the newest otherwise.
            _versions.SelectedItem = current ?? (_versions.Items.Count > 0 ? _versions.Items[0] : null);
            // An empty result leaves the box disabled.
            _versions.IsEnabled = _versions.Items.Count > 0;
            SetHint(_versionHint, _releases.Count == 0
                ? "You have " + Updater.CurrentLabel + "; no release is published yet"
                : $"You have {Updater.CurrentLabel}. {_releases.Count} versions to choose from");
        }
        catch (Exception ex)
        {
            // Cleared so the next OnShown tries again; the box stays disabled because IsEnabled is
            // only restored on success.
            _releases = null;
            _versions.Items.Clear();
            SetHint(_versionHint, "You have " + Updater.CurrentLabel
                + ". The list could not be loaded: " + ex.GetBaseException().Message);
        }
        finally
        {
            // Released whatever the outcome, so Reload and the next visit can load again.
            _versionsLoading = false;
        }
    }

    private async Task InstallChosenVersionAsync()
    {
        // The placeholder, or nothing selected, carries no Release tag, so the method returns
        // without installing.
        if (_versions.SelectedItem is not ComboBoxItem { Tag: Updater.Release r }) return;
        await MainWindow.Instance.InstallVersionAsync(r);
    }

    private void Refresh()
    {
        // When the folder holds an engine, the hint shows its path, adds a note when it equals the
        // detected folder, and explains what the folder is; otherwise it says where the engine is
        // normally found.
        SetHint(_portHint, Paths.IsPortDir(Paths.PortDir)
            ? Paths.PortDir
              + (Paths.DetectPortDir() == Paths.PortDir ? "  ·  the package this launcher is in" : "")
              + "\nThe engine that runs your game: out\\bb-probe.exe, its scripts and Python. " +
                "Your game files stay where they are"
            : "Not found. It is normally the folder this launcher is in (with bin\\bb-probe.exe and run.py)");
        SetHint(_buildHint, BuildStatus());
    }

    /// <summary>
    /// Reads Ws's update state and sets both the Update now button and the hint text.
    /// </summary>
    private void UpdateUpdates()
    {
        var u = Ws.Update;
        var l = Ws.Latest;
        _updateNow.Visibility = u != null ? Visibility.Visible : Visibility.Collapsed;
        // Cases in order: an update is offered; no check has run yet; a check found no release at
        // all; or the running version is the latest, shown with the latest release's tag.
        SetHint(_updateHint, u != null
            ? u.Name + " is available (you have " + Updater.CurrentLabel + ")"
              + (u.IsNewerThan(Updater.Current, Updater.CurrentBeta) ? "" : ": back to stable")
            : !Ws.CheckedAt.HasValue ? "You have " + Updater.CurrentLabel
            : l == null ? "You have " + Updater.CurrentLabel + "; no release is published yet"
            : $"You have {Updater.CurrentLabel}, the latest ({l.Tag})");
    }

    /// <summary>
    /// Shows each optional card only while its setting is "custom", and words the picture hint.
    /// </summary>
    private void ShowAppearance()
    {
        _themeColour.Visibility = S.Str("ui_theme") == "custom" ? Visibility.Visible : Visibility.Collapsed;
        _picture.Visibility = S.Str("ui_background") == "custom" ? Visibility.Visible : Visibility.Collapsed;
        string image = S.Str("ui_background_image");
        // Three cases: no picture stored, a stored picture that exists (its path is shown), or a
        // stored path that is missing, in which case the game artwork is named as what shows.
        SetHint(_pictureHint, image.Length == 0
            ? "None chosen yet: the game artwork shows"
            : File.Exists(image) ? image : image + " is missing: the game artwork shows");
    }

    /// <summary>
    /// The chosen path is stored as it is; the picture itself is not checked here, and
    /// ShowAppearance later reports it if the file has gone.
    /// </summary>
    private void ChoosePicture()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Background picture",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
        };
        // A cancelled or closed dialog leaves everything unchanged.
        if (d.ShowDialog() != true) return;
        S.Set("ui_background_image", d.FileName);
        Ws.SaveSoon();
        ShowAppearance();
        // Null-conditional, so nothing is applied when no main window instance exists.
        MainWindow.Instance?.ApplyBackdrop();
    }

    /// <summary>The launcher is restarted to change its layout rather than switched live.</summary>
    private static bool RestartForLayout()
    {
        // False when the user declines, which sends the layout handler into its revert; true only
        // after Restart has been called.
        if (!Prompt.Confirm("Switch layout", "The launcher restarts to change its layout.", "Restart now"))
            return false;
        // Restart begins shutting down the application, so nothing after it in the caller should
        // depend on the page.
        Restart();
        return true;
    }

    /// <summary>Close and reopen the launcher: applying a setting that is only read once.</summary>
    private static void Restart()
    {
        // Saved at once, before the new process starts and might read the settings file.
        Ws.SaveNow();
        // The new copy starts only when the executable path is known; the running one shuts down
        // either way.
        string? exe = Environment.ProcessPath;
        if (exe != null)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        WpfApp.Current.Shutdown();
    }

    /// <summary>The game's compiled shaders. Nothing to do while the game runs, which is the
    /// one process holding the directory open.</summary>
    private static void ClearShaderCache()
    {
        // Any process named bb-probe counts as the game here, whether or not it came from this
        // launcher.
        if (Process.GetProcessesByName("bb-probe").Length > 0)
        {
            Prompt.Tell("Shader cache", "Close the game first: it is using the cache.");
            return;
        }
        // The cache folder under the engine folder's user directory; a missing folder is not an
        // error and is logged as cleared.
        string dir = Path.Combine(Paths.PortDir, "user", "cache");
        int failed = 0;
        if (Directory.Exists(dir))
        {
            // The directory stays; only its contents go.
            foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                // The engine's own settings dump, not the cache.
                if (entry.Name == "engine.txt") continue;
                try
                {
                    // Subfolders go recursively; an entry that cannot be deleted is counted and
                    // the loop goes on with the rest.
                    if (entry is DirectoryInfo sub) sub.Delete(true);
                    else entry.Delete();
                }
                catch (Exception) { failed++; }
            }
        }
        // For example, 2 locked entries give a warning naming the count and the folder instead of
        // the success line.
        Ws.Log(failed == 0
            ? "Shader cache cleared: the next start compiles the shaders again."
            : $"Shader cache: {failed} entries could not be removed ({dir}).",
            failed == 0 ? LogLevel.Good : LogLevel.Warn);
    }

    // -- Import and export ------------------------------------------------------------

    private void CopySettingsCode()
    {
        // Takes the shareable snapshot of the port ini and the launcher settings, encodes it as a
        // code and puts it on the clipboard.
        var code = SharedSettings.ToCode(SharedSettings.Take(Ini, S));
        Clipboard.SetText(code);
        Ws.Log("Settings code copied. Paste it in Discord; others import it in Settings › Share settings.",
            LogLevel.Good);
        Prompt.Tell("Settings code copied", "Paste it in Discord or anywhere else. Others use Import settings › Paste code.");
    }

    private void SaveSettingsFile()
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save settings",
            FileName = "Bloodborne PC settings.json",
            Filter = "Settings|*.json",
        };
        // Nothing is written when the dialog is cancelled.
        if (d.ShowDialog() != true) return;
        try
        {
            // A write failure is logged as an error rather than shown in a dialog.
            File.WriteAllText(d.FileName, SharedSettings.ToJson(SharedSettings.Take(Ini, S), true));
            Ws.Log("Settings saved: " + d.FileName, LogLevel.Good);
        }
        catch (Exception ex)
        {
            Ws.Log("Could not save the settings: " + ex.Message, LogLevel.Bad);
        }
    }

    private void ImportSettingsCode()
    {
        // The field is prefilled only when the clipboard text contains the code prefix, in any
        // letter case; anything else starts empty.
        string clip = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        var values = Prompt.Ask("Import settings", "Paste the code someone shared (it starts with BBPC1:).", new[] {
            new Prompt.Field("Code", clip.Contains("BBPC1:", StringComparison.OrdinalIgnoreCase) ? clip.Trim() : "", "BBPC1:…", true),
        });
        // Nothing happens when the prompt gives back no values or a blank code.
        if (values is null || values[0].Trim().Length == 0) return;
        OfferSettings(values[0]);
    }

    private void ImportSettingsFile()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import settings",
            Filter = "Settings|*.json;*.txt|All files|*.*",
        };
        if (d.ShowDialog() != true) return;
        try
        {
            // Files over 256 KiB are turned away before reading, through the same FormatException
            // path that reports parse errors.
            if (new FileInfo(d.FileName).Length > 256 * 1024)
                throw new FormatException("That file is far too large to be shared settings.");
            OfferSettings(File.ReadAllText(d.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Prompt.Tell("Could not import", ex.Message);
        }
    }

    private void OfferSettings(string text)
    {
        // Refused while the game runs, before the text is even parsed.
        if (Ws.Game.Running)
        {
            Prompt.Tell("Close the game first", "The game changes these settings too while it runs.");
            return;
        }
        SharedSettings.Snapshot incoming;
        // A code or file that cannot be parsed is reported, and nothing is changed.
        try { incoming = SharedSettings.Parse(text); }
        catch (FormatException ex) { Prompt.Tell("Could not import", ex.Message); return; }

        // A friend's cheats and button layout are theirs, not a setting to adopt silently.
        var keepable = new HashSet<SharedSettings.Part>
        {
            SharedSettings.Part.Settings, SharedSettings.Part.Controls, SharedSettings.Part.Cheats,
        };
        // Only the three parts in keepable are compared; differences anywhere else never appear
        // and are never applied.
        var changes = SharedSettings.Changes(incoming, Ini, S, keepable);
        if (changes.Count == 0)
        {
            Prompt.Tell("Nothing to change", "These settings are the same as yours.");
            return;
        }
        // Counts per part, for the summary and for deciding which prompt to show.
        int gfx = changes.Count(c => c.Part == SharedSettings.Part.Settings);
        int pad = changes.Count(c => c.Part == SharedSettings.Part.Controls);
        int chs = changes.Count(c => c.Part == SharedSettings.Part.Cheats);
        // Parts with no changes are left out, e.g. 5 graphics and 2 cheat changes give "5 graphics
        // and engine, 2 cheats".
        string counts = string.Join(", ", new[]
        {
            gfx > 0 ? $"{gfx} graphics and engine" : null,
            pad > 0 ? $"{pad} controls" : null,
            chs > 0 ? $"{chs} cheats" : null,
        }.Where(p => p != null));
        // At most 12 changes are listed; for 15 the list ends with "…and 3 more".
        string list = string.Join("\n", changes.Take(12).Select(SharedSettings.Describe))
            + (changes.Count > 12 ? $"\n…and {changes.Count - 12} more" : "");
        string question = $"From {incoming.From}: {changes.Count} changes ({counts}).\n\n{list}\n\n"
            + "Your current settings are saved first. The launcher restarts to show the new ones.";

        HashSet<SharedSettings.Part> apply;
        // The three-way choice appears only when graphics changes come together with control or
        // cheat changes. A choice of 0 or below cancels, 2 applies every part, and any other
        // choice applies graphics and engine settings only.
        if (gfx > 0 && pad + chs > 0)
        {
            int choice = Prompt.Choose("Import settings", question,
                "Cancel", "Keep my controls and cheats", "Import all");
            if (choice <= 0) return;
            apply = choice == 2 ? keepable : new() { SharedSettings.Part.Settings };
        }
        else
        {
            // With only one kind of change there is nothing to keep back, so a plain confirm
            // applies every part.
            if (!Prompt.Confirm("Import settings", question, "Import")) return;
            apply = keepable;
        }

        try
        {
            // The way back: your settings as they were, on disk.
            string backup = Path.Combine(Paths.ConfigDir, "settings-before-import.json");
            // Written before Apply, and overwritten by each import; a failed write stops the
            // import before anything changes.
            File.WriteAllText(backup, SharedSettings.ToJson(SharedSettings.Take(Ini, S), true));
            SharedSettings.Apply(incoming, Ini, S, apply);
            Ws.Log($"Imported settings from {incoming.From}. Your previous ones: {backup} (Import settings › Open file).", LogLevel.Good);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Prompt.Tell("Could not import", ex.Message);
            return;
        }
        // Reached only after a successful apply; restarting makes the launcher read the new
        // settings.
        Restart();
    }

    private void ShowMethod()
    {
        // GameRunner.Custom decides from the stored settings whether the custom command rows
        // apply.
        _customRows.Visibility = GameRunner.Custom(S) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChoosePort()
    {
        var folder = PickFolder("Engine folder (with run.py and bin\\bb-probe.exe)", Paths.PortDir);
        // A cancelled picker leaves the stored folder unchanged.
        if (folder == null) return;
        // A folder that fails Paths.IsPortDir is refused with a warning, and the setting is not
        // touched.
        if (!Paths.IsPortDir(folder))
        {
            MessageBox.Show(WpfApp.Current.MainWindow,
                            "That folder has no run.py with Bloodborne.exe or bin\\bb-probe.exe.",
                            "Engine folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Stored, then resolved, saved soon and shown, the same order as the reset button uses.
        S.Set("port_dir", folder);
        Ws.ResolvePort();
        Ws.SaveSoon();
        Refresh();
    }

    private static string? BuilderPath()
    {
        // Published: the separate Build Launcher.exe beside this one.
        string sibling = Path.Combine(AppContext.BaseDirectory, "Build Launcher.exe");
        // The copy beside the running executable wins; the source checkout's app folder is tried
        // only when it is absent.
        if (File.Exists(sibling)) return sibling;
        // In a source checkout: the one in the app folder.
        string? root = Paths.SourceRoot;
        if (root != null)
        {
            string dev = Path.Combine(BloodborneLauncher.Build.SourceStamp.AppDirOf(root), "Build Launcher.exe");
            if (File.Exists(dev)) return dev;
        }
        // Null when neither place has it, which Rebuild reports to the user.
        return null;
    }

    /// <summary>What the fingerprints say about the copy that is running, and whether the
    /// sources have moved on from it.</summary>
    private static string BuildStatus()
    {
        // The assembly version, shown with three parts in both cases below.
        var v = typeof(SettingsPage).Assembly.GetName().Version;
        string? root = Paths.SourceRoot;
        if (root == null)
            return "Version " + v?.ToString(3) + ". The sources (launcher/windows) are not next to this copy, so it cannot rebuild itself.";

        var stamp = BloodborneLauncher.Build.SourceStamp.Read(BloodborneLauncher.Build.SourceStamp.AppDirOf(root));
        string current = BloodborneLauncher.Build.SourceStamp.Compute(root, "BloodborneLauncher");
        // Compares the fingerprint recorded for the build with one computed from the sources now;
        // any difference means the sources changed.
        string state = stamp.Launcher == current ? "Up to date with the sources"
                                          : "The sources changed since this build: rebuild to pick the changes up";
        // A default build time means none was recorded, and that part of the text is left out.
        string built = stamp.Built != default ? $" · built {stamp.Built.ToLocalTime():yyyy-MM-dd HH:mm}" : "";
        return $"Version {v?.ToString(3)}{built}. {state}.";
    }

    private void Rebuild(bool force)
    {
        // Checked before anything else, so a missing builder leaves the launcher running.
        string? builder = BuilderPath();
        if (builder == null)
        {
            MessageBox.Show(WpfApp.Current.MainWindow, "Build Launcher.exe was not found next to the launcher.",
                            "Rebuild", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The launcher is about to close: not while a game runs.
        if (Ws.Game.Running)
        {
            MessageBox.Show(WpfApp.Current.MainWindow, "Stop the game before rebuilding the launcher.",
                            "Rebuild", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Saved first because the launcher shuts down right after starting the builder.
        Ws.SaveNow();
        // Passes the launcher's own process id, e.g. "--wait-pid 4120", and adds " --force" for a
        // forced rebuild.
        string args = $"--wait-pid {Environment.ProcessId}" + (force ? " --force" : "");
        Process.Start(new ProcessStartInfo(builder, args) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(builder) });
        WpfApp.Current.Shutdown();
    }
}
