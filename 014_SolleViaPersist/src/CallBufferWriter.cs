using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist;

/// <summary>
/// Owns the lifecycle of a per-call audio buffer file. Receives
/// <see cref="BufferedFrame"/> records via <see cref="AppendFrame"/>, and writes
/// a JSON sidecar on <see cref="Finalize"/>.
/// </summary>
public sealed class CallBufferWriter : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions
        = new() { WriteIndented = false };

    private readonly AudioBufferOptions _options;
    private readonly ILogger _logger;

    private FileStream? _stream;
    private IncrementalHash? _hasher;

    private bool _finalized;
    private bool _disposed;
    private long _sinceFlush;

    /// <summary>Total number of frames successfully written to the .frames file.</summary>
    public long FrameCount { get; private set; }

    /// <summary>Absolute path of the binary frames file.</summary>
    public string FramesPath { get; }

    /// <summary>Absolute path of the JSON sidecar metadata file.</summary>
    public string MetaPath { get; }

    /// <summary>The file-system-safe base name used for both the frames and sidecar files.</summary>
    public string SafeCallId { get; }

    /// <summary>
    /// Opens (create-new, write, read-share) the per-call frames file and writes
    /// the format header. Records the call start time in the file header.
    /// </summary>
    public CallBufferWriter(
        string callId,
        string baseDir,
        AudioBufferOptions options,
        DateTimeOffset startUtc,
        ILogger logger)
    {
        _options = options;
        _logger = logger;

        // Each character that is invalid in a file name becomes a separator, so "a/b" gives "a_b".
        // Different ids can therefore share one base name.
        SafeCallId = string.Join(
            "_", callId.Split(Path.GetInvalidFileNameChars()));

        // Files are grouped by the start date of the call, so a call that crosses midnight stays
        // under its start day.
        var dateDir = Path.Combine(baseDir, startUtc.ToString("yyyy-MM-dd"));
        FramesPath = Path.Combine(dateDir, SafeCallId + ".frames");
        MetaPath = Path.Combine(dateDir, SafeCallId + ".meta.json");

        Directory.CreateDirectory(dateDir);

        // CreateNew throws if the frames file already exists, for example when a call id repeats
        // on the same date. The existing recording is never overwritten.
        _stream = new FileStream(
            FramesPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read);

        _hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        BufferFrameFormat.WriteHeader(_stream, callId, startUtc);
        // Flushed at once so a concurrent reader can validate the header before the first batch of
        // frames is flushed.
        _stream.Flush();
    }

    /// <summary>
    /// Appends a frame to the .frames file and feeds its payload into the SHA-256
    /// accumulator. Flushes to disk every <see cref="AudioBufferOptions.FlushEveryNFrames"/> frames.
    /// </summary>
    public void AppendFrame(BufferedFrame frame)
    {
        if (_finalized || _stream is null || _hasher is null)
        {
            throw new InvalidOperationException(
                "Cannot append to a finalized or disposed CallBufferWriter.");
        }

        BufferFrameFormat.WriteFrame(_stream, frame);
        // Only payload bytes are hashed, not the record framing, so Sha256 covers the audio data
        // and not the .frames file bytes.
        _hasher.AppendData(frame.Payload);

        FrameCount++;
        _sinceFlush++;

        // A value of 0 or less flushes after every frame, because the counter is 1 after the first
        // append.
        if (_sinceFlush >= _options.FlushEveryNFrames)
        {
            _stream.Flush();
            _sinceFlush = 0;
        }
    }

    public void WriteActiveSidecar(CallBufferMetadata meta)
        => WriteSidecar(meta);

    /// <summary>
    /// Flushes the stream, computes the final sha256 + size, updates the metadata
    /// to Finalized state, and writes the JSON sidecar atomically (tmp + rename).
    /// Idempotent: a second call returns immediately without touching disk.
    /// When called after <see cref="Dispose"/>, skips the file I/O but still
    /// marks the instance finalized.
    /// </summary>
    public void Finalize(CallBufferMetadata meta, string endReason)
    {
        if (_finalized)
            return;

        // Set before any I/O so a failure later in this method still prevents a second finalize.
        _finalized = true;

        if (_disposed)
        {
            _logger.LogWarning(
                "Finalize called after Dispose for buffer at {FramesPath}; skipping sidecar write",
                FramesPath);
            return;
        }

        long sizeBytes = 0;
        string? sha256 = null;

        if (_stream is not null)
        {
            try
            {
                // An fsync failure is logged, and SizeBytes then stays 0 while the sidecar is
                // still written.
                _stream.Flush(flushToDisk: true);
                sizeBytes = _stream.Length;
            }
            catch (Exception flushEx)
            {
                _logger.LogError(flushEx,
                    "Failed to flush frames file {FramesPath}", FramesPath);
            }
            finally
            {
                _stream.Dispose();
                _stream = null;
            }
        }

        if (_hasher is not null)
        {
            sha256 = Convert.ToHexString(_hasher.GetHashAndReset()).ToLowerInvariant();
            _hasher.Dispose();
            _hasher = null;
        }

        meta.State = "Finalized";
        // An EndUtc that the caller already set is kept. The current time is used only when it is
        // missing.
        meta.EndUtc = meta.EndUtc ?? DateTimeOffset.UtcNow;
        meta.EndReason = endReason ?? meta.EndReason;
        meta.FrameCount = FrameCount;
        meta.SizeBytes = sizeBytes;
        meta.Sha256 = sha256;

        WriteSidecar(meta);
    }

    private void WriteSidecar(CallBufferMetadata meta)
    {
        if (string.IsNullOrEmpty(meta.FramesFileName))
            meta.FramesFileName = Path.GetFileName(FramesPath);

        // The sidecar is written to a temp file and then renamed over the target, so a reader
        // never sees a half-written sidecar.
        var tmpPath = MetaPath + ".tmp";
        var json = JsonSerializer.Serialize(meta, JsonOptions);
        File.WriteAllText(tmpPath, json, System.Text.Encoding.UTF8);
        File.Move(tmpPath, MetaPath, overwrite: true);
    }

    public void Dispose()
    {
        _disposed = true;

        _stream?.Dispose();
        _stream = null;

        _hasher?.Dispose();
        _hasher = null;
    }
}
