// Base of the HTTP stand-ins (TikTok, licence server, payments), for tests: listens on a free
// port of this machine's loopback and hands each request to the stand-in's Route.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DaltaNex.Stubs;

/// <summary>An HTTP stand-in on this machine's loopback.</summary>
public abstract class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Where it listens, e.g. "http://127.0.0.1:40123".</summary>
    public string Origin { get; }

    /// <summary>Starts listening on a free port.</summary>
    protected LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = $"http://{IPAddress.Loopback}:{port}";
        _listener.Prefixes.Add(Origin + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Stops serving.</summary>
    public void Dispose() => _listener.Close();

    /// <summary>Answers one request.</summary>
    protected abstract void Route(HttpListenerRequest req, HttpListenerResponse resp);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() =>
            {
                try { Route(ctx.Request, ctx.Response); }
                catch { ctx.Response.StatusCode = 500; }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    /// <summary>Sends <paramref name="body"/> as JSON.</summary>
    protected static void Json(HttpListenerResponse resp, object body)
        => Write(resp, JsonSerializer.SerializeToUtf8Bytes(body), "application/json");

    /// <summary>Sends bytes of a content type.</summary>
    protected static void Write(HttpListenerResponse resp, byte[] bytes, string type)
    {
        resp.ContentType = type;
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
    }
}
