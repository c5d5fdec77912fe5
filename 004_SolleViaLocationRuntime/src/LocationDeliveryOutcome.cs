namespace SolleVia.Location.Runtime;

/// <summary>Result of one delivery attempt for a location.</summary>
public enum LocationDeliveryOutcome
{
    /// <summary>The location was delivered.</summary>
    Published,

    /// <summary>The attempt failed and may be retried.</summary>
    RetryableFailure,

    /// <summary>The location passed its delivery deadline.</summary>
    Expired,
}
