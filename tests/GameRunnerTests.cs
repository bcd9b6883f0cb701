/*
 * Runs the engine copied into the sandbox through GameRunner and checks what it leaves in the
 * session log. It also checks how GameEnvironment turns launcher settings into the environment
 * variables the game starts with. The Run helper hooks Exited before calling Start and waits on a
 * TaskCompletionSource, so an exit that fires while Start is still running is caught. The
 * environment tests call Build directly and read the returned dictionary, so they start no
 * process.
 */
using System.Text;
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class GameRunnerTests
{
    /// <summary>Starts the game through GameRunner and waits for it to end: the exit code and the session log.</summary>
    private static (int Code, string Log) Run(LauncherSettings s)
    {
        var game = new GameRunner();
        var exited = new TaskCompletionSource<int>();
        // TrySetResult does not throw if the source has already completed, so a repeated Exited
        // call cannot fail the test.
        game.Exited += code => exited.TrySetResult(code);
        // Start returns null when the game starts and a message when it refuses, as
        // StartRefusesWhatCannotRun shows.
        Assert.Null(game.Start(s));
        // The wait is bounded, so a game that never ends fails with this message instead of
        // hanging the run.
        Assert.True(exited.Task.Wait(15000), "the game did not exit");
        Assert.False(game.Running);
        // The log is read only after Exited has fired, by which point the engine's output up to
        // its exit line is expected to be in the file.
        return (exited.Task.Result, File.ReadAllText(GameRunner.SessionLog));
    }

    [Fact]
    public void EngineOutputReachesSessionLogWithExitCode()
    {
        using var box = new Sandbox();
        box.Settings.Set("game_dir", box.Root);
        box.Settings.Set("fps_mode", "90");
        // The variable from extra_env makes the engine end with code 3. The code must come through
        // Exited unchanged and show in the log as "exit 3".
        box.Settings.Set("extra_env", "BB_STANDIN_EXIT=3");
        var (code, log) = Run(box.Settings);
        Assert.Equal(3, code);
        // SessionLog is static and must follow Paths.PortDir, which each Sandbox sets to its own
        // folder.
        Assert.Equal(Path.Combine(box.Port, "logs", "last_session.log"), GameRunner.SessionLog);
        Assert.Contains("args: --game-dir " + box.Root, log);
        // The engine prints each variable as NAME=value followed by a newline, so the trailing \n
        // pins the value to exactly 90.
        Assert.Contains("BB_FPS=90\n", log);
        Assert.Contains("BB_GAME_DIR=" + box.Root + "\n", log);
        Assert.Contains("exit 3", log);
    }

    [Fact]
    public void CustomCommandRunsWithItsArguments()
    {
        using var box = new Sandbox();
        box.Settings.Set("launch_method", "custom");
        box.Settings.Set("custom_command", Path.Combine(box.Port, "Bloodborne.exe"));
        box.Settings.Set("custom_args", "--hello there");
        var (code, log) = Run(box.Settings);
        Assert.Equal(0, code);
        Assert.Contains("args: --hello there\n", log);
        // A custom command still receives the launcher's environment, as BB_PREBUILT=1 in its
        // output shows.
        Assert.Contains("BB_PREBUILT=1", log);
    }

    [Fact]
    public void ACommandThatEndsAtOnceIsNotLeftRunning()
    {
        using var box = new Sandbox();
        box.Settings.Set("launch_method", "custom");
        // echo prints its argument and exits almost at once, which races GameRunner storing the
        // process it started.
        box.Settings.Set("custom_command", "/bin/echo");
        box.Settings.Set("custom_args", "done");
        // Many starts: an exit that came before Start had stored the process left it "running" only now and then.
        for (var i = 0; i < 200; i++) Assert.EndsWith("done\n", Run(box.Settings).Log);
    }

    [Theory]
    [InlineData(true, "custom", "No custom command")]
    [InlineData(false, "port", "engine folder is not set")]
    public void StartRefusesWhatCannotRun(bool engine, string method, string message)
    {
        // With engine false, Paths.PortDir is cleared, which is what makes the port row fail. The
        // custom row keeps an engine but gets a command of only spaces, which must count as no
        // command.
        using var box = new Sandbox(engine);
        box.Settings.Set("launch_method", method);
        box.Settings.Set("custom_command", "  ");
        var game = new GameRunner();
        Assert.Contains(message, game.Start(box.Settings));
        // A refused start must leave Running false.
        Assert.False(game.Running);
    }
}

public class GameEnvironmentTests
{
    /// <summary>
    /// fps_mode maps to the three variables as the rows give them. uncap sets a limit and vblank of
    /// 0. 30 runs with a 60 Hz vblank. 75, a value outside the list, falls back to 60 for all
    /// three.
    /// </summary>
    [Theory]
    [InlineData("30", "30", "30", "60")]
    [InlineData("90", "90", "90", "90")]
    [InlineData("uncap", "uncap", "0", "0")]
    [InlineData("75", "60", "60", "60")]
    public void FrameRateMapping(string mode, string fps, string limit, string vblank)
    {
        using var box = new Sandbox();
        box.Settings.Set("fps_mode", mode);
        var env = GameEnvironment.Build(box.Settings);
        Assert.Equal((fps, limit, vblank), (env["BB_FPS"], env["BB_FPS_LIMIT"], env["BB_VBLANK_HZ"]));
    }

    [Fact]
    public void SafeModeOverridesSwitchesButNotExtraEnv()
    {
        using var box = new Sandbox();
        var s = box.Settings;
        // With safe_mode_next on, the switched-on features must be left out or forced to 0 and
        // mods must be off. BB_OCCLUSION from extra_env must still come through.
        foreach (var key in new[] { "exp_fast_loading", "exp_frame_pacing", "exp_vram_budget", "audio_priority", "safe_mode_next" })
            s.Set(key, true);
        s.Set("sound_output", "directsound_large");
        s.Set("extra_env", "BB_OCCLUSION=1");
        var env = GameEnvironment.Build(s);
        Assert.False(env.ContainsKey("BB_FAST_LOADING"));
        Assert.False(env.ContainsKey("SDL_AUDIO_DRIVER"));
        Assert.Equal("0", env["BB_PRECISE_PACING"]);
        Assert.Equal("0", env["BB_GC_PRESSURE_PERCENT"]);
        Assert.Equal("0", env["BB_AUDIO_THREAD_PRIORITY"]);
        Assert.Equal("0", env["BB_MODS_ENABLED"]);
        Assert.Equal("1", env["BB_OCCLUSION"]);
    }

    [Fact]
    public void ExtraEnvParsing()
    {
        using var box = new Sandbox();
        // Tokens are split on spaces and then on their first '=', so "C=a=b" gives "a=b". A token
        // with no name or no '=' is dropped, a repeated name keeps its last value, an empty value
        // is kept, and BB_FPS=75 overrides the value the launcher sets itself.
        box.Settings.Set("extra_env", "=x junk BB_FPS=75 A=1 A=2 B= C=a=b");
        var env = GameEnvironment.Build(box.Settings);
        Assert.Equal(("75", "2", "", "a=b"), (env["BB_FPS"], env["A"], env["B"], env["C"]));
        Assert.False(env.ContainsKey("") || env.ContainsKey("junk"));
    }

    [Fact]
    public void TokenGoesOnlyWithItsName()
    {
        using var box = new Sandbox();
        // The token alone must not be passed. Both variables appear only once hd_name is set.
        box.Settings.HuntersDreamToken = "secret";
        Assert.False(GameEnvironment.Build(box.Settings).ContainsKey("BB_THD_TOKEN"));
        box.Settings.Set("hd_name", "Gehrman");
        var env = GameEnvironment.Build(box.Settings);
        Assert.Equal(("secret", "Gehrman"), (env["BB_THD_TOKEN"], env["BB_THD_ONLINE_ID"]));
    }

    [Theory]
    [InlineData("\\\\.\\display2", "\\\\.\\DISPLAY2")]
    [InlineData("\\\\.\\DISPLAY9", null)]
    public void ChosenMonitorOnlyWhenConnected(string device, string? expected)
    {
        var env = new Dictionary<string, string>();
        // The device name is matched without regard to case, and BB_DISPLAY takes the connected
        // monitor's own spelling. A device that is not in the list sets nothing.
        WindowsMonitors.ApplyEnvironment(device, [new("\\\\.\\DISPLAY1", "1", 1920, 1080), new("\\\\.\\DISPLAY2", "2", 2560, 1440)], env);
        Assert.Equal(expected, env.GetValueOrDefault("BB_DISPLAY"));
    }

    /// <summary>A param.sfo with one entry, CATEGORY = <paramref name="category"/>.</summary>
    private static void Sfo(string dir, string category)
    {
        Directory.CreateDirectory(Path.Combine(dir, "sce_sys"));
        using var w = new BinaryWriter(File.Create(Path.Combine(dir, "sce_sys", "param.sfo")));
        w.Write("\0PSF"u8);
        foreach (var v in new[] { 0x101, 36, 48, 1 }) w.Write(v);
        w.Write((short)0); w.Write((short)0x204); w.Write(3); w.Write(4); w.Write(0);
        w.Write("CATEGORY\0\0\0\0"u8);
        // The value follows the key table as the category text with two NUL bytes after it.
        w.Write(Encoding.ASCII.GetBytes(category + "\0\0"));
    }

    [Theory]
    [InlineData("ac", "dlc", "dlc")]
    [InlineData("ac", "addcont/CUSA1", "addcont")]
    [InlineData("gd", "dlc", null)]
    public void DlcFoundBesideTheGame(string category, string folder, string? expected)
    {
        // An "ac" category in a folder beside the game folder is taken as DLC. When the sfo sits
        // one level down, as in addcont/CUSA1, the top folder is the one reported. A "gd" category
        // is not taken as DLC.
        using var box = new Sandbox();
        var game = Path.Combine(box.Root, "game");
        Directory.CreateDirectory(game);
        Sfo(Path.Combine(box.Root, folder), category);
        box.Settings.Set("game_dir", game);
        var env = GameEnvironment.Build(box.Settings);
        Assert.Equal(expected == null ? null : Path.Combine(box.Root, expected), env.GetValueOrDefault("BB_DLC_DIR"));
    }
}
