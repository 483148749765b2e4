// Stand-in for what NorlaRo talks to and cannot reach here: the LanteNia cloud (its API, the S3 upload, Cognito and
// Ably's REST interface) on --port, and an IP camera (snapshot, MJPEG, ONVIF and WS-Discovery) on --camera-port.
// Everything is kept in memory and served on 127.0.0.1 only.
//   mono StandIn.exe --port 5080 --camera-port 8081 --api-key K --ably-key app.key:secret --user admin --password pw
using System.Net;
using System.Text;

namespace StandIn;

public sealed class StandInOptions
{
    public int Port { get; set; } = 5080;
    public int CameraPort { get; set; } = 8081;
    public string ApiKey { get; set; } = "standin-api-key";
    public string AblyKey { get; set; } = "standin.app:secret";
    public string User { get; set; } = "admin";
    public string Password { get; set; } = "admin";
    /// <summary>Lifetime of the ID tokens it issues, in seconds.</summary>
    public int TokenLifetime { get; set; } = 3600;
    /// <summary>What the camera's GetStreamUri answers; empty = rtsp://127.0.0.1:8554/stream1.</summary>
    public string StreamUri { get; set; } = "";

    public static StandInOptions Parse(string[] args)
    {
        var o = new StandInOptions();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            switch (args[i])
            {
                case "--port": o.Port = int.Parse(value); break;
                case "--camera-port": o.CameraPort = int.Parse(value); break;
                case "--api-key": o.ApiKey = value; break;
                case "--ably-key": o.AblyKey = value; break;
                case "--user": o.User = value; break;
                case "--password": o.Password = value; break;
                case "--token-lifetime": o.TokenLifetime = int.Parse(value); break;
                case "--stream-uri": o.StreamUri = value; break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        return o;
    }
}

/// <summary>The cloud and the camera, each on its own HttpListener; the parts live in the other files.</summary>
public sealed partial class StandInServer : IDisposable
{
    private readonly HttpListener _cloud = new();
    private readonly HttpListener _camera = new();
    private readonly CancellationTokenSource _stop = new();

    public StandInOptions Options { get; }

    public StandInServer(StandInOptions options)
    {
        Options = options;
        _cloud.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
        _camera.Prefixes.Add($"http://127.0.0.1:{options.CameraPort}/");
    }

    public void Start()
    {
        _cloud.Start();
        _camera.Start();
        _ = Task.Run(() => Serve(_cloud, HandleCloudRequest));
        _ = Task.Run(() => Serve(_camera, HandleCameraRequest));
        StartDiscovery(_stop.Token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _cloud.Close(); } catch { }
        try { _camera.Close(); } catch { }
        StopDiscovery();
    }

    private async Task Serve(HttpListener listener, Func<HttpListenerContext, Task<bool>> handle)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!await handle(ctx)) await Send(ctx, 404, new { message = "Not found: " + ctx.Request.Url!.AbsolutePath });
                }
                catch (Exception ex)
                {
                    try { await Send(ctx, 500, new { message = ex.Message }); } catch { }
                }
                finally
                {
                    try { ctx.Response.Close(); } catch { }
                }
            });
        }
    }

    private async Task<bool> HandleCloudRequest(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        Log($"cloud {ctx.Request.HttpMethod} {path}");
        return await HandleCloud(ctx, path) || await HandleAbly(ctx, path);
    }

    private async Task<bool> HandleCameraRequest(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        Log($"camera {ctx.Request.HttpMethod} {path}");
        return await HandlePictures(ctx, path) || await HandleOnvif(ctx, path);
    }

    // ---- the parts (each file fills its own) ----
    private partial Task<bool> HandleCloud(HttpListenerContext ctx, string path);
    private partial Task<bool> HandleAbly(HttpListenerContext ctx, string path);
    private partial Task<bool> HandleOnvif(HttpListenerContext ctx, string path);
    private partial void StartDiscovery(CancellationToken stop);
    private partial void StopDiscovery();

    // ---- helpers shared by the parts ----
    internal static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");

    internal static async Task<string> ReadBody(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    /// <summary>The "user:password" of a request's HTTP Basic Authorization header; "" when it has none.</summary>
    internal static string BasicCredentials(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return "";
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
        catch (FormatException) { return ""; }
    }

    internal static Task Send(HttpListenerContext ctx, int status, object body)
        => SendText(ctx, status, body as string ?? System.Text.Json.JsonSerializer.Serialize(body), "application/json");

    internal static async Task SendText(HttpListenerContext ctx, int status, string text, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    public static void Main(string[] args)
    {
        var options = StandInOptions.Parse(args);
        using var server = new StandInServer(options);
        server.Start();
        Log($"cloud on http://127.0.0.1:{options.Port}/, camera on http://127.0.0.1:{options.CameraPort}/ - Ctrl+C stops");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
    }
}
