// Stand-in for the LanteNia cloud API, the signed S3 upload and Cognito (filled in by the cloud issue).
using System.Net;

namespace StandIn;

public sealed partial class StandInServer
{
    private partial Task<bool> HandleCloud(HttpListenerContext ctx, string path) => Task.FromResult(false);
}
