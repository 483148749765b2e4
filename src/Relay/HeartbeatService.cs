using Microsoft.Extensions.Hosting;

namespace NorlaRo;

public sealed class HeartbeatService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => throw new NotImplementedException();
}
