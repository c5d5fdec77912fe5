namespace SolleVia.DataAgent.ConnectorContracts.I3;

/// <summary>
/// Immutable connector-to-consumer I3 event message. The payload preserves the
/// connector-owned outbound event fields and never exposes provider routes,
/// credentials, generation ids, or lifecycle controls.
/// </summary>
public sealed record I3IngressEvent(string Timestamp, string EventType, string CallIdentifier, string MediaLabel, string PayloadXml);
