using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>Starts the game and captures its output into logs/last_session.log.</summary>
public sealed class GameRunner
{
    private Process? _process;
    private StreamWriter? _log;

    /// <summary>
    /// Falls back to the config folder when no port folder is set, so custom launches still get a
    /// log.
    /// </summary>
    public static string SessionLog =>
        Path.Combine(Paths.IsPortDir(Paths.PortDir) ? Paths.PortDir : Paths.ConfigDir, "logs", "last_session.log");

    /// <summary>
    /// Cleared in the Exited handler, so this turns false only after the exit code has been read
    /// and the log closed.
    /// </summary>
    public bool Running => _process is not null;
    public DateTime StartedAt { get; private set; }
    public event Action<string>? Output;
    public event Action<int>? Exited;

    public static bool Custom(LauncherSettings s) => s.Str("launch_method") == "custom";

    /// <summary>Whether the game can write into <paramref name="dir"/>. A copy under Program Files fails here.</summary>
    private static bool Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <returns>null on success, otherwise a message for the user</returns>
    public string? Start(LauncherSettings s)
    {
        if (Running) return "The game is already running.";
        // SdlPad is stopped before launch, so the launcher and the game do not read the
        // same controller at once.
        SdlPad.Stop();

        ProcessStartInfo psi;
        if (Custom(s))
        {
            var command = Paths.Expand(s.Str("custom_command").Trim());
            if (command.Length == 0) return "No custom command is set. Choose one in Settings › Launch.";
            psi = new ProcessStartInfo(command) { Arguments = s.Str("custom_args") };
        }
        else
        {
            if (!Paths.IsPortDir(Paths.PortDir))
                return "The engine folder is not set. Choose it in Settings › Bloodborne PC.";
            // Probed before starting, so a read-only install produces a clear message instead of a
            // game that fails partway through.
            if (!Writable(Path.Combine(Paths.EngineDir, "out")))
                return "Windows does not let the game write into its own folder ("
                    + Paths.PortDir + "), which it needs for its prepared files, logs and saves. "
                    + "This happens under Program Files: move the Bloodborne PC folder somewhere else, "
                    + "such as C:\\Games or your Documents.";
            if (File.Exists(Paths.Start))
            {
                psi = new ProcessStartInfo(Paths.Start);
            }
            else
            {
                // Without a bundled interpreter the "py" launcher is used, and "-3" selects Python
                // 3.
                var python = File.Exists(Paths.Python) ? Paths.Python : "py";
                psi = new ProcessStartInfo(python);
                if (python == "py") psi.ArgumentList.Add("-3");
                psi.ArgumentList.Add(Path.Combine(Paths.EngineDir, "scripts", "run_windows.py"));
            }
            psi.ArgumentList.Add("--game-dir");
            psi.ArgumentList.Add(GameEnvironment.GameDir(s));
        }
        // Without a port folder, for example with a custom command, the launcher's own current
        // directory is used.
        psi.WorkingDirectory = Paths.IsPortDir(Paths.PortDir) ? Paths.EngineDir : Environment.CurrentDirectory;
        // The values from GameEnvironment are copied over the inherited environment, so they
        // replace any variable of the same name in the launcher's environment.
        foreach (var kv in GameEnvironment.Build(s)) psi.Environment[kv.Key] = kv.Value;
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        // the scripts print in UTF-8; without this non-ASCII text turns into "???" under other console encodings
        psi.Environment["PYTHONUTF8"] = "1";
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // game output contains non-ASCII characters; decode them as UTF-8, not the ANSI codepage
        psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
        psi.StandardErrorEncoding = System.Text.Encoding.UTF8;

        try
        {
            var p = new Process { StartInfo = psi };
            // The log is opened before the handlers are attached and the process started, so the
            // first output lines are already captured.
            OpenLog();
            Emit($"Bloodborne Launcher {Updater.CurrentLabel}, engine {Updater.LocalEngine() ?? "unknown"}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            p.OutputDataReceived += (_, e) => { if (e.Data != null) Emit(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Emit(e.Data); };
            p.Exited += (_, _) =>
            {
                int code = -1;
                // Exited can fire before the redirected output has been drained; WaitForExit
                // without a timeout waits for the remaining output, so the log is closed only
                // after the last line.
                try { p.WaitForExit(); code = p.ExitCode; } catch { }
                _process = null;
                CloseLog();
                Exited?.Invoke(code);
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // _process is set only after Start succeeds, so a failed start leaves Running false.
            _process = p;
            StartedAt = DateTime.Now;
            // Only now: a process that ends at once would otherwise clear _process before it is set.
            // One that has already exited still raises Exited.
            p.EnableRaisingEvents = true;
            return null;
        }
        catch (Exception e)
        {
            _process = null;
            CloseLog();
            return "Could not start: " + e.Message;
        }
    }

    private void OpenLog()
    {
        try
        {
            var dir = Path.GetDirectoryName(SessionLog)!;
            Directory.CreateDirectory(dir);
            try
            {
                // The previous log is kept as previous_session.log before FileMode.Create
                // truncates it; if copying fails, the old log is lost and the launch goes ahead
                // anyway.
                if (File.Exists(SessionLog))
                    File.Copy(SessionLog, Path.Combine(dir, "previous_session.log"), overwrite: true);
            }
            catch (IOException) { }
            // FileShare.ReadWrite: the output tab reads this file while it is being written
            var stream = new FileStream(SessionLog, FileMode.Create, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            // Without a BOM, and AutoFlush is on so each line reaches the disk at once and
            // survives a crash.
            _log = new StreamWriter(stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }
        catch
        {
            // If the log cannot be opened, the game still runs and output still reaches the
            // window.
            _log = null;
        }
    }

    /// <summary>The file first, then the window. An overloaded UI must not be able to lose the record
    /// of why the game crashed.</summary>
    private void Emit(string line)
    {
        // Output and error events arrive on separate threads; the lock serialises their writes and
        // protects against CloseLog disposing the writer mid-write.
        lock (this)
        {
            try { _log?.WriteLine(line); } catch { }
        }
        Output?.Invoke(line);
    }

    private void CloseLog()
    {
        lock (this)
        {
            _log?.Dispose();
            _log = null;
        }
    }

    /// <summary>Asks the game and its probe to close, and ends the game if it has not exited after three seconds.</summary>
    public async Task StopAsync()
    {
        // Captured locally because the Exited handler may set _process to null while this method
        // runs.
        var p = _process;
        if (p == null) return;
        // Asking politely matters: a game that is killed mid-write of its cache, save or settings
        // leaves those broken.
        foreach (var q in Process.GetProcessesByName("bb-probe"))
        {
            try { q.CloseMainWindow(); } catch { }
        }
        try { p.CloseMainWindow(); } catch { }
        await Task.WhenAny(p.WaitForExitAsync(), Task.Delay(3000));
        // After the 3000 ms grace period the whole process tree is killed, which also ends any
        // child processes started by the scripts.
        if (!p.HasExited) { try { p.Kill(entireProcessTree: true); } catch { } }
    }
}
