/*
 * Splits a TCP byte stream into length-prefixed CSTA records, keeping partial data between calls.
 * Each record starts with an eight-byte header: a big-endian total length that includes the
 * header, then a four-byte printable ASCII transaction token, followed by the message. Append
 * copies bytes into one growing buffer and checks the header once all of it has arrived. It emits
 * a record each time the declared length is reached, and any header error faults the decoder for
 * good.
 */
using System.Buffers.Binary;
using System.Text;
using SolleVia.Sipy.Core.TCP;

namespace SolleVia.OpenScape.Csta;

internal sealed class OpenScapeCstaFrameDecoder
{
    internal const int HeaderLength = 8;
    private readonly int _maximumRecordBytes;
    private readonly int _maximumBufferedBytes;
    private byte[] _buffer = new byte[HeaderLength];
    private int _count;
    /// <summary>
    /// Null until all eight header bytes are buffered; after that, the checked total record length,
    /// header included.
    /// </summary>
    private int? _recordLength;
    private DateTimeOffset? _recordCaptureTimestamp;

    public OpenScapeCstaFrameDecoder(int maximumRecordBytes, int maximumBufferedBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumRecordBytes, OpenScapeCstaProcessorOptions.MinimumRecordBytes);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBufferedBytes, OpenScapeCstaProcessorOptions.MinimumRecordBytes);
        _maximumRecordBytes = maximumRecordBytes;
        _maximumBufferedBytes = maximumBufferedBytes;
    }

    public bool IsFaulted { get; private set; }
    public bool HasPartialRecord => _count > 0;
    internal int AllocatedBufferBytes => _buffer.Length;

    public OpenScapeCstaFrameBatch Append(ReadOnlySpan<byte> data, DateTimeOffset captureTimestamp, TcpApplicationStreamConnection connection, OpenScapeCstaAssociationScope? association)
    {
        // A faulted decoder returns no records and no error on later calls, so each error is
        // reported only once.
        if (IsFaulted || data.IsEmpty) return new OpenScapeCstaFrameBatch(Array.Empty<OpenScapeCstaRecord>(), null, null);

        List<OpenScapeCstaRecord>? records = null;
        var remaining = data;
        while (!remaining.IsEmpty)
        {
            if (_recordLength is null)
            {
                // Keeps the timestamp of the chunk where a record's first byte arrived, even when
                // the header or body spans later chunks.
                _recordCaptureTimestamp ??= captureTimestamp;
                var headerBytes = Math.Min(HeaderLength - _count, remaining.Length);
                EnsureCapacity(_count + headerBytes);
                remaining[..headerBytes].CopyTo(_buffer.AsSpan(_count));
                _count += headerBytes;
                remaining = remaining[headerBytes..];
                if (_count < HeaderLength) continue;

                // For example, a length of 20 means eight header bytes plus a 12-byte message;
                // anything below 9 would leave an empty or negative message.
                var length = BinaryPrimitives.ReadInt32BigEndian(_buffer);
                if (length < HeaderLength + 1) return Fault(records, OpenScapeCstaFrameError.InvalidLength);
                if (length > _maximumRecordBytes) return Fault(records, OpenScapeCstaFrameError.RecordTooLarge);
                if (length > _maximumBufferedBytes) return Fault(records, OpenScapeCstaFrameError.BufferLimit);
                if (!HasValidTransactionToken(_buffer.AsSpan(4, 4))) return Fault(records, OpenScapeCstaFrameError.InvalidTransactionToken);
                _recordLength = length;
            }

            // Copies only up to the declared length, leaving any following bytes in remaining for
            // the next record.
            var requiredBytes = Math.Min(_recordLength.Value - _count, remaining.Length);
            EnsureCapacity(checked(_count + requiredBytes));
            remaining[..requiredBytes].CopyTo(_buffer.AsSpan(_count));
            _count += requiredBytes;
            remaining = remaining[requiredBytes..];
            if (_count != _recordLength.Value) continue;

            var transactionId = Encoding.ASCII.GetString(_buffer, 4, 4);
            var message = _buffer.AsSpan(HeaderLength, _count - HeaderLength).ToArray();
            records ??= [];
            records.Add(new OpenScapeCstaRecord(transactionId, message, _recordCaptureTimestamp ?? captureTimestamp, connection, association));
            _count = 0;
            _recordLength = null;
            _recordCaptureTimestamp = null;
        }

        return new OpenScapeCstaFrameBatch(records ?? [], null, null);
    }

    public void Fault()
    {
        IsFaulted = true;
        ClearRecordState();
    }

    private OpenScapeCstaFrameBatch Fault(IReadOnlyList<OpenScapeCstaRecord>? records, OpenScapeCstaFrameError error)
    {
        Fault();
        // Records completed earlier in the same call are still returned alongside the error.
        return new OpenScapeCstaFrameBatch(records ?? Array.Empty<OpenScapeCstaRecord>(), error, null);
    }

    private void ClearRecordState()
    {
        _count = 0;
        _recordLength = null;
        _recordCaptureTimestamp = null;
    }

    private void EnsureCapacity(int required)
    {
        if (_buffer.Length >= required) return;
        // The buffer doubles but is capped at the buffered limit, and the header checks ensure
        // that limit is at least the record length. For example, an 8-byte buffer that needs 20
        // grows to 20, not 16.
        var newSize = Math.Min(_maximumBufferedBytes, Math.Max(required, checked(_buffer.Length * 2)));
        Array.Resize(ref _buffer, newSize);
    }

    private static bool HasValidTransactionToken(ReadOnlySpan<byte> token)
    {
        // Accepts only visible ASCII from 33 to 126, so spaces and control bytes fail.
        foreach (var value in token)
            if (value is < 33 or > 126) return false;
        return true;
    }
}
