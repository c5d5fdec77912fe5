/*
 * Declares immutable data records for connector code: an exception summary, a location record, and
 * telephony session and position snapshots. They hold no logic, compare by value, and set
 * properties only at construction.
 */
namespace SolleVia.DataAgent.ConnectorContracts;

public sealed record ConnectorExceptionSummary(
    string Type,
    string Message,
    string StackTrace)
;

public sealed record ConnectorLocationRecord
{
    public string? SolleViaCallId { get; init; }

    public string? ReferenceCallId { get; init; }

    public string? Ani { get; init; }

    public DateTimeOffset Timestamp { get; init; }

    public string? Address { get; init; }

    public string? City { get; init; }

    public string? State { get; init; }

    public string? PostalCode { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public double? AccuracyMeters { get; init; }

    public string? Carrier { get; init; }

    public string? ClassOfService { get; init; }

    public string? PsapId { get; init; }

    public string? PositionId { get; init; }

    /// <summary>
    /// Source is the only required member, so an object initializer that omits it fails to compile.
    /// </summary>
    public required string Source { get; init; }

    public string? Esrn { get; init; }

    public string? RawData { get; init; }

    public string? LocationConfigJson { get; init; }
}

public sealed record TelephonySessionSnapshot(
    string SolleViaCallId,
    string ReferenceCallId,
    long? PositionId,
    string? CallTakerIdentifier,
    DateTimeOffset CreatedAtUtc)
;

public sealed record TelephonyPositionSnapshot(
    long Id,
    string Name,
    string Identifier)
;
