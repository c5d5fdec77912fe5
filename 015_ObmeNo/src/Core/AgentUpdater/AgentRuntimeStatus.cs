using System.Diagnostics;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Process-lifetime runtime facts retained in memory for StatusReport.
/// CloudPolls are Update API responses received by this process; they
/// are not a claim about successful file installs. Timestamps are UTC.
/// </summary>
public sealed class AgentRuntimeStatus
{
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Stored as UTC ticks so Interlocked can read and write them atomically. Zero means not yet
    /// recorded.
    /// </summary>
    private long _firstCloudPollUtcTicks;
    private long _lastCloudPollUtcTicks;

    public AgentRuntimeStatus(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        ProcessStartedAt = ReadProcessStart();
    }

    public DateTimeOffset ProcessStartedAt { get; }

    /// <summary>Null until this process observes its first total Update response.</summary>
    public DateTimeOffset? FirstCloudPollAt =>
        FromTicks(Interlocked.Read(ref _firstCloudPollUtcTicks));

    /// <summary>Null until this process observes any total Update response.</summary>
    public DateTimeOffset? LastCloudPollAt =>
        FromTicks(Interlocked.Read(ref _lastCloudPollUtcTicks));

    public void RecordCloudPoll()
    {
        // One timestamp feeds both fields, so after the first call the first and last poll times
        // are equal.
        var timestamp = _timeProvider.GetUtcNow().UtcTicks;
        // Only the call that finds zero sets the first poll time. It stays fixed afterwards, even
        // under concurrent calls.
        Interlocked.CompareExchange(ref _firstCloudPollUtcTicks, timestamp, 0);
        Interlocked.Exchange(ref _lastCloudPollUtcTicks, timestamp);
    }

    private static DateTimeOffset? FromTicks(long ticks) =>
        ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);

    // Process.StartTime is local wall time; convert it to UTC.
    private static DateTimeOffset ReadProcessStart()
    {
        using var process = Process.GetCurrentProcess();
        return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
    }
}
