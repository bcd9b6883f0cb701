using System.IO;
using System.Windows.Media;

namespace BloodborneLauncher.Views;

/// <summary>The trophy sound: a .wav of the player's, or a short chime made here.</summary>
public static class Chime
{
    // Held while it plays: a player nothing refers to can be collected mid-sound.
    private static MediaPlayer? _player;
    private static string? _builtIn;

    /// <param name="volume">0 to 100.</param>
    /// <param name="file">A .wav; empty (or gone) plays the built-in chime.</param>
    public static void Play(int volume, string file)
    {
        var path = File.Exists(file) ? Path.GetFullPath(file) : BuiltIn();
        _player?.Close();
        _player = new MediaPlayer { Volume = Math.Clamp(volume, 0, 100) / 100.0 };
        _player.Open(new Uri(path));
        _player.Play();
    }

    /// <summary>Two bell-like notes, written once to the temp folder because MediaPlayer plays files.</summary>
    private static string BuiltIn()
    {
        if (_builtIn != null && File.Exists(_builtIn)) return _builtIn;
        const int rate = 44100;
        static double Note(double t, double hz) => t < 0 ? 0 : Math.Sin(2 * Math.PI * hz * t) * Math.Exp(-6 * t);
        var samples = new short[rate * 7 / 10];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = (double)i / rate;
            samples[i] = (short)((Note(t, 880) + Note(t - 0.12, 1318.5)) * 0.35 * short.MaxValue);
        }
        var path = Path.Combine(Path.GetTempPath(), "BloodborneLauncher-chime.wav");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // A plain 16-bit mono PCM file: RIFF header, format chunk, data chunk.
            w.Write("RIFF"u8);
            w.Write(36 + samples.Length * 2);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data"u8);
            w.Write(samples.Length * 2);
            foreach (var sample in samples) w.Write(sample);
        }
        return _builtIn = path;
    }
}
