using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// The two device profiles in appsettings.json. Device 1 is this PC: its ID, camera and row live at the top level
/// (DeviceId, Camera1.Url, RowId, CompanyId). Device 2 lives in the "Device2" section.
/// </summary>
public static class Profiles
{
    private const string Device2 = "Device2";

    public static List<DeviceProfile> Load(JsonObject config) =>
    [
        new DeviceProfile
        {
            Index = 1,
            Enabled = true,
            DeviceId = ConfigStore.GetString(config, "DeviceId"),
            CameraUrl = ConfigStore.GetNestedString(config, "Camera1", "Url"),
            RowId = ConfigStore.GetString(config, "RowId"),
            CompanyId = ConfigStore.GetString(config, "CompanyId"),
        },
        new DeviceProfile
        {
            Index = 2,
            Enabled = ConfigStore.GetNestedBool(config, Device2, "Enabled"),
            DeviceId = ConfigStore.GetNestedString(config, Device2, "DeviceId"),
            CameraUrl = ConfigStore.GetNestedString(config, Device2, "CameraUrl"),
            RowId = ConfigStore.GetNestedString(config, Device2, "RowId"),
            CompanyId = ConfigStore.GetNestedString(config, Device2, "CompanyId"),
        },
    ];

    /// <summary>Writes one profile back into the config object (not to disk).</summary>
    public static void Write(JsonObject config, DeviceProfile profile)
    {
        if (profile.IsPrimary)
        {
            config["DeviceId"] = profile.DeviceId;
            ConfigStore.SetNested(config, "Camera1", "Url", profile.CameraUrl);
            config["RowId"] = profile.RowId;
            config["CompanyId"] = profile.CompanyId;
            return;
        }

        ConfigStore.SetNested(config, Device2, "Enabled", profile.Enabled);
        ConfigStore.SetNested(config, Device2, "DeviceId", profile.DeviceId);
        ConfigStore.SetNested(config, Device2, "CameraUrl", profile.CameraUrl);
        ConfigStore.SetNested(config, Device2, "RowId", profile.RowId);
        ConfigStore.SetNested(config, Device2, "CompanyId", profile.CompanyId);
    }

    public static DeviceProfile Get(int index) => Load(ConfigStore.Load()).First(p => p.Index == index);

    /// <summary>Loads the config, changes one profile, and saves it.</summary>
    public static void Update(int index, Action<DeviceProfile> change)
    {
        var config = ConfigStore.Load();
        var profile = Load(config).First(p => p.Index == index);
        change(profile);
        Write(config, profile);
        ConfigStore.Save(config);
    }

    /// <summary>A further device's ID: this PC's with "-index" appended.</summary>
    public static string SuggestedId(JsonObject config, int index) => ConfigStore.GetString(config, "DeviceId") + "-" + index;
}
