namespace BloodborneLauncher.Core;

/// <summary>What is known about a game session once it has ended.</summary>
public sealed record SessionStats(TimeSpan Length)
{
    /// <summary>A length in words for the crash prompt: "40 seconds", "12 minutes", "2 hours 5 minutes".</summary>
    public static string Duration(TimeSpan t)
    {
        static string Count(int n, string unit) => n == 1 ? "1 " + unit : $"{n} {unit}s";
        if (t.TotalMinutes < 1) return Count(Math.Max(0, (int)t.TotalSeconds), "second");
        if (t.TotalHours < 1) return Count((int)t.TotalMinutes, "minute");
        return t.Minutes == 0 ? Count((int)t.TotalHours, "hour") : Count((int)t.TotalHours, "hour") + " " + Count(t.Minutes, "minute");
    }
}
