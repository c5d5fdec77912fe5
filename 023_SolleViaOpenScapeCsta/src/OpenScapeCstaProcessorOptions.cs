/*
 * Holds the immutable size limits, timeouts and capacities for OpenScapeCstaProcessor, with
 * defaults given as public constants. Validate is called by the processor constructor and rejects
 * the whole object when any single rule fails.
 */
using System;

namespace SolleVia.OpenScape.Csta;

public sealed class OpenScapeCstaProcessorOptions
{
    /// <summary>
    /// Lower bound for MaximumRecordBytes that Validate enforces.
    /// </summary>
    public const int MinimumRecordBytes = 9;
    public const int DefaultMaximumRecordBytes = 1024 * 1024;
    public const int DefaultMaximumBufferedBytesPerStream = 2 * 1024 * 1024;
    public const int DefaultMaximumXmlDepth = 64;
    public const int DefaultStreamIdleTimeoutSeconds = 30;
    /// <summary>
    /// 4 × 60 × 60 = 14400 seconds, which is four hours.
    /// </summary>
    public const int DefaultCallStateTtlSeconds = 4 * 60 * 60;
    public const int DefaultCompletedCallStateTtlSeconds = 60;
    public const int DefaultPendingTransactionTtlSeconds = 30;
    public const int DefaultMaximumCalls = 1024;
    public const int DefaultMaximumPendingTransactions = 2048;
    public const int DefaultCleanupIntervalSeconds = 5;

    /// <summary>
    /// Init-only, so the values cannot be changed after construction.
    /// </summary>
    public int MaximumRecordBytes { get; init; } = DefaultMaximumRecordBytes;
    public int MaximumBufferedBytesPerStream { get; init; } = DefaultMaximumBufferedBytesPerStream;
    public int MaximumXmlDepth { get; init; } = DefaultMaximumXmlDepth;
    public int StreamIdleTimeoutSeconds { get; init; } = DefaultStreamIdleTimeoutSeconds;
    public int CallStateTtlSeconds { get; init; } = DefaultCallStateTtlSeconds;
    public int CompletedCallStateTtlSeconds { get; init; } = DefaultCompletedCallStateTtlSeconds;
    public int PendingTransactionTtlSeconds { get; init; } = DefaultPendingTransactionTtlSeconds;
    public int MaximumCalls { get; init; } = DefaultMaximumCalls;
    public int MaximumPendingTransactions { get; init; } = DefaultMaximumPendingTransactions;
    public int CleanupIntervalSeconds { get; init; } = DefaultCleanupIntervalSeconds;

    /// <summary>
    /// Checks every rule at once and throws a single ArgumentOutOfRangeException that lists all of
    /// them.
    /// </summary>
    internal void Validate()
    {
        if (MaximumRecordBytes < MinimumRecordBytes ||
            MaximumBufferedBytesPerStream < MaximumRecordBytes ||
            MaximumXmlDepth <= 0 ||
            StreamIdleTimeoutSeconds <= 0 ||
            CallStateTtlSeconds <= 0 ||
            CompletedCallStateTtlSeconds <= 0 ||
            PendingTransactionTtlSeconds <= 0 ||
            MaximumCalls <= 0 ||
            MaximumPendingTransactions <= 0 ||
            CleanupIntervalSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(OpenScapeCstaProcessorOptions),
                $"MaximumRecordBytes must be at least {MinimumRecordBytes} bytes; " +
                "all capacities and timeouts must be positive, and MaximumBufferedBytesPerStream must fit one record.");
        }
    }
}
