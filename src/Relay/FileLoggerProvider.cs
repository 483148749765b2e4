using System.Text;
using Microsoft.Extensions.Logging;

namespace NorlaRo;

/// <summary>
/// Writes the relay's log to a file in the config folder, one line per entry:
/// <c>yyyy-MM-dd HH:mm:ss.fff LVL Category | message</c>, the format the tray writes too.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(ConfigStore.Directory, "relay.log");

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName[(categoryName.LastIndexOf('.') + 1)..]);

    public void Dispose() { }

    /// <summary>Appends a ready line. Several processes write here, so a busy file is retried briefly.</summary>
    public static void Append(string line)
    {
        lock (Gate)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(ConfigStore.Directory);
                    File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
                catch (Exception)
                {
                    return; // logging never takes the relay down
                }
            }
        }
    }

    private sealed class FileLogger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {Level(logLevel)} {category} | {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            Append(line);
        }

        private static string Level(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            _ => "CRT",
        };
    }
}
