using System.Globalization;
using NorlaRo;

namespace NorlaRo.Tests;

public class OnvifTests
{
    private static OnvifCamera Camera(StandIn.StandInServer s) => new()
    {
        Address = "127.0.0.1",
        XAddr = $"http://127.0.0.1:{s.Options.CameraPort}/onvif/device_service",
    };

    [Fact]
    public async Task ProbingLoopbackFindsTheStandInOnceWithItsScopes()
    {
        using var standIn = Support.StartStandIn();
        var log = new List<string>();

        var found = await OnvifDiscovery.ProbeRangeAsync("127.0.0.1/32", TimeSpan.FromMilliseconds(900), log.Add);

        var cam = Assert.Single(found);
        Assert.Equal("127.0.0.1", cam.Address);
        Assert.Equal(Camera(standIn).XAddr, cam.XAddr);
        Assert.Equal(("Stand-in camera", "Loopback Cam 1", "This PC"), (cam.Name, cam.Hardware, cam.Location));
        Assert.NotEmpty(cam.Uuid);
        Assert.Contains(log, l => l.Contains("1 camera(s) answered"));
    }

    [Fact]
    public async Task RightCredentialsGiveIdentityAndAStreamUrlCarryingThem()
    {
        using var standIn = Support.StartStandIn(o => o.Password = "p@ss:w/rd");
        var cam = Camera(standIn);

        // A PC whose culture has another calendar still sends the camera today's time.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { await OnvifDiscovery.EnrichAsync(cam, "admin", "p@ss:w/rd", _ => { }); }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.Equal("", cam.Detail);
        Assert.Equal("StandIn Loopback Cam 1", cam.Describe());
        Assert.NotEmpty(cam.Firmware);
        Assert.Equal($"SI-{standIn.Options.CameraPort}", cam.Serial);
        Assert.Equal("rtsp://admin:p%40ss%3Aw%2Frd@127.0.0.1:8554/stream1", cam.StreamUri);
        Assert.Equal("admin:p%40ss%3Aw%2Frd", new Uri(cam.StreamUri).UserInfo);
    }

    [Fact]
    public async Task RefusalsAndErrorsLeaveNoStreamUrlButSayWhy()
    {
        using var standIn = Support.StartStandIn();

        var wrong = Camera(standIn);
        await OnvifDiscovery.EnrichAsync(wrong, "admin", "nope", _ => { });
        Assert.Equal("", wrong.StreamUri);
        Assert.Equal("Refused: Sender not Authorized", wrong.Detail);

        var noUser = Camera(standIn);
        await OnvifDiscovery.EnrichAsync(noUser, "", "", _ => { });
        Assert.Equal("", noUser.StreamUri);
        Assert.Contains("username", noUser.Detail);

        var gone = new OnvifCamera { Address = "127.0.0.1", XAddr = $"http://127.0.0.1:{Support.FreePort()}/onvif/device_service" };
        await OnvifDiscovery.EnrichAsync(gone, "admin", "s3cret", _ => { });
        Assert.Equal("", gone.StreamUri);
        Assert.NotEmpty(gone.Detail);
    }

    [Fact]
    public async Task ARangeThatDoesNotParseIsNamedInTheError()
    {
        foreach (var range in new[] { "127.0.0/32", "127.0.0.1/33", "127.0.0.0/8", "camera" })
        {
            var ex = await Assert.ThrowsAsync<FormatException>(() => OnvifDiscovery.ProbeRangeAsync(range, TimeSpan.FromMilliseconds(100), _ => { }));
            Assert.Contains($"'{range}'", ex.Message);
        }
    }
}
