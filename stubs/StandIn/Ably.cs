// Stand-in for Ably's REST interface: channel publish and history (filled in by the relay issue).
using System.Net;

namespace StandIn;

public sealed partial class StandInServer
{
    private partial Task<bool> HandleAbly(HttpListenerContext ctx, string path) => Task.FromResult(false);
}
