/*
 * Reassembles each TCP connection's bytes into AMI blocks. For each connection it keeps a framer,
 * the next expected stream offset and the last activity time. Process trims bytes already seen,
 * resets the framer on a gap and passes the remaining bytes to the framer. A terminal message
 * drops the state and adds the connection to a bounded retired set, so later data for it is
 * ignored. SweepExpired removes idle streams without retiring them. The class itself has no
 * locking.
 */
using SolleVia.Sipy.Core.TCP;

namespace SolleVia.Viper;

internal sealed class ViperConsoleFeedStreamProcessor(
    ViperConsoleFeedOptions options,
    TimeProvider? timeProvider = null,
    int maximumRetiredStreams = 8_192
)
{
    private ViperConsoleFeedOptions _options = options;
    private readonly Dictionary<TcpApplicationStreamConnection, StreamState> _streams = [];
    private readonly HashSet<TcpApplicationStreamConnection> _retiredStreams = [];
    private readonly Queue<TcpApplicationStreamConnection> _retiredStreamOrder = [];
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly TimeSpan _idleTimeout = TimeSpan.FromSeconds(
        options.StreamIdleTimeoutSeconds
    );
    /// <summary>
    /// A non-positive limit throws when the instance is created.
    /// </summary>
    private readonly int _maximumRetiredStreams =
        maximumRetiredStreams > 0
            ? maximumRetiredStreams
            : throw new ArgumentOutOfRangeException(nameof(maximumRetiredStreams));

    internal int StreamCount => _streams.Count;

    internal int RetiredStreamCount => _retiredStreams.Count;

    public ViperFeedStreamBatch Process(TcpApplicationStreamMessage message)
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        if (message.IsTerminal)
        {
            _streams.Remove(message.Connection);
            RetireStream(message.Connection);
            return ViperFeedStreamBatch.Empty;
        }
        // Data for a retired connection is discarded until RetireStream evicts that connection
        // from the set.
        if (message.Data.IsEmpty || _retiredStreams.Contains(message.Connection))
        {
            return ViperFeedStreamBatch.Empty;
        }
        List<string>? errors = null;
        if (!_streams.TryGetValue(message.Connection, out StreamState? state))
        {
            // Capacity is checked only for new connections. A refused message stores nothing, so
            // the next message on that connection tries again.
            if (_streams.Count >= _options.MaximumStreams)
            {
                return new ViperFeedStreamBatch([], ["stream_capacity"]);
            }
            state = new StreamState(new ViperAmiBlockFramer(_options.MaximumBlockBytes), now)
            {
                NextOffset = message.StreamOffset,
            };
            _streams.Add(message.Connection, state);
        }
        ReadOnlySpan<byte> data = message.Data.Span;
        // Example: with NextOffset 100, a 30-byte message at offset 90 overlaps by 10, so its last
        // 20 bytes are framed and NextOffset becomes 120. The int cast holds because the overlap
        // is below data.Length.
        if (message.StreamOffset < state.NextOffset)
        {
            long overlap = state.NextOffset - message.StreamOffset;
            state.LastActivity = now;
            if (overlap >= data.Length)
            {
                return ViperFeedStreamBatch.Empty;
            }
            data = data[(int)overlap..];
        }
        else if (message.StreamOffset > state.NextOffset)
        {
            // The framer is reset before resuming at the later offset, and the gap is reported.
            state.Framer.Reset();
            state.NextOffset = message.StreamOffset;
            (errors ??= []).Add("unexpected_stream_offset");
        }
        // checked makes an offset overflow throw instead of wrapping.
        state.NextOffset = checked(state.NextOffset + data.Length);
        state.LastActivity = now;
        ViperAmiFrameBatch framed = state.Framer.Append(data, message.CaptureTimestamp);
        if (framed.Errors.Count > 0)
        {
            (errors ??= []).AddRange(framed.Errors);
        }
        return new ViperFeedStreamBatch(framed.Blocks, errors ?? []);
    }

    public int SweepExpired()
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // Any stream idle for the timeout is dropped, whether or not it holds a half-built block.
        var expired = _streams
            .Where(pair =>
                now - pair.Value.LastActivity >= _idleTimeout
            )
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var key in expired)
        {
            _streams.Remove(key);
        }
        return expired.Length;
    }

    private void RetireStream(TcpApplicationStreamConnection connection)
    {
        if (!_retiredStreams.Add(connection))
        {
            return;
        }
        _retiredStreamOrder.Enqueue(connection);
        // FIFO bound: once the set exceeds the limit, the oldest retired connections leave it, and
        // their later data starts a new stream.
        while (_retiredStreams.Count > _maximumRetiredStreams)
        {
            _retiredStreams.Remove(_retiredStreamOrder.Dequeue());
        }
    }

    private sealed class StreamState(ViperAmiBlockFramer framer, DateTimeOffset lastActivity)
    {
        public ViperAmiBlockFramer Framer { get; } = framer;
        public long NextOffset { get; set; }
        public DateTimeOffset LastActivity { get; set; } = lastActivity;
    }
}

internal sealed record ViperFeedStreamBatch(
    IReadOnlyList<ViperAmiBlockBytes> Blocks,
    IReadOnlyList<string> Errors
)
{
    public static ViperFeedStreamBatch Empty { get; } =
        new([], Array.Empty<string>());
}
