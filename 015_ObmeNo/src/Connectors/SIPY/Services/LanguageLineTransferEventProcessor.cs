/*
 * Turns telephone-event RTP packets from the agent side of a call into transfer-attempt
 * notifications. A hookflash opens an attempt with a fresh id and an expiry time. Each later DTMF
 * digit is added to that attempt and sent on with a rising sequence number and all digits
 * collected so far. TryProcess filters packets and runs them through a per-capture detector, while
 * ProcessLogicalEvent accepts events that are already decoded; both choose the agent side with
 * IsAgentRole. Three dictionaries, keyed by capture id without regard to case, hold the detector,
 * the current attempt and a per-call gate with a Closed flag. All event handling for a call runs
 * under that gate, and a call's state is dropped once its session ends or RemoveCall or Clear
 * runs.
 */
using System.Collections.Concurrent;
using System.Text;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;
using ObmeNo.Models.Realtime;
using SipyCore = SolleVia.Sipy.Core;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed class LanguageLineTransferEventProcessor
{
    /// <summary>
    /// A digit observed at or after the hookflash time plus this lifetime ends the attempt instead
    /// of extending it.
    /// </summary>
    internal static readonly TimeSpan DefaultAttemptLifetime = TimeSpan.FromSeconds(20);
    private readonly ILanguageLineTransferNotificationSink _sink;
    private readonly ILogger _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Defaults to a new GUID string per attempt; the value becomes TransferAttemptId in every
    /// notification of that attempt.
    /// </summary>
    private readonly Func<string> _attemptIdFactory;
    private readonly TimeSpan _attemptLifetime;
    /// <summary>
    /// The detector carries packet state between the packets of one call, so each capture keeps its
    /// own.
    /// </summary>
    private readonly ConcurrentDictionary<string, RtpTelephoneEventDetector> _detectors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most one live attempt per capture; a new hookflash overwrites it.
    /// </summary>
    private readonly ConcurrentDictionary<string, AttemptState> _attempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gives each call a lock object and a Closed flag, so detection, attempt changes and teardown
    /// for one call never interleave.
    /// </summary>
    private readonly ConcurrentDictionary<string, CallProcessingState> _callProcessingStates = new(StringComparer.OrdinalIgnoreCase);

    public LanguageLineTransferEventProcessor(
        ILanguageLineTransferNotificationSink sink,
        ILogger logger,
        TimeProvider? timeProvider = null,
        Func<string>? attemptIdFactory = null,
        TimeSpan? attemptLifetime = null)
    {
        _sink = sink;
        _logger = logger.ForContext<LanguageLineTransferEventProcessor>();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _attemptIdFactory = attemptIdFactory ?? (() => Guid.NewGuid().ToString());
        _attemptLifetime = attemptLifetime ?? DefaultAttemptLifetime;
        // A zero or negative lifetime would put every digit at or after ExpiresAt, so it is
        // rejected.
        if (_attemptLifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(attemptLifetime));
    }

    /// <summary>
    /// Returns false only when the packet is not a negotiated telephone-event payload, so the
    /// caller can treat it as something else. Every other path returns true, including packets
    /// ignored because they come from the non-agent side or from a closed call.
    /// </summary>
    public bool TryProcess(
        SipyCallSession session,
        SipyCore.SIP.SIPParticipant participant,
        ParticipantRole role,
        SipyCore.RTP.RTPPacket packet)
    {
        // A packet without a parsed header gives a null payload type and is reported as not
        // handled.
        var payloadType = packet.Packet?.Header is { } header
            ? (byte)header.PayloadType
            : (byte?)null;
        var telephoneEvents = participant.TelephoneEventNegotiation;
        if (!payloadType.HasValue || !telephoneEvents.SupportsPayloadType(payloadType.Value))
            return false;

        // Events from the non-agent side are consumed without creating any per-call state.
        if (!IsAgentRole(session, role))
            return true;

        // The state is fetched outside the lock; if two threads race, GetOrAdd keeps a single
        // instance and both lock the same gate.
        var processingState = _callProcessingStates.GetOrAdd(
            session.CaptureId,
            static _ => new CallProcessingState());

        lock (processingState.Gate)
        {
            // Checked under the gate, so a concurrent RemoveCall or session end either runs before
            // this event or waits until it is finished.
            if (StopProcessingIfClosedOrEnded(session, processingState))
                return true;

            var detector = _detectors.GetOrAdd(
                session.CaptureId,
                static _ => new RtpTelephoneEventDetector());
            // Most packets produce no logical event; only when TryObserve returns one does
            // processing continue.
            if (!detector.TryObserve(packet, telephoneEvents, out var telephoneEvent) || telephoneEvent is null)
                return true;

            ProcessLogicalEventCore(session, telephoneEvent);
        }

        return true;
    }

    /// <summary>
    /// Applies the same role filter and closing check as TryProcess but skips payload filtering and
    /// the detector, for events that were decoded elsewhere.
    /// </summary>
    internal void ProcessLogicalEvent(
        SipyCallSession session,
        ParticipantRole role,
        SipyCore.RTP.RtpTelephoneEvent telephoneEvent)
    {
        if (!IsAgentRole(session, role))
            return;

        var processingState = _callProcessingStates.GetOrAdd(
            session.CaptureId,
            static _ => new CallProcessingState());
        lock (processingState.Gate)
        {
            if (!StopProcessingIfClosedOrEnded(session, processingState))
                ProcessLogicalEventCore(session, telephoneEvent);
        }
    }

    /// <summary>
    /// Returns true when processing must stop. While the session is live it just reports Closed.
    /// Once SIP or the session has ended, it marks the state closed and drops all three entries.
    /// The pair-based removal deletes the state only if the id still maps to this same instance.
    /// </summary>
    private bool StopProcessingIfClosedOrEnded(
        SipyCallSession session,
        CallProcessingState processingState)
    {
        if (!session.SipEnded && !session.SessionEnded)
            return processingState.Closed;

        processingState.Closed = true;
        _attempts.TryRemove(session.CaptureId, out _);
        _detectors.TryRemove(session.CaptureId, out _);
        _callProcessingStates.TryRemove(
            new KeyValuePair<string, CallProcessingState>(session.CaptureId, processingState));
        return true;
    }

    /// <summary>
    /// A hookflash starts a new attempt and a DTMF digit extends the current one; any other event
    /// is ignored.
    /// </summary>
    private void ProcessLogicalEventCore(
        SipyCallSession session,
        SipyCore.RTP.RtpTelephoneEvent telephoneEvent)
    {
        var observedAt = _timeProvider.GetUtcNow();
        if (telephoneEvent.IsHookFlash)
        {
            StartAttempt(session, observedAt);
            return;
        }

        if (telephoneEvent.TryGetDtmfCharacter(out var digit))
            AppendDigit(session.CaptureId, digit, observedAt);
    }

    /// <summary>
    /// When the routing position matches exactly one side, that side is the agent. Example: routing
    /// id 7, caller 7, call taker 9 gives Caller. Otherwise, including when both or neither side
    /// match, the call taker is the agent if it has a position. Failing that, the caller is the
    /// agent if it has one, and with no positions at all neither role qualifies.
    /// </summary>
    private static bool IsAgentRole(SipyCallSession session, ParticipantRole role)
    {
        var routingPosition = session.RoutingPosition;
        if (routingPosition is not null)
        {
            var callerIsRouting = session.CallerPosition?.Id == routingPosition.Id;
            var callTakerIsRouting = session.CallTakerPosition?.Id == routingPosition.Id;
            if (callerIsRouting != callTakerIsRouting)
                return role == (callerIsRouting ? ParticipantRole.Caller : ParticipantRole.CallTaker);
        }

        if (session.CallTakerPosition is null)
            return session.CallerPosition is not null && role == ParticipantRole.Caller;

        return role == ParticipantRole.CallTaker;
    }

    /// <summary>
    /// With a known state, teardown happens under its gate so an event already in progress
    /// completes first; without one, only the attempt and detector are dropped.
    /// </summary>
    public void RemoveCall(string captureId)
    {
        if (_callProcessingStates.TryGetValue(captureId, out var processingState))
        {
            lock (processingState.Gate)
            {
                processingState.Closed = true;
                _attempts.TryRemove(captureId, out _);
                _detectors.TryRemove(captureId, out _);
                _callProcessingStates.TryRemove(
                    new KeyValuePair<string, CallProcessingState>(captureId, processingState));
            }
        }
        else
        {
            _attempts.TryRemove(captureId, out _);
            _detectors.TryRemove(captureId, out _);
        }
    }

    /// <summary>
    /// Each state is closed under its gate before the maps are emptied. A thread that already
    /// fetched a state then finds Closed set and stops, while later packets start with fresh state.
    /// </summary>
    public void Clear()
    {
        foreach (var processingState in _callProcessingStates.Values)
        {
            lock (processingState.Gate)
            {
                processingState.Closed = true;
            }
        }

        _callProcessingStates.Clear();
        _attempts.Clear();
        _detectors.Clear();
    }

    /// <summary>
    /// A hookflash is ignored until the platform call exists and a position can be resolved,
    /// preferring routing, then call taker, then caller. The first notification carries neither
    /// Sequence nor Digits.
    /// </summary>
    private void StartAttempt(SipyCallSession session, DateTimeOffset observedAt)
    {
        if (!session.PlatformCallCreated)
        {
            _logger.CallDebug(session.CallId, "Ignoring hookflash before the Assist call is active");
            return;
        }

        var position = session.RoutingPosition ?? session.CallTakerPosition ?? session.CallerPosition;
        if (position is null)
        {
            _logger.CallDebug(session.CallId, "Ignoring hookflash because the active call has no resolved position");
            return;
        }

        var state = new AttemptState(
            _attemptIdFactory(),
            session.SolleViaCallId,
            position.Id,
            observedAt + _attemptLifetime);
        // Overwriting discards any digits still held by an earlier attempt on the same capture.
        _attempts[session.CaptureId] = state;
        _sink.TryEnqueue(new LanguageLineTransferAttemptNotification
        {
            TransferAttemptId = state.TransferAttemptId,
            CallId = state.CallId,
            PositionId = state.PositionId,
            ObservedAt = observedAt.UtcDateTime
        });
    }

    /// <summary>
    /// Digits arriving with no attempt are dropped. An expired attempt is removed, and its late
    /// digit is dropped. Each accepted digit yields a notification holding the full string: for "4"
    /// then "2" the sink gets sequence 1 with "4", then sequence 2 with "42".
    /// </summary>
    private void AppendDigit(string captureId, char digit, DateTimeOffset observedAt)
    {
        if (!_attempts.TryGetValue(captureId, out var state))
            return;

        LanguageLineTransferAttemptNotification? notification = null;
        lock (state.Gate)
        {
            if (observedAt >= state.ExpiresAt)
            {
                _attempts.TryRemove(new KeyValuePair<string, AttemptState>(captureId, state));
                return;
            }

            state.Digits.Append(digit);
            state.Sequence++;
            notification = new LanguageLineTransferAttemptNotification
            {
                TransferAttemptId = state.TransferAttemptId,
                CallId = state.CallId,
                PositionId = state.PositionId,
                Sequence = state.Sequence,
                ObservedAt = observedAt.UtcDateTime,
                Digits = state.Digits.ToString()
            };
        }

        // Sent after the attempt lock is released, so the sink call does not hold the attempt's
        // gate.
        _sink.TryEnqueue(notification);
    }

    /// <summary>
    /// Identity and expiry are fixed at creation; Digits and Sequence change only under Gate, and
    /// Sequence is 0 until the first digit makes it 1.
    /// </summary>
    private sealed class AttemptState(
        string transferAttemptId,
        string callId,
        long positionId,
        DateTimeOffset expiresAt)
    {
        public object Gate { get; } = new();
        public string TransferAttemptId { get; } = transferAttemptId;
        public string CallId { get; } = callId;
        public long PositionId { get; } = positionId;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public StringBuilder Digits { get; } = new();
        public int Sequence { get; set; }
    }

    /// <summary>
    /// Closed only ever goes from false to true, and it is always set while Gate is held.
    /// </summary>
    private sealed class CallProcessingState
    {
        public object Gate { get; } = new();
        public bool Closed { get; set; }
    }
}
