using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist;

/// <summary>
/// Periodically deletes per-call telephony buffers (<c>.frames</c> plus <c>.meta.json</c>, see
/// <see cref="CallBufferWriter"/>) whose call ended more than
/// <see cref="AudioBufferOptions.RetentionHours"/> ago. Only "Finalized" buffers are eligible;
/// a buffer still "Active" is never deleted, since startup reconciliation finalizes the ones a
/// previous process left behind.
/// </summary>
public sealed class TelephonyBufferRetentionService : IAsyncDisposable
{
    private readonly ILogger<TelephonyBufferRetentionService> _logger;
    private readonly string _directory;
    private readonly AudioBufferOptions _options;
    private readonly Func<DateTimeOffset> _nowUtc;
    /// <summary>
    /// One permit: at most one sweep runs at a time, and DisposeAsync waits on it to drain a
    /// running sweep.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Timer? _timer;
    private bool _disposed;

    public TelephonyBufferRetentionService(
        ILogger<TelephonyBufferRetentionService> logger,
        string directory,
        AudioBufferOptions options,
        Func<DateTimeOffset>? nowUtc = null)
    {
        _logger = logger;
        _directory = directory;
        _options = options;
        _nowUtc = nowUtc ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The first sweep runs one interval after Start. Intervals below one minute become one.
    /// </summary>
    public void Start(int intervalMinutes)
    {
        if (intervalMinutes < 1)
        {
            _logger.LogWarning(
                "Telephony buffer cleanup interval {Configured} is invalid, clamping to 1 minute",
                intervalMinutes);
            intervalMinutes = 1;
        }

        var interval = TimeSpan.FromMinutes(intervalMinutes);
        _timer = new Timer(_ => TriggerCleanup(), null, interval, interval);
        _logger.LogInformation(
            "Telephony buffer retention started ({Interval} minute interval, {Retention}h retention) for {Dir}",
            intervalMinutes, _options.RetentionHours, _directory);
    }

    private void TriggerCleanup()
    {
        // A tick that lands while a sweep is still running is dropped rather than queued.
        if (_disposed || !_lock.Wait(0))
            return;

        try
        {
            RunCleanup();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telephony buffer retention cleanup failed unexpectedly");
        }
        finally
        {
            _lock.Release();
        }
    }

    internal void RunCleanup()
    {
        if (!Directory.Exists(_directory))
            return;

        var now = _nowUtc();
        var retention = TimeSpan.FromHours(_options.RetentionHours);
        var deleted = 0;

        foreach (var metaPath in Directory.GetFiles(_directory, "*.meta.json", SearchOption.AllDirectories))
        {
            try
            {
                var meta = JsonSerializer.Deserialize<CallBufferMetadata>(File.ReadAllText(metaPath));
                if (meta is null || meta.State != "Finalized" || meta.EndUtc is not { } endUtc || now - endUtc <= retention)
                    continue;

                var framesFileName = string.IsNullOrEmpty(meta.FramesFileName)
                    ? string.Join("_", meta.CallId.Split(Path.GetInvalidFileNameChars())) + ".frames"
                    : meta.FramesFileName;
                var framesPath = Path.Combine(Path.GetDirectoryName(metaPath)!, framesFileName);

                // The frames go first; if they cannot be removed the sidecar stays, so the next
                // sweep retries and no audio is left without its metadata.
                if (File.Exists(framesPath))
                    File.Delete(framesPath);
                File.Delete(metaPath);
                deleted++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to apply retention to telephony buffer {Path}", metaPath);
            }
        }

        // Date directories emptied by this sweep are removed too.
        foreach (var dateDir in Directory.GetDirectories(_directory))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(dateDir).Any())
                    Directory.Delete(dateDir);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not remove empty telephony buffer directory {Dir}", dateDir);
            }
        }

        if (deleted > 0)
            _logger.LogInformation("Telephony buffer retention deleted {Count} expired call buffer(s)", deleted);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        if (_timer is not null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }

        // Drains a sweep still running before the lock is released.
        await _lock.WaitAsync();
        _lock.Release();
        _lock.Dispose();
    }
}
