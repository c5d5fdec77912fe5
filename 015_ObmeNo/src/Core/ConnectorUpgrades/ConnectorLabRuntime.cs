/*
 * Configures and runs an opt-in lab command channel for connector upgrades. ConnectorLabOptions
 * checks the opt-in flags and requires the catalog, Coach and platform addresses to be bare HTTPS
 * origins. AddConnectorLab runs that check first and registers the lab services only when the lab
 * is enabled. The hosted pipe service accepts named-pipe connections for the current user, reads
 * one JSON command per connection, passes it to ConnectorLabRunner and writes the serialized
 * status back. A semaphore bounds concurrent connections, and a dictionary of in-flight request
 * tasks is awaited on shutdown.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using Quartz;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Lab settings bound from the section named by SectionName; Validate must pass before they are
/// used, since AddConnectorLab relies on it.
/// </summary>
internal sealed class ConnectorLabOptions
{
    public const string SectionName = "ConnectorUpgrades:Lab";
    public bool Enabled { get; set; }
    public bool AllowExecution { get; set; }
    public string? CatalogOrigin { get; set; }

    /// <summary>
    /// The AllowExecution rule is checked before the Enabled early return, so Enabled=false with
    /// AllowExecution=true still throws. With the lab enabled, the pilot must be off. Origin is
    /// called only for its exception; its result is discarded.
    /// </summary>
    internal void Validate(bool runtimeEnabled, bool pilotEnabled)
    {
        if (AllowExecution && (!Enabled || !runtimeEnabled))
        {
            throw new InvalidOperationException("Lab execution requires both lab and packaged-runtime opt-ins.");
        }

        if (!Enabled)
        {
            return;
        }

        if (pilotEnabled)
        {
            throw new InvalidOperationException("The startup shadow pilot and lab runner cannot be enabled together.");
        }

        Origin(CatalogOrigin);
    }

    /// <summary>
    /// Accepts only an absolute https URI with no user info, query or fragment and an AbsolutePath
    /// of exactly "/", so a bare host passes and any path segment fails. A null value fails because
    /// TryCreate returns false.
    /// </summary>
    internal static Uri Origin(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.AbsolutePath != "/"
        )
        {
            throw new InvalidOperationException("Lab catalog/Coach/platform addresses must be HTTPS origins without credentials or paths.");
        }

        return uri;
    }
}

internal static class ConnectorLabServices
{
    /// <summary>
    /// Validation runs before the Enabled check so conflicting flags throw even with the lab off.
    /// When disabled, the collection is returned unchanged. All three origins are parsed here, so a
    /// bad startup host fails at registration rather than on first resolve.
    /// </summary>
    public static IServiceCollection AddConnectorLab(
        this IServiceCollection services,
        ConnectorLabOptions options,
        bool runtimeEnabled,
        bool pilotEnabled,
        StartupArgs startup,
        string dataDirectory
    )
    {
        options.Validate(runtimeEnabled, pilotEnabled);
        if (!options.Enabled)
        {
            return services;
        }

        var catalog = ConnectorLabOptions.Origin(options.CatalogOrigin);
        var coach = ConnectorLabOptions.Origin(startup.Host);
        var platform = ConnectorLabOptions.Origin(startup.RealtimeHost);
        services.AddSingleton(options);
        services.AddSingleton(_ => new ConnectorLabCatalogClient(ConnectorLabCatalogClient.CreateHttpClient(), catalog, coach));
        // Both delegates run when the inventory calls them, not here. When runtimeEnabled is
        // false, capabilities come from the static description, and the generation lookup returns
        // null without resolving the family registration.
        services.AddSingleton(provider => new ConnectorLabInventory(
            provider.GetRequiredService<ConnectorManager>(),
            provider.GetRequiredService<IServiceScopeFactory>(),
            provider.GetRequiredService<IPackagedSipyAgentOwner>(),
            provider.GetRequiredService<ConnectorPackageSelectionStore>(),
            provider.GetRequiredService<IConnectorStagedPackageVerifier>(), platform,
            () => runtimeEnabled
                ? provider.GetRequiredService<ConnectorCapabilityRegistry>().SnapshotHostCapabilities()
                : SipyPackagedAgentServices.DescribeHostCapabilities(),
            id => runtimeEnabled
                && provider.GetRequiredService<SipyPackagedAgentFamilyRegistration>().Runtime.GetCurrentGeneration(id) is LoadedConnectorPlugin loaded
                    ? loaded.ProviderGenerationId
                    : null));
        // The credential delegate creates a new scope on each call to resolve AppConnectService.
        // It checks cancellation only after the configuration load, and throws when the
        // configuration or its token is null.
        services.AddSingleton(provider =>
            new ConnectorLabRunner(
                options,
                provider.GetRequiredService<ConnectorLabCatalogClient>(),
                provider.GetRequiredService<ConnectorLabInventory>(),
                async token =>
                {
                    using var scope = provider.GetRequiredService<IServiceScopeFactory>().CreateScope();
                    var config = await scope.ServiceProvider.GetRequiredService<AppConnectService>()
                        .GetAgentConfiguration().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return config?.Token ?? throw new InvalidOperationException("Whole-agent credential is unavailable.");
                },
                provider.GetRequiredService<ConnectorLabCatalogClient>().CreateStager(),
                provider.GetRequiredService<ConnectorPackageSelectionStore>(),
                provider.GetRequiredService<IPackagedSipyAgentOwner>(),
                new ConnectorLabBootstrapper(
                    provider.GetRequiredService<IPackagedSipyAgentOwner>(),
                    provider.GetRequiredService<ConnectorManager>(),
                    provider.GetRequiredService<ConnectorPackageSelectionStore>()),
                provider.GetRequiredService<IConnectorReleaseSetUpgradeCoordinator>()));
        // The pipe name is derived from the data directory, so each data directory gets its own
        // listener.
        services.AddSingleton<IHostedService>(provider =>
            new ConnectorLabPipeService(provider.GetRequiredService<ConnectorLabRunner>(),
                ConnectorLabProtocol.PipeName(dataDirectory), provider.GetRequiredService<ILogger>()));
        return services;
    }
}

internal sealed class ConnectorLabPipeService : BackgroundService
{
    private readonly ConnectorLabRunner runner;
    private readonly string pipeName;
    private readonly ILogger logger;
    private readonly TimeProvider? timeProvider;
    private readonly Func<NamedPipeServerStream>? pipeFactory;

    public ConnectorLabPipeService(ConnectorLabRunner runner, string pipeName, ILogger logger, TimeProvider? timeProvider = null, Func<NamedPipeServerStream>? pipeFactory = null)
    {
        this.runner = runner;
        this.pipeName = pipeName;
        this.logger = logger;
        this.timeProvider = timeProvider;
        this.pipeFactory = pipeFactory;
    }

    /// <summary>
    /// A slot is taken from the four-slot semaphore before each pipe is created, so at most four
    /// connections are waiting or being served. Once dispatched is true, ServeBoundedAsync owns the
    /// pipe and the slot; before that, the finally block disposes the pipe and returns the slot. On
    /// exit the loop awaits every in-flight request.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var capacity = new SemaphoreSlim(4, 4);
        var requests = new ConcurrentDictionary<int, Task>();
        var sequence = 0;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await capacity.WaitAsync(stoppingToken).ConfigureAwait(false);
                NamedPipeServerStream? pipe = null;
                var dispatched = false;
                var retry = false;
                try
                {
                    // The limit of four server instances matches the semaphore count, and
                    // CurrentUserOnly admits only clients running as the same user.
                    pipe = pipeFactory?.Invoke() ?? new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                        4, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                    // Each id keys one in-flight task, and the continuation removes that entry on
                    // completion, so the shutdown wait covers only unfinished requests.
                    var id = Interlocked.Increment(ref sequence);
                    var request = ServeBoundedAsync(pipe, capacity, stoppingToken);
                    // Set right after ServeBoundedAsync starts, because that task now releases the
                    // slot; the finally block must not release it a second time.
                    dispatched = true;
                    requests[id] = request;
                    _ = request.ContinueWith(_ => requests.TryRemove(id, out _), CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Any other failure, such as pipe creation or a failed wait, is logged by
                    // exception type only. The retry delay runs after the finally block has
                    // already returned the slot.
                    retry = true;
                    logger.Warning("Lab command listener unavailable; retrying in 5 seconds. Exception type={ExceptionType}", ex.GetType().FullName);
                }
                finally
                {
                    if (!dispatched)
                    {
                        pipe?.Dispose();
                        capacity.Release();
                    }
                }

                if (retry)
                {
                    // Uses the injected TimeProvider when one is given. Cancellation during the
                    // delay raises OperationCanceledException, which the outer handler absorbs.
                    await Task.Delay(TimeSpan.FromSeconds(5), timeProvider ?? TimeProvider.System, stoppingToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { await Task.WhenAll(requests.Values).ConfigureAwait(false); }
    }

    /// <summary>
    /// Releases exactly the one slot taken for this connection, whatever the outcome. Exceptions
    /// are logged by type only.
    /// </summary>
    private async Task ServeBoundedAsync(NamedPipeServerStream pipe, SemaphoreSlim capacity, CancellationToken token)
    {
        try { await ServeAsync(pipe, token).ConfigureAwait(false); }
        catch (Exception ex) { logger.Warning("Lab command connection failed. Exception type={ExceptionType}", ex.GetType().FullName); }
        finally { capacity.Release(); }
    }

    /// <summary>
    /// The whole exchange is bounded by a ten-minute deadline linked to the stopping token. The
    /// inner catch discards every failure, so a client sending a bad command is disconnected with
    /// no reply. The pipe is disposed on every path.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
            try
            {
                // Only the read gets the ten-second limit; a client that connects but sends
                // nothing is dropped after ten seconds.
                using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                readDeadline.CancelAfter(TimeSpan.FromSeconds(10));
                // 4096 is passed to the protocol reader together with the read deadline.
                var bytes = await ConnectorLabProtocol.ReadAsync(pipe, 4096, readDeadline.Token).ConfigureAwait(false);
                // Uses the same serializer options as the catalog client. A JSON null literal
                // deserializes to null and is turned into InvalidDataException.
                var command = JsonSerializer.Deserialize<ConnectorLabCommand>(bytes, ConnectorLabCatalogClient.Wire)
                    ?? throw new InvalidDataException("Missing lab command.");
                // The runner receives the ten-minute deadline rather than the read deadline, so
                // command execution is not cut off after ten seconds.
                var status = await runner.ExecuteAsync(command, deadline.Token).ConfigureAwait(false);
                await ConnectorLabProtocol.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(status, ConnectorLabCatalogClient.Wire), deadline.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
        }
        finally { if (pipe != null) await pipe.DisposeAsync(); }
    }
}
