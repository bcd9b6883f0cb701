/*
 * Checks TrophyTracker, which reads a trophies.log of "id time" lines from a user folder, and the
 * Workspace that watches that log while the game runs. Tracker writes the log before constructing
 * the tracker, so each test starts from a known file. The first test runs the engine so that one
 * unlock arrives during the session while another is already in the log.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class TrophyTests
{
    private static TrophyTracker Tracker(Sandbox box, string log)
    {
        var folder = Path.Combine(box.Root, "user");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "trophies.log"), log);
        return new TrophyTracker(folder);
    }

    [Fact]
    public void StandInRunAddsItsUnlockToTheWorkspace()
    {
        using var box = new Sandbox();
        var ws = new Workspace();
        ws.Initialise();
        ws.Settings.Set("port_dir", box.Port);
        // This variable makes the engine write unlock 14 to the log during the run, which is the
        // unlock the test then expects to see announced.
        ws.Settings.Set("extra_env", "BB_STANDIN_TROPHY=14");
        ws.ResolvePort();
        // Already in the log before the watch starts: not announced.
        var user = GameEnvironment.UserDir(ws.Settings);
        Directory.CreateDirectory(user);
        File.WriteAllText(Path.Combine(user, "trophies.log"), "5 100\n");
        var announced = new List<int>();
        using var seen = new ManualResetEventSlim();
        using var exited = new ManualResetEventSlim();
        ws.TrophyUnlocked += t => { announced.Add(t.Id); seen.Set(); };
        ws.Game.Exited += _ => exited.Set();

        Assert.Null(ws.StartGame());

        // Exited can come before the unlock is seen, so both waits are needed, and the
        // announcement gets up to five seconds more.
        Assert.True(exited.Wait(10000) && seen.Wait(5000));
        Assert.Equal(new[] { 14 }, announced);
        // 5 was in the log before the start, so it is counted but not announced.
        Assert.Equal(new[] { 5, 14 }, ws.Trophies.Unlocked.Keys.Order());
    }

    [Fact]
    public void UnlocksGiveCountsPointsAndProgressPerPart()
    {
        using var box = new Sandbox(engine: false);
        using var t = Tracker(box, "0 100\n14 200\n38 300\n");

        Assert.Equal(3, t.Count);
        // The points and progress are totals the tracker derives from ids 0, 14 and 38; the times
        // play no part.
        Assert.Equal(180 + 15 + 90, t.EarnedPoints);
        Assert.Equal((2, 34), t.Progress());
        Assert.Equal((1, 6), t.Progress(true));
    }

    [Fact]
    public void MalformedLinesAreSkippedAndARepeatKeepsTheFirstTime()
    {
        using var box = new Sandbox(engine: false);
        // Only "14 100" is kept. Lines with no time, an id of 99 or -1, a time that is not a
        // number, or extra fields are dropped. The \r is tolerated, and the later 14 does not
        // replace the first one's time.
        using var t = Tracker(box, "junk\n14\n99 5\n-1 5\n3 soon\n14 100\r\n14 200\n7 1 2\n");

        Assert.Equal(new Dictionary<int, long> { [14] = 100 }, t.Unlocked);
    }

    [Fact]
    public void ResetKeepsTheLogAsABackupAndStartsOver()
    {
        using var box = new Sandbox(engine: false);
        using var t = Tracker(box, "14 100\n");

        // Reset moves the log aside into the same folder and returns its path. With no log left, a
        // second Reset returns null.
        var backup = t.Reset();

        Assert.Equal("14 100\n", File.ReadAllText(backup!));
        Assert.Equal(t.Folder, Path.GetDirectoryName(backup));
        Assert.False(File.Exists(t.LogPath));
        Assert.Equal(0, t.Count);
        Assert.Null(t.Reset());
    }

    [Fact]
    public void OnlyABuildThatNamesTheLogReportsTrophies()
    {
        using var box = new Sandbox();
        // Only the build under out is expected to report trophies, and a file that does not exist
        // counts as not reporting.
        Assert.True(TrophyTracker.RuntimeReportsTrophies(Path.Combine(box.Port, "out", "bb-probe.exe")));
        Assert.False(TrophyTracker.RuntimeReportsTrophies(Path.Combine(box.Port, "Bloodborne.exe")));
        Assert.False(TrophyTracker.RuntimeReportsTrophies(Path.Combine(box.Port, "none.exe")));
    }
}
