using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>
/// One setting: its title and hint beside its control. The classic layout gives each its own
/// card with its icon; the modern one draws compact rows, with the icon only where a page asks
/// for it (<see cref="ShowIcon"/>).
/// </summary>
public sealed class SettingRow : Card
{
    private bool _showIcon;

    /// <summary>The classic layout (sidebar and cards) rather than the modern one; chosen once at start.</summary>
    public static bool Classic { get; set; }

    public SymbolIcon Icon { get; }
    public TextBlock Hint { get; }

    /// <param name="label">The title column's width; 0 gives it the room the control leaves.</param>
    public SettingRow(SymbolRegular icon, string title, string? hint, UIElement? control, double label = 0)
    {
        Icon = new SymbolIcon { Symbol = icon, FontSize = 20, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        Hint = LauncherPage.Text("", "Faint");
        LauncherPage.SetHint(Hint, hint);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(LauncherPage.Text(title, "RowTitle"));
        text.Children.Add(Hint);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = label > 0 ? new GridLength(label) : new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = label > 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        grid.Children.Add(Icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (control is FrameworkElement element)
        {
            element.Margin = new Thickness(16, 0, 0, 0);
            if (label > 0) element.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(element, 2);
            grid.Children.Add(element);
        }
        Content = grid;
        ShowIcon = false;
        if (Classic)
        {
            Margin = new Thickness(0, 0, 0, 6);
        }
        else
        {
            Padding = new Thickness(12, 7, 12, 7);
            BorderThickness = new Thickness(0);
            Margin = new Thickness(0, 0, 0, 2);
        }
    }

    /// <summary>Shows the icon in the modern layout too, where it says something (a trophy's grade, a check's result).</summary>
    public bool ShowIcon
    {
        get => _showIcon;
        set
        {
            _showIcon = value;
            Icon.Visibility = value || Classic ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
