// Build Launcher --wait-pid N [--force]: started by the launcher's Settings › Rebuild. Waits for
// that launcher to exit, builds it from the checkout's sources into the app folder (unless the
// stamp there says the sources have not changed; always with --force), writes the stamp and
// starts the launcher again.
using System.Diagnostics;
using BloodborneLauncher.Build;

var force = args.Contains("--force");
var at = Array.IndexOf(args, "--wait-pid");
if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var pid))
{
    // The launcher's files cannot be replaced while it runs. A process already gone is fine.
    try { using var launcher = Process.GetProcessById(pid); launcher.WaitForExit(); }
    catch (ArgumentException) { }
}

// The checkout: the folder above this program with src/BloodborneLauncher.csproj.
var root = new DirectoryInfo(AppContext.BaseDirectory);
while (root != null && !File.Exists(Path.Combine(root.FullName, "src", "BloodborneLauncher.csproj"))) root = root.Parent;
if (root == null)
{
    Console.Error.WriteLine("No sources (src/BloodborneLauncher.csproj) above " + AppContext.BaseDirectory);
    return 1;
}

var app = SourceStamp.AppDirOf(root.FullName);
var stamp = SourceStamp.Compute(root.FullName, "BloodborneLauncher");
var code = 0;
if (!force && SourceStamp.Read(app).Launcher == stamp)
    Console.WriteLine("The build in " + app + " is up to date with the sources.");
else
{
    var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = root.FullName };
    foreach (var a in new[] { "build", Path.Combine("src", "BloodborneLauncher.csproj"), "-c", "Release", "-o", app }) psi.ArgumentList.Add(a);
    using (var build = Process.Start(psi)!)
    {
        build.WaitForExit();
        code = build.ExitCode;
    }
    // A failed build leaves the old stamp, so the launcher keeps saying the sources changed.
    if (code == 0) SourceStamp.Write(app, stamp, DateTime.UtcNow);
    else Console.Error.WriteLine("The build failed; the launcher in " + app + " is the previous one.");
}

// Back to the launcher, rebuilt or not. It is a Windows program: elsewhere there is nothing to start.
var exe = Path.Combine(app, "BloodborneLauncher.exe");
if (OperatingSystem.IsWindows() && File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = app });
return code;
