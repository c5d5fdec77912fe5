/*
 * Adapts one SIPY connector, tied to a runtime generation and provider identity, to the host's
 * telephony and location capability interfaces. Session and position lookups read through the
 * connector's live session bridge and position store and return flat snapshots, or null when
 * either is absent. Subscribe methods attach wrapper delegates to connector events and return a
 * HostEventSubscription that detaches them on dispose. I3 and PRR events become new delivery
 * objects, one per event. Location blocking is a pure rule over the connector's configuration
 * variables, shared as static helpers with the delivery classes.
 */
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.SIPY.Models.AxonPrr;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using SolleVia.Sipy.Runtime.Metadata;

#nullable enable

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Exposes one exact SIPY connector instance as same-process host capabilities.
/// </summary>
internal sealed class SipyLocationCapabilityProxy :
    ITelephonySessionsCapability,
    ILocationProviderCapability,
    IConnectorCapability,
    ITelephonySessionLookup,
    ITelephonyLifecycleCapability,
    IExternalCdrPolicyCapability,
    ISipyPositionsCapability,
    ILocationI3FeedCapability,
    ILocationPrrFeedCapability
{
    /// <summary>
    /// Configuration variable keys for the discard-list rule; LocationBlockDecision matches them
    /// against AttributeKey without regard to case.
    /// </summary>
    private const string VarDiscardListEnabled = "Sipy:Sip:EnableDiscardList";
    private const string VarDiscardedNumbers = "Sipy:Sip:DiscardedNumbers";
    private const string VarDiscardBlockLocationCorrelation = "Sipy:Sip:DiscardBlockLocationCorrelation";

    private readonly SipyServiceConnector   _connector;
    /// <summary>
    /// Generation this proxy was built for; GenerationState passes it to the connector on every
    /// read.
    /// </summary>
    private readonly long                   _runtimeGeneration;

    public SipyLocationCapabilityProxy(
        SipyServiceConnector connector,
        string               providerInstanceId,
        string               providerGenerationId,
        long                 runtimeGeneration,
        ILocationProviderDeliveryContext deliveryContext)
    {
        _connector           = connector;
        _runtimeGeneration   = runtimeGeneration;
        ProviderInstanceId   = providerInstanceId;
        ProviderGenerationId = providerGenerationId;
        DeliveryContext      = deliveryContext;
    }

    public string ProviderInstanceId { get; }
    public string ProviderGenerationId { get; }

    public ConnectorGenerationState GenerationState =>
        _connector.GetLocationCapabilityGenerationState(_runtimeGeneration);

    public string? ProviderName => _connector.Configuration?.Name;

    public ILocationProviderDeliveryContext DeliveryContext { get; }

    /// <summary>
    /// Readiness is read from the connector on each access.
    /// </summary>
    public bool IsPrrFeedReady => _connector.IsPrrDispatchReady;

    public TelephonySessionSnapshot? FindSessionByIdentifier(string identifier) =>
        Snapshot(_connector.SessionBridge?.GetSessionByIdentifier(identifier));

    public TelephonySessionSnapshot? FindSessionByNenaCallId(string nenaCallId) =>
        Snapshot(_connector.SessionBridge?.GetSessionByNenaCallId(nenaCallId));

    public TelephonySessionSnapshot? FindSessionByPosition(long positionId) =>
        Snapshot(_connector.SessionBridge?.GetSessionByPosition(positionId));

    /// <summary>
    /// Null when the connector has no position store or the station is unknown; only Id, Name and
    /// Identifier are copied into the snapshot.
    /// </summary>
    public TelephonyPositionSnapshot? FindPositionByStationId(string stationId)
    {
        var position = _connector.Positions?.GetPositionByStationId(stationId);
        return position is null
            ? null
            : new TelephonyPositionSnapshot(position.Id, position.Name, position.Identifier);
    }

    public bool IsLocationBlocked(string callTakerIdentifier) =>
        IsLocationBlocked(_connector, callTakerIdentifier);

    /// <summary>Evaluates blocking against one injected live connector.</summary>
    internal static bool IsLocationBlocked(
        SipyServiceConnector connector, string? callTakerIdentifier)
        => IsLocationBlocked(connector.Configuration, callTakerIdentifier);

    /// <summary>
    /// Pure configuration rule used by the live proxy and its tests.
    /// Missing/malformed flags fail open.
    /// </summary>
    internal static bool IsLocationBlocked(
        ConnectorDto? configuration, string? callTakerIdentifier)
    {
        return LocationBlockDecision(configuration, callTakerIdentifier) == true;
    }

    /// <summary>
    /// Returns null when the configured rule cannot be evaluated and the caller
    /// should retain its failure-open delivery path. False means the identity
    /// is not blocked; true means the supplied identity is blocked.
    /// </summary>
    internal static bool? LocationBlockDecision(
        ConnectorDto? configuration, string? callTakerIdentifier)
    {
        // With no variables at all the rule is off, so the result is not blocked rather than
        // undecidable.
        var variables = configuration?.Variables;
        if (variables is null || variables.Count == 0)
            return false;

        // Keys are case-insensitive, a repeated key keeps its last value, and entries with a null
        // key are skipped.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in variables)
        {
            if (variable.AttributeKey is not null)
                values[variable.AttributeKey] = NormalizeVariableValue(variable.Value);
        }

        // Blocking needs both switches to pass ConnectorVariableValue.IsTrue and a non-blank
        // number list; a missing or rejected switch turns the rule off.
        if (!values.TryGetValue(VarDiscardListEnabled, out var listEnabled)
            || !ConnectorVariableValue.IsTrue(listEnabled)
            || !values.TryGetValue(VarDiscardBlockLocationCorrelation, out var blockEnabled)
            || !ConnectorVariableValue.IsTrue(blockEnabled)
            || !values.TryGetValue(VarDiscardedNumbers, out var numbers)
            || string.IsNullOrWhiteSpace(numbers))
        {
            return false;
        }

        // Example: a stored value of "P1, ,p2" in quotes is unquoted by NormalizeVariableValue to
        // P1, ,p2, then split, trimmed and stripped of empties to [P1, p2].
        var blocked = numbers.Split(
            ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A list made only of commas or spaces, such as ", ,", still leaves the rule off.
        if (blocked.Length == 0)
            return false;

        // With an active list, a blank identifier cannot be checked, so null is returned, which
        // IsLocationBlocked turns into false. Otherwise the identifier P2 matches the entry p2,
        // because the comparison ignores case.
        return string.IsNullOrWhiteSpace(callTakerIdentifier)
            ? null
            : blocked.Any(entry => string.Equals(
                entry, callTakerIdentifier, StringComparison.OrdinalIgnoreCase));
    }

    public IDisposable SubscribeLifecycle(Action<TelephonyLifecycleEvent> handler)
    {
        // Each call wraps the handler in two new delegates, so disposing removes just this pair
        // and leaves other subscribers attached.
        ArgumentNullException.ThrowIfNull(handler);
        EventHandler<SipyCallLifecycleEventArgs> created = (_, args) => handler(
            MapLifecycle(_connector, args, TelephonyLifecycleEventKind.Created));
        EventHandler<SipyCallLifecycleEventArgs> ended = (_, args) => handler(
            MapLifecycle(_connector, args, TelephonyLifecycleEventKind.Ended));

        _connector.BackendCallCreated += created;
        _connector.CallEnded += ended;
        // HostEventSubscription runs this removal at most once, even when disposed repeatedly.
        return new HostEventSubscription(() =>
        {
            _connector.BackendCallCreated -= created;
            _connector.CallEnded -= ended;
        });
    }

    public IDisposable SubscribeI3Location(Action<ILocationI3Delivery> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // A new delivery is built from each event, so every dispatch carries its own event data.
        Action<I3LogEvent> subscriber = evt => handler(new SipyI3LocationDelivery(
            _connector, ProviderInstanceId, ProviderGenerationId, DeliveryContext, evt));
        _connector.OnI3LocationEvent += subscriber;
        return new HostEventSubscription(() => _connector.OnI3LocationEvent -= subscriber);
    }

    /// <summary>Subscribes to the connector's deferred PRR delivery payload.</summary>
    public IDisposable SubscribePrrLocation(Action<ILocationPrrDelivery> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The PRR payload, including its block decision against the current configuration, is
        // built as soon as each event is raised.
        Action<PublishRecordRequest, PrrCallCorrelationContext> subscriber =
            (record, context) => handler(new SipyPrrLocationDelivery(
                _connector, ProviderInstanceId, ProviderGenerationId, DeliveryContext, record, context));
        _connector.OnPrrLocationEvent += subscriber;
        return new HostEventSubscription(() => _connector.OnPrrLocationEvent -= subscriber);
    }

    internal static TelephonySessionSnapshot? Snapshot(SipyCallSession? session)
    {
        if (session is null)
            return null;

        // For a reversed park, continue reporting the original desired
        // call-taker (Caller) side and its station.
        var reversed = session.ParkContinuation?.PositionOnFromSide ??
            session.PendingParkContinuation?.PositionOnFromSide == true;
        // Report the station for the operator side currently occupied by the
        // call, falling back to the preserved desired side if that station is
        // unknown.
        var reportsRetrievedOnTo =
            reversed && (session.CallerPosition is not null || session.CallTakerPosition is null);
        // Example: a reversed park with no caller station but a known call-taker station reports
        // the call-taker station and CallTakerIdentifier. With both stations unknown it reports no
        // position and CallerIdentifier. The identifier never falls back to the other side.
        return new TelephonySessionSnapshot(
            session.SolleViaCallId,
            session.CallId,
            (reportsRetrievedOnTo
                ? session.CallerPosition ?? session.CallTakerPosition
                : session.CallTakerPosition ?? session.CallerPosition)?.Id,
            reportsRetrievedOnTo ? session.CallerIdentifier : session.CallTakerIdentifier,
            ToUtc(session.CreatedAt));
    }

    /// <summary>
    /// The connector's configured name takes precedence over the name carried in the event args,
    /// and the occurrence time is normalized through ToUtc.
    /// </summary>
    private TelephonyLifecycleEvent MapLifecycle(
        SipyServiceConnector connector,
        SipyCallLifecycleEventArgs args,
        TelephonyLifecycleEventKind kind) => new(
            kind,
            ProviderInstanceId,
            ProviderGenerationId,
            args.SolleViaCallId,
            args.ReferenceCallId,
            args.CaptureId,
            args.PositionId,
            connector.Configuration?.Name ?? args.ConnectorName,
            DeliveryContext,
            ToUtc(args.OccurredAtUtc),
            args.EndReason);

    /// <summary>
    /// Unspecified kind is taken as already UTC, not local: 10:00 Unspecified becomes 10:00 +00:00,
    /// while 10:00 Local is shifted by the machine's offset.
    /// </summary>
    private static DateTimeOffset ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => new DateTimeOffset(value),
        DateTimeKind.Local => new DateTimeOffset(value.ToUniversalTime()),
        _ => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
    };

    /// <summary>
    /// Null becomes empty. Otherwise the value is trimmed, one pair of matching outer single or
    /// double quotes is stripped, and it is trimmed again, so ' "yes" ' yields yes. Mismatched
    /// outer quotes are kept.
    /// </summary>
    private static string NormalizeVariableValue(string? value)
    {
        if (value is null)
            return string.Empty;

        var normalized = value.Trim();
        if (normalized.Length >= 2)
        {
            var quote = normalized[0];
            if ((quote == '"' || quote == '\'') && normalized[^1] == quote)
                normalized = normalized[1..^1].Trim();
        }

        return normalized;
    }
}
