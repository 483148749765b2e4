using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// Activates devices with the server: a pairing code is redeemed with the pairingCode handler, which applies the
/// supplied device_id and returns an account session; a remote activation goes through serverActivation.
/// Either way the resulting device row is adopted into the local config.
/// </summary>
public static class DeviceActivation
{
    /// <summary>True when device 1 has a row and the relay has an account session.</summary>
    public static bool IsActivated => Profiles.Get(1).IsActivated;

    // ---------------------------------------------------------------- Device 1 (primary)

    /// <summary>Activates device 1 with a pairing code.</summary>
    public static Task<Result> ActivateWithPairingCodeAsync(string pairingCode, CancellationToken ct = default)
        => ActivateWithPairingCodeAsync(Profiles.Get(1), pairingCode, ct);

    // ---------------------------------------------------------------- Any device

    /// <summary>Activates a device with a pairing code and adopts the row the code refers to.</summary>
    public static async Task<Result> ActivateWithPairingCodeAsync(DeviceProfile profile, string pairingCode, CancellationToken ct = default)
    {
        var code = (pairingCode ?? "").Trim();
        if (code.Length == 0) return new Result { Summary = "Enter the pairing code first." };

        var deviceId = profile.DeviceId;
        try
        {
            var request = new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["pairing_id"] = code,
                    ["device_id"] = deviceId
                }
            };

            var result = await ApiClient.PostPublicAsync(ApiClient.ActivationBaseUrl + "pairingCode", request, ct);
            if (result["data"] is not JsonObject data)
                return new Result { Summary = $"Pairing failed: empty response." };

            if (!CognitoAuth.ImportActivationAccess(data["access"]))
                return new Result { Summary = "Pairing failed: this pairing code is not linked to an account." };

            // Resolve the row the pairing code refers to and adopt it.
            var lookup = await ApiClient.GetAsync($"devices/pairing_id/{Uri.EscapeDataString(code)}", ct);
            var row = lookup["data"] as JsonArray is { Count: > 0 } list ? list[0] as JsonObject : null;
            if (row is null) return new Result { Summary = "No device found for that pairing code." };
            return Adopt(profile, row, "Activated with pairing code");
        }
        catch (Exception ex)
        {
            return new Result { Summary = "Activation failed: " + ex.Message };
        }
    }

    /// <summary>
    /// Activates a device from the dashboard by its pairing ID, then adopts the device row the server names.
    /// </summary>
    public static async Task<Result> RemoteActivateAsync(DeviceProfile profile, string pairingId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(pairingId)) return new Result { Summary = "activateDevice without a pairing_id." };

        var deviceId = profile.DeviceId;
        try
        {
            var request = new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["pairing_id"] = pairingId,
                    ["device_id"] = deviceId
                }
            };

            var result = await ApiClient.PostPublicAsync(ApiClient.ActivationBaseUrl + "serverActivation", request, ct);
            if (result["data"] is not JsonObject data)
                return new Result { Summary = "Activation failed: no data in response." };

            if (!CognitoAuth.ImportActivationAccess(data["access"]))
                return new Result { Summary = "Activation failed: no account session in response." };

            // Prefer the full row; fall back to the ids the response itself carries.
            JsonObject? row = null;
            var rowId = data["id"]?.ToString();
            if (!string.IsNullOrEmpty(rowId))
            {
                try
                {
                    var lookup = await ApiClient.GetAsync($"devices/id/{Uri.EscapeDataString(rowId)}", ct);
                    row = lookup["data"] as JsonArray is { Count: > 0 } list ? list[0] as JsonObject : null;
                }
                catch
                {
                    row = null;
                }
            }

            row ??= new JsonObject();
            if (row["id"] == null && data["id"] != null) row["id"] = data["id"]!.DeepClone();
            if (row["company_id"] == null && data["company_id"] != null) row["company_id"] = data["company_id"]!.DeepClone();

            return Adopt(profile, row, "Activated from the dashboard");
        }
        catch (Exception ex)
        {
            return new Result { Summary = "Activation failed: " + ex.Message };
        }
    }

    // ---------------------------------------------------------------- Adoption (shared)

    /// <summary>
    /// Adopts a device row: stores its row id and company id, and any device id the server changed it to.
    /// </summary>
    private static Result Adopt(DeviceProfile profile, JsonObject row, string what)
    {
        var rowDeviceId = row["device_id"]?.ToString();
        var rowId = row["id"]?.ToString() ?? "";
        var companyId = row["company_id"]?.ToString() ?? "";
        var changed = false;

        Profiles.Update(profile.Index, p =>
        {
            p.RowId = rowId;
            p.CompanyId = companyId;
            if (!string.IsNullOrWhiteSpace(rowDeviceId) && rowDeviceId != "null" && rowDeviceId != p.DeviceId)
            {
                p.DeviceId = rowDeviceId;
                changed = true;
            }
        });

        var summary = $"{profile.Name}: {what} (device row {rowId}{(changed ? ", channel now device" + rowDeviceId : "")}).";
        ActivityLog.Append(RelayEventKind.Status, profile.Channel, summary);
        return new Result { Success = true, Summary = summary, DeviceIdChanged = changed };
    }

    /// <summary>Drops every device row and the local session.</summary>
    public static void Clear()
    {
        CognitoAuth.Clear();
        var config = ConfigStore.Load();
        foreach (var p in Profiles.Load(config))
        {
            p.RowId = "";
            p.CompanyId = "";
            Profiles.Write(config, p);
        }
        ConfigStore.Save(config);
    }

    public sealed class Result
    {
        public bool Success { get; init; }
        public string Summary { get; init; } = "";
        public bool DeviceIdChanged { get; init; }
    }
}
