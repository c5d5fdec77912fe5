namespace SolleVia.Location.Runtime;

/// <summary>What ingestion did with a registration, PRR or API submission.</summary>
public enum LocationIngestionDisposition
{
    Accepted,
    CapacityExceeded,
    Duplicate,
    NoUsableLocations,
    PendingCall,
    RouteMismatch,
    Stale,
    UnknownCall,
}
