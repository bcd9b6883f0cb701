using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// The Hunter's Dream account: one held by this PC (a name and a recovery code) or one approved
/// in a browser through a sign-in link. Its JSON API is plain HTTP under <see cref="Server"/>.
/// </summary>
public static partial class HuntersDream
{
    public const string RealServer = "https://thehuntersdream.com";

    private static string _server = RealServer;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Online play is not paused in this version; the pages and the start still ask, so it can be again.</summary>
    public static bool OnlinePaused => false;

    /// <summary>The service's address (the "hd_server" setting); empty means the real one.</summary>
    public static string Server
    {
        get => _server;
        set => _server = value.Trim() is { Length: > 0 } set ? set.TrimEnd('/') : RealServer;
    }

    /// <summary>A code to approve on <see cref="Page"/>; <see cref="DeviceCode"/> is what the launcher asks about.</summary>
    public sealed record Link(string DeviceCode, string UserCode, string Page, int Interval);

    /// <summary>A new account held by this PC. Its recovery code is given only here.</summary>
    public static async Task<(string Name, string Token, string Code)> CreateAccountAsync(string name)
    {
        // The name becomes the player's online ID in the game, which takes 3 to 16 of these.
        if (!NamePattern().IsMatch(name))
            throw new ArgumentException("An account name is 3 to 16 letters, digits, - and _.");
        var answer = await SendAsync(HttpMethod.Post, "/api/accounts", new { name });
        return (Text(answer, "name"), Text(answer, "token"), Text(answer, "recoveryCode"));
    }

    /// <summary>A new token for the account; the service signs out every other PC. The code stays as it was, so none comes back.</summary>
    public static async Task<(string Name, string Token, string Code)> RecoverAsync(string name, string code)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/accounts/recover", new { name, code });
        return (Text(answer, "name"), Text(answer, "token"), "");
    }

    public static Task LogoutAsync(string token) => SendAsync(HttpMethod.Post, "/api/logout", token: token);

    public static async Task<Link> StartLinkAsync(CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/link", ct: ct);
        return new(Text(answer, "deviceCode"), Text(answer, "userCode"), Text(answer, "page"), (int?)answer?["interval"] ?? 5);
    }

    /// <summary>Asks every few seconds until the code is approved in the browser, then gives the account's name and a token.</summary>
    public static async Task<(string Name, string Token)> WaitLinkAsync(Link link, CancellationToken ct)
    {
        while (true)
        {
            var answer = await SendAsync(HttpMethod.Get, "/api/link/" + Uri.EscapeDataString(link.DeviceCode), ct: ct);
            if (answer?["token"] is not null) return (Text(answer, "name"), Text(answer, "token"));
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(link.Interval, 1)), ct);
        }
    }

    /// <summary>The answer's JSON; a failure throws with a message a player can read, the service's own when it gives one.</summary>
    private static async Task<JsonNode?> SendAsync(HttpMethod method, string path, object? body = null, string? token = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(method, Server + path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        HttpResponseMessage response;
        try { response = await Http.SendAsync(request, ct); }
        catch (HttpRequestException e) { throw new HttpRequestException("The Hunter's Dream cannot be reached: " + e.Message, e); }
        // The client's own timeout also ends as a cancellation, which the Online page would take for the player's.
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw new TimeoutException("The Hunter's Dream did not answer in time.", e); }
        using (response)
        {
            JsonNode? answer = null;
            try { answer = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)); }
            catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(answer is JsonObject o && (string?)o["error"] is { Length: > 0 } error
                    ? error : $"The Hunter's Dream answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            return answer;
        }
    }

    private static string Text(JsonNode? answer, string key) =>
        (answer as JsonObject)?[key]?.GetValue<string>() ?? throw new InvalidOperationException($"The Hunter's Dream's answer has no {key}.");

    [GeneratedRegex("^[A-Za-z0-9_-]{3,16}$")]
    private static partial Regex NamePattern();
}
