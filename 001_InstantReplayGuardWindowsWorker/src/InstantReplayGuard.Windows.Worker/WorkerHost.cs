/*
 * Builds the worker's generic host: the factory sets configuration, logging and DI registrations,
 * and WorkerHost exposes only start, stop, service lookup and disposal of the built IHost.
 * Optional overrides and a service callback let callers adjust settings and registrations before
 * Build.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace InstantReplayGuard;

public sealed class WorkerHost : IDisposable, IAsyncDisposable
{
    private readonly IHost _host;

    internal WorkerHost(IHost host)
    {
        _host = host;
    }

    public Task StartAsync(CancellationToken cancellationToken = default) => _host.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default) => _host.StopAsync(cancellationToken);

    public T GetRequiredService<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public ValueTask DisposeAsync()
    {
        // Prefers asynchronous disposal when the host supports it, so async-disposable services
        // are released without blocking.
        if (_host is IAsyncDisposable asyncDisposable)
        {
            return asyncDisposable.DisposeAsync();
        }

        _host.Dispose();
        return ValueTask.CompletedTask;
    }

    public void Dispose() => _host.Dispose();
}

public static class WorkerHostFactory
{
    public static WorkerHost Create(
        IReadOnlyDictionary<string, string?>? configurationOverrides = null,
        Action<IServiceCollection>? configureServices = null)
    {
        var builder = Host.CreateDefaultBuilder()
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration((_, configuration) =>
            {
                // Content root and base path are the executable's folder rather than the current
                // directory, so file-based settings resolve the same wherever the process is
                // launched.
                configuration.SetBasePath(AppContext.BaseDirectory);
                if (configurationOverrides is not null && configurationOverrides.Count > 0)
                {
                    // Added after the default sources, so these keys override the same keys from
                    // them; an empty dictionary is skipped.
                    configuration.AddInMemoryCollection(configurationOverrides);
                }
            })
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddSimpleConsole(options =>
                {
                    options.SingleLine = true;
                    options.TimestampFormat = "HH:mm:ss ";
                });
                logging.SetMinimumLevel(LogLevel.Information);
            })
            .ConfigureServices((context, services) =>
            {
                OverlayRuntimeServices.ConfigureCoreServices(services, context.Configuration);
                // Singletons, so every pipe client shares one command handler and one event pump.
                services.AddSingleton<NamedPipeEventPublisher>();
                services.AddSingleton<DesktopWorkerCommandHandler>();
                services.AddSingleton<DesktopWorkerEventPump>();
                services.AddSingleton<NamedPipeWorkerServerFactory>();
                // Runs last, so a caller's registration of the same type wins when it is resolved
                // as a single service.
                configureServices?.Invoke(services);
            });

        return new WorkerHost(builder.Build());
    }
}
