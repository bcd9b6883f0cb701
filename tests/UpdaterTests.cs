/*
 * Checks Updater against a local ReleasesServer that serves release folders built on the fly. It
 * covers tag parsing and ordering, when a full package is needed, the release listing, installing
 * a package over the engine folder, and the Workspace's update check. Serve sets the static
 * Updater.Server to the new server, so a test starts one before it lists or installs anything.
 */
using System.IO.Compression;
using BloodborneLauncher.Core;
using ReleasesStandIn;
using Xunit;

namespace BloodborneLauncher.Tests;

public class UpdaterTests
{
    private static Updater.Release R(string tag, string? exe = "exe")
    {
        var (v, beta) = Updater.ParseTag(tag)!.Value;
        // Builds a release with only the fields the comparisons use. A null exe gives a release
        // without a launcher asset.
        return new(tag, tag, v, beta, "", "zip", 0, exe, 0);
    }

    /// <summary>The stand-in over a releases folder with a launcher, notes and a package for each tag.</summary>
    private static ReleasesServer Serve(Sandbox box, params string[] tags)
    {
        var folder = Path.Combine(box.Root, "releases");
        foreach (var tag in tags)
        {
            var dir = Directory.CreateDirectory(Path.Combine(folder, tag)).FullName;
            File.WriteAllText(Path.Combine(dir, "notes.md"), "Notes of " + tag);
            File.WriteAllText(Path.Combine(dir, Updater.LauncherAsset), "launcher");
            using var zip = ZipFile.Open(Path.Combine(dir, Updater.PackageAsset), ZipArchiveMode.Create);
            // Every entry holds the tag as its text, so a test can tell an installed file from one
            // the player kept.
            foreach (var name in new[] { "version.txt", "run.py", "out/lib.dll", "bbport.ini", "user/default/save", "blocked.dll", "patches/Bloodborne.xml", "patches/own.xml" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(tag);
        }
        var server = new ReleasesServer(folder);
        Updater.Server = server.Address;
        return server;
    }

    /// <summary>
    /// Keeps only the last value reported, which is enough to check that progress ends at 1.
    /// </summary>
    private sealed class Last : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }

    /// <summary>
    /// A stable release is newer than any beta of the same version. A beta is older than its stable
    /// release, and equal tags are not newer.
    /// </summary>
    [Theory]
    [InlineData("v1.4.0", "v1.4.0-beta9", true)]
    [InlineData("v1.4.0-beta2", "v1.4.0", false)]
    [InlineData("v1.4.0", "v1.4.0", false)]
    public void StableIsNewerThanItsBetas(string tag, string than, bool newer)
    {
        var t = Updater.ParseTag(than)!.Value;
        Assert.Equal(newer, R(tag).IsNewerThan(t.Version, t.Beta));
    }

    // The stand-in engine is v1.4.0.
    [Theory]
    [InlineData("v1.4.3", "exe", false)]
    [InlineData("v1.5.0", "exe", true)]
    [InlineData("v1.4.1-beta1", "exe", true)]
    [InlineData("v1.4.3", null, true)]
    public async Task PackageWhenTheEngineDiffers(string tag, string? exe, bool package)
    {
        // With the engine at v1.4.0, patch release v1.4.3 needs only the launcher. A new minor
        // version or a beta of another patch needs the package, and so does a release with no
        // launcher asset, even at v1.4.3.
        using var box = new Sandbox();
        Assert.Equal(package, await Updater.NeedsPackageAsync(R(tag, exe)));
    }

    [Fact]
    public async Task ListsTheStandInsReleasesNewestFirst()
    {
        using var box = new Sandbox(engine: false);
        // nightly is not a version tag and is left out. Betas of one version sort by their number
        // and sit above the older stable releases.
        using var server = Serve(box, "v0.9.0", "v1.2.0-beta2", "v1.1.0", "nightly", "v1.2.0-beta1");
        var all = await Updater.AllAsync();
        Assert.Equal(["v1.2.0-beta2", "v1.2.0-beta1", "v1.1.0", "v0.9.0"], all.Select(r => r.Tag));
        // The launcher asset holds the 8 bytes of "launcher", and Beta is the number after -beta.
        Assert.Equal((new Version(1, 2, 0), 2, "Notes of v1.2.0-beta2", 8L), (all[0].Version, all[0].Beta, all[0].Notes, all[0].ExeSize));
        // The stable channel passes over the newer betas.
        Assert.Equal("v1.1.0", (await Updater.LatestAsync(beta: false))!.Tag);
        Assert.Equal("v1.2.0-beta2", (await Updater.LatestAsync(beta: true))!.Tag);
    }

    [Fact]
    public async Task PackageReplacesTheEngineButNotThePlayersFiles()
    {
        using var box = new Sandbox();
        using var server = Serve(box, "v99.0.0");
        File.WriteAllText(Path.Combine(box.Port, "version.txt"), "v0.0.1");
        File.WriteAllText(Path.Combine(box.Port, "bbport.ini"), "mine");
        Directory.CreateDirectory(Path.Combine(box.Port, "patches"));
        foreach (var patch in new[] { "Bloodborne.xml", "own.xml" }) File.WriteAllText(Path.Combine(box.Port, "patches", patch), "mine");
        // A folder where the package has a file: that fails even as root.
        Directory.CreateDirectory(Path.Combine(box.Port, "blocked.dll"));
        // version.txt reads v0.0.1, so the engine counts as outdated before the install.
        Assert.True(Updater.EngineOutdated);

        var progress = new Last();
        var left = await Updater.InstallAsync((await Updater.AllAsync())[0], package: true, progress);

        // The install goes on past the file it cannot write and returns that file's name.
        Assert.Equal(["blocked.dll"], left);
        Assert.Equal(1, progress.Value);
        Assert.Equal("v99.0.0", File.ReadAllText(Path.Combine(box.Port, "out", "lib.dll")));
        // bbport.ini is the player's and is kept, and the package's user folder is not unpacked.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(box.Port, "bbport.ini")));
        // The built-in patches come with every update; the player's own patch of the same name stays.
        Assert.Equal("v99.0.0", File.ReadAllText(Path.Combine(box.Port, "patches", "Bloodborne.xml")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(box.Port, "patches", "own.xml")));
        Assert.False(Directory.Exists(Path.Combine(box.Port, "user")));
        Assert.False(Updater.EngineOutdated);
        // Replaced files are kept with a .old suffix, and CleanUp removes all of them.
        Assert.True(File.Exists(Path.Combine(box.Port, "run.py.old")));
        Updater.CleanUp();
        Assert.Empty(Directory.GetFiles(box.Port, "*.old", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task CheckOffersTheNewestOfTheChannel()
    {
        using var box = new Sandbox();
        var server = Serve(box, "v0.0.1", "v99.0.0-beta1");
        box.Settings.Set("releases_server", server.Address);
        box.Settings.Save();
        // With Updater.Server cleared, the Workspace has to take the address from the saved
        // releases_server setting.
        Updater.Server = "";
        var ws = new Workspace();
        await Task.Run(ws.Initialise);      // no UI thread: events come inline
        var logged = new List<LogLevel>();
        ws.Logged += (_, level) => logged.Add(level);
        var changes = 0;
        ws.UpdateStateChanged += () => changes++;

        await ws.CheckForUpdatesAsync(quiet: true);
        Assert.Equal("v0.0.1", ws.Latest!.Tag);
        // v0.0.1 is older than the engine, so it is the latest release but not an update.
        Assert.Null(ws.Update);
        ws.Settings.Set("update_channel", "beta");
        // The switch to the beta channel takes effect on the next check, with no new Workspace.
        await ws.CheckForUpdatesAsync(explicitCheck: false);
        Assert.Equal("v99.0.0-beta1", ws.Update!.Tag);

        server.Dispose();
        await ws.CheckForUpdatesAsync(quiet: true);
        await ws.CheckForUpdatesAsync();
        // Of the checks made after subscribing, only the beta check that found an update and the
        // non-quiet check that failed are expected to log anything.
        Assert.Equal([LogLevel.Good, LogLevel.Warn], logged);
        Assert.Equal(4, changes);
    }
}
