/*
 * Runs a background loop that deletes aged payloads under the spool's uploaded subtree and logs
 * warnings about pending, failed and rejected work. Start links a cancellation source to the
 * caller's token and launches a loop that calls RunOnce and then waits the cleanup interval,
 * repeating until cancelled. Each RunOnce asks the spool store to purge uploaded files older than
 * the retention window, then checks the oldest pending age and the failed and rejected counts.
 * DisposeAsync cancels the loop, waits for it to end and releases the source.
 */
using Serilog;

namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>
/// Deletes only aged <c>uploaded/**/*.json</c> payloads. Pending JSON is our receipt until upload
/// succeeds and is never removed here. Failed and rejected subtrees wait for manual review or replay.
/// </summary>
public sealed class FlightVectorSpoolRetentionService : IAsyncDisposable
{
    /// <summary>
    /// Uses &gt;=, so a pending payload exactly 24h old warns: 30h warns, 23.5h does not.
    /// </summary>
    private static readonly TimeSpan StuckPendingWarningThreshold = TimeSpan.FromHours(24);

    private readonly FlightVectorSpoolStore _spoolStore;
    private readonly TimeSpan _retention;
    private readonly ILogger _logger;

    private CancellationTokenSource? _cts;
    private Task? _cleanupTask;

    public FlightVectorSpoolRetentionService(
        FlightVectorSpoolStore spoolStore,
        TimeSpan retention,
        ILogger logger)
    {
        _spoolStore = spoolStore;
        _retention = retention;
        // ForContext tags every event from this service with its type as the Serilog source
        // context.
        _logger = logger.ForContext<FlightVectorSpoolRetentionService>();
    }

    public void Start(TimeSpan cleanupInterval, CancellationToken cancellationToken = default)
    {
        // A second Start while a loop task exists throws; DisposeAsync clears the task, after
        // which Start is allowed again.
        if (_cleanupTask != null)
        {
            throw new InvalidOperationException("FlightVector spool retention service is already running.");
        }

        // Either the caller's token or DisposeAsync can stop the loop through this linked source.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The async loop runs synchronously up to its first await, so the first RunOnce executes
        // on the caller's thread before Start returns.
        _cleanupTask = RunCleanupLoopAsync(cleanupInterval, _cts.Token);
        _logger.Information(
            "FlightVector spool retention started: retentionHours={RetentionHours}, cleanupIntervalMinutes={CleanupIntervalMinutes}, spoolDirectory={SpoolDirectory}",
            _retention.TotalHours,
            cleanupInterval.TotalMinutes,
            _spoolStore.RootDirectory);
    }

    /// <summary>
    /// Deletes aged uploaded payloads. Pending/failed/rejected are intentionally excluded —
    /// we must not silently destroy potentially undelivered CAD webhooks to reclaim disk space.
    /// </summary>
    public void RunOnce()
    {
        // One timestamp serves both the purge cutoff and the pending-age check, so both
        // measurements in a pass agree.
        var now = DateTime.UtcNow;
        var purgeResult = _spoolStore.PurgeUploadedOlderThan(_retention, now);
        if (purgeResult.Total > 0)
        {
            _logger.Information(
                "FlightVector spool retention pass deleted {Total} aged uploaded payload(s)",
                purgeResult.Total);
        }

        if (purgeResult.TotalDeleteFailures > 0)
        {
            _logger.Warning(
                "FlightVector spool retention could not inspect or delete {FailureCount} uploaded spool file(s). Remaining files will be retried on the next pass.",
                purgeResult.TotalDeleteFailures);
        }

        // The property pattern matches only a non-null age, so a null result skips the warning.
        var oldestPending = _spoolStore.GetOldestPendingAge(now);
        if (oldestPending is { } age && age >= StuckPendingWarningThreshold)
        {
            _logger.Warning(
                "FlightVector spool has undelivered payloads older than {ThresholdHours}h (oldest={OldestHours:F1}h). "
                + "These are never auto-deleted - investigate the upload failure before they accumulate.",
                StuckPendingWarningThreshold.TotalHours,
                age.TotalHours);
        }

        var failedCount = _spoolStore.GetFailedFiles().Count;
        var rejectedCount = _spoolStore.GetRejectedFiles().Count;
        if (failedCount > 0 || rejectedCount > 0)
        {
            _logger.Warning(
                "FlightVector spool has undelivered payloads awaiting manual review: failed={FailedCount}, rejected={RejectedCount}. "
                + "These are never auto-deleted.",
                failedCount,
                rejectedCount);
        }

        // The oldest pending age logs as null when the store returned no age.
        _logger.Verbose(
            "FlightVector spool retention pass complete: deleted={Deleted}, deleteFailures={DeleteFailures}, failedAwaitingReview={FailedAwaitingReview}, rejectedAwaitingReview={RejectedAwaitingReview}, oldestPendingHours={OldestPendingHours}",
            purgeResult.Total,
            purgeResult.TotalDeleteFailures,
            failedCount,
            rejectedCount,
            oldestPending?.TotalHours);
    }

    private async Task RunCleanupLoopAsync(TimeSpan cleanupInterval, CancellationToken cancellationToken)
    {
        // Cancellation is checked before each pass; if it arrives during the delay, the await
        // throws instead.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                RunOnce();
            }
            catch (OperationCanceledException)
            {
                // Rethrown so shutdown is not logged as a failed pass; any other exception is
                // logged and the loop keeps going.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "FlightVector spool retention pass failed");
            }

            // The delay starts after the pass ends, so passes never overlap and the interval is
            // measured from one pass's end to the next pass's start.
            await Task.Delay(cleanupInterval, cancellationToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_cts != null)
        {
            await _cts.CancelAsync();
        }

        if (_cleanupTask != null)
        {
            try
            {
                // RunOnce does not watch the token, so this waits for any pass already running to
                // finish.
                await _cleanupTask;
            }
            catch (OperationCanceledException)
            {
                // Expected shutdown path.
            }

            _cleanupTask = null;
            _logger.Information("FlightVector spool retention stopped");
        }

        // The source is disposed only after the loop has ended, so the loop never uses a disposed
        // token.
        _cts?.Dispose();
        _cts = null;
    }
}
