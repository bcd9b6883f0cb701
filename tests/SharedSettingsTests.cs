/*
 * Checks SharedSettings, which turns one PC's ini and launcher settings into a snapshot, writes it
 * as a BBPC1 code or as JSON, and offers another PC only the shared keys whose values differ. Take
 * gathers the snapshot, ToCode and ToJson write it, and Parse reads either form back. Changes
 * compares a snapshot against a target ini and settings for the chosen parts, and Apply writes
 * those parts.
 */
using BloodborneLauncher.Core;
using Xunit;
using static BloodborneLauncher.Core.SharedSettings;

namespace BloodborneLauncher.Tests;

public class SharedSettingsTests
{
    static readonly Part[] All = [Part.Settings, Part.Controls, Part.Cheats];

    [Fact]
    public void ACodeCarriesTheSettingsAndApplyWritesOnlyTheDifferences()
    {
        using var box = new Sandbox();
        var ini = new IniFile(Paths.IniPath);
        foreach (var (k, v) in new[] { ("upscaler", "dlss"), ("sharpness", "0.8"), ("graphics_bloom", "1.00"),
                     ("pad_cross", "jump"), ("cheat_infinite_health", "1"), ("output_res", "3840x2160") })
            ini.Set(k, v);
        ini.Save();
        box.Settings.Set("exp_fast_loading", true);
        box.Settings.Set("sound_output", "directsound");
        box.Settings.Set("fps_mode", "144");
        var mine = Take(ini, box.Settings);

        var code = ToCode(mine);
        Assert.StartsWith("BBPC1:", code);
        // Parse must find the code inside surrounding text, even with the prefix in lower case and
        // a trailing newline.
        var back = Parse("here you go: bbpc1:" + code[6..] + "\n");
        Assert.Equal(ToJson(mine, false), ToJson(back, false));
        Assert.Equal(ToJson(mine, true), ToJson(Parse(ToJson(mine, true)), true));

        // Another PC at the defaults: display, frame rate and a slider at the same value stay out.
        var path = Path.Combine(box.Root, "other");
        var (otherIni, other) = (new IniFile(path + ".ini"), new LauncherSettings(path + ".json"));
        var changes = Changes(back, otherIni, other, All);
        Assert.Equal(["upscaler", "sharpness", "exp_fast_loading", "sound_output", "pad_cross", "cheat_infinite_health"],
            changes.Select(c => c.Key));
        // Describe gives the label, then the target's current value, then the incoming one.
        Assert.Equal("Upscaler: FSR 4 → DLSS", Describe(changes[0]));

        // Applying only Settings must write both files. The Controls and Cheats changes must still
        // be offered afterwards.
        Apply(back, otherIni, other, [Part.Settings]);
        Assert.Equal("dlss", new IniFile(path + ".ini").Get("upscaler"));
        Assert.True(new LauncherSettings(path + ".json").Bool("exp_fast_loading"));
        Assert.Equal(["pad_cross", "cheat_infinite_health"], Changes(back, otherIni, other, All).Select(c => c.Key));
    }

    [Fact]
    public void KeysAndValuesOutsideTheSharedOnesAreNeverOffered()
    {
        using var box = new Sandbox();
        // Keys outside the shared set, a value the key does not allow, values or keys holding a
        // newline, and cheat_infinite_health set to 2 must all be dropped.
        var snap = Parse("""{"from":"eve","settings":{"custom_command":"calc.exe","draw_pipe":"sideways","upscaler":"dlss\nextra_env = X=1"},"controls":{"pad_a=1\nb":"x"},"cheats":{"cheat_infinite_health":"2"}}""");
        Assert.Empty(Changes(snap, new IniFile(Paths.IniPath), box.Settings, All));
    }

    /// <summary>
    /// Plain text, JSON without the snapshot's sections, and a code whose payload cannot be read
    /// must each throw FormatException.
    /// </summary>
    [Theory]
    [InlineData("hello there")]
    [InlineData("""{"ui_theme":"crimson"}""")]
    [InlineData("BBPC1:AAAA")]
    public void ParseRefusesWhatIsNeitherACodeNorASettingsFile(string text) =>
        Assert.Throws<FormatException>(() => Parse(text));
}
