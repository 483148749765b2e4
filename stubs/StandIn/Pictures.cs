// Stand-in camera pictures: its web page, /snapshot.jpg and /mjpeg on --camera-port, HTTP Basic auth with --user/--password.
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Text;

namespace StandIn;

public sealed partial class StandInServer
{
    private async Task<bool> HandlePictures(HttpListenerContext ctx, string path)
    {
        if (path == "/")
        {
            // The camera's own web page: what a snapshot URL pointing at the wrong path gets back.
            await SendText(ctx, 200, "<html><body><h1>Stand-in camera</h1><form>Login</form></body></html>", "text/html");
            return true;
        }
        if (path != "/snapshot.jpg" && path != "/mjpeg") return false;

        if (!BasicAuthOk(ctx.Request))
        {
            ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
            await SendText(ctx, 401, "<html><body>401 Unauthorized</body></html>", "text/html");
            return true;
        }

        if (path == "/snapshot.jpg")
        {
            var jpeg = DrawFrame();
            ctx.Response.ContentType = "image/jpeg";
            ctx.Response.ContentLength64 = jpeg.Length;
            await ctx.Response.OutputStream.WriteAsync(jpeg, 0, jpeg.Length);
            return true;
        }

        // MJPEG: a frame every 200 ms until the client goes away.
        const string boundary = "frame";
        ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=" + boundary;
        ctx.Response.SendChunked = true;
        var output = ctx.Response.OutputStream;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var jpeg = DrawFrame();
                var head = Encoding.ASCII.GetBytes($"--{boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                await output.WriteAsync(head, 0, head.Length);
                await output.WriteAsync(jpeg, 0, jpeg.Length);
                await output.WriteAsync(new byte[] { 13, 10 }, 0, 2);
                await output.FlushAsync();
                await Task.Delay(200, _stop.Token);
            }
        }
        catch { /* client closed the stream */ }
        return true;
    }

    private bool BasicAuthOk(HttpListenerRequest request) => BasicCredentials(request) == Options.User + ":" + Options.Password;

    /// <summary>A 640x360 JPEG drawn now, with the time on it.</summary>
    internal static byte[] DrawFrame()
    {
        using var bitmap = new Bitmap(640, 360);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.FromArgb(30, 60, 90));
            using var font = new Font(FontFamily.GenericSansSerif, 32, FontStyle.Bold);
            g.DrawString("Stand-in camera", font, Brushes.White, 20, 40);
            g.DrawString(DateTime.Now.ToString("HH:mm:ss.fff"), font, Brushes.Yellow, 20, 200);
        }
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }
}
