/*
 * Immutable result types: a batch pairs read-only lists of call data with diagnostics, and a value
 * struct carries three integer counts.
 */
namespace SolleVia.OpenScape.Csta
{
    public sealed record OpenScapeCstaProcessingBatch(
        IReadOnlyList<OpenScapeRecordingCallData> Calls,
        IReadOnlyList<OpenScapeCstaDiagnostic> Diagnostics);

    public readonly record struct OpenScapeCstaStateCounts(
        int Calls,
        int RecorderCalls,
        int PendingTransactions);
}
