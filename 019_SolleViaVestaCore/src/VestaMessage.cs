
/*
 * Immutable records: one event message carrying identifiers, body bytes and raw frames, and a
 * diagnostic code with an optional flow id.
 */
namespace SolleVia.Vesta.Core;

public sealed record VestaMessage(
    string SourceId,
    VestaStream Stream,
    string EventId,
    ushort MessageClass,
    byte? Code,
    VestaEventKind Kind,
    string? CallId,
    IReadOnlyList<string> RelatedCallIds,
    IReadOnlyList<string> IncidentIds,
    IReadOnlyList<string> Strings,
    string? Queue,
    string? Position,
    string? Trunk,
    string? Ani,
    VestaTimestamp? Timestamp,
    DateTimeOffset CapturedAt,
    VestaAliRecord? Ali,
    ReadOnlyMemory<byte> Body,
    IReadOnlyList<ReadOnlyMemory<byte>> RawFrames,
    bool PartialStream)
{
    /// <summary>
    /// Starts as EventId, but a with-expression that changes EventId keeps the old SemanticId.
    /// </summary>
    public string SemanticId { get; init; } = EventId;
}

public sealed record VestaDiagnostic(string Code, string? FlowId = null);
