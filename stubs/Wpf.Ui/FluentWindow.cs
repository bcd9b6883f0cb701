using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

/// <summary>
/// Stands in for the UI library's window: the theme's background and text colour, and with
/// <see cref="ExtendsContentIntoTitleBar"/> no system title bar, so the content starts at the top
/// edge and draws its own.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, _) => ((FluentWindow)d).SetWindowChrome()));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    /// <summary>Takes the system frame away while the content extends into the title bar; the
    /// edges still resize the window. A subclass tunes the chrome after calling this.</summary>
    protected virtual void SetWindowChrome()
    {
        if (!ExtendsContentIntoTitleBar)
        {
            ClearValue(WindowChrome.WindowChromeProperty);
            return;
        }
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(4),
            UseAeroCaptionButtons = false,
        });
    }
}
