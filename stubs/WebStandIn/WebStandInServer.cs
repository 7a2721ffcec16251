// Stand-in for the license server and the update server (local testing only, 127.0.0.1).
// License server: POST /api/licenses/activate is always refused with a reason; it never accepts a key.
// Update server: GET /api/updates/check answers with the manifest file beside the program.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebStandIn;

public sealed class WebStandInServer : IDisposable
{
    private readonly string _manifestPath;
    private HttpListener? _listener;

    public WebStandInServer(string? manifestPath = null)
    {
        _manifestPath = manifestPath ?? Path.Combine(AppContext.BaseDirectory, "update-manifest.json");
    }

    public int Port { get; private set; }

    public void Start(int port = 0)
    {
        if (port == 0)
        {
            // HttpListener can't bind port 0: take a free port from the system first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(() => ServeAsync(_listener));
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    public void Dispose() => Stop();

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; } // listener stopped

            var path = ctx.Request.Url?.AbsolutePath ?? "";
            var (status, body) = (ctx.Request.HttpMethod, path) switch
            {
                ("POST", "/api/licenses/activate") => (403,
                    "{\"accepted\":false,\"message\":\"This is a stand-in license server: it accepts no key.\"}"),
                ("GET", "/api/updates/check") when File.Exists(_manifestPath) => (200, File.ReadAllText(_manifestPath)),
                _ => (404, "{\"message\":\"Not found.\"}")
            };

            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }
}
