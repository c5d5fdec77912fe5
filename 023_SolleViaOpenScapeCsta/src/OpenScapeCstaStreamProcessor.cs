using System.Linq;
using SolleVia.Sipy.Core.TCP;


namespace SolleVia.OpenScape.Csta;


/// <summary>
/// Delimits, correlates, and parses a bounded Siemens CSTA stream population.
/// </summary>
internal sealed class OpenScapeCstaStreamProcessor
{
    #region << Fields >>

    /// <summary>
    /// Stored once at construction; the idle timeout below is derived from it and is not
    /// recomputed.
    /// </summary>
    private OpenScapeCstaProcessorOptions _options;
    private readonly Dictionary<TcpApplicationStreamConnection, StreamState> _streams;
    private readonly Dictionary<AssociationEndpoints, AssociationState> _associations;
    private readonly Dictionary<TcpApplicationStreamConnection, RetiredStreamState> _retiredStreams;
    private readonly Queue<RetiredStreamOrderEntry> _retiredStreamOrder;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _idleTimeout;
    private readonly int _maximumRetiredStreams;
    private long _nextAssociationGeneration;
    private long _nextRetiredStreamRevision;

    #endregion

    #region << Instantiation/Destruction >>

    public OpenScapeCstaStreamProcessor(
        OpenScapeCstaProcessorOptions options,
        TimeProvider? timeProvider = null,
        int maximumRetiredStreams = 8192)
    {
        _options = options;
        _streams = new();
        _associations = new();
        _retiredStreams = new();
        _retiredStreamOrder = new();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // This one timeout governs three things: faulting stalled partial records, retiring
        // associations that have a closed side, and expiring tombstones.
        _idleTimeout = TimeSpan.FromSeconds(_options.StreamIdleTimeoutSeconds);

        // Checked after the other fields are assigned. A zero or negative cap would prevent any
        // tombstone from surviving a retirement.
        if (maximumRetiredStreams <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRetiredStreams));
        }

        _maximumRetiredStreams = maximumRetiredStreams;
    }

    #endregion

    #region << Methods >>

    /// <summary>
    /// Returns an empty batch for ignored input. An UnexpectedStreamOffset error is reported only
    /// when a stream first faults; later payloads on a faulted stream report none.
    /// </summary>
    public OpenScapeCstaFrameBatch Process(TcpApplicationStreamMessage message)
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();

        if (message.IsTerminal)
        {
            return ProcessTerminal(message, now);
        }

        // Once a stream has been closed, its tombstone drops later bytes for
        // the same connection until the tombstone is pruned.
        if (message.Data.IsEmpty || _retiredStreams.ContainsKey(message.Connection))
        {
            return new(
                Array.Empty<OpenScapeCstaRecord>(),
                null,
                null);
        }

        List<OpenScapeCstaAssociationScope>? replacedAssociations = null;
        bool createdStream = false;
        // A first payload for an unknown four-tuple opens a stream. It joins the association for
        // the same endpoint pair only if that direction is still free there.
        if (!_streams.TryGetValue(message.Connection, out StreamState? state))
        {
            AssociationEndpoints endpoints = Normalize(message.Connection);
            if (_associations.TryGetValue(endpoints, out AssociationState? association) &&
                association.Connections.Any(connection =>
                    HasSameDirection(connection, message.Connection)))
            {
                // A new stream in a direction the active association already
                // holds replaces that association: retire it and start a new
                // generation for the same endpoints.
                replacedAssociations = [association.Scope];
                RetireAssociation(association, now);
                association = CreateAssociation(endpoints, now);
            }
            else if (association is null)
            {
                association = CreateAssociation(endpoints, now);
            }

            // The stream expects its next payload at the offset just seen, so a zero-offset first
            // payload is decoded below.
            state = new(
                new(_options.MaximumRecordBytes, _options.MaximumBufferedBytesPerStream),
                association,
                message.StreamOffset,
                now);
            _streams.Add(message.Connection, state);
            association.Connections.Add(message.Connection);
            createdStream = true;
        }

        // Setting NextOffset past this payload keeps it consistent with the faulted branch that
        // handles the stream's later payloads.
        if (createdStream && message.StreamOffset != 0)
        {
            // Gateway capture ordering is not guaranteed at the beginning of a
            // stream. A non-zero first offset lacks enough TCP evidence that
            // it may be delayed prefix data or malformed reuse of an ephemeral
            // four-tuple. Seal the position instead of attempting to admit it.
            state.Decoder.Fault();
            state.NextOffset = checked(message.StreamOffset + message.Data.Length);
            return new(
                Array.Empty<OpenScapeCstaRecord>(),
                OpenScapeCstaFrameError.UnexpectedStreamOffset,
                replacedAssociations);
        }

        // NextOffset and activity still advance, so the stream counts as live for the idle sweep.
        // A faulted decoder holds no partial record, so it is not timed out again.
        if (state.Decoder.IsFaulted)
        {
            // A corruption sealed by a transport gap remains visibly gapped
            // when a later payload arrives.
            state.NextOffset = checked(message.StreamOffset + message.Data.Length);
            state.LastActivity = now;
            state.Association.LastActivity = now;
            return new(
                Array.Empty<OpenScapeCstaRecord>(),
                null,
                null);
        }

        // Example: with NextOffset 100, a payload at 100 is accepted, but one at 90 or 140 faults
        // the stream even if the bytes overlap data already seen.
        if (message.StreamOffset != state.NextOffset)
        {
            // Loss, unsupported overlap, and offset jumps make the suffix
            // unsafe. Seal only this TCP stream; its peer direction remains
            // independently parseable up to its own faulted point.
            state.Decoder.Fault();
            state.LastActivity = now;
            state.Association.LastActivity = now;
            return new(
                Array.Empty<OpenScapeCstaRecord>(),
                OpenScapeCstaFrameError.UnexpectedStreamOffset,
                replacedAssociations);
        }

        // The offset advances before decoding, so a decoder error on this payload does not stall
        // later in-order data. Example: 100 plus 40 bytes gives 140.
        state.NextOffset = checked(state.NextOffset + message.Data.Length);
        state.LastActivity = now;
        state.Association.LastActivity = now;
        OpenScapeCstaFrameBatch batch = state.Decoder.Append(
            message.Data.Span,
            message.CaptureTimestamp,
            message.Connection,
            state.Association.Scope);

        // Scopes replaced while opening this stream are reported on the decoded batch rather than
        // being lost.
        return replacedAssociations is null
            ? batch
            : batch with { ClosedAssociations = replacedAssociations };
    }

    public OpenScapeCstaStreamSweepResult SweepExpired()
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        int timedOut = 0;

        // Only a stream holding an incomplete record can time out. IdleExpired keeps each stream
        // from being counted twice.
        foreach (StreamState state in _streams.Values)
        {
            if (!state.IdleExpired &&
                state.Decoder.HasPartialRecord &&
                now - state.LastActivity >= _idleTimeout)
            {
                state.IdleExpired = true;
                state.Decoder.Fault();
                timedOut++;
            }
        }

        // Materialized first because RetireAssociation removes entries from _associations during
        // the loop. Associations with no closed side are never retired by idleness here.
        AssociationState[] expired = _associations.Values
            .Where(association =>
                association.ClosedConnections.Count > 0 &&
                now - association.LastActivity >= _idleTimeout)
            .ToArray();
        foreach (AssociationState association in expired)
        {
            RetireAssociation(association, now);
        }

        // Expired tombstones are pruned on every sweep, not only when streams retire.
        PruneRetiredStreams(now);
        return new(
            timedOut,
            [.. expired.Select(association => association.Scope)]);
    }

    private OpenScapeCstaFrameBatch ProcessTerminal(
        TcpApplicationStreamMessage message,
        DateTimeOffset now)
    {
        TcpApplicationStreamConnection connection = message.Connection;
        // A terminal for a tombstoned or unknown connection is ignored, so a repeated close has no
        // effect.
        if (_retiredStreams.ContainsKey(connection) ||
            !_streams.TryGetValue(connection, out StreamState? state))
        {
            return new(
                Array.Empty<OpenScapeCstaRecord>(),
                null,
                null);
        }

        AssociationState association = state.Association;
        // The stream is removed before it is tombstoned, so a terminal and a later payload for the
        // same four-tuple both hit the tombstone path.
        _streams.Remove(connection);
        association.ClosedConnections.Add(connection);
        association.LastActivity = now;
        RetireStream(connection, now);

        // A peer reset or unresolved stream loss is not a clean shutdown and
        // retires the whole association at once.
        bool connectionLost = message.CloseReason is
            TcpApplicationStreamCloseReason.Reset or
            TcpApplicationStreamCloseReason.GapTimeout;

        // A clean close retires the association only once both directions of
        // a two-stream association have closed; otherwise the idle sweep
        // retires it later.
        if (!connectionLost &&
            (association.Connections.Count < 2 ||
             association.ClosedConnections.Count < association.Connections.Count))
        {
            return new(
                Array.Empty<OpenScapeCstaRecord>(),
                null,
                null);
        }

        RetireAssociation(association, now);
        return new(Array.Empty<OpenScapeCstaRecord>(), null, [association.Scope]);
    }

    private AssociationState CreateAssociation(
        AssociationEndpoints endpoints,
        DateTimeOffset now)
    {
        AssociationState result = new(
            new(endpoints.First, endpoints.Second, checked(++_nextAssociationGeneration)),
            now);
        _associations.Add(endpoints, result);
        return result;
    }

    private void RetireAssociation(AssociationState association, DateTimeOffset now)
    {
        // The key is rebuilt from the scope's endpoints. They came from the normalized pair at
        // creation, so they match the dictionary key.
        _ = _associations.Remove(new(
            association.Scope.FirstEndpoint,
            association.Scope.SecondEndpoint));

        // Connections that were already closed are tombstoned again here, which gives them a new
        // revision and leaves their older queue entries stale.
        foreach (TcpApplicationStreamConnection streamConnection in association.Connections)
        {
            _ = _streams.Remove(streamConnection);
            RetireStream(streamConnection, now);
        }
    }

    private void RetireStream(
        TcpApplicationStreamConnection connection,
        DateTimeOffset now)
    {
        // Tombstones are the authority for connection identity. The FIFO queue
        // is only an eviction index and may therefore retain invalid entries
        // after an exact 4-tuple is retired again or is reclaimed.
        _retiredStreams[connection] = new(now, checked(++_nextRetiredStreamRevision));
        _retiredStreamOrder.Enqueue(
            new RetiredStreamOrderEntry(connection, _retiredStreams[connection].Revision));
        // Age-based pruning runs first. The count cap then evicts the oldest current tombstones
        // only if the table is still over the limit.
        PruneRetiredStreams(now);

        // Example: with a cap of 8192, adding the 8193rd live tombstone evicts exactly the oldest
        // valid one.
        while (_retiredStreams.Count > _maximumRetiredStreams &&
            TryDequeueCurrentRetiredStream(out RetiredStreamOrderEntry entry))
        {
            _retiredStreams.Remove(entry.Connection);
        }
    }

    private void PruneRetiredStreams(DateTimeOffset now)
    {
        // Entries are enqueued in retirement-time order, so the first current entry younger than
        // the timeout ends the scan.
        while (_retiredStreamOrder.TryPeek(out RetiredStreamOrderEntry entry))
        {
            // Missing or revision-mismatched entries belong to replaced or evicted tombstones and
            // are simply discarded.
            if (!_retiredStreams.TryGetValue(entry.Connection, out RetiredStreamState state) ||
                state.Revision != entry.Revision)
            {
                _retiredStreamOrder.Dequeue();
                continue;
            }

            if (now - state.RetiredAt < _idleTimeout)
            {
                break;
            }

            _retiredStreamOrder.Dequeue();
            _retiredStreams.Remove(entry.Connection);
        }
    }

    private bool TryDequeueCurrentRetiredStream(out RetiredStreamOrderEntry entry)
    {
        // Stale entries are dropped as they are passed, so each queue entry is dequeued at most
        // once overall.
        while (_retiredStreamOrder.TryDequeue(out entry))
        {
            if (_retiredStreams.TryGetValue(entry.Connection, out RetiredStreamState state) &&
                state.Revision == entry.Revision)
            {
                return true;
            }
        }

        entry = default;
        return false;
    }

    /// <summary>
    /// Compares direction only. A reverse-direction connection between the same endpoints does not
    /// match.
    /// </summary>
    private static bool HasSameDirection(
        TcpApplicationStreamConnection left,
        TcpApplicationStreamConnection right)
    {
        return left.SourceAddress.Equals(right.SourceAddress) &&
            left.SourcePort == right.SourcePort &&
            left.DestinationAddress.Equals(right.DestinationAddress) &&
            left.DestinationPort == right.DestinationPort;
    }

    /// <summary>
    /// Both directions of one connection map to the same key, so client-to-server and
    /// server-to-client streams share an association.
    /// </summary>
    private static AssociationEndpoints Normalize(TcpApplicationStreamConnection connection)
    {
        OpenScapeCstaEndpoint source = new(
            connection.SourceAddress,
            connection.SourcePort);
        OpenScapeCstaEndpoint destination = new(
            connection.DestinationAddress,
            connection.DestinationPort);

        return Compare(source, destination) <= 0
            ? new(source, destination)
            : new(destination, source);
    }

    private static int Compare(
        OpenScapeCstaEndpoint left,
        OpenScapeCstaEndpoint right)
    {
        // This is an ordinal comparison of the address text, not a numeric one. It only needs to
        // be a stable total order so that both directions normalize alike.
        int address = StringComparer.Ordinal.Compare(
            left.Address.ToString(),
            right.Address.ToString());

        return address != 0 ? address : left.Port.CompareTo(right.Port);
    }

    #endregion

    #region << Properties >>

    public int StreamCount => _streams.Count;

    public int AssociationCount => _associations.Count;

    public int RetiredStreamCount => _retiredStreams.Count;

    #endregion

    #region << Nested Types >>

    /// <summary>
    /// Deliberately bidirectional pair identity.
    /// </summary>
    /// <param name="First">First normalized endpoint.</param>
    /// <param name="Second">Second normalized endpoint.</param>
    private readonly record struct AssociationEndpoints(
        OpenScapeCstaEndpoint First,
        OpenScapeCstaEndpoint Second);

    private sealed class AssociationState
    {
        public AssociationState(
            OpenScapeCstaAssociationScope scope,
            DateTimeOffset lastActivity)
        {
            Scope = scope;
            Connections = new();
            ClosedConnections = new();
            LastActivity = lastActivity;
        }

        public OpenScapeCstaAssociationScope Scope { get; }
        /// <summary>
        /// Every stream ever added to this association, closed ones included. Closed streams are
        /// also in ClosedConnections.
        /// </summary>
        public HashSet<TcpApplicationStreamConnection> Connections { get; }
        public HashSet<TcpApplicationStreamConnection> ClosedConnections { get; }
        public DateTimeOffset LastActivity { get; set; }
    }

    private sealed class StreamState
    {
        public StreamState(
            OpenScapeCstaFrameDecoder decoder,
            AssociationState association,
            long nextOffset,
            DateTimeOffset lastActivity)
        {
            Decoder = decoder;
            Association = association;
            NextOffset = nextOffset;
            LastActivity = lastActivity;
        }

        public OpenScapeCstaFrameDecoder Decoder { get; }
        public AssociationState Association { get; }
        public long NextOffset { get; set; }
        public DateTimeOffset LastActivity { get; set; }
        public bool IdleExpired { get; set; }
    }

    /// <summary>
    /// Time belonging to one completed stream object.
    /// </summary>
    /// <param name="RetiredAt">Time the stream object completed.</param>
    /// <param name="Revision">Unique tombstone revision.</param>
    private readonly record struct RetiredStreamState(
        DateTimeOffset RetiredAt,
        long Revision);

    /// <summary>
    /// Eviction-order entry whose tombstone may have been replaced by a later
    /// retirement of the same TCP connection identity. The revision allows stale
    /// queue entries to be skipped in constant time.
    /// </summary>
    /// <param name="Connection">Identity of the completed stream object.</param>
    /// <param name="Revision">Tombstone revision used for validation.</param>
    private readonly record struct RetiredStreamOrderEntry(
        TcpApplicationStreamConnection Connection,
        long Revision);

    #endregion
}
