/*
 * Orders the TCP payloads of one stream by 32-bit sequence number. It buffers out-of-order
 * segments and returns only bytes that are contiguous from the next expected sequence. The first
 * SYN or non-empty segment anchors the stream, and a FIN records its end; once delivery reaches
 * that end, Completed holds. Exceeding the byte or segment limit throws TcpReassemblyException,
 * and GapStartedAt records when data first went missing.
 */
namespace SolleVia.Transport;

internal sealed class TcpStreamReassembler
{
    private readonly int maxBytes;
    private readonly int maxSegments;
    private readonly List<Segment> _pending;
    /// <summary>
    /// Next sequence to deliver, which stays null until the stream is anchored. _fin is the
    /// sequence just past the last byte announced by a FIN.
    /// </summary>
    private uint? _next;
    private uint? _fin;
    private int _pendingBytes;

    public TcpStreamReassembler(int maxBytes, int maxSegments)
    {
        this.maxBytes = maxBytes;
        this.maxSegments = maxSegments;
        _pending = [];
    }

    public DateTimeOffset? GapStartedAt
    {
        get;
        private set;
    }

    public bool Completed => _next.HasValue && _fin == _next;

    /// <summary>
    /// True while data is missing and either a later segment is already buffered or a FIN has
    /// declared a terminal stream end that cannot advance until the gap is filled.
    /// </summary>
    public bool HasPendingGap => _pending.Count > 0 || (_fin.HasValue && _fin != _next);

    /// <summary>
    /// Signed, wrap-safe segment end minus _next. For example, seq 100 with length 10 and _next 105
    /// gives 5, so some bytes remain undelivered. Always true before anchoring.
    /// </summary>
    public bool HasUndeliveredTail(uint sequence, bool syn, int length) => _next is null || unchecked((int)(sequence + (syn ? 1u : 0u)) + length - (int)_next.Value) > 0;

    public IReadOnlyList<Segment> Accept(uint sequence, bool syn, bool fin, ReadOnlySpan<byte> payload, DateTimeOffset receivedAt)
    {
        // A completed stream ignores all further input.
        if (Completed)
        {
            return [];
        }

        // A SYN occupies one sequence number, so its data starts one later.
        var start = sequence + (syn ? 1u : 0u);
        if (_next is null)
        {
            // Before anchoring, an empty segment without SYN, including a FIN, returns nothing and
            // records no end.
            if (syn || payload.Length > 0)
            {
                _next = start;
            }
        }

        if (_next is not { } next)
        {
            return [];
        }

        if (fin)
        {
            _fin = start + (uint)payload.Length;
        }

        if (payload.Length == 0)
        {
            UpdateGap(receivedAt);
            return [];
        }

        // Signed difference survives wraparound: start 5 against next 0xFFFFFFFA gives 11.
        var relative = unchecked((int)(start - next));
        if (relative < 0)
        {
            // Trims the already-delivered prefix: next 1000 with start 990 and 30 bytes keeps the
            // last 20 bytes at 1000. A segment that lies entirely behind next is dropped.
            var overlap = -(long)relative;
            if (overlap >= payload.Length)
            {
                return [];
            }

            payload = payload[(int)overlap..];
            start = next;
            relative = 0;
        }

        if (relative > maxBytes || payload.Length > maxBytes)
        {
            throw new TcpReassemblyException("TCP reassembly sequence gap/segment exceeded its byte limit");
        }

        var payloadLength = payload.Length;
        // A segment wholly contained in one already buffered is a retransmission, so it is dropped
        // before the limits are checked.
        if (_pending.Any(p => unchecked((int)(start - p.Sequence)) >= 0 && unchecked((int)(start - p.Sequence)) + payloadLength <= p.Data.Length))
        {
            return [];
        }

        if (_pendingBytes + payload.Length > maxBytes || _pending.Count >= maxSegments)
        {
            throw new TcpReassemblyException("TCP reassembly pending segment limit exceeded");
        }

        _pending.Add(new Segment(start, payload.ToArray(), receivedAt));
        _pendingBytes += payload.Length;
        var deliverable = new List<Segment>();
        while (true)
        {
            // Repeatedly takes any buffered segment that starts at or before next. A segment fully
            // behind next emits nothing, and one that overlaps emits only its new tail, stamped
            // with the later receipt time.
            var index = _pending.FindIndex(p => unchecked((int)(p.Sequence - next)) <= 0);
            if (index < 0)
            {
                break;
            }

            var segment = _pending[index];
            _pending.RemoveAt(index);
            _pendingBytes -= segment.Data.Length;
            var offset = unchecked((int)(next - segment.Sequence));
            if (offset < segment.Data.Length)
            {
                var output = segment.Data[offset..];
                deliverable.Add(new Segment(next, output, receivedAt > segment.ReceivedAt ? receivedAt : segment.ReceivedAt));
                next += (uint)output.Length;
                _next = next;
            }
        }

        UpdateGap(receivedAt);

        return deliverable;
    }

    private void UpdateGap(DateTimeOffset receivedAt)
    {
        // The gap start is set the first time a gap is seen and kept until no gap remains.
        if (HasPendingGap)
        {
            var gapStart = GapStartedAt ?? receivedAt;
            GapStartedAt = gapStart;
        }
        else
        {
            GapStartedAt = null;
        }
    }

    internal sealed record Segment(uint Sequence, byte[] Data, DateTimeOffset ReceivedAt);
}
