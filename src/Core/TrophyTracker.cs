using System.IO;
using System.Text;

namespace BloodborneLauncher.Core;

public enum Grade { Platinum, Gold, Silver, Bronze }

/// <summary>One of the game's trophies; <see cref="Id"/> is the number the engine writes into trophies.log.</summary>
public sealed record Trophy(int Id, string Name, string Description, Grade Grade, bool Dlc = false)
{
    /// <summary>The points PlayStation gives a trophy of this grade.</summary>
    public int Points => Grade switch { Grade.Platinum => 180, Grade.Gold => 90, Grade.Silver => 30, _ => 15 };
}

/// <summary>
/// The unlocks of one profile, read from the trophies.log the engine appends to in that profile's
/// folder ("&lt;id&gt; &lt;unix time&gt;" per line), and watched so that unlocks made while the game
/// runs show up at once.
/// </summary>
public sealed class TrophyTracker : IDisposable
{
    private const string LogName = "trophies.log";

    /// <summary>In the game's own order, so the index is the id.</summary>
    public static Trophy[] All { get; } =
    {
        new(0, "Bloodborne", "Earn every other trophy", Grade.Platinum),
        new(1, "Yharnam Sunrise", "Accept the offer and wake to the morning", Grade.Gold),
        new(2, "Honoring Wishes", "Refuse the offer and put the first hunter to rest", Grade.Gold),
        new(3, "Childhood's Beginning", "Refuse the offer and rise above being human", Grade.Gold),
        new(4, "Cleric Beast", "Defeat the Cleric Beast", Grade.Bronze),
        new(5, "Father Gascoigne", "Defeat Father Gascoigne", Grade.Bronze),
        new(6, "Blood-starved Beast", "Defeat the Blood-starved Beast", Grade.Bronze),
        new(7, "Vicar Amelia", "Defeat Vicar Amelia", Grade.Bronze),
        new(8, "Witch of Hemwick", "Defeat the Witch of Hemwick", Grade.Bronze),
        new(9, "Shadow of Yharnam", "Defeat the Shadow of Yharnam", Grade.Bronze),
        new(10, "Darkbeast Paarl", "Defeat Darkbeast Paarl", Grade.Bronze),
        new(11, "Rom, the Vacuous Spider", "Defeat Rom at the lake", Grade.Silver),
        new(12, "The One Reborn", "Defeat the One Reborn", Grade.Bronze),
        new(13, "Martyr Logarius", "Defeat Martyr Logarius", Grade.Bronze),
        new(14, "Amygdala", "Defeat Amygdala", Grade.Bronze),
        new(15, "Celestial Emissary", "Defeat the Celestial Emissary", Grade.Bronze),
        new(16, "Ebrietas", "Defeat Ebrietas, Daughter of the Cosmos", Grade.Silver),
        new(17, "Micolash", "Defeat Micolash, Host of the Nightmare", Grade.Bronze),
        new(18, "Mergo's Wet Nurse", "Defeat Mergo's Wet Nurse", Grade.Silver),
        new(19, "Gehrman, the First Hunter", "Defeat Gehrman", Grade.Silver),
        new(20, "Moon Presence", "Defeat the Moon Presence", Grade.Silver),
        new(21, "Pthumerian Queen", "Defeat the queen at the bottom of the chalice dungeons", Grade.Silver),
        new(22, "Chalice Delver", "Clear a chalice dungeon", Grade.Bronze),
        new(23, "Root Chalice", "Clear a root chalice dungeon", Grade.Bronze),
        new(24, "Hunter's Arsenal", "Own every weapon", Grade.Gold),
        new(25, "Hunter's Tools", "Own every hunter tool", Grade.Silver),
        new(26, "Rune Scholar", "Learn every Caryll rune", Grade.Silver),
        new(27, "Well Dressed", "Own every set of attire", Grade.Silver),
        new(28, "Cainhurst", "Reach Castle Cainhurst", Grade.Bronze),
        new(29, "Byrgenwerth", "Reach the college by the lake", Grade.Bronze),
        new(30, "Nightmare Frontier", "Reach the Nightmare Frontier", Grade.Bronze),
        new(31, "Sworn", "Join a covenant", Grade.Bronze),
        new(32, "Master Smith", "Reinforce a weapon to its limit", Grade.Gold),
        new(33, "Insightful", "Hold 40 insight at once", Grade.Bronze),
        new(34, "Ludwig", "Defeat Ludwig, the Holy Blade", Grade.Silver, true),
        new(35, "Laurence", "Defeat Laurence, the First Vicar", Grade.Bronze, true),
        new(36, "Living Failures", "Defeat the Living Failures", Grade.Bronze, true),
        new(37, "Lady Maria", "Defeat Lady Maria of the Astral Clocktower", Grade.Silver, true),
        new(38, "Orphan of Kos", "Defeat the Orphan of Kos", Grade.Gold, true),
        new(39, "Old Hunter's Arms", "Own every weapon of the Hunter's Nightmare", Grade.Bronze, true),
    };

    public static IReadOnlyDictionary<int, Trophy> ById { get; } = All.ToDictionary(t => t.Id);

    /// <summary>
    /// A build with trophy hooks names the log it writes, so its program holds "trophies.log"
    /// (in ASCII or, as Windows paths often are, UTF-16); one without never mentions it.
    /// </summary>
    public static bool RuntimeReportsTrophies(string exe)
    {
        try
        {
            var bytes = File.ReadAllBytes(exe).AsSpan();
            return bytes.IndexOf(Encoding.ASCII.GetBytes(LogName)) >= 0 || bytes.IndexOf(Encoding.Unicode.GetBytes(LogName)) >= 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private readonly FileSystemWatcher? _watcher;
    private readonly Timer _timer;
    private readonly object _lock = new();

    public string Folder { get; }
    public string LogPath => Path.Combine(Folder, LogName);
    /// <summary>Id to the unix time of its first unlock.</summary>
    public IReadOnlyDictionary<int, long> Unlocked { get; private set; } = new Dictionary<int, long>();
    public int Count => Unlocked.Count;
    public int EarnedPoints => Unlocked.Keys.Sum(id => ById[id].Points);
    public int TotalPoints => All.Sum(t => t.Points);
    /// <summary>Weighted by points, as PlayStation counts a player's progress: a gold moves it further than a bronze.</summary>
    public double Completion => (double)EarnedPoints / TotalPoints;

    /// <summary>Raised on a background thread after the log changed and has been read again.</summary>
    public event Action? Changed;

    public TrophyTracker(string folder)
    {
        Folder = folder;
        _timer = new Timer(_ => Reread());
        Read();
        try
        {
            // The engine makes the folder on the first unlock; made here, it can be watched from the start.
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder, LogName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            // A short wait lets a write finish, and several events of one write give one read.
            FileSystemEventHandler later = (_, _) => _timer.Change(150, Timeout.Infinite);
            _watcher.Changed += later;
            _watcher.Created += later;
            _watcher.Deleted += later;
            _watcher.Renamed += (s, e) => later(s, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>Both counts for the base game's trophies, or for The Old Hunters' ones.</summary>
    public (int Earned, int Total) Progress(bool dlc = false) =>
        (Unlocked.Keys.Count(id => ById[id].Dlc == dlc), All.Count(t => t.Dlc == dlc));

    /// <summary>Moves the log aside (trophies-yyyyMMdd-HHmmss.log beside it) and starts over.</summary>
    /// <returns>the backup's path, or null when there was no log</returns>
    public string? Reset()
    {
        lock (_lock)
        {
            string? backup = null;
            if (File.Exists(LogPath))
            {
                backup = Path.Combine(Folder, $"trophies-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                File.Move(LogPath, backup);
            }
            Unlocked = new Dictionary<int, long>();
            return backup;
        }
    }

    /// <returns>false when the log could not be read just now (the engine holds it mid-write)</returns>
    private bool Read()
    {
        var unlocked = new Dictionary<int, long>();
        try
        {
            using var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete));
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                // Anything but "<known id> <time>" is skipped; an id logged twice keeps its first time.
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && int.TryParse(parts[0], out var id) && ById.ContainsKey(id)
                    && long.TryParse(parts[1], out var when))
                    unlocked.TryAdd(id, when);
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        Unlocked = unlocked;
        return true;
    }

    private void Reread()
    {
        // Changed is raised under the lock too, so handlers see one read after the other.
        lock (_lock)
        {
            if (!Read()) _timer.Change(150, Timeout.Infinite);
            else Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _timer.Dispose();
    }
}
