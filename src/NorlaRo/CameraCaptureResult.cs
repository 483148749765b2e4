/*
 * Holds the outcome of one camera snapshot, and Summary turns it into one line: size, content type
 * and seconds on success, the error text otherwise.
 */
namespace NorlaRo;

/// <summary>The outcome of one camera snapshot.</summary>
public sealed class CameraCaptureResult
{
    public string Camera { get; init; } = "";
    public string Url { get; init; } = "";
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    public int ByteCount { get; init; }
    public string ContentType { get; init; } = "";
    public string FilePath { get; init; } = "";
    public TimeSpan Elapsed { get; init; }

    public string Summary => Success
        ? $"{FormatSize(ByteCount)} {ContentType} in {Elapsed.TotalSeconds:0.0}s"
        : Error;

    /// <summary>
    /// Below 1024 the value is shown in bytes, then in KB, then in MB with one decimal: 1536 gives
    /// "1.5 KB" and 3145728 gives "3.0 MB".
    /// </summary>
    public static string FormatSize(long bytes) =>
        bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.0} KB"
        : $"{bytes / (1024.0 * 1024.0):0.0} MB";
}
