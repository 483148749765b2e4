using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace NorlaRo;

// One exe: the tray app, a headless relay, or a settings-only tray.
//   --console / /console : headless relay.
//   --settings           : open the pairing/settings window straight away.
//   --pairing-code <code>: store the code and pair this machine, then exit.
// Launching the tray app a second time shows a notice instead of stacking a second relay.
public class Program
{
    [DllImport("kernel32.dll")]
    static extern bool FreeConsole();

    [STAThread]
    public static int Main(string[] args)
    {
        // Create appsettings.json up front so every mode has a file to read and edit.
        ConfigStore.EnsureExists();

        // Checked before any mode flag, so it wins even alongside --console or --settings. It is
        // matched case-sensitively, unlike the mode flags. A missing value after it becomes "" and
        // the process exits with 1.
        int pairingCodeAt = Array.IndexOf(args, "--pairing-code");
        if (pairingCodeAt >= 0)
        {
            return SetPairingCode(pairingCodeAt + 1 < args.Length ? args[pairingCodeAt + 1] : "");
        }

        // --relay and /relay are aliases for console mode.
        bool console = WantsMode(args, "--console", "/console", "--relay", "/relay");
        bool settings = WantsMode(args, "--settings", "/settings");

        // Console mode takes no single-instance mutex, so a headless relay can run alongside the
        // tray.
        if (console)
        {
            RunRelayAsync(args).GetAwaiter().GetResult();
            return 0;
        }

        return RunTray(settings);
    }

    // Headless pairing: stores the code and pairs this machine to the device it names.
    static int SetPairingCode(string code)
    {
        code = (code ?? "").Trim();
        if (code.Length == 0)
        {
            Console.Error.WriteLine("--pairing-code needs a value");
            return 1;
        }

        var json = ConfigStore.Load();
        json["PairingCode"] = code;
        // The code is saved before activation, so it stays stored even when activation fails.
        ConfigStore.Save(json);

        var result = DeviceActivation.ActivateWithPairingCodeAsync(code).GetAwaiter().GetResult();
        Console.WriteLine(result.Summary);
        ActivityLog.Append(result.Success ? RelayEventKind.Config : RelayEventKind.Error, "", $"Installer: {result.Summary}");
        // The exit code is 0 only when activation succeeds.
        return result.Success ? 0 : 1;
    }

    static bool WantsMode(string[] args, params string[] flags)
        => args.Any(a => flags.Any(f => a.Equals(f, StringComparison.OrdinalIgnoreCase)));

    static int RunTray(bool openSettings)
    {
        // The using keeps the mutex held for the whole of Application.Run. Local\ scopes it to the
        // current session, so another user session can run its own tray.
        using var single = new Mutex(true, @"Local\NorlaRo.Tray", out bool first);
        if (!first)
        {
            System.Windows.Forms.MessageBox.Show(
                "LanteNia Relay is already running. Look for its icon in the notification area.",
                "LanteNia Relay", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return 0;
        }

        // A GUI process has no business owning a console window.
        try { FreeConsole(); } catch { }

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        try { System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2); } catch { }
        // Only UI-thread exceptions land here; after the message box, the app keeps running.
        System.Windows.Forms.Application.ThreadException += (_, e) =>
            System.Windows.Forms.MessageBox.Show("Unexpected error:\n\n" + e.Exception.Message, "LanteNia Relay",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

        System.Windows.Forms.Application.Run(new TrayApplicationContext(openSettings));
        return 0;
    }

    static async Task RunRelayAsync(string[] args)
    {
        try { System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2); } catch { }

        await BuildRelayHost(args).RunAsync();
    }

    // The relay host, shared by --console and the tray's EmbeddedRelay.
    internal static IHost BuildRelayHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // optional: false relies on Main having already called EnsureExists; a missing file
        // throws. reloadOnChange lets edits to appsettings.json reach the running relay.
        builder.Configuration.AddJsonFile(ConfigStore.FilePath, optional: false, reloadOnChange: true);

        builder.Logging.AddProvider(new FileLoggerProvider());

        builder.Services.AddSingleton<RemoteSupport>();
        builder.Services.AddHostedService<Worker>();
        builder.Services.AddHostedService<HeartbeatService>();

        return builder.Build();
    }
}
