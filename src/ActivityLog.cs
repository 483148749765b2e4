using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorlaRo;

public enum RelayEventKind
{
    Received,
    Uploaded,
    Failed,
    Status,
    Config,
    Error,
}

/// <summary>One thing the relay or the Settings window did.</summary>
public sealed class RelayEvent
{
    public DateTimeOffset Timestamp { get; set; }
    public RelayEventKind Kind { get; set; }
    public string Channel { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// The recent activity the tray badges and the Activity tab lists: one JSON line per event in a file in the config
/// folder, the last <see cref="Keep"/> kept. The relay, the tray and an installer run append to it from separate
/// processes, so a file another process holds is waited for briefly.
/// </summary>
public static class ActivityLog
{
    public const int Keep = 200;

    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(ConfigStore.Directory, "activity.log");

    public static void Append(RelayEventKind kind, string channel, string detail)
    {
        var line = JsonSerializer.Serialize(new RelayEvent
        {
            Timestamp = DateTimeOffset.Now, Kind = kind, Channel = channel ?? "", Detail = detail ?? "",
        }, Json);
        Rewrite(lines =>
        {
            lines.Add(line);
            if (lines.Count > Keep) lines.RemoveRange(0, lines.Count - Keep);
        });
    }

    /// <summary>The newest <paramref name="count"/> events, newest first.</summary>
    public static List<RelayEvent> ReadRecent(int count)
    {
        var events = ReadAll();
        events.Reverse();
        return events.Take(count).ToList();
    }

    public static int CountSince(DateTimeOffset since) => ReadAll().Count(e => e.Timestamp > since);

    public static void Clear() => Rewrite(lines => lines.Clear());

    private static List<RelayEvent> ReadAll()
    {
        var events = new List<RelayEvent>();
        if (!File.Exists(FilePath)) return events;
        Rewrite(lines =>
        {
            foreach (var line in lines)
            {
                try { if (JsonSerializer.Deserialize<RelayEvent>(line, Json) is { } e) events.Add(e); }
                catch (JsonException) { /* a torn line: skip it */ }
            }
        }, write: false);
        return events;
    }

    // Holds the file exclusively while reading (and rewriting) its lines, so two processes never interleave.
    private static void Rewrite(Action<List<string>> change, bool write = true)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(ConfigStore.Directory);
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var lines = new List<string>();
                    using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true))
                    {
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                            if (line.Length > 0) lines.Add(line);
                    }
                    change(lines);
                    if (!write) return;
                    stream.SetLength(0);
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    foreach (var line in lines) writer.WriteLine(line);
                    return;
                }
                catch (IOException) when (attempt < 40)
                {
                    Thread.Sleep(50); // another process has the file
                }
            }
        }
    }
}
