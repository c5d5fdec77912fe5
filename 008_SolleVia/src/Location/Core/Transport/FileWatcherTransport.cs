/*
 * Watches a directory for files and turns their bytes into location records. File-system events
 * and an optional startup scan put each path in a concurrent dictionary with the UTC time it was
 * last queued. A background loop picks up paths that have had no new event for the stability
 * delay, reads each file and splits it into records by the configured framing strategy. Each
 * record is raised through DataReceived, and the file is then left, deleted or moved according to
 * the options. Failures are reported through TransportError rather than thrown. StartAsync must
 * run before any events flow, and StopAsync or DisposeAsync cancel the loop and drop any queued
 * paths.
 */
using System.Collections.Concurrent;
using SolleVia.Location.Core.Options;
using SolleVia.Transport;
using Microsoft.Extensions.Logging;

namespace SolleVia.Location.Core.Transport;

/// <summary>
/// Event data for a single location record received by a transport.
/// </summary>
public class LocationDataReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Holds the bytes of one record: STX/ETX framing keeps the start and end markers, line-based
    /// framing strips the CR/LF terminators, and the no-framing modes pass the whole file.
    /// </summary>
    public required ReadOnlyMemory<byte> RawData { get; init; }
    /// <summary>
    /// The file watcher takes this time once per file, so all records split from the same file
    /// share one timestamp.
    /// </summary>
    public required DateTimeOffset ReceivedAt { get; init; }
    /// <summary>
    /// EmitRecord sets this to the full path of the file the record came from.
    /// </summary>
    public string? SourceIdentifier { get; init; }

    /// <summary>
    /// EmitRecord does not set this, so records raised directly by the file watcher carry null
    /// here.
    /// </summary>
    public CaptureStreamContext? CaptureStream { get; init; }
}

/// <summary>
/// File watcher transport that monitors a directory for location data files.
/// Processes STX/ETX-framed content and emits <see cref="LocationDataReceivedEventArgs"/> for each message.
/// </summary>
public class FileWatcherTransport : ILocationTransport, IAsyncDisposable
{
    // Hex STX/ETX markers
    private const byte Stx = 0x02;
    private const byte Etx = 0x03;
    /// <summary>
    /// Three-byte ASCII forms of the markers. ProcessStxEtxFraming accepts them as an alternative
    /// to the single control bytes, and the two forms can open and close the same record.
    /// </summary>
    private static readonly byte[] TextStx = "[2]"u8.ToArray();
    private static readonly byte[] TextEtx = "[3]"u8.ToArray();
    /// <summary>
    /// Used only by line-based framing.
    /// </summary>
    private const byte Cr = 0x0D;
    private const byte Lf = 0x0A;

    private readonly FileWatcherOptions _options;
    private readonly ILogger<FileWatcherTransport> _logger;
    /// <summary>
    /// Null before start, after a failed start and after stop.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// A new source is created on each start, and its token ends the processing loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// StopAsync waits on this task for at most five seconds.
    /// </summary>
    private Task? _processingTask;
    private bool _isDisposed;

    public string TransportType => "file";
    public bool IsRunning { get; private set; }

    public event EventHandler<LocationDataReceivedEventArgs>? DataReceived;
    public event EventHandler<TransportErrorEventArgs>? TransportError;

    /// <summary>
    /// Maps a full path to the UTC time it was last queued. Repeated events overwrite the entry, so
    /// duplicates collapse into one and a file that keeps changing keeps being pushed back.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pendingFiles = new();
    private readonly object _processingLock = new();

    public FileWatcherTransport(FileWatcherOptions options, ILogger<FileWatcherTransport> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Runs synchronously. Every failure is logged, raised as a non-recoverable TransportError and
    /// returns a completed task without throwing, which leaves IsRunning false.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // Calling start twice is harmless; the second call only logs.
        if (IsRunning)
        {
            _logger.LogDebug("File watcher transport already running on {Directory}", _options.WatchDirectory);
            return Task.CompletedTask;
        }

        // Validate directory exists
        if (!Directory.Exists(_options.WatchDirectory))
        {
            var error = $"Watch directory does not exist: {_options.WatchDirectory}";
            _logger.LogError("{Error}", error);
            RaiseTransportError(null, error, false);
            return Task.CompletedTask;
        }

        // Validate processed directory if needed
        if (_options.ProcessedAction == FileProcessedAction.MoveToDirectory)
        {
            // Move-to-directory needs a target, and HandleProcessedFileAsync depends on this check
            // when it uses ProcessedDirectory with the null-forgiving operator.
            if (string.IsNullOrEmpty(_options.ProcessedDirectory))
            {
                var error = "ProcessedDirectory must be specified when ProcessedAction is MoveToDirectory";
                _logger.LogError("{Error}", error);
                RaiseTransportError(null, error, false);
                return Task.CompletedTask;
            }

            // A missing processed directory is created here, so the first move does not fail for
            // that reason.
            if (!Directory.Exists(_options.ProcessedDirectory))
            {
                try
                {
                    Directory.CreateDirectory(_options.ProcessedDirectory);
                    _logger.LogInformation("Created processed directory: {Directory}", _options.ProcessedDirectory);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to create processed directory: {Directory}", _options.ProcessedDirectory);
                    RaiseTransportError(ex, $"Failed to create processed directory: {_options.ProcessedDirectory}", false);
                    return Task.CompletedTask;
                }
            }
        }

        _cts = new CancellationTokenSource();

        try
        {
            // The watcher is created with events disabled, so handlers and the processing loop are
            // in place before the first notification can arrive.
            _watcher = new FileSystemWatcher(_options.WatchDirectory, _options.FilePattern)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories = _options.IncludeSubdirectories,
                EnableRaisingEvents = false
            };

            _watcher.Created += OnFileCreated;
            _watcher.Changed += OnFileChanged;
            _watcher.Error += OnWatcherError;

            // Start background processing task
            _processingTask = Task.Run(() => ProcessPendingFilesLoop(_cts.Token), _cts.Token);

            // Queue existing files if requested
            if (_options.ProcessExistingFiles)
            {
                // Existing files are queued after the loop starts but before events are enabled. A
                // file that also raises an event only overwrites its own entry.
                QueueExistingFiles();
            }

            _watcher.EnableRaisingEvents = true;
            IsRunning = true;

            _logger.LogInformation(
                "File watcher transport started on {Directory} with pattern {Pattern}",
                _options.WatchDirectory, _options.FilePattern);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Access denied to watch directory: {Directory}. Check permissions or grant Full Disk Access on macOS.", _options.WatchDirectory);
            RaiseTransportError(ex, $"Access denied to directory: {_options.WatchDirectory}. Check permissions.", false);
            // Cancelling the token makes an already started loop exit, and the watcher is
            // released. IsRunning stays false, so StopAsync treats the transport as stopped.
            _cts?.Cancel();
            _watcher?.Dispose();
            _watcher = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start file watcher on {Directory}", _options.WatchDirectory);
            RaiseTransportError(ex, $"Failed to start file watcher: {ex.Message}", false);
            _cts?.Cancel();
            _watcher?.Dispose();
            _watcher = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once if the transport is not running. Otherwise it disposes the watcher first so
    /// no new paths are queued, then cancels the loop and waits for it.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRunning)
        {
            _logger.LogDebug("File watcher transport already stopped");
            return;
        }

        _watcher?.Dispose();
        _watcher = null;

        _cts?.Cancel();

        if (_processingTask is not null)
        {
            try
            {
                // WaitAsync throws TimeoutException after five seconds. It throws
                // OperationCanceledException when the caller's token fires or the loop task ends
                // as cancelled.
                await _processingTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Processing task did not complete within timeout");
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelling
            }
        }

        // Paths still waiting for their stability delay are dropped, not processed.
        _pendingFiles.Clear();
        IsRunning = false;

        _logger.LogInformation("File watcher transport stopped on {Directory}", _options.WatchDirectory);
    }

    /// <summary>
    /// Stop runs before the token source is disposed so the loop sees cancellation. After this,
    /// StartAsync throws ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return;

        await StopAsync();
        _cts?.Dispose();
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Created and Changed both only queue the path. Several events from one write collapse into a
    /// single dictionary entry.
    /// </summary>
    private void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("File created: {FilePath}", e.FullPath);
        QueueFile(e.FullPath);
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("File changed: {FilePath}", e.FullPath);
        QueueFile(e.FullPath);
    }

    /// <summary>
    /// Watcher errors are reported as recoverable, and this handler does not stop the watcher.
    /// </summary>
    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        var exception = e.GetException();
        _logger.LogError(exception, "File watcher error on {Directory}", _options.WatchDirectory);
        RaiseTransportError(exception, "File watcher error", isRecoverable: true);
    }

    private void QueueFile(string filePath)
    {
        // The indexer adds a new entry or overwrites the timestamp of an existing one.
        _pendingFiles[filePath] = DateTime.UtcNow;
    }

    /// <summary>
    /// Uses the same pattern and subdirectory setting as the watcher. A failure here is reported as
    /// recoverable, and start goes on.
    /// </summary>
    private void QueueExistingFiles()
    {
        try
        {
            var searchOption = _options.IncludeSubdirectories
                ? SearchOption.AllDirectories
                : SearchOption.TopDirectoryOnly;

            var files = Directory.GetFiles(_options.WatchDirectory, _options.FilePattern, searchOption);
            foreach (var file in files)
            {
                QueueFile(file);
            }

            _logger.LogInformation("Queued {Count} existing files for processing", files.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error queuing existing files from {Directory}", _options.WatchDirectory);
            RaiseTransportError(ex, "Error queuing existing files", isRecoverable: true);
        }
    }

    // Under IdleTimeout the file watcher treats each file as one record, so
    // the file must sit quiescent for at least the idle timeout before it can
    // be declared complete — otherwise a transmission that writes incrementally
    // would be split mid-record. Every other strategy is frame-complete and
    // only waits out the FileStabilityDelayMs write-settle window.
    private int StabilityDelayMs =>
        _options.FramingStrategy == FramingStrategy.IdleTimeout
            ? Math.Max(_options.FileStabilityDelayMs, _options.IdleTimeoutMs)
            : _options.FileStabilityDelayMs;

    /// <summary>
    /// Each pass sleeps one stability delay, then processes the paths whose last queue time is at
    /// least that old, one file at a time. For example, with a 500 ms delay, a file queued at 0 ms
    /// and changed at 300 ms is 200 ms old at the 500 ms tick and is skipped. At the tick near 1000
    /// ms it is 700 ms old and gets processed. A file is therefore handled between one and about
    /// two delays after its last event.
    /// </summary>
    private async Task ProcessPendingFilesLoop(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(StabilityDelayMs, cancellationToken);

                var now = DateTime.UtcNow;
                // ToList takes a snapshot, so paths added while files are processed wait for the
                // next pass.
                var filesToProcess = _pendingFiles
                    .Where(kv => (now - kv.Value).TotalMilliseconds >= StabilityDelayMs)
                    .Select(kv => kv.Key)
                    .ToList();

                foreach (var filePath in filesToProcess)
                {
                    // Checked per file so that a stop does not wait for the rest of a large batch.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // Remove before processing to prevent duplicate processing
                    if (_pendingFiles.TryGetValue(filePath, out var queueTime))
                    {
                        // Double check that it's still old enough (file might have been re-queued)
                        if ((now - queueTime).TotalMilliseconds >= StabilityDelayMs)
                        {
                            // The entry is removed before reading. An event that arrives during
                            // processing re-adds the path with a newer time, so the file is
                            // processed again on a later pass. Because `now` is not refreshed, a
                            // path re-queued after the snapshot fails the age check and stays
                            // queued.
                            _pendingFiles.TryRemove(filePath, out _);
                            await ProcessFileAsync(filePath, cancellationToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation ends the loop. Any other exception is reported as recoverable,
                // and the loop carries on with the next pass.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in file processing loop");
                RaiseTransportError(ex, "Error in file processing loop", isRecoverable: true);
            }
        }
    }

    /// <summary>
    /// A path that was deleted or moved since it was queued is skipped quietly.
    /// </summary>
    private async Task ProcessFileAsync(string filePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            _logger.LogDebug("File no longer exists: {FilePath}", filePath);
            return;
        }

        var receivedAt = DateTimeOffset.UtcNow;

        try
        {
            _logger.LogDebug("Processing file: {FilePath}", filePath);

            // Read file content
            var content = await File.ReadAllBytesAsync(filePath, cancellationToken);

            // Empty files are neither framed nor deleted or moved. A later write queues them
            // again.
            if (content.Length == 0)
            {
                _logger.LogDebug("File is empty: {FilePath}", filePath);
                return;
            }

            RawDataLogging.Log(_logger, content, filePath, _options.FramingStrategy);

            // Extract framed messages
            if (!ProcessContent(content, receivedAt, filePath))
            {
                // Framing already raised TransportError; stop without deleting
                // the file so the offending data stays on disk for inspection.
                return;
            }

            // The file is deleted or moved only after framing has succeeded.
            await HandleProcessedFileAsync(filePath, cancellationToken);
        }
        catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020)) // ERROR_SHARING_VIOLATION
        {
            // The file is queued again with a fresh timestamp, so it is retried only after another
            // full stability delay.
            _logger.LogDebug("File still in use, re-queuing: {FilePath}", filePath);
            QueueFile(filePath);
        }
        catch (Exception ex)
        {
            // This also catches the InvalidDataException thrown by ProcessContent and exceptions
            // thrown by DataReceived subscribers. The file stays in place and is not queued again
            // until a new event arrives.
            _logger.LogError(ex, "Error processing file: {FilePath}", filePath);
            RaiseTransportError(ex, $"Error processing file: {Path.GetFileName(filePath)}", isRecoverable: true);
        }
    }

    /// <summary>
    /// Processes file content based on the configured framing strategy.
    /// </summary>
    private bool ProcessContent(byte[] content, DateTimeOffset receivedAt, string filePath)
    {
        // Returns false only when the ESN framer reports an error. Every other case returns true
        // or throws to ProcessFileAsync.
        switch (_options.FramingStrategy)
        {
            case FramingStrategy.StxEtx:
                ProcessStxEtxFraming(content, receivedAt, filePath);
                break;

            case FramingStrategy.LineBased:
                ProcessLineBasedFraming(content, receivedAt, filePath);
                break;

            case FramingStrategy.EsnTerminated:
            {
                // Batch content isn't guaranteed to arrive complete in one piece,
                // so route it through StreamFramer, which buffers a record
                // across chunks until its terminator is seen. It is buffered and
                // finished synchronously within Receive, so wiring the event
                // handlers just for this call — and releasing them via using —
                // is safe. A framing failure must leave the file in place
                // (no move/delete) so the packet stays on disk for inspection;
                // framingFailed tracks that for this file.
                using var framer = new StreamFramer(
                    _options.FramingStrategy,
                    _options.IdleTimeoutMs,
                    filePath,
                    _logger,
                    _options.MaxRecordBytes,
                    _options.EsnTerminatorPattern,
                    null);

                // The error handler lambda captures this local, so it can be read after Receive
                // returns.
                bool framingFailed = false;
                // Records are forwarded with this transport as the sender, so subscribers never
                // see the framer.
                framer.DataReceived += (_, e) => DataReceived?.Invoke(this, e);
                framer.TransportError += (_, e) =>
                {
                    framingFailed = true;
                    TransportError?.Invoke(this, e);
                };

                framer.Receive(content, receivedAt);

                if (framingFailed)
                    return false;

                // Records emitted before the incomplete tail stay emitted. The exception only
                // keeps the file from being deleted or moved.
                if (framer.HasIncompleteRecord)
                    throw new InvalidDataException("File ended with an incomplete ESN-terminated record");

                break;
            }

            // The whole file is one record, but here its size is checked first. For example, with
            // MaxRecordBytes at 65536, a 70000-byte file throws, no record is emitted and the file
            // stays. FramingStrategy.None has no such check.
            case FramingStrategy.IdleTimeout:
                // Guard against a single unexpectedly large file
                if (content.Length > _options.MaxRecordBytes)
                    throw new InvalidDataException($"File record exceeded {_options.MaxRecordBytes} bytes");
                ProcessNoFraming(content, receivedAt, filePath);
                break;

            case FramingStrategy.None:
                ProcessNoFraming(content, receivedAt, filePath);
                break;

            default:
                _logger.LogError("Unknown framing strategy: {FramingStrategy}", _options.FramingStrategy);
                RaiseTransportError(
                    null,
                    $"Unknown framing strategy: {_options.FramingStrategy}",
                    isRecoverable: false);
                break;
        }

        return true;
    }

    /// <summary>
    /// STX/ETX framing: extracts messages between hex STX (0x02) and ETX (0x03),
    /// or between the text markers [2] and [3].
    /// </summary>
    private void ProcessStxEtxFraming(byte[] content, DateTimeOffset receivedAt, string filePath)
    {
        // For example, the bytes `xx`, 0x02, `ABC`, 0x03, `yy` give one record 02 41 42 43 03, and
        // both `xx` and `yy` are dropped. A second start marker before an end marker throws away
        // the partial record and starts again. An end marker with no open record counts as noise.
        var currentMessage = new List<byte>();
        var inMessage = false;

        for (var i = 0; i < content.Length; i++)
        {
            if (content[i] == Stx)
            {
                currentMessage.Clear();
                currentMessage.Add(content[i]);
                inMessage = true;
            }
            else if (content[i] == Etx && inMessage)
            {
                currentMessage.Add(content[i]);
                EmitRecord(currentMessage.ToArray(), receivedAt, filePath);
                currentMessage.Clear();
                inMessage = false;
            }
            else if (i + 2 < content.Length && MatchesMarker(content, i, TextStx))
            {
                // Text-form [2]...[3]: extract the whole frame, markers included,
                // matching hex STX/ETX handling.
                currentMessage.Clear();
                currentMessage.Add(content[i]);
                currentMessage.Add(content[i + 1]);
                currentMessage.Add(content[i + 2]);
                inMessage = true;
                // Together with the loop increment, this steps over all three bytes of the marker.
                i += 2;
            }
            else if (i + 2 < content.Length && MatchesMarker(content, i, TextEtx) && inMessage)
            {
                currentMessage.Add(content[i]);
                currentMessage.Add(content[i + 1]);
                currentMessage.Add(content[i + 2]);
                EmitRecord(currentMessage.ToArray(), receivedAt, filePath);
                currentMessage.Clear();
                inMessage = false;
                i += 2;
            }
            else
            {
                if (inMessage)
                {
                    currentMessage.Add(content[i]);
                }
                // Noise between records is discarded.
            }
        }

        // A trailing unterminated record is only logged and never emitted. ProcessContent still
        // returns true, so the file is then handled as processed.
        if (inMessage && currentMessage.Count > 0)
        {
            _logger.LogWarning(
                "File {FilePath} ended with incomplete record ({ByteCount} bytes)",
                filePath, currentMessage.Count);
        }
    }

    /// <summary>
    /// Line-based framing: each LF or CRLF-terminated line is a separate record.
    /// </summary>
    private void ProcessLineBasedFraming(byte[] content, DateTimeOffset receivedAt, string filePath)
    {
        // For example, `A`, CR LF, `B`, CR, `C`, LF, LF, `D` gives the records A, B, C and D. A
        // lone CR ends a line, CR LF counts as one terminator, empty lines are skipped and an
        // unterminated last line is still emitted.
        var currentLine = new List<byte>();

        for (var i = 0; i < content.Length; i++)
        {
            var b = content[i];

            // Check for LF (standalone or at end of CRLF)
            if (b == Lf)
            {
                // Handle CRLF - remove trailing CR if present
                if (currentLine.Count > 0 && currentLine[^1] == Cr)
                {
                    currentLine.RemoveAt(currentLine.Count - 1);
                }

                if (currentLine.Count > 0)
                {
                    EmitRecord(currentLine.ToArray(), receivedAt, filePath);
                    currentLine.Clear();
                }
            }
            else if (b == Cr)
            {
                // Check if this is standalone CR (not followed by LF)
                var nextIsLf = i + 1 < content.Length && content[i + 1] == Lf;
                if (!nextIsLf)
                {
                    // Standalone CR - treat as line ending
                    if (currentLine.Count > 0)
                    {
                        EmitRecord(currentLine.ToArray(), receivedAt, filePath);
                        currentLine.Clear();
                    }
                }
                // If followed by LF, skip - the LF will handle the line ending
            }
            else
            {
                currentLine.Add(b);
            }
        }

        // Emit any remaining content at end of file
        if (currentLine.Count > 0)
        {
            EmitRecord(currentLine.ToArray(), receivedAt, filePath);
        }
    }

    /// <summary>
    /// No framing: entire file content is one record.
    /// </summary>
    private void ProcessNoFraming(byte[] content, DateTimeOffset receivedAt, string filePath)
    {
        if (content.Length == 0)
            return;

        // The buffer read from disk is wrapped as RawData without copying, unlike the other
        // framings, which build each record with ToArray.
        EmitRecord(content, receivedAt, filePath);
    }

    /// <summary>
    /// Checks if content at index matches the given marker bytes.
    /// </summary>
    private static bool MatchesMarker(byte[] content, int index, byte[] marker)
    {
        // This bounds check makes a match attempted near the end of the content return false
        // instead of reading past the array.
        if (index + marker.Length > content.Length)
            return false;

        for (var i = 0; i < marker.Length; i++)
        {
            if (content[index + i] != marker[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Emits a framed record to subscribers.
    /// </summary>
    private void EmitRecord(byte[] recordData, DateTimeOffset receivedAt, string filePath)
    {
        // Subscribers run synchronously on the processing loop. An exception from a handler stops
        // the rest of this file's records and skips the delete or move for the file.
        var eventArgs = new LocationDataReceivedEventArgs
        {
            RawData = recordData,
            ReceivedAt = receivedAt,
            SourceIdentifier = filePath
        };

        _logger.LogDebug(
            "Emitting record ({ByteCount} bytes) from {FilePath}",
            recordData.Length, Path.GetFileName(filePath));

        DataReceived?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// Failures in delete or move are reported as recoverable and leave the file where it was,
    /// without queuing it again.
    /// </summary>
    private async Task HandleProcessedFileAsync(string filePath, CancellationToken cancellationToken)
    {
        switch (_options.ProcessedAction)
        {
            case FileProcessedAction.None:
                _logger.LogDebug("Leaving file in place: {FilePath}", filePath);
                break;

            case FileProcessedAction.Delete:
                try
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Deleted processed file: {FilePath}", filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to delete processed file: {FilePath}", filePath);
                    RaiseTransportError(ex, $"Failed to delete file: {Path.GetFileName(filePath)}", isRecoverable: true);
                }
                break;

            case FileProcessedAction.MoveToDirectory:
                try
                {
                    var fileName = Path.GetFileName(filePath);
                    // ProcessedDirectory was checked to be non-empty in StartAsync.
                    var destPath = Path.Combine(_options.ProcessedDirectory!, fileName);

                    // Handle name collision by adding timestamp
                    if (File.Exists(destPath))
                    {
                        // A collision on `data.txt` becomes `data_` plus a time stamp in
                        // yyyyMMdd_HHmmss form plus `.txt`. The stamp has one-second resolution,
                        // so a second collision in the same second makes File.Move throw, and the
                        // catch below reports it.
                        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                        var ext = Path.GetExtension(fileName);
                        destPath = Path.Combine(_options.ProcessedDirectory!, $"{nameWithoutExt}_{timestamp}{ext}");
                    }

                    File.Move(filePath, destPath);
                    _logger.LogInformation("Moved processed file to: {DestPath}", destPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to move processed file: {FilePath}", filePath);
                    RaiseTransportError(ex, $"Failed to move file: {Path.GetFileName(filePath)}", isRecoverable: true);
                }
                break;
        }
    }

    /// <summary>
    /// Errors are raised with this transport as the sender and stamped with the current UTC time.
    /// With no subscribers nothing happens.
    /// </summary>
    private void RaiseTransportError(Exception? exception, string message, bool isRecoverable)
    {
        TransportError?.Invoke(this, new TransportErrorEventArgs
        {
            Exception = exception,
            Message = message,
            OccurredAt = DateTimeOffset.UtcNow,
            IsRecoverable = isRecoverable
        });
    }
}
