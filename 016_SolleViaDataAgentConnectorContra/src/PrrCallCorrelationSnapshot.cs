namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Correlation identifiers captured for a PRR call.
/// </summary>
public sealed record PrrCallCorrelationSnapshot(
    string? XCallId,
    string? CallId,
    string? CaptureId,
    string? SolleViaCallId,
    string? Ani,
    string? PositionIdentifier,
    long? PositionId,
    DateTimeOffset? CompletedAtUtc,
    bool HasAuthoritativePosition);
