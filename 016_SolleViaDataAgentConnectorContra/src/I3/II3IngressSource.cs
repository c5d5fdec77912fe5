namespace SolleVia.DataAgent.ConnectorContracts.I3;

/// <summary>
/// Subscribes a message-aware I3 ingress handler to outbound connector-owned
/// I3 event messages.
/// </summary>
[ConnectorCapabilityContract("i3.event-source", "1.0.0")]
public interface II3IngressSource : IConnectorCapability
{
    /// <summary>
    /// Registers <paramref name="handler"/> to receive committed I3 event
    /// messages. Disposal stops delivery from the returned subscription.
    /// </summary>
    IDisposable Subscribe(
        I3IngressSubscriptionOptions options,
        Action<I3IngressEvent> handler);
}
