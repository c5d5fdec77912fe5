/*
 * Splits a byte stream into frames, each a one-byte type, a big-endian two-byte length and that
 * many payload bytes, and passes each complete message to the emit callback. Accept appends every
 * input byte to a buffer and records the capture time of each run of bytes. It then checks the
 * header at the buffer front and waits for the rest of the frame. A finished frame is either
 * emitted alone (type 2) or collected with type 3, 4 and 5 frames into one joined message. A bad
 * header drops one byte and rescans.
 */
using System.Runtime.CompilerServices;

namespace SolleVia.Vesta.Core;

internal sealed class VestaFramer(VestaDecoderOptions options)
{
    private readonly List<byte> _buffer = [];
    /// <summary>
    /// Runs of buffered bytes that share one capture time, in buffer order; their ByteCount values
    /// sum to the buffer size, so a frame can take the time of its first byte.
    /// </summary>
    private readonly Queue<CaptureSegment> _captureSegments = [];
    private CaptureSegment? _lastCaptureSegment;
    /// <summary>
    /// Raw wire frames, headers included, of the fragmented message being collected; _fragmentBytes
    /// is the sum of their payload lengths.
    /// </summary>
    private readonly List<ReadOnlyMemory<byte>> _fragments = [];
    private int _fragmentBytes;
    private DateTimeOffset _fragmentCapturedAt;
    private bool _synchronized;

    /// <summary>
    /// Set by Reset with the default argument and by any framing loss or dropped fragments, and
    /// cleared only by Reset(false); every emitted message carries it.
    /// </summary>
    public bool Partial { get; private set; }
    public bool HasIncomplete => _buffer.Count > 0 || _fragments.Count > 0;

    /// <summary>
    /// Passing false makes the next framing loss report a diagnostic even before any frame has been
    /// accepted.
    /// </summary>
    public void Reset(bool partial = true)
    {
        ClearBuffer();
        _fragments.Clear();
        _fragmentBytes = 0;
        _synchronized = false;
        Partial = partial;
    }

    public void Accept(ReadOnlySpan<byte> input, DateTimeOffset capturedAt, Action<byte[], IReadOnlyList<ReadOnlyMemory<byte>>, DateTimeOffset, bool> emit, Action<string> diagnostic)
    {
        foreach (var value in input)
        {
            BufferByte(value, capturedAt);
            // Each pass consumes one frame, drops one byte after a failed check, or breaks to wait
            // for input; a header of 02 00 05 needs 8 buffered bytes.
            while (_buffer.Count >= 3)
            {
                var type = _buffer[0];
                var length = (_buffer[1] << 8) | _buffer[2];
                // The expression compares two booleans, so type 1 must have length 0 and every
                // other type a nonzero length; frames over MaximumFrameBytes, header included,
                // also fail.
                if (type is < 1 or > 5 || type == 1 != (length == 0) || length + 3 > options.MaximumFrameBytes)
                {
                    LoseSync(diagnostic);
                    continue;
                }
                // Types 4 and 5 are accepted only while a message started by type 3 is being
                // collected.
                if (_fragments.Count == 0 && type is 4 or 5)
                {
                    LoseSync(diagnostic);
                    continue;
                }
                // Checks bytes 5 and 6 as soon as 7 bytes are present, so garbage that claims a
                // large length is rejected without waiting for that many bytes.
                if (!_synchronized && type is 2 or 3 && _buffer.Count >= 7 && (_buffer[5] != 0 || _buffer[6] != 2))
                {
                    LoseSync(diagnostic);
                    continue;
                }
                if (_buffer.Count < length + 3)
                {
                    break;
                }
                // Repeats the check on the full frame to cover frames too short for the early
                // check; a length under 4 cannot reach offsets 5 and 6.
                if (!_synchronized && type != 1 && (length < 4 || _buffer[5] != 0 || _buffer[6] != 2))
                {
                    LoseSync(diagnostic);
                    continue;
                }
                // The copy and the capture time are taken before ConsumeBuffer removes the bytes
                // and their segments.
                var wire = _buffer.GetRange(0, length + 3).ToArray();
                var frameCapturedAt = _captureSegments.Peek().CapturedAt;
                ConsumeBuffer(length + 3);
                // Type 1 frames are consumed without output and do not mark the stream
                // synchronized.
                if (type == 1)
                {
                    continue;
                }
                _synchronized = true;
                if (type == 2)
                {
                    // A single-frame message arriving mid-collection discards the fragments and
                    // marks the stream partial.
                    if (_fragments.Count > 0)
                    {
                        DropFragments(diagnostic, "fragment-interrupted");
                    }
                    emit(wire[3..], [wire], frameCapturedAt, Partial);
                    continue;
                }
                if (type == 3)
                {
                    if (_fragments.Count > 0)
                    {
                        DropFragments(diagnostic, "fragment-restarted");
                    }
                    // A fragmented message takes the capture time of its first frame.
                    _fragmentCapturedAt = frameCapturedAt;
                    AddFragment(wire, diagnostic);
                    continue;
                }
                if (_fragments.Count == 0)
                {
                    diagnostic("orphan-fragment");
                    continue;
                }
                // On failure the collected fragments are already gone, so later type 4 or 5 frames
                // fail the check at the loop start.
                if (!AddFragment(wire, diagnostic))
                {
                    continue;
                }
                if (type == 5)
                {
                    // Concatenates each payload after its 3-byte header; payloads of 10 and 6
                    // bytes give a 16-byte body.
                    var joined = new byte[_fragmentBytes];
                    var offset = 0;
                    foreach (var fragment in _fragments)
                    {
                        var span = fragment.Span;
                        span[3..].CopyTo(joined.AsSpan(offset));
                        offset += fragment.Length - 3;
                    }
                    // ToArray snapshots the frames because the list is cleared right after.
                    emit(joined, _fragments.ToArray(), _fragmentCapturedAt, Partial);
                    _fragments.Clear();
                    _fragmentBytes = 0;
                }
            }
        }
    }

    private void BufferByte(byte value, DateTimeOffset capturedAt)
    {
        if (_lastCaptureSegment is null || _lastCaptureSegment.CapturedAt != capturedAt)
        {
            _lastCaptureSegment = new CaptureSegment(capturedAt);
            _captureSegments.Enqueue(_lastCaptureSegment);
        }
        _lastCaptureSegment.ByteCount++;
        _buffer.Add(value);
    }

    private void ClearBuffer()
    {
        _buffer.Clear();
        _captureSegments.Clear();
        _lastCaptureSegment = null;
    }

    private void ConsumeBuffer(int count)
    {
        _buffer.RemoveRange(0, count);
        while (count > 0)
        {
            var segment = _captureSegments.Peek();
            var consumed = Math.Min(count, segment.ByteCount);
            segment.ByteCount -= consumed;
            count -= consumed;
            if (segment.ByteCount == 0)
            {
                _captureSegments.Dequeue();
            }
        }
        // The emptied queue no longer holds the last segment, so counting new bytes into it would
        // lose them.
        if (_captureSegments.Count == 0)
        {
            _lastCaptureSegment = null;
        }
    }

    private bool AddFragment(byte[] wire, Action<string> diagnostic)
    {
        // Caps the joined payload at MaximumMessageBytes and the fragment count at a quarter of it
        // (4096 allows 1024 fragments); the long cast keeps the sum from overflowing.
        if ((long)_fragmentBytes + wire.Length - 3 > options.MaximumMessageBytes || _fragments.Count >= options.MaximumMessageBytes / 4)
        {
            DropFragments(diagnostic, "message-limit");
            return false;
        }
        _fragments.Add(wire);
        _fragmentBytes += wire.Length - 3;
        return true;
    }

    private void LoseSync(Action<string> diagnostic)
    {
        // Reports a loss right after synchronization or while not partial, so a run of garbage
        // produces one diagnostic.
        if (_synchronized || !Partial)
        {
            diagnostic("framing-lost");
        }
        _synchronized = false;
        Partial = true;
        _fragments.Clear();
        _fragmentBytes = 0;
        // Drops only the first byte so that the next offset is tried as a header.
        ConsumeBuffer(1);
    }

    private void DropFragments(Action<string> diagnostic, string code)
    {
        _fragments.Clear();
        _fragmentBytes = 0;
        Partial = true;
        diagnostic(code);
    }

    private sealed class CaptureSegment(DateTimeOffset capturedAt)
    {
        public DateTimeOffset CapturedAt { get; } = capturedAt;
        public int ByteCount;
    }
}
