// Stand-in for the Ably client package (IO.Ably): the logging members NorlaRo calls.
namespace IO.Ably;

public enum LogLevel { Verbose, Debug, Warning, Error, None }

/// <summary>Receives the client's own log lines (ClientOptions.LogHandler).</summary>
public interface ILoggerSink
{
    void LogEvent(LogLevel level, string message);
}
