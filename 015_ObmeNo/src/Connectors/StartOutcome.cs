using System;
using System.Threading;

namespace ObmeNo.Connectors;

/// <summary>
/// How the connector instance's last start ended, so that a failed start is
/// readable rather than only visible in the log.
/// </summary>
internal enum StartOutcomeState
{
    NotStarted,
    Starting,
    Started,
    Failed,
}

/// <summary>
/// At is the UTC time the state was set, not the time the start began.
/// </summary>
internal sealed record StartOutcome(StartOutcomeState State, string? FailureReason, DateTimeOffset At);

/// <summary>
/// Publishes how the last start ended. Written by one thread and read by another —
/// published by replacing an immutable snapshot, no locking. Null until the first start.
/// </summary>
internal sealed class StartOutcomeTracker
{
    private StartOutcome? _latest;

    /// <summary>
    /// A volatile read makes sure a reader on another thread sees a fully built snapshot once the
    /// reference is published.
    /// </summary>
    public StartOutcome? Latest => Volatile.Read(ref _latest);

    public void Starting() => Set(StartOutcomeState.Starting, null);

    public void Started() => Set(StartOutcomeState.Started, null);

    public void Failed(string reason) => Set(StartOutcomeState.Failed, reason);

    /// <summary>
    /// Each call swaps in a fresh immutable record, so readers never see a state from one write
    /// paired with a reason from another; the last writer wins.
    /// </summary>
    private void Set(StartOutcomeState state, string? reason) =>
        Volatile.Write(ref _latest, new StartOutcome(state, reason, DateTimeOffset.UtcNow));
}
