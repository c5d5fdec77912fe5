namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Structured PRR location fields.
/// </summary>
public sealed record PrrLocationSnapshot(
    long? TimestampMilliseconds,
    double? Latitude,
    double? Longitude,
    string? FormattedAddress,
    string? Street,
    string? City,
    string? State,
    string? PostalCode,
    string? AuditJson);
