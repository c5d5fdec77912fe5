/*
 * Finds a buffered call on disk and exposes its metadata together with a frame sequence that is
 * read lazily. OpenCall scans every *.meta.json sidecar under the root, recursively. It looks
 * first for a matching CallId and then, only if none matched, for a matching AssistCallId, and the
 * first match in enumeration order wins. A match goes through BuildBufferedCall, which locates the
 * sibling frames file and wraps ReadFrames, so the frames file is opened only when the caller
 * enumerates Frames. Unreadable sidecars and faults while reading frames are logged and skipped
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SolleVia.Persist;

/// <summary>
/// Reads back per-call audio buffers written by <see cref="CallBufferWriter"/>.
/// Enumerates the <c>*.meta.json</c> sidecars under the configured root, loads
/// a call's metadata and frame records, and resolves a call by either its call id
/// or its cross-system assist id.
/// </summary>
public sealed class AudioBufferReader : IAudioBufferReader
{
    private readonly string _baseDir;
    private readonly ILogger<AudioBufferReader> _logger;

    public AudioBufferReader(string baseDir, ILogger<AudioBufferReader> logger)
    {
        _baseDir = baseDir;
        _logger = logger;

        // FileShare.ReadWrite is required because CallBufferWriter keeps the file open with write
        // access while a call is active, and a reader that refused write sharing could not open
        // it.
        OpenFramesStream = framesPath => new FileStream(
            framesPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
    }

    public BufferedCall? OpenCall(string callId)
    {
        // Without this check, each scan would fail to enumerate a missing root and log an error
        // before returning null.
        if (!Directory.Exists(_baseDir))
            return null;

        // CallId matches take priority, so an AssistCallId that happens to equal another call's
        // CallId never shadows that call.
        var byLocalKey = OpenCallByLocalKey(callId);
        if (byLocalKey is not null)
            return byLocalKey;

        return OpenCallByAssistCallId(callId);
    }

    private BufferedCall? OpenCallByLocalKey(string callId)
    {
        try
        {
            // Every sidecar is read and deserialized until one matches, so the cost of a lookup
            // grows with the number of buffered calls.
            foreach (var metaPath in Directory.EnumerateFiles(
                         _baseDir, "*.meta.json", SearchOption.AllDirectories))
            {
                try
                {
                    var json = File.ReadAllText(metaPath);
                    var meta = JsonSerializer.Deserialize<CallBufferMetadata>(json);
                    if (meta is null) continue;

                    // The match is ordinal, so it is exact and case-sensitive.
                    if (!string.Equals(meta.CallId, callId, StringComparison.Ordinal)) continue;

                    // This rebuilds the base name the writer used, with each invalid file-name
                    // character replaced by "_", so "a/b" becomes "a_b". It is only used when the
                    // sidecar has no FramesFileName.
                    var safeKey = string.Join(
                        "_", meta.CallId.Split(Path.GetInvalidFileNameChars()));
                    return BuildBufferedCall(metaPath, safeKey, meta);
                }
                catch (Exception ex)
                {
                    // A corrupt or half-written sidecar must not stop the search through the
                    // remaining calls.
                    _logger.LogWarning(ex,
                        "Skipping unreadable sidecar {MetaPath} during local-key scan",
                        metaPath);
                }
            }
        }
        catch (Exception ex)
        {
            // If the directory tree cannot be enumerated, the scan ends with null instead of
            // throwing to the caller.
            _logger.LogError(ex,
                "Failed to enumerate sidecars under {BaseDir} during local-key scan",
                _baseDir);
        }

        return null;
    }

    private BufferedCall? OpenCallByAssistCallId(string id)
    {
        try
        {
            foreach (var metaPath in Directory.EnumerateFiles(
                         _baseDir, "*.meta.json", SearchOption.AllDirectories))
            {
                try
                {
                    var json = File.ReadAllText(metaPath);
                    var meta = JsonSerializer.Deserialize<CallBufferMetadata>(json);
                    if (meta is null) continue;

                    if (!string.Equals(meta.AssistCallId, id, StringComparison.Ordinal)) continue;

                    // The frames file name still comes from CallId and not from the assist id,
                    // because the files are named after the local call.
                    var safeKey = string.Join(
                        "_", meta.CallId.Split(Path.GetInvalidFileNameChars()));
                    return BuildBufferedCall(metaPath, safeKey, meta);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Skipping unreadable sidecar {MetaPath} during AssistCallId scan",
                        metaPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to enumerate sidecars under {BaseDir} during AssistCallId scan",
                _baseDir);
        }

        return null;
    }

    private BufferedCall? BuildBufferedCall(
        string metaPath,
        string safeCallId,
        CallBufferMetadata? preloadedMeta = null)
    {
        CallBufferMetadata? meta;
        // Both scans pass in the sidecar they have already parsed, so it is not read a second
        // time.
        if (preloadedMeta is not null)
            meta = preloadedMeta;
        else
        {
            try
            {
                var json = File.ReadAllText(metaPath);
                meta = JsonSerializer.Deserialize<CallBufferMetadata>(json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to read buffer sidecar {MetaPath}", metaPath);
                return null;
            }
        }

        if (meta is null)
            return null;

        var dir = Path.GetDirectoryName(metaPath)!;
        // A sidecar with an empty FramesFileName falls back to <safeCallId>.frames in the same
        // directory as the sidecar.
        var framesFileName = string.IsNullOrEmpty(meta.FramesFileName)
            ? safeCallId + ".frames"
            : meta.FramesFileName;
        var framesPath = Path.Combine(dir, framesFileName);

        // With no frames file there is nothing to read, so the call is treated as not found.
        if (!File.Exists(framesPath))
        {
            _logger.LogWarning(
                "Buffer sidecar {MetaPath} has no sibling frames file {FramesPath}",
                metaPath, framesPath);
            return null;
        }

        // Frames is a lazy iterator: no file is opened here, and each enumeration reopens the file
        // and reads it from the start.
        return new BufferedCall
        {
            Metadata = meta,
            Frames = ReadFrames(framesPath),
        };
    }

    /// <summary>
    /// This factory for the frames stream can be replaced within the assembly, and ReadFrames calls
    /// it once per enumeration.
    /// </summary>
    internal Func<string, FileStream> OpenFramesStream { get; set; }

    private IEnumerable<BufferedFrame> ReadFrames(string framesPath)
    {
        FileStream stream;
        try
        {
            // A failure to open the file, for example because it was deleted after the existence
            // check, yields an empty sequence.
            stream = OpenFramesStream(framesPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to open frames file {FramesPath}", framesPath);
            yield break;
        }

        using (stream)
        {
            try
            {
                // This consumes the header and leaves the stream at the first frame record. A
                // header that is not fully written yet is logged at debug level and yields no
                // frames.
                BufferFrameFormat.ValidateHeader(stream);
            }
            catch (InvalidDataException ex)
            {
                _logger.LogDebug(ex,
                    "Frames file {FramesPath} header not yet readable; returning no frames",
                    framesPath);
                yield break;
            }

            using var enumerator = BufferFrameFormat.ReadFrames(stream).GetEnumerator();

            // C# forbids yield return inside a try block that has a catch, so MoveNext is guarded
            // on its own and the frame is yielded outside the try.
            while (true)
            {
                BufferedFrame current;
                try
                {
                    if (!enumerator.MoveNext()) break;
                    current = enumerator.Current;
                }
                catch (IOException ex)
                {
                    // An I/O fault ends the sequence with the frames read so far instead of
                    // throwing into the caller's loop.
                    _logger.LogWarning(ex,
                        "I/O fault while reading frames from {FramesPath}; returning frames read so far",
                        framesPath);
                    break;
                }

                yield return current;
            }
        }
    }
}
