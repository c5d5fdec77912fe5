/*
 * Immutable outcome, reason, event type and aggregated count for processed input.
 */
namespace SolleVia.OpenScape.Csta;

public sealed record OpenScapeCstaDiagnostic(
    OpenScapeCstaOutcome Outcome,
    string Reason,
    string EventType = "unknown",
    int Count = 1);
