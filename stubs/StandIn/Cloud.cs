// Stand-in for the LanteNia cloud: its API behind API Gateway under /default/ (activation, device rows, heartbeat,
// upload links), the signed S3 upload under /s3/, Cognito's InitiateAuth token refresh under /cognito/, and
// /admin/devices, which does what the dashboard does: create device rows and show them.
// Like the real gateway, the API key is required on the calls NorlaRo's ApiClient makes (it sends one);
// activate/deviceRelay and v1/deviceRelayUpload are called without one. Every v1/ call needs a current ID token.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed partial class StandInServer
{
    private const string ClientId = "standin-client";
    private static readonly System.Text.Json.JsonSerializerOptions Readable = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed class DeviceRow
    {
        public string Id = "", CompanyId = "", PairingId = "", DeviceId = "", Settings = "{}", PlayerVersion = "";
        public JsonNode? Heartbeat, Relay;
        public DateTimeOffset? HeartbeatAt, RelayAt;
        public readonly JsonArray Uploads = new();
    }

    private readonly object _cloudLock = new();
    private readonly List<DeviceRow> _rows = new();
    private readonly Dictionary<string, DateTimeOffset> _idTokens = new();   // ID token -> when it expires
    private readonly HashSet<string> _refreshTokens = new();
    private readonly Dictionary<string, byte[]> _objects = new();           // S3 key -> bytes
    private readonly byte[] _signingKey = Guid.NewGuid().ToByteArray();

    private async partial Task<bool> HandleCloud(HttpListenerContext ctx, string path)
    {
        var request = ctx.Request;
        var method = request.HttpMethod;
        if (path.StartsWith("/s3/")) return await HandleS3(ctx, Uri.UnescapeDataString(path.Substring(4)));
        if (path != "/cognito/" && path != "/admin/devices" && !path.StartsWith("/default/")) return false;

        var text = await ReadBody(request);
        var body = text.Trim().StartsWith("{") ? JsonNode.Parse(text) as JsonObject ?? new() : new JsonObject();
        var data = body["data"] as JsonObject ?? new JsonObject();
        var origin = request.Url!.GetLeftPart(UriPartial.Authority);

        if (path == "/cognito/") return await HandleCognito(ctx, body);
        if (path == "/admin/devices") return await HandleAdmin(ctx, method, body);
        var route = path.Substring("/default/".Length);

        // The relay's own calls (RelayApi): no API key.
        if (route == "activate/deviceRelay" && method == "POST")
        {
            var deviceId = Str(body, "device_id");
            var row = Find(r => r.DeviceId == deviceId && deviceId != "");
            if (row is null) return await Reply(ctx, 404, new JsonObject { ["message"] = $"No device row has device_id '{deviceId}'." });
            lock (_cloudLock) { row.Relay = body; row.RelayAt = DateTimeOffset.UtcNow; }
            return await Reply(ctx, 200, new JsonObject { ["data"] = new JsonObject { ["id"] = row.Id, ["settings"] = row.Settings } });
        }
        if (route == "v1/deviceRelayUpload" && method == "POST")
        {
            if (!TokenOk(request)) return await Reply(ctx, 401, new JsonObject { ["message"] = "Unauthorized" });
            var deviceId = Str(body, "device_id");
            var row = Find(r => r.DeviceId == deviceId && deviceId != "");
            if (row is null) return await Reply(ctx, 200, new JsonObject { ["response"] = "false", ["error"] = "device not found" });
            var key = $"{deviceId}/{Path.GetFileName(Str(body, "filename"))}";
            var expires = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds();
            var objectUrl = $"{origin}/s3/{Uri.EscapeDataString(deviceId)}/{Uri.EscapeDataString(Path.GetFileName(key))}";
            return await Reply(ctx, 200, new JsonObject
            {
                ["response"] = "true",
                ["key"] = key,
                ["uploadUrl"] = $"{objectUrl}?X-Expires={expires}&X-Signature={Sign(key, expires)}",
                ["objectUrl"] = objectUrl,
            });
        }

        if (request.Headers["x-api-key"] != Options.ApiKey) return await Reply(ctx, 403, new JsonObject { ["message"] = "Forbidden" });

        if ((route == "activate/pairingCode" || route == "activate/serverActivation") && method == "POST")
        {
            var pairingId = Str(data, "pairing_id");
            var row = Find(r => r.PairingId == pairingId);
            if (row is null) return await Reply(ctx, 404, new JsonObject { ["message"] = $"No device with pairing code '{pairingId}'." });
            var access = new JsonObject
            {
                ["id_token"] = IssueIdToken(), ["access_token"] = NewToken("access"), ["refresh_token"] = NewToken("refresh"),
                ["expires_in"] = Options.TokenLifetime, ["client_id"] = ClientId, ["region"] = "local-1",
            };
            lock (_cloudLock)
            {
                _refreshTokens.Add(access["refresh_token"]!.ToString());
                if (Str(data, "device_id") != "") row.DeviceId = Str(data, "device_id");
            }
            return await Reply(ctx, 200, new JsonObject { ["data"] = new JsonObject { ["id"] = row.Id, ["company_id"] = row.CompanyId, ["access"] = access } });
        }

        if (!route.StartsWith("v1/")) return false;
        if (!TokenOk(request)) return await Reply(ctx, 401, new JsonObject { ["message"] = "Unauthorized" });

        if (route.StartsWith("v1/devices/id/"))
        {
            var id = Uri.UnescapeDataString(route.Substring("v1/devices/id/".Length));
            var row = Find(r => r.Id == id);
            if (method == "GET") return await Reply(ctx, 200, new JsonObject { ["data"] = row is null ? new JsonArray() : new JsonArray(RowJson(row, false)) });
            if (method != "PUT") return false;
            if (row is null) return await Reply(ctx, 404, new JsonObject { ["message"] = $"No device row '{id}'." });
            var settings = data["settings"];
            if (settings is not null) lock (_cloudLock) row.Settings = settings is JsonValue ? settings.ToString() : settings.ToJsonString();
            return await Reply(ctx, 200, new JsonObject { ["data"] = new JsonObject { ["id"] = row.Id, ["settings"] = row.Settings } });
        }
        if (route.StartsWith("v1/devices/pairing_id/") && method == "GET")
        {
            var code = Uri.UnescapeDataString(route.Substring("v1/devices/pairing_id/".Length));
            JsonNode[] rows;
            lock (_cloudLock) rows = _rows.Where(r => r.PairingId == code).Select(r => (JsonNode)RowJson(r, false)).ToArray();
            return await Reply(ctx, 200, new JsonObject { ["data"] = new JsonArray(rows) });
        }
        if (route == "v1/heartbeat" && method == "POST")
        {
            var row = Find(r => r.Id == Str(data, "id"));
            if (row is null) return await Reply(ctx, 404, new JsonObject { ["message"] = $"No device row '{Str(data, "id")}'." });
            lock (_cloudLock)
            {
                row.Heartbeat = data["heartbeat"] is JsonValue beat ? JsonNode.Parse(beat.ToString()) : data["heartbeat"]?.DeepClone();
                row.HeartbeatAt = DateTimeOffset.UtcNow;
                row.PlayerVersion = Str(data, "player_version");
            }
            return await Reply(ctx, 200, new JsonObject { ["data"] = new JsonObject { ["id"] = row.Id } });
        }
        return false;
    }

    // ---- S3: PUT to a signed link stores the object; GET serves it ----
    private async Task<bool> HandleS3(HttpListenerContext ctx, string key)
    {
        if (ctx.Request.HttpMethod == "GET")
        {
            byte[]? stored;
            lock (_cloudLock) _objects.TryGetValue(key, out stored);
            if (stored is null) { await SendText(ctx, 404, "<Error><Code>NoSuchKey</Code></Error>", "application/xml"); return true; }
            ctx.Response.ContentType = "image/jpeg";
            ctx.Response.ContentLength64 = stored.Length;
            await ctx.Response.OutputStream.WriteAsync(stored, 0, stored.Length);
            return true;
        }
        if (ctx.Request.HttpMethod != "PUT") return false;

        var query = ctx.Request.QueryString;
        var expires = long.TryParse(query["X-Expires"], out var e) ? e : 0;
        if (query["X-Signature"] != Sign(key, expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || ctx.Request.ContentType != "image/jpeg")
        {
            await SendText(ctx, 403, "<Error><Code>SignatureDoesNotMatch</Code><Message>The request signature, expiry or Content-Type does not match the signed link.</Message></Error>", "application/xml");
            return true;
        }
        using var bytes = new MemoryStream();
        await ctx.Request.InputStream.CopyToAsync(bytes);
        lock (_cloudLock)
        {
            _objects[key] = bytes.ToArray();
            Find(r => r.DeviceId == key.Substring(0, key.LastIndexOf('/')))?.Uploads.Add(new JsonObject
            {
                ["key"] = key, ["size"] = bytes.Length, ["at"] = DateTimeOffset.UtcNow.ToString("o"),
                ["url"] = ctx.Request.Url!.GetLeftPart(UriPartial.Path),
            });
        }
        Log($"s3 stored {key} ({bytes.Length} bytes)");
        await SendText(ctx, 200, "", "text/plain");
        return true;
    }

    // ---- Cognito InitiateAuth, REFRESH_TOKEN_AUTH only ----
    private async Task<bool> HandleCognito(HttpListenerContext ctx, JsonObject body)
    {
        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Headers["X-Amz-Target"] != "AWSCognitoIdentityProviderService.InitiateAuth")
            return await Reply(ctx, 400, new JsonObject { ["__type"] = "UnknownOperationException" });
        if (Str(body, "AuthFlow") != "REFRESH_TOKEN_AUTH")
            return await Reply(ctx, 400, new JsonObject { ["__type"] = "InvalidParameterException", ["message"] = "Only REFRESH_TOKEN_AUTH is supported." });
        var refresh = Str(body["AuthParameters"] as JsonObject ?? new(), "REFRESH_TOKEN");
        bool known;
        lock (_cloudLock) known = _refreshTokens.Contains(refresh);
        if (!known || Str(body, "ClientId") != ClientId)
            return await Reply(ctx, 400, new JsonObject { ["__type"] = "NotAuthorizedException", ["message"] = "Invalid Refresh Token" });
        return await Reply(ctx, 200, new JsonObject
        {
            ["AuthenticationResult"] = new JsonObject
            {
                ["IdToken"] = IssueIdToken(), ["AccessToken"] = NewToken("access"), ["ExpiresIn"] = Options.TokenLifetime, ["TokenType"] = "Bearer",
            },
            ["ChallengeParameters"] = new JsonObject(),
        });
    }

    // ---- What the dashboard does: create a row for a pairing code, list the rows ----
    private async Task<bool> HandleAdmin(HttpListenerContext ctx, string method, JsonObject body)
    {
        if (method == "GET")
        {
            JsonNode[] rows;
            lock (_cloudLock) rows = _rows.Select(r => (JsonNode)RowJson(r, true)).ToArray();
            return await Reply(ctx, 200, new JsonObject { ["data"] = new JsonArray(rows) });
        }
        if (method != "POST") return false;
        if (Str(body, "pairing_id") == "") return await Reply(ctx, 400, new JsonObject { ["message"] = "pairing_id is required." });
        DeviceRow row;
        lock (_cloudLock)
        {
            row = new DeviceRow
            {
                Id = (_rows.Count + 1).ToString(), PairingId = Str(body, "pairing_id"), CompanyId = Str(body, "company_id"),
                Settings = body["settings"] is JsonObject s ? s.ToJsonString() : "{}",
            };
            _rows.Add(row);
        }
        return await Reply(ctx, 201, RowJson(row, true));
    }

    private JsonObject RowJson(DeviceRow r, bool admin)
    {
        var o = new JsonObject
        {
            ["id"] = r.Id, ["company_id"] = r.CompanyId, ["pairing_id"] = r.PairingId,
            ["device_id"] = r.DeviceId == "" ? null : r.DeviceId, ["settings"] = r.Settings, ["player_version"] = r.PlayerVersion,
        };
        if (!admin) return o;
        o["heartbeat"] = r.Heartbeat?.DeepClone();
        o["heartbeat_at"] = r.HeartbeatAt?.ToString("o");
        o["relay"] = r.Relay?.DeepClone();
        o["relay_at"] = r.RelayAt?.ToString("o");
        o["uploads"] = r.Uploads.DeepClone();
        return o;
    }

    private DeviceRow? Find(Func<DeviceRow, bool> match)
    {
        lock (_cloudLock) return _rows.FirstOrDefault(match);
    }

    private bool TokenOk(HttpListenerRequest request)
    {
        lock (_cloudLock)
            return _idTokens.TryGetValue(request.Headers["Authorization"] ?? "", out var until) && until > DateTimeOffset.UtcNow;
    }

    private string IssueIdToken()
    {
        var token = NewToken("id");
        lock (_cloudLock) _idTokens[token] = DateTimeOffset.UtcNow.AddSeconds(Options.TokenLifetime);
        return token;
    }

    private static string NewToken(string kind) => $"{kind}.{Guid.NewGuid():N}";

    private string Sign(string key, long expires)
    {
        using var hmac = new HMACSHA256(_signingKey);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"PUT\n{key}\nimage/jpeg\n{expires}")));
    }

    private static string Str(JsonObject o, string key) => o[key]?.ToString() ?? "";

    private static async Task<bool> Reply(HttpListenerContext ctx, int status, JsonObject body)
    {
        await SendText(ctx, status, body.ToJsonString(Readable), "application/json");
        return true;
    }
}
