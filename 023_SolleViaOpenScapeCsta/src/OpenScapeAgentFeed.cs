/*
 * Turns a raw agent feed byte stream into records, then into call correlation observations. The
 * frame decoder keeps one growable buffer between Append calls and copies first the 5-byte header,
 * then the payload, into it, so a record may arrive split over any number of chunks. When a header
 * fails its checks, the decoder scans for the next start marker and accepts the following record
 * only after extra plausibility checks. Each completed record carries the timestamp of the chunk
 * in which its header began. The parser then walks each record payload section by section and
 * emits distinct device, agent and call ID triples.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace SolleVia.OpenScape.Csta;

/// <summary>Incrementally frames the OpenScape CSTA Agent Feed stream. The record prefix is a
/// 1-byte marker (0xFA) plus a 4-byte big-endian length of the payload, e.g.
/// 250, 0,0,1,247 = 503 bytes, 250, 0,0,10,105 = 2665 bytes.</summary>
internal sealed class OpenScapeAgentFeedFrameDecoder
{
    internal const int HeaderLength = 5;
    /// <summary>
    /// Upper bound, header included, for a record whose header was found by scanning rather than by
    /// following the previous record; larger candidates go back to scanning instead of being
    /// buffered.
    /// </summary>
    internal const int MaximumResyncRecordBytes = 16_384;
    private const byte RecordStart = 0xFA;

    private int _maximumRecordBytes;
    private int _maximumBufferedBytes;
    /// <summary>
    /// Holds the header and then the payload of the record in progress; it starts at header size
    /// and grows through EnsureCapacity up to the buffered limit.
    /// </summary>
    private byte[] _buffer = new byte[HeaderLength];
    private int _count;
    /// <summary>
    /// Total record size, header included, once a valid header has been read; null while the header
    /// is still being collected.
    /// </summary>
    private int? _recordLength;
    private DateTimeOffset? _recordTimestamp;
    /// <summary>
    /// Set while input is searched for the next marker; the bytes before that marker are discarded.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Set when the current header came from scanning or from RecoverHeader, which turns on the
    /// stricter resync checks until one record completes or is rejected.
    /// </summary>
    private bool _candidateFromResync;
    /// <summary>
    /// Doubles as an error-already-raised flag, so each recovery episode adds one marker error
    /// while scanning; it also decides whether a finished recovery counts in Resynchronized.
    /// </summary>
    private bool _reportRecovery;

    public OpenScapeAgentFeedFrameDecoder(int maximumRecordBytes, int maximumBufferedBytes)
    {
        _maximumRecordBytes = maximumRecordBytes;
        _maximumBufferedBytes = maximumBufferedBytes;
    }

    /// <summary>True while a partially received record is buffered; false once a frame
    /// boundary has been reached.</summary>
    public bool HasPartialRecord => _count > 0;

    /// <summary>True while the decoder is recovering from framing loss.</summary>
    public bool IsResynchronizing => _scanning || _candidateFromResync;

    internal int AllocatedBufferBytes => _buffer.Length;

    /// <summary>
    /// Consumes the whole chunk in one pass and returns every record it completes. Leftover partial
    /// header or payload bytes stay buffered for the next call.
    /// </summary>
    public OpenScapeAgentFeedFrameBatch Append(ReadOnlySpan<byte> data, DateTimeOffset timestamp)
    {
        if (data.IsEmpty)
            return new([]);
        List<OpenScapeAgentFeedRecord>? records = null;
        string? error = null;
        List<string>? additionalErrors = null;
        var resynchronized = 0;
        while (!data.IsEmpty)
        {
            if (_scanning)
            {
                var markerOffset = data.IndexOf(RecordStart);
                // No marker anywhere in the chunk: all of it is dropped and scanning continues on
                // the next call.
                if (markerOffset < 0)
                {
                    if (!_reportRecovery)
                        AddError(ref error, ref additionalErrors, "invalid_agent_feed_marker");
                    _reportRecovery = true;
                    break;
                }

                if (markerOffset > 0)
                {
                    if (!_reportRecovery)
                        AddError(ref error, ref additionalErrors, "invalid_agent_feed_marker");
                    _reportRecovery = true;
                }

                data = data[markerOffset..];
                _scanning = false;
                _candidateFromResync = true;
            }

            if (!_recordLength.HasValue)
            {
                // The first chunk that touches a header fixes the record's timestamp, even when
                // the payload arrives in later chunks.
                _recordTimestamp ??= timestamp;
                // The header is collected first, possibly across calls; for example, 2 bytes
                // already buffered and a 10-byte chunk copy 3 bytes here and leave 7 for the
                // payload.
                var headerBytes = Math.Min(HeaderLength - _count, data.Length);
                data[..headerBytes].CopyTo(_buffer.AsSpan(_count));
                _count += headerBytes;
                data = data[headerBytes..];
                if (_count < HeaderLength)
                    continue;
                if (_buffer[0] != RecordStart)
                {
                    AddError(ref error, ref additionalErrors, "invalid_agent_feed_marker");
                    _reportRecovery = true;
                    RecoverHeader(timestamp);
                    continue;
                }

                // For example, bytes 250, 0,0,10,105 declare 2665 payload bytes, so _recordLength
                // becomes 2670.
                var declared = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(1, 4));
                if (declared == 0)
                {
                    AddError(ref error, ref additionalErrors, "invalid_agent_feed_length");
                    _reportRecovery = true;
                    RecoverHeader(timestamp);
                    continue;
                }

                // Both limits include the 5 header bytes, so the payload length is compared
                // against each limit minus HeaderLength.
                if (declared > (uint)(_maximumRecordBytes - HeaderLength))
                {
                    AddError(ref error, ref additionalErrors, "agent_feed_record_too_large");
                    _reportRecovery = true;
                    RecoverHeader(timestamp);
                    continue;
                }

                if (declared > (uint)(_maximumBufferedBytes - HeaderLength))
                {
                    AddError(ref error, ref additionalErrors, "agent_feed_buffer_limit");
                    _reportRecovery = true;
                    RecoverHeader(timestamp);
                    continue;
                }

                if (_candidateFromResync && declared > MaximumResyncRecordBytes - HeaderLength)
                {
                    AddError(ref error, ref additionalErrors, "agent_feed_resync_candidate_too_large");
                    _reportRecovery = true;
                    RecoverHeader(timestamp);
                    continue;
                }

                _recordLength = checked((int)declared + HeaderLength);
            }

            // Copies no more than the record still needs, so bytes of the next record stay in data
            // for the next loop pass.
            var payloadBytes = Math.Min(_recordLength!.Value - _count, data.Length);
            EnsureCapacity(_count + payloadBytes);
            data[..payloadBytes].CopyTo(_buffer.AsSpan(_count));
            _count += payloadBytes;
            data = data[payloadBytes..];

            if (_count >= _recordLength.Value)
            {
                if (_candidateFromResync)
                {
                    // A resync candidate is kept only if its payload holds no plausible header and
                    // the bytes right after it start one. An empty remainder passes, because the
                    // next header may come in a later chunk.
                    if (ContainsPlausibleNestedHeader(_buffer.AsSpan(HeaderLength, _count - HeaderLength)) ||
                        !LooksLikeNextHeader(data))
                    {
                        AddError(ref error, ref additionalErrors, "agent_feed_resync_candidate_rejected");
                        _reportRecovery = true;
                        // On rejection, everything after the candidate's marker byte is replayed
                        // through scanning, so a genuine marker inside the rejected payload can
                        // still be found; a 20-byte candidate plus 7 following bytes gives a
                        // 26-byte replay.
                        var remainingBufferedBytes = _count - 1;
                        var replay = new byte[remainingBufferedBytes + data.Length];
                        _buffer.AsSpan(1, remainingBufferedBytes).CopyTo(replay);
                        data.CopyTo(replay.AsSpan(remainingBufferedBytes));
                        BeginResynchronization();
                        data = replay;
                        continue;
                    }
                }

                records ??= [];
                records.Add(new(
                    _buffer.AsSpan(HeaderLength, _count - HeaderLength).ToArray(),
                    _recordTimestamp ?? timestamp));
                // A completed candidate ends recovery, and it counts in Resynchronized only when
                // the recovery was flagged for reporting.
                if (_candidateFromResync)
                {
                    if (_reportRecovery)
                        resynchronized++;
                    _candidateFromResync = false;
                    _reportRecovery = false;
                }

                ClearRecord();
            }
        }

        // Resynchronizing is reported only for an ongoing recovery that is flagged for reporting.
        return new(
            records ?? [],
            error,
            resynchronized,
            IsResynchronizing && _reportRecovery,
            additionalErrors ?? []);
    }

    /// <summary>
    /// Drops any partial record and enters scanning. With true, the recovery counts as already
    /// reported: skipped bytes add no further marker error, and the next accepted record counts in
    /// Resynchronized. With false, the recovery is reported only if bytes actually have to be
    /// skipped.
    /// </summary>
    public void BeginResynchronization(bool reportRecovery = true)
    {
        ClearRecord();
        _scanning = true;
        _candidateFromResync = false;
        _reportRecovery = reportRecovery;
    }

    /// <summary>
    /// Looks for a marker among the last four bytes of a rejected header and restarts header
    /// parsing from there. Example: 01 02 FA 00 00 finds FA at slice index 1, keeps 2 bytes out,
    /// moves FA 00 00 to the front and sets _count to 3.
    /// </summary>
    private void RecoverHeader(DateTimeOffset timestamp)
    {
        var nestedHeader = _buffer.AsSpan(1, 4).IndexOf(RecordStart);
        if (nestedHeader < 0)
        {
            BeginResynchronization();
            return;
        }

        var retainedBytes = nestedHeader + 1;
        var copyCount = HeaderLength - retainedBytes;
        // The retained bytes keep the timestamp of the chunk in which the rejected header began.
        var retainedTimestamp = _recordTimestamp ?? timestamp;
        _buffer.AsSpan(retainedBytes, copyCount).CopyTo(_buffer);
        _count = copyCount;
        _recordLength = null;
        _recordTimestamp = retainedTimestamp;
        _candidateFromResync = true;
    }

    private void ClearRecord()
    {
        _count = 0;
        _recordLength = null;
        _recordTimestamp = null;
    }

    /// <summary>
    /// Only offsets with a full header still remaining are checked, so a marker in the last four
    /// payload bytes is ignored.
    /// </summary>
    private bool ContainsPlausibleNestedHeader(ReadOnlySpan<byte> payload)
    {
        for (var offset = 0; offset <= payload.Length - HeaderLength; offset++)
        {
            if (payload[offset] != RecordStart)
                continue;
            if (LooksLikeNextHeader(payload[offset..]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Incomplete evidence counts as plausible: empty input, or a marker followed by fewer than
    /// four bytes, is accepted. A full header must also pass the same length limits as Append.
    /// </summary>
    private bool LooksLikeNextHeader(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
            return true;
        if (data[0] != RecordStart)
            return false;
        if (data.Length < HeaderLength)
            return true;
        var length = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(1, 4));
        return length > 0 &&
               length <= (uint)(_maximumRecordBytes - HeaderLength) &&
               length <= (uint)(_maximumBufferedBytes - HeaderLength);
    }

    /// <summary>
    /// The first reason becomes the batch error, later distinct reasons go to the additional list,
    /// and repeats of either are dropped.
    /// </summary>
    private static void AddError(ref string? first, ref List<string>? additional, string reason)
    {
        if (first is null)
        {
            first = reason;
            return;
        }
        if (first != reason && additional?.Contains(reason) != true)
            (additional ??= []).Add(reason);
    }

    /// <summary>
    /// Grows by doubling, clamped to the buffered limit. With a limit of 1024, a 5-byte buffer
    /// needing 508 grows to 508, and a later need of 600 grows it to 1016.
    /// </summary>
    private void EnsureCapacity(int required)
    {
        if (required <= _buffer.Length)
            return;
        var doubled = _buffer.Length <= _maximumBufferedBytes / 2
            ? _buffer.Length * 2
            : _maximumBufferedBytes;
        var nextLength = Math.Min(_maximumBufferedBytes, Math.Max(required, doubled));
        Array.Resize(ref _buffer, nextLength);
    }
}

internal sealed record OpenScapeAgentFeedRecord(byte[] Payload, DateTimeOffset CaptureTimestamp);

/// <summary>
/// Error holds the first distinct reason raised during one Append call; AdditionalErrors holds the
/// later distinct ones.
/// </summary>
internal sealed record OpenScapeAgentFeedFrameBatch(
    IReadOnlyList<OpenScapeAgentFeedRecord> Records,
    string? Error = null,
    int Resynchronized = 0,
    bool Resynchronizing = false,
    IReadOnlyList<string>? AdditionalErrors = null);

/// <summary>Local correlation identity extracted from an agent feed record.</summary>
internal sealed record OpenScapeAgentIdentityObservation(
    string CallId,
    string Device,
    string AgentId,
    DateTimeOffset CaptureTimestamp);

/// <summary>Extracts correlation fields from an agent feed record payload. Each section starts
/// after a marker and holds length-prefixed (32-bit little-endian) ASCII strings: the device
/// number, the agent ID and a 32-digit hexadecimal call ID.</summary>
internal static class OpenScapeAgentFeedParser
{
    private static ReadOnlySpan<byte> Marker => [0xC3, 0xC8, 0x50, 0x53]; // "..PS"

    /// <summary>
    /// Returns an empty list when no section yields a complete, unambiguous triple.
    /// </summary>
    public static IReadOnlyList<OpenScapeAgentIdentityObservation> Parse(OpenScapeAgentFeedRecord record)
    {
        var bytes = record.Payload.AsSpan();

        List<OpenScapeAgentIdentityObservation>? observations = null;
        HashSet<OpenScapeAgentIdentityObservation>? seen = null;
        var offset = 0;
        while (offset <= bytes.Length - Marker.Length)
        {
            var markerOffset = bytes[offset..].IndexOf(Marker);
            if (markerOffset < 0)
                break;
            var start = offset + markerOffset + Marker.Length;
            var nextMarkerOffset = bytes[start..].IndexOf(Marker);
            // A section runs to the next marker or to the payload end, and the next search starts
            // at that marker.
            var end = nextMarkerOffset >= 0 ? start + nextMarkerOffset : bytes.Length;
            offset = end;
            // The device must be 9 to 15 digits with an optional leading plus, and the agent must
            // be 1 to 10 digits; they must follow each other directly after the marker.
            if (TryReadString(bytes, start, end, maximumLength: 16, out var device, out var afterDevice) &&
                IsDevice(device) &&
                TryReadString(bytes, afterDevice, end, maximumLength: 10, out var agent, out var afterAgent) &&
                IsDigits(agent))
            {
                string? callId = null;
                var ambiguous = false;
                // Scans byte by byte after the agent for a little-endian length of 32 followed by
                // 32 uppercase hex characters, so padding or other fields may come in between.
                for (var callIndex = afterAgent; callIndex + 36 <= end; callIndex++)
                {
                    if (BinaryPrimitives.ReadInt32LittleEndian(bytes[callIndex..]) != 32 ||
                        !IsHexCallId(bytes.Slice(callIndex + 4, 32)))
                        continue;
                    var candidate = Encoding.ASCII.GetString(bytes.Slice(callIndex + 4, 32));
                    // Two different call IDs in one section make it ambiguous, and the section
                    // yields nothing.
                    if (callId is not null && !string.Equals(callId, candidate, StringComparison.Ordinal))
                    {
                        ambiguous = true;
                        break;
                    }
                    callId = candidate;
                    // Together with the loop increment, this skips past the 36 bytes of the match.
                    callIndex += 35;
                }

                if (callId is not null && !ambiguous)
                {
                    var observation = new OpenScapeAgentIdentityObservation(
                        callId,
                        device.TrimStart('+'),
                        agent,
                        record.CaptureTimestamp);
                    // Observations compare by value, with the device already stripped of its
                    // leading plus, so a repeated triple is emitted once, in first-seen order.
                    if ((seen ??= []).Add(observation))
                        (observations ??= []).Add(observation);
                }
            }
        }

        return observations ?? [];
    }

    /// <summary>
    /// Reads a 32-bit little-endian length and then that many printable ASCII bytes, all within the
    /// section end. On failure, after stays at the start position.
    /// </summary>
    private static bool TryReadString(
        ReadOnlySpan<byte> bytes,
        int at,
        int end,
        int maximumLength,
        out string value,
        out int after)
    {
        value = "";
        after = at;
        if (at + 4 > end)
            return false;
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes[at..]);
        if (length <= 0 || length > maximumLength || at + 4 + length > end)
            return false;
        var raw = bytes.Slice(at + 4, length);
        if (raw.IndexOfAnyExceptInRange((byte)0x20, (byte)0x7e) >= 0)
            return false;
        value = Encoding.ASCII.GetString(raw);
        after = at + 4 + length;
        return true;
    }

    private static bool IsDevice(string value)
    {
        var digits = value.AsSpan();
        if (digits.StartsWith('+'))
            digits = digits[1..];
        return digits.Length is >= 9 and <= 15 && IsDigits(digits);
    }

    private static bool IsDigits(string value) => IsDigits(value.AsSpan());
    private static bool IsDigits(ReadOnlySpan<char> value)
    {
        foreach (var c in value)
            if (c is < '0' or > '9')
                return false;
        return true;
    }

    /// <summary>
    /// Accepts digits and uppercase A to F only; lowercase hex fails.
    /// </summary>
    private static bool IsHexCallId(ReadOnlySpan<byte> value)
    {
        foreach (var c in value)
            if (c is not ((>= 48 and <= 57) or (>= 65 and <= 70)))
                return false;
        return true;
    }
}
