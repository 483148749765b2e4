using Microsoft.Extensions.Hosting;

namespace NorlaRo;

public sealed class Worker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => throw new NotImplementedException();
}
