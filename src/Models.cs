/*
 * Sends a per-device heartbeat to the "heartbeat" endpoint and keeps the latest screenshot upload
 * status for each device index so the heartbeat can include it. NoteImage writes into the shared
 * static LastImage map, and SendHeartbeatAsync reads it. SendHeartbeatAsync skips profiles that
 * are not activated, nests the heartbeat JSON as a string inside a data object, and reports
 * outcomes as a Result rather than rethrowing.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace NorlaRo;

public static class LanteNiaApi
{
    public sealed class Result
    {
        public bool Success { get; init; }
        public int StatusCode { get; init; }
        public string Url { get; init; } = "";
        public string Summary { get; init; } = "";
    }

    // Latest screenshot upload status per device: storage key, time in Unix milliseconds and status.
    public static readonly ConcurrentDictionary<int, (string Key, long At, string Status)> LastImage = new();
    /// <summary>
    /// A null key falls back to screens/{DeviceId}.jpg, and the new entry replaces any earlier one
    /// for the same index.
    /// </summary>
    public static void NoteImage(DeviceProfile p, string? key, string status) => LastImage[p.Index] = (key ?? $"screens/{p.DeviceId}.jpg", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), status);

    public static async Task<Result> SendHeartbeatAsync(DeviceProfile p, string remoteCode, CancellationToken ct = default)
    {
        var url = ApiClient.BaseUrl + "heartbeat";

        // Returns Success false with StatusCode 0 and makes no network call.
        if (!p.IsActivated)
        {
            return new Result { Url = url, Summary = $"{p.Name}: not activated." };
        }

        try
        {
            // If no image was noted, img keeps its default value, with null Key and Status and At
            // of 0, so screenshot_at is sent as null.
            LastImage.TryGetValue(p.Index, out var img);
            var appVersion = typeof(LanteNiaApi).Assembly.GetName().Version?.ToString(3) ?? "";
            // The heartbeat details are sent as a serialized JSON string inside the update.
            var body = new JsonObject
            {
                ["id"] = p.RowId, ["company_id"] = string.IsNullOrEmpty(p.CompanyId) ? null : p.CompanyId, ["epoch"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["screen"] = p.IsPrimary ? "relay" : "camera", ["status"] = "active",
                ["app"] = "windows-relay", ["app_version"] = appVersion,
                ["device"] = p.Index, ["device_id"] = p.DeviceId, ["machine"] = Environment.MachineName,
                ["camera_configured"] = !string.IsNullOrWhiteSpace(p.CameraUrl),
                ["camera_url"] = CameraCapture.Redact(p.CameraUrl ?? ""),
                ["screenshot_key"] = img.Key, ["screenshot_at"] = img.At == 0 ? null : img.At, ["screenshot_status"] = img.Status,
                ["remote_session"] = p.IsPrimary ? remoteCode : null,
                ["features"] = "cameraFrame,cameraLive",
            };
            var update = new JsonObject { ["data"] = new JsonObject { ["id"] = p.RowId, ["player_version"] = appVersion, ["server_version"] = null, ["heartbeat"] = body.ToJsonString() } };
            await ApiClient.PostAsync("heartbeat", update, ct);
            // StatusCode 200 is a fixed value here and is not read from the response.
            return new Result { Success = true, StatusCode = 200, Url = url, Summary = "Heartbeat accepted." };
        }
        catch (ApiException ex)
        {
            // Only ApiException keeps a status code, while any other failure, including
            // cancellation, leaves StatusCode at 0.
            return new Result { StatusCode = ex.Status, Url = url, Summary = ex.Message };
        }
        catch (Exception ex)
        {
            return new Result { Url = url, Summary = ex.Message };
        }
    }
}
