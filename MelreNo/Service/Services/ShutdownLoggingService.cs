using Microsoft.Extensions.Hosting;
using Serilog;

namespace MelreNo.Service.Services;

/// <summary>
/// Logs the service's stopping and stopped.
/// </summary>
public class ShutdownLoggingService : IHostedService
{
    private readonly IHostApplicationLifetime _lifetime;

    public ShutdownLoggingService(IHostApplicationLifetime lifetime)
    {
        _lifetime = lifetime;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Callbacks registered at start run when the host begins and finishes shutdown; StopAsync
        // has nothing left to do.
        _lifetime.ApplicationStopping.Register(() => Log.Information("MelreNo Service wird beendet"));
        _lifetime.ApplicationStopped.Register(() => Log.Information("MelreNo Service beendet"));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
