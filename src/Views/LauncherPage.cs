using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace BloodborneLauncher.Views;

/// <summary>
/// What every page is built on: a heading over a scrolling <see cref="Body"/>, and the rows
/// that show one setting each and save it as it changes.
/// </summary>
public abstract class LauncherPage : Page
{
    protected LauncherPage(string title, string subtitle)
    {
        var page = new StackPanel { Margin = new Thickness(28, 18, 28, 28) };
        page.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.SemiBold });
        var sub = Text("", "Muted");
        SetHint(sub, subtitle);
        page.Children.Add(sub);
        page.Children.Add(Body);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
        // Set here rather than inherited: a Frame keeps some of its values from the page it shows.
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    protected StackPanel Body { get; } = new() { Margin = new Thickness(0, 8, 0, 0) };

    // Static because the pages' static methods use them too.
    protected static Workspace Ws => Workspace.Current;
    protected static LauncherSettings S => Ws.Settings;
    protected static IniFile Ini => Ws.Ini;

    /// <summary>Called each time the page comes into view, to show what changed elsewhere.</summary>
    public virtual void OnShown() { }

    protected void Group(string title) => Body.Children.Add(Text(title, "GroupHeader"));

    protected void Add(UIElement row, Panel? into = null) => (into ?? Body).Children.Add(row);

    /// <summary>A row for one setting, not yet added; <paramref name="hintText"/> is its hint, for SetHint.</summary>
    protected static SettingRow Card(SymbolRegular icon, string title, string? hint, UIElement? control, out TextBlock hintText)
    {
        var row = new SettingRow(icon, title, hint, control);
        hintText = row.Hint;
        return row;
    }

    public static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    /// <summary>Wrapping text in one of the theme's text styles (Faint, Muted, RowTitle, ...).</summary>
    public static TextBlock Text(string text, string style)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(StyleProperty, style);
        return block;
    }

    // The icon is the library's art, which the stand-in does not have: the button carries its text.
    protected static Button SmallButton(string text, SymbolRegular icon, RoutedEventHandler click, ControlAppearance appearance = ControlAppearance.Secondary)
    {
        var button = new Button { Content = text, Appearance = appearance, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += click;
        return button;
    }

    protected static Button IconButton(SymbolRegular icon, string tooltip, RoutedEventHandler click)
    {
        var button = new Button { Content = new SymbolIcon { Symbol = icon, FontSize = 16 }, ToolTip = tooltip, Width = 32, Height = 30, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += click;
        return button;
    }

    /// <summary>A switch row; what the player switches is written and saved at once.</summary>
    protected ToggleSwitch ToggleRow(SymbolRegular icon, string title, string? hint, Func<bool> get, Action<bool> set, Panel? into = null)
    {
        var toggle = new ToggleSwitch { IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
        // Click, not Checked: a page setting IsChecked to show a value must not write it back.
        toggle.Click += (_, _) =>
        {
            set(toggle.IsChecked == true);
            Ws.SaveSoon();
        };
        Add(new SettingRow(icon, title, hint, toggle), into);
        return toggle;
    }

    protected ToggleSwitch SettingToggle(SymbolRegular icon, string title, string? hint, string key) =>
        ToggleRow(icon, title, hint, () => S.Bool(key), v => S.Set(key, v));

    protected ToggleSwitch IniToggle(SymbolRegular icon, string title, string? hint, string key, Panel? into = null) =>
        ToggleRow(icon, title, hint, () => Ini.Get(key) == "1", v => Ini.Set(key, v ? "1" : "0"), into);

    /// <summary>
    /// A choice row: buttons side by side for a short list in the modern layout, a drop-down
    /// otherwise. Without a hint of its own the row shows the chosen entry's. The row's Tag is its
    /// hint text, for pages that rewrite it. <paramref name="width"/> sizes the control and
    /// <paramref name="label"/> the title column, so a run of rows lines its controls up.
    /// </summary>
    protected FrameworkElement ComboRow(SymbolRegular icon, string title, string? hint, Choice[] choices, Func<string> get, Action<string> set,
        Panel? into = null, double width = 0, Action? onChange = null, double label = 0)
    {
        var value = get();
        var current = Array.FindIndex(choices, c => c.Value == value);
        SettingRow row = null!;
        void Pick(int index)
        {
            if (index < 0) return;
            if (hint == null) SetHint(row.Hint, choices[index].Hint);
            set(choices[index].Value);
            Ws.SaveSoon();
            onChange?.Invoke();
        }
        FrameworkElement control;
        if (!SettingRow.Classic && choices.Length <= 3)
        {
            var segmented = new Segmented(choices, value);
            segmented.Changed += Pick;
            control = segmented;
        }
        else
        {
            var combo = new ComboBox { MinWidth = 180 };
            combo.SetResourceReference(StyleProperty, "DefaultComboBoxStyle");
            foreach (var c in choices) combo.Items.Add(new ComboBoxItem { Content = c.Title, ToolTip = c.Hint });
            combo.SelectedIndex = current;
            combo.SelectionChanged += (_, _) => Pick(combo.SelectedIndex);
            control = combo;
        }
        control.VerticalAlignment = VerticalAlignment.Center;
        if (width > 0) control.Width = width;
        row = new SettingRow(icon, title, hint ?? (current >= 0 ? choices[current].Hint : null), control, label);
        row.Tag = row.Hint;
        Add(row, into);
        return control;
    }

    protected FrameworkElement SettingCombo(SymbolRegular icon, string title, string? hint, Choice[] choices, string key, Action? onSelected = null) =>
        ComboRow(icon, title, hint, choices, () => S.Str(key), v => S.Set(key, v), onChange: onSelected);

    protected FrameworkElement IniCombo(SymbolRegular icon, string title, string? hint, Choice[] choices, string key, Action? onChange = null) =>
        ComboRow(icon, title, hint, choices, () => Ini.Get(key), v => Ini.Set(key, v), onChange: onChange);

    /// <summary>A slider with its value beside it, in <paramref name="format"/>; <paramref name="width"/> sizes the value.</summary>
    protected void SliderRow(SymbolRegular icon, string title, string? hint, double min, double max, double step, Func<double> get, Action<double> set,
        string format = "0.00", Panel? into = null, double width = 48)
    {
        var shown = new TextBlock { Width = width, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var slider = new Slider { Maximum = max, Minimum = min, TickFrequency = step, IsSnapToTickEnabled = true, Width = 220, VerticalAlignment = VerticalAlignment.Center };
        slider.Value = get();
        shown.Text = slider.Value.ToString(format, CultureInfo.InvariantCulture);
        slider.ValueChanged += (_, e) =>
        {
            shown.Text = e.NewValue.ToString(format, CultureInfo.InvariantCulture);
            set(e.NewValue);
            Ws.SaveSoon();
        };
        Add(new SettingRow(icon, title, hint, Row(slider, shown)), into);
    }

    protected void TextRow(SymbolRegular icon, string title, string? hint, string placeholder, Func<string> get, Action<string> set,
        Panel? into = null, double width = 300)
    {
        var box = new Wpf.Ui.Controls.TextBox { Text = get(), PlaceholderText = placeholder, Width = width, VerticalAlignment = VerticalAlignment.Center };
        box.TextChanged += (_, _) =>
        {
            set(box.Text);
            Ws.SaveSoon();
        };
        Add(new SettingRow(icon, title, hint, box), into);
    }

    /// <summary>Sets a hint's text; an empty hint takes no room.</summary>
    public static void SetHint(TextBlock hint, string? text)
    {
        hint.Text = text ?? "";
        hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Numbers in bbport.ini use a dot whatever the player's language.</summary>
    protected static double ParseDouble(string text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    protected static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    protected static string? PickFolder(string title, string initial)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        if (Directory.Exists(initial)) dialog.InitialDirectory = initial;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
