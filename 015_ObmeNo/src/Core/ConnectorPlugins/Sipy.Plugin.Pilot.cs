/*
 * Runs a plugin-hosted SIPY connector in shadow mode beside the built-in one, as a host lifecycle
 * service. On start it rejects any runtime mode other than shadow, validates the package against a
 * snapshot of the capability registry, then loads, starts and health-checks the plugin. On stop it
 * takes the loaded plugin atomically and asks it to stop by a shared deadline, then disposes it
 * within whatever time remains. When draining or disposal overruns the deadline or is cancelled,
 * disposal continues as a deferred task that only logs. _loadedPlugin is the shared state: each
 * failure path puts the plugin back if it is still resident, so a later stop can retry.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.I3;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using ObmeNo.Core.Capabilities;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Starts and stops the SIPY plugin pilot independently from the built-in connector.
/// </summary>
internal sealed class SipyPluginPilotHostedService(
    ConnectorPluginPilotOptions options,
    ConnectorCapabilityRegistry capabilityRegistry,
    ConnectorPluginHost pluginHost,
    ILogger logger) : IHostedService
{
    /// <summary>
    /// The two publications feed both DescribeHostCapabilities and CreateCapabilityRegistry, so the
    /// described and registered capabilities share one name, version and package id.
    /// </summary>
    private static readonly ConnectorCapabilityPublication SipRecPublication = new(
        Name: "siprec.media-source",
        Version: "1.0.0",
        ProviderPackageId: "sollevia.host.siprec-ingress",
        ProviderInstanceId: "host");

    private static readonly ConnectorCapabilityPublication I3Publication = new(
        Name: "i3.event-source",
        Version: "1.0.0",
        ProviderPackageId: "sollevia.host.i3-ingress",
        ProviderInstanceId: "host");

    private readonly ConnectorPluginPilotOptions _options = options;
    private readonly ConnectorCapabilityRegistry _capabilityRegistry = capabilityRegistry;
    private readonly ConnectorPluginHost _pluginHost = pluginHost;
    private readonly ILogger _logger = logger;
    /// <summary>
    /// Guards _deferredDisposalTask and _deferredCleanupTask so that two deferrals cannot
    /// interleave their check and assignment.
    /// </summary>
    private readonly object _deferredCleanupGate = new();
    /// <summary>
    /// Null when no plugin is owned. Stop and cleanup paths use Interlocked so that only one caller
    /// takes a plugin, and a restore never overwrites a different value.
    /// </summary>
    private LoadedConnectorPlugin? _loadedPlugin;
    private Task? _deferredCleanupTask;
    private Task? _deferredDisposalTask;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing key passes. A present value must trim to "shadow" ignoring case, so " Shadow "
        // passes. A null value fails, because string.Equals(null, "shadow") is false. Rejection
        // only logs and returns, so host startup continues.
        if (_options.Configuration.TryGetValue(
                "runtime.mode",
                out var configuredRuntimeMode)
            && !string.Equals(
                configuredRuntimeMode?.Trim(),
                "shadow",
                StringComparison.OrdinalIgnoreCase))
        {
            _logger.Error("The SIPY shadow pilot cannot enable direct production mode");
            return;
        }

        // Errors are logged one by one and the method returns without throwing, so a bad package
        // never stops the host.
        var result = ConnectorPluginPreflight.Validate(
            _options.PackageDirectory,
            _options.Configuration,
            _capabilityRegistry.SnapshotAvailableCapabilities());
        if (!result.IsValid)
        {
            foreach (var error in result.Errors)
            {
                _logger.Error(
                    "SIPY plugin pilot preflight rejected package: {ErrorCode} at {ErrorPath}: {ErrorMessage}",
                    error.Code,
                    error.Path,
                    error.Message);
            }

            return;
        }

        try
        {
            var loadedPlugin = await _pluginHost.LoadAsync(
                result.Package!,
                _options.InstanceId,
                _options.ConfigurationRevision,
                cancellationToken).ConfigureAwait(false);
            // Stored before StartAsync so that a failure in start or the health check can still
            // find and dispose the plugin. If LoadAsync itself throws, nothing from this attempt
            // is stored.
            _loadedPlugin = loadedPlugin;
            await _loadedPlugin.StartAsync(cancellationToken).ConfigureAwait(false);

            var health = await _loadedPlugin.GetHealthAsync(cancellationToken).ConfigureAwait(false);
            _logger.Information(
                "SIPY plugin pilot loaded {PackageId} {PackageVersion} as {InstanceId}; health={HealthStatus}",
                _loadedPlugin.Identity.PackageId,
                _loadedPlugin.Identity.PackageVersion,
                _loadedPlugin.Identity.InstanceId,
                health.Status);
        }
        catch (Exception exception)
        {
            // Every exception is swallowed here, cancellation included, so a failed pilot never
            // fails host startup.
            _logger.Error(
                "SIPY plugin pilot failed to load; built-in SIPY remains unchanged. Exception type: {PluginExceptionType}",
                GetConnectorExceptionType(exception));
            var failedLoadedPlugin = _loadedPlugin;
            if (failedLoadedPlugin is not null)
            {
                await CleanupFailedStartAsync(failedLoadedPlugin).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Clears the field only if it still holds this plugin. If disposal fails, the field is cleared
    /// only when the generation is no longer resident, so a resident one stays reachable for
    /// StopAsync. Failures are logged, not rethrown.
    /// </summary>
    private async Task CleanupFailedStartAsync(LoadedConnectorPlugin loadedPlugin)
    {
        try
        {
            await loadedPlugin.DisposeAsync().ConfigureAwait(false);
            Interlocked.CompareExchange(ref _loadedPlugin, null, loadedPlugin);
        }
        catch (Exception exception)
        {
            if (!loadedPlugin.IsResident)
            {
                Interlocked.CompareExchange(ref _loadedPlugin, null, loadedPlugin);
            }

            _logger.Error(
                "SIPY plugin pilot startup cleanup failed. Generation {ProviderGenerationId} remains resident={GenerationResident}. Exception type: {PluginExceptionType}",
                loadedPlugin.ProviderGenerationId,
                loadedPlugin.IsResident,
                GetConnectorExceptionType(exception));
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Exchange hands ownership to exactly one caller; a second concurrent stop sees null and
        // returns.
        var loadedPlugin = Interlocked.Exchange(ref _loadedPlugin, null);
        if (loadedPlugin is null)
        {
            return;
        }

        // Computed once, so the stop request and the later disposal wait share one budget rather
        // than each getting the full timeout.
        var shutdownDeadline = DateTimeOffset.UtcNow.Add(ConnectorPluginShutdownDefaults.DrainAttemptTimeout);

        Task disposalTask;
        try
        {
            await loadedPlugin.StopAsync(
                new ConnectorStopRequest(
                    ConnectorStopReason.AgentShutdown,
                    shutdownDeadline),
                cancellationToken).ConfigureAwait(false);
        }
        catch (ConnectorPluginDrainTimeoutException exception)
        {
            LogDrainTimeout(exception.Retirement);
            // Disposal starts without being awaited and is handed to deferred cleanup; StopAsync
            // then returns normally.
            StartDeferredCleanup(loadedPlugin, loadedPlugin.DisposeAsync().AsTask());
            return;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.Warning("SIPY plugin pilot shutdown was cancelled; unload was deferred");
            StartDeferredCleanup(loadedPlugin, loadedPlugin.DisposeAsync().AsTask());
            return;
        }
        catch (ConnectorPluginLifecycleException exception)
        {
            _logger.Error(
                "SIPY plugin pilot stop failed; final cleanup will run before the failure is returned. Connector exception type: {PluginExceptionType}",
                exception.ConnectorExceptionType);

            var disposalAfterStopFailure = loadedPlugin.DisposeAsync().AsTask();
            try
            {
                // If disposal is deferred, the method returns without rethrowing the stop failure.
                // If it finishes, the original stop exception is rethrown by the throw below.
                var completed = await WaitForDisposalOrDeferAsync(
                    loadedPlugin,
                    disposalAfterStopFailure,
                    shutdownDeadline,
                    cancellationToken).ConfigureAwait(false);
                if (!completed)
                {
                    return;
                }
            }
            catch (ConnectorPluginLifecycleException)
            {
                if (loadedPlugin.IsResident)
                {
                    // Restores the plugin only if the field is still null, so a plugin loaded
                    // meanwhile is not overwritten. The original stop exception is still what
                    // propagates.
                    Interlocked.CompareExchange(ref _loadedPlugin, loadedPlugin, null);
                }
            }

            throw;
        }
        catch
        {
            // Any other stop failure puts the plugin back untouched for a later retry and
            // rethrows.
            Interlocked.CompareExchange(ref _loadedPlugin, loadedPlugin, null);
            throw;
        }

        // On the normal path the deferral result is ignored: a deferred disposal still lets
        // StopAsync return successfully.
        disposalTask = loadedPlugin.DisposeAsync().AsTask();
        try
        {
            await WaitForDisposalOrDeferAsync(
                loadedPlugin,
                disposalTask,
                shutdownDeadline,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Disposal errors propagate to the host. A generation that is still resident is put
            // back, provided the field is empty.
            if (loadedPlugin.IsResident)
            {
                Interlocked.CompareExchange(ref _loadedPlugin, loadedPlugin, null);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns true when disposal finished by the deadline, and false when it was handed to
    /// deferred cleanup. A fault in the disposal task itself propagates. WaitAsync only stops
    /// waiting; the disposal keeps running.
    /// </summary>
    private async Task<bool> WaitForDisposalOrDeferAsync(
        LoadedConnectorPlugin loadedPlugin,
        Task disposalTask,
        DateTimeOffset shutdownDeadline,
        CancellationToken cancellationToken)
    {
        try
        {
            // A deadline already passed gives a zero timeout, which succeeds only if disposal is
            // already complete and otherwise throws TimeoutException at once.
            await disposalTask.WaitAsync(GetRemainingTime(shutdownDeadline), cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            LogDrainTimeout(loadedPlugin.SnapshotRetirement());
            StartDeferredCleanup(loadedPlugin, disposalTask);
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.Warning("SIPY plugin pilot shutdown was cancelled; unload was deferred");
            StartDeferredCleanup(loadedPlugin, disposalTask);
            return false;
        }
    }

    private void StartDeferredCleanup(
        LoadedConnectorPlugin loadedPlugin,
        Task disposalTask)
    {
        lock (_deferredCleanupGate)
        {
            // Skips a second deferral of the same task object. A different task replaces the
            // tracked one.
            if (ReferenceEquals(_deferredDisposalTask, disposalTask))
            {
                return;
            }

            _deferredDisposalTask = disposalTask;
            _deferredCleanupTask = CompleteDeferredCleanupAsync(loadedPlugin, disposalTask);
        }
    }

    /// <summary>
    /// Awaits disposal with no time limit and never rethrows, so the stored cleanup task does not
    /// fault. On failure it puts a still-resident plugin back for a later stop.
    /// </summary>
    private async Task CompleteDeferredCleanupAsync(LoadedConnectorPlugin loadedPlugin, Task disposalTask)
    {
        try
        {
            await disposalTask.ConfigureAwait(false);
            _logger.Information("SIPY plugin pilot deferred unload completed");
        }
        catch (Exception exception)
        {
            if (loadedPlugin.IsResident)
            {
                Interlocked.CompareExchange(ref _loadedPlugin, loadedPlugin, null);
            }

            _logger.Error(
                "SIPY plugin pilot deferred cleanup completed with a lifecycle failure. Exception type: {PluginExceptionType}",
                GetConnectorExceptionType(exception));
        }
    }

    /// <summary>
    /// Lifecycle exceptions report the connector's own type string; any other exception reports its
    /// full type name, or its short name if that is null.
    /// </summary>
    private static string GetConnectorExceptionType(Exception exception) =>
        exception is ConnectorPluginLifecycleException lifecycleException
            ? lifecycleException.ConnectorExceptionType
            : exception.GetType().FullName ?? exception.GetType().Name;

    /// <summary>
    /// Clamps at zero. A deadline two seconds past gives TimeSpan.Zero rather than a negative span,
    /// which WaitAsync would reject.
    /// </summary>
    private static TimeSpan GetRemainingTime(DateTimeOffset deadline)
    {
        var remaining = deadline - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private void LogDrainTimeout(ConnectorPluginRetirementSnapshot retirement)
    {
        var blockers = retirement.Capabilities.Blockers.Count == 0
            ? "none-known-to-host"
            : string.Join(
                ", ",
                retirement.Capabilities.Blockers.Select(
                    blocker => $"{blocker.Direction.ToString().ToLowerInvariant()}:{blocker.Name}@{blocker.Version}:leases={blocker.LeaseCount}"));
        var activeOperation = retirement.ActiveLifecycleOperation ?? "none";
        var inputSubscribers = retirement.SipRecIngressSubscribers.Count == 0
            ? "none-known-to-host"
            : string.Join(
                ", ",
                retirement.SipRecIngressSubscribers.Select(
                    subscriber => $"{subscriber.SubscriberId}:{subscriber.SubscriptionKind.ToString().ToLowerInvariant()}:" +
                        $"{subscriber.GenerationState.ToString().ToLowerInvariant()}:" +
                        $"queued={subscriber.QueuedMessageCount}:" +
                        $"routes={subscriber.OwnedCallRouteCount}:" +
                        $"callbacks={subscriber.InFlightCallbackCount}"));
        _logger.Error(
            "SIPY plugin pilot generation {ProviderGenerationId} did not drain before the service-shutdown deadline; lifecycle operation={LifecycleOperation}, outstanding host leases={OutstandingLeaseCount}, blockers={DrainBlockers}, SIPREC ingress subscribers={SipRecIngressSubscribers}. Unload was deferred",
            retirement.ProviderGenerationId,
            activeOperation,
            retirement.Capabilities.OutstandingLeaseCount,
            blockers,
            inputSubscribers);
    }

    /// <summary>
    /// Projects both publications to name, version and package id, dropping ProviderInstanceId. I3
    /// is listed even when CreateCapabilityRegistry was given no I3 registry.
    /// </summary>
    internal static IReadOnlyList<AvailableConnectorCapability> DescribeHostCapabilities() =>
        new[] { SipRecPublication, I3Publication }
            .Select(item => new AvailableConnectorCapability(
                item.Name,
                item.Version,
                item.ProviderPackageId))
            .ToArray();

    /// <summary>
    /// SIPREC is always registered. I3 is registered only when a registry is passed, with the
    /// II3IngressSource type given explicitly.
    /// </summary>
    public static ConnectorCapabilityRegistry CreateCapabilityRegistry(
        ISipRecIngressRouter ingressRouter,
        I3EndpointRegistry? i3EndpointRegistry = null)
    {
        var registry = new ConnectorCapabilityRegistry();
        registry.RegisterHostCapability(SipRecPublication, ingressRouter);
        if (i3EndpointRegistry is not null)
        {
            registry.RegisterHostCapability<II3IngressSource>(I3Publication, i3EndpointRegistry);
        }

        return registry;
    }
}
