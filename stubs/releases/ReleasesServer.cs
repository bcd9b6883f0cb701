// Stand-in for the releases service: GitHub's releases API for the launcher's repository and
// its downloads, answering the part the launcher reads, from a folder on this machine.
//
// The folder holds one folder per release, named by its tag (v1.4.0, v1.5.0-beta2). Every file
// in it is a download of that release (BloodborneLauncher.exe: the launcher alone;
// BloodbornePC.zip: the whole package), except notes.md, which is the release's notes.
// A tag with -beta is a prerelease.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ReleasesStandIn;

public sealed class ReleasesServer : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _folder;

    /// <summary>What the launcher setting "releases_server" is set to, e.g. http://127.0.0.1:8790.</summary>
    public string Address { get; }

    /// <param name="port">0: any free one.</param>
    public ReleasesServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            // HttpListener cannot bind port 0 itself: ask the system for a free one first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(Address + "/");
        _http.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(c));
        }
    }

    private void Answer(HttpListenerContext c)
    {
        using var response = c.Response;
        var path = c.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Names from the address are single plain names, so nothing outside the folder is served.
        bool Plain(string name) => name.Length > 0 && name != ".." && Path.GetFileName(name) == name;
        byte[] body;
        if (path is ["releases"])
            body = JsonSerializer.SerializeToUtf8Bytes(Directory.GetDirectories(_folder).Select(Release));
        else if (path is ["download", var tag, var file] && Plain(tag) && Plain(file) && File.Exists(Path.Combine(_folder, tag, file)))
            body = File.ReadAllBytes(Path.Combine(_folder, tag, file));
        else
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private object Release(string dir)
    {
        var tag = Path.GetFileName(dir);
        var notes = Path.Combine(dir, "notes.md");
        return new
        {
            tag_name = tag,
            name = tag,
            body = File.Exists(notes) ? File.ReadAllText(notes) : "",
            prerelease = tag.Contains("-beta", StringComparison.OrdinalIgnoreCase),
            assets = Directory.GetFiles(dir).Where(f => Path.GetFileName(f) != "notes.md").Select(f => new
            {
                name = Path.GetFileName(f),
                size = new FileInfo(f).Length,
                browser_download_url = $"{Address}/download/{Uri.EscapeDataString(tag)}/{Uri.EscapeDataString(Path.GetFileName(f))}",
            }),
        };
    }

    public void Dispose() => _http.Close();
}
