using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace SolleVia.Persist.Recording;

/// <summary>
/// File layout: a header, then records, each a 4-byte little-endian length followed by that many
/// body bytes.
/// </summary>
public static class RecordingFrameFormat
{
    private static readonly byte[] Magic = "GWRF"u8.ToArray();

    public const int SchemaVersion = 1;

    /// <summary>
    /// Readers treat a record length of zero or above this 4 MiB as the end of the data.
    /// </summary>
    public const int MaxRecordBytes = 4 * 1024 * 1024;

    public static async Task WriteHeaderAsync(Stream stream, DateTimeOffset startUtc, string codec, int frameDurationMs, CancellationToken ct)
    {
        var codecBytes = Encoding.UTF8.GetBytes(codec);

        if (codecBytes.Length > ushort.MaxValue)
        {
            throw new ArgumentException("codec is too long to encode", nameof(codec));
        }

        // Magic 4 + version 2 + start ms 8 + codec length 2 + codec + duration 2; a 4-byte codec
        // name gives 22 bytes.
        var buffer = new byte[Magic.Length + 2 + 8 + 2 + codecBytes.Length + 2];
        var span = buffer.AsSpan();
        int position = 0;

        Magic.CopyTo(span);
        position += Magic.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(span[position..], SchemaVersion);
        position += 2;
        BinaryPrimitives.WriteInt64LittleEndian(span[position..], startUtc.ToUnixTimeMilliseconds());
        position += 8;
        BinaryPrimitives.WriteUInt16LittleEndian(span[position..], (ushort)codecBytes.Length);
        position += 2;
        codecBytes.CopyTo(span[position..]);
        position += codecBytes.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(span[position..], (ushort)frameDurationMs);

        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
    }

    public static async Task WriteFrameAsync(Stream stream, RecordingFrame frame, CancellationToken ct)
    {
        var payload = frame.Payload;
        // Body length excludes the 4-byte prefix: sequence 8 + timestamp 8 + payload length 4 +
        // payload + CRC 4. A 100-byte payload gives 124, in a 128-byte buffer.
        int recordBytes = 20 + payload.Length + 4;
        var buffer = new byte[4 + recordBytes];
        var span = buffer.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)recordBytes);

        int position = 4;
        int crcStart = position;
        BinaryPrimitives.WriteInt64LittleEndian(span[position..], frame.Sequence);
        position += 8;
        BinaryPrimitives.WriteInt64LittleEndian(span[position..], frame.SourceTimestamp.ToUnixTimeMilliseconds());
        position += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(span[position..], (uint)payload.Length);
        position += 4;
        payload.Span.CopyTo(span[position..]);
        position += payload.Length;

        // The CRC covers sequence through payload, not the length prefix; TryParseBody checks the
        // same range.
        var crc = Crc32.Compute(span[crcStart..position]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[position..], crc);

        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Consumes the header and leaves the stream at the first record, so frame reading must
    /// continue on this same stream.
    /// </summary>
    public static RecordingFrameHeader ValidateHeader(Stream stream)
    {
        var magic = new byte[Magic.Length];
        if (!TryReadExact(stream, magic))
        {
            throw new InvalidDataException("Recording file is truncated: missing magic header.");
        }

        if (!magic.AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("Recording file has invalid magic header.");
        }

        Span<byte> scalar = stackalloc byte[8];
        if (!TryReadExact(stream, scalar[..2]))
        {
            throw new InvalidDataException("Recording file is truncated: missing schema version.");
        }

        var schemaVersion = BinaryPrimitives.ReadUInt16LittleEndian(scalar[..2]);
        if (schemaVersion != SchemaVersion)
        {
            throw new InvalidDataException($"Recording file schema version {schemaVersion} is not supported (expected {SchemaVersion}).");
        }

        if (!TryReadExact(stream, scalar))
        {
            throw new InvalidDataException("Recording file is truncated: missing start timestamp.");
        }

        var startUtc = DateTimeOffset.FromUnixTimeMilliseconds(BinaryPrimitives.ReadInt64LittleEndian(scalar));

        if (!TryReadExact(stream, scalar[..2]))
        {
            throw new InvalidDataException("Recording file is truncated: missing codec length.");
        }

        var codecLength = BinaryPrimitives.ReadUInt16LittleEndian(scalar[..2]);
        var codecBytes = new byte[codecLength];
        if (!TryReadExact(stream, codecBytes))
        {
            throw new InvalidDataException("Recording file is truncated: missing codec bytes.");
        }

        var codec = Encoding.UTF8.GetString(codecBytes);

        if (!TryReadExact(stream, scalar[..2]))
        {
            throw new InvalidDataException("Recording file is truncated: missing frame duration.");
        }

        var frameDurationMs = BinaryPrimitives.ReadUInt16LittleEndian(scalar[..2]);

        return new RecordingFrameHeader(startUtc, codec, frameDurationMs);
    }

    /// <summary>
    /// Lazy: nothing is read until enumeration. A short length, an out-of-range length or a
    /// truncated body ends iteration silently; a body that fails to parse or fails its CRC throws
    /// with its zero-based index.
    /// </summary>
    public static IEnumerable<RecordingFrame> ReadFrames(Stream stream)
    {
        var lenBuf = new byte[4];
        int index = 0;

        while (true)
        {
            if (!TryReadExact(stream, lenBuf))
            {
                yield break;
            }

            var recordBytes = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);

            if (recordBytes == 0 || recordBytes > MaxRecordBytes)
            {
                yield break;
            }

            var body = new byte[recordBytes];
            if (!TryReadExact(stream, body))
            {
                yield break;
            }

            if (!TryParseBody(body, out var frame, out var crcOk) || !crcOk)
            {
                if (!crcOk)
                {
                    throw new RecordingFrameCorruptionException(index, $"Recording frame {index} failed CRC-32 validation.");
                }

                yield break;
            }

            yield return frame!;
            index++;
        }
    }

    /// <summary>
    /// Never throws for a damaged record: returns every frame before it and, if a body failed to
    /// parse or failed its CRC, that record's index.
    /// </summary>
    public static RecordingFrameRecoveryResult TryReadFramesForRecovery(Stream stream)
    {
        var frames = new List<RecordingFrame>();
        var lenBuf = new byte[4];
        int index = 0;
        int? corruptedAtFrameIndex = null;

        while (true)
        {
            if (!TryReadExact(stream, lenBuf))
            {
                break;
            }

            var recordBytes = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);

            if (recordBytes == 0 || recordBytes > MaxRecordBytes)
            {
                break;
            }

            var body = new byte[recordBytes];
            if (!TryReadExact(stream, body))
            {
                break;
            }

            if (!TryParseBody(body, out var frame, out var crcOk) || !crcOk)
            {
                if (crcOk)
                {
                    break;
                }

                corruptedAtFrameIndex = index;
                break;
            }

            frames.Add(frame!);
            index++;
        }

        return new RecordingFrameRecoveryResult(frames, corruptedAtFrameIndex);
    }

    private static bool TryParseBody(byte[] body, out RecordingFrame? frame, out bool crcOk)
    {
        frame = null;
        crcOk = false;
        var span = body.AsSpan();
        int position = 0;

        if (span.Length < position + 8)
        {
            return false;
        }

        var sequence = BinaryPrimitives.ReadInt64LittleEndian(span[position..]);
        position += 8;

        if (span.Length < position + 8)
        {
            return false;
        }

        var sourceMs = BinaryPrimitives.ReadInt64LittleEndian(span[position..]);
        position += 8;

        if (span.Length < position + 4)
        {
            return false;
        }

        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(span[position..]);
        position += 4;

        // int plus uint is evaluated as long, so a huge payload length cannot wrap past this
        // check.
        if (span.Length < position + payloadLength)
        {
            return false;
        }

        var payload = span.Slice(position, (int)payloadLength).ToArray();
        position += (int)payloadLength;

        // Bytes after the CRC inside the record are ignored.
        if (span.Length < position + 4)
        {
            return false;
        }

        var readCrc = BinaryPrimitives.ReadUInt32LittleEndian(span[position..]);
        var computedCrc = Crc32.Compute(span[..position]);

        crcOk = computedCrc == readCrc;
        // true with crcOk false marks a CRC mismatch; false means the body was too short for its
        // fields.
        if (!crcOk)
        {
            return true;
        }

        frame = new RecordingFrame(sequence, DateTimeOffset.FromUnixTimeMilliseconds(sourceMs), payload);
        return true;
    }

    private static bool TryReadExact(Stream stream, Span<byte> buffer)
    {
        int total = 0;

        while (total < buffer.Length)
        {
            // Read may return fewer bytes than asked; at end of stream, bytes already read are
            // lost.
            int read = stream.Read(buffer[total..]);

            if (read == 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }
}
