/*
 * Replays a recovery buffer session's frames as RTP batch messages through a caller-supplied send
 * delegate. RunAsync first drains the prefix frames, flushing and pausing through the delay
 * delegate after each group of replayFramesPerInterval frames. It then streams tail frames and
 * flushes each one at once. AppendAsync checks each frame, resolves its participant and dialog
 * ids, and flushes the shared BatchBuilder before adding a frame that would break the frame-count,
 * byte or identity limits. After each send, the frameSent callback gets every source frame of that
 * batch, and the session's degraded reason is checked before each frame and once more at the end.
 */
using System.IO;
using SolleVia.Persist;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Models.Realtime.Messages;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Thrown for a frame with an empty or oversized payload or with no usable participant or dialog
/// id; because it derives from IOException, handlers for IOException also catch it.
/// </summary>
internal sealed class ReplayFrameInvalidException : IOException
{
    internal ReplayFrameInvalidException(string message) : base(message)
    {
    }
}

internal sealed class SipyReplayBatchPump
{
    private readonly TimeSpan _replayInterval;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<BufferedParticipantRole, (string ParticipantId, string DialogId)> _resolveParticipant;
    private readonly Func<RTPBatchMessage, CancellationToken, Task> _sendBatch;
    /// <summary>
    /// The batch limits are only checked when RunAsync starts, so a bad value passes the
    /// constructor and fails on the first run.
    /// </summary>
    private readonly int _maxBatchFrames;
    private readonly int _maxBatchPayloadBytes;
    /// <summary>
    /// Paces only prefix replay; tail frames are sent without any delay.
    /// </summary>
    private readonly int _replayFramesPerInterval;
    private readonly Action<BufferedFrame>? _frameSent;

    public SipyReplayBatchPump(
        Func<BufferedParticipantRole, (string ParticipantId, string DialogId)> resolveParticipant,
        Func<RTPBatchMessage, CancellationToken, Task> sendBatch,
        int maxBatchFrames = 40,
        int maxBatchPayloadBytes = 8192,
        int replayFramesPerInterval = 100,
        TimeSpan? replayInterval = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<BufferedFrame>? frameSent = null)
    {
        _resolveParticipant = resolveParticipant;
        _sendBatch = sendBatch;
        _maxBatchFrames = maxBatchFrames;
        _maxBatchPayloadBytes = maxBatchPayloadBytes;
        _replayFramesPerInterval = replayFramesPerInterval;
        // With this default and 100 frames per interval, prefix replay sends at most about 1000
        // frames per second, not counting send time.
        _replayInterval = replayInterval ?? TimeSpan.FromMilliseconds(100);
        // Task.Delay(TimeSpan, CancellationToken) is used unless a delay function is supplied.
        _delay = delay ?? Task.Delay;
        _frameSent = frameSent;
    }

    internal async Task RunAsync(
        RecoveryBufferSession session,
        CancellationToken cancellationToken)
    {
        // The 8192-byte payload cap matches the default and sets the BatchBuilder buffer size.
        ArgumentOutOfRangeException.ThrowIfLessThan(_maxBatchFrames, 1, "maxBatchFrames");
        ArgumentOutOfRangeException.ThrowIfGreaterThan(_maxBatchPayloadBytes, 8192, "maxBatchPayloadBytes");
        ArgumentOutOfRangeException.ThrowIfLessThan(_maxBatchPayloadBytes, 1, "maxBatchPayloadBytes");
        ArgumentOutOfRangeException.ThrowIfLessThan(_replayFramesPerInterval, 1, "replayFramesPerInterval");

        var batch = new BatchBuilder(_maxBatchPayloadBytes);
        // Counts prefix frames since the last pause and is reset after each flush and delay.
        var framesInInterval = 0;
        foreach (var frame in session.PrefixFrames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDegraded(session);
            await AppendAsync(batch, frame, cancellationToken).ConfigureAwait(false);
            framesInInterval++;
            // With 250 prefix frames and 100 per interval, pauses follow frames 100 and 200, and
            // the last 50 go out at the flush after the loop with no pause.
            if (framesInInterval < _replayFramesPerInterval)
            {
                continue;
            }

            // Flushing before the delay makes the pause space actual sends; AppendAsync may
            // already have sent smaller batches within this interval.
            await FlushAsync(batch, cancellationToken).ConfigureAwait(false);
            await _delay(_replayInterval, cancellationToken).ConfigureAwait(false);
            framesInInterval = 0;
        }

        // Sends leftover prefix frames so they are not held back while the tail stream is awaited.
        await FlushAsync(batch, cancellationToken).ConfigureAwait(false);

        await foreach (var frame in session.TailFrames(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDegraded(session);
            await AppendAsync(batch, frame, cancellationToken).ConfigureAwait(false);
            // Flushing after every append means tail batches hold a single frame and go out as
            // soon as each frame arrives.
            await FlushAsync(batch, cancellationToken).ConfigureAwait(false);
        }

        // If the recorder degraded at the same instant the tail stream stopped yielding,
        // still surface an error rather than reporting a partially replayed recovery.
        ThrowIfDegraded(session);
    }

    /// <summary>
    /// Throws a plain IOException, not ReplayFrameInvalidException, so a degraded recorder can be
    /// told apart from a bad frame.
    /// </summary>
    private static void ThrowIfDegraded(RecoveryBufferSession session)
    {
        var reason = session.DegradedReason;
        if (reason is not null)
        {
            throw new IOException($"Recovery audio tail is incomplete: {reason}");
        }
    }

    private async Task AppendAsync(
        BatchBuilder batch,
        BufferedFrame frame,
        CancellationToken cancellationToken)
    {
        // A frame larger than the batch limit could never fit in any batch, and empty payloads are
        // refused as well.
        if (frame.Payload.Length == 0 || frame.Payload.Length > _maxBatchPayloadBytes)
        {
            throw new ReplayFrameInvalidException(
                "A buffered RTP frame exceeds the replay batch limit.");
        }

        var (participantId, dialogId) = _resolveParticipant(frame.Role);
        // A missing id stops the whole replay instead of skipping the frame.
        if (string.IsNullOrWhiteSpace(participantId) || string.IsNullOrWhiteSpace(dialogId))
        {
            throw new ReplayFrameInvalidException(
                "A buffered RTP participant has no stable WebSocket identity.");
        }

        // With default limits, a batch already holding 8000 bytes is sent before a 320-byte frame
        // is added, because 8320 > 8192. It is also sent at 40 frames or when the ordinal
        // participant or dialog id changes.
        if (batch.Count > 0
            && (batch.Count >= _maxBatchFrames
                || batch.PayloadLength + frame.Payload.Length > _maxBatchPayloadBytes
                || !string.Equals(batch.ParticipantId, participantId, StringComparison.Ordinal)
                || !string.Equals(batch.DialogId, dialogId, StringComparison.Ordinal)))
        {
            await FlushAsync(batch, cancellationToken).ConfigureAwait(false);
        }

        // After the check above, the frame always fits in the buffer, since the batch is either
        // empty or its total stays within the limit.
        batch.Append(frame, participantId, dialogId);
    }

    private async Task FlushAsync(BatchBuilder batch, CancellationToken cancellationToken)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // TakeMessage resets the builder before sending, so if _sendBatch throws, those frames are
        // gone from the builder and frameSent never sees them.
        var (message, sourceFrames) = batch.TakeMessage();
        await _sendBatch(message, cancellationToken).ConfigureAwait(false);
        // Runs only after the send completes, once per frame, in append order.
        foreach (var frame in sourceFrames)
        {
            _frameSent?.Invoke(frame);
        }
    }

    private sealed class BatchBuilder
    {
        /// <summary>
        /// A fixed buffer the size of the payload limit, reused across batches; each frame's bytes
        /// are written right after the previous ones at PayloadLength.
        /// </summary>
        private readonly byte[] _payload;
        private readonly List<RTPBatchFrame> _frames = [];
        private readonly List<BufferedFrame> _sourceFrames = [];

        public BatchBuilder(int maxPayloadBytes)
        {
            _payload = new byte[maxPayloadBytes];
        }

        internal string? ParticipantId { get; private set; }

        internal string? DialogId { get; private set; }

        internal int PayloadLength { get; private set; }

        internal int Count => _frames.Count;

        internal void Append(BufferedFrame frame, string participantId, string dialogId)
        {
            // Keeps the first frame's ids; AppendAsync flushes on any mismatch, so every frame in
            // a batch shares them.
            ParticipantId ??= participantId;
            DialogId ??= dialogId;
            frame.Payload.CopyTo(_payload.AsSpan(PayloadLength));
            PayloadLength += frame.Payload.Length;
            // Replay keeps the stored sequence.
            _frames.Add(new RTPBatchFrame
            {
                Sequence = frame.Sequence,
                Timestamp = frame.RtpTimestamp,
                Encoding = frame.Encoding,
                PayloadLength = frame.Payload.Length
            });
            _sourceFrames.Add(frame);
        }

        internal (RTPBatchMessage Message, BufferedFrame[] Frames) TakeMessage()
        {
            var message = new RTPBatchMessage
            {
                ParticipantId = ParticipantId!,
                DialogId = DialogId!,
                Payload = _payload.AsSpan(0, PayloadLength).ToArray()
            };
            message.Frames.AddRange(_frames);
            var frames = _sourceFrames.ToArray();
            _frames.Clear();
            _sourceFrames.Clear();
            ParticipantId = null;
            DialogId = null;
            PayloadLength = 0;
            return (message, frames);
        }
    }
}
