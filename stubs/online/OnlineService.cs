// Stand-in for the online service the launcher signs in to (a game's server, not rebuilt here).
// It listens on 127.0.0.1 only and keeps everything in memory:
//   POST /api/accounts {name}                -> {name, token, recoveryCode}   (the code is given only here)
//   POST /api/accounts/recover {name, code}  -> {name, token}   every other token of the account stops working
//   POST /api/logout         (Bearer token)  -> 204             the token stops working
//   GET  /api/me             (Bearer token)  -> {name}          how the game server tells who a token belongs to
//   POST /api/link                           -> {deviceCode, userCode, page, interval}
//   GET  /api/link/{deviceCode}              -> {pending: true} until approved, then {name, token} once
//   GET  /link?code=USERCODE&name=NAME       approves the code for the account NAME (made when new): a visit
//                                            stands for the browser sign-in the real page does; without both,
//                                            the page is a form asking for them
//   GET  /api/status                         -> {accounts, signedIn, relay: "127.0.0.1:PORT"}
//   GET  /api/sessions                       -> the open co-op sessions (none: the launcher only checks that it answers)
//   GET  /api/trust                          -> the PEM certificate the service's game connections are signed with
//   relay (TCP, the port /api/status names): takes connections, which is what the launcher's check looks for.
// Errors answer {error} with a message a player can read.
// Run: dotnet run --project stubs/online [PORT], then set the launcher's "hd_server" to the address it prints.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace OnlineStandIn;

public sealed class OnlineService : IAsyncDisposable
{
    private record Body(string? Name, string? Code);

    private readonly WebApplication _app;
    private readonly TcpListener _relay = new(IPAddress.Loopback, 0);
    private readonly Lock _lock = new();
    // Name (any case) -> the name as made, and its recovery code (null for an account made by a sign-in link).
    private readonly Dictionary<string, (string Name, string? Code)> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = [];
    private readonly Dictionary<string, (string UserCode, string? Name)> _links = [];
    private readonly string _trust;

    public string Url { get; private set; } = "";

    public int RelayPort => ((IPEndPoint)_relay.LocalEndpoint).Port;

    public static async Task Main(string[] args)
    {
        await using var service = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine($"Online stand-in at {service.Url}, relay on port {service.RelayPort}. Ctrl+C stops it.");
        await service._app.WaitForShutdownAsync();
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/>; 0 takes a free port.</summary>
    public static async Task<OnlineService> StartAsync(int port = 0)
    {
        var service = new OnlineService(port);
        await service._app.StartAsync();
        service.Url = service._app.Urls.First();
        service._relay.Start();
        _ = service.RelayAsync();
        return service;
    }

    private OnlineService(int port)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=Online stand-in", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _trust = cert.ExportCertificatePem();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        _app = builder.Build();

        _app.MapPost("/api/accounts", (Body b) =>
        {
            var name = b.Name?.Trim() ?? "";
            if (!ValidName(name)) return Error(400, "An account name is 3 to 16 letters, digits, - and _.");
            lock (_lock)
            {
                if (_accounts.ContainsKey(name)) return Error(409, $"The name {name} is taken: choose another.");
                var code = Code(8);
                _accounts[name] = (name, code);
                return Results.Json(new { name, token = SignIn(name), recoveryCode = code });
            }
        });
        _app.MapPost("/api/accounts/recover", (Body b) =>
        {
            lock (_lock)
            {
                if (!_accounts.TryGetValue(b.Name?.Trim() ?? "", out var account) || account.Code == null
                    || !account.Code.Equals(b.Code?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Error(403, "Wrong account name or recovery code.");
                foreach (var token in _tokens.Where(t => t.Value == account.Name).Select(t => t.Key).ToList()) _tokens.Remove(token);
                return Results.Json(new { name = account.Name, token = SignIn(account.Name) });
            }
        });
        _app.MapPost("/api/logout", (HttpRequest r) => { lock (_lock) _tokens.Remove(Bearer(r)); return Results.NoContent(); });
        _app.MapGet("/api/me", (HttpRequest r) =>
        {
            lock (_lock) return _tokens.TryGetValue(Bearer(r), out var name) ? Results.Json(new { name }) : Error(401, "Not signed in.");
        });

        _app.MapPost("/api/link", () =>
        {
            var (device, user) = (Code(16), Code(4));
            lock (_lock) _links[device] = (user, null);
            return Results.Json(new { deviceCode = device, userCode = user, page = Url + "/link", interval = 1 });
        });
        _app.MapGet("/api/link/{device}", (string device) =>
        {
            lock (_lock)
            {
                if (!_links.TryGetValue(device, out var link)) return Error(404, "This sign-in code is unknown or already used: start again.");
                if (link.Name == null) return Results.Json(new { pending = true });
                _links.Remove(device);
                return Results.Json(new { name = link.Name, token = SignIn(link.Name) });
            }
        });
        _app.MapGet("/link", (string? code, string? name) =>
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
                return Page(200, $"<form>Code <input name=code value=\"{WebUtility.HtmlEncode(code)}\"> Name <input name=name> <button>Approve</button></form>");
            if (!ValidName(name = name.Trim())) return Page(400, "An account name is 3 to 16 letters, digits, - and _.");
            lock (_lock)
            {
                var device = _links.FirstOrDefault(l => l.Value.UserCode.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase)).Key;
                if (device == null) return Page(404, "Unknown code.");
                if (!_accounts.TryGetValue(name, out var account)) _accounts[name] = account = (name, null);
                _links[device] = (_links[device].UserCode, account.Name);
            }
            return Page(200, "Approved: go back to the launcher.");
        });

        _app.MapGet("/api/status", () =>
        {
            lock (_lock) return Results.Json(new { accounts = _accounts.Count, signedIn = _tokens.Count, relay = $"127.0.0.1:{RelayPort}" });
        });
        _app.MapGet("/api/sessions", () => Results.Json(Array.Empty<object>()));
        _app.MapGet("/api/trust", () => Results.Text(_trust, "application/x-pem-file"));
    }

    public async ValueTask DisposeAsync()
    {
        _relay.Stop();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private string SignIn(string name)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = name;
        return token;
    }

    private static string Code(int bytes) => string.Join("-", Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).Chunk(4).Select(c => new string(c)));

    private static bool ValidName(string name) => Regex.IsMatch(name, "^[A-Za-z0-9_-]{3,16}$");

    private static string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static IResult Page(int status, string body) => Results.Content($"<!doctype html><p>{body}</p>", "text/html", Encoding.UTF8, status);

    private async Task RelayAsync()
    {
        while (true)
        {
            try { (await _relay.AcceptTcpClientAsync()).Dispose(); }
            catch (Exception) { return; }
        }
    }
}
