namespace SolleVia.Location.Runtime;

/// <summary>Whether ingestion accepted or rejected a registration/PRR/API submission.</summary>
public readonly record struct LocationIngestionResult(
    LocationIngestionDisposition Disposition,
    int LocationCount = 0,
    bool CallRegistered = false);

/// <summary>Process-local health counters for ingestion and delivery.</summary>
public sealed record LocationIngestionStatus(
    long Received,
    long Correlated,
    long Published,
    long Deduplicated,
    long Rejected,
    long Expired,
    long Failed,
    int PendingCalls,
    int RetainedCalls,
    int DeliveryCalls,
    long Stale);
