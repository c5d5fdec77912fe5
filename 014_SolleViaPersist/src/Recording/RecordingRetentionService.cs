using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist.Recording;

/// <summary>
/// Periodically deletes recording audio and sidecar files that are past
/// their configured retention window.
///
/// v1.0.0 deletion policy (intentionally narrow):
/// - Only Uploaded recordings whose EndUtc is older than RetentionHours are eligible.
/// - Pending recordings (still being uploaded) are never deleted regardless of age — an upload may be pending for days during a long-running outage, and deleting the audio out from under it would permanently lose the recording.
/// - Failed recordings are also never deleted by elapsed time alone regardless of age — an analyst may still need to inspect or manually recover them.
/// - AbandonedRecordingHours (RecordingBufferOptions) is treated as INFORMATIONAL ONLY and is not used to drive any deletion decision in this service. It is reserved for a future explicit operator-driven archive/discard policy. This avoids deleting recordings that are still actively uploading (which could be days old during a long outage).
/// </summary>
public sealed class RecordingRetentionService : IAsyncDisposable
{
    /// <summary>
    /// Only used for reading sidecars here, so WriteIndented has no effect on deserialization;
    /// property names must match RecordingMetadata exactly since no case-insensitive option is set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly ILogger<RecordingRetentionService> _logger;
    private readonly string _outputDirectory;
    private readonly RecordingBufferOptions _options;
    /// <summary>
    /// Injectable clock so tests can place "now" relative to EndUtc; defaults to the system UTC
    /// time.
    /// </summary>
    private readonly Func<DateTimeOffset> _nowUtc;
    /// <summary>
    /// One permit: at most one cleanup scan runs at a time, and DisposeAsync waits on the same
    /// permit to drain a running scan.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Timer? _timer;
    private bool _disposed;

    public RecordingRetentionService(
        ILogger<RecordingRetentionService> logger,
        string outputDirectory,
        RecordingBufferOptions options,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _logger = logger;
        _outputDirectory = outputDirectory;
        _options = options;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The first run happens one full interval after Start, not immediately. Calling Start twice
    /// replaces the timer without disposing the earlier one.
    /// </summary>
    public void Start(int intervalMinutes)
    {
        // A zero or negative period would make the timer fire only once or throw, so anything
        // below 1 minute becomes 1.
        if (intervalMinutes < 1)
        {
            _logger.LogWarning(
                "Recording retention cleanup interval {Configured} is invalid, clamping to 1 minute",
                intervalMinutes);
            intervalMinutes = 1;
        }

        var interval = TimeSpan.FromMinutes(intervalMinutes);
        _timer = new Timer(
            _ => TriggerCleanup(),
            null,
            interval,
            interval);

        _logger.LogInformation(
            "Recording retention started ({Interval} minute interval, {Retention}h retention for Uploaded recordings; Pending/Failed recordings are never deleted by elapsed time alone regardless of age, per plan §4.3; AbandonedRecordingHours={AbandonedHours}h is informational only and does not drive deletion in this service)",
            intervalMinutes,
            _options.RetentionHours,
            _options.AbandonedRecordingHours);
    }

    private void TriggerCleanup()
    {
        if (_disposed)
        {
            return;
        }

        // Non-blocking try: a timer tick that lands while a scan is still running is dropped
        // rather than queued, so slow scans never pile up.
        if (!_lock.Wait(0))
        {
            _logger.LogDebug("Skipping recording retention cleanup because a previous cleanup is still running");
            return;
        }

        // Fire-and-forget; the returned task is the only owner of the permit taken above and must
        // release it.
        _ = RunCleanupSafeAsync();
    }

    private async Task RunCleanupSafeAsync()
    {
        try
        {
            await RunCleanupAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Recording retention cleanup failed unexpectedly");
        }
        finally
        {
            // Always released, even on failure, otherwise every later tick would be skipped
            // forever and DisposeAsync would hang.
            _lock.Release();
        }
    }

    /// <summary>
    /// Runs synchronously despite the Task return type; internal so tests can call it without the
    /// timer.
    /// </summary>
    internal Task RunCleanupAsync()
    {
        // A missing directory is not an error, e.g. before any recording has been written.
        if (!Directory.Exists(_outputDirectory))
        {
            return Task.CompletedTask;
        }

        string[] sidecarPaths;
        try
        {
            sidecarPaths = Directory.GetFiles(
                _outputDirectory,
                "*.meta.json",
                SearchOption.AllDirectories);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to scan recording output directory {Dir}", _outputDirectory);
            return Task.CompletedTask;
        }

        var now = _nowUtc();
        var retention = TimeSpan.FromHours(_options.RetentionHours);
        var deleted = 0;

        // Each sidecar is handled in isolation so one bad file cannot stop the rest of the scan.
        foreach (var sidecarPath in sidecarPaths)
        {
            try
            {
                RecordingMetadata? metadata;
                try
                {
                    var json = File.ReadAllText(sidecarPath);
                    metadata = JsonSerializer.Deserialize<RecordingMetadata>(json, JsonOptions);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(
                        exception,
                        "Failed to read recording sidecar {Path}; skipping",
                        sidecarPath);
                    // Unreadable or malformed sidecars are left on disk, never deleted.
                    continue;
                }

                if (metadata is null)
                {
                    continue;
                }

                // Pending and Failed are skipped no matter how old.
                if (metadata.SyncStatus != SyncStatus.Uploaded)
                {
                    continue;
                }

                // Example: RetentionHours 24, EndUtc 10:00 yesterday, now 10:00 today gives age
                // exactly 24h, which is kept; it becomes eligible one tick later.
                var age = now - metadata.EndUtc;
                if (age <= retention)
                {
                    continue;
                }

                // Without a stored audio file name, "abc.meta.json" falls back to "abc.codec": the
                // extension is stripped twice to drop ".json" then ".meta".
                var codecName = string.IsNullOrEmpty(metadata.Audio?.FileName)
                    ? Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(sidecarPath)) + ".codec"
                    : metadata.Audio.FileName;
                var directory = Path.GetDirectoryName(sidecarPath)!;
                var audioPath = Path.Combine(directory, codecName);

                var audioDeleted = true;
                // A missing audio file counts as already deleted, so the sidecar is still removed.
                if (File.Exists(audioPath))
                {
                    try
                    {
                        File.Delete(audioPath);
                    }
                    catch (Exception exception)
                    {
                        audioDeleted = false;
                        _logger.LogWarning(exception, "Failed to delete expired recording audio {Path}", audioPath);
                    }
                }

                // Keeps the sidecar whenever the audio could not be removed, so the audio is never
                // left without its metadata and the next run retries.
                if (!audioDeleted)
                {
                    continue;
                }

                try
                {
                    if (File.Exists(sidecarPath))
                    {
                        File.Delete(sidecarPath);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Failed to delete expired recording sidecar {Path}", sidecarPath);
                }

                // Counted even if the sidecar delete failed, since the audio is already gone.
                deleted++;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Unexpected error processing recording sidecar {Path}", sidecarPath);
            }
        }

        if (deleted > 0)
        {
            _logger.LogInformation("Recording retention deleted {Count} expired Uploaded recording(s)", deleted);
        }

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so timer callbacks still in flight return early instead of starting a new
        // scan.
        _disposed = true;
        if (_timer is not null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }

        // Drain any in-flight cleanup scan before releasing the lock primitive.
        await _lock.WaitAsync();
        _lock.Release();
        _lock.Dispose();
    }
}
