namespace ObmeNo.Core.IncidentFetch;

/// <summary>
/// Identifies the immediate disposition of a CAD incident fetch request.
/// </summary>
public enum IncidentFetchAdmissionResult
{
    /// <summary>The request was admitted for at most one asynchronous execution.</summary>
    Accepted,

    /// <summary>The request was rejected by request validation.</summary>
    Invalid,

    /// <summary>The request targeted an unsupported media type or connector.</summary>
    Unsupported,

    /// <summary>
    /// A durable duplicate, active execution, abandonment reservation,
    /// preserved prerequisite, available bandwidth, or public engine was
    /// not available.
    /// </summary>
    Refused,
}
