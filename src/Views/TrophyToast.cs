using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>
/// The banner shown on the game's screen when a trophy unlocks: a few seconds in the corner of
/// the primary screen that trophy_position names, on top and never taking focus from the game,
/// with the trophy sound.
/// </summary>
public static class TrophyToast
{
    private const int GwlExStyle = -20, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;

    // Unlocks that come together are shown one after another rather than on top of each other.
    private static readonly Queue<Trophy> Waiting = new();
    private static bool _showing;

    public static void Announce(Trophy trophy)
    {
        Waiting.Enqueue(trophy);
        if (!_showing) ShowNext();
    }

    public static Color GradeColor(Grade grade) => grade switch
    {
        Grade.Platinum => Color.FromRgb(0xB4, 0xCF, 0xEA),
        Grade.Gold => Color.FromRgb(0xE0, 0xB0, 0x3C),
        Grade.Silver => Color.FromRgb(0xC2, 0xC6, 0xCE),
        _ => Color.FromRgb(0xC0, 0x7A, 0x45),
    };

    private static void ShowNext()
    {
        _showing = Waiting.TryDequeue(out var trophy);
        if (trophy == null) return;
        var s = Workspace.Current.Settings;
        var text = new StackPanel();
        text.Children.Add(LauncherPage.Text("TROPHY UNLOCKED", "StatLabel"));
        text.Children.Add(new TextBlock { Text = trophy.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) });
        text.Children.Add(LauncherPage.Text($"{trophy.Grade} · {trophy.Description}", "Muted"));
        // The grade's colour down the left edge stands for the trophy icon.
        var banner = new Border
        {
            Child = text, Width = 340, Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(5, 0, 0, 0), BorderBrush = new SolidColorBrush(GradeColor(trophy.Grade)),
        };
        banner.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
        banner.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
        var toast = new Window
        {
            Content = banner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false, Focusable = false, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, Left = -32000, Top = -32000,
        };
        // ShowActivated covers showing it; no-activate also keeps a click on it from taking the game's focus.
        toast.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(toast).Handle;
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        };
        toast.Loaded += (_, _) =>
        {
            var corner = s.Str("trophy_position");
            const double gap = 24;
            toast.Left = corner.EndsWith("left") ? gap : SystemParameters.PrimaryScreenWidth - toast.ActualWidth - gap;
            toast.Top = corner.StartsWith("bottom") ? SystemParameters.PrimaryScreenHeight - toast.ActualHeight - gap : gap;
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            toast.Close();
        };
        toast.Closed += (_, _) => ShowNext();
        toast.Show();
        timer.Start();
        if (s.Bool("trophy_sound")) Chime.Play(s.Int("trophy_volume"), s.Str("trophy_sound_file"));
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
}
