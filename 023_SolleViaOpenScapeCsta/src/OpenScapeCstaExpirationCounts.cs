namespace SolleVia.OpenScape.Csta;

/// <summary>
/// Internal bounded-retention pruning counts by state family.
/// </summary>
internal readonly record struct OpenScapeCstaExpirationCounts(
    int Streams,
    int Calls,
    int RecorderCalls,
    int Transactions,
    int PendingAgentIdentities = 0)
{
    /// <summary>
    /// Gets the number of entries pruned across all state families.
    /// </summary>
    public int Total => Streams + Calls + RecorderCalls + Transactions + PendingAgentIdentities;
}
