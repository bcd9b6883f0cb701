using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>
/// Buttons side by side, one per choice, one of them selected: the modern layout's short
/// lists and the More page's tabs.
/// </summary>
public sealed class Segmented : Border
{
    private readonly RadioButton[] _buttons;
    private int _index = -1;

    /// <summary>The index the player picked, or the one Select moved to.</summary>
    public event Action<int>? Changed;

    public Segmented(Choice[] choices, string? selected)
    {
        // Radio buttons in one panel form one group, so picking one clears the others.
        var strip = new UniformGrid { Rows = 1 };
        _buttons = choices.Select((c, i) =>
        {
            var button = new RadioButton { Content = c.Title, ToolTip = c.Hint, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Checked += (_, _) => Select(i);
            strip.Children.Add(button);
            return button;
        }).ToArray();
        Select(Array.FindIndex(choices, c => c.Value == selected), raise: false);
        Child = strip;
        Padding = new Thickness(2);
        CornerRadius = new CornerRadius(6);
        SetResourceReference(BackgroundProperty, "ControlFillColorDefaultBrush");
    }

    /// <summary>Selects an entry; selecting the one already selected does nothing, so a Changed
    /// handler may call this again.</summary>
    public void Select(int index, bool raise = true)
    {
        if (index == _index) return;
        _index = index;
        if (index >= 0) _buttons[index].IsChecked = true;
        if (raise) Changed?.Invoke(index);
    }
}
