// Runs the releases stand-in: dotnet run --project stubs/releases FOLDER [PORT] (default port 8790), until stopped (Ctrl+C).
using ReleasesStandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ReleasesStandIn FOLDER [PORT]");
    return 2;
}
using var server = new ReleasesServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8790);
Console.WriteLine("Releases stand-in on " + server.Address + ": set the launcher setting releases_server to it.");
await Task.Delay(Timeout.Infinite);
return 0;
