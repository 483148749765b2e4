using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// Stores the configuration where every machine account can read it. Writable settings have to live there too,
/// or they would be locked where the relay runs elevated but settings are opened unelevated.
/// </summary>
public static class ConfigStore
{
    /// <summary>Folder holding appsettings.json and the activity log.</summary>
    public static string Directory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorlaRo");

    public static string FilePath => Path.Combine(Directory, "appsettings.json");

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>Ensures the folder and config file exist. Returns true if it had to be created.</summary>
    public static bool EnsureExists()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Permissions are loosened only when this call creates the folder; a folder that
            // already exists keeps its access rules.
            TryRelaxPermissions();
        }

        // An existing file is left as it is, even if it does not parse; Load deals with that case.
        if (File.Exists(FilePath)) return false;

        File.WriteAllText(FilePath, BuildDefaults().ToJsonString(WriteOptions));
        return true;
    }

    public static JsonObject BuildDefaults() => new()
    {
        // A machine-derived ID, so it stays put and two machines never collide.
        ["DeviceId"] = DeviceIdentity.Derive(),
        ["PairingCode"] = "",
        ["Camera1"] = new JsonObject { ["Url"] = "" }
    };

    /// <summary>Resets the configuration to defaults, keeping a backup of the old file.</summary>
    public static void RestoreDefaults()
    {
        if (File.Exists(FilePath)) KeepBackup();
        Save(BuildDefaults());
    }

    /// <summary>Copies the config to appsettings.backup.json. Best effort.</summary>
    private static void KeepBackup()
    {
        try { File.Copy(FilePath, Path.Combine(Directory, "appsettings.backup.json"), overwrite: true); }
        catch { }
    }

    public static JsonObject Load()
    {
        EnsureExists();
        try
        {
            // JSON that parses to something other than an object, such as an array or null, also
            // gives an empty object, and no backup is taken.
            var node = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject();
            Migrate(node);
            return node;
        }
        catch (JsonException)
        {
            // Never crash a service over a bad config. Keep a copy of it, though: saving what this returns replaces it.
            KeepBackup();
            // The empty object has no DeviceId, so ChannelFor on it gives just "device".
            return new JsonObject();
        }
    }

    // ---- Config schema migration. Idempotent: runs on every load, acts on each file at most once. ----
    private static void Migrate(JsonObject config)
    {
        // A value stored under the old name "ConnectionToken" is kept as the pairing code so an upgrade loses nothing.
        if (!config.ContainsKey("PairingCode") && config.TryGetPropertyValue("ConnectionToken", out var oldToken))
        {
            config["PairingCode"] = oldToken?.GetValue<string>() ?? "";
            config.Remove("ConnectionToken");
        }

        // The per-camera "Parser" setting was removed; a stored Parser would only be misleading.
        foreach (var key in new[] { "Camera1", "Camera2" })
        {
            // A camera slot whose value is not an object is left untouched.
            if (config.TryGetPropertyValue(key, out var cam) && cam is JsonObject camObj)
                camObj.Remove("Parser");
        }

        // The numbered camera slot became a numbered device with its own device_id. A save from before that carries
        // only the camera's URL under Camera2; turn it into a Device 2 whose ID is this machine's with "-2" appended,
        // and drop the camera slot.
        if (config.TryGetPropertyValue("Camera2", out var two) && two is JsonObject cam2 && config["Device2"] == null)
        {
            // Device2 is built only when no Device2 exists yet. It is enabled only if the old URL
            // is not blank. DeviceId "01" becomes "01-2".
            var url = GetString(cam2, "Url");
            config["Device2"] = new JsonObject
            {
                ["Enabled"] = !string.IsNullOrWhiteSpace(url),
                ["DeviceId"] = GetString(config, "DeviceId") + "-2",
                ["CameraUrl"] = url,
                ["RowId"] = "",
                ["CompanyId"] = ""
            };
        }
        // Camera2 is always dropped, even when Device2 already existed. This is what keeps the
        // migration from acting on the same file twice.
        config.Remove("Camera2");
    }

    public static void Save(JsonObject config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (!System.IO.Directory.Exists(Directory))
        {
            System.IO.Directory.CreateDirectory(Directory);
            TryRelaxPermissions();
        }

        // The new content goes to a temp file that then replaces the target, so a failed write
        // leaves the old file in place.
        var path = FilePath;
        var temp = path + ".tmp";
        File.WriteAllText(temp, config.ToJsonString(WriteOptions));
        // File.Replace needs an existing destination, so the first save moves the temp file
        // instead. The null argument means Replace keeps no backup.
        if (File.Exists(path))
            File.Replace(temp, path, null);
        else
            File.Move(temp, path);
    }

    // ---- Small helpers for reading typed values out of the JSON ----

    public static string GetString(JsonObject config, string key)
    {
        // A value that is not a string comes back as its JSON text, e.g. 5 as "5"; a missing key
        // or an object comes back as "".
        return config.TryGetPropertyValue(key, out var node) && node is JsonValue v
            ? (v.TryGetValue<string>(out var s) ? s : v.ToString())
            : "";
    }

    public static bool GetBool(JsonObject config, string key)
    {
        // Accepts JSON true or the string "true" in any case; anything else, or a missing key, is
        // false.
        return config.TryGetPropertyValue(key, out var node) && node is JsonValue v
            ? (v.TryGetValue<bool>(out var b) ? b : string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase))
            : false;
    }

    public static string GetNestedString(JsonObject config, string section, string key)
    {
        return config.TryGetPropertyValue(section, out var node) && node is JsonObject o
            ? GetString(o, key)
            : "";
    }

    public static int? GetNestedInt(JsonObject config, string section, string key)
    {
        if (!config.TryGetPropertyValue(section, out var node) || node is not JsonObject o) return null;
        if (!o.TryGetPropertyValue(key, out var value) || value is null) return null;
        // A value that cannot be read as an int, such as 5.5, gives null instead of throwing.
        try { return value.GetValue<int>(); } catch { return null; }
    }

    public static bool GetNestedBool(JsonObject config, string section, string key)
    {
        if (config.TryGetPropertyValue(section, out var node) && node is JsonObject o
            && o.TryGetPropertyValue(key, out var value) && value is not null)
        {
            // Unlike GetBool, the string "true" gives false here; only a JSON boolean counts.
            try { return value.GetValue<bool>(); } catch { }
        }
        return false;
    }

    public static void SetNested(JsonObject config, string section, string key, JsonNode? value)
    {
        // A missing section, or one that is not an object, is replaced by a new object, so any
        // non-object value is lost.
        if (!config.TryGetPropertyValue(section, out var node) || node is not JsonObject o)
        {
            o = new JsonObject();
            config[section] = o;
        }
        // A null value stores a JSON null rather than removing the key.
        o[key] = value;
    }

    /// <summary>Channel a machine listens on: "device" followed by the device ID, e.g. "device01".</summary>
    public static string ChannelFor(string deviceId) => $"device{deviceId}";

    public static string ChannelFor(JsonObject config) => ChannelFor(GetString(config, "DeviceId"));

    // ---- API endpoints ----

    /// <summary>API key sent as x-api-key. An explicit configured value wins; otherwise the relay's built-in key is used.</summary>
    public static string EffectiveApiKey(string configured)
        => !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : "YOUR_API_KEY";

    /// <summary>Activation API endpoint. An explicit configured value wins; otherwise the built-in endpoint.</summary>
    public static string EffectiveApiUrl(string configured)
        => !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : "https://relay-api.example/default/activate/deviceRelay";

    /// <summary>
    /// Origin of the API without its path, for building sibling URLs.
    /// </summary>
    public static string ApiRoot()
    {
        // Reads the file on every call, and creates it if it is missing.
        var url = EffectiveApiUrl(GetString(Load(), "ApiUrl"));
        foreach (var marker in new[] { "/activate/", "/v1/" })
        {
            var index = url.IndexOf(marker, StringComparison.Ordinal);
            if (index > 0) return url[..index];
        }
        return url.TrimEnd('/');
    }

    /// <summary>
    /// Endpoint frames are sent to: UploadUrl from the config if set, else {origin}/v1/deviceRelayUpload. Empty = store locally only.
    /// </summary>
    public static string EffectiveUploadUrl(JsonObject config)
    {
        var explicitUrl = GetString(config, "UploadUrl").Trim();
        if (!string.IsNullOrWhiteSpace(explicitUrl)) return explicitUrl;

        var root = ApiRoot();
        return !string.IsNullOrWhiteSpace(root) ? root + "/v1/deviceRelayUpload" : "";
    }

    /// <summary>Grants the built-in Users group modify access. Best effort.</summary>
    private static void TryRelaxPermissions()
    {
        try
        {
            var info = new DirectoryInfo(Directory);
            var security = info.GetAccessControl();
            // The inheritance flags pass Modify on to files and subfolders created later,
            // including appsettings.json.
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        catch { }
    }
}
