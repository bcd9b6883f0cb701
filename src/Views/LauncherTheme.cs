using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>The launcher's colours: the theme's accent, and a faint tint of it in the surfaces.</summary>
public static class LauncherTheme
{
    private static readonly Color Crimson = Color.FromRgb(0xC4, 0x1E, 0x3A);
    private static readonly Color Base = Color.FromRgb(0x1C, 0x1C, 0x1F);

    public static readonly Choice[] Themes =
    [
        new("Crimson", "crimson"),
        new("Your colour", "custom", "Any colour, as #RRGGBB"),
    ];

    // A custom colour that does not parse keeps the default rather than leaving the launcher colourless.
    private static Color Accent(LauncherSettings s) =>
        s.Str("ui_theme") == "custom" ? ParseColour(s.Str("ui_theme_colour")) ?? Crimson : Crimson;

    /// <param name="shade">The modern layout: its panes are glass, so the window behind them takes
    /// the deeper shade; the classic layout's solid window takes a faint tint.</param>
    public static void Apply(LauncherSettings s, bool shade)
    {
        var accent = Accent(s);
        var resources = Application.Current.Resources;
        resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(accent);
        // Accent text sits on dark surfaces, so it is lifted towards white to stay readable.
        resources["AccentTextFillColorPrimaryBrush"] = new SolidColorBrush(Mix(accent, Colors.White, 0.35));
        resources["ApplicationBackgroundBrush"] = new SolidColorBrush(shade ? ShadeColour(s) : Mix(Base, accent, 0.05));
    }

    /// <summary>The backdrop's shade: the accent sunk almost to black.</summary>
    public static Color ShadeColour(LauncherSettings s) => Mix(Base, Accent(s), 0.18);

    public static Color WithAlpha(Color colour, byte alpha) => Color.FromArgb(alpha, colour.R, colour.G, colour.B);

    /// <summary>A colour written as #RRGGBB, or null.</summary>
    public static Color? ParseColour(string text)
    {
        var t = text.Trim();
        return t.Length == 7 && t[0] == '#' && uint.TryParse(t.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v)
            ? Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : null;
    }

    private static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
}
