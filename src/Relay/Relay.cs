/*
 * Sends a device profile's relay settings to the configured API, uploads a profile's latest JPEG
 * capture to S3 through a pre-signed link, and reports the embedded relay's connection state. Both
 * HTTP paths read configuration through ConfigStore.Load, share one static HttpClient with a
 * 30-second timeout, and return most failures as a RelayApiResult with Error set. A settings post
 * goes through BuildPayload and PostAsync, then hands any 2xx reply to ConfigSync. An upload first
 * POSTs for a signed link, has ServerRefusal and FindUrl walk the reply JSON, then PUTs the bytes.
 * RelayControl derives a RelayState from the configured DeviceId, EmbeddedRelay's running flag and
 * the freshness of RelayStatus.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static NorlaRo.ConfigStore;

namespace NorlaRo;

/// <summary>
/// Settings for one camera slot; a new instance has an empty Url and Parser switched off.
/// </summary>
public class CameraConfig
{
    public string Url { get; set; } = "";
    public bool Parser { get; set; } = false;
}

/// <summary>
/// Both camera slots start as fresh instances, so reading Camera1.Url on a new AppConfig gives an
/// empty string, not a null reference.
/// </summary>
public class AppConfig
{
    public string DeviceId { get; set; } = "";
    public string S3BucketName { get; set; } = "my-image-bucket";

    public CameraConfig Camera1 { get; set; } = new();
    public CameraConfig Camera2 { get; set; } = new();
}

/// <summary>
/// Outcome of one API call; early failures set only Error (and sometimes Url), leaving Success
/// false and StatusCode 0, while Url and RequestJson record what was sent so a caller can show it.
/// </summary>
public sealed class RelayApiResult
{
    public bool Success { get; init; }
    public int StatusCode { get; init; }
    public string Body { get; init; } = "";
    public string Error { get; init; } = "";

    public string Url { get; init; } = "";
    /// <summary>
    /// Settable after construction because UploadCaptureAsync prefixes a step label onto the result
    /// PostAsync already built.
    /// </summary>
    public string RequestJson { get; set; } = "";
    public bool SettingsChanged { get; set; }       // set when a 2xx response carried new relay settings
    public string SettingsSummary { get; set; } = "";
    public string Detail { get; init; } = "";        // optional human-readable result notes

    /// <summary>
    /// Precedence is Detail on success, then a generic success line, then Error, then a
    /// status-based line; for example a failed call with no Error, status 403 and a body containing
    /// "Missing Authentication Token" reads "API refused the request (HTTP 403) - API Gateway
    /// rejected it before reaching the function."
    /// </summary>
    public string Summary
    {
        get
        {
            if (Success && !string.IsNullOrEmpty(Detail))
                return Detail;

            if (Success)
                return $"API accepted the request (HTTP {StatusCode}).";

            if (!string.IsNullOrEmpty(Error))
                return Error;

            // Only 401 and 403 get a hint; any other failure, such as 500, becomes "API returned
            // HTTP 500."
            bool auth = StatusCode is 401 or 403;
            return auth
                ? $"API refused the request (HTTP {StatusCode}) - {TokenOrGatewayHint}"
                : $"API returned HTTP {StatusCode}.";
        }
    }

    // API Gateway's own short reply means the request never reached the function: it was rejected
    // at the Authorization header.
    private string TokenOrGatewayHint
    {
        get
        {
            // Matching is case-insensitive on the raw body; any other 401/403 body falls back to
            // the pairing-code hint.
            bool fromGateway =
                Body.Contains("Authorization header", StringComparison.OrdinalIgnoreCase)
                || Body.Contains("Missing Authentication Token", StringComparison.OrdinalIgnoreCase);

            return fromGateway
                ? "API Gateway rejected it before reaching the function."
                : "check the pairing code.";
        }
    }
}

public static class RelayApi
{
    /// <summary>
    /// The timeout messages in both catch blocks quote these 30 seconds, so changing the value
    /// means changing those texts as well.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The same indented text is both sent and stored in RequestJson for display.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <summary>
    /// Shorthand that sends the profile returned by Profiles.Get(1).
    /// </summary>
    public static Task<RelayApiResult> PostDeviceRelayAsync(CancellationToken token = default)
        => PostDeviceRelayAsync(Profiles.Get(1), token);

    // Sends the profile's settings. camera1 and camera2 go out as explicit nulls so the server can
    // clear any value it had stored for those slots.
    public static async Task<RelayApiResult> PostDeviceRelayAsync(DeviceProfile profile, CancellationToken token = default)
    {
        // Configuration is loaded on every call, not cached in this class.
        var json = ConfigStore.Load();
        // The pairing ID belongs to the machine, so only the primary profile sends it.
        string pairingCode = profile.IsPrimary ? ConfigStore.GetString(json, "PairingCode") : "";
        string url = EffectiveApiUrl(ConfigStore.GetString(json, "ApiUrl"));

        // A blank endpoint returns before any request, with only Error set.
        if (string.IsNullOrWhiteSpace(url))
            return new RelayApiResult { Error = "No API endpoint is configured (AppDefaults.ApiUrl or an ApiUrl entry in appsettings.json)." };

        JsonObject body = BuildPayload(profile, pairingCode);
        // This post goes without an Authorization header, unlike the upload request.
        RelayApiResult result = await PostAsync(url, body.ToJsonString(Pretty), token);
        // Only a 2xx reply is passed to ConfigSync.ApplyFromResponse, and the two settings fields
        // change only when it returns true.
        if (result.Success && ConfigSync.ApplyFromResponse(profile, result.Body, out string summary))
        {
            result.SettingsChanged = true;
            result.SettingsSummary = summary;
        }
        return result;
    }

    // Uploads a JPEG capture to S3 through the upload path:
    //   1. POST {"device_id","camera","filename","content_type","size",...} to the upload URL.
    //   2. The response holds a pre-signed S3 URL under "uploadUrl".
    //   3. PUT the JPEG bytes to that URL.
    // Authorization is the Cognito ID token in the Authorization header. The request/response are
    // returned to the caller.
    public static async Task<RelayApiResult> UploadCaptureAsync(DeviceProfile profile, CancellationToken token = default)
    {
        var json = ConfigStore.Load();
        string deviceId = profile.DeviceId;
        // Unlike the settings post, the pairing code is read here for every profile, not only the
        // primary one.
        string pairingCode = ConfigStore.GetString(json, "PairingCode");
        string url = EffectiveUploadUrl(json);

        if (string.IsNullOrWhiteSpace(url))
            return new RelayApiResult { Error = "No upload endpoint is configured." };

        // Checks run in order (endpoint, Device ID, capture file, readable bytes) and each returns
        // before any network call.
        if (string.IsNullOrWhiteSpace(deviceId))
            return new RelayApiResult { Error = "This device has no Device ID.", Url = url };

        // The capture is CaptureDirectory joined with CaptureName plus ".jpg"; a CaptureName of
        // "cam2" gives "cam2.jpg" in that directory.
        string capturePath = Path.Combine(CameraCapture.CaptureDirectory, profile.CaptureName + ".jpg");
        if (!File.Exists(capturePath))
            return new RelayApiResult { Error = $"No capture for {profile.Name} yet - test the camera or drop an image on its preview.", Url = url };

        byte[] bytes;
        // A read failure, including cancellation through the token, is caught here and returned as
        // an Error result.
        try { bytes = await File.ReadAllBytesAsync(capturePath, token); }
        catch (Exception ex)
        {
            return new RelayApiResult { Error = "Could not read the capture: " + ex.Message, Url = url };
        }

        string camera = "camera1";
        // Invariant culture keeps the 14-digit UTC stamp in Gregorian digits whatever the user's
        // locale.
        string filename = $"{camera}_{DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}.jpg";

        var request = new JsonObject
        {
            ["device_id"] = deviceId,
            ["camera"] = camera,
            ["filename"] = filename,
            ["content_type"] = "image/jpeg",
            ["size"] = bytes.Length,
        };
        // pairing_id is left out entirely when blank, whereas BuildPayload always sends it,
        // possibly as an empty string.
        if (!string.IsNullOrWhiteSpace(pairingCode)) request["pairing_id"] = pairingCode;

        // Serialized once so the text sent and the text shown in describe are identical.
        string requestJson = request.ToJsonString(Pretty);

        RelayApiResult step1 = await PostAsync(url, requestJson, authenticated: true, token: token);
        // A failed first step is returned as PostAsync built it, with the step label prefixed and
        // Url still the upload endpoint.
        if (!step1.Success)
        {
            step1.RequestJson = "STEP 1 - request pre-signed link\n" + step1.RequestJson;
            return step1;
        }

        // A 2xx reply can still be a refusal, so this runs before any search for the signed URL.
        string? refusal = ServerRefusal(step1.Body);
        if (refusal != null)
        {
            // A refusal such as "device not found" means the server has no device with this device_id.
            return new RelayApiResult
            {
                Error = refusal == "device not found"
                    ? $"The server does not recognise this device: no 'relay' device with ID '{deviceId}' exists on the dashboard. Add or activate it there first."
                    : $"The server refused the upload: {refusal}",
                StatusCode = step1.StatusCode,
                Body = step1.Body,
                Url = url,
                RequestJson = "STEP 1 - request pre-signed link\n" + step1.RequestJson,
            };
        }

        // Keys are compared after dropping "_" and "-" and lowercasing, so "upload_url" and
        // "Upload-Url" both match "uploadurl". The list is not a priority order: the first
        // matching property met in the breadth-first walk wins, so a top-level "url" beats a
        // nested "uploadUrl".
        string? signedUrl = FindUrl(step1.Body, "uploadurl", "signedurl", "presignedurl", "puturl", "url");
        if (string.IsNullOrWhiteSpace(signedUrl))
        {
            return new RelayApiResult
            {
                Error = "The server did not return an upload URL. Expected \"uploadUrl\" in the response.",
                StatusCode = step1.StatusCode,
                Body = step1.Body,
                Url = url,
                RequestJson = "STEP 1 - request pre-signed link\n" + step1.RequestJson,
            };
        }

        // Optional; it only changes the wording of the success Detail and Body.
        string? objectUrl = FindUrl(step1.Body, "objecturl", "s3url", "fileurl", "publicurl");

        // The signed URL is cut to 300 characters plus "..." in this display text only; the full
        // URL is what the PUT uses.
        string describe = $"STEP 1 - request pre-signed link  ->  {url}\n{requestJson}\n\n" +
            $"STEP 2 - PUT {bytes.Length:N0} bytes as image/jpeg to the pre-signed URL\n{Truncate(signedUrl, 300)}";

        try
        {
            // The PUT carries no Authorization header; the pre-signed URL's own query string
            // authorizes it.
            using var content = new ByteArrayContent(bytes);
            // Must match the Content-Type the server signed the URL for.
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

            using var put = new HttpRequestMessage(HttpMethod.Put, signedUrl) { Content = content };
            using HttpResponseMessage response = await Http.SendAsync(put, token);
            string putBody = await response.Content.ReadAsStringAsync(token);

            // A 403 gets its own explanation; other failures quote S3's status code and reason
            // phrase.
            if (!response.IsSuccessStatusCode)
            {
                return new RelayApiResult
                {
                    Success = false,
                    StatusCode = (int)response.StatusCode,
                    Body = putBody ?? "",
                    Url = signedUrl,
                    RequestJson = describe,
                    Error = response.StatusCode == System.Net.HttpStatusCode.Forbidden
                        ? "S3 refused the upload (403). Usually the signed Content-Type does not match the image/jpeg being sent, or the link has expired."
                        : $"S3 returned HTTP {(int)response.StatusCode} {response.ReasonPhrase}.",
                };
            }

            // Body is replaced by a readable message rather than S3's reply, and Detail makes
            // Summary show the byte count.
            return new RelayApiResult
            {
                Success = true,
                StatusCode = (int)response.StatusCode,
                Detail = string.IsNullOrWhiteSpace(objectUrl) ? $"Uploaded {bytes.Length:N0} bytes to S3." : $"Uploaded {bytes.Length:N0} bytes to {objectUrl}",
                Body = string.IsNullOrWhiteSpace(objectUrl) ? $"Uploaded {bytes.Length:N0} bytes to S3." : $"Uploaded {bytes.Length:N0} bytes to:\n{objectUrl}",
                Url = signedUrl,
                RequestJson = describe,
            };
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // HttpClient's timeout surfaces as TaskCanceledException while the caller's token is
            // still uncancelled; a caller cancellation falls to the general catch and returns its
            // message.
            return new RelayApiResult { Error = "The upload to S3 timed out after 30 seconds.", Url = signedUrl, RequestJson = describe };
        }
        catch (Exception ex)
        {
            return new RelayApiResult { Error = ex.Message, Url = signedUrl, RequestJson = describe };
        }
    }

    // The upload endpoint can answer HTTP 200 while refusing the request: the body carries
    // "response":"false" and an "error" naming the reason. JSON embedded in a "body" string value
    // is walked as well.
    private static string? ServerRefusal(string? responseBody)
    {
        // An empty or non-JSON body yields null, so the caller goes on to look for the upload URL.
        if (string.IsNullOrWhiteSpace(responseBody))
            return null;

        JsonNode? root;
        try { root = JsonNode.Parse(responseBody!); }
        catch (JsonException) { return null; }

        // Breadth-first walk over the whole tree; the first refusal met is returned.
        var pending = new Queue<JsonNode?>();
        pending.Enqueue(root);

        while (pending.Count > 0)
        {
            JsonNode? node = pending.Dequeue();

            if (node is JsonArray array)
            {
                foreach (JsonNode? item in array) pending.Enqueue(item);
                continue;
            }

            if (node is not JsonObject obj) continue;

            // A refusal is a "response" of boolean false or the string "false" in any case; true,
            // "true" or a missing flag lets the walk continue into the object's children.
            var flag = obj["response"] as JsonValue;
            bool refused = flag != null &&
                (flag.TryGetValue(out bool success) && !success ||
                 flag.TryGetValue(out string? word) && word.Equals("false", StringComparison.OrdinalIgnoreCase));
            if (refused)
            {
                // A missing, blank or non-string "error" becomes "no reason given". For
                // {"body":"{\"response\":\"false\",\"error\":\"device not found\"}"} the outer
                // object has no flag, the body string is parsed and queued, and the inner object
                // returns "device not found".
                string reason = obj["error"] is JsonValue err && err.TryGetValue(out string? errText)
                    && !string.IsNullOrWhiteSpace(errText) ? errText : "no reason given";
                return reason;
            }

            foreach (var prop in obj)
            {
                // Plain string values are dropped unless the key is "body" in any case and the
                // text starts with "{"; numbers, booleans and nulls are queued but ignored when
                // dequeued, since they are neither arrays nor objects.
                if (prop.Value is JsonValue scalar && scalar.TryGetValue(out string? text))
                {
                    if (prop.Key.Equals("body", StringComparison.OrdinalIgnoreCase) && text.TrimStart().StartsWith("{"))
                    {
                        // A "body" string that fails to parse is skipped silently.
                        try { pending.Enqueue(JsonNode.Parse(text)); } catch (JsonException) { }
                    }
                }
                else
                {
                    pending.Enqueue(prop.Value);
                }
            }
        }

        return null;
    }

    // Looks for the first http(s) URL under any of the given key names, anywhere in the JSON,
    // including any "body" string that is itself JSON.
    private static string? FindUrl(string? responseBody, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return null;

        JsonNode? root;
        try { root = JsonNode.Parse(responseBody!); }
        catch (JsonException) { return null; }

        var pending = new Queue<JsonNode?>();
        pending.Enqueue(root);

        while (pending.Count > 0)
        {
            JsonNode? node = pending.Dequeue();
            if (node is JsonObject obj)
            {
                foreach (var prop in obj)
                {
                    // The same normalization applies to "body", so "Body" or "b_ody" is also
                    // parsed as embedded JSON.
                    string key = prop.Key.Replace("_", "").Replace("-", "").ToLowerInvariant();

                    if (prop.Value is JsonValue scalar && scalar.TryGetValue(out string? text))
                    {
                        // The value must begin with "http" in any case; a matching key holding a
                        // relative path is passed over.
                        if (Array.Exists(names, n => n == key) && text.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            return text;

                        if (key == "body" && text.TrimStart().StartsWith("{"))
                        {
                            try { pending.Enqueue(JsonNode.Parse(text)); } catch (JsonException) { }
                        }
                    }
                    else
                    {
                        pending.Enqueue(prop.Value);
                    }
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode? item in array) pending.Enqueue(item);
            }
        }

        return null;
    }

    /// <summary>
    /// For max 300 the result is at most 303 characters.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max] + "...";

    private static Task<RelayApiResult> PostAsync(string url, string json, CancellationToken token)
        => PostAsync(url, json, authenticated: false, token: token);

    /// <summary>
    /// Success mirrors the HTTP status; a non-2xx reply leaves Error empty, so Summary falls back
    /// to its status-based text.
    /// </summary>
    private static async Task<RelayApiResult> PostAsync(string url, string json, bool authenticated, CancellationToken token)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };

            if (authenticated)
            {
                string? idToken = null;
                // Any exception while getting the token is swallowed and the request goes out
                // without the header.
                try { idToken = await CognitoAuth.GetIdTokenAsync(false, token); }
                catch { /* still try the call without a token */ }

                if (!string.IsNullOrWhiteSpace(idToken))
                    request.Headers.TryAddWithoutValidation("Authorization", idToken);
            }

            using HttpResponseMessage response = await Http.SendAsync(request, token);
            // The body is read even for error statuses so Summary's gateway hint can inspect it.
            string body = await response.Content.ReadAsStringAsync(token);

            return new RelayApiResult
            {
                Success = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Body = body ?? "",
                Url = url,
                RequestJson = json,
            };
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            return new RelayApiResult { Error = "The request timed out after 30 seconds.", Url = url, RequestJson = json };
        }
        catch (Exception ex)
        {
            return new RelayApiResult { Error = ex.Message, Url = url, RequestJson = json };
        }
    }

    /// <summary>
    /// pairing_id is always present, empty for non-primary profiles; settings nests DeviceId,
    /// Device and Camera1.Url beside the top-level device_id.
    /// </summary>
    private static JsonObject BuildPayload(DeviceProfile profile, string pairingCode)
    {
        var settings = new JsonObject
        {
            ["DeviceId"] = profile.DeviceId,
            ["Device"] = profile.Index, // tells the server which profile these settings describe
            ["Camera1"] = new JsonObject { ["Url"] = profile.CameraUrl },
        };

        return new JsonObject
        {
            ["device_id"] = profile.DeviceId,
            ["pairing_id"] = pairingCode,
            ["settings"] = settings,
            // Explicit nulls ask the server to clear any value it had stored for those slots.
            ["camera1"] = null,
            ["camera2"] = null,
        };
    }
}

/// <summary>
/// These wrappers are synchronous; Restart and WaitForState block the calling thread with
/// Thread.Sleep.
/// </summary>
public static class RelayControl
{
    /// <summary>
    /// Checks run in order: configured DeviceId, relay running, then a live status, so a stopped
    /// relay never reads as Connecting.
    /// </summary>
    public static RelayState GetState()
    {
        string deviceId;
        // Any failure reading the configuration counts as no Device ID and yields NotConfigured.
        try { deviceId = ConfigStore.GetString(ConfigStore.Load(), "DeviceId"); }
        catch { deviceId = ""; }

        if (string.IsNullOrWhiteSpace(deviceId))
            return RelayState.NotConfigured;

        if (!EmbeddedRelay.IsRunning)
            return RelayState.Stopped;

        // Only a fresh, live status counts as connected.
        RelayStatus? live = RelayStatus.Read();
        // While the relay runs, a missing or stale status reads as Connecting rather than Stopped.
        if (live == null || live.IsStale)
            return RelayState.Connecting;

        return live.IsLive ? RelayState.Connected : RelayState.Connecting;
    }

    /// <summary>
    /// Any value not listed maps to "Unknown".
    /// </summary>
    public static string Describe(RelayState state) => state switch
    {
        RelayState.Connected => "Connected",
        RelayState.Connecting => "Connecting...",
        RelayState.Stopped => "Stopped",
        RelayState.NotConfigured => "No Device ID set",
        _ => "Unknown",
    };

    public static bool Start() => EmbeddedRelay.Start();

    /// <summary>
    /// Always reports true, since EmbeddedRelay.Stop returns nothing to check.
    /// </summary>
    public static bool Stop()
    {
        EmbeddedRelay.Stop();
        return true;
    }

    // Gives the relay a short pause to shut down before starting it again.
    public static bool Restart()
    {
        // Restart's result is Start's result; the stop is not checked before the 750 ms pause.
        EmbeddedRelay.Stop();
        System.Threading.Thread.Sleep(750);
        return EmbeddedRelay.Start();
    }

    /// <summary>
    /// Polls GetState every 250 ms, about 80 times for the default 20 seconds, and returns the same
    /// way on match or timeout, so a caller must call GetState again to know which happened.
    /// </summary>
    public static void WaitForState(RelayState target, int timeoutSeconds = 20)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            if (GetState() == target) return;
            System.Threading.Thread.Sleep(250);
        }
    }
}
