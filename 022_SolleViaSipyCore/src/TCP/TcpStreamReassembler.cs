/*
 * Turns captured IP packets into ordered per-direction TCP byte streams: ProcessPacket looks up or
 * creates a StreamState for the packet's one-way address/port key, then feeds its payload through
 * Append, which keeps out-of-order pieces and emits Data messages once bytes become contiguous.
 * SYN, RST and FIN flags, capacity limits and the timers checked by SweepExpired end streams with
 * a Closed message. A closed direction leaves a short-lived tombstone so late retransmissions and
 * bare ACKs do not reopen it. Every public entry point takes the same lock, so all the
 * dictionaries and the expiry queue are only touched under it.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using PacketDotNet;

namespace SolleVia.Sipy.Core.TCP;

internal sealed class TcpStreamReassembler : IDisposable
{
    /// <summary>
    /// Identifies one direction only, so the two halves of a connection are separate streams,
    /// linked only through the swapped key built by the reverse-direction helpers.
    /// </summary>
    private readonly record struct StreamKey(
        IPAddress SourceAddress,
        ushort SourcePort,
        IPAddress DestinationAddress,
        ushort DestinationPort);

    /// <summary>
    /// Holds the reassembly state for one direction, with sequence numbers unwrapped to 64-bit
    /// values by ExpandSequence so comparisons keep working across the 32-bit wrap.
    /// </summary>
    private sealed class StreamState(
        TcpApplicationStreamConnection connection,
        uint nextSequence,
        uint? synSequence,
        DateTimeOffset now,
        DateTimeOffset captureTimestamp,
        uint ipIdentification)
    {
        /// <summary>
        /// Out-of-order pieces that never overlap each other, because Append stores only the ranges
        /// not already covered.
        /// </summary>
        private readonly List<PendingSegment> _pending = [];
        /// <summary>
        /// The next expected byte in expanded form, and the highest end seen from payload or FIN;
        /// the second becomes a tombstone's terminal sequence.
        /// </summary>
        private long _nextSequence = nextSequence, _maximumObservedSequence = nextSequence;
        /// <summary>
        /// Count of bytes emitted so far, used as each message's stream offset.
        /// </summary>
        private long _deliveredBytes;
        private int _pendingBytes;
        private long? _finSequence;
        private readonly uint? _synSequence = synSequence;

        public TcpApplicationStreamConnection Connection { get; } = connection;
        public DateTimeOffset LastSeenAt { get; private set; } = now;
        public DateTimeOffset LastCaptureTimestamp { get; private set; } = captureTimestamp;
        public uint LastIpIdentification { get; private set; } = ipIdentification;
        public DateTimeOffset? GapStartedAt { get; private set; }

        /// <summary>
        /// True once every byte before the FIN has been delivered, so a FIN that arrives ahead of
        /// missing data waits for them.
        /// </summary>
        public bool CanCloseForFin => _finSequence.HasValue && _nextSequence >= _finSequence.Value;
        public long TerminalSequence => _maximumObservedSequence;

        public bool IsRetransmittedSyn(uint sequence) => _synSequence.HasValue && _synSequence.Value == sequence;

        /// <summary>
        /// A reverse SYN-ACK acknowledges this SYN when its ack number is exactly one past the
        /// SYN's sequence, since the SYN uses up one sequence number.
        /// </summary>
        public bool IsSynAcknowledged(uint acknowledgmentNumber) =>
            _synSequence.HasValue && acknowledgmentNumber == _synSequence.Value + 1U;

        public void Touch(DateTimeOffset nowValue, DateTimeOffset capturedAt, uint packetIpIdentification)
        {
            LastSeenAt = nowValue;
            LastCaptureTimestamp = capturedAt;
            LastIpIdentification = packetIpIdentification;
        }

        /// <summary>
        /// Returns false only when the pending limits are exceeded after draining; the caller then
        /// closes the stream with BufferLimit.
        /// </summary>
        public bool Append(
            uint sequence,
            byte[] payload,
            DateTimeOffset captureTimestampValue,
            uint ipIdentificationValue,
            DateTimeOffset nowValue,
            TcpStreamOptions options,
            List<TcpApplicationStreamMessage> results)
        {
            long payloadStart = ExpandSequence(sequence, _nextSequence);
            long payloadEnd = payloadStart + payload.Length;
            _maximumObservedSequence = Math.Max(_maximumObservedSequence, payloadEnd);
            // Data wholly before the next expected byte is a retransmission, so it is ignored and
            // counts as success.
            if (payloadEnd <= _nextSequence)
                return true;

            // Walks the pending pieces in order and stores only the gaps between them. Example:
            // next 100, pending [150,200), payload [120,220): piece [120,150) is added, cursor
            // jumps to 200, then [200,220) is added after the loop.
            long cursor = Math.Max(payloadStart, _nextSequence);
            foreach (PendingSegment existing in _pending.OrderBy(segment => segment.Start).ToArray())
            {
                long existingEnd = existing.Start + existing.Data.Length;
                if (existingEnd <= cursor)
                    continue;

                if (existing.Start >= payloadEnd)
                    break;

                if (existing.Start > cursor)
                    AddPendingPiece(payloadStart, cursor, Math.Min(existing.Start, payloadEnd), payload, captureTimestampValue, ipIdentificationValue);

                cursor = Math.Max(cursor, existingEnd);
                if (cursor >= payloadEnd)
                    break;
            }

            if (cursor < payloadEnd)
                AddPendingPiece(payloadStart, cursor, payloadEnd, payload, captureTimestampValue, ipIdentificationValue);

            // Draining runs before the limit check, so a packet that fills a gap frees its pieces
            // before they are counted.
            DrainContiguous(results);
            if (_pending.Count > options.MaximumPendingSegmentsPerStream ||
                _pendingBytes > options.MaximumPendingBytesPerStream)
            {
                return false;
            }

            // Not reached on the failure path, because that stream is discarded.
            UpdateGap(nowValue);
            return true;
        }

        private void AddPendingPiece(
            long payloadStart,
            long pieceStart,
            long pieceEnd,
            byte[] payload,
            DateTimeOffset captureTimestampValue,
            uint ipIdentificationValue)
        {
            // Offsets are relative to the payload's own start, and the checked casts throw rather
            // than wrap if a range ever exceeds int.
            int offset = checked((int)(pieceStart - payloadStart));
            int count = checked((int)(pieceEnd - pieceStart));
            byte[] data = payload.AsSpan(offset, count).ToArray();
            _pending.Add(new PendingSegment(pieceStart, data, captureTimestampValue, ipIdentificationValue));
            _pendingBytes += data.Length;
        }

        public void MarkFin(uint sequence, int payloadLength, DateTimeOffset nowValue)
        {
            // The FIN's position is the end of this packet's payload; a FIN behind the next
            // expected byte is ignored.
            long finSequence = ExpandSequence(sequence, _nextSequence) + payloadLength;
            if (finSequence < _nextSequence)
                return;

            _finSequence = finSequence;
            _maximumObservedSequence = Math.Max(_maximumObservedSequence, _finSequence.Value);
            UpdateGap(nowValue);
        }

        /// <summary>
        /// Closed messages carry the total delivered byte count as their offset and no payload.
        /// </summary>
        public TcpApplicationStreamMessage Close(TcpApplicationStreamCloseReason reason, DateTimeOffset captureTimestampValue) =>
            new(Connection, TcpApplicationStreamMessageKind.Closed, captureTimestampValue, _deliveredBytes, ReadOnlyMemory<byte>.Empty, reason)
            {
                IpIdentification = LastIpIdentification,
            };

        /// <summary>
        /// Emits pieces in start order while they begin at or before the next expected byte; a
        /// piece fully behind it is dropped, and one partly behind it is trimmed. Example: next
        /// 130, piece [120,150): skip 10, 20 bytes emitted, next becomes 150.
        /// </summary>
        private void DrainContiguous(List<TcpApplicationStreamMessage> results)
        {
            _pending.Sort((left, right) => left.Start.CompareTo(right.Start));
            while (_pending.Count > 0)
            {
                PendingSegment segment = _pending[0];
                if (segment.Start > _nextSequence)
                    break;

                _pending.RemoveAt(0);
                _pendingBytes -= segment.Data.Length;
                if (segment.Start + segment.Data.Length <= _nextSequence)
                    continue;

                int skip = checked((int)(_nextSequence - segment.Start));
                byte[] data = skip == 0 ? segment.Data : segment.Data.AsSpan(skip).ToArray();
                results.Add(new TcpApplicationStreamMessage(
                    Connection,
                    TcpApplicationStreamMessageKind.Data,
                    segment.CaptureTimestamp,
                    _deliveredBytes,
                    data,
                    null)
                {
                    IpIdentification = segment.IpIdentification,
                });
                _nextSequence += data.Length;
                _deliveredBytes += data.Length;
            }
        }

        private void UpdateGap(DateTimeOffset nowValue)
        {
            // A gap exists when the earliest pending piece starts past the next expected byte, or
            // a FIN lies beyond it.
            bool hasGap = _pending.Count > 0 && _pending.Min(segment => segment.Start) > _nextSequence ||
                          _finSequence.HasValue && _finSequence.Value > _nextSequence;
            // Keeps the first time a gap was seen so the gap timeout measures its whole duration,
            // and clears it once the gap closes.
            GapStartedAt = hasGap ? GapStartedAt ?? nowValue : null;
        }

        private sealed record PendingSegment(
            long Start,
            byte[] Data,
            DateTimeOffset CaptureTimestamp,
            uint IpIdentification);
    }

    /// <summary>
    /// Version tells whether a queued expiry entry still matches the tombstone now stored under its
    /// key.
    /// </summary>
    private sealed record TerminalTombstone(
        TcpApplicationStreamConnection Connection,
        long TerminalSequence,
        DateTimeOffset ExpiresAt,
        long Version);

    /// <summary>
    /// Queue entries are never removed individually; stale ones are skipped by version or discarded
    /// when the queue is rebuilt.
    /// </summary>
    private readonly record struct TerminalTombstoneQueueEntry(StreamKey Key, long Version);

    private const long SequenceSpace = 1L << 32;
    private const long HalfSequenceSpace = SequenceSpace / 2;
    private readonly ILogger _logger;
    private readonly TcpStreamOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly Dictionary<StreamKey, StreamState> _streams = [];
    private readonly Dictionary<StreamKey, TerminalTombstone> _terminalTombstones = [];
    private readonly PriorityQueue<TerminalTombstoneQueueEntry, long> _terminalTombstoneExpirations = new();
    private readonly object _gate = new();
    /// <summary>
    /// Incremented before use, so the first stream's generation is 1.
    /// </summary>
    private long _nextGeneration;
    private long _nextTombstoneVersion;
    private bool _disposed;

    public TcpStreamReassembler(
        ILogger logger,
        TcpStreamOptions? options = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _options = options ?? new TcpStreamOptions();
        _timeProvider = timeProvider ?? TimeProvider.System;
        ValidateOptions(_options);
    }

    /// <summary>
    /// Returns the Data and Closed messages produced by one packet, in order; non-TCP packets and
    /// calls after Dispose produce none.
    /// </summary>
    public IReadOnlyList<TcpApplicationStreamMessage> ProcessPacket(IPPacket packet, DateTimeOffset captureTimestamp)
    {
        if (packet.PayloadPacket is not TcpPacket tcpPacket)
            return [];

        lock (_gate)
        {
            if (_disposed)
                return [];

            var results = new List<TcpApplicationStreamMessage>();
            var key = new StreamKey(
                packet.SourceAddress,
                tcpPacket.SourcePort,
                packet.DestinationAddress,
                tcpPacket.DestinationPort);
            // IPv6 packets have no identification field here and report 0.
            uint ipIdentification = packet is IPv4Packet ipv4Packet ? ipv4Packet.Id : 0U;
            // A missing payload is treated as empty.
            byte[] payload = tcpPacket.PayloadData ?? [];
            DateTimeOffset now = _timeProvider.GetUtcNow();
            _streams.TryGetValue(key, out StreamState? reusableStream);
            // A SYN repeating the sequence of the SYN that opened the current stream is a
            // retransmission and leaves that stream in place.
            bool retransmittedSyn = tcpPacket.Synchronize &&
                                     reusableStream is not null &&
                                     reusableStream.IsRetransmittedSyn(tcpPacket.SequenceNumber);
            if (tcpPacket.Synchronize && !retransmittedSyn)
            {
                // A new SYN starts a fresh connection, so this direction's tombstone is dropped.
                // The reverse direction is closed as reused unless this packet is the SYN-ACK
                // answering the reverse stream's SYN.
                _terminalTombstones.Remove(key);
                if (!tcpPacket.Acknowledgment ||
                    !ReverseStreamSynIsAcknowledged(key, tcpPacket.AcknowledgmentNumber))
                {
                    CloseReverseForConnectionReuse(key, captureTimestamp, results);
                }
            }
            else if (!tcpPacket.Synchronize &&
                     ShouldSuppressTombstonedPacket(key, tcpPacket.SequenceNumber, payload.Length, now))
            {
                // A RST still ends the reverse direction even when this direction is tombstoned.
                if (tcpPacket.Reset)
                    CloseReverseForReset(key, captureTimestamp, now, results);

                return results;
            }

            // A new SYN on a key that already has a stream closes the old stream as reused before
            // a new one is created below.
            if (tcpPacket.Synchronize && reusableStream is not null && !retransmittedSyn)
            {
                _streams.Remove(key);
                results.Add(reusableStream.Close(TcpApplicationStreamCloseReason.ConnectionReused, captureTimestamp));
            }

            if (!_streams.TryGetValue(key, out StreamState? stream))
            {
                // Only a SYN or a packet with data opens a stream; a bare ACK, FIN or RST without
                // one is not tracked.
                if (payload.Length == 0 && !tcpPacket.Synchronize)
                {
                    if (tcpPacket.Reset)
                        CloseReverseForReset(key, captureTimestamp, now, results);

                    return results;
                }
                // At capacity the packet is dropped, but a RST still closes the reverse direction.
                if (_streams.Count >= _options.MaximumStreams)
                {
                    _logger.LogWarning(
                        "TCP application stream rejected. Reason={Reason}, ActiveStreams={ActiveStreams}, MaximumStreams={MaximumStreams}",
                        "stream_capacity",
                        _streams.Count,
                        _options.MaximumStreams);
                    if (tcpPacket.Reset)
                        CloseReverseForReset(key, captureTimestamp, now, results);
                    return results;
                }
                // A SYN occupies one sequence number, so SYN seq 1000 expects its first data byte
                // at 1001. A stream picked up mid-connection starts at this packet's sequence, so
                // earlier bytes count as retransmissions.
                uint initialSequence = tcpPacket.SequenceNumber + (tcpPacket.Synchronize ? 1U : 0U);
                var connection = CreateConnection(key, Interlocked.Increment(ref _nextGeneration));
                stream = new StreamState(
                    connection,
                    initialSequence,
                    tcpPacket.Synchronize ? tcpPacket.SequenceNumber : null,
                    _timeProvider.GetUtcNow(),
                    captureTimestamp,
                    ipIdentification);
                _streams.Add(key, stream);
            }

            stream.Touch(now, captureTimestamp, ipIdentification);
            if (payload.Length > 0)
            {
                // Data carried on a SYN packet starts one past the SYN's sequence, matching the
                // initial sequence above.
                uint sequence = tcpPacket.SequenceNumber + (tcpPacket.Synchronize ? 1U : 0U);
                if (!stream.Append(sequence, payload, captureTimestamp, ipIdentification, now, _options, results))
                {
                    _streams.Remove(key);
                    results.Add(stream.Close(TcpApplicationStreamCloseReason.BufferLimit, captureTimestamp));
                    // A tombstone is left only when the packet also ends the connection; otherwise
                    // later data may open a new stream under the same key.
                    if (tcpPacket.Finished || tcpPacket.Reset)
                        AddTerminalTombstone(key, stream, now);

                    if (tcpPacket.Reset)
                        CloseReverseForReset(key, captureTimestamp, now, results);
                    LogStreamClosure(stream.Connection, TcpApplicationStreamCloseReason.BufferLimit);
                    return results;
                }
            }

            // Data on a RST packet is delivered by the Append call above before the Closed
            // message.
            if (tcpPacket.Reset)
            {
                _streams.Remove(key);
                results.Add(stream.Close(TcpApplicationStreamCloseReason.Reset, captureTimestamp));
                AddTerminalTombstone(key, stream, now);
                CloseReverseForReset(key, captureTimestamp, now, results);
                return results;
            }

            if (tcpPacket.Finished)
            {
                uint sequence = tcpPacket.SequenceNumber + (tcpPacket.Synchronize ? 1U : 0U);
                stream.MarkFin(sequence, payload.Length, now);
            }

            // Checked on every packet, since a later data packet can fill the last gap before an
            // already-seen FIN.
            if (stream.CanCloseForFin)
            {
                _streams.Remove(key);
                results.Add(stream.Close(TcpApplicationStreamCloseReason.Fin, captureTimestamp));
                AddTerminalTombstone(key, stream, now);
            }

            return results;
        }
    }

    /// <summary>
    /// Gap timeout is checked before idle timeout, so a stream that qualifies for both reports
    /// GapTimeout. Closed messages use the last capture timestamp because no packet triggers them.
    /// </summary>
    public IReadOnlyList<TcpApplicationStreamMessage> SweepExpired()
    {
        lock (_gate)
        {
            if (_disposed)
                return [];

            DateTimeOffset now = _timeProvider.GetUtcNow();
            RemoveExpiredTombstones(now);
            var results = new List<TcpApplicationStreamMessage>();
            // Iterates a copy because streams are removed during the loop.
            foreach (var (key, stream) in _streams.ToArray())
            {
                TcpApplicationStreamCloseReason? closeReason = null;
                if (stream.GapStartedAt.HasValue && now - stream.GapStartedAt.Value >= _options.GapTimeout)
                    closeReason = TcpApplicationStreamCloseReason.GapTimeout;
                else if (now - stream.LastSeenAt >= _options.IdleTimeout)
                    closeReason = TcpApplicationStreamCloseReason.IdleTimeout;

                if (closeReason.HasValue)
                {
                    _streams.Remove(key);
                    results.Add(stream.Close(closeReason.Value, stream.LastCaptureTimestamp));
                    LogStreamClosure(stream.Connection, closeReason.Value);
                }
            }

            return results;
        }
    }

    /// <summary>
    /// Closes every stream and drops all tombstones but leaves the object usable, unlike Dispose.
    /// </summary>
    public IReadOnlyList<TcpApplicationStreamMessage> Clear(TcpApplicationStreamCloseReason reason = TcpApplicationStreamCloseReason.Disposed)
    {
        lock (_gate)
        {
            var results = _streams.Values.Select(stream => stream.Close(reason, stream.LastCaptureTimestamp)).ToArray();
            _streams.Clear();
            _terminalTombstones.Clear();
            _terminalTombstoneExpirations.Clear();
            return results;
        }
    }

    /// <summary>
    /// Removes matching streams and tombstones silently, emitting no Closed messages.
    /// </summary>
    public void RemoveStreamsWhere(Func<TcpApplicationStreamConnection, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        lock (_gate)
        {
            foreach ((var key, StreamState stream) in _streams.ToArray())
            {
                if (predicate(stream.Connection))
                    _streams.Remove(key);
            }

            bool removedTombstones = false;
            foreach ((var key, TerminalTombstone tombstone) in _terminalTombstones.ToArray())
            {
                if (!predicate(tombstone.Connection))
                    continue;

                _terminalTombstones.Remove(key);
                removedTombstones = true;
            }

            // The queue is rebuilt so it holds no entries for the removed tombstones.
            if (removedTombstones)
                RebuildTerminalTombstoneQueue();
        }
    }

    /// <summary>
    /// Calling it again does nothing; afterwards ProcessPacket and SweepExpired return no messages.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            _streams.Clear();
            _terminalTombstones.Clear();
            _terminalTombstoneExpirations.Clear();
        }
    }

    private void LogStreamClosure(TcpApplicationStreamConnection connection, TcpApplicationStreamCloseReason reason)
    {
        _logger.LogWarning(
            "TCP application stream closed. Reason={Reason}, Generation={Generation}, SourcePort={SourcePort}, DestinationPort={DestinationPort}",
            reason,
            connection.Generation,
            connection.SourcePort,
            connection.DestinationPort);
    }

    private static TcpApplicationStreamConnection CreateConnection(StreamKey key, long generation) =>
        new(key.SourceAddress, key.SourcePort, key.DestinationAddress, key.DestinationPort, generation);

    private void CloseReverseForReset(
        StreamKey key,
        DateTimeOffset captureTimestamp,
        DateTimeOffset now,
        List<TcpApplicationStreamMessage> results)
    {
        var reverseKey = new StreamKey(
            key.DestinationAddress,
            key.DestinationPort,
            key.SourceAddress,
            key.SourcePort);
        // A key whose two ends have the same address and port is its own reverse, so it is
        // skipped.
        if (reverseKey == key || !_streams.Remove(reverseKey, out StreamState? reverse))
            return;

        results.Add(reverse.Close(TcpApplicationStreamCloseReason.Reset, captureTimestamp));
        AddTerminalTombstone(reverseKey, reverse, now);
    }

    private void CloseReverseForConnectionReuse(
        StreamKey key,
        DateTimeOffset captureTimestamp,
        List<TcpApplicationStreamMessage> results)
    {
        var reverseKey = new StreamKey(
            key.DestinationAddress,
            key.DestinationPort,
            key.SourceAddress,
            key.SourcePort);
        if (reverseKey == key)
            return;

        // The reverse tombstone is dropped too, so packets of the new connection in that direction
        // are not suppressed.
        _terminalTombstones.Remove(reverseKey);
        if (_streams.Remove(reverseKey, out StreamState? reverse))
            results.Add(reverse.Close(TcpApplicationStreamCloseReason.ConnectionReused, captureTimestamp));
    }

    private bool ReverseStreamSynIsAcknowledged(StreamKey key, uint acknowledgmentNumber)
    {
        var reverseKey = new StreamKey(
            key.DestinationAddress,
            key.DestinationPort,
            key.SourceAddress,
            key.SourcePort);
        return reverseKey != key &&
               _streams.TryGetValue(reverseKey, out StreamState? reverse) &&
               reverse.IsSynAcknowledged(acknowledgmentNumber);
    }

    /// <summary>
    /// Returns true when the packet belongs to a direction that recently ended. An expired
    /// tombstone is removed and suppresses nothing.
    /// </summary>
    private bool ShouldSuppressTombstonedPacket(StreamKey key, uint sequence, int payloadLength, DateTimeOffset now)
    {
        if (!_terminalTombstones.TryGetValue(key, out TerminalTombstone? tombstone))
            return false;

        if (tombstone.ExpiresAt <= now)
        {
            _terminalTombstones.Remove(key);
            return false;
        }

        // Bare ACKs and FINs after the end are dropped.
        if (payloadLength == 0)
            return true;

        // Payload starting at or before the terminal sequence is dropped; payload starting beyond
        // it removes the tombstone and is processed as new data.
        long expandedSequence = ExpandSequence(sequence, tombstone.TerminalSequence);
        if (expandedSequence <= tombstone.TerminalSequence)
            return true;

        _terminalTombstones.Remove(key);
        return false;
    }
    private void AddTerminalTombstone(StreamKey key, StreamState stream, DateTimeOffset now)
    {
        RemoveExpiredTombstones(now);
        DateTimeOffset expiresAt = now + _options.TerminalTombstoneTimeout;
        // Replacing an existing tombstone gives it a new version, which makes its older queue
        // entry stale.
        long version = ++_nextTombstoneVersion;
        _terminalTombstones[key] = new TerminalTombstone(
            stream.Connection,
            stream.TerminalSequence,
            expiresAt,
            version);
        _terminalTombstoneExpirations.Enqueue(new TerminalTombstoneQueueEntry(key, version), expiresAt.UtcTicks);
        // When over the cap, the tombstone with the earliest expiry goes first.
        while (_terminalTombstones.Count > _options.MaximumTerminalTombstones)
            EvictOldestTerminalTombstone();

        CompactTerminalTombstoneQueueIfNeeded();
    }

    /// <summary>
    /// Pops every entry due at or before now, removing the tombstone only if its version still
    /// matches.
    /// </summary>
    private void RemoveExpiredTombstones(DateTimeOffset now)
    {
        while (_terminalTombstoneExpirations.TryPeek(out TerminalTombstoneQueueEntry entry, out long expiresAtTicks))
        {
            if (expiresAtTicks > now.UtcTicks)
                break;

            _terminalTombstoneExpirations.Dequeue();
            if (_terminalTombstones.TryGetValue(entry.Key, out TerminalTombstone? tombstone) &&
                tombstone.Version == entry.Version)
            {
                _terminalTombstones.Remove(entry.Key);
            }
        }
    }

    private void EvictOldestTerminalTombstone()
    {
        // Discards stale entries until it finds a live tombstone, then removes that one only.
        while (_terminalTombstoneExpirations.TryDequeue(out TerminalTombstoneQueueEntry entry, out _))
        {
            if (!_terminalTombstones.TryGetValue(entry.Key, out TerminalTombstone? tombstone) ||
                tombstone.Version != entry.Version)
            {
                continue;
            }

            _terminalTombstones.Remove(entry.Key);
            return;
        }
    }

    private void CompactTerminalTombstoneQueueIfNeeded()
    {
        // Lets stale entries build up to twice the tombstone cap, with a floor of 16, before
        // rebuilding the queue from the live tombstones.
        long maximumQueuedEntries = Math.Max(16, (long)_options.MaximumTerminalTombstones * 2);
        if (_terminalTombstoneExpirations.Count > maximumQueuedEntries)
            RebuildTerminalTombstoneQueue();
    }

    private void RebuildTerminalTombstoneQueue()
    {
        _terminalTombstoneExpirations.Clear();
        foreach ((StreamKey key, TerminalTombstone tombstone) in _terminalTombstones)
        {
            _terminalTombstoneExpirations.Enqueue(
                new TerminalTombstoneQueueEntry(key, tombstone.Version),
                tombstone.ExpiresAt.UtcTicks);
        }
    }

    private static void ValidateOptions(TcpStreamOptions options)
    {
        // Every count limit must be at least 1 and every time span must be positive, otherwise
        // construction throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumStreams, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumPendingSegmentsPerStream, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumPendingBytesPerStream, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumTerminalTombstones, 1);
        if (options.GapTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options.GapTimeout));
        if (options.IdleTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options.IdleTimeout));
        if (options.CleanupInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options.CleanupInterval));
        if (options.TerminalTombstoneTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options.TerminalTombstoneTimeout));
    }

    /// <summary>
    /// Places a 32-bit sequence within half the sequence space of the 64-bit reference. Example:
    /// reference 0xFFFFFFF0, sequence 0x10 gives 0x10, which is more than half behind, so 2^32 is
    /// added to give 0x1_0000_0010, 32 bytes ahead.
    /// </summary>
    private static long ExpandSequence(uint sequence, long reference)
    {
        long expanded = (reference & ~(SequenceSpace - 1)) | sequence;
        if (expanded - reference > HalfSequenceSpace)
            expanded -= SequenceSpace;
        else if (reference - expanded > HalfSequenceSpace)
            expanded += SequenceSpace;

        return expanded;
    }
}
