using NorlaRo;

namespace NorlaRo.Tests;

public class ConfigTests
{
    [Fact]
    public void ProfilesReadAndWriteBothDevicesThroughConfigStore()
    {
        Support.ResetConfig(new JsonObject { ["DeviceId"] = "ab12cd34", ["Camera1"] = new JsonObject { ["Url"] = "http://cam1/" }, ["Other"] = "kept" });

        Profiles.Update(2, p => { p.Enabled = true; p.DeviceId = "ab12cd34-2"; p.CameraUrl = "rtsp://cam2/"; p.RowId = "r2"; });
        Profiles.Update(1, p => p.RowId = "r1");

        var saved = ConfigStore.Load();
        Assert.Equal("r1", ConfigStore.GetString(saved, "RowId"));
        Assert.Equal("rtsp://cam2/", ConfigStore.GetNestedString(saved, "Device2", "CameraUrl"));
        Assert.True(ConfigStore.GetNestedBool(saved, "Device2", "Enabled"));
        Assert.Equal("kept", ConfigStore.GetString(saved, "Other"));

        var profiles = Profiles.Load(saved);
        Assert.Equal(new[] { "device" + "ab12cd34", "deviceab12cd34-2" }, profiles.Select(p => p.Channel));
        Assert.True(profiles[0].Enabled);
        Assert.Equal("http://cam1/", profiles[0].CameraUrl);
        Assert.Equal("ab12cd34-3", Profiles.SuggestedId(saved, 3));
    }

    [Fact]
    public void AnOldCamera2BecomesDevice2()
    {
        Support.ResetConfig(new JsonObject { ["DeviceId"] = "ab12cd34", ["Camera2"] = new JsonObject { ["Url"] = "http://old/", ["Parser"] = true } });

        var device2 = Profiles.Get(2);

        Assert.True(device2.IsConfigured);
        Assert.Equal("ab12cd34-2", device2.DeviceId);
        Assert.Equal("http://old/", device2.CameraUrl);
        Assert.False(ConfigStore.Load().ContainsKey("Camera2"));
    }

    [Fact]
    public void ActivityLogKeepsTheNewest200NewestFirst()
    {
        Support.ResetConfig(new JsonObject());
        var before = DateTimeOffset.Now;
        for (var i = 0; i < 205; i++) ActivityLog.Append(RelayEventKind.Status, "device1", "event " + i);

        var recent = ActivityLog.ReadRecent(500);
        Assert.Equal(200, recent.Count);
        Assert.Equal("event 204", recent[0].Detail);
        Assert.Equal("event 5", recent[^1].Detail);
        Assert.Equal(200, ActivityLog.CountSince(before.AddSeconds(-1)));
        Assert.Equal(0, ActivityLog.CountSince(DateTimeOffset.Now.AddSeconds(1)));

        ActivityLog.Clear();
        Assert.Empty(ActivityLog.ReadRecent(10));
    }
}
