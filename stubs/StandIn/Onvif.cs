// Stand-in camera's ONVIF side, for OnvifDiscovery (the Search tab): WS-Discovery on UDP 3702 (multicast group
// 239.255.255.250 joined on loopback, and unicast) answering Probe with a ProbeMatch, and the SOAP device service at
// /onvif/device_service (GetDeviceInformation, GetCapabilities, GetProfiles, GetStreamUri; the media service is the
// same address) that requires a WS-Security UsernameToken digest of --user/--password, Created within 5 minutes of
// this clock. Answers loopback only.
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StandIn;

public sealed partial class StandInServer
{
    private const string Manufacturer = "StandIn";
    private const string Model = "Loopback Cam 1";
    private const string ProfileToken = "profile_1";
    private readonly string _uuid = Guid.NewGuid().ToString();
    private UdpClient? _discovery;

    private string DeviceService => $"http://127.0.0.1:{Options.CameraPort}/onvif/device_service";

    private partial void StartDiscovery(CancellationToken stop)
    {
        try
        {
            // Address reuse: tests and several stand-ins in one network namespace share the port.
            var udp = new UdpClient { ExclusiveAddressUse = false };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
            udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);
            _discovery = udp;
        }
        catch (SocketException ex)
        {
            Log($"WS-Discovery: UDP 3702 unavailable ({ex.Message}); the camera is still reachable over HTTP");
            return;
        }
        _ = Task.Run(() => AnswerProbes(_discovery, stop));
    }

    private partial void StopDiscovery()
    {
        try { _discovery?.Close(); } catch { }
    }

    /// <summary>
    /// Only Probe is answered, and no Hello or Bye announcements are sent, whereas a WS-Discovery
    /// device also announces itself when it joins or leaves the network.
    /// </summary>
    private async Task AnswerProbes(UdpClient udp, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult probe;
            try { probe = await udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            // Never answers beyond this machine. 0.0.0.0 is this machine too: Linux's source for multicast sent over
            // a loopback-only network, where no address has a wide enough scope.
            var from = probe.RemoteEndPoint.Address;
            if (!IPAddress.IsLoopback(from) && !from.Equals(IPAddress.Any)) continue;

            XDocument doc;
            try { doc = XDocument.Parse(Encoding.UTF8.GetString(probe.Buffer)); }
            catch (System.Xml.XmlException) { continue; }
            var body = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Probe");
            if (body is null) continue;
            var types = body.Elements().FirstOrDefault(e => e.Name.LocalName == "Types")?.Value ?? "";
            // Matching looks only at Types, and any Scopes in the Probe are ignored, whereas
            // WS-Discovery answers only when every requested scope matches.
            if (types.Trim() != "" && !types.Contains("NetworkVideoTransmitter")) continue;
            var messageId = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageID")?.Value.Trim() ?? "";
            Log($"WS-Discovery: Probe {messageId} from {probe.RemoteEndPoint}");

            var match =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"" +
                " xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"><s:Header>" +
                "<a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</a:Action>" +
                $"<a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID><a:RelatesTo>{SecurityElement.Escape(messageId)}</a:RelatesTo>" +
                "<a:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:To></s:Header>" +
                $"<s:Body><d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>urn:uuid:{_uuid}</a:Address></a:EndpointReference>" +
                "<d:Types>dn:NetworkVideoTransmitter</d:Types>" +
                "<d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/Stand-in%20camera " +
                $"onvif://www.onvif.org/hardware/{Uri.EscapeDataString(Model)} onvif://www.onvif.org/location/This%20PC</d:Scopes>" +
                $"<d:XAddrs>{DeviceService}</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion>" +
                "</d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>";
            var bytes = Encoding.UTF8.GetBytes(match);
            try { await udp.SendAsync(bytes, bytes.Length, probe.RemoteEndPoint); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        }
    }

    private async partial Task<bool> HandleOnvif(HttpListenerContext ctx, string path)
    {
        if (path != "/onvif/device_service") return false;
        var request = XDocument.Parse(await ReadBody(ctx.Request));
        var call = request.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        Log($"camera ONVIF {call.Name.LocalName}");

        // Every call needs the digest here, including GetSystemDateAndTime, which ONVIF lets
        // through without credentials and which this stub does not implement.
        if (!DigestOk(request))
        {
            await SendSoap(ctx, 400, Fault("Sender", "ter:NotAuthorized", "Sender not Authorized"));
            return true;
        }

        const string tds = "http://www.onvif.org/ver10/device/wsdl", trt = "http://www.onvif.org/ver10/media/wsdl", tt = "http://www.onvif.org/ver10/schema";
        var token = call.Elements().FirstOrDefault(e => e.Name.LocalName == "ProfileToken")?.Value.Trim();
        // GetCapabilities ignores its Category argument and lists only Media, whereas ONVIF
        // devices answer by the category asked and include their Device capabilities. The profile
        // holds only a name, whereas real profiles also carry video source and encoder
        // configurations. GetStreamUri ignores StreamSetup (stream type and transport) and returns
        // one URI whatever is asked.
        var answer = call.Name.LocalName switch
        {
            "GetDeviceInformation" =>
                $"<GetDeviceInformationResponse xmlns=\"{tds}\"><Manufacturer>{Manufacturer}</Manufacturer><Model>{Model}</Model>" +
                $"<FirmwareVersion>{typeof(StandInServer).Assembly.GetName().Version}</FirmwareVersion>" +
                $"<SerialNumber>SI-{Options.CameraPort}</SerialNumber><HardwareId>{Model}</HardwareId></GetDeviceInformationResponse>",
            "GetCapabilities" =>
                $"<GetCapabilitiesResponse xmlns=\"{tds}\"><Capabilities><Media xmlns=\"{tt}\"><XAddr>{DeviceService}</XAddr>" +
                "<StreamingCapabilities><RTP_TCP>true</RTP_TCP><RTP_RTSP_TCP>true</RTP_RTSP_TCP></StreamingCapabilities>" +
                "</Media></Capabilities></GetCapabilitiesResponse>",
            "GetProfiles" =>
                $"<GetProfilesResponse xmlns=\"{trt}\"><Profiles token=\"{ProfileToken}\" fixed=\"true\"><Name xmlns=\"{tt}\">mainStream</Name></Profiles></GetProfilesResponse>",
            "GetStreamUri" when token == ProfileToken =>
                $"<GetStreamUriResponse xmlns=\"{trt}\"><MediaUri><Uri xmlns=\"{tt}\">" +
                SecurityElement.Escape(Options.StreamUri == "" ? "rtsp://127.0.0.1:8554/stream1" : Options.StreamUri) +
                $"</Uri><InvalidAfterConnect xmlns=\"{tt}\">false</InvalidAfterConnect><InvalidAfterReboot xmlns=\"{tt}\">false</InvalidAfterReboot>" +
                $"<Timeout xmlns=\"{tt}\">PT0S</Timeout></MediaUri></GetStreamUriResponse>",
            "GetStreamUri" => Fault("Sender", "ter:InvalidArgVal", $"No profile '{token}'"),
            _ => Fault("Receiver", "ter:ActionNotSupported", $"{call.Name.LocalName} is not supported"),
        };
        await SendSoap(ctx, answer.StartsWith("<s:Fault") ? 400 : 200, answer);
        return true;
    }

    // WS-Security UsernameToken: PasswordDigest = Base64(SHA1(nonce + created + password)), for --user; Created is an
    // xs:dateTime near this clock.
    private bool DigestOk(XDocument request)
    {
        string Value(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        try
        {
            using var sha1 = SHA1.Create();
            var expected = sha1.ComputeHash(Convert.FromBase64String(Value("Nonce")).Concat(Encoding.UTF8.GetBytes(Value("Created") + Options.Password)).ToArray());
            var created = XmlConvert.ToDateTime(Value("Created"), XmlDateTimeSerializationMode.Utc);
            return Value("Username") == Options.User && Value("Password") == Convert.ToBase64String(expected) &&
                   Math.Abs((DateTime.UtcNow - created).TotalMinutes) < 5;
        }
        catch (FormatException) { return false; }
    }

    private static string Fault(string code, string subcode, string reason) =>
        $"<s:Fault><s:Code><s:Value>s:{code}</s:Value><s:Subcode><s:Value>{subcode}</s:Value></s:Subcode></s:Code>" +
        $"<s:Reason><s:Text xml:lang=\"en\">{SecurityElement.Escape(reason)}</s:Text></s:Reason></s:Fault>";

    private static Task SendSoap(HttpListenerContext ctx, int status, string body) =>
        SendText(ctx, status,
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" " +
            $"xmlns:ter=\"http://www.onvif.org/ver10/error\"><s:Body>{body}</s:Body></s:Envelope>",
            "application/soap+xml; charset=utf-8");
}
