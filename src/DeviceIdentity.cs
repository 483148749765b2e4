using System.Security.Cryptography;
using Microsoft.Win32;

namespace NorlaRo;

/// <summary>
/// Derives a stable per-machine device ID from the Windows MachineGuid: the same machine always produces the
/// same ID, and a different machine essentially never can.
/// </summary>
public static class DeviceIdentity
{
    private const string Salt = "NorlaRo|";

    /// <summary>
    /// A stable 8-hex-digit device ID for this machine. Falls back to a random ID only when the machine GUID is
    /// unavailable (HKLM registry read failed), which should not happen on supported Windows versions.
    /// </summary>
    public static string Derive()
    {
        var guid = GetMachineGuid();
        if (string.IsNullOrWhiteSpace(guid))
        {
            // Extremely unlikely fallback: the hash below still yields 8 lowercase hex chars.
            guid = Guid.NewGuid().ToString();
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(Salt + guid);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>The Windows <c>MachineGuid</c> registry value (HKLM\SOFTWARE\Microsoft\Cryptography).</summary>
    public static string? GetMachineGuid()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
