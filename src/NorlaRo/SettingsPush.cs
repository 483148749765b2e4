using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// Writes a device's CAMERA URL back to the dashboard, so the cloud is the single place it
/// lives and every machine that activates the same row converges on it.
///
/// Two properties matter most here:
///   1. Debounce. While the user is typing we only push once they pause, so we never issue a
///      PUT per keystroke against someone else's infrastructure.
///   2. Never clobber. The row is read first and its existing settings are written back with
///      only the camera URL replaced. If the row cannot be read we refuse rather than write,
///      because a write narrower than the row's real settings would silently erase whatever
///      the dashboard holds there.
///
/// A failed push is reported, never swallowed: the caller puts the error on screen so a
/// missed save is visible, and the next edit simply tries again.
/// </summary>
public static class SettingsPush
{
    /// <summary>How long the user must stop typing before we push.</summary>
    private const int DebounceMs = 2000;

    /// <summary>
    /// One pending CancellationTokenSource per device index. An entry always belongs to the most
    /// recent Schedule call for that device, so a newer edit can cancel the older wait.
    /// </summary>
    private static readonly ConcurrentDictionary<int, CancellationTokenSource> Pending = new();

    /// <summary>
    /// Fires with a human-readable result after a debounced push for a device completes,
    /// whether it worked or not. Subscribers must marshal to their own UI thread.
    /// </summary>
    public static event Action<string>? Status;

    /// <summary>
    /// Record that the camera URL has changed; push after the user pauses. Called on every
    /// keystroke, so each call cancels the previous pending push.
    /// </summary>
    public static void Schedule(int deviceIndex)
    {
        var cts = new CancellationTokenSource();
        // A newer call cancels the previous token. The older task then ends in the
        // OperationCanceledException branch, whether it is still waiting or already inside
        // PushAsync.
        Pending.AddOrUpdate(deviceIndex, cts, (_, old) => { old.Cancel(); return cts; });
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation during the pause throws here, so a superseded edit never reaches
                // PushAsync or Status.
                await Task.Delay(DebounceMs, cts.Token);
                // The profile is fetched only after the pause, so the push carries whatever the
                // user typed last.
                var result = await PushAsync(Profiles.Get(deviceIndex), cts.Token);
                Status?.Invoke(result);
            }
            catch (OperationCanceledException) { /* superseded by a newer edit */ }
            catch (Exception ex)
            {
                var msg = $"Device {deviceIndex}: settings push failed: {ex.Message}";
                ActivityLog.Append(RelayEventKind.Failed, "", msg);
                Status?.Invoke(msg);
            }
            finally
            {
                // Only remove our own entry, not a newer push that replaced it.
                Pending.TryRemove(new KeyValuePair<int, CancellationTokenSource>(deviceIndex, cts));
            }
        });
    }

    /// <summary>
    /// Push one profile's camera URL immediately. Activated profiles only; otherwise the URL
    /// is kept locally.
    /// </summary>
    public static async Task<string> PushAsync(DeviceProfile profile, CancellationToken ct = default)
    {
        if (!profile.IsActivated)
        {
            var skipped = $"{profile.Name}: not activated, camera URL kept locally only.";
            ActivityLog.Append(RelayEventKind.Status, profile.Channel, skipped);
            return skipped;
        }

        var path = $"devices/id/{Uri.EscapeDataString(profile.RowId)}";

        // Read the row first: we must write back its *existing* settings with only `camera1`
        // replaced.
        JsonObject settings = new();
        try
        {
            var current = await ApiClient.GetAsync(path, ct);
            // The row's data may be an array, where the first element is used, or a single object.
            // An empty array or missing data leaves row null and settings empty.
            JsonObject? row = current["data"] is JsonArray list && list.Count > 0
                ? list[0] as JsonObject
                : current["data"] as JsonObject;

            switch (row?["settings"])
            {
                // Settings may arrive as JSON text. Text that fails to parse, or that parses to
                // something other than an object, leaves the empty object.
                case JsonValue v when v.TryGetValue<string>(out var text):
                    try
                    {
                        settings = JsonNode.Parse(text) as JsonObject ?? new();
                    }
                    catch { /* unreadable settings text: start from an empty object */ }
                    break;
                case JsonObject existing:
                    // The round trip makes a detached copy, because a JsonNode cannot be
                    // reparented while it still belongs to the response tree.
                    settings = JsonNode.Parse(existing.ToJsonString()) as JsonObject ?? new();
                    break;
            }
        }
        catch (Exception ex)
        {
            var msg = $"{profile.Name}: could not read the device row ({ex.Message}); camera URL not pushed.";
            ActivityLog.Append(RelayEventKind.Failed, profile.Channel, msg);
            return msg;
        }

        // Only this key changes; every other key read from the row is written back unchanged.
        settings["camera1"] = profile.CameraUrl;

        var body = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["id"] = profile.RowId,
                // The API expects settings as an escaped JSON *string*.
                ["settings"] = settings.ToJsonString()
            }
        };

        // A failed PUT is not caught here. It propagates to the caller, and Schedule logs it and
        // raises Status with the error.
        await ApiClient.PostAsyncWithMethod(HttpMethod.Put, path, body, ct);
        var ok = $"{profile.Name}: camera URL saved to the dashboard.";
        ActivityLog.Append(RelayEventKind.Status, profile.Channel, ok);
        return ok;
    }
}
