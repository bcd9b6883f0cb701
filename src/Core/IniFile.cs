using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// bbport.ini, "key = value" lines. The engine reads and writes it too, so lines the launcher
/// does not set (comments, keys it does not know) are kept as they are.
/// </summary>
public sealed class IniFile
{
    private List<string> _lines;
    // What the launcher set since its last save: only these go over what the engine wrote meanwhile.
    private readonly Dictionary<string, string> _set = [];

    public string Path { get; }

    public IniFile(string path)
    {
        Path = path;
        _lines = Read();
    }

    public string Get(string key, string fallback = "") => Find(key) is { } i ? ValueOf(_lines[i]) : fallback;

    public void Set(string key, string value)
    {
        _set[key] = value;
        Put(key, value);
    }

    public void Save()
    {
        _lines = Read();
        foreach (var (key, value) in _set) Put(key, value);
        _set.Clear();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllLines(Path, _lines);
    }

    private List<string> Read() => File.Exists(Path) ? [.. File.ReadAllLines(Path)] : [];

    private void Put(string key, string value)
    {
        var line = key + " = " + value;
        if (Find(key) is { } i) _lines[i] = line;
        else _lines.Add(line);
    }

    private int? Find(string key)
    {
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i].TrimStart();
            if (line.StartsWith(';') || line.StartsWith('#')) continue;
            var eq = line.IndexOf('=');
            if (eq > 0 && line[..eq].Trim() == key) return i;
        }
        return null;
    }

    private static string ValueOf(string line) => line[(line.IndexOf('=') + 1)..].Trim();
}
