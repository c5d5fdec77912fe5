/*
 * Declares the registry's settings keys, dependencies and shared state. The maps and flags below
 * are guarded by _gate, while _reconcileGate lets only one ReconcileAsync or DisposeAsync run at a
 * time. _admissionGate is installed with Interlocked and read with Volatile instead of under the
 * lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.I3;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Models.AppConnect;
using Serilog;

namespace ObmeNo.Core.Capabilities;

public sealed partial class I3EndpointRegistry : II3IngressSource, IConnectorCapability, IConnectorIngressGenerationControl,
    IConnectorIngressAdmissionGateConsumer, IAsyncDisposable
{
    /// <summary>
    /// Connector variable names read by ParseConfiguration, ResolveConfigurations and
    /// UsesHostOwnership.
    /// </summary>
    internal const string EnabledKey = "Sipy:I3:Enabled";
    internal const string ListenAddressKey = "Sipy:I3:ListenAddress";
    internal const string PortKey = "Sipy:I3:Port";
    internal const string UseTlsKey = "Sipy:I3:UseTls";
    internal const string PathKey = "Sipy:I3:Path";
    internal const string LogEventsKey = "Sipy:I3:LogEvents";
    internal const string CorrelationTtlKey = "Sipy:I3:CorrelationTtlSeconds";
    internal const string HostOwnedKey = "Sipy:I3:HostOwnedEndpoint";

    private readonly II3EndpointListenerFactory _listenerFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Limit on call entries across live and retired endpoints, checked before a new call is
    /// admitted and before a reconcile that moves calls.
    /// </summary>
    private readonly int _maxTrackedCallEntries;
    private readonly TimeSpan _disposalWait;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _reconcileGate = new(1, 1);
    private readonly Dictionary<SocketKey, ListenerBinding> _bindings = new();
    private readonly Dictionary<string, EndpointState> _endpoints = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RetiredEndpointOwners> _retiredEndpointOwners = new();
    
    /// <summary>
    /// Starts at the default minimum value, so the first retired-owner check sweeps immediately.
    /// </summary>
    private DateTimeOffset _nextRetiredOwnerSweepAt;
    private long _nextGenerationOrder;
    private bool _disposed;
    /// <summary>
    /// AsyncLocal, so the marker flows with each handler's async context and stays separate between
    /// concurrent deliveries. Being static, it is shared by all registry instances.
    /// </summary>
    private static readonly AsyncLocal<Consumer?> CurrentCallbackConsumer = new();
    private IConnectorIngressAdmissionGate? _admissionGate;

    /// <summary>
    /// A zero or negative call limit or disposal wait throws. The logger is re-scoped to this type.
    /// </summary>
    internal I3EndpointRegistry(
        II3EndpointListenerFactory listenerFactory,
        TimeProvider timeProvider,
        ILogger logger,
        IServiceProvider? serviceProvider = null,
        int maxTrackedCallEntries = 100000,
        TimeSpan? disposalWait = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxTrackedCallEntries);
        if (disposalWait is { } wait && wait <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(disposalWait));
        }

        _listenerFactory = listenerFactory ?? throw new ArgumentNullException(nameof(listenerFactory));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<I3EndpointRegistry>();
        _serviceProvider = serviceProvider;
        _maxTrackedCallEntries = maxTrackedCallEntries;
        _disposalWait = disposalWait ?? TimeSpan.FromSeconds(30);
    }
}
