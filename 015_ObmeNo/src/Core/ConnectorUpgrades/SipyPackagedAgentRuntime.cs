/*
 * Connects a packaged SIPY connector family to the connector-upgrade runtime and controls its
 * startup and shutdown. The registration builds the retirement policy, the upgrade runtime, the
 * cutover readiness check and the family runtime, then hands the runtime to the owner. Its
 * bootstrap callback captures the configured instances and records a target inventory, which
 * GetTargetInventory later matches by release set and revision. The hosted service runs startup
 * recovery and releases the bootstrap configuration in a finally block. On stop it starts shutdown
 * once and retires each owned generation, polling until that generation is no longer retained. The
 * startup guard reads the durable selection to decide whether built-in SIPY is blocked, and the
 * readiness check rejects any candidate that is unhealthy or not accepting fresh work.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Registers the family under a fixed package id. It is also the inventory source, since the
/// constructor passes itself into the upgrade runtime.
/// </summary>
internal sealed class SipyPackagedAgentFamilyRegistration : IConnectorReleaseSetFamilyRegistration,
    IConnectorPluginTargetInventorySource
{
    private readonly SipyPackagedAgentOwner _owner;
    private readonly ConnectorCapabilityRegistry _registry;
    /// <summary>
    /// Written only by CaptureBootstrapAsync, so GetTargetInventory throws until a bootstrap has
    /// run.
    /// </summary>
    private ConnectorPluginTargetInventory? _inventory;

    public string PackageId => "sollevia.connector.sipy";
    public SipyConnectorFamilyRuntime Runtime { get; }
    IConnectorReleaseSetFamilyRuntime IConnectorReleaseSetFamilyRegistration.Runtime => Runtime;

    public SipyPackagedAgentFamilyRegistration(
        SipyPackagedAgentOwner owner,
        ConnectorCapabilityRegistry registry,
        ConnectorPluginHost host,
        ConnectorPackageSelectionStore store,
        IConnectorStagedPackageVerifier verifier,
        SolleVia.DataAgent.ConnectorContracts.SipRec.ISipRecIngressRouter router,
        TimeProvider clock)
    {
        _owner = owner;
        _registry = registry;
        // The router is cast to the concrete SipRecIngressRouter, so any other
        // ISipRecIngressRouter implementation fails here with an InvalidCastException.
        SipyConnectorRetirementPolicy retirement = new(
            (SipRecIngressRouter)router, Log.ForContext<SipyConnectorRetirementPolicy>(), clock);
        // The upgrade runtime receives this registration as its inventory source and
        // retirement.PrepareAsync as its retirement hook.
        ConnectorPluginFamilyUpgradeRuntime upgrades = new(PackageId, host, store, verifier, owner, this,
            retirement.PrepareAsync, clock);
        SipyPackagedCutoverReadiness readiness = new(registry, Log.ForContext<SipyPackagedCutoverReadiness>());
        SipyConnectorFamilyRuntime runtime = new(
            upgrades,
            host,
            owner.EnabledInstanceIds,
            CaptureBootstrapAsync,
            readiness.ValidateAsync,
            Log.ForContext<SipyConnectorFamilyRuntime>(),
            prepareHostConsumers: owner.PrepareHostConsumersAsync);
        Runtime = runtime;
        // The owner gets the runtime and a host-capability snapshot delegate during construction,
        // before any bootstrap can run.
        owner.AttachRuntime(runtime, registry.SnapshotHostCapabilities);
    }

    private async ValueTask<SipyConnectorFamilyBootstrap> CaptureBootstrapAsync(
        ConnectorSelectedPackage selection, CancellationToken token)
    {
        // An empty instance list means a durable selection exists with nothing configured, and
        // startup stops with an exception instead of continuing.
        IReadOnlyList<ConnectorDto> instances = await _owner.WaitForConfigurationAsync(token).ConfigureAwait(false);
        if (instances.Count == 0) throw new InvalidOperationException(
            "The durably selected SIPY family has no configured instances; explicit selection recovery is required.");
        // On success the lease passes to the returned bootstrap object. The catch disposes it only
        // when building that object fails.
        IDisposable bootstrapLease = await _owner.AcquireBootstrapConfigurationAsync(token).ConfigureAwait(false);
        try
        {
            // Each bootstrap gets a new release set id: a Guid in "N" format, which is 32 hex
            // digits without hyphens. It is paired with the current revision and a capability
            // snapshot, and lists no available packages.
            _inventory = new ConnectorPluginTargetInventory(Guid.NewGuid().ToString("N"),
                _owner.ConfigurationRevision, _registry.SnapshotAvailableCapabilities(),
                Array.Empty<AvailableConnectorPackage>());
            // Creates one upgrade instance per configured connector, carrying its id, the same
            // revision and its active flag.
            return new SipyConnectorFamilyBootstrap(_inventory, instances.Select(item =>
                    new ConnectorFamilyUpgradeInstance(SipyPackagedAgentOwner.Id(item),
                        _owner.ConfigurationRevision, item.IsActive)).ToArray(),
                bootstrapLease);
        }
        catch { bootstrapLease.Dispose(); throw; }
    }

    /// <summary>
    /// Both ids must match the latest bootstrap exactly. After a second bootstrap, a request
    /// carrying the first Guid throws.
    /// </summary>
    public ConnectorPluginTargetInventory GetTargetInventory(string releaseSetId, string configurationRevision)
    {
        // The field is read once, so the check and the return use the same instance.
        ConnectorPluginTargetInventory? inventory = _inventory;
        if (inventory == null || inventory.ReleaseSetId != releaseSetId ||
            inventory.ConfigurationRevision != configurationRevision)
        {
            throw new InvalidOperationException(
                "No SIPY startup inventory matches the requested revision.");
        }
        return inventory;
    }
}

internal sealed class SipyPackagedAgentHostedService : BackgroundService
{
    private readonly ConnectorUpgradeStartupRecovery _recovery;
    private readonly SipyPackagedAgentFamilyRegistration _registration;
    private readonly SipyPackagedAgentOwner _owner;
    private readonly TimeProvider _clock;
    private readonly IHostApplicationLifetime? _lifetime;
    private readonly object _shutdownGate = new();
    private Task? _shutdownTask;
    private CancellationTokenRegistration _stoppingRegistration;

    public SipyPackagedAgentHostedService(ConnectorUpgradeStartupRecovery recovery,
        SipyPackagedAgentFamilyRegistration registration,
        SipyPackagedAgentOwner owner,
        TimeProvider clock,
        IHostApplicationLifetime? lifetime = null)
    {
        _recovery = recovery; _registration = registration;
        _owner = owner; _clock = clock; _lifetime = lifetime;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // ApplicationStopping calls BeginShutdown before StopAsync runs. Without a lifetime, the
        // registration is default and disposing it does nothing.
        _stoppingRegistration = _lifetime?.ApplicationStopping.Register(
            _registration.Runtime.BeginShutdown) ?? default;
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using CancellationTokenSource shutdown = CancellationTokenSource
            .CreateLinkedTokenSource(stoppingToken, _lifetime?.ApplicationStopping
                ?? CancellationToken.None);
        // The outer try makes the finally release the bootstrap configuration however recovery
        // ends, including the early return on cancellation. The linked token trips on either the
        // host stopping token or ApplicationStopping.
        try
        {
            try
            {
                ConnectorStartupRecoveryResult result = await _recovery
                    .RecoverAsync(shutdown.Token).ConfigureAwait(false);
                // Diagnostics are only logged as warnings; recovery is still treated as finished.
                foreach (ConnectorStartupRecoveryDiagnostic diagnostic in result.Diagnostics)
                {
                    Log.Warning("Packaged SIPY startup condition {Condition} for {PackageId}: {Message}",
                        diagnostic.Condition, diagnostic.PackageId, diagnostic.Message);
                }
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                // Any other failure is logged by exception type only, and the service keeps
                // running.
                Log.Error("Packaged SIPY startup failed; built-in fallback remains blocked. Exception type={ExceptionType}",
                    exception.GetType().FullName);
            }
        }
        finally { await _owner.ReleaseBootstrapConfigurationAsync().ConfigureAwait(false); }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // The lock makes repeated or concurrent StopAsync calls share one task. The caller's token
        // is ignored.
        lock (_shutdownGate)
        {
            return _shutdownTask ??= Task.Run(StopOwnedResourcesAsync);
        }
    }

    private async Task StopOwnedResourcesAsync()
    {
        // Shutdown begins first. Then base.StopAsync cancels ExecuteAsync and waits for it,
        // pending recovery is cancelled, the lease is released, and only after that are
        // generations cleaned up.
        _registration.Runtime.BeginShutdown();
        // CancellationToken.None makes the base stop wait for ExecuteAsync to finish, with no time
        // limit from the caller.
        await base.StopAsync(CancellationToken.None).ConfigureAwait(false);
        _recovery.CancelPendingRecoveryAfterStop();
        await _owner.ReleaseBootstrapConfigurationAsync().ConfigureAwait(false);
        // Quarantined cleanup runs alongside one cleanup per owned generation, and WhenAll waits
        // for every one of them.
        List<Task> cleanups = [_registration.Runtime.AwaitQuarantinedCleanupAsync(_clock)];
        foreach (IConnectorRuntimeGeneration generation in _registration.Runtime.SnapshotOwnedGenerations())
            cleanups.Add(CleanupAsync(generation));
        await Task.WhenAll(cleanups).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the ApplicationStopping callback before the base disposal.
    /// </summary>
    public override void Dispose() { _stoppingRegistration.Dispose(); base.Dispose(); }

    /// <summary>
    /// A generation counts as retained while it is resident or still in the owned snapshot. The
    /// cast requires each generation to be a LoadedConnectorPlugin.
    /// </summary>
    private Task CleanupAsync(IConnectorRuntimeGeneration generation) => AwaitCleanupAsync(generation,
        () => ((LoadedConnectorPlugin)generation).IsResident || _registration.Runtime.SnapshotOwnedGenerations()
            .Contains(generation),
        async () =>
        {
            // Draining starts before retirement. The stop request gives a deadline 30 seconds
            // after the current clock time.
            _registration.Runtime.BeginGenerationDrain(generation);
            return await _registration.Runtime.BeginRetirementAsync(generation,
                new ConnectorStopRequest(ConnectorStopReason.Shutdown,
                    _clock.GetUtcNow().AddSeconds(30)), CancellationToken.None).ConfigureAwait(false);
        },
        _registration.Runtime.RetryQuarantinedCleanupAsync,
        _clock, Log.ForContext<SipyPackagedAgentHostedService>());

    /// <summary>
    /// Retries retirement until isRetained is false, with no timeout and no cancellation, so it can
    /// keep looping while a generation stays retained.
    /// </summary>
    internal static async Task AwaitCleanupAsync(
        IConnectorRuntimeGeneration generation,
        Func<bool> isRetained,
        Func<ValueTask<ConnectorGenerationRetirementResult>> retire,
        Func<ValueTask> retryQuarantine,
        TimeProvider clock, global::Serilog.ILogger logger)
    {
        // Holds the last failure type logged, so repeats in a row are logged once. For example,
        // three IncompleteRetirement results log one error, while alternating types log each time.
        string? lastFailure = null;
        void LogFailure(string? failure)
        {
            // A null failure type from the result is reported as IncompleteRetirement.
            failure ??= "IncompleteRetirement";
            if (lastFailure == failure) return;
            lastFailure = failure;
            logger.Error("Packaged SIPY shutdown cleanup remains blocked for {GenerationId}; failure type={FailureType}",
                generation.ProviderGenerationId, failure);
        }
        while (isRetained())
        {
            try
            {
                ConnectorGenerationRetirementResult result = await retire().ConfigureAwait(false);
                // While completion is deferred, waits up to one second. If the deferred task
                // finishes, its result replaces the current one; otherwise quarantine cleanup is
                // retried and the wait repeats.
                while (!result.Completed && result.DeferredCompletion != null)
                {
                    using CancellationTokenSource fastPoll = new();
                    Task<ConnectorGenerationRetirementResult> deferred = result.DeferredCompletion;
                    Task delay = Task.Delay(TimeSpan.FromSeconds(1), clock, fastPoll.Token);
                    await Task.WhenAny(deferred, delay).ConfigureAwait(false);
                    if (deferred.IsCompleted)
                    {
                        // Cancels the pending one-second delay timer, since the deferred result
                        // has arrived.
                        fastPoll.Cancel();
                        result = await deferred.ConfigureAwait(false);
                    }
                    else await retryQuarantine().ConfigureAwait(false);
                }
                // A failure is logged only if the generation is still retained after retirement
                // returns.
                if (isRetained()) LogFailure(result.FailureType);
            }
            catch (Exception exception)
            {
                LogFailure(exception.GetType().FullName);
            }
            // Between attempts it waits one second and retries quarantine before calling retire
            // again.
            if (!isRetained()) return;
            await Task.Delay(TimeSpan.FromSeconds(1), clock, CancellationToken.None).ConfigureAwait(false);
            try { await retryQuarantine().ConfigureAwait(false); }
            catch (Exception exception) { LogFailure(exception.GetType().FullName); }
        }
    }
}

/// <summary>Fail-closed settings snapshot with one durable startup read. Later durable ownership
/// changes must enter through supported selection control and restart, never settings mutation.</summary>
internal sealed class SipyPackagedAgentStartupGuard : IHostedService, IPackagedSipyAgentOwner
{
    private readonly ConnectorPackageSelectionStore _store;
    private readonly SipyPackagedAgentOptions _options;
    private readonly global::Serilog.ILogger _logger;
    /// <summary>
    /// Serializes StartAsync and the configuration-poll reads.
    /// </summary>
    private readonly SemaphoreSlim _selectionGate = new(1, 1);
    /// <summary>
    /// Starts true, so built-in SIPY stays blocked until a successful read finds no SIPY selection.
    /// It is volatile because OwnsSipy reads it outside the gate.
    /// </summary>
    private volatile bool _blocksBuiltIn = true;
    /// <summary>
    /// Once set, later calls return without reading the store again.
    /// </summary>
    private bool _selectionRead;
    /// <summary>
    /// Last logged read failure type. It suppresses repeated error logs and lets one recovery
    /// message be logged after a failure.
    /// </summary>
    private string? _readFailureType;

    public SipyPackagedAgentStartupGuard(ConnectorPackageSelectionStore store,
        SipyPackagedAgentOptions options, global::Serilog.ILogger logger)
    {
        _store = store; _options = options; _logger = logger;
    }

    public bool OwnsSipy => _blocksBuiltIn;
    public string? PackageVersion { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken) => ReadSelectionAsync(cancellationToken);
    private async Task ReadSelectionAsync(CancellationToken cancellationToken)
    {
        await _selectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_selectionRead) return;
            ConnectorPackageSelectionState selection =
                await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one entry matches the package id
            // case-insensitively.
            ConnectorPackageFamilySelection? family = selection.Packages.SingleOrDefault(family =>
                string.Equals(family.PackageId, "sollevia.connector.sipy", StringComparison.OrdinalIgnoreCase));
            PackageVersion = family?.CurrentKnownGood.Version;
            _blocksBuiltIn = family != null;
            _selectionRead = true;
            // A selected package with the runtime disabled keeps built-in SIPY blocked and logs an
            // error.
            if (!_options.Enabled && family != null) _logger.Error(
                "SIPY startup is blocked because a durable package is selected but ConnectorUpgrades:SipyRuntime:Enabled is false. Restore the opt-in or use supported selection recovery and restart; unrelated connectors may start. Built-in fallback is prohibited");
            else if (_readFailureType != null && family == null) _logger.Information(
                "SIPY package selection journal is readable and no SIPY package is selected; normal built-in SIPY configuration may resume. Connector-upgrade recovery remains separate");
            _readFailureType = null;
        }
        catch (Exception exception) when (!_options.Enabled &&
            (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested))
        {
            // Read failures are swallowed only when the runtime is disabled and the caller has not
            // cancelled; otherwise they propagate. _blocksBuiltIn keeps its earlier value, which
            // starts as true.
            string failureType = exception.GetType().FullName ?? exception.GetType().Name;
            if (_readFailureType != failureType)
                _logger.Error("SIPY startup is blocked because its package selection journal is unreadable. Ownership will be retried on later configuration polls; unrelated connectors may start. Persistent failures require supported journal recovery. Exception type={ExceptionType}", failureType);
            _readFailureType = failureType;
        }
        finally { _selectionGate.Release(); }
    }
    /// <summary>
    /// When the runtime is disabled, each configuration poll retries the selection read until it
    /// succeeds. The desired configuration is returned unchanged either way.
    /// </summary>
    public async Task<AgentDto> PrepareConfigurationAsync(AgentDto desired, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_options.Enabled)
            await ReadSelectionAsync(cancellationToken).ConfigureAwait(false);
        return desired;
    }

    public void ConfigurationApplied(bool endpointsValid) { }

    /// <summary>
    /// Always false for every connector id.
    /// </summary>
    public bool IsRunning(int connectorId) => false;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

internal sealed class SipyPackagedCutoverReadiness
{
    private readonly ConnectorCapabilityRegistry _registry;
    private readonly global::Serilog.ILogger? _logger;
    public SipyPackagedCutoverReadiness(ConnectorCapabilityRegistry registry, global::Serilog.ILogger? logger = null)
    {
        _registry=registry;
        _logger=logger;
    }

    /// <summary>
    /// Checks candidates one at a time and throws at the first one that fails. Success is logged
    /// with the candidate count.
    /// </summary>
    public async ValueTask ValidateAsync(SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSet releaseSet,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates, CancellationToken cancellationToken)
    {
        foreach (IConnectorRuntimeGeneration candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ConnectorHealthSnapshot health = await candidate.GetHealthAsync(cancellationToken).ConfigureAwait(false);
            ConnectorCapabilityGenerationSnapshot snapshot = _registry.SnapshotGeneration(candidate.ProviderGenerationId);
            // A candidate must report Healthy, its snapshot must be accepting acquisitions, and
            // the registry must accept fresh work for its generation.
            if (health.Status != ConnectorHealthStatus.Healthy || !snapshot.AcceptingAcquisitions || !_registry.AcceptsFreshWork(candidate.ProviderGenerationId))
                throw new InvalidOperationException("A SIPY candidate is unhealthy or not ready to accept fresh work.");
        }
        _logger?.Information("SIPY cutover readiness succeeded for {ReleaseSetId}; enabled instances={InstanceCount}",
            releaseSet.ReleaseSetId, candidates.Count);
    }
}
