/*
 * Builds a page that shows trophy completion from Ws.Trophies, lists every entry of
 * TrophyTracker.All with an all, earned or locked filter, and edits the in-game notification
 * settings. The constructor lays out the controls once and keeps references to the text blocks,
 * bars and panels whose contents change. Refresh then rewrites those values and rebuilds the grade
 * summary and the trophy list from scratch. Refresh runs when the page is shown, when the filter
 * changes, after a reset and on every Ws.TrophiesChanged event. OnShown also decides whether to
 * open a warning that trophies cannot be tracked.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MIcon = Wpf.Ui.Controls.SymbolRegular;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>
/// Trophies: the current completion rate, the list of every trophy, and the
/// settings of the notification shown in game when one unlocks.
/// </summary>
public sealed class TrophiesPage : LauncherPage
{
    /// <summary>
    /// These are assigned once in the constructor, the part labels and bars through Part's out
    /// parameters, and their values are overwritten on each Refresh.
    /// </summary>
    private readonly TextBlock _percent, _count, _points, _baseText, _dlcText;
    private readonly ProgressBar _overall, _base, _dlc;
    /// <summary>
    /// Refresh clears and refills _grades and _list on each call, so children added to them
    /// anywhere else would be lost.
    /// </summary>
    private readonly UniformGrid _grades = new() { Rows = 1, Margin = new Thickness(0, 16, 0, 0) };
    private readonly StackPanel _list = new();
    private readonly InfoBar _support;
    private readonly TextBlock _logHint;
    /// <summary>
    /// Holds the Tag of the selected filter item: "all", "earned" or "locked". Refresh compares
    /// against these exact strings, so a new filter item needs a matching check there.
    /// </summary>
    private string _filter = "all";

    public TrophiesPage() : base("Trophies", "Bloodborne's 40 trophies, your completion rate, and the notification shown in game when one unlocks.")
    {
        // Its open state, title and message are set in OnShown rather than here.
        _support = new InfoBar { IsClosable = false, Severity = InfoBarSeverity.Warning, Margin = new Thickness(0, 14, 0, 0) };
        Body.Children.Add(_support);

        var completion = new Card { Margin = new Thickness(0, 18, 0, 0) };
        var body = new StackPanel();

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        _percent = new TextBlock
        {
            FontSize = 40,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference is looked up dynamically, so the font follows any later change to
        // the MonoFont resource.
        _percent.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        top.Children.Add(_percent);
        var details = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(Text("COMPLETION", "StatLabel"));
        _count = Text("", "RowTitle");
        _points = Text("", "Faint");
        details.Children.Add(_count);
        details.Children.Add(_points);
        Grid.SetColumn(details, 1);
        top.Children.Add(details);
        body.Children.Add(top);

        // The bar ranges from 0 to 1, so Refresh can assign the completion fraction to it
        // directly.
        _overall = Bar(10);
        _overall.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(_overall);

        var parts = new UniformGrid { Rows = 1, Margin = new Thickness(0, 14, 0, 0) };
        // Part returns the label and bar through out parameters, which lets these readonly fields
        // be assigned inside the constructor.
        parts.Children.Add(Part("Bloodborne", out _baseText, out _base));
        parts.Children.Add(Part("The Old Hunters", out _dlcText, out _dlc));
        body.Children.Add(parts);
        body.Children.Add(_grades);

        completion.Content = body;
        Body.Children.Add(completion);

        // The list, with a filter.
        var header = new Grid { Margin = new Thickness(2, 24, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Text("All trophies", "GroupHeader");
        title.Margin = new Thickness(0);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var filter = new ComboBox { Width = 150 };
        foreach (var (name, id) in new[] { ("All", "all"), ("Earned", "earned"), ("Locked", "locked") })
            filter.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        // The first item is selected before the handler is attached, so this does not call Refresh
        // while later fields such as _logHint are still null.
        filter.SelectedIndex = 0;
        filter.SelectionChanged += (_, _) => { _filter = (string)((ComboBoxItem)filter.SelectedItem).Tag; Refresh(); };
        Grid.SetColumn(filter, 1);
        header.Children.Add(filter);
        Body.Children.Add(header);
        Body.Children.Add(_list);

        // Notification settings.
        Group("Notification");
        SettingToggle(MIcon.Alert24, "Show in game", "A small banner in a corner of the game's screen, without taking focus. " +
            "In fullscreen it needs Display › Borderless fullscreen", "trophy_notifications");
        ComboRow(MIcon.Location24, "Position", null, new[]
        {
            new Choice("Top right", "top-right"), new Choice("Top left", "top-left"),
            new Choice("Bottom right", "bottom-right"), new Choice("Bottom left", "bottom-left")
        }, () => S.Str("trophy_position"), v => S.Set("trophy_position", v));
        SettingToggle(MIcon.MusicNote2Play24, "Play a sound", null, "trophy_sound");
        // The slider runs from 0 to 100 in steps of 5. The value is cast to int before it is
        // stored, and ChooseSound reads the same key for its preview.
        SliderRow(MIcon.Speaker224, "Volume", null, 0, 100, 5,
            () => S.Int("trophy_volume"), v => S.Set("trophy_volume", (int)v), "0");
        Add(Card(MIcon.DocumentMusic24, "Sound file", "A .wav of your own; empty uses the built-in chime",
                 Row(SmallButton("Choose…", MIcon.FolderOpen24, (_, _) => ChooseSound()),
                     IconButton(MIcon.ArrowReset24, "Use the built-in chime", (_, _) =>
                     {
                         // Clears the stored sound path, schedules a save and logs the change.
                         // Unlike ChooseSound, it plays no preview.
                         S.Set("trophy_sound_file", "");
                         Ws.SaveSoon();
                         Ws.Log("Trophy sound: built-in chime.", LogLevel.Step);
                     })), out _));
        Add(Card(MIcon.Play24, "Try it", "Shows a sample notification and plays the sound",
                 SmallButton("Test", MIcon.Trophy24, (_, _) => TrophyToast.Announce(TrophyTracker.ById[14])), out _));

        // The hint is left empty here and filled in by Refresh, because it includes the profile
        // name from PlayerProfiles.Current.
        Add(Card(MIcon.Document24, "Trophy log", "", IconButton(MIcon.Open24,
            "Open the saves folder", (_, _) => Paths.OpenFolder(GameEnvironment.UserDir(S))),
            out _logHint));

        Add(Card(MIcon.ArrowCounterclockwise24, "Reset trophy progress",
            "Starts trophies and completion over, for a fresh run. The old log is kept as a backup",
            SmallButton("Reset…", MIcon.ArrowCounterclockwise24, (_, _) => ResetProgress()), out _));

        Ws.TrophiesChanged += Refresh;
    }

    /// <summary>
    /// Asks for confirmation and then calls Ws.Trophies.Reset, which returns a backup path or null.
    /// Success and failure both go to the log rather than to a dialog. The page refreshes either
    /// way, so it shows whatever state the reset left.
    /// </summary>
    private void ResetProgress()
    {
        // With nothing unlocked there is nothing to reset, so the user is told this and no
        // confirmation is asked.
        if (Ws.Trophies.Count == 0)
        {
            Prompt.Tell("Reset trophy progress", "There is no trophy progress to reset.");
            return;
        }

        if (!Prompt.Confirm("Reset trophy progress",
            $"All {Ws.Trophies.Count} unlocked trophies and the completion rate start over. Your saves are not touched, " +
            "and the current trophy log is kept as a backup in the saves folder.", "Reset"))
            return;

        try
        {
            string? backup = Ws.Trophies.Reset();
            // When Reset returns null there is no backup path to report, so the message leaves it
            // out.
            Ws.Log(backup == null ? "Trophy progress reset." : $"Trophy progress reset. Backup: {backup}", LogLevel.Good);
        }
        catch (Exception ex)
        {
            Ws.Log($"Could not reset trophy progress: {ex.Message}", LogLevel.Bad);
        }
        Refresh();
    }

    private static ProgressBar Bar(double height)
    {
        var bar = new ProgressBar { Height = height, Minimum = 0, Maximum = 1 };
        bar.SetResourceReference(ProgressBar.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        return bar;
    }

    /// <summary>
    /// Builds one labelled sub-bar. The name and the count text share a single grid cell, with the
    /// count right-aligned over the name, and a 5-high bar sits below them.
    /// </summary>
    private static StackPanel Part(string name, out TextBlock text, out ProgressBar bar)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        var top = new Grid();
        top.Children.Add(Text(name, "Muted"));
        text = Text("", "Faint");
        text.HorizontalAlignment = HorizontalAlignment.Right;
        top.Children.Add(text);
        panel.Children.Add(top);
        bar = Bar(5);
        bar.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(bar);
        return panel;
    }

    public override void OnShown()
    {
        // A build that does not report trophies at all (its bb-probe.exe
        // swallows the runtime's notifications) cannot be tracked, so that
        // is the one case worth a warning; otherwise the log is trusted.
        string probe = Path.Combine(Paths.BinariesDir, "bb-probe.exe");
        // File.Exists is checked first, so RuntimeReportsTrophies is only called when the probe
        // file is present.
        bool reports = File.Exists(probe) && TrophyTracker.RuntimeReportsTrophies(probe);
        bool logged  = File.Exists(Ws.Trophies.LogPath);
        // The warning opens only when both tests fail. An existing log is enough to hide it, and
        // so is a probe that reports trophies even before any log exists. For example, a missing
        // probe with no log gives reports=false and logged=false, so IsOpen is true.
        _support.IsOpen = !reports && !logged;
        _support.Title = "This build of the game does not report trophies";
        _support.Message = "Its bb-probe.exe accepts unlocks silently, so nothing can be tracked. " +
                           "A build with trophy hooks (for example the Windows release of " +
                           "github.com/sample-dev/bloodborne_pc) writes trophies.log, and the launcher picks it up from there.";
        Refresh();
    }

    private void Refresh()
    {
        var t = Ws.Trophies;
        SetHint(_logHint, "trophies.log in the saves folder of the " +
                          $"{PlayerProfiles.Current(S)} profile: one line per unlock (id and time)");
        // Completion is a fraction from 0 to 1. The format multiplies it by 100 and rounds to a
        // whole number, so 0.375 becomes "38%".
        _percent.Text = $"{t.Completion * 100:0}%";
        _count.Text   = $"{t.Count} of {TrophyTracker.All.Length} trophies";
        _points.Text  = $"{t.EarnedPoints} of {t.TotalPoints} points (weighted by grade, as on PlayStation)";
        _overall.Value = t.Completion;
        (int b, int bt) = t.Progress();
        (int d, int dt) = t.Progress(true);
        // Progress() and Progress(true) each return an earned count and a total. The cast to
        // double makes the division fractional: 12 of 34 gives about 0.35 instead of integer 0.
        _baseText.Text = $"{b} / {bt}";  _base.Value = (double)b / bt;
        _dlcText.Text  = $"{d} / {dt}";  _dlc.Value  = (double)d / dt;

        // The grade summary is rebuilt in a fixed order of platinum, gold, silver and bronze.
        _grades.Children.Clear();
        foreach (Grade grade in new[] { Grade.Platinum, Grade.Gold, Grade.Silver, Grade.Bronze })
        {
            // Each grade's total and earned count come from the full catalogue, regardless of the
            // list filter.
            var all    = TrophyTracker.All.Where(x => x.Grade == grade).ToList();
            int earned = all.Count(x => t.Unlocked.ContainsKey(x.Id));
            var swatch = new SymbolIcon { Symbol = MIcon.Trophy24, Filled = true, FontSize = 18, Foreground = new System.Windows.Media.SolidColorBrush(TrophyToast.GradeColor(grade)) };
            var count  = Text($"{earned} / {all.Count}", "StatValue");
            count.Margin = new Thickness(8, 0, 0, 0);
            var stack = new StackPanel();
            stack.Children.Add(Text(grade.ToString(), "StatLabel"));
            stack.Children.Add(Row(swatch, count));
            _grades.Children.Add(stack);
        }

        _list.Children.Clear();
        foreach (var trophy in TrophyTracker.All)
        {
            // Unlocked maps trophy ids to unlock times in Unix seconds. These are converted to
            // local time for the stamp.
            bool got = t.Unlocked.TryGetValue(trophy.Id, out long when);
            // The two filter checks skip entries on the wrong side. With "all", neither check
            // matches and every entry is kept.
            if (_filter == "earned" && !got) continue;
            if (_filter == "locked" && got)  continue;
            string subtitle = trophy.Description + (trophy.Dlc ? "  ·  The Old Hunters" : "");
            var stamp = Text(got ? DateTimeOffset.FromUnixTimeSeconds(when).LocalDateTime.ToString("d MMM yyyy, HH:mm") : "Locked",
                             got ? "Muted" : "Faint");
            stamp.VerticalAlignment = VerticalAlignment.Center;
            stamp.TextAlignment = System.Windows.TextAlignment.Right;
            stamp.MinWidth = 130;
            // Card shows the description in its subtitle, and the same text is also set as its
            // hint.
            var card = Card(MIcon.Trophy24, trophy.Name, subtitle, stamp, out var help);
            var icon = card.Icon;
            card.ShowIcon = true;
            SetHint(card.Hint, subtitle);
            icon.Filled     = got;
            // Earned icons take the grade colour from TrophyToast.GradeColor. Locked icons use the
            // theme's tertiary text brush, and their whole card is dimmed to 0.62 opacity.
            icon.Foreground = got ? new System.Windows.Media.SolidColorBrush(TrophyToast.GradeColor(trophy.Grade)) : (System.Windows.Media.Brush)FindResource("TextFillColorTertiaryBrush");
            card.Opacity    = got ? 1 : 0.62;
            card.ToolTip    = $"{trophy.Grade} · {trophy.Points} points";
            _list.Children.Add(card);
        }
        // Under the earned filter, an empty list means nothing is unlocked. Any other filter falls
        // through to the everything-earned message, as happens with the locked filter once every
        // trophy is unlocked.
        if (_list.Children.Count == 0)
            _list.Children.Add(Text(_filter == "earned" ? "No trophies earned yet."
                                                        : "Every trophy is earned. Hats off!", "Faint"));
    }

    private void ChooseSound()
    {
        var dialog = new OpenFileDialog { Title = "Trophy sound", Filter = "WAV sound|*.wav" };
        // ShowDialog returns a nullable bool, so both false (cancel) and null leave the settings
        // unchanged.
        if (dialog.ShowDialog() != true) return;
        S.Set("trophy_sound_file", dialog.FileName);
        Ws.SaveSoon();
        // Plays the chosen file right away at the stored volume, as a preview.
        Chime.Play(S.Int("trophy_volume"), dialog.FileName);
    }
}
