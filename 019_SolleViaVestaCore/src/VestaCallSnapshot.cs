/*
 * Immutable records that carry decoded call data: each call snapshot holds its identifiers,
 * timestamps, derived durations, flags and ALI locations, with its per-leg details in leg
 * snapshots, and a decode result bundles messages, calls and diagnostics.
 */
namespace SolleVia.Vesta.Core;

/// <summary>
/// A call-level abstraction built from decoded records.
/// </summary>
public sealed record VestaCallSnapshot(string SourceId, string SourceCallId, IReadOnlyList<string> LegIds, IReadOnlyList<string> IncidentIds, IReadOnlyList<string> RelatedCallIds, bool Outbound, DateTimeOffset? ArrivedAt, DateTimeOffset? AnsweredAt, DateTimeOffset? EndedAt, string? Position, string? Ani, string? Queue, TimeSpan? ArrivalToAnswer, TimeSpan? QueueDuration, TimeSpan? AnswerToRelease, bool Abandoned, bool Partial, IReadOnlyList<VestaAliRecord> Locations)
{
    public bool EvidencePartial { get; init; }
    /// <summary>
    /// Defaults to true, so it only reads false when the producer sets it.
    /// </summary>
    public bool AbsoluteTimeReliable { get; init; } = true;
    /// <summary>
    /// Defaults to an empty array, so an unset value is not null.
    /// </summary>
    public IReadOnlyList<VestaCallLegSnapshot> Legs { get; init; } = Array.Empty<VestaCallLegSnapshot>();
}

public sealed record VestaCallLegSnapshot(string CallId, bool IsAcd, DateTimeOffset? CreatedAt, DateTimeOffset? AnsweredAt, DateTimeOffset? EndedAt, string? Position)
{
    public bool IsConversation { get; init; }
}

public sealed record VestaDecodeResult(IReadOnlyList<VestaMessage> Messages, IReadOnlyList<VestaCallSnapshot> Calls, IReadOnlyList<VestaDiagnostic> Diagnostics)
{
    /// <summary>
    /// Init-only and false unless the producer sets it.
    /// </summary>
    public bool ServerDataObserved { get; init; }
}
