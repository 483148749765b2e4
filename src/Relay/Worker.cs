/*
 * ExecuteAsync decides from the configured profiles and the AblyKey whether to connect, then
 * rewrites the relay status every 5 seconds until stopped, closing Ably and remote support on the
 * way out. Connect creates one Ably client and subscribes each profile's channel; the first
 * Connected state starts OnConnectedAsync once, which syncs each device and then opens remote
 * support. Each message is recorded and handled on a thread-pool task chosen by its name.
 * _channels, _lastMessage and _live are shared between these tasks and callbacks and are guarded
 * by _gate.
 */
using System.Text.Json.Nodes;
using IO.Ably;
using IO.Ably.Realtime;
using Message = IO.Ably.Message;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorlaRo;

/// <summary>
/// The relay: listens on each configured device's Ably channel (and on the remote support channel) and handles the
/// dashboard's messages: activateDevice, cameraFrame, cameraLive and settings. Keeps <see cref="RelayStatus"/> current.
/// </summary>
public sealed class Worker : BackgroundService
{
    /// <summary>
    /// The pause between frames during a live view.
    /// </summary>
    private static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(1);
    private readonly ILogger<Worker> _logger;
    private readonly IConfiguration _configuration;
    private readonly RemoteSupport _remoteSupport;
    private readonly object _gate = new();
    private readonly List<IRealtimeChannel> _channels = [];
    /// <summary>
    /// Channel name to the time of its last message, copied into every status write.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastMessage = new();
    /// <summary>
    /// The running live view's cancellation source per device index, so a newer cameraLive can
    /// cancel the older one.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _live = new();
    private AblyRealtime? _realtime;
    private string _state = "Initialized";
    private string _detail = "";
    /// <summary>
    /// Keeps the post-connect work to the first Connected state, so reconnects do not repeat it.
    /// </summary>
    private bool _started;

    public Worker(ILogger<Worker> logger, IConfiguration configuration, RemoteSupport remoteSupport)
    {
        _logger = logger;
        _configuration = configuration;
        _remoteSupport = remoteSupport;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This profile list is fixed for the run; a Device ID that activation changes later is
        // subscribed in ActivateAsync.
        var profiles = Profiles.Load(ConfigStore.Load()).Where(p => p.IsConfigured).ToList();
        var key = _configuration["AblyKey"] ?? "";
        // When there is nothing to connect, the status loop below still runs, so the status file
        // reports why.
        if (profiles.Count == 0)
            Stay("No DeviceId", "No device has a Device ID: nothing to listen on.");
        else if (string.IsNullOrWhiteSpace(key))
            Stay("Failed", "No AblyKey is set in appsettings.json.");
        else
            Connect(key, profiles, stoppingToken);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                WriteStatus();
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The finally block runs on stop as well, so the last status written records the state
            // after the connection closed.
            _realtime?.Close();
            _remoteSupport.Close();
            WriteStatus();
            _logger.LogInformation("Relay stopped ({State}).", _state);
        }
    }

    private void Stay(string state, string detail)
    {
        _state = state;
        _detail = detail;
        _logger.LogWarning("Relay not connecting: {Detail}", detail);
    }

    private void Connect(string key, List<DeviceProfile> profiles, CancellationToken token)
    {
        // The client ID is the first configured profile's Device ID.
        var options = new ClientOptions { Key = key, ClientId = profiles[0].DeviceId, LogHandler = new AblyLogSink(_logger) };
        var endpoint = _configuration["AblyEndpoint"];
        if (!string.IsNullOrWhiteSpace(endpoint) && Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            options.RealtimeHost = options.RestHost = uri.Host;
            options.Port = options.TlsPort = uri.Port;
            options.Tls = uri.Scheme != "http";
        }

        _realtime = new AblyRealtime(options);
        _realtime.Connection.On(change =>
        {
            _state = change.Current.ToString();
            _detail = change.Reason?.Message ?? "";
            _logger.LogInformation("Ably connection {Previous} -> {Current}. {Reason}", change.Previous, change.Current, _detail);
            WriteStatus();
            // Later Connected states after a drop skip this, because _started stays true.
            if (change.Current == ConnectionState.Connected && !_started)
            {
                _started = true;
                _ = Task.Run(() => OnConnectedAsync(profiles, token));
            }
        });
        // Channels are subscribed right after the client is created, without waiting for
        // Connected.
        foreach (var profile in profiles) Subscribe(profile.Channel, profile.Index, token);
    }

    private void Subscribe(string name, int index, CancellationToken token)
    {
        var channel = _realtime!.Channels.Get(name);
        channel.On(change =>
        {
            _logger.LogInformation("Channel {Channel}: {Current}.", name, change.Current);
            WriteStatus();
        });
        channel.Subscribe(message => OnMessage(name, index, message, token));
        // Added under _gate because WriteStatus enumerates the list from other threads.
        lock (_gate) _channels.Add(channel);
        _logger.LogInformation("Subscribed to {Channel} for Device {Index}.", name, index);
    }

    // Pushes each device's settings, pulls each activated device's row, and opens remote support on Device 1.
    private async Task OnConnectedAsync(List<DeviceProfile> profiles, CancellationToken token)
    {
        foreach (var p in profiles)
        {
            // The profile is read fresh from the config instead of the startup copy, and again
            // after the push, so the activation check reflects the config as it stands then.
            var profile = Profiles.Get(p.Index);
            var push = await RelayApi.PostDeviceRelayAsync(profile, token);
            _logger.LogInformation("{Name}: deviceRelay: {Summary} {Settings}", profile.Name, push.Summary, push.SettingsSummary);
            // A failed push is an Error entry; a successful one reaches the activity log only when
            // it changed settings.
            if (!push.Success) ActivityLog.Append(RelayEventKind.Error, profile.Channel, $"{profile.Name}: deviceRelay failed: {push.Summary}");
            else if (push.SettingsChanged) ActivityLog.Append(RelayEventKind.Config, profile.Channel, push.SettingsSummary);

            profile = Profiles.Get(p.Index);
            if (!profile.IsActivated) continue;
            var pull = await ConfigSync.PullRowAsync(profile, token);
            _logger.LogInformation("{Name}: pull: {Summary}", profile.Name, pull);
            ActivityLog.Append(RelayEventKind.Config, profile.Channel, pull);
        }

        // Remote support needs Device 1 among the configured profiles and activated at this
        // moment, and is skipped once the relay is stopping.
        if (profiles.Any(p => p.IsPrimary) && Profiles.Get(1).IsActivated && !token.IsCancellationRequested)
        {
            Subscribe(_remoteSupport.Open(), 1, token);
            _logger.LogInformation("Remote support open on {Channel}.", _remoteSupport.Channel);
        }
    }

    private void OnMessage(string channel, int index, Message message, CancellationToken token)
    {
        // Every message is recorded as Received before its data is parsed, including names no
        // handler knows.
        ActivityLog.Append(RelayEventKind.Received, channel, $"Device {index}: {message.Name}");
        lock (_gate) _lastMessage[channel] = DateTimeOffset.Now;
        WriteStatus();

        JsonObject? data = null;
        // Data that is absent, not JSON or not an object leaves data null, and the handlers then
        // use defaults: an empty pairing ID or 30 seconds.
        try { data = JsonNode.Parse(message.Data?.ToString() ?? "") as JsonObject; }
        catch (System.Text.Json.JsonException) { }

        // Handling runs off the Ably callback, so a slow capture or API call does not hold it; any
        // failure other than the relay's own cancellation is logged and recorded as Failed.
        _ = Task.Run(async () =>
        {
            try
            {
                switch (message.Name)
                {
                    case "activateDevice": await ActivateAsync(channel, index, data?["pairing_id"]?.ToString() ?? "", token); break;
                    case "cameraFrame": await FrameAsync(channel, index, token); break;
                    case "cameraLive": await LiveAsync(channel, index, int.TryParse(data?["seconds"]?.ToString(), out var s) ? s : 30, token); break;
                    // A settings message pulls the device's row again and records the summary.
                    case "settings":
                        var summary = await ConfigSync.PullRowAsync(Profiles.Get(index), token);
                        ActivityLog.Append(RelayEventKind.Config, channel, summary);
                        break;
                    default:
                        ActivityLog.Append(RelayEventKind.Status, channel, $"Device {index}: {message.Name} ignored.");
                        break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Handling {Name} on {Channel} failed.", message.Name, channel);
                ActivityLog.Append(RelayEventKind.Failed, channel, $"Device {index}: {message.Name} failed: {ex.Message}");
            }
        });
    }

    private async Task ActivateAsync(string channel, int index, string pairingId, CancellationToken token)
    {
        // A failed activation is recorded as Failed and nothing is pulled.
        var result = await DeviceActivation.RemoteActivateAsync(Profiles.Get(index), pairingId, token);
        _logger.LogInformation("activateDevice: {Summary}", result.Summary);
        if (!result.Success)
        {
            ActivityLog.Append(RelayEventKind.Failed, channel, result.Summary);
            return;
        }
        var profile = Profiles.Get(index);
        // A changed Device ID gives the profile a new channel name, which is subscribed here under
        // the same device index.
        if (result.DeviceIdChanged) Subscribe(profile.Channel, index, token);
        ActivityLog.Append(RelayEventKind.Status, channel, await ConfigSync.PullRowAsync(profile, token));
    }

    // One capture of the device's camera, uploaded; the heartbeat reports the outcome.
    private async Task<bool> FrameAsync(string channel, int index, CancellationToken token, bool quiet = false)
    {
        var profile = Profiles.Get(index);
        var capture = await CameraCapture.CaptureAsync(profile.CaptureName, profile.CameraUrl, token);
        // The upload is skipped when the capture failed; a null upload then tells the two failure
        // causes apart below.
        var upload = capture.Success ? await RelayApi.UploadCaptureAsync(profile, token) : null;
        // Once the relay is stopping, neither a success nor a failure is recorded.
        token.ThrowIfCancellationRequested();
        if (upload?.Success == true)
        {
            LanteNiaApi.NoteImage(profile, null, "uploaded");
            _logger.LogInformation("{Name}: {Capture}; {Upload}", profile.Name, capture.Summary, upload.Summary);
            // quiet, set by the live view, suppresses the per-frame success entry; failures are
            // always recorded.
            if (!quiet) ActivityLog.Append(RelayEventKind.Uploaded, channel, $"{profile.Name}: {capture.Summary}. {upload.Summary}");
            return true;
        }

        // A failed capture gives "camera capture failed: " plus the capture error, a failed upload
        // gives "upload failed: " plus its summary.
        var why = upload == null ? "camera capture failed: " + capture.Error : "upload failed: " + upload.Summary;
        LanteNiaApi.NoteImage(profile, null, "failed");
        _logger.LogWarning("{Name}: {Why}", profile.Name, why);
        ActivityLog.Append(RelayEventKind.Failed, channel, $"{profile.Name}: {why}");
        return false;
    }

    // Frames again and again (one a second) for the given seconds; a newer cameraLive for the device replaces this one.
    private async Task LiveAsync(string channel, int index, int seconds, CancellationToken token)
    {
        // This source cancels itself after the requested seconds; with 30 the loop ends at its
        // first check after 30 seconds.
        using var run = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        lock (_gate)
        {
            // Cancelling the previous source makes the older loop stop at its next check.
            if (_live.TryGetValue(index, out var previous)) previous.Cancel();
            _live[index] = run;
        }
        var frames = 0;
        // The loop also ends at the first failed frame, so frames counts only uploaded ones.
        while (!run.IsCancellationRequested && await FrameAsync(channel, index, token, quiet: true))
        {
            frames++;
            await Task.Delay(LiveInterval, token);
        }
        // Removes only this run's own entry, so a newer live view that replaced it stays
        // registered.
        lock (_gate) if (_live.TryGetValue(index, out var current) && current == run) _live.Remove(index);
        // The summary is written whether the run timed out, was replaced or hit a failed frame;
        // stopping the relay throws past it instead.
        ActivityLog.Append(RelayEventKind.Uploaded, channel, $"Device {index}: live view ended, {frames} frames uploaded.");
    }

    private void WriteStatus()
    {
        lock (_gate)
        {
            try
            {
                new RelayStatus
                {
                    // Built under _gate so the channel list and message times form one snapshot;
                    // each channel's state is read at the moment of writing.
                    Channel = string.Join(",", _channels.Select(c => c.Name)),
                    AblyState = _state,
                    ChannelStates = _channels.ToDictionary(c => c.Name, c => c.State.ToString()),
                    LastMessageByChannel = new Dictionary<string, DateTimeOffset>(_lastMessage),
                    Detail = _detail,
                }.Write();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A write blocked by the file system is only logged; the next tick or event writes
                // the status again.
                _logger.LogWarning("Could not write the relay status: {Message}", ex.Message);
            }
        }
    }
}
