/*
 * Limits for the console feed: block size, open streams, idle time and recent-event memory, each
 * fixed once through init accessors.
 */
namespace SolleVia.Viper;

public sealed class ViperConsoleFeedOptions
{
    /// <summary>
    /// Floor enforced by Validate: a MaximumBlockBytes below 64 is rejected.
    /// </summary>
    public const int MinimumBlockBytes = 64;
    public const int DefaultMaximumBlockBytes = 65_536;
    public const int DefaultMaximumStreams = 1_024;
    public const int DefaultStreamIdleTimeoutSeconds = 30;
    public const int DefaultMaximumRecentEvents = 4_096;

    public int MaximumBlockBytes { get; init; } = DefaultMaximumBlockBytes;
    public int MaximumStreams { get; init; } = DefaultMaximumStreams;
    public int StreamIdleTimeoutSeconds { get; init; } = DefaultStreamIdleTimeoutSeconds;
    public int MaximumRecentEvents { get; init; } = DefaultMaximumRecentEvents;

    /// <summary>
    /// Throws a single ArgumentOutOfRangeException when any limit is out of range, e.g.
    /// MaximumStreams of 0 or a block size of 32; the processor constructor calls this.
    /// </summary>
    internal void Validate()
    {
        if (
            MaximumBlockBytes < MinimumBlockBytes
            || MaximumStreams <= 0
            || StreamIdleTimeoutSeconds <= 0
            || MaximumRecentEvents <= 0
        )
        {
            throw new ArgumentOutOfRangeException(
                nameof(ViperConsoleFeedOptions),
                $"MaximumBlockBytes must be at least {MinimumBlockBytes} bytes; "
                    + "all capacities and timeouts must be positive."
            );
        }
    }
}
