// Stand-in camera's ONVIF side: WS-Discovery on UDP 3702 and the SOAP device service (filled in by the search issue).
using System.Net;

namespace StandIn;

public sealed partial class StandInServer
{
    private partial Task<bool> HandleOnvif(HttpListenerContext ctx, string path) => Task.FromResult(false);
    private partial void StartDiscovery(CancellationToken stop) { }
    private partial void StopDiscovery() { }
}
