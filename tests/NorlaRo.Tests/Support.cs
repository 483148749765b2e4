using System.Net;
using System.Net.Sockets;
using NorlaRo;
using StandIn;

// Every test shares ConfigStore.Directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorlaRo.Tests;

internal static class Support
{
    /// <summary>Starts from a clean config folder holding only this config.</summary>
    public static void ResetConfig(JsonObject config)
    {
        if (Directory.Exists(ConfigStore.Directory))
            foreach (var file in Directory.GetFiles(ConfigStore.Directory, "*", SearchOption.AllDirectories))
                File.Delete(file);
        ConfigStore.Save(config);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The stand-in cloud and camera on free ports of 127.0.0.1.</summary>
    public static StandInServer StartStandIn(Action<StandInOptions>? configure = null)
    {
        var options = new StandInOptions { Port = FreePort(), CameraPort = FreePort(), User = "admin", Password = "s3cret" };
        configure?.Invoke(options);
        var server = new StandInServer(options);
        server.Start();
        return server;
    }
}
