using System.Runtime.Loader;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.ConnectorUpgrades;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// One loaded generation of a connector plugin: the plugin instance and the collectible load
/// context its assemblies live in. The generation stays resident until its load context has been
/// unloaded and collected.
/// </summary>
internal sealed class LoadedConnectorPlugin : IConnectorRuntimeGeneration, IAsyncDisposable
{
    private IConnectorPlugin _plugin;
    private readonly ConnectorCapabilityRegistry _registry;
    private readonly WeakReference _loadContext;
    private AssemblyLoadContext? _ownedLoadContext;
    private readonly Func<string, IReadOnlyList<SipRecIngressSubscriberSnapshot>> _sipRecSubscribers;
    private volatile string? _activeLifecycleOperation;
    private volatile bool _stopStarted;
    private volatile bool _stopCompleted;
    private int _retirementStarted;
    private Task? _disposal;

    public LoadedConnectorPlugin(
        IConnectorPlugin plugin,
        AssemblyLoadContext loadContext,
        string providerGenerationId,
        ConnectorCapabilityRegistry registry,
        Func<string, IReadOnlyList<SipRecIngressSubscriberSnapshot>>? sipRecSubscribers = null)
    {
        _plugin = plugin;
        Identity = plugin.Identity;
        _ownedLoadContext = loadContext;
        _loadContext = new WeakReference(loadContext, trackResurrection: true);
        ProviderGenerationId = providerGenerationId;
        _registry = registry;
        _sipRecSubscribers = sipRecSubscribers ?? (_ => Array.Empty<SipRecIngressSubscriberSnapshot>());
    }

    public ConnectorIdentity Identity { get; }

    public string InstanceId => Identity.InstanceId;

    public string ProviderGenerationId { get; }

    /// <summary>
    /// True until the load context is unloaded and collected, so a caller can tell whether the
    /// plugin's code still holds memory in this process.
    /// </summary>
    public bool IsResident
    {
        get
        {
            if (_ownedLoadContext is not null) { return true; }
            // An unloaded context goes only after its finalizers have run, so one collection is not enough.
            for (var pass = 0; pass < 3 && _loadContext.IsAlive; pass++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return _loadContext.IsAlive;
        }
    }

    public ValueTask StartAsync(CancellationToken cancellationToken) =>
        RunAsync("start", () => _plugin.StartAsync(cancellationToken));

    public async ValueTask<ConnectorHealthSnapshot> GetHealthAsync(CancellationToken cancellationToken)
    {
        try { return await _plugin.GetHealthAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        { throw new ConnectorPluginLifecycleException("health", exception.GetType().FullName ?? exception.GetType().Name, exception); }
    }

    /// <summary>
    /// Reads the plugin's own health while it retires, so a retirement policy can see the work it
    /// still holds.
    /// </summary>
    public ValueTask<ConnectorHealthSnapshot> ReadRetirementHealthAsync(CancellationToken cancellationToken) =>
        GetHealthAsync(cancellationToken);

    /// <summary>
    /// Tells the plugin, once, to refuse new work while its existing work drains; a plugin without
    /// drain control simply keeps running until it is stopped.
    /// </summary>
    public void BeginRetirement()
    {
        if (Interlocked.Exchange(ref _retirementStarted, 1) == 0 && _plugin is IConnectorGenerationDrainControl drain)
        {
            drain.BeginGenerationDrain();
        }
    }

    /// <summary>
    /// Stops the plugin, then waits until the deadline for every lease on its capabilities to be
    /// released. Leases still held at the deadline fail the stop with the retirement snapshot.
    /// </summary>
    public async ValueTask StopAsync(ConnectorStopRequest request, CancellationToken cancellationToken)
    {
        _stopStarted = true;
        await RunAsync("stop", () => _plugin.StopAsync(request, cancellationToken)).ConfigureAwait(false);
        while (_registry.SnapshotGeneration(ProviderGenerationId).OutstandingLeaseCount > 0)
        {
            var remaining = request.DrainDeadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) { throw new ConnectorPluginDrainTimeoutException(SnapshotRetirement()); }
            await Task.Delay(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
        }
        _stopCompleted = true;
    }

    public ConnectorPluginRetirementSnapshot SnapshotRetirement() => new(
        Identity.PackageId,
        Identity.PackageVersion,
        InstanceId,
        ProviderGenerationId,
        _activeLifecycleOperation,
        _stopStarted,
        _stopCompleted,
        _registry.SnapshotGeneration(ProviderGenerationId),
        _sipRecSubscribers(ProviderGenerationId));

    /// <summary>
    /// Disposes the plugin once and unloads its load context; repeated calls share the first disposal.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_loadContext)
        {
            _disposal ??= DisposeCoreAsync();
            return new ValueTask(_disposal);
        }
    }

    private async Task DisposeCoreAsync()
    {
        await RunAsync("dispose", () => _plugin.DisposeAsync()).ConfigureAwait(false);
        // Nothing of the disposed plugin may stay reachable, or its load context is never collected.
        _registry.WithdrawGeneration(ProviderGenerationId);
        _plugin = null!;
        var loadContext = Interlocked.Exchange(ref _ownedLoadContext, null);
        if (loadContext?.IsCollectible is true) { loadContext.Unload(); }
    }

    private async ValueTask RunAsync(string operation, Func<ValueTask> action)
    {
        _activeLifecycleOperation = operation;
        try { await action().ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        { throw new ConnectorPluginLifecycleException(operation, exception.GetType().FullName ?? exception.GetType().Name, exception); }
        finally { _activeLifecycleOperation = null; }
    }
}
