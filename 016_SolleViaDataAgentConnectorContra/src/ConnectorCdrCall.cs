namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Identity facts for a logical call within a connector.
/// </summary>
public sealed record ConnectorCdrCall(
    string PlatformCallId,
    string ReferenceCallId,
    bool Recording = false);
