using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace NorlaRo;

/// <summary>
/// Tray icon and menu for the relay. It polls every 5 seconds to keep the relay alive, refresh the
/// tooltip and badge, and balloon on relay failures.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly Icon _baseIcon;
    private readonly System.Windows.Forms.Timer _statusTimer = new();
    private FileSystemWatcher? _logWatcher;
    /// <summary>
    /// LastViewed from tray.json decides which activity events count as unread for the badge.
    /// </summary>
    private readonly TrayState _state = TrayState.Load();
    private BadgedIcon? _currentIcon;
    private SettingsForm? _settings;
    /// <summary>
    /// Stays default until the first RefreshTooltip, so the first poll never balloons a Stopped
    /// state.
    /// </summary>
    private RelayState _lastState;
    private DateTimeOffset _lastFailureSeen = DateTimeOffset.MinValue;
    private int _unread;
    private bool _deferredLogged;
    private bool _startFailureNotified;

    public TrayApplicationContext(bool openSettings = false)
    {
        // Create the config and its template up front so the menu always has something to open.
        ConfigStore.EnsureExists();

        _baseIcon = AppIcon.LoadForTray();
        _icon = new NotifyIcon
        {
            Icon = _baseIcon,
            Visible = true,
            Text = "LanteNia Relay"
        };
        _icon.ContextMenuStrip = BuildMenu();
        // Reading Handle creates the menu's window handle now, so BeginInvoke from the watcher
        // thread can marshal onto the UI thread.
        _ = _icon.ContextMenuStrip.Handle; // the log watcher's BeginInvoke needs it before the menu is first shown
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowSettings(TabTarget.Settings);
        };
        _icon.DoubleClick += (_, _) => ShowSettings(TabTarget.Settings);

        // A recorded relay failure opens Activity, so the reason is one click away.
        _icon.BalloonTipClicked += (_, _) => ShowSettings(TabTarget.Activity);

        StartLogWatcher();

        var initial = RelayControl.GetState();
        FileLoggerProvider.Append(
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} INF Tray | " +
            $"Tray started. Relay: {RelayControl.Describe(initial)}. " +
            $"Config: {ConfigStore.FilePath}");
        // Runs once before the first timer tick, so the relay does not wait five seconds to start.
        EnsureRelayRunning();

        if (openSettings)
        {
            // Timer ticks need a running message loop, so Settings opens only after the loop is
            // pumping.
            var once = new System.Windows.Forms.Timer { Interval = 400 };
            once.Tick += (_, _) =>
            {
                once.Stop();
                once.Dispose();
                ShowSettings(TabTarget.Settings);
            };
            once.Start();
        }

        _statusTimer.Interval = 5000;
        _statusTimer.Tick += (_, _) =>
        {
            RefreshTooltip();
            RefreshBadge();
            // Each poll retries startup, so a dead or stale owner is taken over within about one
            // interval.
            EnsureRelayRunning();
        };
        _statusTimer.Start();
        // Existing failures predate this session: do not re-announce them at every launch.
        _lastFailureSeen = DateTimeOffset.Now;

        RefreshTooltip();
        RefreshBadge();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Settings...", null, (_, _) => ShowSettings(TabTarget.Settings))
        {
            Font = new Font(menu.Font, FontStyle.Bold)
        });
        menu.Items.Add("Recent activity...", null, (_, _) => ShowSettings(TabTarget.Activity));
        menu.Items.Add(new ToolStripSeparator());

        var relay = new ToolStripMenuItem("Relay");
        relay.DropDownItems.Add("Start", null, (_, _) => Control(RelayControl.Start, RelayState.Connected));
        relay.DropDownItems.Add("Stop", null, (_, _) => Control(RelayControl.Stop, RelayState.Stopped));
        relay.DropDownItems.Add("Restart", null, (_, _) => Control(RelayControl.Restart, RelayState.Connected));
        menu.Items.Add(relay);

        menu.Items.Add("Open log file", null, (_, _) => OpenLogFile());
        menu.Items.Add("Open config folder", null, (_, _) => OpenConfigFolder());
        menu.Items.Add("View event log", null, (_, _) => OpenEventViewer());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitTray());
        return menu;
    }

    /// <summary>
    /// Keep the relay alive. When no other process is connected, the TRAY starts the relay in
    /// its own process. One relay must still win: if another process already reports a live
    /// connection, this one only watches. If the winner dies, the next status check finds a
    /// stale owner and takes over.
    /// </summary>
    private void EnsureRelayRunning()
    {
        if (EmbeddedRelay.IsRunning) return;

        var running = RelayStatus.Read();
        // Only a live owner in another process causes deferral. A live status carrying this
        // process's own PID, with no embedded relay running, is taken over.
        if (running is not null && running.IsLive && running.OwnerPid != Environment.ProcessId)
        {
            if (!_deferredLogged)
            {
                FileLoggerProvider.Append(
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} INF Tray | " +
                    $"Another process (PID {running.OwnerPid}) is connected on {running.Channel}; deferring.");
                // Logged once per stretch of deferral. The reset below lets the next stretch log
                // again.
                _deferredLogged = true;
            }
            return;
        }

        _deferredLogged = false;
        // Here running is either not live or owned by this process; IsStale picks between a relay
        // that is still answering and one that went silent.
        var reason = running switch
        {
            null => "nothing was connected",
            { IsStale: false } => $"the previous relay was in state '{running.AblyState}'",
            _ => $"the previous relay stopped responding {(int)running.Age.TotalSeconds}s ago"
        };

        FileLoggerProvider.Append(
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} INF Tray | " +
            $"Taking over the relay because {reason}.");

        if (EmbeddedRelay.Start())
        {
            FileLoggerProvider.Append(
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} INF Tray | " +
                "Relay started inside this process.");
            return;
        }

        FileLoggerProvider.Append(
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} ERR Tray | " +
            $"Could not start the relay: {EmbeddedRelay.Reason}");
        if (!_startFailureNotified)
        {
            _startFailureNotified = true; // once, not every five seconds
            _icon.ShowBalloonTip(6000, "LanteNia Relay", "Could not start the relay: " + EmbeddedRelay.Reason,
                ToolTipIcon.Error);
        }
    }

    private void StartLogWatcher()
    {
        try
        {
            Directory.CreateDirectory(ConfigStore.Directory);
            // Watches only the activity log's file name in the config directory; a missing
            // directory is created first.
            _logWatcher = new FileSystemWatcher(ConfigStore.Directory)
            {
                Filter = Path.GetFileName(ActivityLog.FilePath),
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            FileSystemEventHandler handler = (_, _) =>
            {
                // Watcher events arrive off the UI thread. BeginInvoke throws if the menu handle
                // is not created or already disposed, which is swallowed.
                try { _icon.ContextMenuStrip?.BeginInvoke(OnActivityChanged); }
                catch { /* the menu may not be ready yet */ }
            };
            _logWatcher.Changed += handler;
            _logWatcher.Created += handler;
        }
        catch
        {
            // Activity is a convenience: the tray still works without a watcher.
        }
    }

    private void OnActivityChanged()
    {
        RefreshBadge();
        NotifyOnFailures();
    }

    /// <summary>Redraw the badge from the events the user has not seen yet.</summary>
    private void RefreshBadge()
    {
        int unread;
        try { unread = ActivityLog.CountSince(_state.LastViewed); }
        catch { return; }
        // No redraw when the count is unchanged, so the five-second poll does not build a new icon
        // every time.
        if (unread == _unread) return;
        _unread = unread;

        // The new icon is assigned before the old one is disposed, so the NotifyIcon never shows a
        // disposed icon.
        var badged = BadgedIcon.Create(_baseIcon, unread);
        _icon.Icon = badged.Icon;
        _currentIcon?.Dispose();
        _currentIcon = badged;
    }

    /// <summary>
    /// Balloon a relay failure that happened while the tray was running. The relay works
    /// without the tray too; balloons are a convenience and never an authority.
    /// </summary>
    private void NotifyOnFailures()
    {
        try
        {
            // Only the last 20 entries are examined. A larger burst is counted as at most 20
            // failures.
            var newFailures = ActivityLog.ReadRecent(20)
                .Where(e => e.Kind == RelayEventKind.Failed && e.Timestamp > _lastFailureSeen)
                .ToList();
            if (newFailures.Count == 0) return;

            // Advancing to the newest timestamp balloons each failure only once.
            _lastFailureSeen = newFailures.Max(e => e.Timestamp);
            var latest = newFailures[0];
            var body = newFailures.Count == 1
                ? latest.Detail
                : $"{newFailures.Count} relay failures. Open Recent activity for details.";
            _icon.ShowBalloonTip(6000, "LanteNia Relay - relay failed", body, ToolTipIcon.Error);
        }
        catch { /* balloons are best-effort */ }
    }

    /// <summary>
    /// Open, bring forward, or switch the single Settings window.
    /// Opening is an acknowledgement, so the badge clears here.
    /// </summary>
    private void ShowSettings(TabTarget target = TabTarget.Settings)
    {
        // Marking first makes the refresh below count zero unread and clear the badge.
        _state.MarkViewed();
        RefreshBadge();

        if (_settings is { IsDisposed: false })
        {
            if (_settings.WindowState == FormWindowState.Minimized)
                _settings.WindowState = FormWindowState.Normal;
            _settings.SelectTab(target);
            _settings.Activate();
            _settings.BringToFront();
            return;
        }

        _settings = new SettingsForm();
        _settings.FormClosed += (_, _) =>
        {
            // Cleared so the next ShowSettings creates a new form instead of touching a disposed
            // one.
            _settings = null;
            // Anything the relay did while the window was open has now been seen.
            _state.MarkViewed();
            RefreshBadge();
        };
        _settings.Show();
        _settings.SelectTab(target);
        _settings.Activate();
    }

    private void Control(Func<bool> action, RelayState expected)
    {
        if (!action())
        {
            _icon.ShowBalloonTip(4000, "LanteNia Relay",
                string.IsNullOrWhiteSpace(EmbeddedRelay.Reason)
                    ? "The relay could not be started."
                    : EmbeddedRelay.Reason,
                ToolTipIcon.Warning);
            return;
        }
        RelayControl.WaitForState(expected, 20);
        RefreshTooltip();
    }

    private static void OpenLogFile()
    {
        try
        {
            if (!File.Exists(FileLoggerProvider.FilePath))
            {
                MessageBox.Show($"No log file yet at:\n{FileLoggerProvider.FilePath}\n\n" +
                                "It appears once the relay has run.",
                    "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = FileLoggerProvider.FilePath, UseShellExecute = true });
        }
        catch { /* best effort */ }
    }

    private static void OpenConfigFolder()
    {
        try
        {
            ConfigStore.EnsureExists();
            // /select opens Explorer with the config file highlighted; EnsureExists just above
            // guarantees it is there.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{ConfigStore.FilePath}\"",
                UseShellExecute = true
            });
        }
        catch { /* best effort */ }
    }

    private static void OpenEventViewer()
    {
        try { Process.Start(new ProcessStartInfo { FileName = "eventvwr.msc", UseShellExecute = true }); }
        catch { /* best effort */ }
    }

    private void RefreshTooltip()
    {
        var state = RelayControl.GetState();
        var config = ConfigStore.Load();
        var deviceId = ConfigStore.GetString(config, "DeviceId");
        var channel = string.IsNullOrWhiteSpace(deviceId) ? "(no Device ID set)" : ConfigStore.ChannelFor(deviceId);
        var live = RelayStatus.Read();
        var ablyPart = live is null || live.IsStale ? channel : $"{live.AblyState} - {channel}";
        var tip = $"LanteNia Relay - {RelayControl.Describe(state)}\n{ablyPart}";

        // Keep the tooltip within NotifyIcon's text limit.
        _icon.Text = tip.Length <= 62 ? tip : tip[..62];

        // Balloon only on a transition to Stopped while the tray is running, not every poll.
        if (_lastState != default && state != _lastState && state == RelayState.Stopped)
        {
            _icon.ShowBalloonTip(4000, "LanteNia Relay", "The relay has stopped listening.", ToolTipIcon.Warning);
        }
        _lastState = state;
    }

    private void ExitTray()
    {
        _statusTimer.Stop();
        // The embedded relay is stopped before the icon goes away. ExitThread then ends the
        // message loop this context runs.
        EmbeddedRelay.Stop();
        _logWatcher?.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        _currentIcon?.Dispose();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _statusTimer.Dispose();
            _logWatcher?.Dispose();
            _icon.Dispose();
            _currentIcon?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Persisted tray preferences: when the user last opened Activity.
/// </summary>
public sealed class TrayState
{
    /// <summary>
    /// Per-user local application data, separate from the config directory.
    /// </summary>
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorlaRo");
    private static string FilePath => Path.Combine(Dir, "tray.json");

    /// <summary>When the user last opened the Activity tab.</summary>
    public DateTimeOffset LastViewed { get; set; } = DateTimeOffset.MinValue;

    public static TrayState Load()
    {
        try
        {
            // A missing file or a null deserialization gives LastViewed = MinValue, so every
            // logged event counts as unread.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<TrayState>(File.ReadAllText(FilePath)) ?? new TrayState();
        }
        catch { /* no record yet, or unreadable: start fresh */ }
        return new TrayState();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Errors are swallowed; losing the marker only makes older events count as unread
            // again.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { /* losing the marker only re-counts old events */ }
    }

    public void MarkViewed()
    {
        LastViewed = DateTimeOffset.Now;
        Save();
    }
}

/// <summary>Routes Ably's internal logging into the relay's sink.</summary>
internal sealed class AblyLogSink : IO.Ably.ILoggerSink
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public AblyLogSink(Microsoft.Extensions.Logging.ILogger logger) => _logger = logger;

    public void LogEvent(IO.Ably.LogLevel level, string message)
    {
        // Ably levels other than Warning and Error, including debug output, are all logged at
        // Information.
        if (level == IO.Ably.LogLevel.Warning) _logger.LogWarning("[ably] {Message}", message);
        else if (level == IO.Ably.LogLevel.Error) _logger.LogError("[ably] {Message}", message);
        else _logger.LogInformation("[ably] {Message}", message);
    }
}
