namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Besides StopAsync, plugins are also disposed asynchronously through IAsyncDisposable, so
/// StopAsync is not the only teardown path.
/// </summary>
public interface IConnectorPlugin : IAsyncDisposable
{
    ConnectorIdentity Identity { get; }

    ValueTask InitializeAsync(
        IConnectorHostContext host,
        ConnectorConfiguration configuration,
        CancellationToken cancellationToken);

    ValueTask StartAsync(CancellationToken cancellationToken);

    ValueTask StopAsync(
        ConnectorStopRequest request,
        CancellationToken cancellationToken);

    ValueTask<ConnectorHealthSnapshot> GetHealthAsync(
        CancellationToken cancellationToken);
}

public interface IConnectorHostContext
{
    string HostApiVersion { get; }

    /// <summary>
    /// This is a plain string, like the generation ids carried by location capabilities, delivery
    /// leases and SIPREC subscriptions.
    /// </summary>
    string ProviderGenerationId { get; }

    IConnectorLogger Logger { get; }

    IConnectorTelemetry Telemetry { get; }

    IConnectorCapabilityRegistry Capabilities { get; }
}

public interface IConnectorCallCdrPolicyContext
{
    IConnectorCallCdrPolicy GetCallCdrPolicy();
}

public interface IConnectorPlatformBindingContext
{
    ConnectorPlatformRoute GetPlatformRoute();
}

public interface IConnectorLogger
{
    void Write(ConnectorLogEntry entry);
}

public interface IConnectorTelemetry
{
    void RecordCounter(
        string name,
        long delta,
        IReadOnlyDictionary<string, string> tags);

    void RecordDuration(
        string name,
        TimeSpan duration,
        IReadOnlyDictionary<string, string> tags);
}

public interface IConnectorGenerationDrainControl
{
    void BeginGenerationDrain();
}

/// <summary>
/// TCapability is covariant (out), so a lease of a derived capability can be used where a lease of
/// its base capability type is expected.
/// </summary>
public interface IConnectorCapabilityLease<out TCapability> : IAsyncDisposable
    where TCapability : class, IConnectorCapability
{
    ConnectorCapabilityIdentity Identity { get; }

    TCapability Service { get; }
}

public interface IConnectorCapabilityRegistration : IAsyncDisposable
{
    ConnectorCapabilityIdentity Identity { get; }
}

public interface ILocationProviderDeliveryContext
{
    string ProviderGenerationId { get; }

    /// <summary>
    /// The lease is IDisposable and carries its own ProviderGenerationId alongside the one on this
    /// context.
    /// </summary>
    ILocationProviderDeliveryLease AcquireLease();
}

public interface ILocationProviderDeliveryLease : IDisposable
{
    string ProviderGenerationId { get; }

    /// <summary>
    /// RetryableFailure and PermanentFailure are separate outcomes so callers can decide whether to
    /// resend the record.
    /// </summary>
    ValueTask<ConnectorLocationDeliveryOutcome> DeliverLocationAsync(
        ConnectorLocationRecord record,
        CancellationToken cancellationToken);
}

public interface ILocationSipyCapabilitySource
{
    /// <summary>
    /// Resolves the ordered candidate list for an operator-configured provider
    /// name list (split on comma/space at the use site). Empty / whitespace
    /// list yields one candidate per SIPY capability currently registered;
    /// a populated list yields the registered SIPY capabilities whose
    /// ProviderName matches an entry, ordered by configuration order with
    /// ties broken by ordinal ProviderInstanceId. Names that do not currently
    /// match a registered provider are omitted (no placeholder leases). When
    /// no provider matches the configured list, the returned list is empty.
    /// </summary>
    IReadOnlyList<TCapability> Resolve<TCapability>(string configuredProviderNames)
        where TCapability : class, ILocationProviderCapability;

    /// <summary>
    /// Subscribes a handler that fires synchronously after each change to the
    /// set of registered SIPY-derived location capabilities: a capability
    /// matching <see cref="ILocationProviderCapability"/> registers or unregisters.
    /// The handler does NOT receive the resolved set so it cannot stale-cache
    /// resolved leases without recording its own resolution policy. Disposal
    /// stops delivery.
    /// </summary>
    IDisposable SubscribeChanges(Action handler);
}

/// <summary>
/// This is the common base for the I3 feed, PRR feed, telephony sessions, SIPY positions and
/// lifecycle capabilities. It is also the constraint on ILocationSipyCapabilitySource.Resolve.
/// </summary>
public interface ILocationProviderCapability : IConnectorCapability
{
    string ProviderInstanceId { get; }

    string ProviderGenerationId { get; }

    /// <summary>
    /// Only Active or Draining; ConnectorGenerationState has no stopped value.
    /// </summary>
    ConnectorGenerationState GenerationState { get; }

    string ProviderName { get; }

    ILocationProviderDeliveryContext DeliveryContext { get; }
}

[ConnectorCapabilityContract("location.i3-feed", "1.0.0")]
public interface ILocationI3FeedCapability : ILocationProviderCapability
{
    IDisposable SubscribeI3Location(Action<ILocationI3Delivery> handler);
}

[ConnectorCapabilityContract("location.prr-feed", "1.0.0")]
public interface ILocationPrrFeedCapability : ILocationProviderCapability
{
    bool IsPrrFeedReady { get; }

    IDisposable SubscribePrrLocation(Action<ILocationPrrDelivery> handler);
}

/// <summary>
/// Because it extends ITelephonySessionLookup, an I3 handler can look up sessions from the delivery
/// itself, without a separate telephony capability.
/// </summary>
public interface ILocationI3Delivery : ITelephonySessionLookup
{
    I3LocationEvent Event { get; }

    string ProviderInstanceId { get; }

    string ProviderGenerationId { get; }

    string ProviderName { get; }

    ILocationProviderDeliveryContext DeliveryContext { get; }
}

public interface ILocationPrrDelivery
{
    string ProviderInstanceId { get; }

    string ProviderGenerationId { get; }

    string ProviderName { get; }

    ILocationProviderDeliveryContext DeliveryContext { get; }

    bool IsLocationBlocked { get; }

    PrrCallCorrelationSnapshot Context { get; }

    IReadOnlyList<PrrLocationSnapshot> Locations { get; }
}

[ConnectorCapabilityContract("telephony.sessions", "1.0.0")]
public interface ITelephonySessionsCapability : ILocationProviderCapability, ITelephonySessionLookup
{
    /// <summary>
    /// Positions are looked up by a long id, while the inherited lookups take string identifiers.
    /// </summary>
    TelephonySessionSnapshot FindSessionByPosition(long positionId);
}

public interface ITelephonySessionLookup
{
    TelephonySessionSnapshot FindSessionByIdentifier(string identifier);

    TelephonySessionSnapshot FindSessionByNenaCallId(string nenaCallId);

    /// <summary>
    /// This is the per-call-taker check; a PRR delivery instead exposes IsLocationBlocked as a
    /// property.
    /// </summary>
    bool IsLocationBlocked(string callTakerIdentifier);
}

public enum TelephonyLifecycleEventKind
{
    Created,
    Ended
}

[ConnectorCapabilityContract("sipy.positions", "1.0.0")]
public interface ISipyPositionsCapability : ILocationProviderCapability
{
    TelephonyPositionSnapshot FindPositionByStationId(string stationId);
}

/// <summary>
/// This contract is at 2.0.0, while the other capabilities here are at 1.0.0. The attribute name
/// and version together form the attested identity.
/// </summary>
[ConnectorCapabilityContract("platform.transport", "2.0.0")]
public interface IConnectorPlatformTransport : IConnectorCapability
{
    ValueTask<ConnectorPlatformResponse> SendAsync(
        ConnectorPlatformRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned session is IAsyncDisposable, so the caller owns it and must dispose it.
    /// </summary>
    ValueTask<IConnectorPlatformMediaSession> OpenMediaSessionAsync(
        ConnectorPlatformMediaSessionRequest request,
        CancellationToken cancellationToken = default);
}

public interface IConnectorPlatformMediaSession : IAsyncDisposable
{
    ValueTask SendAsync(
        ConnectorPlatformMediaFrame frame,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Completion is separate from DisposeAsync, so the sender can signal that it has finished
    /// sending frames before the session is released.
    /// </summary>
    ValueTask CompleteAsync(CancellationToken cancellationToken = default);
}

[ConnectorCapabilityContract("telephony.lifecycle", "1.0.0")]
public interface ITelephonyLifecycleCapability : ILocationProviderCapability
{
    IDisposable SubscribeLifecycle(Action<TelephonyLifecycleEvent> handler);
}
