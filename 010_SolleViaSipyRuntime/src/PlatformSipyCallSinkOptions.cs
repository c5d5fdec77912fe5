namespace SolleVia.Sipy.Runtime;

/// <summary>Configuration for connector-backed SIPY call persistence.</summary>
public sealed class PlatformSipyCallSinkOptions
{
    /// <summary>
    /// Gets the Platform connector that identifies all caller sessions and retry rows.
    /// </summary>
    public string ConnectorName { get; init; } = "SIPY";

    /// <summary>
    /// Gets how long the sink waits to confirm an aborted session before finalizing or retaining it for retry.
    /// </summary>
    public TimeSpan OpenCorrectionTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// When true, participants are handled in a fixed order; the flag is copied unchanged by
    /// Validate.
    /// </summary>
    public bool UseOrderedPrrParticipants { get; init; }

    internal PlatformSipyCallSinkOptions Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ConnectorName);
        // The upper bound keeps the timeout within the millisecond range accepted by cancellation
        // timers, which reject values above uint.MaxValue - 1.
        if (OpenCorrectionTimeout <= TimeSpan.Zero ||
            OpenCorrectionTimeout.TotalMilliseconds > uint.MaxValue - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(OpenCorrectionTimeout),
                "OpenCorrectionTimeout must fit the supported cancellation timer range.");
        }

        // Returns a trimmed copy so callers keep their original instance and the sink sees a
        // normalized connector name.
        return new PlatformSipyCallSinkOptions
        {
            ConnectorName = ConnectorName.Trim(),
            OpenCorrectionTimeout = OpenCorrectionTimeout,
            UseOrderedPrrParticipants = UseOrderedPrrParticipants
        };
    }
}
