using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace NorlaRo;

/// <summary>
/// Runs the same relay host as <c>--console</c> inside this process (the tray and the Settings window start, stop
/// and watch it through this).
/// </summary>
public static class EmbeddedRelay
{
    private static readonly object Gate = new();
    private static IHost? _host;

    public static bool IsRunning
    {
        get { lock (Gate) return _host != null; }
    }

    /// <summary>Why the last start failed, or the relay stopped by itself; empty otherwise.</summary>
    public static string Reason { get; private set; } = "";

    public static bool Start()
    {
        lock (Gate)
        {
            if (_host != null) return true;

            if (string.IsNullOrWhiteSpace(ConfigStore.GetString(ConfigStore.Load(), "DeviceId")))
            {
                Reason = "No Device ID is set. Enter one on the Device 1 tab and save.";
                return false;
            }

            IHost? host = null;
            try
            {
                host = Program.BuildRelayHost([]);
                // Off the UI thread, so nothing the services await comes back to the message loop.
                Task.Run(() => host.StartAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                host?.Dispose();
                Reason = ex.Message;
                return false;
            }

            var started = host;
            started.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.Register(() =>
            {
                lock (Gate) if (_host == started) _host = null;
            });
            _host = started;
            Reason = "";
            return true;
        }
    }

    /// <summary>Stops the relay and waits for it to close its connection.</summary>
    public static void Stop()
    {
        IHost? host;
        lock (Gate)
        {
            host = _host;
            _host = null;
        }
        if (host == null) return;
        try { Task.Run(() => host.StopAsync(TimeSpan.FromSeconds(10))).GetAwaiter().GetResult(); }
        finally { host.Dispose(); }
    }
}
