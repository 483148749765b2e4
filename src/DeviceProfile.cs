namespace NorlaRo;

/// <summary>
/// One locally paired camera: the device ID and camera a machine presents to the server, and the activation
/// state the next start will resume from.
/// </summary>
public sealed class DeviceProfile
{
    /// <summary>1 for the primary device; 2..n for further devices.</summary>
    public int Index { get; init; }

    public string Name => $"Device {Index}";

    /// <summary>Channel the relay listens on.</summary>
    public string Channel => ConfigStore.ChannelFor(DeviceId);

    /// <summary>Name of the capture data directory.</summary>
    public string CaptureName => $"device{Index}";

    public bool IsPrimary => Index == 1;

    public bool Enabled { get; set; }

    public string DeviceId { get; set; } = "";

    public string CameraUrl { get; set; } = "";

    /// <summary>Server device row id this machine owns. Empty until the device has been activated.</summary>
    public string RowId { get; set; } = "";

    /// <summary>Account that owns the row. Assigned by the server.</summary>
    public string CompanyId { get; set; } = "";

    /// <summary>
    /// True when the device has a row and the relay has an account session.
    /// </summary>
    public bool IsActivated => CognitoAuth.HasSession && !string.IsNullOrWhiteSpace(RowId);

    /// <summary>True when the device is enabled and has a device ID, i.e. worth running a relay instance for.</summary>
    public bool IsConfigured => Enabled && !string.IsNullOrWhiteSpace(DeviceId);

    public override string ToString() => $"{Name} ({DeviceId})";
}
