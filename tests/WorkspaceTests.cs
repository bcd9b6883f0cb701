/*
 * Tests the Workspace end to end. Each test builds a Sandbox, saves port_dir and extra_env, and
 * only then creates and initialises a Workspace. It then starts the game and checks events, the
 * config and ini files, and the session log. The BB_STANDIN variables in extra_env set how long
 * the launched process runs, its exit code and the trophy it unlocks. The game exits on another
 * thread, so waits poll or block with timeouts.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class WorkspaceTests
{
    /// <summary>A workspace over the sandbox's engine, with <paramref name="env"/> passed to the stand-in.</summary>
    private static Workspace Open(Sandbox box, string env)
    {
        // These settings are saved before the Workspace is built, so the config file already holds
        // them when Initialise runs.
        box.Settings.Set("port_dir", box.Port);
        box.Settings.Set("extra_env", env);
        box.Settings.Save();
        var ws = new Workspace();
        ws.Initialise();
        return ws;
    }

    private static void WaitFor(Func<bool> done)
    {
        // Polls every 50 ms up to 200 times, about ten seconds, then asserts once more so a
        // timeout fails the test instead of passing silently.
        for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    [Fact]
    public async Task StopIsNoCrash()
    {
        using var box = new Sandbox();
        var ws = Open(box, "BB_STANDIN_SECONDS=30");
        // Interlocked is used because the handlers may run on another thread.
        int changes = 0, crashes = 0;
        ws.GameStateChanged += () => Interlocked.Increment(ref changes);
        ws.GameCrashed += (_, _) => Interlocked.Increment(ref crashes);

        Assert.Null(ws.StartGame());
        Assert.True(ws.Game.Running);
        await ws.StopGameAsync();
        // Two state changes are expected, one for the start and one for the stop. A requested stop
        // must raise no crash event.
        WaitFor(() => changes == 2);
        Assert.False(ws.Game.Running);
        Assert.Equal(0, crashes);
    }

    [Fact]
    public void NonZeroExitIsCrashWithLengthBeforeTheStateChange()
    {
        using var box = new Sandbox();
        // The process exits with code 3 after one second.
        var ws = Open(box, "BB_STANDIN_SECONDS=1 BB_STANDIN_EXIT=3");
        (int Code, SessionStats Stats)? crash = null;
        var order = new List<string>();
        ws.GameCrashed += (code, stats) => { crash = (code, stats); order.Add("crashed"); };
        ws.GameStateChanged += () => { if (!ws.Game.Running) order.Add("exited"); };

        Assert.Null(ws.StartGame());
        WaitFor(() => order.Count == 2);
        // A --play launcher reads on the state change whether the game crashed.
        Assert.Equal(["crashed", "exited"], order);
        Assert.Equal(3, crash!.Value.Code);
        // The range allows the one-second run plus startup and scheduling delay.
        Assert.InRange(crash.Value.Stats.Length.TotalSeconds, 0.9, 20);
    }

    [Fact]
    public void ASwitchSetJustBeforePlayReachesTheEngineBesideWhatTheEngineWrote()
    {
        using var box = new Sandbox();
        var ws = Open(box, "");
        using var exited = new ManualResetEventSlim();
        ws.Game.Exited += _ => exited.Set();
        File.AppendAllText(Paths.IniPath, "upscaler = fsr\n");   // changed in game meanwhile
        ws.Ini.Set("cheat_infinite_health", "1");                   // as the Cheats page does, then Play at once

        Assert.Null(ws.StartGame());
        // The file is read right after StartGame, before exit, so both the in-memory cheat and the
        // line appended on disk must already have been merged.
        var ini = File.ReadAllText(Paths.IniPath);
        Assert.True(exited.Wait(10000));
        Assert.Contains("cheat_infinite_health = 1", ini);
        Assert.Contains("upscaler = fsr", ini);
        Assert.Equal("fsr", ws.Ini.Get("upscaler"));
    }

    [Fact]
    public void AProfileSwitchMovesTheSavesAndTheTrophies()
    {
        using var box = new Sandbox();
        var ws = Open(box, "BB_STANDIN_TROPHY=14");
        // Trophies is read once before the profile switch, so the later checks cover an object
        // that existed under the previous profile.
        _ = ws.Trophies;
        using var exited = new ManualResetEventSlim();
        ws.Game.Exited += _ => exited.Set();
        ws.Settings.Set("profile", "second");                      // as the Profiles page's Use does
        var folder = PlayerProfiles.Folder(ws.Settings, "second");

        Assert.Null(ws.StartGame());
        Assert.True(exited.Wait(10000));
        // The trailing newline makes the match cover the whole folder path, not just a prefix of
        // it.
        Assert.Contains("BB_USER_DIR=" + folder + "\n", File.ReadAllText(GameRunner.SessionLog));
        Assert.Equal(folder, ws.Trophies.Folder);
        Assert.Equal([14], ws.Trophies.Unlocked.Keys);
    }

    [Fact]
    public void SafeModeAppliesOnce()
    {
        using var box = new Sandbox();
        var ws = Open(box, "");
        var exits = 0;
        ws.GameStateChanged += () => { if (!ws.Game.Running) Interlocked.Increment(ref exits); };
        ws.Settings.Set("safe_mode_next", true);

        Assert.Null(ws.StartGame());
        WaitFor(() => exits == 1);
        Assert.Contains("BB_OCCLUSION=0", File.ReadAllText(GameRunner.SessionLog));
        // A fresh LauncherSettings reads the file, proving the cleared flag was persisted and not
        // only changed in memory.
        Assert.False(new LauncherSettings(Paths.ConfigFile).Bool("safe_mode_next"));

        Assert.Null(ws.StartGame());
        WaitFor(() => exits == 2);
        // The second session runs without BB_OCCLUSION=0, so the flag was consumed by the first
        // start.
        Assert.DoesNotContain("BB_OCCLUSION=0", File.ReadAllText(GameRunner.SessionLog));
    }

    [Fact]
    public void SaveSoonReachesTheFiles()
    {
        using var box = new Sandbox();
        var ws = Open(box, "");
        using var saved = new ManualResetEventSlim();
        ws.Saved += saved.Set;
        ws.Settings.Set("fps_mode", "120");
        ws.Settings.Set("trophy_volume", 40);
        // An int value set in memory reads back at once, before any save.
        Assert.Equal(40, ws.Settings.Int("trophy_volume"));
        ws.Ini.Set("upscaler", "taa");

        ws.SaveSoon();
        Assert.True(saved.Wait(5000));
        // Fresh instances read from disk show that SaveSoon wrote both the launcher settings and
        // the ini.
        var read = new LauncherSettings(Paths.ConfigFile);
        Assert.Equal(("120", 40), (read.Str("fps_mode"), read.Int("trophy_volume")));
        Assert.Equal("taa", new IniFile(Paths.IniPath).Get("upscaler"));
    }
}
