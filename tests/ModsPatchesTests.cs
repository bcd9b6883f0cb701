/*
 * Checks that the mod order and switches, and the patch switches, that the player saves reach the
 * engine through the files GameEnvironment names in BB_MODS_CONFIG and BB_PATCHES_CONFIG. It also
 * checks that they hold up when folders change or the profile is reloaded. Mods.Load merges the
 * saved list with the folders on disk. Patches.Discover reads the patch files, and the profile
 * written by Patches.Save decides what IsOn reports.
 */
using System.Text.Json.Nodes;
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class ModsPatchesTests
{
    [Fact]
    public void ModOrderAndSwitchesReachTheEngineAndNewFoldersJoinAtTheEnd()
    {
        using var box = new Sandbox();
        var folder = GameEnvironment.ModsDir(box.Settings);
        foreach (var name in new[] { "a", "b", "c" }) Directory.CreateDirectory(Path.Combine(folder, name));
        var mods = Mods.Load(folder);
        // The order is saved as c, a, b with a switched off. Load must keep that order and not the
        // folders' alphabetical one.
        Mods.Save([mods[2], mods[0] with { Enabled = false }, mods[1]]);

        var saved = JsonNode.Parse(File.ReadAllText(GameEnvironment.Build(box.Settings)["BB_MODS_CONFIG"]))!.AsArray();
        Assert.Equal("c a b", string.Join(" ", saved.Select(m => (string?)m!["name"])));
        Assert.False((bool)saved[1]!["enabled"]!);

        // A folder gone drops out; a new one joins at the end, on.
        Directory.Delete(Path.Combine(folder, "b"));
        Directory.CreateDirectory(Path.Combine(folder, "0new"));
        // b has no folder now, so it drops out. 0new sorts first by name, but it still joins at
        // the end, switched on.
        Assert.Equal([new("c", true), new("a", false), new Mods.Entry("0new", true)], Mods.Load(folder));
    }

    static string Meta(string name, string ver = "01.09") =>
        $"<Metadata Title=\"Bloodborne\" Name=\"{name}\" Author=\"me\" Note=\"\" PatchVer=\"1.0\" AppVer=\"{ver}\">" +
        "<PatchList><Line Type=\"bytes\" Address=\"0x400000\" Value=\"90\"/></PatchList></Metadata>";

    [Fact]
    public void PatchesAreFoundAndTheirSwitchesSurviveAReload()
    {
        using var box = new Sandbox();
        var folder = GameEnvironment.PatchesDir(box.Settings);
        Directory.CreateDirectory(folder);
        // The engine's own file (off until switched on) and the player's (on once added).
        File.WriteAllText(Path.Combine(folder, "Bloodborne.xml"), $"<Patch>{Meta("Region EU (CUSA00207)")}</Patch>");
        File.WriteAllText(Path.Combine(folder, "mine.xml"), $"<Patch>{Meta("Res 2560x1440")}{Meta("Lamps")}{Meta("Old", "01.00")}</Patch>");

        var found = Patches.Discover(folder);
        // "Old" targets AppVer 01.00 and is expected to be left out. The rest keep their file and
        // document order.
        Assert.Equal(["Region EU (CUSA00207)", "Res 2560x1440", "Lamps"], found.Select(p => p.Name));
        Assert.Empty(Patches.RegionChanging(folder));
        Assert.Equal("Res 2560x1440", Assert.Single(Patches.ResolutionSetting(folder)).Name);

        // Every patch but the resolution one is switched on. Afterwards the region patch, which
        // was off as part of the engine's own file, counts as changing the region, and the
        // resolution patch no longer counts.
        Patches.Save(found.Select(p => (p, p.Name != "Res 2560x1440")));
        Assert.True(File.Exists(GameEnvironment.Build(box.Settings)["BB_PATCHES_CONFIG"]));
        var profile = Patches.LoadProfile();
        Assert.Equal([true, false, true], found.Select(p => Patches.IsOn(p, profile)));
        Assert.Equal("Region EU (CUSA00207)", Assert.Single(Patches.RegionChanging(folder)).Name);
        Assert.Empty(Patches.ResolutionSetting(folder));
    }
}
