/*
 * Calls HuntersDream and Online for accounts, sign-in links, connection checks and the trust file,
 * against a local OnlineService started for each test. InitializeAsync points the launcher at that
 * service by saving hd_server and starting a Workspace. DisposeAsync clears the static
 * HuntersDream.Server and stops the service. Who asks the service directly which name a token
 * belongs to. ClosedAddress gives an address with nothing listening, for the failure paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BloodborneLauncher.Core;
using OnlineStandIn;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>The account, the sign-in link, the connection test and the trust file, against the stand-in service.</summary>
public sealed class OnlineTests : IAsyncLifetime
{
    /// <summary>
    /// A single client is shared by all tests and used only to reach the service directly.
    /// </summary>
    private static readonly HttpClient Http = new();
    private OnlineService _service = null!;
    private Sandbox _box = null!;

    public async Task InitializeAsync()
    {
        _service = await OnlineService.StartAsync();
        _box = new Sandbox(engine: false);
        Point(_service.Url);
    }

    public async Task DisposeAsync()
    {
        // HuntersDream.Server is static, so it is cleared before the next test's sandbox is made.
        HuntersDream.Server = "";
        _box.Dispose();
        await _service.DisposeAsync();
    }

    /// <summary>As the launcher is pointed at a service: the "hd_server" setting, read as the workspace starts.</summary>
    private void Point(string server)
    {
        _box.Settings.Set("hd_server", server);
        _box.Settings.Save();
        new Workspace().Initialise();
    }

    [Fact]
    public async Task CreateThenRecoverThenLogOut()
    {
        var (name, first, code) = await HuntersDream.CreateAccountAsync("Hunter_1");
        Assert.Equal("Hunter_1", await Who(first));
        // Recovery accepts the name in a different case and returns the same account, a new token
        // and an empty third value.
        var (again, second, none) = await HuntersDream.RecoverAsync("hunter_1", code);
        Assert.Equal((name, ""), (again, none));
        // Recovering signs the other PC out.
        Assert.Null(await Who(first));
        Assert.Equal(name, await Who(second));
        await HuntersDream.LogoutAsync(second);
        Assert.Null(await Who(second));
    }

    [Fact]
    public async Task FailuresCarryAMessageAPlayerCanRead()
    {
        var (_, _, code) = await HuntersDream.CreateAccountAsync("Hunter_1");
        // The recovery code with its last character changed to X must fail with exactly this text.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => HuntersDream.RecoverAsync("Hunter_1", code[..^1] + "X"));
        Assert.Equal("Wrong account name or recovery code.", wrong.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => HuntersDream.CreateAccountAsync("two words"));
        Point(ClosedAddress());
        var down = await Assert.ThrowsAsync<HttpRequestException>(() => HuntersDream.LogoutAsync("token"));
        // With nothing listening, the error must open with this sentence rather than the socket's
        // own message.
        Assert.StartsWith("The Hunter's Dream cannot be reached", down.Message);
    }

    [Fact]
    public async Task ALinkApprovedOnItsPageSignsIn()
    {
        var link = await HuntersDream.StartLinkAsync(CancellationToken.None);
        var waiting = HuntersDream.WaitLinkAsync(link, CancellationToken.None);
        (await Http.GetAsync($"{link.Page}?code={link.UserCode}&name=Linked")).EnsureSuccessStatusCode();
        var (name, token) = await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("Linked", name);
        Assert.Equal("Linked", await Who(token));
    }

    [Fact]
    public async Task ACancelledLinkEnds()
    {
        var link = await HuntersDream.StartLinkAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // With no approval given, only the token can end the wait, and it must end with a
        // cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => HuntersDream.WaitLinkAsync(link, cancel.Token));
    }

    [Fact]
    public async Task CheckTellsAReachableAddressFromAnUnreachableOne()
    {
        // An empty address must resolve to the service this sandbox points at, since every one of
        // the three rows is expected to pass.
        var up = await Online.CheckAsync(Online.GameServer(""));
        Assert.Equal(["Game server", "Co-op sessions", "Summon relay"], up.Select(r => r.Name));
        Assert.All(up, r => Assert.True(r.Ok, r.Detail));
        var down = await Online.CheckAsync(Online.GameServer(ClosedAddress()));
        // Every failed row must carry a non-empty Detail that can be shown to the player.
        Assert.All(down, r => { Assert.False(r.Ok); Assert.NotEmpty(r.Detail); });
    }

    [Fact]
    public async Task PrepareTrustSavesTheCertificateAndKeepsItWhenTheServiceIsDown()
    {
        var file = Path.Combine(Paths.DataDir, "online", "trust.pem");
        await Online.PrepareTrustAsync();
        var pem = File.ReadAllText(file);
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
        Point(ClosedAddress());
        // This second call cannot reach the service, and the file saved by the first call must be
        // left as it was.
        await Online.PrepareTrustAsync();
        Assert.Equal(pem, File.ReadAllText(file));
    }

    // The name the service takes a token for (as the game server asks), or null once it no longer does.
    private async Task<string?> Who(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _service.Url + "/api/me");
        request.Headers.Authorization = new("Bearer", token);
        using var response = await Http.SendAsync(request);
        return response.IsSuccessStatusCode ? (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["name"] : null;
    }

    private static string ClosedAddress()
    {
        // Taking a free port and closing it straight away leaves an address that refuses
        // connections, unless something else takes the port in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }
}
