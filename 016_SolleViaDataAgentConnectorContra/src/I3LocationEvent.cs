namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// A provider location event carrying its held-response XML snapshot.
/// </summary>
public sealed record I3LocationEvent(
    string Timestamp,
    string CallIdentifier,
    string HeldResponseXml);
