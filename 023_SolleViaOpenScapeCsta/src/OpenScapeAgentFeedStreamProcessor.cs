/*
 * Feeds each TCP connection's bytes into its own agent-feed frame decoder and returns the decoded
 * batch, keyed by connection in a dictionary. An expected next offset per stream lets bytes that
 * were already seen be trimmed, while a gap makes the decoder resynchronize and the batch carries
 * an offset error. A terminal message drops the stream's state and records the connection in a
 * bounded retired set, so later data for it is ignored. SweepExpired removes idle streams that are
 * stuck mid-record or resynchronizing.
 */
using SolleVia.Sipy.Core.TCP;

namespace SolleVia.OpenScape.Csta;

internal sealed class OpenScapeAgentFeedStreamProcessor
{
    private OpenScapeCstaProcessorOptions _options;
    /// <summary>
    /// Per-connection decoder, next expected absolute offset and last activity time.
    /// </summary>
    private readonly Dictionary<TcpApplicationStreamConnection, StreamState> _streams;
    private readonly HashSet<TcpApplicationStreamConnection> _retiredStreams;
    /// <summary>
    /// Holds retired connections in insertion order so the oldest is evicted first once the set
    /// exceeds its bound.
    /// </summary>
    private readonly Queue<TcpApplicationStreamConnection> _retiredStreamOrder;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _idleTimeout;
    private readonly int _maximumRetiredStreams;

    public OpenScapeAgentFeedStreamProcessor(
        OpenScapeCstaProcessorOptions options,
        TimeProvider? timeProvider = null,
        int maximumRetiredStreams = 8_192)
    {
        _options = options;
        _streams = [];
        _retiredStreams = [];
        _retiredStreamOrder = [];
        _timeProvider = timeProvider ?? TimeProvider.System;
        _idleTimeout = TimeSpan.FromSeconds(_options.StreamIdleTimeoutSeconds);
        // Checked after the other fields are assigned; zero or negative throws.
        if (maximumRetiredStreams <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRetiredStreams));
        }

        _maximumRetiredStreams = maximumRetiredStreams;
    }

    public OpenScapeAgentFeedFrameBatch Process(TcpApplicationStreamMessage message)
    {
        var now = _timeProvider.GetUtcNow();
        if (message.IsTerminal)
        {
            _streams.Remove(message.Connection);
            RetireStream(message.Connection);
            return new OpenScapeAgentFeedFrameBatch([], null, 0, false, null);
        }

        // Empty payloads and retired connections return an empty batch without creating state.
        if (message.Data.IsEmpty || _retiredStreams.Contains(message.Connection))
        {
            return new OpenScapeAgentFeedFrameBatch([], null, 0, false, null);
        }

        string? offsetError = null;
        if (!_streams.TryGetValue(message.Connection, out var state))
        {
            // A new connection beyond MaximumCalls gets an error code and no state, so a later
            // message retries admission.
            if (_streams.Count >= _options.MaximumCalls)
            {
                return new OpenScapeAgentFeedFrameBatch([], "agent_feed_stream_capacity", 0, false, null);
            }

            state = new StreamState(new OpenScapeAgentFeedFrameDecoder(
                _options.MaximumRecordBytes,
                _options.MaximumBufferedBytesPerStream), now);
            _streams.Add(message.Connection, state);
            // A first message at a nonzero offset starts mid-stream, so the decoder resynchronizes
            // and the error is reported.
            state.Decoder.BeginResynchronization(message.StreamOffset != 0);
            if (message.StreamOffset != 0)
            {
                offsetError = "agent_feed_unexpected_stream_offset";
            }

            state.NextOffset = message.StreamOffset;
        }

        var data = message.Data.Span;
        // Overlap example: NextOffset 100, message at 90 with 30 bytes gives skip 10, and bytes
        // 100 to 119 are decoded; with only 10 bytes everything is a duplicate and the batch is
        // empty.
        if (message.StreamOffset < state.NextOffset)
        {
            var skip = state.NextOffset - message.StreamOffset;
            state.LastActivity = now;
            if (skip >= data.Length)
            {
                return new OpenScapeAgentFeedFrameBatch([], null, 0, false, null);
            }

            data = data[(int)skip..];
        }
        else if (message.StreamOffset > state.NextOffset)
        {
            // Gap: the missing bytes cannot be framed, so the decoder resynchronizes and the
            // offset jumps ahead.
            state.Decoder.BeginResynchronization(true);
            state.NextOffset = message.StreamOffset;
            offsetError = "agent_feed_unexpected_stream_offset";
        }

        // checked throws OverflowException instead of wrapping the long offset.
        state.NextOffset = checked(state.NextOffset + data.Length);
        state.LastActivity = now;
        var result = state.Decoder.Append(data, message.CaptureTimestamp);
        // The offset error becomes the primary Error, and any decoder error moves to the front of
        // AdditionalErrors.
        if (offsetError is not null)
        {
            return result with
            {
                Error = offsetError,
                AdditionalErrors = result.Error is null
                    ? result.AdditionalErrors
                    : [result.Error, .. result.AdditionalErrors ?? []]
            };
        }

        return result;
    }

    public int SweepExpired()
    {
        var now = _timeProvider.GetUtcNow();
        // Streams sitting at a record boundary never expire; expired ones are not retired, so new
        // data recreates them.
        var expired = _streams.Where(pair =>
            (pair.Value.Decoder.HasPartialRecord || pair.Value.Decoder.IsResynchronizing) &&
            now - pair.Value.LastActivity >= _idleTimeout)
            .ToArray();
        foreach (var (connection, _) in expired)
        {
            _streams.Remove(connection);
        }

        return expired.Length;
    }

    internal int StreamCount => _streams.Count;
    internal int RetiredStreamCount => _retiredStreams.Count;

    private void RetireStream(TcpApplicationStreamConnection connection)
    {
        // Add returns false for a repeat, so each connection is queued once; with a maximum of 2,
        // retiring A, B, C evicts A, whose data is then accepted again.
        if (!_retiredStreams.Add(connection))
        {
            return;
        }

        _retiredStreamOrder.Enqueue(connection);
        while (_retiredStreams.Count > _maximumRetiredStreams)
        {
            _retiredStreams.Remove(_retiredStreamOrder.Dequeue());
        }
    }

    private sealed class StreamState(
        OpenScapeAgentFeedFrameDecoder decoder,
        DateTimeOffset lastActivity)
    {
        public OpenScapeAgentFeedFrameDecoder Decoder { get; } = decoder;
        public long NextOffset { get; set; }
        public DateTimeOffset LastActivity { get; set; } = lastActivity;
    }
}
