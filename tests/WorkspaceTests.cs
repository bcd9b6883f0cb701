using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class WorkspaceTests
{
    /// <summary>A workspace over the sandbox's engine, with <paramref name="env"/> passed to the stand-in.</summary>
    private static Workspace Open(Sandbox box, string env)
    {
        box.Settings.Set("port_dir", box.Port);
        box.Settings.Set("extra_env", env);
        box.Settings.Save();
        var ws = new Workspace();
        ws.Initialise();
        return ws;
    }

    private static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    [Fact]
    public async Task StopIsNoCrash()
    {
        using var box = new Sandbox();
        var ws = Open(box, "BB_STANDIN_SECONDS=30");
        int changes = 0, crashes = 0;
        ws.GameStateChanged += () => Interlocked.Increment(ref changes);
        ws.GameCrashed += (_, _) => Interlocked.Increment(ref crashes);

        Assert.Null(ws.StartGame());
        Assert.True(ws.Game.Running);
        await ws.StopGameAsync();
        WaitFor(() => changes == 2);
        Assert.False(ws.Game.Running);
        Assert.Equal(0, crashes);
    }

    [Fact]
    public void NonZeroExitIsCrashWithLength()
    {
        using var box = new Sandbox();
        var ws = Open(box, "BB_STANDIN_SECONDS=1 BB_STANDIN_EXIT=3");
        (int Code, SessionStats Stats)? crash = null;
        ws.GameCrashed += (code, stats) => crash = (code, stats);

        Assert.Null(ws.StartGame());
        WaitFor(() => crash != null);
        Assert.Equal(3, crash!.Value.Code);
        Assert.InRange(crash.Value.Stats.Length.TotalSeconds, 0.9, 20);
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
        Assert.False(new LauncherSettings(Paths.ConfigFile).Bool("safe_mode_next"));

        Assert.Null(ws.StartGame());
        WaitFor(() => exits == 2);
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
        ws.Ini.Set("upscaler", "taa");

        ws.SaveSoon();
        Assert.True(saved.Wait(5000));
        Assert.Equal("120", new LauncherSettings(Paths.ConfigFile).Str("fps_mode"));
        Assert.Equal("taa", new IniFile(Paths.IniPath).Get("upscaler"));
    }
}
