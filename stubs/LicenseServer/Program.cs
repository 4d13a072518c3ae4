// STAND-IN, not the product's licence server. A small local server on 127.0.0.1 that answers every
// call of the licence protocol (see Zennevio.License.LicenseClient) with a 4xx refusal in the protocol's
// own shape: login refused, no session, no update, no catalog, no permission. It holds no key and
// signs nothing, so nothing can pass the licence check through it. Used by the tests and for tries.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zennevio.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Base URL to put in LicenseOptions.ServerUrl, e.g. "http://127.0.0.1:5080/".</summary>
    public string BaseUrl { get; }

    private RefusingLicenseServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free port.</summary>
    public static RefusingLicenseServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new RefusingLicenseServer(port);
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var server = Start(port);
        Console.WriteLine($"Stand-in licence server (refuses everything) on {server.BaseUrl}; Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }   // stopped
            try { Answer(context); }
            catch (Exception) { }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        string method = context.Request.HttpMethod;
        var (code, body) = path switch
        {
            _ when path.EndsWith("/auth/login") => (401, """{"success":false,"error":"stand-in: login refused","errorCode":401}"""),
            _ when path.EndsWith("/auth/refresh") || path.EndsWith("/auth/logout") => (401, """{"error":"stand-in: no session","code":401}"""),
            _ when path.EndsWith("/license/heartbeat") => (401, """{"valid":false,"error":"stand-in: no session","errorCode":401}"""),
            _ when path.EndsWith("/update/check") => (403, """{"error":"stand-in: no update"}"""),
            _ when path.Contains("/catalog/") && method == "GET" => (404, """{"success":false,"error":"stand-in: no catalog"}"""),
            _ when path.Contains("/catalog/") => (403, """{"success":false,"error":"stand-in: no permission"}"""),
            _ when path.EndsWith("/profile") => (401, """{"success":false,"error":"stand-in: no session"}"""),
            _ => (404, """{"success":false,"error":"stand-in: unknown call"}""")
        };
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = code;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); }
        catch (Exception) { }
    }
}
