/*
 * Periodically retries the CFS upload of radio WAV files left in a temp directory. A timer calls
 * TriggerCleanup, which takes a one-permit semaphore without waiting and starts a pass in the
 * background, so two passes never overlap. Each pass first deletes old .pcm_* files. Then, for
 * each .wav file older than five minutes, it reads the .json sidecar with the same name and
 * uploads the WAV through AppConnectService. Both files are deleted on success, or once the retry
 * count stored in the sidecar reaches three. TryUploadRadioFileAsync and TryDeleteFiles are static
 * and receive all their dependencies as parameters.
 */
using ObmeNo.Connectors.SIPY.Models;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using Newtonsoft.Json;
using Serilog;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Background service that periodically scans the radio-temp directory for .wav files older than 5 minutes
/// and retries their upload to CFS.
/// </summary>
public class RadioUploadCleanupService : IAsyncDisposable
{
    /// <summary>
    /// Files written within this window are left alone; the same cutoff also applies to .pcm_*
    /// files.
    /// </summary>
    private static readonly TimeSpan FileCutoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The limit is compared with the RetryCount stored in the sidecar, so a WAV file gets at most
    /// three upload attempts across passes, even if the process restarts.
    /// </summary>
    private const int MaxRetries = 3;
    private readonly ILogger _logger;
    private readonly AppConnectService _appConnectService;
    private readonly string _radioTempDir;
    /// <summary>
    /// The accessor is called once at the start of each pass that has WAV files, so each pass uses
    /// the token that is current at that time.
    /// </summary>
    private readonly Func<string> _connectorTokenAccessor;
    private Timer? _timer;
    private bool _disposed;
    /// <summary>
    /// The single permit is held for a whole pass and is also taken by DisposeAsync to wait for a
    /// running pass.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public RadioUploadCleanupService(
        ILogger logger,
        AppConnectService appConnectService,
        string radioTempDir,
        Func<string> connectorTokenAccessor)
    {
        _logger = logger.ForContext<RadioUploadCleanupService>();
        _appConnectService = appConnectService;
        _radioTempDir = radioTempDir;
        _connectorTokenAccessor = connectorTokenAccessor;
    }

    /// <summary>Starts the periodic cleanup timer.</summary>
    /// <param name="intervalMinutes">How often to check for orphaned files (minutes).</param>
    public void Start(int intervalMinutes)
    {
        // Values below 1 are raised to 1, so for example 0 or -5 gives a one-minute interval.
        if (intervalMinutes < 1)
        {
            _logger.Warning("Radio cleanup interval {Configured} is invalid, clamping to 1 minute",
                intervalMinutes);
            intervalMinutes = 1;
        }

        var interval = TimeSpan.FromMinutes(intervalMinutes);
        // The first tick comes after one full interval, not when Start is called.
        _timer = new Timer(_ => TriggerCleanup(), null, interval, interval);
        _logger.Information("Radio upload cleanup started ({Interval} minute interval)", intervalMinutes);
    }

    /// <summary>Non-blocking timer entry point. Skips if a previous cleanup is still running.</summary>
    private void TriggerCleanup()
    {
        // Once disposal has begun, new ticks do nothing.
        if (_disposed) return;
        // Wait(0) returns at once; the permit taken here is released by the finally block in
        // RunCleanupSafeAsync.
        if (!_lock.Wait(0))
        {
            _logger.Debug("Skipping radio cleanup because a previous cleanup is still running");
            return;
        }

        // The task is discarded on purpose, because RunCleanupSafeAsync catches every exception
        // itself.
        _ = RunCleanupSafeAsync();
    }

    /// <summary>Wraps the core cleanup logic with a top-level catch.</summary>
    private async Task RunCleanupSafeAsync()
    {
        try
        {
            await RunCleanupAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Radio upload cleanup failed unexpectedly");
        }
        finally
        {
            // The permit is released here in every case, including failures, so a failed pass does
            // not block later ticks.
            _lock.Release();
        }
    }

    private async Task RunCleanupAsync()
    {
        // If the directory is missing, the pass does nothing, not even the PCM cleanup.
        if (!Directory.Exists(_radioTempDir)) return;

        // Example: at 12:00 UTC the cutoff is 11:55, so a file last written at 11:56 is skipped
        // and one written at 11:54 is processed.
        var cutoff = DateTime.UtcNow.Subtract(FileCutoff);
        string[] wavFiles;
        try
        {
            wavFiles = Directory.GetFiles(_radioTempDir, "*.wav");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to scan radio-temp directory {Dir}", _radioTempDir);
            return;
        }

        // Clean up orphaned PCM temp files from crashed recording sessions (use same cutoff)
        CleanupOrphanedPcmFiles(cutoff);

        // The PCM cleanup above has already run, even when there are no WAV files.
        if (wavFiles.Length == 0) return;

        _logger.Information("Radio cleanup found {Count} WAV file(s) in {Dir}", wavFiles.Length, _radioTempDir);

        var connectorToken = _connectorTokenAccessor();
        foreach (var wavPath in wavFiles)
        {
            try
            {
                var wavInfo = new FileInfo(wavPath);
                // The file may have been deleted between the directory listing and this check, so
                // Exists is tested again.
                if (!wavInfo.Exists || wavInfo.LastWriteTimeUtc > cutoff)
                {
                    // File is recent - skip (probably still being uploaded by the current RadioRecorder session)
                    continue;
                }

                // The sidecar sits next to the WAV file with the same name, so for example a.wav
                // pairs with a.json.
                var jsonPath = Path.ChangeExtension(wavPath, ".json");
                if (!File.Exists(jsonPath))
                {
                    _logger.Warning("Orphaned WAV file without sidecar metadata, deleting: {WavPath}", wavPath);
                    TryDeleteFiles(_logger, wavPath);
                    continue;
                }

                // Read sidecar metadata
                RadioUploadMetadata? metadata;
                try
                {
                    var jsonText = await File.ReadAllTextAsync(jsonPath);
                    metadata = JsonConvert.DeserializeObject<RadioUploadMetadata>(jsonText);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to read sidecar metadata {JsonPath}; deleting orphaned files", jsonPath);
                    TryDeleteFiles(_logger, wavPath, jsonPath);
                    continue;
                }

                // These fields are required: Filename is used for the temp upload request, and
                // CfsAudioInfo is sent when the upload is finalized.
                if (metadata is null || string.IsNullOrEmpty(metadata.Filename) || metadata.CfsAudioInfo is null)
                {
                    _logger.Error("Sidecar metadata is invalid or incomplete {JsonPath}; deleting orphaned files", jsonPath);
                    TryDeleteFiles(_logger, wavPath, jsonPath);
                    continue;
                }

                // A count reached in earlier passes deletes the files without another upload
                // attempt.
                if (metadata.RetryCount >= MaxRetries)
                {
                    _logger.Error("Radio audio upload failed after {MaxRetries} retries, deleting: {WavPath}",
                        MaxRetries, wavPath);
                    TryDeleteFiles(_logger, wavPath, jsonPath);
                    continue;
                }

                _logger.Information("Retrying radio audio upload (attempt {Attempt}/{MaxRetries}): {WavPath}",
                    metadata.RetryCount + 1, MaxRetries, wavPath);

                try
                {
                    var uploaded = await TryUploadRadioFileAsync(_appConnectService, connectorToken, wavPath, metadata, _logger);
                    if (uploaded)
                    {
                        _logger.Information("Radio audio retry upload succeeded: {WavPath}", wavPath);
                        TryDeleteFiles(_logger, wavPath, jsonPath);
                    }
                    else
                    {
                        // Upload failed — increment retry count and keep files for next cycle
                        metadata.RetryCount++;
                        // The new count is written back so that the next pass sees it; if this
                        // write throws, the outer per-file catch logs it.
                        await File.WriteAllTextAsync(jsonPath, JsonConvert.SerializeObject(metadata));
                        _logger.Warning("Radio audio retry upload failed (attempt {Attempt}/{MaxRetries}): {WavPath}",
                            metadata.RetryCount, MaxRetries, wavPath);
                    }
                }
                catch (Exception ex)
                {
                    // Upload attempt failed - increment retry count and keep files for next cycle
                    metadata.RetryCount++;
                    _logger.Error(ex, "Radio audio retry upload threw (attempt {Attempt}/{MaxRetries}): {WavPath}",
                        metadata.RetryCount, MaxRetries, wavPath);

                    try
                    {
                        // A failed write is only logged, so the deletion check below still uses
                        // the count in memory.
                        await File.WriteAllTextAsync(jsonPath, JsonConvert.SerializeObject(metadata));
                    }
                    catch (Exception updateEx)
                    {
                        _logger.Error(updateEx, "Failed to update retry count in sidecar {JsonPath}", jsonPath);
                    }

                    // On this path the third failure deletes the files right away, while a false
                    // result waits for the next pass to reach the check above.
                    if (metadata.RetryCount >= MaxRetries)
                    {
                        _logger.Error("Radio audio upload failed after {MaxRetries} retries, deleting: {WavPath}",
                            MaxRetries, wavPath);
                        TryDeleteFiles(_logger, wavPath, jsonPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Guard per-file processing so one corrupted .wav/.json can't stop the whole pass
                _logger.Error(ex, "Unexpected error processing orphaned radio file: {WavPath}", wavPath);
            }
        }
    }

    /// <summary>Deletes .pcm_* temp files in the radio-temp directory that are at least <see cref="FileCutoff" /> old.</summary>
    private void CleanupOrphanedPcmFiles(DateTime cutoff)
    {
        try
        {
            // The pattern matches file names that begin with ".pcm_" in the top level of the
            // directory.
            var pcmFiles = Directory.GetFiles(_radioTempDir, ".pcm_*");
            var deleted = 0;
            foreach (var pcmPath in pcmFiles)
            {
                try
                {
                    var info = new FileInfo(pcmPath);
                    // This uses <=, the mirror of the > test that skips recent WAV files, so both
                    // kinds of file share one boundary.
                    if (info.Exists && info.LastWriteTimeUtc <= cutoff)
                    {
                        File.Delete(pcmPath);
                        deleted++;
                    }
                }
                catch (Exception ex) { _logger.Warning(ex, "Failed to delete orphaned PCM temp file: {Path}", pcmPath); }
            }
            if (deleted > 0) _logger.Information("Deleted {Count} orphaned PCM temp file(s) from {Dir}", deleted, _radioTempDir);
        }
        catch (Exception ex) { _logger.Warning(ex, "Failed to scan for orphaned PCM temp files in {Dir}", _radioTempDir); }
    }

    // -- Shared helpers used by both in-memory and cleanup upload paths --

    /// <summary>Gets a temp upload URL, uploads the file, and finalizes CFS with call-associated metadata.</summary>
    internal static async Task<bool> TryUploadRadioFileAsync(
        AppConnectService appConnectService,
        string connectorToken,
        string wavPath,
        RadioUploadMetadata metadata,
        ILogger logger)
    {
        var requestParams = new TempUploadUrlRequest
        {
            Filename = metadata.Filename,
            ContentType = "audio/wav"
        };

        var tempUploadResponse = await appConnectService.GetTempUpload(connectorToken, requestParams);
        // A null response makes the method return false, which the cleanup pass counts as a failed
        // attempt.
        if (tempUploadResponse is null)
        {
            logger.Error("Failed to get temp upload URL for radio audio {Filename}", metadata.Filename);
            return false;
        }

        // Exceptions from the upload or the finalize call are not caught here; the cleanup pass
        // treats them as a failed attempt.
        await appConnectService.UploadFileToPresignedUrl(tempUploadResponse.URL, wavPath, contentType: "audio/wav");
        await appConnectService.FinalizeCFSUpload(connectorToken, tempUploadResponse.ObjectKey, metadata.CfsAudioInfo);
        return true;
    }

    /// <summary>Best-effort deletion of one or more files, swallowing exceptions (missing file, locked file, etc.).</summary>
    internal static void TryDeleteFiles(ILogger logger, params string[] paths)
    {
        foreach (var path in paths)
        {
            // Each path is tried on its own, so a failure on the WAV file does not stop the
            // sidecar from being deleted.
            try { File.Delete(path); }
            catch (Exception ex) { logger.Warning(ex, "Failed to delete file: {Path}", path); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // _disposed is set before the timer is disposed, so ticks that are already queued return
        // at once in TriggerCleanup.
        if (_disposed) return;
        _disposed = true;
        if (_timer is not null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }
        // Wait for any in-progress cleanup to finish before tearing down the semaphore
        await _lock.WaitAsync();
        // Getting the permit means any running pass has released it, so the semaphore can now be
        // disposed safely.
        _lock.Release();
        _lock.Dispose();
    }
}
