namespace Wpf.Ui.Controls;

/// <summary>
/// Stands in for the UI library's icon list: only the names the launcher uses. The names pick
/// nothing here (the stand-in has no icon art); they keep the callers' code as it is.
/// </summary>
public enum SymbolRegular
{
    Alert24, AlignLeft24, Archive16, ArrowClockwise24, ArrowCounterclockwise24, ArrowDown24, ArrowDownload24,
    ArrowExport24, ArrowImport24, ArrowRepeatAll24, ArrowReset24, ArrowSync24, ArrowUp24, ArrowUpDown16,
    ArrowUpRight12, Blur24, Box24, BoxMultiple24, BranchFork24, Brightness16, Brightness24, Chat24,
    ChatWarning16, CheckmarkCircle16, CheckmarkUnderlineCircle24, Circle24, Clipboard24, CloudArrowDown20,
    CloudLink28, CodeBlock24, Color16, Colorize24, Copy24, Cube24, DataArea24, DataHistogram16, DataLine24,
    DataUsage16, DataUsage24, DataUsageEdit24, Database24, DatabaseSettings24, Desktop20, DesktopPulse24,
    Developer20, DismissCircle24, Document24, DocumentCopy24, DocumentMusic24, DocumentToolbox24, Earth24, Eye12,
    FastForward24, Folder24, FolderOpen24, Full24, Gauge24, GaugeMax20, Globe24, History24, Image20, Image24,
    Key20, LaptopSparkle16, LineHorizontal120, Link28, Location24, LocationFocus20, MusicNote124,
    MusicNote2Play24, Notepad24, Open24, Options24, PaintBrush24, PersonAccounts24, PersonAccounts28, Play24,
    PlayCircle24, PlugConnectedCheckmark20, PulseChart16, RocketScale24, Save24, ScreenLine24, ShieldCheckmark24,
    Sparkle24, Speaker224, Speedometer24, StackSparkle24, Stop24, SubtractCircle16, TextEditStyle24,
    TextFontInfo24, Timeline20, Timer24, TimerPause24, Translate24, Trophy24, Video20, ViewDesktop16, Wand24,
    Warning20, WindowApps24, WindowConsole20, WindowWrench20,
}
