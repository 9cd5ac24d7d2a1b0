using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Calendar.Tests;

/// <summary>Debian's radicale as a child process on a free loopback port, with its data in a temp folder.</summary>
public sealed class Radicale : IDisposable
{
    static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionIdleTimeout = TimeSpan.Zero }); // see CalDavTests.Factory
    readonly Process _process;
    readonly string _folder = Directory.CreateTempSubdirectory("radicale-").FullName;
    int _users;

    public string Url { get; }

    /// <summary>
    /// Htpasswd users owning their collections; or, as the stand-in for Google's server, bearer
    /// tokens let in (stubs/Radicale) and every right granted.
    /// </summary>
    public Radicale(bool google = false)
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        File.WriteAllText(Path.Combine(_folder, "rights"), "[all]\nuser: .*\ncollection: .*\npermissions: RrWw\n");
        File.WriteAllText(Path.Combine(_folder, "users"), "");
        var start = new ProcessStartInfo("radicale") { ArgumentList =
        {
            "--server-hosts", $"127.0.0.1:{port}", "--storage-filesystem-folder", Path.Combine(_folder, "collections"),
            "--logging-level", "warning", "--rights-type", google ? "from_file" : "owner_only",
            "--rights-file", Path.Combine(_folder, "rights"), "--auth-type", google ? "bearer_auth" : "htpasswd",
            "--auth-htpasswd-filename", Path.Combine(_folder, "users"), "--auth-htpasswd-encryption", "plain", "--auth-delay", "0",
        } };
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Calendar.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        start.Environment["PYTHONPATH"] = Path.Combine(root, "stubs", "Radicale");
        _process = Process.Start(start)!;
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (i < 100 && !_process.HasExited) { Thread.Sleep(100); }
        }
    }

    /// <summary>A user of its own for each test, with the password "secret".</summary>
    public string NewUser()
    {
        var name = $"user{Interlocked.Increment(ref _users)}";
        File.AppendAllText(Path.Combine(_folder, "users"), $"{name}:secret\n");
        return name;
    }

    /// <summary>A request from elsewhere, as another device would make it.</summary>
    public async Task<(HttpStatusCode Status, string Body)> SendAsync(string method, string path, string? body = null, string? user = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(Url), path));
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "text/calendar");
        if (user is not null)
            request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":secret")));
        using var response = await Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public Task MakeCalendarAsync(string path, string name, string? user = null)
        => SendAsync("MKCALENDAR", path, "<C:mkcalendar xmlns:D='DAV:' xmlns:C='urn:ietf:params:xml:ns:caldav'><D:set><D:prop>" +
            $"<D:displayname>{name}</D:displayname></D:prop></D:set></C:mkcalendar>", user);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(_folder, true);
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Both Radicale servers, shared by the tests of one class.</summary>
public sealed class RadicaleServers : IDisposable
{
    public Radicale CalDav { get; } = new();
    public Radicale Google { get; } = new(google: true);

    public void Dispose()
    {
        CalDav.Dispose();
        Google.Dispose();
    }
}

/// <summary>A loopback web server answering as the test's handler says; it keeps each request's headers.</summary>
public sealed class WebServer : IDisposable
{
    readonly HttpListener _listener = new();

    public string Url { get; } = $"http://127.0.0.1:{Radicale.FreePort()}/";
    public List<WebHeaderCollection> Requests { get; } = [];

    public WebServer(Action<HttpListenerContext> handle)
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                lock (Requests) Requests.Add((WebHeaderCollection)context.Request.Headers);
                // Read whole, so the connection can carry the client's next request.
                context.Request.InputStream.CopyTo(Stream.Null);
                handle(context);
                context.Response.Close();
            }
        });
    }

    public static void Write(HttpListenerContext context, string body) => context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));

    public void Dispose() => _listener.Close();
}
