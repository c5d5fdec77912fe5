/*
 * Counts distinct pending recording ids during one snapshot and publishes that count to
 * CaptureHealthEvidence at most once. RunAsync clears the published count, then polls TryPublish
 * every 100 ms until it publishes or is canceled, while Observe adds ids concurrently under the
 * same gate. Overflow, an empty id or a 20-second timeout publishes null. Otherwise publishing
 * waits for 500 ms without new items.
 */
namespace ObmeNo.Capture;

internal sealed class CapturePendingSnapshot
{
    internal const int Cap = 10000;
    private const int SnapshotTimeoutSeconds = 20;
    private const int QuietWindowMilliseconds = 500;
    private const int PollIntervalMilliseconds = 100;

    private CaptureHealthEvidence evidence; private TimeProvider clock;
    private readonly object gate; private readonly HashSet<string> recordingIds;
    /// <summary>
    /// These are raw clock timestamps, compared only through GetElapsedTime.
    /// </summary>
    private readonly long startedAt; private long lastItemAt;
    private bool completed, overflow;

    public CapturePendingSnapshot(CaptureHealthEvidence evidence, TimeProvider clock)
    { this.evidence = evidence; this.clock = clock; gate = new(); recordingIds = new(StringComparer.Ordinal);
        startedAt = this.clock.GetTimestamp(); lastItemAt = this.clock.GetTimestamp(); }

    internal void Observe(string? recordingId)
    {
        lock (gate)
        {
            if (completed) return;
            lastItemAt = clock.GetTimestamp();
            // A missing id makes the count unknowable, so the snapshot is marked as overflowed.
            if (string.IsNullOrEmpty(recordingId)) { overflow = true; return; }
            // Once 10001 distinct ids have been seen, the set is cleared and later ids are
            // ignored.
            if (!overflow && recordingIds.Add(recordingId) && recordingIds.Count > Cap)
            { overflow = true; recordingIds.Clear(); }
        }
    }

    internal bool TryPublish()
    {
        lock (gate)
        {
            if (completed) return true;
            var now = clock.GetTimestamp();
            var timedOut = clock.GetElapsedTime(startedAt, now) >= TimeSpan.FromSeconds(SnapshotTimeoutSeconds);
            // The snapshot is not ready while items arrived in the last 500 ms, unless it has
            // overflowed or timed out.
            if (!overflow && !timedOut && clock.GetElapsedTime(lastItemAt, now) < TimeSpan.FromMilliseconds(QuietWindowMilliseconds))
                return false;
            evidence.PendingSnapshot(overflow || timedOut ? null : recordingIds.Count);
            // After completion, Observe ignores input and TryPublish returns true without
            // publishing again.
            completed = true; recordingIds.Clear(); return true;
        }
    }

    internal async Task RunAsync(CancellationToken ct)
    {
        // Clears any stale count before this snapshot starts collecting.
        evidence.PendingSnapshot(null);
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(PollIntervalMilliseconds), clock);
        // The loop ends on publish, on the timer returning false, or on cancellation.
        // OperationCanceledException is swallowed only when this token requested it.
        try { while (!TryPublish() && await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) { } }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
