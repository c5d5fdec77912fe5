using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist;

/// <summary>
/// Writes each call to its own <c>.frames</c> file and <c>.meta.json</c> sidecar through a
/// <see cref="CallBufferWriter"/>. Frames are queued per call (at most
/// <see cref="AudioBufferOptions.MaxQueuedFramesPerCall"/>) and written by one background pump
/// per call, so the caller never waits on disk. The sidecar is written as "Active" when the call
/// begins, so <see cref="AudioBufferReader"/> can read a call still being recorded, and as
/// "Finalized" once the pump has written the last frame after <see cref="EndCall"/>.
/// </summary>
public sealed class FileSystemAudioBufferSink : IAudioBufferSink
{
    private const string ActiveState = "Active";
    private const string ShutdownEndReason = "Shutdown";
    private const string ReconciledEndReason = "startup_reconciliation";

    private readonly string _baseDir;
    private readonly AudioBufferOptions _options;
    private readonly ILogger<FileSystemAudioBufferSink> _logger;
    private readonly ConcurrentDictionary<string, CallState> _calls = new(StringComparer.Ordinal);
    // Pumps of ended calls still finalizing; DisposeAsync waits for them too.
    private readonly ConcurrentDictionary<Task, byte> _endingPumps = new();
    private int _disposed;

    public FileSystemAudioBufferSink(string baseDir, AudioBufferOptions options, ILogger<FileSystemAudioBufferSink> logger)
    {
        _baseDir = baseDir;
        _options = options;
        _logger = logger;
    }

    public void BeginCall(string callId, CallBufferMetadata meta)
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(FileSystemAudioBufferSink));
        if (_calls.ContainsKey(callId))
            throw new InvalidOperationException($"Call {callId} is already being buffered.");

        if (string.IsNullOrEmpty(meta.CallId))
            meta.CallId = callId;
        if (meta.StartUtc == default)
            meta.StartUtc = DateTimeOffset.UtcNow;
        meta.State = ActiveState;

        var writer = new CallBufferWriter(callId, _baseDir, _options, meta.StartUtc, _logger);
        var state = new CallState(writer, meta, Channel.CreateBounded<BufferedFrame>(
            new BoundedChannelOptions(Math.Max(1, _options.MaxQueuedFramesPerCall))
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
            }));
        try
        {
            writer.WriteActiveSidecar(meta);
            if (!_calls.TryAdd(callId, state))
                throw new InvalidOperationException($"Call {callId} is already being buffered.");
        }
        catch
        {
            writer.Dispose();
            throw;
        }

        state.Pump = Task.Run(() => PumpAsync(callId, state));
    }

    public void WriteFrame(string callId, BufferedFrame frame)
    {
        if (!_calls.TryGetValue(callId, out var state))
            return;

        // A full queue drops the frame rather than blocking the media path.
        if (!state.Queue.Writer.TryWrite(frame) && Interlocked.Increment(ref state.Dropped) == 1)
        {
            _logger.LogWarning(
                "Telephony buffer queue for call {CallId} is full ({Capacity} frames); dropping frames",
                callId, _options.MaxQueuedFramesPerCall);
        }
    }

    public void EndCall(string callId, string endReason)
    {
        if (!_calls.TryRemove(callId, out var state))
            return;

        state.EndReason = endReason;
        state.Queue.Writer.TryComplete();
        if (state.Pump is { } pump)
        {
            _endingPumps[pump] = 0;
            _ = pump.ContinueWith(done => _endingPumps.TryRemove(done, out _), TaskScheduler.Default);
        }
    }

    public void SetAssistCallId(string localCallId, string assistCallId)
        => UpdateActiveSidecar(localCallId, meta => meta.AssistCallId = assistCallId);

    public void SetCodec(string callId, string codec)
        => UpdateActiveSidecar(callId, meta => meta.Codec = codec);

    /// <summary>
    /// Finalizes the sidecars that a previous process left "Active" (it stopped without ending
    /// its calls): counts and hashes the frames that made it to disk and records the file size.
    /// Also removes sidecar temp files left by an interrupted write. Calls open in this instance
    /// are left alone.
    /// </summary>
    public void PerformStartupReconciliation()
    {
        if (!Directory.Exists(_baseDir))
            return;

        foreach (var tmpPath in Directory.EnumerateFiles(_baseDir, "*.meta.json.tmp", SearchOption.AllDirectories))
        {
            try { File.Delete(tmpPath); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to remove stale sidecar tmp {Path}", tmpPath); }
        }

        var reconciled = 0;
        foreach (var metaPath in Directory.EnumerateFiles(_baseDir, "*.meta.json", SearchOption.AllDirectories))
        {
            try
            {
                var meta = JsonSerializer.Deserialize<CallBufferMetadata>(File.ReadAllText(metaPath));
                if (meta is null || meta.State != ActiveState || _calls.ContainsKey(meta.CallId))
                    continue;

                var framesFileName = string.IsNullOrEmpty(meta.FramesFileName)
                    ? string.Join("_", meta.CallId.Split(Path.GetInvalidFileNameChars())) + ".frames"
                    : meta.FramesFileName;
                var framesPath = Path.Combine(Path.GetDirectoryName(metaPath)!, framesFileName);

                long frameCount = 0;
                long sizeBytes = 0;
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                if (File.Exists(framesPath))
                {
                    using var stream = new FileStream(framesPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    sizeBytes = stream.Length;
                    try
                    {
                        BufferFrameFormat.ValidateHeader(stream);
                        foreach (var frame in BufferFrameFormat.ReadFrames(stream))
                        {
                            frameCount++;
                            hasher.AppendData(frame.Payload);
                        }
                    }
                    catch (InvalidDataException ex)
                    {
                        _logger.LogWarning(ex, "Frames file {FramesPath} has no readable header", framesPath);
                    }

                    meta.EndUtc ??= new DateTimeOffset(File.GetLastWriteTimeUtc(framesPath), TimeSpan.Zero);
                }

                meta.State = "Finalized";
                meta.EndUtc ??= DateTimeOffset.UtcNow;
                meta.EndReason ??= ReconciledEndReason;
                meta.FrameCount = frameCount;
                meta.SizeBytes = sizeBytes;
                meta.Sha256 = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                meta.FramesFileName = framesFileName;

                var tmpPath = metaPath + ".tmp";
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(meta), System.Text.Encoding.UTF8);
                File.Move(tmpPath, metaPath, overwrite: true);
                reconciled++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to reconcile telephony buffer sidecar {MetaPath}", metaPath);
            }
        }

        if (reconciled > 0)
            _logger.LogInformation("Telephony buffer reconciled {Count} call(s) left active under {Dir}", reconciled, _baseDir);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        var pumps = new List<Task>(_endingPumps.Keys);
        foreach (var callId in _calls.Keys)
        {
            if (!_calls.TryRemove(callId, out var state))
                continue;
            state.EndReason = ShutdownEndReason;
            state.Queue.Writer.TryComplete();
            if (state.Pump is not null)
                pumps.Add(state.Pump);
        }

        await Task.WhenAll(pumps).ConfigureAwait(false);
    }

    private void UpdateActiveSidecar(string callId, Action<CallBufferMetadata> update)
    {
        if (!_calls.TryGetValue(callId, out var state))
            return;

        lock (state.Gate)
        {
            update(state.Meta);
            if (state.Finalized)
                return;
            try { state.Writer.WriteActiveSidecar(state.Meta); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to update sidecar for call {CallId}", callId); }
        }
    }

    private async Task PumpAsync(string callId, CallState state)
    {
        var writeFailed = false;
        await foreach (var frame in state.Queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            if (writeFailed)
                continue;
            try
            {
                state.Writer.AppendFrame(frame);
            }
            catch (Exception ex)
            {
                // The rest of the queue is drained unwritten so the call can still be finalized.
                writeFailed = true;
                _logger.LogError(ex, "Failed to write telephony buffer frame for call {CallId}", callId);
            }
        }

        lock (state.Gate)
        {
            state.Finalized = true;
            try
            {
                state.Writer.Finalize(state.Meta, state.EndReason ?? ShutdownEndReason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to finalize telephony buffer for call {CallId}", callId);
            }
            finally
            {
                state.Writer.Dispose();
            }
        }

        if (state.Dropped > 0)
        {
            _logger.LogWarning("Telephony buffer for call {CallId} dropped {Dropped} frame(s) on a full queue",
                callId, state.Dropped);
        }
    }

    private sealed class CallState(CallBufferWriter writer, CallBufferMetadata meta, Channel<BufferedFrame> queue)
    {
        public object Gate { get; } = new();
        public CallBufferWriter Writer { get; } = writer;
        public CallBufferMetadata Meta { get; } = meta;
        public Channel<BufferedFrame> Queue { get; } = queue;
        public Task? Pump { get; set; }
        public string? EndReason { get; set; }
        public bool Finalized { get; set; }
        public long Dropped;
    }
}
