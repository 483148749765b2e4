/*
 * Builds the settings window: it edits two device profiles in the shared config, searches the
 * network for ONVIF cameras, shows the activity log and controls the one embedded relay. The
 * constructor lays out every tab and loads the config into the fields. It then starts two UI
 * timers: a two-second one refreshes relay status and, through RefreshStatus, reloads the config
 * when the file changed on disk and nothing is unsaved; a three-second one redraws the activity
 * log only while that tab is showing. Any edit sets _dirty. Save checks the IDs, re-reads the
 * file, merges each tab into its profile and writes it, then schedules settings pushes and offers
 * a reconnect. Loading, saving and the external-reload check all share _config, _configStamp and
 * _dirty, so the order of these steps matters.
 */
using System.Text.Json.Nodes;

namespace NorlaRo;

// Settings for the relay: up to two dashboard devices on this PC, each with its own camera.
//
// The form never deletes existing keys it doesn't own; it merges its fields into the
// existing config object and writes that back.
//
// Plain WinForms with explicit layout: no designer file.
public class SettingsForm : Form
{
    /// <summary>
    /// The order here matters. BuildShell creates the pages that BuildDeviceTab fills, and every
    /// DeviceTab must exist before LoadConfig writes into its controls. LoadConfig must run before
    /// the first RefreshActivity, because DeviceOf matches events against the profiles in _config.
    /// </summary>
    public SettingsForm()
    {
        Text = "LanteNia Relay - Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(700, 900);
        Font = new Font("Segoe UI", 9F);
        Icon = AppIcon.Load();

        BuildShell();
        for (var i = 0; i < 2; i++)
        {
            // Index is 1-based, so _devices[0] is Device 1, the primary that always counts as
            // enabled, and _devices[1] is Device 2. Save, ConnectSelected and the activity filter
            // all convert between array slot and Index with this offset of one.
            _devices[i] = new DeviceTab { Index = i + 1 };
            BuildDeviceTab(_devicePages[i], _devices[i]);
        }
        BuildSearchTab(_searchPage);
        BuildActivityTab(_activityPage);
        LoadConfig();
        RefreshActivity();

        // Status refresh: the process must be alive to ask it anything, so this is a
        // few-second tick while the window is open, not a background thing.
        _statusTimer.Interval = 2000;
        // Every tick also runs ReloadIfChangedExternally through RefreshStatus, so this timer is
        // what picks up config changes written elsewhere while the window is open.
        _statusTimer.Tick += (_, __) => RefreshStatus();
        _statusTimer.Start();

        _activityTimer.Interval = 3000;
        // A refresh re-reads and redraws the whole log, so a tick does nothing unless the Activity
        // tab is the one being shown.
        _activityTimer.Tick += (_, __) =>
        {
            if (ReferenceEquals(_tabs.SelectedTab, _activityPage)) RefreshActivity();
        };
        _activityTimer.Start();
        RefreshStatus();

        // A settings push reports its progress; show it if the activity tab is open.
        SettingsPush.Status += _pushStatus = msg =>
        {
            // The handler is kept in _pushStatus so OnFormClosing can unsubscribe it. BeginInvoke
            // hands the refresh to the window's UI thread, whatever thread raised the event. If
            // the window is disposed between the IsDisposed check and the call, BeginInvoke throws
            // and the catch drops it.
            if (IsDisposed) return;
            try
            {
                BeginInvoke(() =>
                {
                    if (ReferenceEquals(_tabs.SelectedTab, _activityPage)) RefreshActivity();
                });
            }
            catch { /* window closed */ }
        };
    }

    /// <summary>
    /// Any target other than Activity opens Device 1's tab. The explicit refresh covers the case
    /// where Activity is already selected, because then SelectedIndexChanged does not fire.
    /// </summary>
    public void SelectTab(TabTarget target)
    {
        _tabs.SelectedTab = target == TabTarget.Activity ? _activityPage : _devicePages[0];
        if (target == TabTarget.Activity) RefreshActivity();
    }

    private void BuildShell()
    {
        _tabs.SetBounds(8, 8, 684, 838);
        for (var i = 0; i < 2; i++)
        {
            _devicePages[i] = new TabPage($"Device {i + 1}") { AutoScroll = true };
            _tabs.TabPages.Add(_devicePages[i]);
        }
        _searchPage.AutoScroll = true;
        _tabs.TabPages.Add(_searchPage);
        _tabs.TabPages.Add(_activityPage);
        // Switching to the Activity tab redraws the log at once instead of waiting up to three
        // seconds for the activity timer.
        _tabs.SelectedIndexChanged += (_, __) =>
        {
            if (ReferenceEquals(_tabs.SelectedTab, _activityPage)) RefreshActivity();
        };
        Controls.Add(_tabs);

        // ClientSize is set in the constructor before this runs. With a 900-pixel client height
        // the buttons sit at y = 856, ten pixels below the tab control's bottom edge at 8 + 838 =
        // 846.
        var bottomY = ClientSize.Height - 44;

        var save = new Button();
        save.SetBounds(476, bottomY, 100, 28);
        save.Text = "Save";
        save.Click += (_, __) => Save();
        Controls.Add(save);

        var close = new Button();
        close.SetBounds(584, bottomY, 100, 28);
        close.Text = "Close";
        close.Click += (_, __) => Close();
        Controls.Add(close);

        // Enter clicks Save and Esc clicks Close. Close still goes through OnFormClosing, so
        // unsaved edits get the save prompt either way.
        AcceptButton = save;
        CancelButton = close;
    }

    // -- Device tab (one per dashboard listing) ------------------------------------------

    private void BuildDeviceTab(Control host, DeviceTab t)
    {
        // Layout runs on a single y cursor: each row adds its height plus a gap to y. A control
        // inserted here must also advance y, or it overlaps everything placed after it.
        var y = 14;
        AddSectionHeader(host, t.IsPrimary ? "This PC" : $"Camera device {t.Index}", ref y);

        var intro = new Label
        {
            AutoSize = false,
            ForeColor = Color.FromArgb(90, 90, 90),
            Font = new Font("Segoe UI", 8.5F),
            Text = t.IsPrimary
                ? "Device 1 is this computer: its dashboard listing shows the PC screen, remote support lands here, and it relays one camera."
                : "A second dashboard listing from this same PC for a second camera. It has its own Device ID, is activated on its own, " +
                  "and its listing shows the camera's picture. Leave it disabled if there is only one camera (no extra channel is opened).",
        };
        intro.SetBounds(16, y, 640, 32);
        host.Controls.Add(intro);
        y += 36;

        // Only Device 2 gets an Enable box. Device 1 is IsPrimary, which every check in this form
        // treats as enabled regardless of the box.
        if (!t.IsPrimary)
        {
            t.Enabled.SetBounds(16, y, 400, 22);
            t.Enabled.Text = $"Enable Device {t.Index}";
            // The box drives three things: the unsaved flag, whether the ID, URL, Test, preview
            // and Upload controls accept input, and the channel hint text.
            t.Enabled.CheckedChanged += (_, __) =>
            {
                _dirty = true;
                SetDeviceFieldsEnabled(t);
                UpdateChannelHint(t);
            };
            host.Controls.Add(t.Enabled);
            y += 28;
        }

        AddLabel(host, "Device ID", 16, y + 6);
        t.DeviceId.SetBounds(150, y, 490, 36);
        t.DeviceId.Font = new Font("Consolas", 18F, FontStyle.Bold);
        // IDs are forced to lower case as they are typed. Save's duplicate check also ignores
        // case, so two IDs differing only in case are rejected either way.
        t.DeviceId.CharacterCasing = CharacterCasing.Lower;
        // This also fires when PopulateFields assigns the stored ID, which is why PopulateFields
        // clears _dirty after filling every field.
        t.DeviceId.TextChanged += (_, __) =>
        {
            _dirty = true;
            UpdateChannelHint(t);
        };
        host.Controls.Add(t.DeviceId);
        y += 40;

        t.ChannelHint.SetBounds(150, y, 490, 16);
        t.ChannelHint.ForeColor = Color.FromArgb(90, 90, 90);
        t.ChannelHint.Font = new Font("Segoe UI", 8F);
        host.Controls.Add(t.ChannelHint);
        y += 22;

        t.ActivationHint.SetBounds(150, y, 490, 32);
        t.ActivationHint.ForeColor = Color.FromArgb(90, 90, 90);
        t.ActivationHint.Font = new Font("Segoe UI", 8.5F);
        host.Controls.Add(t.ActivationHint);
        y += 40;

        AddSectionHeader(host, "Camera", ref y);
        t.CameraNote.SetBounds(16, y, 640, 16);
        t.CameraNote.ForeColor = Color.FromArgb(90, 90, 90);
        t.CameraNote.Font = new Font("Segoe UI", 8F);
        // FindFfmpeg is checked once, while the tab is built, so this note does not change if
        // ffmpeg.exe appears while the window is open. TestCameraAsync checks again at click time.
        t.CameraNote.Text = CameraCapture.FindFfmpeg() is null
            ? "http:// and https:// supported. rtsp:// needs ffmpeg.exe beside NorlaRo.exe."
            : "http://, https:// and rtsp:// supported.";
        host.Controls.Add(t.CameraNote);
        y += 22;

        AddLabel(host, "Camera URL", 16, y + 3);
        t.CamUrl.SetBounds(150, y, 380, 23);
        t.CamUrl.TextChanged += (_, __) => _dirty = true;
        host.Controls.Add(t.CamUrl);

        t.CamTest.SetBounds(540, y - 1, 96, 26);
        t.CamTest.Text = "Test";
        t.CamTest.Click += async (_, __) => await TestCameraAsync(t);
        host.Controls.Add(t.CamTest);
        y += 36;

        AddPreviewCaption(host, "Latest capture (drop an image here to test uploading)", 16, y);
        y += 18;
        // CaptureName (device1 or device2) ties the preview to the capture file that
        // AcceptDroppedImage writes and UploadCaptureAsync reads. Drops and uploads on one tab
        // therefore never touch the other device's image.
        SetUpPreview(host, t.Preview, 16, y, 480, 270, t.CaptureName, t.PreviewInfo);
        y += 274;
        SetUpPreviewInfo(host, t.PreviewInfo, 16, y, 480);
        y += 42;

        t.UploadBtn.SetBounds(16, y, 120, 26);
        t.UploadBtn.Text = "Upload";
        t.UploadBtn.Click += async (_, __) => await UploadCaptureAsync(t);
        host.Controls.Add(t.UploadBtn);
        y += 40;

        AddSectionHeader(host, "Relay", ref y);
        AddLabel(host, "Relay", 16, y + 3);
        t.Status.SetBounds(150, y + 3, 480, 18);
        t.Status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        host.Controls.Add(t.Status);
        y += 22;

        AddLabel(host, "Server", 16, y + 3);
        t.Ably.SetBounds(150, y + 3, 480, 18);
        t.Ably.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        host.Controls.Add(t.Ably);
        y += 20;

        t.LastMsg.SetBounds(150, y + 3, 480, 16);
        t.LastMsg.ForeColor = Color.FromArgb(90, 90, 90);
        t.LastMsg.Font = new Font("Segoe UI", 8F);
        host.Controls.Add(t.LastMsg);
        y += 26;

        // All three buttons act on the one relay, not on this device alone. The second argument is
        // the state DoRelayAction waits for once the call succeeds.
        t.StartBtn.SetBounds(150, y, 100, 27);
        t.StartBtn.Text = "Start";
        t.StartBtn.Click += (_, __) => DoRelayAction(RelayControl.Start, RelayState.Connected);
        host.Controls.Add(t.StartBtn);

        t.StopBtn.SetBounds(255, y, 100, 27);
        t.StopBtn.Text = "Stop";
        t.StopBtn.Click += (_, __) => DoRelayAction(RelayControl.Stop, RelayState.Stopped);
        host.Controls.Add(t.StopBtn);

        t.RestartBtn.SetBounds(360, y, 100, 27);
        t.RestartBtn.Text = "Restart";
        t.RestartBtn.Click += (_, __) => DoRelayAction(RelayControl.Restart, RelayState.Connected);
        host.Controls.Add(t.RestartBtn);
        y += 34;

        var path = new Label
        {
            ForeColor = Color.FromArgb(110, 110, 110),
            Font = new Font("Segoe UI", 8F),
            Text = ConfigStore.FilePath,
        };
        path.SetBounds(16, y, 640, 16);
        host.Controls.Add(path);
    }

    // One device's worth of controls. Each tab edits exactly one profile.
    private sealed class DeviceTab
    {
        /// <summary>
        /// Everything else in the class derives from Index: for Index 2, Name is "Device 2",
        /// CaptureName is "device2" and IsPrimary is false.
        /// </summary>
        public int Index;
        public string Name => $"Device {Index}";
        public string CaptureName => $"device{Index}";
        public bool IsPrimary => Index == 1;

        // Snapshot taken when the fields are filled from config, so Save can tell
        // what the user changed and whether the relay has to reconnect.
        public string OrigDeviceId = "";
        public bool OrigEnabled;

        /// <summary>
        /// Each control is created along with its DeviceTab and only positioned and wired later by
        /// BuildDeviceTab. Being readonly, the same instance lasts the form's lifetime, which is
        /// what the event lambdas capture.
        /// </summary>
        public readonly CheckBox Enabled = new();
        public readonly TextBox DeviceId = new();
        public readonly Label ChannelHint = new();
        public readonly Label ActivationHint = new();
        public readonly TextBox CamUrl = new();
        public readonly Button CamTest = new();
        public readonly PictureBox Preview = new();
        public readonly Label PreviewInfo = new();
        public readonly Button UploadBtn = new();
        public readonly Label CameraNote = new();
        public readonly Label Status = new();
        public readonly Label Ably = new();
        public readonly Label LastMsg = new();
        public readonly Button StartBtn = new();
        public readonly Button StopBtn = new();
        public readonly Button RestartBtn = new();
    }

    private readonly TabControl _tabs = new();
    /// <summary>
    /// _devicePages and _devices are parallel arrays: slot i holds the page and the controls of
    /// Device i + 1.
    /// </summary>
    private readonly TabPage[] _devicePages = new TabPage[2];
    private readonly TabPage _activityPage = new("Activity");
    private readonly DeviceTab[] _devices = new DeviceTab[2];
    private readonly TabPage _searchPage = new("Search");
    private readonly TextBox _scanUser = new();
    private readonly TextBox _scanPass = new();
    private readonly Button _scanBtn = new();
    private readonly CheckBox _scanRangeOn = new();
    private readonly TextBox _scanRange = new();
    private readonly ListView _scanResults = new();
    private readonly Label _scanStatus = new();
    private readonly ComboBox _attachTo = new();
    private readonly Button _connectBtn = new();
    private readonly TextBox _scanLog = new();
    /// <summary>
    /// Rows in _scanResults are built in this list's order, so a selected row index is also an
    /// index into this list. The list is replaced wholesale at the start of each scan.
    /// </summary>
    private List<OnvifCamera> _discovered = [];
    /// <summary>
    /// Non-null exactly while ScanAsync runs. It serves both as the guard against a second scan and
    /// as the condition that keeps Connect disabled mid-scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// Holds the whole config document, including keys this form never edits. Save merges the
    /// profiles into it and writes all of it back.
    /// </summary>
    private JsonObject _config = new();
    /// <summary>
    /// Set by any edit and cleared only by a completed load or save. It blocks the external reload
    /// and drives the prompt on closing.
    /// </summary>
    private bool _dirty;
    private Action<string>? _pushStatus;

    private readonly TabControl _activityFilter = new();
    private readonly RichTextBox _activity = new();
    private readonly CheckBox _follow = new();
    private readonly Label _activityInfo = new();
    private readonly System.Windows.Forms.Timer _statusTimer = new();
    private readonly System.Windows.Forms.Timer _activityTimer = new();
    /// <summary>
    /// Last-write time of the config file as of this form's latest load or save.
    /// ReloadIfChangedExternally compares the file's current time against it.
    /// </summary>
    private DateTime _configStamp;

    /// <summary>
    /// Replaces _config with the file's contents, records the file's timestamp and refills every
    /// field. This discards any unsaved edits in the form.
    /// </summary>
    private void LoadConfig()
    {
        _config = ConfigStore.Load();
        _configStamp = LastWrite();
        PopulateFields();
    }

    /// <summary>
    /// Any failure to read the timestamp comes back as DateTime.MinValue. ReloadIfChangedExternally
    /// treats that value as unknown, never as a change.
    /// </summary>
    private static DateTime LastWrite()
    {
        try { return File.GetLastWriteTimeUtc(ConfigStore.FilePath); }
        catch { return DateTime.MinValue; }
    }

    // Something else may save the file while this window is open. The fields are only
    // filled on load, so without this the form would Save them back and undo the change.
    // Only safe when there's nothing unsaved here.
    private void ReloadIfChangedExternally()
    {
        // Reloading would overwrite whatever the user has typed. Any unsaved edit therefore
        // suspends the check until Save or a reload clears _dirty.
        if (_dirty) return;
        var now = LastWrite();
        if (now == _configStamp || now == DateTime.MinValue) return;
        // Reloading refills the fields and clears _dirty. The new stamp stops the same change from
        // being reloaded again on the next tick.
        LoadConfig();
    }

    /// <summary>
    /// Copies each profile into its tab and snapshots the stored ID and enabled state for Save to
    /// compare against.
    /// </summary>
    private void PopulateFields()
    {
        var profiles = Profiles.Load(_config);
        foreach (var tab in _devices)
        {
            // First throws if no profile has this index, so Profiles.Load must return a profile
            // for each of indexes 1 and 2.
            var p = profiles.First(x => x.Index == tab.Index);
            tab.Enabled.Checked = p.IsPrimary || p.Enabled;
            // A second device has no ID until one is typed or taken from the dashboard:
            // it gets its own activation row, so it never shares Device 1's ID.
            tab.DeviceId.Text = string.IsNullOrWhiteSpace(p.DeviceId) && !p.IsPrimary
                ? Profiles.SuggestedId(_config, tab.Index)
                : p.DeviceId;
            tab.CamUrl.Text = p.CameraUrl;

            // The snapshot keeps the stored ID, not the suggested one shown in the box. For a
            // Device 2 with no saved ID, OrigDeviceId is empty while the box holds the suggestion,
            // so the next Save counts that as a change to the device list.
            tab.OrigDeviceId = p.DeviceId;
            tab.OrigEnabled = p.IsPrimary || p.Enabled;
            SetDeviceFieldsEnabled(tab);
            UpdateChannelHint(tab);
            UpdateActivationHint(tab, p);
        }
        PrefillScanCredentials(profiles);
        // Assigning Text and Checked above fired the change handlers that set _dirty. Clearing it
        // here keeps a fresh load from looking like an edit.
        _dirty = false;
    }

    // The credentials belong to the camera, not to this PC, and the user should not have
    // to retype them every time they open Settings. A saved stream URL often carries them
    // in its userinfo part, so suggest those. Only fills the fields while they're empty,
    // so it never overwrites something the user typed.
    private void PrefillScanCredentials(List<DeviceProfile> profiles)
    {
        // One non-empty box is enough to leave both alone, so a typed username is never paired
        // with a password taken from a saved URL.
        if (!string.IsNullOrEmpty(_scanUser.Text) || !string.IsNullOrEmpty(_scanPass.Text)) return;

        foreach (var p in profiles)
        {
            if (string.IsNullOrWhiteSpace(p.CameraUrl)) continue;
            if (!Uri.TryCreate(p.CameraUrl, UriKind.Absolute, out var uri)) continue;
            if (string.IsNullOrEmpty(uri.UserInfo)) continue;

            // Splitting at the first colon only keeps colons inside the password: "user:pa:ss"
            // gives "user" and "pa:ss".
            var parts = uri.UserInfo.Split(':', 2);
            try
            {
                // Userinfo keeps its percent-escapes, so "p%40ss" is decoded to "p@ss". If
                // unescaping throws, the raw text is used instead.
                _scanUser.Text = Uri.UnescapeDataString(parts[0]);
                if (parts.Length > 1) _scanPass.Text = Uri.UnescapeDataString(parts[1]);
            }
            catch
            {
                _scanUser.Text = parts[0];
                if (parts.Length > 1) _scanPass.Text = parts[1];
            }
            // The first profile in the loaded list that carries credentials wins, and later
            // profiles are not looked at.
            return;
        }

        // Nothing to copy from: the factory default account saves everyone retyping
        // "admin" for Hikvision-style cameras.
        if (string.IsNullOrEmpty(_scanUser.Text)) _scanUser.Text = "admin";
    }

    /// <summary>
    /// Passed to the discovery calls as their log callback. BeginInvoke queues the append on the UI
    /// thread. The disposed check runs again there, because the window can close between queuing
    /// and running.
    /// </summary>
    private void AppendScanLog(string line)
    {
        if (IsDisposed) return;
        try
        {
            BeginInvoke(() =>
            {
                if (_scanLog.IsDisposed) return;
                _scanLog.AppendText(line + Environment.NewLine);
            });
        }
        catch { /* window closed mid-scan */ }
    }

    /// <summary>
    /// Runs multicast discovery, then an optional direct range probe, then asks each camera for its
    /// stream URL with the typed credentials. The list is re-rendered after each step, so results
    /// appear as they arrive.
    /// </summary>
    private async Task ScanAsync()
    {
        // A second click while a scan is running returns here. The Scan button is also disabled
        // just below.
        if (_scanCts is not null) return;
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        _scanBtn.Enabled = false;
        _connectBtn.Enabled = false;
        _scanResults.Items.Clear();
        _scanLog.Clear();
        _discovered = [];

        // The username is trimmed, but the password is passed exactly as typed, since leading or
        // trailing spaces could belong to it.
        var user = _scanUser.Text.Trim();
        var pass = _scanPass.Text;

        try
        {
            SetScanStatus("Probing the network for cameras...", Color.FromArgb(140, 90, 0));
            // Discovery listens for four seconds for replies. Each camera found keeps an empty
            // stream URL until EnrichAsync fills it.
            var found = await OnvifDiscovery.DiscoverAsync(TimeSpan.FromSeconds(4), AppendScanLog, ct);

            if (_scanRangeOn.Checked && !string.IsNullOrWhiteSpace(_scanRange.Text))
            {
                SetScanStatus("Probing the address range...", Color.FromArgb(140, 90, 0));
                foreach (var cam in await OnvifDiscovery.ProbeRangeAsync(_scanRange.Text.Trim(),
                             TimeSpan.FromMilliseconds(900), AppendScanLog, ct))
                {
                    // Cameras already found by discovery keep their entry. A range hit is added
                    // only when no entry has the same address, compared ignoring case.
                    if (!found.Any(c => string.Equals(c.Address, cam.Address, StringComparison.OrdinalIgnoreCase)))
                        found.Add(cam);
                }
            }

            _discovered = found;
            // Rendering before enrichment shows the addresses straight away, while the slower
            // per-camera queries are still to run.
            RenderScanResults();

            if (found.Count == 0)
            {
                SetScanStatus("No cameras answered.", Color.FromArgb(180, 40, 40));
                AppendScanLog("");
                AppendScanLog("Nothing replied. The usual reasons:");
                AppendScanLog("  - the cameras are on another subnet (tick the range box above)");
                AppendScanLog("  - Windows Firewall is dropping the replies");
                AppendScanLog("  - ONVIF is turned off in the camera's own settings");
                // This return still passes through the finally block, so the buttons are restored
                // and the token source is released.
                return;
            }

            SetScanStatus($"{found.Count} camera(s) found. Asking each for its stream URL...",
                Color.FromArgb(140, 90, 0));

            // Cameras are queried one at a time, and a cancellation stops before the next camera.
            // The list is redrawn after each one, so the stream column fills in progressively.
            foreach (var cam in found)
            {
                if (ct.IsCancellationRequested) break;
                await OnvifDiscovery.EnrichAsync(cam, user, pass, AppendScanLog, ct);
                RenderScanResults();
            }

            // The number of cameras with a stream URL, compared with the total, picks among full
            // success, partial success and none.
            var withStream = found.Count(c => !string.IsNullOrWhiteSpace(c.StreamUri));
            if (withStream == found.Count)
                SetScanStatus(
                    $"{found.Count} camera(s) found, all with a stream URL. " +
                    "Pick one, choose a device, then Connect.",
                    Color.FromArgb(20, 130, 60));
            else if (withStream > 0)
                SetScanStatus(
                    $"{found.Count} found, {withStream} with a stream URL. " +
                    "The rest need the right camera username and password.",
                    Color.FromArgb(140, 90, 0));
            else
                SetScanStatus(
                    $"{found.Count} camera(s) found, but none would give up a stream URL - " +
                    "check the camera username and password.",
                    Color.FromArgb(180, 40, 40));
        }
        catch (OperationCanceledException)
        {
            SetScanStatus("Scan stopped.", Color.FromArgb(120, 120, 120));
        }
        catch (Exception ex)
        {
            SetScanStatus("Scan failed: " + ex.Message, Color.FromArgb(180, 40, 40));
            AppendScanLog($"ERROR {ex}");
        }
        finally
        {
            _scanBtn.Enabled = true;
            RefreshConnectButton();
            // Disposing and nulling the token source is what lets the next Scan click start a new
            // scan.
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    private void SetScanStatus(string text, Color color)
    {
        _scanStatus.Text = text;
        _scanStatus.ForeColor = color;
    }

    private void RenderScanResults()
    {
        // Clearing the items drops the selection. The selected row's index is remembered and
        // reapplied after the rebuild, if it still fits.
        var selected = _scanResults.SelectedIndices.Count > 0 ? _scanResults.SelectedIndices[0] : -1;
        // BeginUpdate and EndUpdate hold off repainting until every row is added. The finally
        // makes painting resume even if building a row throws.
        _scanResults.BeginUpdate();
        try
        {
            _scanResults.Items.Clear();
            foreach (var cam in _discovered)
            {
                var item = new ListViewItem(cam.Address);
                item.SubItems.Add(cam.Describe());
                item.SubItems.Add(string.IsNullOrWhiteSpace(cam.StreamUri) ? "-" :
                    // Show the path, not a working URL - this field is a display column.
                    Redact(cam.StreamUri));
                // The last column reads "ready" when a stream URL is known. Otherwise it shows the
                // camera's detail cut to 40 characters, or "no stream URL" when there is no
                // detail.
                item.SubItems.Add(string.IsNullOrWhiteSpace(cam.StreamUri)
                    ? string.IsNullOrWhiteSpace(cam.Detail) ? "no stream URL" : Clip(cam.Detail, 40)
                    : "ready");
                if (string.IsNullOrWhiteSpace(cam.StreamUri))
                    item.ForeColor = Color.FromArgb(150, 90, 20);
                // Hovering shows the full detail when there is one, otherwise the camera's XAddr.
                item.ToolTipText = string.IsNullOrWhiteSpace(cam.Detail) ? cam.XAddr : cam.Detail;
                _scanResults.Items.Add(item);
            }
            if (selected >= 0 && selected < _scanResults.Items.Count)
                _scanResults.Items[selected].Selected = true;
        }
        finally
        {
            _scanResults.EndUpdate();
        }
        _scanResults.ShowItemToolTips = true;
        RefreshConnectButton();
    }

    // The URL's userinfo carries the camera password and has no business on screen.
    // Keeps the account name so it's still obvious which account was tried.
    private static string Redact(string url)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
            if (string.IsNullOrEmpty(uri.UserInfo)) return url;
            var account = uri.UserInfo.Split(':', 2)[0];
            return url.Replace(uri.UserInfo, account + ":****");
        }
        catch { return url; }
    }

    private void RefreshConnectButton()
    {
        var cam = SelectedCamera();
        // Connect needs three things: no scan in progress, a selected row, and a known stream URL
        // for that row's camera.
        _connectBtn.Enabled = _scanCts is null && cam is not null && !string.IsNullOrWhiteSpace(cam.StreamUri);
    }

    private OnvifCamera? SelectedCamera()
    {
        if (_scanResults.SelectedIndices.Count == 0) return null;
        var i = _scanResults.SelectedIndices[0];
        // The bounds check keeps a selection left over from an earlier list from indexing past
        // _discovered.
        return i >= 0 && i < _discovered.Count ? _discovered[i] : null;
    }

    /// <summary>
    /// Writes the chosen camera's stream URL into the target device's tab and saves at once, going
    /// through all of Save's checks.
    /// </summary>
    private void ConnectSelected()
    {
        var cam = SelectedCamera();
        if (cam is null) return;

        // Double-clicking a row reaches here even while Connect is disabled, so a camera without a
        // stream URL is turned away with a hint.
        if (string.IsNullOrWhiteSpace(cam.StreamUri))
        {
            MessageBox.Show(this,
                "No stream URL for " + cam.Address + " yet.\n\n" +
                (string.IsNullOrWhiteSpace(cam.Detail)
                    ? "Enter the camera's username and password and scan again."
                    : cam.Detail),
                "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The combo box items are "Device 1" and "Device 2" in order, so index 0 maps to
        // _devices[0]. No selection gives index -1, target 0 and an early return.
        var target = _attachTo.SelectedIndex + 1;
        if (target < 1 || target > _devices.Length) return;
        var tab = _devices[target - 1];

        var existing = tab.CamUrl.Text.Trim();
        // Confirmation is asked only when the tab already holds a different, non-empty URL. The
        // comparison is exact, so a URL differing only in case still asks.
        if (!string.IsNullOrWhiteSpace(existing) &&
            !string.Equals(existing, cam.StreamUri, StringComparison.Ordinal))
        {
            var go = MessageBox.Show(this,
                $"{tab.Name} already has a camera:\n\n{Redact(existing)}\n\nReplace it with:\n\n{Redact(cam.StreamUri)}",
                "LanteNia Relay", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;
        }

        tab.CamUrl.Text = cam.StreamUri;
        _dirty = true;
        _tabs.SelectedTab = _devicePages[target - 1];
        // With an empty channel, DeviceOf assigns this entry to no device, so it shows only under
        // the All filter.
        ActivityLog.Append(RelayEventKind.Status, "",
            $"{tab.Name}: camera attached from network search ({cam.Address}, {cam.Describe()}).");

        // If Save rejects the form, for example because Device 1 has no ID, the new URL stays in
        // the field with _dirty set.
        Save();
    }

    /// <summary>
    /// Builds the camera search tab with the same running y cursor as the device tabs. Its controls
    /// are form fields, so ScanAsync and ConnectSelected can reach them.
    /// </summary>
    private void BuildSearchTab(Control host)
    {
        var y = 16;
        AddSectionHeader(host, "Find cameras", ref y);

        var hint = new Label
        {
            Text =
                "Asks every camera on this network to identify itself, then asks each one for its own stream URL - " +
                "so there is no need to know whether it wants /cam/realmonitor, /Streaming/Channels/101 or something else.",
            ForeColor = Color.FromArgb(90, 90, 90),
            Font = new Font("Segoe UI", 8F),
        };
        hint.SetBounds(16, y, 630, 32);
        host.Controls.Add(hint);
        y += 38;

        AddLabel(host, "Username", 16, y + 3);
        _scanUser.SetBounds(150, y, 150, 23);
        host.Controls.Add(_scanUser);

        AddLabel(host, "Password", 320, y + 3);
        _scanPass.SetBounds(400, y, 150, 23);
        _scanPass.UseSystemPasswordChar = true;
        host.Controls.Add(_scanPass);

        _scanBtn.SetBounds(566, y - 1, 110, 26);
        _scanBtn.Text = "Scan";
        _scanBtn.Click += async (_, __) => await ScanAsync();
        host.Controls.Add(_scanBtn);
        y += 32;

        var credHint = new Label
        {
            Text = "Camera credentials, not dashboard ones. Leave blank to list cameras without their stream URLs.",
            ForeColor = Color.FromArgb(120, 120, 120), Font = new Font("Segoe UI", 8F),
        };
        credHint.SetBounds(150, y, 520, 16);
        host.Controls.Add(credHint);
        y += 24;

        _scanRangeOn.SetBounds(16, y, 290, 20);
        _scanRangeOn.Text = "Also probe an address range directly";
        // The range box accepts input only while its checkbox is ticked. ScanAsync also checks the
        // box before probing.
        _scanRangeOn.CheckedChanged += (_, __) => _scanRange.Enabled = _scanRangeOn.Checked;
        host.Controls.Add(_scanRangeOn);

        _scanRange.SetBounds(320, y - 1, 200, 23);
        // Prefilled with OnvifDiscovery's suggestion, so ticking the checkbox can be enough.
        _scanRange.Text = OnvifDiscovery.SuggestedRange();
        _scanRange.Enabled = false;
        host.Controls.Add(_scanRange);
        y += 26;
        var rangeHint = new Label
        {
            Text = "Needed when the cameras are on a different subnet than this PC. e.g. 192.168.127.0/24",
            ForeColor = Color.FromArgb(120, 120, 120), Font = new Font("Segoe UI", 8F),
        };
        rangeHint.SetBounds(320, y, 460, 16);
        host.Controls.Add(rangeHint);
        y += 26;

        _scanResults.SetBounds(16, y, 636, 250);
        _scanResults.View = View.Details;
        _scanResults.FullRowSelect = true;
        _scanResults.GridLines = true;
        _scanResults.MultiSelect = false;
        _scanResults.HideSelection = false;
        _scanResults.Columns.Add("Address", 110);
        _scanResults.Columns.Add("Camera", 180);
        _scanResults.Columns.Add("Stream URL", 230);
        _scanResults.Columns.Add("", 110);
        // Selection changes re-evaluate whether Connect can be used. Double-clicking a row does
        // the same as Connect.
        _scanResults.SelectedIndexChanged += (_, __) => RefreshConnectButton();
        _scanResults.DoubleClick += (_, __) => ConnectSelected();
        host.Controls.Add(_scanResults);
        y += 256;

        _scanStatus.SetBounds(16, y, 636, 18);
        _scanStatus.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        _scanStatus.Text = "Press Scan to look for cameras.";
        _scanStatus.ForeColor = Color.FromArgb(90, 90, 90);
        host.Controls.Add(_scanStatus);
        y += 26;

        AddLabel(host, "Attach to", 16, y + 4);
        for (var i = 1; i <= 2; i++) _attachTo.Items.Add($"Device {i}");
        _attachTo.SetBounds(150, y, 150, 23);
        _attachTo.DropDownStyle = ComboBoxStyle.DropDownList;
        _attachTo.SelectedIndex = 0;
        host.Controls.Add(_attachTo);

        _connectBtn.SetBounds(316, y - 1, 110, 26);
        _connectBtn.Text = "Connect";
        _connectBtn.Enabled = false;
        _connectBtn.Click += (_, __) => ConnectSelected();
        host.Controls.Add(_connectBtn);
        y += 32;

        var connectHint = new Label
        {
            Text = "Puts the selected camera's stream URL on that device's tab and saves it.",
            ForeColor = Color.FromArgb(120, 120, 120), Font = new Font("Segoe UI", 8F),
        };
        connectHint.SetBounds(150, y, 520, 16);
        host.Controls.Add(connectHint);
        y += 26;

        _scanLog.SetBounds(16, y, 636, 90);
        _scanLog.Multiline = true;
        _scanLog.ReadOnly = true;
        _scanLog.ScrollBars = ScrollBars.Vertical;
        _scanLog.BackColor = Color.FromArgb(248, 248, 248);
        _scanLog.Font = new Font("Consolas", 8F);
        host.Controls.Add(_scanLog);
    }

    /// <summary>
    /// Advances the caller's y by 26 through the ref parameter, so each section heading takes its
    /// own row.
    /// </summary>
    private void AddSectionHeader(Control host, string text, ref int y)
    {
        var label = new Label
        {
            Text = text, AutoSize = true,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 50),
        };
        label.SetBounds(16, y, 300, 20);
        host.Controls.Add(label);
        y += 26;
    }

    private void BuildActivityTab(Control host)
    {
        // This TabControl serves only as a row of filter tabs with empty pages. RefreshActivity
        // reads its SelectedIndex: 0 means All, 1 or 2 means that device.
        _activityFilter.SetBounds(8, 6, 660, 24);
        _activityFilter.TabPages.Add(new TabPage("All"));
        for (var i = 1; i <= 2; i++) _activityFilter.TabPages.Add(new TabPage($"Device {i}"));
        _activityFilter.SizeMode = TabSizeMode.Fixed;
        _activityFilter.ItemSize = new Size(100, 20);
        _activityFilter.SelectedIndexChanged += (_, __) => RefreshActivity();
        host.Controls.Add(_activityFilter);

        _activity.SetBounds(8, 34, 660, 714);
        _activity.ReadOnly = true;
        _activity.WordWrap = false;
        _activity.ScrollBars = RichTextBoxScrollBars.Both;
        _activity.BackColor = Color.FromArgb(30, 30, 30);
        _activity.ForeColor = Color.FromArgb(220, 220, 220);
        _activity.BorderStyle = BorderStyle.FixedSingle;
        _activity.Font = new Font("Consolas", 9F);
        _activity.DetectUrls = false;
        host.Controls.Add(_activity);

        var refresh = new Button();
        refresh.SetBounds(8, 756, 80, 26);
        refresh.Text = "Refresh";
        refresh.Click += (_, __) => RefreshActivity();
        host.Controls.Add(refresh);

        var clear = new Button();
        clear.SetBounds(94, 756, 80, 26);
        clear.Text = "Clear log";
        clear.Click += (_, __) => ClearActivity();
        host.Controls.Add(clear);

        var copy = new Button();
        copy.SetBounds(180, 756, 80, 26);
        copy.Text = "Copy all";
        // Nothing is copied when the log is empty. If another program holds the clipboard, SetText
        // throws and the error is ignored.
        copy.Click += (_, __) =>
        {
            if (_activity.TextLength == 0) return;
            try { Clipboard.SetText(_activity.Text); }
            catch { /* clipboard busy */ }
        };
        host.Controls.Add(copy);

        _follow.SetBounds(270, 760, 130, 20);
        _follow.Text = "Follow new events";
        // Following is on by default, so each refresh scrolls to the newest line at the bottom.
        _follow.Checked = true;
        host.Controls.Add(_follow);

        _activityInfo.SetBounds(8, 790, 660, 18);
        _activityInfo.ForeColor = Color.FromArgb(100, 100, 100);
        _activityInfo.Font = new Font("Segoe UI", 8F);
        host.Controls.Add(_activityInfo);
    }

    // Which device an event belongs to, by the Ably channel it named.
    private int DeviceOf(RelayEvent e)
    {
        // Events without a channel fall through to 0.
        if (!string.IsNullOrEmpty(e.Channel))
        {
            // Remote support carries no device id, only its assigned remote- channel.
            if (e.Channel.StartsWith("remote-", StringComparison.OrdinalIgnoreCase)) return 1;
            // Profiles are loaded from _config on each call, and RefreshActivity calls this once
            // per event. The first profile whose channel matches, ignoring case, gives the device
            // index.
            foreach (var p in Profiles.Load(_config))
                if (string.Equals(e.Channel, p.Channel, StringComparison.OrdinalIgnoreCase)) return p.Index;
        }

        // 0 means no device. Such events get no tag in the All view and are left out of both
        // device filters.
        return 0;
    }

    private void RefreshActivity()
    {
        var filter = _activityFilter.SelectedIndex; // 0 = All, otherwise the device index
        var events = ActivityLog.ReadRecent(ActivityLog.Keep);
        events.Reverse(); // oldest first, so the newest line lands at the bottom as in a terminal
        if (filter > 0) events = events.Where(e => DeviceOf(e) == filter).ToList();

        // Records the character at the top-left of the box before clearing, so the view can return
        // near the same place when not following.
        var keepTop = _activity.GetCharIndexFromPosition(new Point(2, 2));
        _activity.SuspendLayout();
        // Each refresh rebuilds the whole log from what ActivityLog returns, rather than appending
        // new lines.
        _activity.Clear();

        foreach (var e in events)
        {
            // The device tag appears only in the All view, since under a device filter every line
            // belongs to that device. An event on Device 2's channel shown under All reads "[D2]
            // ...".
            var device = filter == 0 ? DeviceOf(e) : 0;
            var tag = device > 0 ? $"[D{device}] " : "";
            var line = $"{e.Timestamp:yyyy-MM-dd HH:mm:ss}  {Label(e.Kind)}  {tag}{e.Detail}";
            var color = e.Kind switch
            {
                RelayEventKind.Failed => Color.FromArgb(255, 120, 110),
                RelayEventKind.Uploaded => Color.FromArgb(120, 215, 140),
                RelayEventKind.Status => Color.FromArgb(170, 170, 170),
                _ => Color.FromArgb(150, 195, 240),
            };
            AppendLine(line, color);
        }

        _activity.ResumeLayout();
        // Following wins over restoring the old position.
        if (_follow.Checked)
        {
            _activity.SelectionStart = _activity.TextLength;
            _activity.ScrollToCaret();
        }
        else if (keepTop > 0 && keepTop < _activity.TextLength)
        {
            // The old position is restored only when the remembered index still falls inside the
            // rebuilt text.
            _activity.SelectionStart = keepTop;
            _activity.ScrollToCaret();
        }

        // With a device filter and no matching events, the message names the device, e.g. "No
        // activity for Device 2 yet."
        _activityInfo.Text = events.Count == 0
            ? filter == 0 ? "No activity recorded yet." : $"No activity for Device {filter} yet."
            : $"{events.Count} events - newest at the bottom, last {ActivityLog.Keep} kept";
    }

    /// <summary>
    /// Every label is padded to eight characters, so the details line up in the monospace log font.
    /// </summary>
    private static string Label(RelayEventKind kind) => kind switch
    {
        RelayEventKind.Received => "RECEIVED",
        RelayEventKind.Uploaded => "UPLOADED",
        RelayEventKind.Failed => "FAILED  ",
        RelayEventKind.Status => "STATUS  ",
        _ => "?       ",
    };

    private void AppendLine(string text, Color color)
    {
        // Placing the caret at the end with an empty selection and setting its colour before
        // appending gives the new text that colour. Resetting afterwards keeps later text from
        // inheriting it.
        _activity.SelectionStart = _activity.TextLength;
        _activity.SelectionLength = 0;
        _activity.SelectionColor = color;
        _activity.AppendText(text + Environment.NewLine);
        _activity.SelectionColor = _activity.ForeColor;
    }

    private void ClearActivity()
    {
        // No is the default button, so pressing Enter does not wipe the log.
        var go = MessageBox.Show(this, "Clear the activity log?", "LanteNia Relay",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (go != DialogResult.Yes) return;
        ActivityLog.Clear();
        RefreshActivity();
    }

    /// <summary>
    /// Without a profile argument this reads the config file again rather than _config. That is how
    /// Save's call after writing shows the stored activation state.
    /// </summary>
    private void UpdateActivationHint(DeviceTab t, DeviceProfile? profile = null)
    {
        profile ??= Profiles.Load(ConfigStore.Load()).First(x => x.Index == t.Index);
        // A disabled Device 2 shows the steps to turn it on instead of any activation state.
        if (!t.IsPrimary && !t.Enabled.Checked)
        {
            t.ActivationHint.Text = "Off. Tick \"Enable\" above, save, then activate it from the dashboard.";
            t.ActivationHint.ForeColor = Color.FromArgb(120, 120, 120);
            return;
        }

        t.ActivationHint.Text = profile.IsActivated
            ? "Activated (device row " + profile.RowId + ")." +
              (t.IsPrimary ? " Remote support and the dashboard screenshot are on." : " Its listing shows this camera.")
            : "Not activated yet. In the dashboard, add/activate a device with this Device ID; it is picked up automatically.";
        t.ActivationHint.ForeColor =
            profile.IsActivated ? Color.FromArgb(20, 130, 60) : Color.FromArgb(150, 90, 20);
    }

    private void SetDeviceFieldsEnabled(DeviceTab t)
    {
        // Device 1 is always editable. The Enable box is not in this list, so it stays usable to
        // switch the fields back on, and the relay buttons are left to RefreshStatus.
        var on = t.IsPrimary || t.Enabled.Checked;
        foreach (Control c in new Control[] { t.DeviceId, t.CamUrl, t.CamTest, t.Preview, t.UploadBtn })
            c.Enabled = on;
    }

    private void UpdateChannelHint(DeviceTab t)
    {
        var id = t.DeviceId.Text.Trim();
        // Three cases in order: a disabled Device 2; an empty ID, with a message per device;
        // otherwise the channel that ConfigStore.ChannelFor derives from the trimmed ID.
        t.ChannelHint.Text = !t.IsPrimary && !t.Enabled.Checked
            ? "Not listening (disabled)"
            : string.IsNullOrEmpty(id)
                ? (t.IsPrimary
                    ? "Service will not start without a Device ID"
                    : "Enter a Device ID (e.g. the PC's ID with -" + t.Index + ")")
                : "Ably channel: " + ConfigStore.ChannelFor(id);
    }

    /// <summary>
    /// Each failed check returns before anything is written and leaves _dirty set, so a close that
    /// asked for a save stays open.
    /// </summary>
    private void Save()
    {
        // Device 1's ID is checked first on its own, so the warning can point straight at Device
        // 1's tab.
        var id = _devices[0].DeviceId.Text.Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            _tabs.SelectedTab = _devicePages[0];
            MessageBox.Show(this, "Device 1 needs a Device ID - the relay refuses to start without one.",
                "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Two enabled listings must not share an ID.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only enabled devices are checked, so a disabled Device 2 may keep a blank ID or the same
        // ID as Device 1. The set ignores case, so "Abc" and "abc" count as the same ID.
        foreach (var t in _devices)
        {
            var enabled = t.IsPrimary || t.Enabled.Checked;
            var idText = t.DeviceId.Text.Trim();
            if (enabled && string.IsNullOrWhiteSpace(idText))
            {
                _tabs.SelectedTab = _devicePages[t.Index - 1];
                MessageBox.Show(this, t.Name + " is enabled but has no Device ID.",
                    "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (enabled && !ids.Add(idText))
            {
                _tabs.SelectedTab = _devicePages[t.Index - 1];
                MessageBox.Show(this,
                    t.Name + " has the same Device ID as another device. Each listing needs its own.",
                    "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // Re-read right before merging, so a change made since the form opened isn't
        // overwritten with a stale copy.
        _config = ConfigStore.Load();
        var profiles = Profiles.Load(_config);

        var urlChanged = new List<int>();

        foreach (var t in _devices)
        {
            // Profiles come from the freshly read file, so values written elsewhere survive. Only
            // the ID, the enabled flag and the camera URL from the form replace theirs.
            var p = profiles.First(x => x.Index == t.Index);

            var newId = t.DeviceId.Text.Trim();
            // The ID is compared exactly with the stored one, and any change clears the profile's
            // RowId and CompanyId.
            if (!string.Equals(newId, p.DeviceId, StringComparison.Ordinal))
            {
                p.RowId = ""; // no longer the same server row
                p.CompanyId = "";
            }
            p.DeviceId = newId;

            // Device 1 is stored as enabled, since it has no Enable box.
            p.Enabled = t.IsPrimary || t.Enabled.Checked;

            var newUrl = t.CamUrl.Text.Trim();
            // Only activated profiles whose stored URL differs from the new one are queued for a
            // settings push. A new URL on a device that is not activated is just stored.
            if (!string.Equals(newUrl, p.CameraUrl, StringComparison.Ordinal) && p.IsActivated)
                urlChanged.Add(p.Index);
            p.CameraUrl = newUrl;
            // Each profile is written back into _config before the single write to disk below.
            Profiles.Write(_config, p);
        }

        // The old single-device layout's keys aren't a relay concern any more.
        _config.Remove("S3BucketName");
        _config.Remove("ConnectionToken");
        _config.Remove("Heartbeat");
        _config.Remove("ChannelName");
        _config.Remove("Camera2");

        // A failed write returns with _dirty still set, so OnFormClosing keeps the window open. No
        // pushes are scheduled for a file that was not written.
        if (!TryWrite()) return;

        foreach (var index in urlChanged)
            SettingsPush.Schedule(index);

        // Compared against the snapshot from the last load or save. A changed trimmed ID or
        // enabled state on either device means the relay's subscriptions no longer match the list.
        var subscriberChanged = _devices.Any(t =>
            !string.Equals(t.OrigDeviceId, t.DeviceId.Text.Trim(), StringComparison.Ordinal) ||
            t.OrigEnabled != (t.IsPrimary || t.Enabled.Checked));

        // Refreshing the snapshot means a second Save with no further edits does not offer a
        // reconnect again.
        foreach (var t in _devices)
        {
            t.OrigDeviceId = t.DeviceId.Text.Trim();
            t.OrigEnabled = t.IsPrimary || t.Enabled.Checked;
            UpdateActivationHint(t);
        }
        _dirty = false;

        // The reconnect is offered only while the relay is Connected. In any other state no prompt
        // is shown.
        if (subscriberChanged &&
            RelayControl.GetState() == RelayState.Connected)
        {
            var restart = MessageBox.Show(this,
                "The device list changed. The relay subscribes once when it connects, " +
                "so it has to reconnect before it listens on the new channels.\n\nReconnect now?",
                "LanteNia Relay", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (restart == DialogResult.Yes)
            {
                DoRelayAction(RelayControl.Restart, RelayState.Connected);
                // Returning skips the "Settings saved" box. The status labels refreshed by
                // DoRelayAction show the outcome instead.
                return;
            }
        }

        MessageBox.Show(this, "Settings saved.", "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private bool TryWrite()
    {
        try
        {
            ConfigStore.Save(_config);
            // Taking the stamp right after this write keeps ReloadIfChangedExternally from
            // treating this save as an outside change.
            _configStamp = LastWrite();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Permission errors get a message naming the file path, and any other exception shows
            // its own message. Both cases return false.
            MessageBox.Show(this,
                "Could not write to:\n" + ConfigStore.FilePath +
                "\n\nThe config folder's permissions may not allow editing.",
                "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save settings.\n\n" + ex.Message,
                "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Cuts to max characters and adds "...": Clip("abcdefgh", 4) returns "abcd...". Null or empty
    /// gives "".
    /// </summary>
    private static string Clip(string? value, int max) =>
        string.IsNullOrEmpty(value) ? "" : value.Length <= max ? value : value[..max] + "...";

    /// <summary>
    /// Captures one frame from this tab's URL, logs the outcome under the device's channel, and
    /// shows either the image or the error below the preview.
    /// </summary>
    private async Task TestCameraAsync(DeviceTab t)
    {
        var url = t.CamUrl.Text.Trim();
        var info = t.PreviewInfo;
        if (string.IsNullOrWhiteSpace(url))
        {
            info.Text = "No URL set for this camera.";
            info.ForeColor = Color.FromArgb(170, 90, 0);
            return;
        }
        // The scheme check ignores case and is made at click time, since an rtsp URL cannot be
        // captured without ffmpeg.exe.
        if (url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) && CameraCapture.FindFfmpeg() is null)
        {
            info.Text = "RTSP needs ffmpeg.exe - see the note above.";
            info.ForeColor = Color.FromArgb(180, 40, 40);
            return;
        }

        // The button is disabled during the capture, so a second click cannot start another one.
        // The finally restores it even if CaptureAsync throws, in which case the exception leaves
        // this method.
        t.CamTest.Enabled = false;
        t.CamTest.Text = "...";
        info.Text = "Contacting camera...";
        info.ForeColor = Color.FromArgb(90, 90, 90);

        CameraCaptureResult result;
        try { result = await CameraCapture.CaptureAsync(t.CaptureName, url); }
        finally
        {
            t.CamTest.Enabled = true;
            t.CamTest.Text = "Test";
        }

        // The entry is logged under the channel for the typed ID. The device filters pick it up
        // when that channel equals a saved profile's channel.
        ActivityLog.Append(result.Success ? RelayEventKind.Status : RelayEventKind.Failed,
            ConfigStore.ChannelFor(t.DeviceId.Text.Trim()), t.Name + ": camera test - " + result.Summary);
        if (result.Success) ShowPreview(result, t.Preview, info);
        else
        {
            info.Text = result.Error;
            info.ForeColor = Color.FromArgb(180, 40, 40);
        }
        if (ReferenceEquals(_tabs.SelectedTab, _activityPage)) RefreshActivity();
    }

    private static void ShowPreview(CameraCaptureResult result, PictureBox preview, Label info)
    {
        try
        {
            // Read the file into memory first, so the picture box doesn't keep the capture
            // file open. The stream stays open: the image reads from it while it is shown.
            var bytes = File.ReadAllBytes(result.FilePath);
            var ms = new MemoryStream(bytes);
            var img = Image.FromStream(ms);

            // The previous image is disposed before it is replaced, so the old bitmap's resources
            // are released at once.
            preview.Image?.Dispose();
            preview.Image = img;
            // Shows dimensions, file size and seconds taken on the first line, e.g. "640 x 480
            // <size>   1.2s", and the local capture time on the second.
            info.Text = $"{img.Width} x {img.Height}   {CameraCaptureResult.FormatSize(result.ByteCount)}   " +
                        $"{result.Elapsed.TotalSeconds:0.0}s\nCaptured {DateTime.Now:HH:mm:ss}";
            info.ForeColor = Color.FromArgb(20, 130, 60);
        }
        catch (Exception ex)
        {
            info.Text = "Captured, but could not display: " + ex.Message;
            info.ForeColor = Color.FromArgb(170, 90, 0);
        }
    }

    // Pushes this device's current capture to the dashboard, attributed to that device.
    private async Task UploadCaptureAsync(DeviceTab t)
    {
        // The profile comes from Profiles.Get, not from this tab's fields, so unsaved edits here
        // do not change what is uploaded.
        var profile = Profiles.Get(t.Index);
        var info = t.PreviewInfo;
        t.UploadBtn.Enabled = false;
        t.UploadBtn.Text = "...";
        info.Text = "Uploading...";
        info.ForeColor = Color.FromArgb(90, 90, 90);

        string message;
        bool ok = false;
        try
        {
            // This is the file AcceptDroppedImage writes for the same device, e.g. device2.jpg for
            // Device 2.
            var path = Path.Combine(CameraCapture.CaptureDirectory, t.CaptureName + ".jpg");
            // The checks run in order: a capture file must exist, then the profile must be
            // activated. Only then is the API called.
            if (!File.Exists(path)) message = "No capture yet - test the camera or drop an image on the preview.";
            else if (!profile.IsActivated) message = "Not activated yet - activate this device from the dashboard first.";
            else
            {
                var api = await RelayApi.UploadCaptureAsync(profile);
                ok = api.Success;
                message = api.Success ? api.Summary : api.Error ?? "Upload failed.";
            }
        }
        finally
        {
            t.UploadBtn.Enabled = true;
            t.UploadBtn.Text = "Upload";
        }

        // Success is logged as Uploaded. Anything else, including both precondition failures, is
        // logged as Failed.
        ActivityLog.Append(ok ? RelayEventKind.Uploaded : RelayEventKind.Failed, profile.Channel,
            profile.Name + ": upload - " + message);
        info.Text = message;
        info.ForeColor = ok ? Color.FromArgb(20, 130, 60) : Color.FromArgb(180, 40, 40);
        if (ReferenceEquals(_tabs.SelectedTab, _activityPage)) RefreshActivity();
    }

    // Only image files may be dropped on the preview box.
    private static bool LooksLikeImageDrop(DragEventArgs e)
    {
        // Only the first of several dropped files is looked at, and only by its extension,
        // ignoring case: "PHOTO.JPG" passes. A file that is not really an image fails later, in
        // AcceptDroppedImage.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true) return false;
        var names = (string[]?)e.Data.GetData(DataFormats.FileDrop);
        if (names is null || names.Length == 0) return false;
        var ext = Path.GetExtension(names[0]).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif";
    }

    // Wires the "latest capture" box for one device: camera test results show up here, and an
    // image dropped on it becomes that device's capture.
    private void SetUpPreview(Control host, PictureBox box, int x, int y, int w, int h,
        string camera, Label info)
    {
        box.SetBounds(x, y, w, h);
        box.SizeMode = PictureBoxSizeMode.Zoom;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.BackColor = Color.FromArgb(40, 40, 40);
        box.AllowDrop = true;
        // DragEnter decides the cursor. DragDrop checks again, because it reads the dropped data
        // afresh.
        box.DragEnter += (_, e) => e.Effect = LooksLikeImageDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
        box.DragDrop += (_, e) =>
        {
            if (!LooksLikeImageDrop(e)) return;
            var names = (string[]?)e.Data?.GetData(DataFormats.FileDrop);
            if (names is null || names.Length == 0) return;
            // camera is the tab's CaptureName, so a drop overwrites that device's capture file.
            AcceptDroppedImage(camera, names[0], box, info);
        };
        host.Controls.Add(box);
    }

    // The text under a preview box: size and capture details.
    private static void SetUpPreviewInfo(Control host, Label info, int x, int y, int w)
    {
        info.SetBounds(x, y, w, 36);
        info.ForeColor = Color.FromArgb(90, 90, 90);
        info.Font = new Font("Segoe UI", 8F);
        host.Controls.Add(info);
    }

    /// <summary>
    /// Converts any image that GDI+ can read into a JPEG at the device's capture path, shows it in
    /// the preview and logs the drop.
    /// </summary>
    private void AcceptDroppedImage(string camera, string sourcePath, PictureBox preview, Label info)
    {
        try
        {
            // Re-save as a JPEG under the capture name, so it is uploaded like a camera test.
            var bytes = File.ReadAllBytes(sourcePath);
            // The source stream and the decoded image are disposed once the JPEG is written. The
            // preview gets its own copy, read back from the saved file.
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            // CreateDirectory does nothing if the folder already exists, so a first drop before
            // any camera test still has somewhere to save.
            Directory.CreateDirectory(CameraCapture.CaptureDirectory);
            var dest = Path.Combine(CameraCapture.CaptureDirectory, camera + ".jpg");
            // Overwrites any earlier capture for this device, whether it came from a camera test
            // or an earlier drop.
            img.Save(dest, System.Drawing.Imaging.ImageFormat.Jpeg);

            // Size and preview come from the saved JPEG, so they reflect the re-encoded file that
            // gets uploaded, not the dropped original.
            var size = new FileInfo(dest).Length;
            var saved = File.ReadAllBytes(dest);
            var ms2 = new MemoryStream(saved); // open while the image is shown
            preview.Image?.Dispose();
            preview.Image = Image.FromStream(ms2);
            info.Text = $"{preview.Image.Width} x {preview.Image.Height}   {CameraCaptureResult.FormatSize(size)}\n" +
                        $"Dropped {Path.GetFileName(sourcePath)} at {DateTime.Now:HH:mm:ss}";
            info.ForeColor = Color.FromArgb(20, 90, 160);
            // The channel is empty, so this entry appears only in the All view of the activity
            // log.
            ActivityLog.Append(RelayEventKind.Status, "",
                $"{camera}: image dropped ({Path.GetFileName(sourcePath)}, {CameraCaptureResult.FormatSize(size)}) - stored as the current capture.");
        }
        catch (Exception ex)
        {
            info.Text = "Could not use that file: " + ex.Message;
            info.ForeColor = Color.FromArgb(180, 40, 40);
        }
    }

    private void AddPreviewCaption(Control host, string text, int x, int y)
    {
        var label = new Label
        {
            Text = text, AutoSize = true,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(70, 70, 70),
        };
        label.SetBounds(x, y, 400, 16);
        host.Controls.Add(label);
    }

    /// <summary>
    /// Labels are 130 pixels wide from x = 16, and the inputs beside them start at x = 150.
    /// </summary>
    private void AddLabel(Control host, string text, int x, int y)
    {
        var label = new Label { Text = text, AutoSize = true };
        label.SetBounds(x, y, 130, 18);
        host.Controls.Add(label);
    }

    // -- Relay control --------------------------------------------------------------------

    private void DoRelayAction(Func<bool> action, RelayState expected)
    {
        // Runs synchronously on the UI thread. The wait cursor and the disabled buttons are the
        // only feedback until the call and the wait return.
        UseWaitCursor = true;
        SetButtonsEnabled(false); // without this a double-click queues twice
        try
        {
            // On failure, the message includes EmbeddedRelay.Reason when there is one. The return
            // still runs the finally, which restores the cursor and the buttons.
            if (!action())
            {
                // Say why.
                MessageBox.Show(this,
                    string.IsNullOrWhiteSpace(EmbeddedRelay.Reason)
                        ? "The relay could not be started."
                        : "The relay could not be started.\n\n" + EmbeddedRelay.Reason,
                    "LanteNia Relay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Waits through RelayControl.WaitForState for the expected state. Its result is not
            // used, since RefreshStatus below shows whatever state was reached.
            RelayControl.WaitForState(expected, 20);
        }
        finally
        {
            UseWaitCursor = false;
            // RefreshStatus re-enables only the buttons that suit the current state, undoing the
            // blanket disable above.
            RefreshStatus();
        }
    }

    private void RefreshStatus()
    {
        // One relay serves both devices, so both tabs show the same state and buttons. Only the
        // server lines filled by RefreshAblyStatus differ per device.
        var state = RelayControl.GetState();
        var status = RelayStatus.Read();

        foreach (var tab in _devices)
        {
            tab.Status.Text = state switch
            {
                RelayState.Connected => "Running in this app",
                RelayState.Connecting => "Starting up...",
                RelayState.Stopped => "Stopped",
                RelayState.NotConfigured => "No Device ID set",
                _ => "Unknown",
            };
            tab.Status.ForeColor = state switch
            {
                RelayState.Connected => Color.FromArgb(20, 130, 60),
                RelayState.Stopped => Color.FromArgb(180, 40, 40),
                _ => Color.FromArgb(140, 90, 0),
            };
            // For example, when Stopped, Start and Restart are enabled and Stop is not; when
            // Connecting, Stop and Restart are enabled and Start is not.
            tab.StartBtn.Enabled = state == RelayState.Stopped;
            tab.StopBtn.Enabled = state is RelayState.Connected or RelayState.Connecting;
            tab.RestartBtn.Enabled = state is RelayState.Connected or RelayState.Connecting or RelayState.Stopped;
            RefreshAblyStatus(tab, status);
        }
        ReloadIfChangedExternally();
    }

    private void RefreshAblyStatus(DeviceTab t, RelayStatus? status)
    {
        // When the embedded relay is not running here, the owner PID from the status is shown
        // instead, or "?" when there is no status.
        var owner = EmbeddedRelay.IsRunning ? "this app" : $"another sign-in (PID {status?.OwnerPid.ToString() ?? "?"})";
        var channel = ConfigStore.ChannelFor(t.DeviceId.Text.Trim());

        // A disabled Device 2 is reported as off, whatever the relay's state.
        if (!t.IsPrimary && !t.Enabled.Checked)
        {
            t.Ably.Text = "Disabled";
            t.Ably.ForeColor = Color.FromArgb(120, 120, 120);
            t.LastMsg.Text = "This device is off: no channel is opened for it.";
            return;
        }

        if (status is null)
        {
            t.Ably.Text = "Not connected";
            t.Ably.ForeColor = Color.FromArgb(180, 40, 40);
            t.LastMsg.Text =
                !string.IsNullOrWhiteSpace(EmbeddedRelay.Reason) ? EmbeddedRelay.Reason :
                EmbeddedRelay.IsRunning ? "Relay starting up..." :
                "Nothing is listening for messages right now.";
            return;
        }
        // A status that exists but has gone stale is reported as not connected, with how long ago
        // it stopped and the last state it recorded.
        if (status.IsStale)
        {
            t.Ably.Text = "Not connected";
            t.Ably.ForeColor = Color.FromArgb(180, 40, 40);
            t.LastMsg.Text = $"Stopped responding {Describe(status.Age)} ago (was: {status.AblyState}).";
            return;
        }

        // The state string is matched lower-cased, so "Connected" and "connected" both hit the
        // first case. Unknown states are shown as given.
        switch (status.AblyState.ToLowerInvariant())
        {
            case "connected":
                // status.Channel is a comma-separated list of subscribed channels. For "a, b", the
                // entries "a" and "b" are trimmed and compared with this device's channel,
                // ignoring case.
                var onBoard = status.Channel.Split(',').Select(c => c.Trim()).Any(c =>
                    string.Equals(c, channel, StringComparison.OrdinalIgnoreCase));
                // A per-channel state is used when there is one. Otherwise a listed channel is
                // shown as attaching, and an unlisted one as needing a save and a reconnect.
                var chState = status.ChannelStates.TryGetValue(channel, out var s) ? s
                    : onBoard ? "attaching" : "not subscribed - save and reconnect";
                t.Ably.Text = onBoard
                    ? $"Connected, listening on {channel} ({chState.ToLowerInvariant()})"
                    : "Connected, but " + channel + " is " + chState;
                // Green only when the channel is listed and its state is Attached, ignoring case;
                // everything else is amber.
                t.Ably.ForeColor = onBoard && chState.Equals("Attached", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromArgb(20, 130, 60)
                    : Color.FromArgb(140, 90, 0);
                // Reports the age of the newest message for this channel, e.g. "Last message for
                // this device 5m ago."
                t.LastMsg.Text = status.LastMessageByChannel.TryGetValue(channel, out var last)
                    ? $"Handled by {owner}. Last message for this device {Describe(DateTimeOffset.Now - last)} ago."
                    : "Handled by " + owner + ". No messages for this device yet.";
                break;
            case "connecting":
            case "initialized":
                t.Ably.Text = "Connecting...";
                t.Ably.ForeColor = Color.FromArgb(140, 90, 0);
                t.LastMsg.Text = "Reaching Ably for " + channel + ".";
                break;
            case "suspended":
            case "disconnected":
                t.Ably.Text = "Connection lost, retrying";
                t.Ably.ForeColor = Color.FromArgb(180, 40, 40);
                t.LastMsg.Text = string.IsNullOrWhiteSpace(status.Detail) ? "Ably dropped the connection." : status.Detail;
                break;
            case "failed":
            case "fatal":
                t.Ably.Text = "Connection failed";
                t.Ably.ForeColor = Color.FromArgb(180, 40, 40);
                t.LastMsg.Text = string.IsNullOrWhiteSpace(status.Detail) ? "Ably rejected the connection." : status.Detail;
                break;
            case "no deviceid":
                t.Ably.Text = "No Device ID set";
                t.Ably.ForeColor = Color.FromArgb(180, 40, 40);
                t.LastMsg.Text = "Enter a Device ID on the Device 1 tab and save.";
                break;
            default:
                t.Ably.Text = status.AblyState;
                t.Ably.ForeColor = Color.DimGray;
                t.LastMsg.Text = status.Detail;
                break;
        }
    }

    /// <summary>
    /// Truncates to the largest whole unit: 59 s gives "59s", 90 s "1m", 3700 s "1h", and 30 hours
    /// "1d".
    /// </summary>
    private static string Describe(TimeSpan span)
    {
        if (span.TotalSeconds < 60) return $"{(int)span.TotalSeconds}s";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h";
        return $"{(int)span.TotalDays}d";
    }

    private void SetButtonsEnabled(bool enabled)
    {
        foreach (var tab in _devices)
        {
            tab.StopBtn.Enabled = tab.RestartBtn.Enabled = enabled;
            tab.StartBtn.Enabled = enabled;
        }
        // DoEvents pumps the queued messages, so the disabled buttons repaint before the blocking
        // relay call starts.
        Application.DoEvents(); // repaint while the restart blocks
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Yes saves, No closes without saving, and Cancel keeps the window open.
        if (_dirty)
        {
            var r = MessageBox.Show(this, "You have unsaved changes. Save before closing?",
                "LanteNia Relay", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) { e.Cancel = true; return; }
            if (r == DialogResult.Yes) Save();
            if (r == DialogResult.Yes && _dirty) { e.Cancel = true; return; } // the save failed: keep the window and the edits
        }
        // Stopping both timers keeps further ticks from touching controls that are being disposed.
        _statusTimer.Stop();
        _activityTimer.Stop();
        // SettingsPush.Status is static, so unsubscribing keeps the event from holding this form
        // or calling into it after it closes.
        SettingsPush.Status -= _pushStatus;
        foreach (var t in _devices) t.Preview.Image?.Dispose();
        base.OnFormClosing(e);
    }
}
