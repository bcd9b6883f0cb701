using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

// Stands in for the WPF UI library's controls (Wpf.Ui.Controls), which the registry here does not
// serve: the members the launcher uses, with plain looks from Themes/Generic.xaml and the colours
// the application's own resources name.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Primary, Secondary }

public enum InfoBarSeverity { Informational, Warning }

/// <summary>An icon from the library's font. The stand-in has no icon art: it keeps the icon's
/// room (a square of <see cref="Control.FontSize"/>) and leaves it blank.</summary>
public class SymbolIcon : Control
{
    public SymbolRegular Symbol { get; set; }
    public bool Filled { get; set; }

    protected override Size MeasureOverride(Size constraint) => new(FontSize, FontSize);
}

/// <summary>An on/off switch: a toggle button drawn as a track and a thumb.</summary>
public class ToggleSwitch : ToggleButton
{
    static ToggleSwitch() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
}

/// <summary>A bordered surface around one piece of content.</summary>
public class Card : ContentControl
{
    static Card() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
}

/// <summary>A button whose appearance can be the accent's (Primary) or the usual one.</summary>
public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance = ControlAppearance.Secondary;

    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            if (value == ControlAppearance.Primary)
            {
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }
    }
}

/// <summary>A text box that shows its placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));
    public static readonly DependencyProperty PlaceholderEnabledProperty =
        DependencyProperty.Register(nameof(PlaceholderEnabled), typeof(bool), typeof(TextBox), new PropertyMetadata(true));

    static TextBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public bool PlaceholderEnabled { get => (bool)GetValue(PlaceholderEnabledProperty); set => SetValue(PlaceholderEnabledProperty, value); }
}

/// <summary>A message bar: its title and message while it is open, nothing when closed. A
/// closable one has a close button.</summary>
public class InfoBar : Control
{
    public static readonly DependencyProperty IsOpenProperty = Register(nameof(IsOpen), false);
    public static readonly DependencyProperty IsClosableProperty = Register(nameof(IsClosable), true);
    public static readonly DependencyProperty SeverityProperty = Register(nameof(Severity), InfoBarSeverity.Informational);
    public static readonly DependencyProperty TitleProperty = Register(nameof(Title), "");
    public static readonly DependencyProperty MessageProperty = Register(nameof(Message), "");

    static InfoBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBar), new FrameworkPropertyMetadata(typeof(InfoBar)));

    private static DependencyProperty Register<T>(string name, T fallback) =>
        DependencyProperty.Register(name, typeof(T), typeof(InfoBar), new PropertyMetadata(fallback));

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("CloseButton") is ButtonBase close)
        {
            close.Click += (_, _) => IsOpen = false;
        }
    }
}
