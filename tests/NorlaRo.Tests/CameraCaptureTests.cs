using System.Net;
using System.Net.Sockets;
using NorlaRo;

namespace NorlaRo.Tests;

public class CameraCaptureTests
{
    private static string Camera(StandIn.StandInServer s, string path, string user = "admin", string pass = "s3cret")
        => $"http://{user}:{pass}@127.0.0.1:{s.Options.CameraPort}{path}";

    [Fact]
    public async Task SnapshotWithCredentialsIsStoredAsTheCapture()
    {
        Support.ResetConfig(new JsonObject());
        using var standIn = Support.StartStandIn();

        var result = await CameraCapture.CaptureAsync("device1", Camera(standIn, "/snapshot.jpg"));

        Assert.True(result.Success, result.Error);
        Assert.Equal("image/jpeg", result.ContentType);
        Assert.Equal(result.ByteCount, new FileInfo(result.FilePath).Length);
        Assert.DoesNotContain("s3cret", result.Url);
    }

    [Fact]
    public async Task HttpFailuresSayWhatWentWrong()
    {
        Support.ResetConfig(new JsonObject());
        using var standIn = Support.StartStandIn();

        var wrong = await CameraCapture.CaptureAsync("device1", Camera(standIn, "/snapshot.jpg", pass: "nope"));
        Assert.StartsWith("401 Unauthorized", wrong.Error);

        var page = await CameraCapture.CaptureAsync("device1", Camera(standIn, "/"));
        Assert.Contains("text/html, not an image", page.Error);

        Assert.Equal("not a valid URL", (await CameraCapture.CaptureAsync("device1", "camera one")).Error);
        Assert.StartsWith("unsupported scheme 'ftp'", (await CameraCapture.CaptureAsync("device1", "ftp://127.0.0.1/x")).Error);
    }

    [Fact]
    public async Task MjpegTakesTheFirstFrame()
    {
        Support.ResetConfig(new JsonObject());
        using var standIn = Support.StartStandIn();

        var result = await CameraCapture.CaptureAsync("device2", Camera(standIn, "/mjpeg"));

        Assert.True(result.Success, result.Error);
        var bytes = File.ReadAllBytes(result.FilePath);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
        Assert.Equal(new byte[] { 0xFF, 0xD9 }, bytes.Skip(bytes.Length - 2));
    }

    [Fact]
    public async Task RtspNeedsFfmpegReportsARefusedConnectionAndStopsFfmpegWhenCancelled()
    {
        Support.ResetConfig(new JsonObject());
        var url = $"rtsp://127.0.0.1:{Support.FreePort()}/stream1";

        var without = await CameraCapture.CaptureAsync("device1", url);
        Assert.StartsWith("RTSP needs ffmpeg", without.Error);

        Support.ResetConfig(new JsonObject { ["FfmpegPath"] = "/usr/bin/ffmpeg" });
        var refused = await CameraCapture.CaptureAsync("device1", url);
        Assert.False(refused.Success);
        Assert.StartsWith("connection refused", refused.Error);

        // A camera that takes the connection and never answers: the caller gives up, and ffmpeg must go too.
        var camera = new TcpListener(IPAddress.Loopback, 0);
        camera.Start();
        using var cancel = new CancellationTokenSource();
        var capture = CameraCapture.CaptureAsync("device1", $"rtsp://127.0.0.1:{((IPEndPoint)camera.LocalEndpoint).Port}/stream1", cancel.Token);
        using var ffmpeg = await camera.AcceptTcpClientAsync();
        var stream = ffmpeg.GetStream();
        var buffer = new byte[4096];
        Assert.True(await stream.ReadAsync(buffer, 0, buffer.Length) > 0); // its first request: it now waits for an answer
        cancel.Cancel();
        Assert.False((await capture).Success);
        var closed = Task.Run(() =>
        {
            try { while (stream.Read(buffer, 0, buffer.Length) > 0) { } }
            catch (IOException) { }
        });
        Assert.True(closed.Wait(TimeSpan.FromSeconds(10)), "ffmpeg still holds the connection");
        camera.Stop();
    }
}
