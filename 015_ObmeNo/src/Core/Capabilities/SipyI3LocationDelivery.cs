/*
 * Carries one I3 location event to location-feed subscribers, tied to the provider instance and
 * generation that raised it. SubscribeI3Location in the proxy builds a new one for each event.
 * Session lookups and the blocking check go back through the live connector by way of
 * SipyLocationCapabilityProxy's static helpers, so they see the connector's state when they are
 * called, not when the object was built.
 */
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.SIPY.Services;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Complete payload for one SIPY I3 LocationUpdate event.
/// The instance receives its source event explicitly at construction; it never
/// reads a mutable singleton or "most recent event" slot after asynchronous
/// Location Feed dispatch begins.
/// </summary>
internal sealed class SipyI3LocationDelivery : ILocationI3Delivery, ITelephonySessionLookup
{
    private readonly SipyServiceConnector _connector;

    public SipyI3LocationDelivery(
        SipyServiceConnector connector,
        string providerInstanceId,
        string providerGenerationId,
        ILocationProviderDeliveryContext deliveryContext,
        I3LogEvent sourceEvent)
    {
        _connector = connector;
        ProviderInstanceId = providerInstanceId;
        ProviderGenerationId = providerGenerationId;
        // Copies only the timestamp, call identifier and held-response XML from the source event
        // into a separate I3LocationEvent.
        Event = new I3LocationEvent(
            sourceEvent.Timestamp,
            sourceEvent.CallIdentifier,
            sourceEvent.HeldResponseXml);
        // The name is fixed at construction and is null when the connector has no configuration.
        ProviderName = _connector.Configuration?.Name;
        DeliveryContext = deliveryContext;
    }

    public string ProviderInstanceId { get; }
    public string ProviderGenerationId { get; }

    public I3LocationEvent Event { get; }

    public string? ProviderName { get; }

    public ILocationProviderDeliveryContext DeliveryContext { get; }

    /// <summary>
    /// A missing session bridge yields null, the same result as an unknown session.
    /// </summary>
    public TelephonySessionSnapshot? FindSessionByIdentifier(string identifier) =>
        SipyLocationCapabilityProxy.Snapshot(
            _connector.SessionBridge?.GetSessionByIdentifier(identifier));

    public TelephonySessionSnapshot? FindSessionByNenaCallId(string nenaCallId) =>
        SipyLocationCapabilityProxy.Snapshot(
            _connector.SessionBridge?.GetSessionByNenaCallId(nenaCallId));

    /// <summary>
    /// Blocking is evaluated against the connector's configuration at call time, not at
    /// construction.
    /// </summary>
    public bool IsLocationBlocked(string callTakerIdentifier) =>
        SipyLocationCapabilityProxy.IsLocationBlocked(_connector, callTakerIdentifier);
}
