using System.Globalization;
using System.Net.Http;
using System.Text;
using NorlaRo;
using StandIn;

namespace NorlaRo.Tests;

public class CloudTests
{
    private static readonly HttpClient Http = new();
    private static string Session => Path.Combine(ConfigStore.Directory, "session.json");

    // A clean config pointing at the stand-in, and a dashboard row for pairing code P1 holding these settings.
    private static async Task<StandInServer> StartCloud(string settings = "{}", int tokenLifetime = 3600)
    {
        var s = Support.StartStandIn(o => o.TokenLifetime = tokenLifetime);
        var root = $"http://127.0.0.1:{s.Options.Port}";
        Support.ResetConfig(new JsonObject
        {
            ["DeviceId"] = "pc01", ["ApiUrl"] = root + "/default/activate/deviceRelay", ["ApiKey"] = s.Options.ApiKey,
            ["CognitoUrl"] = root + "/cognito/", ["Camera1"] = new JsonObject { ["Url"] = "" },
        });
        var row = $"{{\"pairing_id\":\"P1\",\"company_id\":\"acme\",\"settings\":{settings}}}";
        (await Http.PostAsync(root + "/admin/devices", new StringContent(row))).EnsureSuccessStatusCode();
        return s;
    }

    private static async Task Pair() => Assert.True((await DeviceActivation.ActivateWithPairingCodeAsync("P1")).Success);

    private static async Task<JsonObject> Row(StandInServer s)
        => (JsonObject)JsonNode.Parse(await Http.GetStringAsync($"http://127.0.0.1:{s.Options.Port}/admin/devices"))!["data"]![0]!;

    private static int Main(string[] args, out string output)
    {
        var writer = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(writer);
        Console.SetError(writer);
        try { return Program.Main(args); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); output = writer.ToString(); }
    }

    [Fact]
    public async Task PairingCodeOnTheCommandLinePairsThisPc()
    {
        using var s = await StartCloud();

        Assert.Equal(0, Main(new[] { "--pairing-code", "P1" }, out var said));
        Assert.Contains("Activated with pairing code (device row 1)", said);
        var config = ConfigStore.Load();
        Assert.Equal("P1", ConfigStore.GetString(config, "PairingCode"));
        Assert.Equal("1", ConfigStore.GetString(config, "RowId"));
        Assert.Equal("acme", ConfigStore.GetString(config, "CompanyId"));
        Assert.True(CognitoAuth.HasSession);
        Assert.True(DeviceActivation.IsActivated);
        Assert.StartsWith("Installer: Device 1: Activated", ActivityLog.ReadRecent(1)[0].Detail);
        Assert.Equal("pc01", (await Row(s))["device_id"]!.ToString());

        Assert.Equal(1, Main(new[] { "--pairing-code", "NOPE" }, out said));
        Assert.Contains("Activation failed: No device with pairing code 'NOPE'.", said);
        Assert.Equal(RelayEventKind.Error, ActivityLog.ReadRecent(1)[0].Kind);

        Assert.Equal(1, Main(new[] { "--pairing-code" }, out said));
        Assert.Equal("--pairing-code needs a value", said.Trim());
    }

    [Fact]
    public async Task UploadStoresTheCaptureUnderTheDevice()
    {
        using var s = await StartCloud();
        await Pair();
        var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        Directory.CreateDirectory(CameraCapture.CaptureDirectory);
        File.WriteAllBytes(Path.Combine(CameraCapture.CaptureDirectory, "device1.jpg"), jpeg);

        var culture = CultureInfo.CurrentCulture; // a PC whose calendar is not the Gregorian one
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        RelayApiResult result;
        try { result = await RelayApi.UploadCaptureAsync(Profiles.Get(1)); }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.True(result.Success, result.Error);
        var upload = (await Row(s))["uploads"]![0]!;
        Assert.Matches(@"^pc01/camera1_20\d{12}\.jpg$", upload["key"]!.ToString());
        Assert.Equal(jpeg, await Http.GetByteArrayAsync(upload["url"]!.ToString()));
        Assert.Equal($"Uploaded {jpeg.Length:N0} bytes to {upload["url"]}", result.Summary);

        Profiles.Update(1, p => p.DeviceId = "stranger");
        var refused = await RelayApi.UploadCaptureAsync(Profiles.Get(1));
        Assert.False(refused.Success);
        Assert.StartsWith("The server does not recognise this device: no 'relay' device with ID 'stranger'", refused.Error);
    }

    [Fact]
    public async Task SettingsPushReplacesOnlyCamera1()
    {
        using var s = await StartCloud("{\"volume\":5,\"camera1\":\"http://old/\"}");
        await Pair();
        Profiles.Update(1, p => p.CameraUrl = "http://new/snap.jpg");

        Assert.Equal("Device 1: camera URL saved to the dashboard.", await SettingsPush.PushAsync(Profiles.Get(1)));
        var settings = JsonNode.Parse((await Row(s))["settings"]!.ToString())!;
        Assert.Equal("http://new/snap.jpg", settings["camera1"]!.ToString());
        Assert.Equal(5, settings["volume"]!.GetValue<int>());

        // A row that cannot be read (here the API key is refused) is left as it is.
        var config = ConfigStore.Load();
        config["ApiKey"] = "wrong";
        ConfigStore.Save(config);
        Profiles.Update(1, p => p.CameraUrl = "http://other/");
        var refused = await SettingsPush.PushAsync(Profiles.Get(1));
        Assert.Equal("Device 1: could not read the device row (Forbidden); camera URL not pushed.", refused);
        Assert.Equal(RelayEventKind.Failed, ActivityLog.ReadRecent(1)[0].Kind);
        Assert.Contains("http://new/snap.jpg", (await Row(s))["settings"]!.ToString());
    }

    [Fact]
    public async Task PullBringsTheRowsCameraIntoTheConfig()
    {
        using var s = await StartCloud("{\"volume\":5}");
        await Pair();
        var put = new JsonObject { ["data"] = new JsonObject { ["id"] = "1", ["settings"] = "{\"volume\":5,\"camera1\":\"rtsp://cam/1\"}" } };
        await ApiClient.PostAsyncWithMethod(HttpMethod.Put, "devices/id/1", put);

        Assert.Equal("Settings updated from the server: Device 1 camera = rtsp://cam/1", await ConfigSync.PullRowAsync(Profiles.Get(1)));
        Assert.Equal("rtsp://cam/1", ConfigStore.GetNestedString(ConfigStore.Load(), "Camera1", "Url"));
    }

    [Fact]
    public async Task HeartbeatIsStoredOnTheRowOnlyOnceActivated()
    {
        using var s = await StartCloud();

        var before = await LanteNiaApi.SendHeartbeatAsync(Profiles.Get(1), "123456");
        Assert.Equal("Device 1: not activated.", before.Summary);
        Assert.Null((await Row(s))["heartbeat"]);

        await Pair();
        var after = await LanteNiaApi.SendHeartbeatAsync(Profiles.Get(1), "123456");

        Assert.True(after.Success, after.Summary);
        var beat = (await Row(s))["heartbeat"]!;
        Assert.Equal("pc01", beat["device_id"]!.ToString());
        Assert.Equal("123456", beat["remote_session"]!.ToString());
        Assert.Equal("cameraFrame,cameraLive", beat["features"]!.ToString());
    }

    [Fact]
    public async Task IdTokensAreRefreshedWhenExpiredOrRefused()
    {
        using var s = await StartCloud(tokenLifetime: 1);
        await Pair();
        string IdToken() => JsonNode.Parse(File.ReadAllText(Session))!["id_token"]!.ToString();
        var first = IdToken();
        Thread.Sleep(1100);

        // Expired: refreshed through /cognito/ before the call.
        await ApiClient.GetAsync("devices/id/1");
        Assert.NotEqual(first, IdToken());

        // The server refuses a token the session still thinks current: one refresh, then the retry goes through.
        var session = JsonNode.Parse(File.ReadAllText(Session))!;
        session["id_token"] = "id.revoked";
        session["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        File.WriteAllText(Session, session.ToJsonString());
        Assert.Equal("1", (await ApiClient.GetAsync("devices/id/1"))["data"]![0]!["id"]!.ToString());
        Assert.StartsWith("id.", IdToken());
        Assert.NotEqual("id.revoked", IdToken());

        // A refresh Cognito refuses is an error, not a hang.
        session["refresh_token"] = "refresh.unknown";
        File.WriteAllText(Session, session.ToJsonString());
        var ex = await Assert.ThrowsAsync<ApiException>(() => ApiClient.GetAsync("devices/id/1"));
        Assert.Equal(400, ex.Status);
        Assert.Equal("The account session could not be refreshed: Invalid Refresh Token", ex.Message);
    }
}
