namespace SolleVia.OpenScape.Csta;

/// <summary>
/// Internal bounded-retention resource counts.
/// </summary>
internal readonly record struct OpenScapeCstaGraphCounts(
    int Calls,
    int RecorderCalls,
    int Transactions);
