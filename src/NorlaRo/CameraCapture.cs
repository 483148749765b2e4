/*
 * Fetches one still image from a camera URL and stores it as a per-camera JPEG file under the
 * config folder's captures directory, returning a result object either way. CaptureAsync validates
 * the URL and routes http/https to an HttpClient download and rtsp/rtsps to a short-lived ffmpeg
 * process. Both paths name the output after the lowercased camera name, so each capture replaces
 * that camera's previous snapshot. Most failures become results built by Fail, which masks the URL
 * password and measures elapsed time from the start of CaptureAsync. Caller cancellation during
 * the RTSP wait is the exception: it kills ffmpeg and rethrows.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorlaRo;

/// <summary>
/// Grabs a single snapshot from an IP camera, over HTTP(S) or RTSP.
/// </summary>
public static class CameraCapture
{
    /// <summary>
    /// Used as the HttpClient timeout and quoted in the HTTP timeout message.
    /// </summary>
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Applied through a token source linked to the caller's token; when it fires first, ffmpeg is
    /// killed and a timeout result is returned.
    /// </summary>
    private static readonly TimeSpan RtspTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// 25 MiB, or 26,214,400 bytes. Both read loops check the cap after writing a chunk, so a
    /// buffer can pass it by up to one chunk before reading stops.
    /// </summary>
    private const int MaxBytes = 25 * 1024 * 1024;

    /// <summary>
    /// Recomputed on each access from ConfigStore.Directory.
    /// </summary>
    public static string CaptureDirectory => Path.Combine(ConfigStore.Directory, "captures");

    public static async Task<CameraCaptureResult> CaptureAsync(string camera, string url, CancellationToken token = default)
    {
        // Taken before validation so even an immediate failure reports a real Elapsed.
        var started = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(url))
            return Fail(camera, url, "no URL configured", started);

        // The trimmed URL is what gets parsed and passed on, while Fail receives the untrimmed
        // string.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return Fail(camera, url, "not a valid URL", started);

        return uri.Scheme.ToLowerInvariant() switch
        {
            "http" or "https" => await CaptureHttpAsync(camera, url.Trim(), uri, started, token),
            "rtsp" or "rtsps" => await CaptureRtspAsync(camera, url.Trim(), started, token),
            _ => Fail(camera, url, $"unsupported scheme '{uri.Scheme}' - use http, https or rtsp", started),
        };
    }

    // RTSP cannot be HTTP-fetched - the URL is TCP with its own framing - so ffmpeg
    // connects with TCP transport, grabs a single frame and exits. `-frames:v 1` is what
    // stops it at one image rather than a 30-second clip.
    private static async Task<CameraCaptureResult> CaptureRtspAsync(string camera, string url, DateTimeOffset started, CancellationToken token)
    {
        // Looked up on every call, so a newly placed ffmpeg.exe or a config change takes effect
        // without a restart.
        var ffmpeg = FindFfmpeg();
        if (ffmpeg is null)
            return Fail(camera, url, "RTSP needs ffmpeg.exe, which was not found. Put it beside NorlaRo.exe, or in " + Path.Combine(ConfigStore.Directory, "ffmpeg") + ", or set \"FfmpegPath\" in appsettings.json.", started);

        // Into our own folder, not %TEMP%.
        Directory.CreateDirectory(CaptureDirectory);
        // Lowercasing the camera name means "Porch" and "porch" write to the same file.
        var finalPath = Path.Combine(CaptureDirectory, camera.ToLowerInvariant() + ".jpg");
        // ffmpeg writes to the .tmp file, which is copied over the final path only after success,
        // so a failed capture leaves the previous snapshot in place.
        var tempPath = finalPath + ".tmp";
        // Clears leftovers from an earlier run so the existence and size check below cannot
        // mistake stale output for a new frame.
        TryDelete(tempPath);

        var psi = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as its own argument, so characters such as spaces or & in
        // the URL need no quoting.
        foreach (var a in (new[]
        {
            "-hide_banner", "-loglevel", "error", "-nostdin",
            "-rtsp_transport", "tcp",           // TCP interleaving: no UDP punch-through on Wi-Fi
            "-i", url,
            "-frames:v", "1",                   // ONE frame - do not hold a stream open
            "-q:v", "3",                        // JPEG quality
            "-an", "-f", "image2", "-y", tempPath,
        })) psi.ArgumentList.Add(a);

        try
        {
            using var process = new Process { StartInfo = psi };
            if (!process.Start()) return Fail(camera, url, "could not start ffmpeg", started);

            // Reading stderr starts before the wait so the pipe keeps draining while ffmpeg runs.
            var stderrTask = process.StandardError.ReadToEndAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(RtspTimeout);

            // The when filter tells the two cancellations apart: the 30-second timer yields a
            // timeout result, while the caller's own cancellation kills ffmpeg and propagates.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                TryKill(process); TryDelete(tempPath);
                return Fail(camera, url, $"timed out after {RtspTimeout.TotalSeconds:0}s waiting for a frame", started);
            }
            catch (OperationCanceledException) { TryKill(process); throw; }

            // Awaited only after exit; the trimmed text feeds DescribeFfmpegFailure.
            var stderr = (await stderrTask).Trim();
            if (process.ExitCode != 0)
            {
                TryDelete(tempPath);
                return Fail(camera, url, DescribeFfmpegFailure(stderr, process.ExitCode), started);
            }
            // A zero exit code alone is not accepted; there must also be a non-empty output file.
            if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
            {
                TryDelete(tempPath);
                return Fail(camera, url, "ffmpeg produced no image", started);
            }

            // Copy with overwrite replaces the prior snapshot, and the temp file is removed
            // afterwards.
            File.Copy(tempPath, finalPath, overwrite: true);
            TryDelete(tempPath);
            var size = (int)new FileInfo(finalPath).Length;
            return new CameraCaptureResult
            {
                Camera = camera, Url = Redact(url), Success = true,
                ByteCount = size, ContentType = "image/jpeg",
                FilePath = finalPath, Elapsed = DateTimeOffset.UtcNow - started,
            };
        }
        catch (Exception ex)
        {
            // Covers failures such as ffmpeg failing to start or file errors, removing any partial
            // temp output.
            TryDelete(tempPath);
            return Fail(camera, url, ex.Message, started);
        }
    }

    /// <summary>
    /// Substring checks run in order and the first match wins. For example, stderr containing both
    /// "401" and "timed out" is reported as rejected credentials, and "Connection refused" is
    /// matched before any timeout wording.
    /// </summary>
    private static string DescribeFfmpegFailure(string stderr, int exitCode)
    {
        // With no stderr text, only the exit code is reported.
        if (string.IsNullOrWhiteSpace(stderr)) return $"ffmpeg exited with code {exitCode}";

        var s = stderr.ToLowerInvariant();
        if (s.Contains("401") || s.Contains("unauthorized")) return "the camera rejected the credentials (401) - check the username and password in the URL";
        if (s.Contains("connection refused")) return "connection refused - check the address and RTSP port (usually 554)";
        if (s.Contains("no route to host") || s.Contains("network is unreachable")) return "the camera is unreachable from this machine";
        if (s.Contains("404") || s.Contains("not found")) return "the stream path was not found (404) - check the path after the host";
        if (s.Contains("timed out") || s.Contains("timeout")) return "the camera did not respond in time";

        // ffmpeg's final line is usually the clearest single statement of what failed.
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // stderr is non-blank here, so splitting yields at least one entry and [^1] is its last
        // line.
        return lines[^1].Trim();
    }

    /// <summary>
    /// Looks for ffmpeg.exe at "FfmpegPath" in appsettings.json, beside the exe,
    /// in the config folder's ffmpeg folder, then on the PATH.
    /// </summary>
    public static string? FindFfmpeg()
    {
        // Any error reading the config just moves the search on to the next location.
        try
        {
            var configured = ConfigStore.GetString(ConfigStore.Load(), "FfmpegPath");
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        }
        catch { }

        try
        {
            // ProcessPath can be null, in which case the directory is empty and this location is
            // skipped.
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(dir))
            {
                var beside = Path.Combine(dir, "ffmpeg.exe");
                if (File.Exists(beside)) return beside;
            }
        }
        catch { }

        // Unlike the other lookups, this one is not wrapped in try/catch.
        var appData = Path.Combine(ConfigStore.Directory, "ffmpeg", "ffmpeg.exe");
        if (File.Exists(appData)) return appData;

        try
        {
            // Each PATH entry is tried in its own try, so one malformed entry skips only itself.
            // Only the name ffmpeg.exe is looked for.
            var pathDirs = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in pathDirs.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
        }
        catch { }

        return null;
    }

    private static async Task<CameraCaptureResult> CaptureHttpAsync(string camera, string url, Uri uri, DateTimeOffset started, CancellationToken token)
    {
        // One-shot client per call.
        using var handler = new HttpClientHandler
        {
            // Home IP cameras virtually always have self-signed certificates - rejecting them
            // would make every HTTPS snapshot fail.
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
            AllowAutoRedirect = true,
            PreAuthenticate = true,
        };

        // Credentials embedded in the URL are moved into the handler instead of being sent as part
        // of the request URI.
        var requestUrl = uri;
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            // Splits at the first colon only. For "admin:a:b", the user is "admin" and the
            // password is "a:b"; percent-escapes such as %40 are decoded in both parts.
            var parts = uri.UserInfo.Split(':', 2);
            var user = Uri.UnescapeDataString(parts[0]);
            var pass = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            handler.Credentials = new NetworkCredential(user, pass);
            // Removes user info from the request URL, leaving authentication to the handler's
            // credentials.
            requestUrl = new UriBuilder(uri) { UserName = "", Password = "" }.Uri;
        }

        // The client and handler are disposed when the method returns.
        using var http = new HttpClient(handler) { Timeout = HttpTimeout };
        http.DefaultRequestHeaders.Add("User-Agent", "NorlaRo/1.0");

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so an endless MJPEG body is not
            // buffered by GetAsync.
            using var response = await http.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, token);

            // Any non-2xx status becomes a failure, with a dedicated hint for 401.
            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                var reason = code == 401 ? "401 Unauthorized - check the username and password in the URL" : $"HTTP {code} {response.ReasonPhrase}";
                return Fail(camera, url, reason, started);
            }

            // MediaType drops parameters such as boundary or charset, and is empty when the header
            // is absent.
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";

            using var stream = await response.Content.ReadAsStreamAsync(token);

            // MJPEG endpoints (common on Dahua) keep streaming forever - take the first JPEG only.
            var isMjpeg = contentType.Contains("multipart", StringComparison.OrdinalIgnoreCase);
            // Multipart bodies go to the frame scanner; everything else is read to the end or
            // until the cap.
            var bytes = isMjpeg ? await ReadFirstJpegFrameAsync(stream, token) : await ReadAllAsync(stream, token);

            // The scanner returns null when the stream ends or passes the cap before a complete
            // frame.
            if (bytes is null || bytes.Length == 0)
                return Fail(camera, url, "the camera returned no image data", started);

            // A camera that is off or needs a login sends back HTML - say that, rather
            // than writing a small HTML file as if it were a snapshot.
            if (!LooksLikeImage(bytes) && contentType.StartsWith("text", StringComparison.OrdinalIgnoreCase))
                return Fail(camera, url, $"the camera returned {contentType}, not an image (likely an error or login page)", started);

            // Reaching here means the body either starts with a known image signature or was not
            // labelled text. Bytes are saved under the .jpg name whatever their actual format.
            Directory.CreateDirectory(CaptureDirectory);
            var path = Path.Combine(CaptureDirectory, camera.ToLowerInvariant() + ".jpg");
            // Written straight to the final path, with no temp file as in the RTSP path.
            await File.WriteAllBytesAsync(path, bytes, token);

            return new CameraCaptureResult
            {
                Camera = camera, Url = Redact(url), Success = true,
                ByteCount = bytes.Length, ContentType = contentType,
                FilePath = path, Elapsed = DateTimeOffset.UtcNow - started,
            };
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // A TaskCanceledException without caller cancellation is read as the HttpClient
            // timeout.
            return Fail(camera, url, $"timed out after {HttpTimeout.TotalSeconds:0}s", started);
        }
        catch (HttpRequestException ex)
        {
            // The inner exception usually carries the specific socket or TLS message.
            var detail = ex.InnerException?.Message ?? ex.Message;
            return Fail(camera, url, detail, started);
        }
        catch (Exception ex)
        {
            // Caller cancellation also lands here, becoming a failure result rather than being
            // rethrown.
            return Fail(camera, url, ex.Message, started);
        }
    }

    /// <summary>
    /// Copies the stream in 80 KB chunks until it ends or the buffer exceeds MaxBytes, then returns
    /// whatever was read.
    /// </summary>
    private static async Task<byte[]> ReadAllAsync(Stream stream, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxBytes) break;
        }
        return buffer.ToArray();
    }

    // Scans an MJPEG stream for the first complete JPEG (FF D8 ... FF D9) and returns just that.
    private static async Task<byte[]?> ReadFirstJpegFrameAsync(Stream stream, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        // searchedTo marks how much has already been scanned. Each new scan resumes one byte
        // earlier so a marker split across reads is still found: a read ending in FF followed by
        // one starting with D8 matches at the old end.
        var searchedTo = 0;
        int start = -1;

        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // GetBuffer exposes the backing array without copying; it can be longer than the data,
            // which is why count bounds every scan.
            var data = buffer.GetBuffer();
            var count = (int)buffer.Length;

            // Start of image: FF D8
            if (start < 0) start = IndexOf(data, count, 0xFF, 0xD8, Math.Max(0, searchedTo - 1));
            // The end search starts at least two bytes past the start, so the FF of the start
            // marker is never taken as an end. After the first pass it also skips bytes already
            // scanned.
            if (start >= 0)
            {
                // End of image: FF D9, after the start
                int end = IndexOf(data, count, 0xFF, 0xD9, Math.Max(start + 2, searchedTo - 1));
                if (end >= 0)
                {
                    // The length includes the two end-marker bytes. For start 10 and end 500, the
                    // frame is 492 bytes covering indexes 10 through 501.
                    var len = end + 2 - start;
                    var frame = new byte[len];
                    Array.Copy(data, start, frame, 0, len);
                    return frame;
                }
            }
            // Updated only when no complete frame was found in this pass.
            searchedTo = count;
            // Gives up with null once more than MaxBytes has accumulated without a complete frame.
            if (buffer.Length > MaxBytes) break;
        }
        return null;
    }

    /// <summary>
    /// Checks pairs up to index count-2 so data[i + 1] stays within the valid bytes; a negative
    /// from is clamped to 0.
    /// </summary>
    private static int IndexOf(byte[] data, int count, byte a, byte b, int from)
    {
        for (int i = Math.Max(0, from); i < count - 1; i++)
            if (data[i] == a && data[i + 1] == b) return i;
        return -1;
    }

    private static bool LooksLikeImage(byte[] bytes)
    {
        // Requires at least four bytes but inspects only the first two.
        if (bytes.Length <= 3) return false;
        return (bytes[0] == 0xFF && bytes[1] == 0xD8)                 // JPEG
            || (bytes[0] == 0x89 && bytes[1] == 0x50)                 // PNG
            || (bytes[0] == 0x47 && bytes[1] == 0x49)                 // GIF
            || (bytes[0] == 0x42 && bytes[1] == 0x4D);                // BMP
    }

    /// <summary>Never return credentials to the caller - they end up in the monitoring page.</summary>
    public static string Redact(string url)
    {
        try
        {
            // Unparseable URLs or URLs without user info are returned unchanged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            if (string.IsNullOrEmpty(u.UserInfo)) return url;
            var user = u.UserInfo.Split(':', 2)[0];
            return url.Replace(u.UserInfo, user + ":*****");
        }
        catch
        {
            return url;
        }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed, so cleanup never hides the result being returned.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryKill(Process process)
    {
        // Kills ffmpeg and any children; the catch covers the process exiting between the check
        // and the kill.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
    }

    /// <summary>
    /// Failure results leave FilePath, ByteCount and ContentType unset.
    /// </summary>
    private static CameraCaptureResult Fail(string camera, string url, string error, DateTimeOffset started) => new()
    {
        Camera = camera,
        Url = Redact(url),
        Success = false,
        Error = error,
        Elapsed = DateTimeOffset.UtcNow - started,
    };
}
