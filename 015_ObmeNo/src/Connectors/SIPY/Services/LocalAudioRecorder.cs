/*
 * Records each capture's two call sides while the call runs and writes them out as a single mono
 * WAV file at the end. BufferRtpPacket decodes G.711 μ-law or A-law payloads to 16-bit PCM and
 * appends them to one of two temporary files held by a CallRecording. Finalize mixes those files
 * sample by sample into an 8 kHz WAV file named after the call id passed in, and deletes the
 * temporary files. Discard and Dispose delete the temporary files without writing a WAV.
 * Recordings are created lazily per capture id, and each is capped at a total PCM size.
 */
using SolleVia.Sipy.Core.SIP;
using System.Collections.Concurrent;
using ObmeNo.Models.Realtime;
using NAudio.Wave;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Records decoded caller and call-taker audio to local WAV files.
/// </summary>
public class LocalAudioRecorder : IDisposable
{
    private readonly string _outputDirectory;
    private readonly RecordingMode _mode;
    private readonly MixStrategy _mixStrategy;

    private readonly ILogger _logger;
    /// <summary>
    /// Lazy wrappers ensure only one CallRecording, and so only one pair of temporary files, is
    /// built per capture, even if GetOrAdd runs its factory twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<CallRecording>> _recordings;

    private bool _disposed;

    /// <summary>
    /// G.711 audio is 8 kHz, and once decoded each sample is 16 bits, so one track is 16000 bytes
    /// per second.
    /// </summary>
    private const int SampleRate = 8000;

    private const int BitsPerSample = 16;

    /// <summary>
    /// Counts decoded bytes summed over both tracks: 104857600 / 16000 is about 6554 seconds of
    /// audio from one side, or about half that per side when both sides are talking.
    /// </summary>
    private const long MaxBufferBytes = 100 * 1024 * 1024;

    public LocalAudioRecorder(ILogger logger,
        string outputDirectory,
        RecordingMode mode = RecordingMode.Mono,
        MixStrategy mixStrategy = MixStrategy.Average)
    {
        this._outputDirectory = outputDirectory;
        this._mode = mode;
        this._mixStrategy = mixStrategy;

        _logger = logger.ForContext<LocalAudioRecorder>();
        _recordings = new(StringComparer.OrdinalIgnoreCase);
    }

    public void BufferRtpPacket(string captureId, string callId, ParticipantRole role, string codec, byte[] payload)
    {
        // Empty payloads, and packets arriving after Dispose, are ignored without creating a
        // recording.
        if (_disposed || payload.Length == 0) return;

        var recordingLazy = _recordings.GetOrAdd(captureId, _ =>
            new Lazy<CallRecording>(() => new CallRecording(_outputDirectory, captureId)));

        CallRecording recording;
        // Read before Value so that the packet which triggers construction is the one that logs
        // the start.
        var created = !recordingLazy.IsValueCreated;
        try
        {
            // Construction creates the directory and files and may throw. Lazy caches that
            // exception, so the entry is removed to let a later packet try again instead of
            // failing on every packet.
            recording = recordingLazy.Value;
        }
        catch (Exception ex)
        {
            _logger.CallError(callId, ex, "Failed to create local audio recording for capture {CaptureId}", captureId);
            _recordings.TryRemove(captureId, out _);
            return;
        }

        if (created)
        {
            _logger.CallDebug(callId, "Started local audio recording for capture {CaptureId} (mode: {Mode})",
                captureId, _mode);
        }

        // Only these two codec names are decoded; any other codec logs a warning on every packet,
        // although the recording has already been created.
        var encoding = codec switch
        {
            "G711U" => AudioEncodings.G711U,
            "G711A" => AudioEncodings.G711A,
            _ => AudioEncodings.UNKNOWN
        };

        if (encoding == AudioEncodings.UNKNOWN)
        {
            _logger.CallWarning(callId, "Unsupported codec for local recording: {Codec}", codec);
            return;
        }

        // The cap is checked before appending, so the packet that crosses 100 MB is still written,
        // and all later packets are dropped with a single warning.
        if (recording.TotalBytes >= MaxBufferBytes)
        {
            if (!recording.BufferLimitLogged)
            {
                _logger.CallWarning(callId,
                    "Local recording buffer limit reached ({MaxMB} MB) for capture {CaptureId}; dropping further audio",
                    MaxBufferBytes / (1024 * 1024), captureId);
                recording.BufferLimitLogged = true;
            }
            return;
        }

        try
        {
            // A packet that fails to decode is logged and skipped, and the recording stays open
            // for the following packets.
            var pcm = AudioCodecHandler.DecodeToLinearPcm(payload, encoding);
            recording.AppendPcm(role, pcm);
        }
        catch (Exception ex)
        {
            _logger.CallError(callId, ex, "Failed to decode/write RTP packet for local recording");
        }
    }

    /// <summary>
    /// Removing the entry first stops later packets for this id from reaching the recording being
    /// finalized. Returns null when there is no recording, none was constructed, no audio was
    /// captured, or writing failed; in every case the temporary files are deleted in the finally
    /// block.
    /// </summary>
    public string? Finalize(string captureId, string callId, string solleViaCallId)
    {
        if (!_recordings.TryRemove(captureId, out var recordingLazy))
            return null;

        if (!recordingLazy.IsValueCreated) return null;

        var recording = recordingLazy.Value;
        try
        {
            // Every mode, including any value other than Mono, is written by FinalizeMono.
            return _mode switch
            {
                RecordingMode.Mono => FinalizeMono(recording, callId, solleViaCallId),
                _ => FinalizeMono(recording, callId, solleViaCallId)
            };
        }
        catch (Exception ex)
        {
            _logger.CallError(callId, ex, "Failed to write WAV file");
            return null;
        }
        finally
        {
            recording.Dispose();
        }
    }

    private string? FinalizeMono(CallRecording recording, string callId, string solleViaCallId)
    {
        if (recording.TotalBytes == 0)
        {
            _logger.CallWarning(callId, "No audio data captured for local recording");
            return null;
        }

        var filePath = Path.Combine(_outputDirectory, $"{solleViaCallId}.wav");
        var waveFormat = new WaveFormat(SampleRate, BitsPerSample, 1);

        using (var writer = new WaveFileWriter(filePath, waveFormat))
        {
            recording.WriteMixedPcmTo(writer, _mixStrategy);
        }

        // Duration is estimated from the file size, taking the first 46 bytes as header: a file of
        // 160046 bytes holds 160000 data bytes, which is 10.0 seconds.
        const int headerBytesPerSecond = SampleRate * 1 * (BitsPerSample / 8);
        var fileInfo = new FileInfo(filePath);
        var dataSize = Math.Max(0, fileInfo.Length - 46);
        var duration = (double)dataSize / headerBytesPerSecond;

        _logger.CallInformation(callId, "Local audio finalized: {FilePath} ({Duration:F1}s, {Bytes} bytes)",
            filePath, duration, dataSize);

        return filePath;
    }

    /// <summary>
    /// True only once a packet has actually constructed the recording, not merely added its entry.
    /// </summary>
    public bool HasRecording(string captureId)
    {
        return _recordings.TryGetValue(captureId, out var lazy) && lazy.IsValueCreated;
    }

    public void Discard(string captureId)
    {
        if (_recordings.TryRemove(captureId, out var lazy) && lazy.IsValueCreated)
        {
            lazy.Value.Dispose();
        }
    }

    /// <summary>
    /// Setting _disposed makes later packets return early. Constructed recordings are disposed,
    /// which deletes their temporary files without producing any WAV.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        foreach (var kvp in _recordings)
        {
            if (kvp.Value.IsValueCreated)
                kvp.Value.Value.Dispose();
        }

        _recordings.Clear();
    }
}

/// <summary>
/// Per-call recording state with separate temp PCM files for caller and call-taker.
/// </summary>
internal class CallRecording : IDisposable
{
    /// <summary>
    /// Audio from the caller goes to one file and audio from every other role goes to the
    /// call-taker file.
    /// </summary>
    private readonly FileStream _callerPcm;
    private readonly FileStream _callTakerPcm;
    private readonly string _callerPath;
    private readonly string _callTakerPath;
    private readonly object _lock = new();
    private bool _disposed;
    /// <summary>
    /// Summed over both tracks and read with Interlocked, so the size cap can be checked without
    /// taking _lock.
    /// </summary>
    private long _totalBytes;

    public long TotalBytes => Interlocked.Read(ref _totalBytes);

    public bool BufferLimitLogged { get; set; }

    /// <summary>
    /// FileMode.Create truncates leftover files with the same names, and FileShare.None keeps other
    /// openers out while recording runs.
    /// </summary>
    public CallRecording(string outputDirectory, string captureId)
    {
        Directory.CreateDirectory(outputDirectory);
        _callerPath = Path.Combine(outputDirectory, $".pcm_caller_{captureId}");
        _callTakerPath = Path.Combine(outputDirectory, $".pcm_calltaker_{captureId}");

        _callerPcm = new FileStream(_callerPath,
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.None,
            8192,
            FileOptions.SequentialScan);
        try
        {
            _callTakerPcm = new FileStream(_callTakerPath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None,
                8192,
                FileOptions.SequentialScan);
        }
        catch
        {
            // If the second file cannot be opened, the first is closed and deleted so that a
            // failed construction leaves no handle or file behind.
            _callerPcm.Dispose();
            TryDeleteFile(_callerPath);
            throw;
        }
    }

    public void AppendPcm(ParticipantRole role, byte[] pcmData)
    {
        lock (_lock)
        {
            // Once disposed the streams are closed, so late writes are dropped silently.
            if (_disposed) return;

            var target = role == ParticipantRole.Caller ? _callerPcm : _callTakerPcm;
            target.Write(pcmData);
            Interlocked.Add(ref _totalBytes, pcmData.Length);
        }
    }

    /// <summary>
    /// Reads from both PCM files in lock-step, mixes sample-by-sample, and writes
    /// to <paramref name="writer"/>. At most a few buffers in memory at any time.
    /// </summary>
    public void WriteMixedPcmTo(WaveFileWriter writer, MixStrategy strategy)
    {
        lock (_lock)
        {
            // Flushed and then rewound, because after writing both streams sit at their ends and
            // reading must begin at the first sample.
            _callerPcm.Flush();
            _callTakerPcm.Flush();

            var callerLen = _callerPcm.Length;
            var callTakerLen = _callTakerPcm.Length;

            if (callerLen == 0 && callTakerLen == 0)
                return;

            _callerPcm.Seek(0, SeekOrigin.Begin);
            _callTakerPcm.Seek(0, SeekOrigin.Begin);

            if (callerLen == 0 || callTakerLen == 0)
            {
                // One-track case: stream-copy the non-empty track.
                var src = callerLen > 0 ? _callerPcm : _callTakerPcm;
                var copyBuf = new byte[8192];
                int read;
                while ((read = src.Read(copyBuf, 0, copyBuf.Length)) > 0)
                {
                    // Masking with ~1 rounds each chunk down to whole samples; a read of 8191
                    // bytes writes 8190.
                    writer.Write(copyBuf, 0, read & ~1);
                }

                return;
            }

            const int chunkSize = 8192;

            var aBuf = new byte[chunkSize];
            var bBuf = new byte[chunkSize];
            var outBuf = new byte[chunkSize];

            // Runs to the length of the longer track, and once the shorter one is used up its
            // samples count as silence.
            var maxLen = Math.Max(callerLen, callTakerLen);
            var remaining = maxLen;

            while (remaining > 0)
            {
                var toRead = (int)Math.Min(chunkSize, remaining);
                // Each read may return fewer bytes than requested, so both counts are kept apart
                // and used to bound the samples taken from each buffer.
                var framesA = _callerPcm.Read(aBuf, 0, toRead);
                var framesB = _callTakerPcm.Read(bBuf, 0, toRead);
                if (framesA == 0 && framesB == 0) break;

                var outBytes = Math.Max(framesA, framesB) & ~1;
                if (outBytes == 0)
                {
                    remaining--; // skip a malformed odd trailing byte
                    continue;
                }

                var sampleCount = outBytes / 2;
                for (var i = 0; i < sampleCount; i++)
                {
                    // Samples are little-endian; if a track lacks both bytes of a sample at this
                    // position, that sample is 0.
                    var a = i * 2 + 1 < framesA ? (short)(aBuf[i * 2] | (aBuf[i * 2 + 1] << 8)) : (short)0;
                    var b = i * 2 + 1 < framesB ? (short)(bBuf[i * 2] | (bBuf[i * 2 + 1] << 8)) : (short)0;
                    // Clamp sums and saturates: 30000 + 10000 gives 32767. Any other strategy
                    // averages, so 30000 and 10000 give 20000, and a lone side at 8000 against
                    // silence drops to 4000.
                    var samp = strategy == MixStrategy.Clamp
                        ? (short)Math.Clamp(a + b, short.MinValue, short.MaxValue)
                        : (short)((a + b) / 2);
                    // Written back little-endian, matching the input layout.
                    outBuf[i * 2] = (byte)(samp & 0xFF);
                    outBuf[i * 2 + 1] = (byte)(samp >> 8);
                }

                writer.Write(outBuf, 0, outBytes);
                remaining -= outBytes;
            }
        }
    }

    /// <summary>
    /// Runs once; it closes and deletes both temporary files under the same lock that AppendPcm and
    /// WriteMixedPcmTo use.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;

            _callerPcm.Dispose();
            _callTakerPcm.Dispose();

            TryDeleteFile(_callerPath);
            TryDeleteFile(_callTakerPath);
        }
    }

    /// <summary>
    /// Failure to delete is ignored, so disposal and constructor cleanup do not throw because of a
    /// leftover file.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
