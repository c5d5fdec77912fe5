namespace SolleVia.DataAgent.ConnectorContracts.I3;

/// <summary>
/// Registers a message-aware consumer for committed, connector-owned I3 event
/// messages. The option values are delivery-scoping context only; generation
/// state is evaluated at committed message delivery.
/// </summary>
public sealed record I3IngressSubscriptionOptions(string ProviderInstanceId, string ProviderGenerationId, ConnectorGenerationState GenerationState);
