/*
 * Holds limits and timeouts for TCP stream handling as init-only properties. Each property can be
 * set only during object initialization, and any that are not set keep their defaults.
 */
using System;

namespace SolleVia.Sipy.Core.TCP;

public sealed class TcpStreamOptions {
    public const int DefaultMaximumStreams = 8192;
    public const int DefaultMaximumPendingSegmentsPerStream = 1024;
    /// <summary>
    /// 1 * 1024 * 1024 evaluates to 1,048,576 bytes, or one mebibyte per stream.
    /// </summary>
    public const int DefaultMaximumPendingBytesPerStream = 1 * 1024 * 1024;
    public const int DefaultMaximumTerminalTombstones = 8192;

    public int MaximumStreams { get; init; } = DefaultMaximumStreams;

    public int MaximumPendingSegmentsPerStream { get; init; } = DefaultMaximumPendingSegmentsPerStream;

    public int MaximumPendingBytesPerStream { get; init; } = DefaultMaximumPendingBytesPerStream;

    public int MaximumTerminalTombstones { get; init; } = DefaultMaximumTerminalTombstones;

    /// <summary>
    /// The timing defaults are 5 seconds, 5 minutes, 1 second and 30 seconds.
    /// </summary>
    public TimeSpan GapTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan CleanupInterval { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan TerminalTombstoneTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
