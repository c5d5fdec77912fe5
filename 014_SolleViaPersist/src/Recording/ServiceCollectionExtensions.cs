/*
 * Wires the recording subsystem into dependency injection and the generic host. Options are
 * registered first so each factory can read OutputDirectory. The index, the orphan cleanup and the
 * retention service are singletons built from those options, and a private hosted service drives
 * each one. Hosted services start in registration order by default, so the index starts before the
 * one-shot orphan scan, which runs before the retention timer is armed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Persist.Recording;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers an <see cref="IRecordingIndex"/> singleton, a
    /// <see cref="RecordingOrphanCleanupService"/> singleton and a
    /// <see cref="RecordingRetentionService"/> singleton, together with hosted
    /// services that start the index, run the orphan cleanup once and start
    /// the periodic retention cleanup on host startup.
    /// </summary>
    public static IServiceCollection AddSolleViaPersistRecording(
        this IServiceCollection services,
        Action<RecordingBufferOptions>? configure = null)
    {
        if (configure is not null)
        {
            services.Configure(configure);
        }
        else
        {
            // Registering with an empty callback still sets up the options system, so
            // IOptions<RecordingBufferOptions> resolves to default values.
            services.Configure<RecordingBufferOptions>(_ => { });
        }

        services.AddSingleton<IRecordingIndex>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<RecordingBufferOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<FileSystemRecordingIndex>>();
            return new FileSystemRecordingIndex(options.OutputDirectory, logger);
        });
        // Makes the same singleton instance resolvable by its concrete type.
        services.AddSingleton<FileSystemRecordingIndex>(sp => (FileSystemRecordingIndex)sp.GetRequiredService<IRecordingIndex>());

        // The hosted service takes the concrete type, which the forwarding registration maps to
        // the IRecordingIndex singleton, so start and stop act on the index consumers use.
        services.AddHostedService<RecordingIndexHostedService>();

        services.AddSingleton(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<RecordingOrphanCleanupService>>();
            return new RecordingOrphanCleanupService(logger);
        });
        services.AddHostedService<RecordingOrphanCleanupHostedService>();

        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<RecordingBufferOptions>>().Value;
            var logger = sp.GetRequiredService<ILogger<RecordingRetentionService>>();
            // No clock is passed, so retention ages recordings against the system UTC time; the
            // options are read once, when the singleton is built.
            return new RecordingRetentionService(logger, options.OutputDirectory, options);
        });
        services.AddHostedService<RecordingRetentionHostedService>();

        return services;
    }

    private sealed class RecordingIndexHostedService(FileSystemRecordingIndex index) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
            => index.StartAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken)
            => index.StopAsync(cancellationToken);
    }

    private sealed class RecordingOrphanCleanupHostedService(
        RecordingOrphanCleanupService cleanup,
        IOptions<RecordingBufferOptions> options) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The orphan scan runs synchronously inside StartAsync, so host startup waits for it
            // to finish.
            cleanup.Run(options.Value.OutputDirectory);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
            => Task.CompletedTask;
    }

    private sealed class RecordingRetentionHostedService(
        RecordingRetentionService retention,
        IOptions<RecordingBufferOptions> options) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Start clamps intervals below one minute to one, and the first scan fires one
            // interval after start, not at once.
            retention.Start(options.Value.CleanupIntervalMinutes);
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Disposal stops the timer and waits for any running scan; a later container disposal
            // returns early on the disposed flag.
            await retention.DisposeAsync();
        }
    }
}
