using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorlaRo;

/// <summary>
/// The running relay's state, kept in a JSON file in the config folder so another process (the tray, a second
/// instance) can tell whether a relay is live and what it is listening on.
/// </summary>
public sealed class RelayStatus
{
    /// <summary>A status not rewritten for this long belongs to a relay that has stopped responding.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    public static string FilePath => Path.Combine(ConfigStore.Directory, "relay-status.json");

    public int OwnerPid { get; set; }

    /// <summary>The subscribed channels, comma-separated.</summary>
    public string Channel { get; set; } = "";

    /// <summary>The connection state's name, e.g. "Connected".</summary>
    public string AblyState { get; set; } = "";

    /// <summary>Channel name to the Ably channel state's name, e.g. "Attached".</summary>
    public Dictionary<string, string> ChannelStates { get; set; } = new();

    public Dictionary<string, DateTimeOffset> LastMessageByChannel { get; set; } = new();

    /// <summary>The last reason the connection gave.</summary>
    public string Detail { get; set; } = "";

    public DateTimeOffset WrittenAt { get; set; }

    [JsonIgnore] public TimeSpan Age => DateTimeOffset.Now - WrittenAt;

    [JsonIgnore] public bool IsStale => Age > StaleAfter || !OwnerAlive();

    [JsonIgnore] public bool IsLive => !IsStale && AblyState.Equals("Connected", StringComparison.OrdinalIgnoreCase);

    public static RelayStatus? Read()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<RelayStatus>(File.ReadAllText(FilePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null; // being rewritten, or unreadable: no status this time
        }
    }

    /// <summary>Stamps the status with this process and the time, and writes it.</summary>
    public void Write()
    {
        OwnerPid = Environment.ProcessId;
        WrittenAt = DateTimeOffset.Now;
        Directory.CreateDirectory(ConfigStore.Directory);
        var temp = FilePath + "." + OwnerPid + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        // A rename puts the whole file in place at once: a reader sees the old status or the new one, never a part.
        if (File.Exists(FilePath))
            File.Replace(temp, FilePath, null);
        else
            File.Move(temp, FilePath);
    }

    private bool OwnerAlive()
    {
        try
        {
            using var process = Process.GetProcessById(OwnerPid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
