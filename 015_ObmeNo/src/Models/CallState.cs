/*
 * Holds per-call state for streaming call messages over a WebSocket connection. This includes
 * buffering before the connection opens and replaying buffered RTP after a handoff. Messages wait
 * in PreConnectionQueue and the two replay fallback queues. FlushLiveFallback drains those queues
 * in order, and AcknowledgeReplayedFrame removes queued RTP that a replay has already delivered.
 * Replay identities map each participant role to a participant and dialog id; they are recorded or
 * pinned before replay and read back by ResolveReplayIdentity, which throws once a mapping is
 * missing or has conflicted. Interlocked fields track the queued message count, a one-time log
 * flag and a takeover flag.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using SolleVia.Persist;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;

namespace ObmeNo.Models;

/// <summary>
/// Derives from IOException, so handlers that catch I/O errors also catch a replay that cannot
/// attribute frames to a participant.
/// </summary>
internal sealed class ReplayIdentityUnavailableException : IOException
{
    internal ReplayIdentityUnavailableException()
        : base("Buffered RTP has no stable participant identity for replay.")
    {
    }
}

public class CallState
{
    private CallWebSocketConnection? _connection;
    private long _queuedMessageCount;
    private int _firstActiveSendLogged;
    private int _takeoverInProgress;
    private readonly CancellationTokenSource _recoveryCts = new();
    /// <summary>
    /// Keeps the first identity seen for each role. A later conflicting identity sets
    /// ReplayIdentityChanged instead of overwriting it, and ResolveReplayIdentity reads this map
    /// while holding ReplayGate.
    /// </summary>
    private readonly Dictionary<BufferedParticipantRole, (string ParticipantId, string DialogId)> _replayIdentities = new();

    internal string? CaptureOwnerId;
    internal volatile bool ReplayActive;
    internal volatile bool RecoveryPending;
    internal volatile bool ReplayUnavailable;
    internal volatile bool ReadinessProtocolEnabled;
    internal volatile bool ReplayHandoffCommitted;
    internal volatile bool DeliveryStopped;
    internal bool EmptyRtpReported;
    internal Task<bool>? ReadinessVerification;
    internal bool EndAfterDrainStarted;
    internal Task? ReplayPumpTask { get; set; }
    internal object ReplayGate { get; } = new();
    internal object ReadinessVerificationGate { get; } = new();
    internal Queue<RTPMessage> ReplayFallbackQueue { get; } = new();
    internal Queue<MessageBase> ReplayFallbackPrefixQueue { get; } = new();
    internal volatile bool ReplayIdentityChanged;
    internal CallWebSocketConnection? ReplayConnection;

    /// <summary>
    /// Sends in a fixed order: prefix messages, then fallback RTP, then pre-connection messages. It
    /// returns the total sent; for example, 1 prefix, 3 RTP and 2 queued messages give 6. The
    /// queued counter is not changed here.
    /// </summary>
    internal int FlushLiveFallback(Action<MessageBase> send)
    {
        var delivered = 0;
        while (ReplayFallbackPrefixQueue.TryDequeue(out var message))
        {
            send(message);
            delivered++;
        }

        while (ReplayFallbackQueue.TryDequeue(out var rtp))
        {
            send(rtp);
            delivered++;
        }

        while (PreConnectionQueue.TryDequeue(out var queued))
        {
            send(queued);
            delivered++;
        }

        return delivered;
    }

    internal void AcknowledgeReplayedFrame(BufferedFrame frame)
    {
        // Only the queue heads are checked. A frame that matches the head of the prefix queue
        // removes it and decrements the count; otherwise the head of the RTP fallback queue is
        // tried. A frame that matches neither head leaves both queues unchanged.
        if (ReplayFallbackPrefixQueue.TryPeek(out var prefixMessage) && Matches(prefixMessage, frame))
        {
            ReplayFallbackPrefixQueue.Dequeue();
            DecrementQueuedCount();
            return;
        }
        if (!ReplayFallbackQueue.TryPeek(out var message) || !Matches(message, frame))
        {
            return;
        }

        ReplayFallbackQueue.Dequeue();
        DecrementQueuedCount();
    }

    /// <summary>
    /// A message matches only when all of these hold: it is RTP, its participant and dialog equal
    /// the identity recorded for the frame's role, and its encoding, sequence, timestamp and
    /// payload bytes agree with the frame. A role with no recorded identity never matches.
    /// </summary>
    private bool Matches(MessageBase message, BufferedFrame frame)
    {
        if (message is not RTPMessage rtp ||
            !_replayIdentities.TryGetValue(frame.Role, out var identity) ||
            !string.Equals(rtp.ParticipantId, identity.ParticipantId, StringComparison.Ordinal) ||
            !string.Equals(rtp.DialogId, identity.DialogId, StringComparison.Ordinal) ||
            !string.Equals(rtp.Encoding, frame.Encoding, StringComparison.Ordinal) ||
            rtp.Sequence != frame.Sequence ||
            rtp.Timestamp != frame.RtpTimestamp)
        {
            return false;
        }

        return rtp.Data.AsSpan().SequenceEqual(frame.Payload);
    }

    internal void RecordReplayIdentity(
        BufferedParticipantRole role,
        RTPMessage message)
    {
        // Recording the same ids again just rewrites the same value. Different ids set the
        // conflict flag and keep the first mapping.
        if (_replayIdentities.TryGetValue(role, out var existing) &&
            (!string.Equals(existing.ParticipantId, message.ParticipantId, StringComparison.Ordinal) ||
             !string.Equals(existing.DialogId, message.DialogId, StringComparison.Ordinal)))
        {
            ReplayIdentityChanged = true;
            return;
        }

        _replayIdentities[role] = (message.ParticipantId, message.DialogId);
    }

    internal bool PinPreConnectionReplayIdentities(
        string callerParticipantId,
        string callTakerParticipantId,
        string callerDialogId,
        string callTakerDialogId)
    {
        // Pinning is allowed only while no connection is set; after that it returns false and
        // changes nothing.
        if (Connection is not null)
        {
            return false;
        }

        // Buffered RTP from any third dialog means the two-party mapping cannot cover everything,
        // so the conflict flag is set and nothing is rewritten. Non-RTP messages are ignored.
        if (PreConnectionQueue.OfType<RTPMessage>().Any(message =>
                !string.Equals(message.DialogId, callerDialogId, StringComparison.Ordinal) &&
                !string.Equals(message.DialogId, callTakerDialogId, StringComparison.Ordinal)))
        {
            ReplayIdentityChanged = true;
            return false;
        }

        // Rewrites participant ids in place, so buffered frames carry the same pinned ids that
        // Matches compares against.
        foreach (var message in PreConnectionQueue)
        {
            if (message is RTPMessage rtp)
            {
                if (string.Equals(rtp.DialogId, callerDialogId, StringComparison.Ordinal))
                {
                    rtp.ParticipantId = callerParticipantId;
                }
                else if (string.Equals(rtp.DialogId, callTakerDialogId, StringComparison.Ordinal))
                {
                    rtp.ParticipantId = callTakerParticipantId;
                }
            }
        }
        _replayIdentities[BufferedParticipantRole.Caller] = (callerParticipantId, callerDialogId);
        _replayIdentities[BufferedParticipantRole.CallTaker] = (callTakerParticipantId, callTakerDialogId);
        // Pinning replaces both mappings and clears any earlier conflict flag.
        ReplayIdentityChanged = false;
        return true;
    }

    internal (string ParticipantId, string DialogId) ResolveReplayIdentity(BufferedParticipantRole role)
    {
        lock (ReplayGate)
        {
            // Replay must never invent identity: an absent or contradictory mapping throws.
            if (ReplayIdentityChanged ||
                !_replayIdentities.TryGetValue(role, out var identity))
            {
                throw new ReplayIdentityUnavailableException();
            }

            return identity;
        }
    }


    public CallWebSocketConnection? Connection
    {
        get => _connection;
        set => _connection = value;
    }

    /// <summary>
    /// Internal ref accessor used for APIs that require a type-of-ref for the connection field
    /// (e.g. Interlocked.CompareExchange, Volatile.Write, Interlocked.Exchange with ref).
    /// </summary>
    internal ref CallWebSocketConnection? GetConnectionRef() => ref _connection;

    /// <summary>
    /// Interlocked.Read gives an atomic 64-bit read, even on 32-bit platforms.
    /// </summary>
    public long QueuedMessageCount => Interlocked.Read(ref _queuedMessageCount);

    public bool CaptureComplete { get; set; }
    public string? CallId { get; set; }
    public string? SolleViaCallId { get; set; }
    /// <summary>
    /// The initial and maximum count are both 1, so the semaphore acts as an async mutex around
    /// connection lifecycle changes.
    /// </summary>
    public SemaphoreSlim ConnectionLifecycleLock { get; } = new(1, 1);
    public ConcurrentQueue<MessageBase> PreConnectionQueue { get; } = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the source.
    /// </summary>
    public TaskCompletionSource<bool> OpenTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The internal setter lets a new, uncompleted source replace one that has already completed.
    /// </summary>
    public TaskCompletionSource<bool> DrainedTcs { get; internal set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public long IncrementQueuedCount() => Interlocked.Increment(ref _queuedMessageCount);
    public long DecrementQueuedCount() => Interlocked.Decrement(ref _queuedMessageCount);
    public void AddToQueuedCount(long value) => Interlocked.Add(ref _queuedMessageCount, value);
    /// <summary>
    /// Exchange sets the count to zero atomically, whatever concurrent increments are in progress.
    /// </summary>
    public void ResetQueuedCount() => Interlocked.Exchange(ref _queuedMessageCount, 0);

    /// <summary>
    /// Method-based accessor for one-time first-active-send log.
    /// Uses explicit interlocked call to atomically transition 0 → 1 and return whether this caller won the race.
    /// </summary>
    public bool TryMarkFirstActiveSendLogged()
    {
        var original = Interlocked.Exchange(ref _firstActiveSendLogged, 1);
        return original == 0;
    }

    public bool TryBeginTakeover()
    {
        // Only the caller that moves the flag from 0 to 1 gets true. Other callers get false until
        // EndTakeover resets the flag.
        var original = Interlocked.CompareExchange(ref _takeoverInProgress, 1, 0);
        return original == 0;
    }

    public void EndTakeover()
    {
        Interlocked.Exchange(ref _takeoverInProgress, 0);
    }

    public CancellationToken RecoveryCancellationToken => _recoveryCts.Token;

    /// <summary>
    /// Cancels the token that RecoveryCancellationToken hands out; calling this again has no
    /// further effect.
    /// </summary>
    public void CancelRecovery()
    {
        try
        {
            _recoveryCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // already being cleaned up
        }
    }

    /// <summary>
    /// A compare-and-swap loop that raises a negative count to zero without losing concurrent
    /// updates. For example: it reads -2, another thread changes the count to -1, the swap fails,
    /// and the retry with -1 succeeds.
    /// </summary>
    public void ClampQueuedCountToZero()
    {
        var current = Interlocked.Read(ref _queuedMessageCount);
        while (current < 0)
        {
            var original = Interlocked.CompareExchange(ref _queuedMessageCount, 0, current);
            if (original == current)
            {
                break;
            }
            // If a concurrent update made the value non-negative, the loop ends and leaves that
            // value as it is.
            current = original;
        }
    }
}
