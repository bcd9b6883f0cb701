using System.Windows.Media;

namespace BloodborneLauncher;

/// <summary>One line of the main window's log.</summary>
public sealed class LogItem
{
    public required string Time { get; init; }
    public required string Message { get; init; }
    public required Brush Color { get; init; }
}
