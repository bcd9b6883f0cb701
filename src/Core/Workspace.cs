using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// The launcher's shared state: its settings, bbport.ini and the game. Every page and the main
/// window go through <see cref="Current"/>; events reach their handlers on the thread that called
/// <see cref="Initialise"/>, because game output and exits arrive on other threads.
/// </summary>
public sealed class Workspace
{
    public static Workspace Current { get; } = new();

    private SynchronizationContext? _context;
    private Timer? _saveTimer;
    // Set by StopGameAsync so the exit that follows is not taken for a crash.
    private bool _stopRequested;

    public LauncherSettings Settings { get; private set; } = null!;
    public IniFile Ini { get; private set; } = null!;
    public GameRunner Game { get; } = new();

    public event Action<string, LogLevel>? Logged;
    public event Action? Saved;
    public event Action? GameStateChanged;
    public event Action<int, SessionStats>? GameCrashed;
    public event Action? PortChanged;

    public void Initialise()
    {
        _context = SynchronizationContext.Current;
        Settings = new LauncherSettings(Paths.ConfigFile);
        Updater.Server = Settings.Str("releases_server");
        HuntersDream.Server = Settings.Str("hd_server");
        ResolvePort();
        Game.Exited += OnExited;
    }

    /// <summary>The engine folder from the settings when it holds an engine, else the package the launcher came in.</summary>
    public void ResolvePort()
    {
        var set = Settings.Str("port_dir");
        Paths.PortDir = Paths.IsPortDir(set) ? set : Paths.DetectPortDir() ?? "";
        // bbport.ini lives in the engine folder, so another engine means another file.
        if (Ini?.Path != Paths.IniPath) Ini = new IniFile(Paths.IniPath);
        Raise(() => PortChanged?.Invoke());
    }

    /// <summary>Saves after a short pause, so a slider dragged or a name typed is written once.</summary>
    public void SaveSoon()
    {
        lock (this)
        {
            _saveTimer?.Dispose();
            _saveTimer = new Timer(_ => Raise(SaveNow), null, 1000, Timeout.Infinite);
        }
    }

    public void SaveNow()
    {
        lock (this)
        {
            _saveTimer?.Dispose();
            _saveTimer = null;
        }
        try
        {
            Settings.Save();
            Ini.Save();
            Raise(() => Saved?.Invoke());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log("Could not save the settings: " + e.Message, LogLevel.Bad);
        }
    }

    public void Log(string message, LogLevel level = LogLevel.Info) => Raise(() => Logged?.Invoke(message, level));

    /// <returns>null on success, otherwise a message for the user</returns>
    public string? StartGame()
    {
        _stopRequested = false;
        // What was set just before Play (a switch, online_pool) is written first: the engine reads the files as it starts.
        SaveNow();
        var error = Game.Start(Settings);
        if (error != null)
        {
            Log(error, LogLevel.Bad);
            return error;
        }
        // GameEnvironment.Build has read it during Start; cleared only now so a failed start keeps it.
        if (Settings.Bool("safe_mode_next"))
        {
            Settings.Set("safe_mode_next", false);
            SaveNow();
            Log("Started in safe mode.", LogLevel.Step);
        }
        else Log("Game started.", LogLevel.Step);
        Raise(() => GameStateChanged?.Invoke());
        return null;
    }

    public Task StopGameAsync()
    {
        _stopRequested = true;
        return Game.StopAsync();
    }

    private void OnExited(int code)
    {
        var session = new SessionStats(DateTime.Now - Game.StartedAt);
        var crashed = code != 0 && !_stopRequested;
        Log($"Game exited (code {code}) after {SessionStats.Duration(session.Length)}.", crashed ? LogLevel.Bad : LogLevel.Info);
        // The crash first, and in the same post: a --play launcher decides on the state change whether
        // it crashed, and the state change must not run inside the crash prompt's modal loop.
        Raise(() =>
        {
            if (crashed) GameCrashed?.Invoke(code, session);
            GameStateChanged?.Invoke();
        });
    }

    /// <summary>Runs <paramref name="a"/> on the thread that called Initialise, inline when there was none (tests).</summary>
    private void Raise(Action a)
    {
        if (_context == null || _context == SynchronizationContext.Current) a();
        else _context.Post(_ => a(), null);
    }

    private TrophyTracker? _trophies;
    private Action? _trophiesChanged;
    private Action<Trophy>? _trophyUnlocked;

    /// <summary>
    /// The trophies of the current profile. The folder is looked up on every use, so a profile
    /// switch gets a tracker over the new profile's log.
    /// </summary>
    public TrophyTracker Trophies
    {
        get
        {
            var folder = GameEnvironment.UserDir(Settings);
            lock (this)
            {
                if (_trophies?.Folder == folder) return _trophies;
                _trophies?.Dispose();
                var t = _trophies = new TrophyTracker(folder);
                // What the log held already is not news; only ids that turn up later are announced.
                var seen = t.Unlocked;
                t.Changed += () =>
                {
                    var now = t.Unlocked;
                    var fresh = now.Keys.Where(id => !seen.ContainsKey(id)).Select(id => TrophyTracker.ById[id]).ToList();
                    seen = now;
                    if (t != _trophies) return;
                    Raise(() =>
                    {
                        _trophiesChanged?.Invoke();
                        foreach (var trophy in fresh) _trophyUnlocked?.Invoke(trophy);
                    });
                };
                return t;
            }
        }
    }

    /// <summary>When trophies.log changes, also while the game runs. Subscribing starts the watch.</summary>
    public event Action? TrophiesChanged { add { _trophiesChanged += value; Watch(); } remove => _trophiesChanged -= value; }

    /// <summary>Once per trophy newly unlocked. Subscribing starts the watch.</summary>
    public event Action<Trophy>? TrophyUnlocked { add { _trophyUnlocked += value; Watch(); } remove => _trophyUnlocked -= value; }

    private bool _following;

    /// <summary>
    /// Also looked at again when the engine folder changes (the saves live in it) and on each start
    /// and exit (the profile the game runs with), so the watch follows the log the game writes.
    /// Subscribed before Initialise, it starts with the PortChanged that Initialise raises.
    /// </summary>
    private void Watch()
    {
        lock (this)
        {
            if (_following) return;
            _following = true;
        }
        PortChanged += Follow;
        GameStateChanged += Follow;
        Follow();
    }

    private void Follow() { if (Settings != null) _ = Trophies; }

    /// <summary>The release to offer, if any, from the last check.</summary>
    public Updater.Release? Update { get; private set; }

    /// <summary>The newest release of the channel at the last check; null also when none is published.</summary>
    public Updater.Release? Latest { get; private set; }

    public DateTime? CheckedAt { get; private set; }
    public event Action? UpdateStateChanged;

    /// <summary>
    /// Looks for the newest release of the chosen channel. It is offered when it is newer than this
    /// build, or, on the stable channel while running a beta, as the stable release to go back to.
    /// </summary>
    /// <param name="quiet">Nothing logged, not even a failure: the check at start.</param>
    /// <param name="explicitCheck">false for a check the user did not ask for (after a channel
    /// switch; the Settings page's hint follows UpdateStateChanged): then only a release found and a
    /// failure are logged.</param>
    public async Task CheckForUpdatesAsync(bool quiet = false, bool explicitCheck = true)
    {
        var beta = Updater.BetaChannel(Settings);
        try
        {
            var latest = Latest = await Updater.LatestAsync(beta);
            CheckedAt = DateTime.Now;
            Update = latest != null && (latest.IsNewerThan(Updater.Current, Updater.CurrentBeta) || !beta && Updater.CurrentBeta > 0)
                ? latest : null;
            if (!quiet && Update != null) Log(Update.Name + " is available.", LogLevel.Good);
            else if (!quiet && explicitCheck) Log("This launcher is up to date (" + Updater.CurrentLabel + ").");
        }
        // Started without waiting for it at start: nothing may escape.
        catch (Exception e)
        {
            if (!quiet) Log("Could not check for updates: " + e.GetBaseException().Message, LogLevel.Warn);
        }
        Raise(() => UpdateStateChanged?.Invoke());
    }
}
