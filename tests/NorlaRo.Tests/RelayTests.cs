using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using StandIn;

namespace NorlaRo.Tests;

/// <summary>The relay as the tray runs it (EmbeddedRelay), against the stand-in cloud, Ably and camera.</summary>
public class RelayTests : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly StandInServer _standIn = Support.StartStandIn();

    public void Dispose()
    {
        EmbeddedRelay.Stop();
        _standIn.Dispose();
    }

    private string Root => $"http://127.0.0.1:{_standIn.Options.Port}";

    private string Camera(string path = "/snapshot.jpg", string password = "s3cret")
        => $"http://admin:{password}@127.0.0.1:{_standIn.Options.CameraPort}{path}";

    private JsonObject Config(string deviceId = "PC1") => new()
    {
        ["DeviceId"] = deviceId,
        ["Camera1"] = new JsonObject { ["Url"] = Camera() },
        ["ApiUrl"] = Root + "/default/activate/deviceRelay",
        ["ApiKey"] = _standIn.Options.ApiKey,
        ["CognitoUrl"] = Root + "/cognito/",
        ["AblyKey"] = _standIn.Options.AblyKey,
        ["AblyEndpoint"] = Root,
    };

    private async Task AddRowAsync(string pairingId, string companyId, JsonObject? settings = null)
        => (await Http.PostAsync(Root + "/admin/devices", new StringContent(new JsonObject
        {
            ["pairing_id"] = pairingId, ["company_id"] = companyId, ["settings"] = settings,
        }.ToJsonString()))).EnsureSuccessStatusCode();

    // A dashboard row, and this PC paired with it as the installer does, before the relay starts.
    private async Task PairAsync(JsonObject? settings = null)
    {
        await AddRowAsync("P1", "c1", settings);
        var paired = await DeviceActivation.ActivateWithPairingCodeAsync("P1");
        Assert.True(paired.Success, paired.Summary);
    }

    private async Task<JsonObject> RowAsync(int index = 0)
        => (JsonObject)JsonNode.Parse(await Http.GetStringAsync(Root + "/admin/devices"))!["data"]![index]!;

    // What a dashboard does: publish to the channel over Ably's REST interface.
    private async Task PublishAsync(string channel, string name, JsonNode? data = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Root}/channels/{channel}/messages")
        {
            Content = new StringContent(new JsonObject { ["name"] = name, ["data"] = data ?? new JsonObject() }.ToJsonString()),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_standIn.Options.AblyKey)));
        (await Http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    private static async Task WaitForAsync(Func<Task<bool>> done, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await done() && DateTime.UtcNow < deadline) await Task.Delay(100);
        Assert.True(await done(), "timed out");
    }

    private static Task WaitFor(Func<bool> done, int seconds = 10) => WaitForAsync(() => Task.FromResult(done()), seconds);

    private static RelayEvent? Find(RelayEventKind kind, string text)
        => ActivityLog.ReadRecent(200).FirstOrDefault(e => e.Kind == kind && e.Detail.Contains(text));

    private static async Task StartLiveAsync()
    {
        Assert.True(EmbeddedRelay.Start(), EmbeddedRelay.Reason);
        await WaitFor(() => RelayStatus.Read()?.IsLive == true);
    }

    [Fact]
    public async Task ConnectsListensPushesAndPullsThenStopsAndIsNoLongerLive()
    {
        Support.ResetConfig(Config());
        await PairAsync(new JsonObject { ["camera1"] = Camera("/mjpeg") });

        await StartLiveAsync();
        var status = RelayStatus.Read()!;
        Assert.Equal("devicePC1", status.Channel.Split(',')[0]);
        await WaitFor(() => RelayStatus.Read()!.ChannelStates["devicePC1"] == "Attached");
        Assert.Equal(RelayState.Connected, RelayControl.GetState());

        // deviceRelay got this PC's settings; the row's camera came back and landed in the config.
        await WaitForAsync(async () => (await RowAsync())["relay"]?["device_id"]?.ToString() == "PC1");
        await WaitFor(() => Profiles.Get(1).CameraUrl == Camera("/mjpeg"));
        Assert.Contains("Ably connection Connecting -> Connected", File.ReadAllText(FileLoggerProvider.FilePath));

        EmbeddedRelay.Stop();
        status = RelayStatus.Read()!;
        Assert.Equal("Closed", status.AblyState);
        Assert.False(status.IsLive);
        Assert.Equal(RelayState.Stopped, RelayControl.GetState());
    }

    [Fact]
    public async Task CameraFrameIsUploadedAndAFailingCameraSaysWhy()
    {
        Support.ResetConfig(Config());
        await PairAsync();
        await StartLiveAsync();

        await PublishAsync("devicePC1", "cameraFrame");
        await WaitFor(() => Find(RelayEventKind.Uploaded, "Device 1:") != null);
        var events = ActivityLog.ReadRecent(10);
        Assert.True(events.FindIndex(e => e.Kind == RelayEventKind.Uploaded) < events.FindIndex(e => e is { Kind: RelayEventKind.Received, Detail: "Device 1: cameraFrame" }));
        var upload = (await RowAsync())["uploads"]!.AsArray().Single()!;
        var held = await Http.GetByteArrayAsync(upload["url"]!.ToString());
        Assert.Equal(upload["size"]!.GetValue<int>(), held.Length);
        Assert.Equal("uploaded", LanteNiaApi.LastImage[1].Status);

        // The camera's password is changed: the handler re-reads the profile and reports the camera's refusal.
        Profiles.Update(1, p => p.CameraUrl = Camera(password: "wrong"));
        await PublishAsync("devicePC1", "cameraFrame");
        await WaitFor(() => Find(RelayEventKind.Failed, "camera capture failed: 401") != null);
        Assert.Equal("failed", LanteNiaApi.LastImage[1].Status);

        Profiles.Update(1, p => p.CameraUrl = "");
        await PublishAsync("devicePC1", "cameraFrame");
        await WaitFor(() => Find(RelayEventKind.Failed, "camera capture failed: no URL configured") != null);
        Assert.Single((await RowAsync())["uploads"]!.AsArray());
    }

    [Fact]
    public async Task CameraLiveSendsFramesForItsTimeAndANewerOneReplacesIt()
    {
        Support.ResetConfig(Config());
        await PairAsync();
        await StartLiveAsync();
        async Task<int> Uploads() => (await RowAsync())["uploads"]!.AsArray().Count;

        await PublishAsync("devicePC1", "cameraLive", new JsonObject { ["seconds"] = 30 });
        await WaitForAsync(async () => await Uploads() >= 2);
        var started = DateTime.UtcNow;
        await PublishAsync("devicePC1", "cameraLive", new JsonObject { ["seconds"] = 3 });

        await WaitFor(() => ActivityLog.ReadRecent(50).Count(e => e.Detail.Contains("live view ended")) == 2);
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 2.5, 6);
        var frames = await Uploads();
        Assert.InRange(frames, 4, 9);
        await Task.Delay(2000);
        Assert.Equal(frames, await Uploads());
    }

    [Fact]
    public async Task ActivateDeviceAdoptsTheRowAndPullsItsSettings()
    {
        Support.ResetConfig(Config());
        await AddRowAsync("P2", "c2", new JsonObject { ["camera1"] = Camera("/mjpeg") });
        await StartLiveAsync();

        await PublishAsync("devicePC1", "activateDevice");
        await WaitFor(() => Find(RelayEventKind.Failed, "activateDevice without a pairing_id.") != null);
        await PublishAsync("devicePC1", "activateDevice", new JsonObject { ["pairing_id"] = "NOPE" });
        await WaitFor(() => Find(RelayEventKind.Failed, "Activation failed: No device with pairing code 'NOPE'") != null);
        Assert.False(Profiles.Get(1).IsActivated);

        await PublishAsync("devicePC1", "activateDevice", new JsonObject { ["pairing_id"] = "P2" });
        await WaitFor(() => Profiles.Get(1).CameraUrl == Camera("/mjpeg"));
        var profile = Profiles.Get(1);
        Assert.True(profile.IsActivated);
        Assert.Equal(("1", "c2"), (profile.RowId, profile.CompanyId));
        Assert.NotNull(Find(RelayEventKind.Status, "Device 1: Activated from the dashboard (device row 1)"));
    }

    [Fact]
    public async Task SettingsMessagePullsTheRowsCamera()
    {
        Support.ResetConfig(Config());
        await PairAsync();
        await StartLiveAsync();

        // The dashboard puts another camera on the row, then tells the relay.
        await ApiClient.PostAsyncWithMethod(HttpMethod.Put, "devices/id/1",
            new JsonObject { ["data"] = new JsonObject { ["settings"] = new JsonObject { ["camera1"] = Camera("/mjpeg") } } });
        await PublishAsync("devicePC1", "settings");

        await WaitFor(() => Find(RelayEventKind.Config, "Settings updated from the server: Device 1 camera = ") != null);
        Assert.Equal(Camera("/mjpeg"), Profiles.Get(1).CameraUrl);
    }

    [Fact]
    public async Task HeartbeatCarriesTheRemoteCodeWhoseChannelIsDeviceOnes()
    {
        Support.ResetConfig(Config());
        await PairAsync();
        await StartLiveAsync();

        await WaitForAsync(async () => (await RowAsync())["heartbeat"]?["remote_session"] != null);
        var beat = (await RowAsync())["heartbeat"]!;
        var code = beat["remote_session"]!.ToString();
        Assert.Matches("^[0-9]{6}$", code);
        Assert.Equal(("PC1", "cameraFrame,cameraLive"), (beat["device_id"]!.ToString(), beat["features"]!.ToString()));
        await WaitFor(() => RelayStatus.Read()!.ChannelStates.TryGetValue("remote-" + code, out var s) && s == "Attached");

        await PublishAsync("remote-" + code, "cameraFrame");
        await PublishAsync("remote-" + code, "reboot");
        await WaitFor(() => Find(RelayEventKind.Uploaded, "Device 1:")?.Channel == "remote-" + code);
        Assert.Equal("remote-" + code, Find(RelayEventKind.Status, "Device 1: reboot ignored.")?.Channel);
        Assert.Single((await RowAsync())["uploads"]!.AsArray());
    }

    [Fact]
    public async Task AFailingHeartbeatIsLoggedOnceNotAtEveryBeat()
    {
        Support.ResetConfig(Config());
        _standIn.Options.TokenLifetime = 30; // inside the refresh margin: every call refreshes first
        await PairAsync();
        var config = ConfigStore.Load();
        config["CognitoUrl"] = $"http://127.0.0.1:{Support.FreePort()}/";
        ConfigStore.Save(config);

        await StartLiveAsync();
        // Two beats fail: the one at start, and the one announcing the remote session.
        await WaitFor(() => RelayStatus.Read()!.Channel.Contains("remote-"));
        await Task.Delay(2000);
        Assert.Single(ActivityLog.ReadRecent(50), e => e is { Kind: RelayEventKind.Error } && e.Detail.StartsWith("Device 1: heartbeat failing: "));
    }

    [Fact]
    public void WithoutADeviceIdTheRelayDoesNotStart()
    {
        Support.ResetConfig(Config(deviceId: ""));

        Assert.False(EmbeddedRelay.Start());
        Assert.StartsWith("No Device ID is set.", EmbeddedRelay.Reason);
        Assert.False(EmbeddedRelay.IsRunning);
        Assert.Equal(RelayState.NotConfigured, RelayControl.GetState());
    }

    [Fact]
    public async Task AWrongOrMissingAblyKeyFailsWithTheReason()
    {
        var config = Config();
        config["AblyKey"] = "other.app:secret";
        Support.ResetConfig(config);
        Assert.True(EmbeddedRelay.Start(), EmbeddedRelay.Reason);
        await WaitFor(() => RelayStatus.Read()?.AblyState == "Failed");
        Assert.StartsWith("Invalid credentials", RelayStatus.Read()!.Detail);
        EmbeddedRelay.Stop();

        config.Remove("AblyKey");
        Support.ResetConfig(config);
        Assert.True(EmbeddedRelay.Start(), EmbeddedRelay.Reason);
        await WaitFor(() => RelayStatus.Read()?.AblyState == "Failed");
        Assert.Equal("No AblyKey is set in appsettings.json.", RelayStatus.Read()!.Detail);
    }
}
