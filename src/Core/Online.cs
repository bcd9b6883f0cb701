using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>The game server online play goes through: where it is, whether it answers, and what the engine needs from it.</summary>
public static class Online
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static readonly HttpClient Http = new() { Timeout = Wait };

    public sealed record Result(string Name, string Address, bool Ok, string Detail);

    /// <summary>The address set, or for an empty setting the service's own game server, which sits at its address.</summary>
    public static string GameServer(string setting) =>
        setting.Trim() is { Length: > 0 } set ? set.TrimEnd('/') : HuntersDream.Server;

    /// <summary>Whether the game server, its co-op sessions and the relay summons use answer; Detail is the time taken or what went wrong.</summary>
    public static async Task<List<Result>> CheckAsync(string address)
    {
        var sessions = GetAsync("Co-op sessions", address + "/api/sessions");
        var (game, status) = await GetAsync("Game server", address + "/api/status");
        // The game server says where its relay is, so without its answer the relay cannot be tried.
        string? relay = null;
        try { relay = (string?)JsonNode.Parse(status ?? "")?["relay"]; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        return [game with { Address = address }, (await sessions).Result,
            relay is null ? new("Summon relay", "unknown", false, "the game server did not say where it is") : await ConnectAsync("Summon relay", relay)];
    }

    /// <summary>
    /// Saves the certificate the service's game connections are signed with where the engine reads it
    /// (online/trust.pem in the data folder): the game trusts only the servers it shipped knowing.
    /// Best effort: on a failure the copy from before stays and the start goes on; the engine says so
    /// itself if it then cannot connect.
    /// </summary>
    public static async Task PrepareTrustAsync()
    {
        try
        {
            var pem = await Http.GetStringAsync(GameServer("") + "/api/trust");
            // Checked first, so an error page never takes the place of a good copy.
            X509Certificate2.CreateFromPem(pem).Dispose();
            var file = Path.Combine(Paths.DataDir, "online", "trust.pem");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, pem);
        }
        catch (Exception) { }
    }

    private static async Task<(Result Result, string? Body)> GetAsync(string name, string url)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            using var response = await Http.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            return response.IsSuccessStatusCode
                ? (new(name, url, true, clock.ElapsedMilliseconds + " ms"), body)
                : (new(name, url, false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"), null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            return (new(name, url, false, e is TaskCanceledException ? $"no answer in {Wait.TotalSeconds} s" : e.Message), null);
        }
    }

    /// <summary>The relay carries the game's own traffic, not HTTP, so a connection being taken is what counts.</summary>
    private static async Task<Result> ConnectAsync(string name, string address)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var at = new Uri("tcp://" + address);
            using var tcp = new TcpClient();
            using var timeout = new CancellationTokenSource(Wait);
            await tcp.ConnectAsync(at.Host, at.Port, timeout.Token);
            return new(name, address, true, clock.ElapsedMilliseconds + " ms");
        }
        catch (OperationCanceledException) { return new(name, address, false, $"no answer in {Wait.TotalSeconds} s"); }
        catch (Exception e) when (e is SocketException or UriFormatException or ArgumentException) { return new(name, address, false, e.Message); }
    }
}
