namespace NorlaRo;

/// <summary>The relay as the tray and the Settings window see it.</summary>
public enum RelayState
{
    /// <summary>Not yet determined; the default, so the tray can tell "never read" apart.</summary>
    Unknown,
    NotConfigured,
    Stopped,
    Connecting,
    Connected,
}
