using System.Security.Cryptography;

namespace NorlaRo;

/// <summary>
/// The remote support session. It lands on Device 1: when Device 1 is activated and the relay connects, a session
/// opens with a random 6-digit code, whose channel ("remote-" + code) the relay listens on as Device 1's. The
/// heartbeat reports the code so the dashboard can reach it. Closed when the relay stops.
/// </summary>
public sealed class RemoteSupport
{
    public string? Code { get; private set; }

    public string Channel => "remote-" + Code;

    /// <summary>Opens a session with a new code and returns its channel.</summary>
    public string Open()
    {
        Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        return Channel;
    }

    public void Close() => Code = null;
}
