/*
 * Checks that the source stamp changes with the sources but not with files under obj. It also
 * checks that the stamp can be written to the app folder and read back together with its build
 * time.
 */
using BloodborneLauncher.Build;
using Xunit;

namespace BloodborneLauncher.Tests;

public class SourceStampTests
{
    [Fact]
    public void StampFollowsTheSourcesNotTheBuildOutput()
    {
        using var box = new Sandbox(engine: false);
        var src = Directory.CreateDirectory(Path.Combine(box.Root, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "BloodborneLauncher.csproj"), "<Project />");
        File.WriteAllText(Path.Combine(src, "App.cs"), "class App {}");
        // The checkout root and project name are passed in; here the project sits under src.
        var first = SourceStamp.Compute(box.Root, "BloodborneLauncher");

        Directory.CreateDirectory(Path.Combine(src, "obj"));
        File.WriteAllText(Path.Combine(src, "obj", "App.dll"), "built");
        Assert.Equal(first, SourceStamp.Compute(box.Root, "BloodborneLauncher"));

        // A one-character edit must change the stamp.
        File.WriteAllText(Path.Combine(src, "App.cs"), "class App { }");
        var changed = SourceStamp.Compute(box.Root, "BloodborneLauncher");
        Assert.NotEqual(first, changed);

        var app = SourceStamp.AppDirOf(box.Root);
        // Before any Write, Read gives an empty stamp and the default time.
        Assert.Equal(("", default(DateTime)), SourceStamp.Read(app));
        var built = DateTime.UtcNow;
        SourceStamp.Write(app, changed, built);
        Assert.Equal((changed, built), SourceStamp.Read(app));
    }
}
