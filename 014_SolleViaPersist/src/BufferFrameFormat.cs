/*
 * Defines the little-endian binary layout of the .frames file and the code that writes and reads
 * it. A writer calls WriteHeader once and then WriteFrame for each frame. A reader must call
 * ValidateHeader first, which leaves the stream at the first record, and then enumerate
 * ReadFrames. Reading tolerates a file that is still being written: ReadFrames ends quietly at end
 * of stream, on a zero or oversized length, or on a short or malformed body, so a torn trailing
 * record just ends the sequence. Only header problems throw, as InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolleVia.Persist;

/// <summary>
/// Binary format for the per-call <c>.frames</c> buffer file.
/// <para>Header: <c>GWAB</c> magic (4) + schema u16 (2) + callIdLen u16 (2) +
/// callId UTF-8 + startUtc i64 ms (8).</para>
/// <para>Each frame: u32 length (LE) + body. Body: role u8 + encodingLen u16 +
/// encoding UTF-8 + seq u16 + rtpTimestamp u32 + payloadLen u32 + payload.</para>
/// </summary>
public static class BufferFrameFormat
{
    /// <summary>
    /// WriteHeader writes this value into every header, and ValidateHeader requires an exact match.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// This is the upper bound on a body length that ReadFrames accepts, 4 MiB or 4,194,304 bytes.
    /// Any larger length ends reading.
    /// </summary>
    public const int MaxRecordBytes = 4 * 1024 * 1024;

    private static readonly byte[] Magic = "GWAB"u8.ToArray();

    public static void WriteHeader(Stream stream, string callId, DateTimeOffset startUtc)
    {
        // The length field is a u16, so a callId over 65,535 UTF-8 bytes is rejected before
        // anything is written to the stream.
        var callIdBytes = Encoding.UTF8.GetBytes(callId);
        if (callIdBytes.Length > 0xFFFF)
            throw new ArgumentException("callId is too long to encode", nameof(callId));

        // One 8-byte scratch buffer serves every fixed-width field, and only its leading bytes are
        // written each time.
        Span<byte> scratch = stackalloc byte[8];

        stream.Write(Magic, 0, Magic.Length);

        BinaryPrimitives.WriteUInt16LittleEndian(scratch, SchemaVersion);
        stream.Write(scratch[..2]);

        BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)callIdBytes.Length);
        stream.Write(scratch[..2]);

        stream.Write(callIdBytes, 0, callIdBytes.Length);

        // The start time is stored as Unix milliseconds, so any sub-millisecond precision is
        // dropped.
        BinaryPrimitives.WriteInt64LittleEndian(scratch, startUtc.ToUnixTimeMilliseconds());
        stream.Write(scratch[..8]);
    }

    public static void WriteFrame(Stream stream, BufferedFrame frame)
    {
        // The encoding name has the same u16 length limit as the callId.
        var encodingBytes = Encoding.UTF8.GetBytes(frame.Encoding);
        if (encodingBytes.Length > 0xFFFF)
            throw new ArgumentException("encoding is too long to encode", nameof(frame));

        var payload = frame.Payload;

        // body = role u8 + encodingLen u16 + encoding + seq u16 + rtp u32 + payloadLen u32 + payload
        var bodyLength = 1 + 2 + encodingBytes.Length + 2 + 4 + 4 + payload.Length;

        // record = u32 length + body
        var record = new byte[4 + bodyLength];
        // The whole record is built in one array and written with a single call. For example, a
        // 4-byte encoding and a 160-byte payload give bodyLength 1+2+4+2+4+4+160 = 177 and a
        // 181-byte record.
        var span = record.AsSpan();

        // The length prefix counts only the body, not its own 4 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)bodyLength);
        var offset = 4;

        // The role is stored as a single byte cast from the enum.
        span[offset] = (byte)frame.Role;
        offset += 1;

        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)encodingBytes.Length);
        offset += 2;

        encodingBytes.CopyTo(span[offset..]);
        offset += encodingBytes.Length;

        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], frame.Sequence);
        offset += 2;

        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], frame.RtpTimestamp);
        offset += 4;

        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)payload.Length);
        offset += 4;

        payload.CopyTo(span[offset..]);

        stream.Write(record, 0, record.Length);
    }

    public static void ValidateHeader(Stream stream)
    {
        var magic = new byte[Magic.Length];
        if (!TryReadExact(stream, magic))
            throw new InvalidDataException("Buffer file is truncated: missing magic header.");

        // The magic must match byte for byte before any further field is read.
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Buffer file has invalid magic header.");

        Span<byte> schemaBuf = stackalloc byte[2];
        if (!TryReadExact(stream, schemaBuf))
            throw new InvalidDataException("Buffer file is truncated: missing schema version.");

        var schema = BinaryPrimitives.ReadUInt16LittleEndian(schemaBuf);
        if (schema != SchemaVersion)
            throw new InvalidDataException(
                $"Buffer file schema version {schema} is not supported (expected {SchemaVersion}).");

        // schemaBuf is reused here to read the u16 callId length.
        if (!TryReadExact(stream, schemaBuf))
            throw new InvalidDataException("Buffer file is truncated: missing callId length.");

        int callIdLen = BinaryPrimitives.ReadUInt16LittleEndian(schemaBuf);
        // The callId and the start timestamp are read only to move past them, and their values are
        // discarded.
        var callIdBytes = new byte[callIdLen];
        if (!TryReadExact(stream, callIdBytes))
            throw new InvalidDataException("Buffer file is truncated: missing callId bytes.");

        Span<byte> tsBuf = stackalloc byte[8];
        if (!TryReadExact(stream, tsBuf))
            throw new InvalidDataException("Buffer file is truncated: missing start timestamp.");
    }

    public static IEnumerable<BufferedFrame> ReadFrames(Stream stream)
    {
        var lenBuf = new byte[4];
        while (true)
        {
            // A clean end of stream between records ends the sequence.
            if (!TryReadExact(stream, lenBuf))
                yield break;

            uint bodyLen = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);

            // A zero length and a length above MaxRecordBytes both end reading without error.
            if (bodyLen == 0)
                yield break;

            if (bodyLen > MaxRecordBytes)
                yield break;

            var body = new byte[(int)bodyLen];
            // A body cut short, such as a record not yet fully flushed, ends the sequence without
            // error.
            if (!TryReadExact(stream, body))
                yield break;

            // A body whose internal lengths overrun it also ends the sequence rather than being
            // skipped.
            if (!TryParseBody(body, out var frame))
                yield break;

            yield return frame!;
        }
    }

    /// <summary>
    /// Each field is bounds-checked before it is read, so a bad encodingLen or payloadLen returns
    /// false instead of throwing. Any bytes after the payload are ignored.
    /// </summary>
    private static bool TryParseBody(byte[] body, out BufferedFrame? frame)
    {
        frame = null;
        var span = body.AsSpan();
        var offset = 0;

        if (span.Length < offset + 1) return false;
        // The role byte is cast to the enum without a range check.
        var role = (BufferedParticipantRole)span[offset];
        offset += 1;

        if (span.Length < offset + 2) return false;
        var encodingLen = BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
        offset += 2;

        if (span.Length < offset + encodingLen) return false;
        var encoding = Encoding.UTF8.GetString(span.Slice(offset, encodingLen));
        offset += encodingLen;

        if (span.Length < offset + 2) return false;
        var sequence = BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
        offset += 2;

        if (span.Length < offset + 4) return false;
        var rtpTimestamp = BinaryPrimitives.ReadUInt32LittleEndian(span[offset..]);
        offset += 4;

        if (span.Length < offset + 4) return false;
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(span[offset..]);
        offset += 4;

        // offset + payloadLen adds an int to a uint, which is evaluated as a long, so a huge
        // payloadLen cannot wrap past the check.
        if (span.Length < offset + payloadLen) return false;
        var payload = span.Slice(offset, (int)payloadLen).ToArray();
        offset += (int)payloadLen;

        frame = new BufferedFrame(role, encoding, sequence, rtpTimestamp, payload);
        return true;
    }

    /// <summary>
    /// Reads exactly <paramref name="buffer"/>.Length bytes from <paramref name="stream"/>.
    /// Returns false if the stream ends before the buffer is full.
    /// </summary>
    private static bool TryReadExact(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Stream.Read may return fewer bytes than requested, hence the loop, and 0 means end
            // of stream. When this returns false, the bytes already read stay consumed.
            var read = stream.Read(buffer[total..]);
            if (read == 0)
                return false;
            total += read;
        }
        return true;
    }
}
