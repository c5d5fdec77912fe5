/*
 * Immutable records: a park event with call IDs, channels, slot, node address, capture time and
 * optional status details, and a feed diagnostic outcome with a reason and a count defaulting to
 * 1.
 */
using System.Net;

namespace SolleVia.Viper;

public sealed record ViperParkEvent(
    ViperParkEventKind Kind,
    string UniqueCallId,
    string? TrunkChannel,
    string? RetrievingChannel,
    string? ParkSlot,
    string? Position,
    string? TrunkUniqueCallId,
    IPAddress? NodeAddress,
    DateTimeOffset CaptureTimestamp)
{
    public string? Operation { get; init; }
    public string? Status { get; init; }
    public int? RemainingTimeSeconds { get; init; }
}

public sealed record ViperConsoleFeedDiagnostic(
    ViperConsoleFeedOutcome Outcome,
    string Reason,
    int Count = 1);
