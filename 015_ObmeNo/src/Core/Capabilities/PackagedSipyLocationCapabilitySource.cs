/*
 * Resolves location provider capabilities of a requested type from a connector capability
 * registry, caching one set of leases per type and optionally filtering them by a comma-separated
 * list of provider names. When the registry raises its change event, every cached set is refreshed
 * under a lock, and then each subscribed handler is invoked outside that lock; handler failures
 * are logged, not rethrown. A new subscriber is called once immediately, and disposing its
 * returned handle removes it. Disposal unhooks the event and releases all leases.
 */
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core.ConnectorPlugins;
using Serilog;
using System.Linq;

namespace ObmeNo.Core.Capabilities;

internal sealed class PackagedSipyLocationCapabilitySource : ILocationSipyCapabilitySource, IDisposable
{
    /// <summary>
    /// _gate guards the sets, the watchers and the disposed flag; _reconciliationGate keeps the
    /// immediate subscription callback from overlapping change-driven callbacks.
    /// </summary>
    private readonly ConnectorCapabilityRegistry _registry; private bool _disposed; private readonly object _gate = new(), _reconciliationGate = new();
    private readonly Dictionary<Type, IDiscoverySet> _sets = []; private readonly HashSet<Action> _watchers = [];
    public PackagedSipyLocationCapabilitySource(ConnectorCapabilityRegistry registry) { _registry = registry; _registry.LocationProvidersChanged += Changed; }
    /// <summary>
    /// The first call for a type acquires its leases. A null or blank setting returns every
    /// provider; otherwise "a, B" becomes ["a","B"], and a provider named "b" matches
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<T> Resolve<T>(string? configuredProviderNames) where T : class, ILocationProviderCapability { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); if (!_sets.TryGetValue(typeof(T), out IDiscoverySet? discovery)) _sets.Add(typeof(T), discovery = new DiscoverySet<T>(_registry)); var names = configuredProviderNames?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); return [.. ((DiscoverySet<T>)discovery).Services.Where(provider => string.IsNullOrWhiteSpace(configuredProviderNames) || names!.Contains(provider.ProviderName, StringComparer.OrdinalIgnoreCase))]; } }
    public IDisposable SubscribeChanges(Action handler) { ArgumentNullException.ThrowIfNull(handler); lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); _watchers.Add(handler); } var watcher = new Watcher(this, handler); try { lock (_reconciliationGate) handler(); return watcher; } catch { watcher.Dispose(); throw; } }
    private void Changed() { lock (_reconciliationGate) Reconcile(); }
    /// <summary>
    /// Handlers run on a snapshot taken outside _gate, so they can call Resolve or dispose their
    /// handle without deadlocking.
    /// </summary>
    private void Reconcile() { Action[] watchers; lock (_gate) { if (_disposed) return; foreach (var discovery in _sets.Values) discovery.Refresh(); watchers = [.. _watchers]; } foreach (var watcher in watchers) try { watcher(); } catch (Exception e) { Log.Error("Packaged Location source watcher failed. Exception type: {ExceptionType}", e.GetType().FullName); } }
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _registry.LocationProvidersChanged -= Changed; foreach (var discovery in _sets.Values) discovery.Dispose(); _sets.Clear(); _watchers.Clear(); } }
    private interface IDiscoverySet : IDisposable { void Refresh(); }
    private sealed class DiscoverySet<T>(ConnectorCapabilityRegistry registry) : IDiscoverySet where T : class, ILocationProviderCapability
    {
        private ConnectorCapabilityRegistry _registry = registry; private IReadOnlyList<IConnectorCapabilityLease<T>> _leases = registry.AcquireLocationProviders<T>();
        public IEnumerable<T> Services => _leases.Select(lease => lease.Service);
        /// <summary>
        /// A lease whose generation id is still present is kept, and its freshly acquired duplicate
        /// is disposed. For example, current {g1,g2} and discovered {g2,g3} retain the old g2 lease
        /// plus the new g3 lease, and then dispose g1.
        /// </summary>
        public void Refresh() { var current = _leases; var discovered = _registry.AcquireLocationProviders<T>(); var retained = new List<IConnectorCapabilityLease<T>>(); foreach (var lease in discovered) { var existing = current.FirstOrDefault(item => item.Service.ProviderGenerationId == lease.Service.ProviderGenerationId); retained.Add(existing ?? lease); if (existing != null) lease.DisposeAsync().GetAwaiter().GetResult(); } _leases = retained; foreach (var stale in current.Where(item => !retained.Contains(item))) stale.DisposeAsync().GetAwaiter().GetResult(); }
        public void Dispose() { foreach (var lease in _leases) lease.DisposeAsync().GetAwaiter().GetResult(); _leases = Array.Empty<IConnectorCapabilityLease<T>>(); }
    }
	
    private sealed class Watcher(PackagedSipyLocationCapabilitySource owner, Action handler) : IDisposable
    {
        private PackagedSipyLocationCapabilitySource _owner = owner; private Action _handler = handler;
        public void Dispose() { lock (_owner._gate) _owner._watchers.Remove(_handler); }
    }
}
