namespace NorlaRo;

/// <summary>A camera found on the local network over ONVIF discovery.</summary>
public sealed class OnvifCamera
{
    public string Address { get; set; } = "";       // where it was discovered from
    public string XAddr { get; set; } = "";          // the device service URL, e.g. http://host/onvif/device_service
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Hardware { get; set; } = "";
    public string Location { get; set; } = "";
    // Hardware identity.
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Firmware { get; set; } = "";
    public string Serial { get; set; } = "";
    public string StreamUri { get; set; } = "";
    public string Source { get; set; } = "ONVIF";
    public string Detail { get; set; } = "";

    /// <summary>A friendly one-liner; prefers the real manufacturer/model when known.</summary>
    public string Describe()
    {
        if (!string.IsNullOrWhiteSpace(Manufacturer) || !string.IsNullOrWhiteSpace(Model))
            return $"{Manufacturer} {Model}".Trim();
        if (!string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(Hardware))
            return $"{Name} {Hardware}".Trim();
        return "(unknown model)";
    }
}
