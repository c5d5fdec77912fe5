using ObmeNo.Core.Capabilities;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// The host's capability registry: host capabilities registered at startup, capabilities published
/// by connector generations, and the leases taken on them. A generation accepts fresh work while it
/// has a live publication; disposing its last registration retires it.
/// </summary>
internal sealed class ConnectorCapabilityRegistry : IConnectorCapabilityRegistry, IConnectorIngressAdmissionGate
{
    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];

    /// <summary>
    /// Raised outside the lock whenever a Location provider capability is published or withdrawn.
    /// </summary>
    public event Action? LocationProvidersChanged;

    private sealed class Entry(ConnectorCapabilityIdentity identity, Type capabilityType, IConnectorCapability service, bool host, string providerGenerationId)
    {
        public ConnectorCapabilityIdentity Identity { get; } = identity;
        public Type CapabilityType { get; } = capabilityType;
        public IConnectorCapability Service { get; } = service;
        public bool Host { get; } = host;
        public string ProviderGenerationId { get; } = providerGenerationId;
        public bool Withdrawn { get; set; }
        public int Leases { get; set; }
    }

    public void RegisterHostCapability<TCapability>(ConnectorCapabilityPublication publication, TCapability service)
        where TCapability : class, IConnectorCapability
    {
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(service);
        lock (_gate)
        {
            _entries.Add(new Entry(Identity(publication), typeof(TCapability), service, host: true, publication.ProviderInstanceId));
        }
    }

    public IReadOnlyList<AvailableConnectorCapability> SnapshotHostCapabilities() => Snapshot(entry => entry.Host);

    public IReadOnlyList<AvailableConnectorCapability> SnapshotAvailableCapabilities() => Snapshot(_ => true);

    private IReadOnlyList<AvailableConnectorCapability> Snapshot(Func<Entry, bool> filter)
    {
        lock (_gate)
        {
            return _entries.Where(entry => !entry.Withdrawn && filter(entry))
                .Select(entry => new AvailableConnectorCapability(entry.Identity.Name, entry.Identity.Version, entry.Identity.ProviderPackageId))
                .Distinct()
                .ToArray();
        }
    }

    public ConnectorCapabilityGenerationSnapshot SnapshotGeneration(string providerGenerationId)
    {
        lock (_gate)
        {
            var provided = _entries.Where(entry => !entry.Host && entry.ProviderGenerationId == providerGenerationId).ToArray();
            var accepting = provided.Any(entry => !entry.Withdrawn);
            return new ConnectorCapabilityGenerationSnapshot(
                providerGenerationId,
                accepting,
                accepting,
                provided.Where(entry => entry.Leases > 0)
                    .Select(entry => new ConnectorCapabilityDrainBlocker(ConnectorCapabilityLeaseDirection.Provided, entry.Identity.Name, entry.Identity.Version, entry.Identity.ProviderPackageId, entry.Identity.ProviderInstanceId, entry.Leases))
                    .ToArray());
        }
    }

    public bool AcceptsFreshWork(string providerGenerationId)
    {
        lock (_gate)
        {
            return _entries.Any(entry => !entry.Host && !entry.Withdrawn && entry.ProviderGenerationId == providerGenerationId);
        }
    }

    /// <summary>
    /// Leases every live provider of TCapability, one per published service.
    /// </summary>
    public IReadOnlyList<IConnectorCapabilityLease<TCapability>> AcquireLocationProviders<TCapability>()
        where TCapability : class, ILocationProviderCapability
    {
        lock (_gate)
        {
            return _entries.Where(entry => !entry.Withdrawn && entry.Service is TCapability)
                .Select(entry => (IConnectorCapabilityLease<TCapability>)Take<TCapability>(entry))
                .ToArray();
        }
    }

    ValueTask<IConnectorCapabilityRegistration> IConnectorCapabilityRegistry.PublishCoreAsync(
        ConnectorCapabilityPublication publication,
        Type capabilityType,
        IConnectorCapability service,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var generationId = (service as ILocationProviderCapability)?.ProviderGenerationId ?? publication.ProviderInstanceId;
        var entry = new Entry(Identity(publication), capabilityType, service, host: false, generationId);
        lock (_gate) { _entries.Add(entry); }
        if (service is ILocationProviderCapability) { LocationProvidersChanged?.Invoke(); }
        return ValueTask.FromResult<IConnectorCapabilityRegistration>(new Registration(this, entry));
    }

    ValueTask<IConnectorCapabilityLease<TCapability>> IConnectorCapabilityRegistry.AcquireCoreAsync<TCapability>(
        ConnectorCapabilityRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // The newest matching publication wins, so a candidate generation replaces its predecessor.
            var entry = _entries.LastOrDefault(item =>
                !item.Withdrawn &&
                item.Service is TCapability &&
                string.Equals(item.Identity.Name, request.Name, StringComparison.OrdinalIgnoreCase) &&
                ConnectorSemanticVersion.IsInRange(item.Identity.Version, request.VersionRange));
            if (entry is null) { throw new InvalidOperationException($"Capability '{request.Name}' is not available."); }
            return ValueTask.FromResult<IConnectorCapabilityLease<TCapability>>(Take<TCapability>(entry));
        }
    }

    private Lease<TCapability> Take<TCapability>(Entry entry) where TCapability : class, IConnectorCapability
    {
        entry.Leases++;
        return new Lease<TCapability>(this, entry);
    }

    private void Release(Entry entry)
    {
        lock (_gate) { if (--entry.Leases == 0 && entry.Withdrawn) { _entries.Remove(entry); } }
    }

    /// <summary>
    /// Withdraws every publication a disposed generation left behind, so no entry keeps its code loaded.
    /// </summary>
    public void WithdrawGeneration(string providerGenerationId)
    {
        Entry[] left;
        lock (_gate) { left = _entries.Where(entry => !entry.Host && !entry.Withdrawn && entry.ProviderGenerationId == providerGenerationId).ToArray(); }
        foreach (var entry in left) { Withdraw(entry); }
    }

    private void Withdraw(Entry entry)
    {
        lock (_gate)
        {
            entry.Withdrawn = true;
            // A withdrawn entry stays while leases remain, so the generation snapshot can report them.
            _entries.RemoveAll(item => item.Withdrawn && item.Leases == 0);
        }
        if (entry.Service is ILocationProviderCapability) { LocationProvidersChanged?.Invoke(); }
    }

    private static ConnectorCapabilityIdentity Identity(ConnectorCapabilityPublication publication) =>
        new(publication.Name, publication.Version, publication.ProviderPackageId, publication.ProviderInstanceId);

    private sealed class Lease<TCapability>(ConnectorCapabilityRegistry registry, Entry entry) : IConnectorCapabilityLease<TCapability>
        where TCapability : class, IConnectorCapability
    {
        private int _disposed;
        public ConnectorCapabilityIdentity Identity => entry.Identity;
        public TCapability Service => (TCapability)entry.Service;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) { registry.Release(entry); }
            return ValueTask.CompletedTask;
        }
    }

    private sealed class Registration(ConnectorCapabilityRegistry registry, Entry entry) : IConnectorCapabilityRegistration
    {
        private int _disposed;
        public ConnectorCapabilityIdentity Identity => entry.Identity;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) { registry.Withdraw(entry); }
            return ValueTask.CompletedTask;
        }
    }
}
