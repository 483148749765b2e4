using System.Threading;
using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// Keeps the local config aligned with the server's row for the device.
///
/// The server can answer a push with a "settings" object; this applies it to appsettings.json, where the relay reads.
/// </summary>
public static class ConfigSync
{
    /// <summary>
    /// Parses a push or row response and applies any "settings" object to the config.
    /// </summary>
    public static bool ApplyFromResponse(DeviceProfile profile, string responseBody, out string summary)
    {
        summary = "";
        var settings = ExtractSettings(responseBody);
        // No settings object found means nothing changed, and the summary stays empty.
        if (settings is null) return false;
        return ApplyFromSettings(profile, settings, out summary);
    }

    /// <summary>
    /// Fetches the device row by row id (devices/id/{id}) and applies its "settings".
    /// </summary>
    public static async Task<string> PullRowAsync(DeviceProfile profile, CancellationToken ct = default)
    {
        // Checked before any network call, so an unactivated profile never reaches the API.
        if (!profile.IsActivated) return $"{profile.Name}: not activated, nothing to pull.";

        try
        {
            var result = await ApiClient.GetAsync($"devices/id/{Uri.EscapeDataString(profile.RowId)}", ct);
            // data may be an array, in which case its first element is used, or a single object.
            // An empty array ends up as "not found".
            var row = result["data"] as JsonArray is { Count: > 0 } list ? list[0] as JsonObject : result["data"] as JsonObject;
            if (row is null) return $"{profile.Name}: row {profile.RowId} not found.";

            var settings = row["settings"];
            JsonObject? settingsObj = settings as JsonObject;
            // Settings stored as a JSON string are parsed once; text that does not parse counts as
            // no settings.
            if (settingsObj is null && settings is JsonValue sv && sv.TryGetValue<string>(out var str))
            {
                try { settingsObj = JsonNode.Parse(str) as JsonObject; } catch { settingsObj = null; }
            }
            if (settingsObj is null) return $"{profile.Name}: row has no settings.";

            if (!ApplyFromSettings(profile, settingsObj, out var summary))
                return summary != "" ? summary : $"{profile.Name}: settings unchanged (server camera1 = \"{Normalize(FindPropertyOrNull(settingsObj, "camera1")) ?? "(none)"}\"; keys: {string.Join(", ", settingsObj.Select(k => k.Key))}).";
            return summary;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is returned as text; this method does not
            // throw.
            return profile.Name + ": could not read the device row: " + ex.Message;
        }
    }

    private static JsonNode? FindPropertyOrNull(JsonObject obj, string name)
        => FindPropertyExists(obj, name, out var value) ? value : null;

    /// <summary>
    /// Applies a server-managed settings object to the config; returns true when anything changed.
    /// </summary>
    public static bool ApplyFromSettings(DeviceProfile profile, JsonObject settings, out string summary)
    {
        summary = "";
        var config = ConfigStore.Load();
        // The profile's Index must exist in the freshly loaded config, or First throws.
        var current = Profiles.Load(config).First(p => p.Index == profile.Index);
        var changes = new List<string>();

        // The device's camera, under any of the names the server uses. Set when present, cleared when empty.
        string? cameraUrl = null;
        // Names are tried in order, ignoring case. A non-string value is skipped, but a JSON null
        // or an empty string stops the search and clears the camera.
        foreach (var key in new[] { "camera1", "camera", "cameraUrl", "camera_url" })
        {
            if (FindPropertyExists(settings, key, out var node))
            {
                cameraUrl = Normalize(node);
                if (cameraUrl != null) break;
            }
        }

        // A null result, meaning no usable key, leaves the camera as it is.
        if (cameraUrl != null && cameraUrl != current.CameraUrl)
        {
            current.CameraUrl = cameraUrl;
            changes.Add(string.IsNullOrEmpty(cameraUrl) ? $"{profile.Name} camera cleared" : $"{profile.Name} camera = {cameraUrl}");
        }

        // With no changes the file is not rewritten.
        if (changes.Count == 0) return false;

        try
        {
            Profiles.Write(config, current);
            ConfigStore.Save(config);
        }
        catch (Exception ex)
        {
            summary = "Could not save settings from the server: " + ex.Message;
            return false;
        }

        summary = $"Settings updated from the server: {string.Join("; ", changes)}";
        return true;
    }

    /// <summary>
    /// Finds the "settings" object in a dashboard response. Accepts it at the top level, nested under data/body,
    /// and tolerates API Gateway's habit of encoding the body as a JSON string instead of an object.
    /// </summary>
    private static JsonObject? ExtractSettings(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return null;

        var root = TryParse(responseBody);
        if (root is null) return null;

        // Case-insensitive lookup in order: top level, then under data, then under body when body
        // is an object.
        var direct = FindProperty(root as JsonObject, "settings")
                     ?? FindProperty(FindProperty(root as JsonObject, "data") as JsonObject, "settings")
                     ?? FindProperty(FindProperty(root as JsonObject, "body") as JsonObject, "settings");

        // Proxy-integration shape: { "body": "<json string>" }.
        if (direct is null)
        {
            var body = FindProperty(root as JsonObject, "body");
            if (body is JsonValue bv && bv.TryGetValue<string>(out var s))
            {
                var inner = TryParse(s) as JsonObject;
                direct = FindProperty(inner, "settings") ?? FindProperty(FindProperty(inner, "data") as JsonObject, "settings");
            }
        }

        if (direct is null) return null;

        // "settings" is sometimes itself a JSON string.
        for (var i = 0; i < 3 && direct is JsonValue sv; i++)
        {
            // Up to three layers of string-encoded settings are unwrapped. A non-string value
            // gives null, and anything still a string after three passes ends as null too.
            if (!sv.TryGetValue<string>(out var s)) return null;
            direct = TryParse(s);
        }

        return direct as JsonObject;
    }

    private static JsonNode? TryParse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only parse errors are swallowed.
        try { return JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static JsonNode? FindProperty(JsonObject? obj, string name)
    {
        if (obj is null) return null;
        foreach (var pair in obj)
        {
            // Keys that differ only in case: the first one in document order wins.
            if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
        }
        return null;
    }

    /// <summary>
    /// Unlike FindProperty, this tells a property that holds null apart from one that is missing.
    /// </summary>
    private static bool FindPropertyExists(JsonObject obj, string name, out JsonNode? value)
    {
        foreach (var pair in obj)
        {
            if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// The trimmed string of a JSON value or of an object wrapping one (<c>{ "url": ... }</c>);
    /// empty for a null node, null when the value is not a string.
    /// </summary>
    private static string? Normalize(JsonNode? node)
    {
        if (node is null) return "";
        // A JSON null string value gives "", which clears.
        if (node is JsonValue v) return v.TryGetValue<string>(out var s) ? (s?.Trim() ?? "") : null;
        if (node is JsonObject o)
        {
            var url = FindProperty(o, "url") as JsonValue;
            // An object with no string "url" gives "", which clears the camera.
            return url is not null && url.TryGetValue<string>(out var s) ? s.Trim() : "";
        }
        return null;
    }
}
