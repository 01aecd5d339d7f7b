/*
 * STAND-IN for the licensing server that AlteTix.Licensing talks to (LicenseConfig.ServerUrl),
 * which can't be had here. It listens on 127.0.0.1 only and answers the client's three calls the
 * way AlteTixLicense.PostAsync and UpdateService.CheckAsync read them, always refusing:
 *   POST ?a=activate -> {"ok":false,"error":"bad_key"}
 *   POST ?a=check    -> {"ok":false,"error":"unknown_app"}   (it knows no product)
 *   GET  ?a=version  -> {"ok":false,"error":"unknown_app"}
 * It holds no key and issues no token, ever.
 * Run on its own: dotnet run --project stubs/LicenseServer -- 8787
 */
using System.Net;
using System.Text;

namespace LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public LicenseServerStandIn(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>How many requests it has answered.</summary>
    public int Requests => Volatile.Read(ref _requests);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            Interlocked.Increment(ref _requests);
            string method = ctx.Request.HttpMethod, action = ctx.Request.QueryString["a"] ?? "";
            string error = (method, action) switch
            {
                ("POST", "activate") => "bad_key",
                ("POST", "check") or ("GET", "version") => "unknown_app",
                _ => "bad_request",
            };
            byte[] body = Encoding.UTF8.GetBytes($"{{\"ok\":false,\"error\":\"{error}\"}}");
            ctx.Response.StatusCode = error == "bad_request" ? 400 : 200;
            ctx.Response.ContentType = "application/json";
            try { await ctx.Response.OutputStream.WriteAsync(body); ctx.Response.Close(); }
            catch { /* the client went away */ }
        }
    }

    public void Dispose() { try { _listener.Close(); } catch { } }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
        using var server = new LicenseServerStandIn(port);
        server.Start();
        Console.WriteLine($"Licence server stand-in on http://127.0.0.1:{port}/ (always refuses). Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
