/*
 * A loop that wakes every second and sends a heartbeat round when the 60-second deadline has
 * passed or the remote support code differs from the one last sent, passing that code along. Each
 * result is logged; for activated profiles only a change between success and failure reaches the
 * activity log.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorlaRo;

/// <summary>
/// Sends each configured device's heartbeat when the relay starts and every 60 s after, and at once when the remote
/// support code changes, so the dashboard learns it. The activity log hears only when a heartbeat starts failing or
/// works again.
/// </summary>
public sealed class HeartbeatService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    private readonly ILogger<HeartbeatService> _logger;
    private readonly RemoteSupport _remoteSupport;

    public HeartbeatService(ILogger<HeartbeatService> logger, RemoteSupport remoteSupport)
    {
        _logger = logger;
        _remoteSupport = remoteSupport;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Last known heartbeat success per device index; an index has no entry until its first
        // activated heartbeat.
        var working = new Dictionary<int, bool>();
        // MinValue makes the first pass send at once.
        var next = DateTimeOffset.MinValue;
        string? sentCode = null;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var code = _remoteSupport.Code;
                // Opening or closing remote support changes the code, so either one triggers an
                // immediate round and also restarts the 60-second deadline.
                if (DateTimeOffset.Now >= next || code != sentCode)
                {
                    next = DateTimeOffset.Now + Interval;
                    sentCode = code;
                    foreach (var profile in Profiles.Load(ConfigStore.Load()).Where(p => p.IsConfigured))
                    {
                        var result = await LanteNiaApi.SendHeartbeatAsync(profile, code!, stoppingToken);
                        _logger.LogInformation("{Name} heartbeat: {Summary}", profile.Name, result.Summary);
                        if (!profile.IsActivated) continue;
                        // With no earlier entry only a failure is logged and a first success stays
                        // silent; after that only a flip is logged. Results true, true, false give
                        // one "failing" entry.
                        if (working.TryGetValue(profile.Index, out var was) ? was != result.Success : !result.Success)
                            ActivityLog.Append(result.Success ? RelayEventKind.Status : RelayEventKind.Error, profile.Channel,
                                $"{profile.Name}: heartbeat {(result.Success ? "works again" : "failing")}: {result.Summary}");
                        working[profile.Index] = result.Success;
                    }
                }
                // The one-second tick bounds how late a code change is noticed; cancelling the
                // delay ends the loop through OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
