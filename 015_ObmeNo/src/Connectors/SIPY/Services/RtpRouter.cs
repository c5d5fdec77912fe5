/*
 * Takes RTP media from two entry points, wire packets from SIP participants and frames from direct
 * SIPREC routes, and sends both down one path. Each frame may first be written best-effort to an
 * optional audio buffer sink, and is then either held in a per-call bounded buffer until a route
 * target exists or delivered through the websocket manager; radio positions with a local recorder
 * get raw payloads instead. Per-capture state lives in concurrent dictionaries keyed by capture
 * id: pending buffers guarded by each entry's Gate lock, admitted position ids, log-dedupe keys
 * and per-role statistics. Session bridge events and the Notify methods flush, retire or reset
 * that state; when auto flush is off, a matching position must be admitted before anything is
 * delivered. StopBufferedAudioAsync stops sink writes and completes once in-flight writes have
 * drained.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.SipyStorage;
using SolleVia.Persist;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Routes RTP packets between SIP participants and recorders.
/// </summary>
public class RtpRouter : IDisposable, IDirectSipRecRtpRouter
{
    /// <summary>
    /// Per-stream capacity of the initial-media buffer when the caller does not pass one; the
    /// constructor clamps any value below 1 up to 1.
    /// </summary>
    internal const int DefaultMaxBufferedFramesPerStream = 256;
    /// <summary>
    /// Cap on distinct stream keys buffered for one call; frames for a stream beyond it are logged
    /// once and dropped in BufferMediaFrame.
    /// </summary>
    internal const int MaxBufferedStreamsPerCall = 2;
    /// <summary>
    /// Wire packets use one fixed buffer key per role, so every caller-side wire packet shares one
    /// buffered stream whatever its participant.
    /// </summary>
    private const string WireCallerStreamKey = "wire:caller";
    private const string WireCallTakerStreamKey = "wire:call-taker";

    private readonly Serilog.ILogger _logger;
    private readonly SipyWebSocketManager _webSocketManager;
    private readonly LocalAudioRecorder? _localAudioRecorder;
    private readonly IAudioBufferSink? _audioBufferSink;
    private readonly IAssistSessionBridge? _sessionBridge;
    private readonly IAssistLineTypeRefinementSource? _lineTypeRefinementSource;
    private readonly IPlatformCallStartFailureSource? _platformCallStartFailureSource;
    private readonly bool _autoFlushOnBackendCallCreated;
    private readonly bool _requiresPositionAdmission;
    private readonly int _maxBufferedFramesPerStream;
    /// <summary>
    /// Capture id to the position id admitted for it; HasRouteTarget requires a match with the
    /// session's current position when admission is required.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _admittedPositions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Statistics keyed by the "captureId:Role" string that GetStats and ClearStats build.
    /// </summary>
    private readonly ConcurrentDictionary<string, RtpStats> _stats = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Struct-keyed index onto the same RtpStats objects held in _stats, so a per-packet update
    /// builds the string key only on a cache miss.
    /// </summary>
    private readonly ConcurrentDictionary<RtpStatsKey, RtpStats> _directStatsCache = new();
    /// <summary>
    /// Keys "route:captureId:Role" so the verbose first-packet message is written once per capture
    /// and role.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _firstPacketLogged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One pending entry per capture id; it holds buffered frames and the call identity it is bound
    /// to, and its Gate lock serialises routing, flushing and lifecycle changes for that capture.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingCallMedia> _pendingMedia = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dedupe keys so each buffering, drop or failure message is logged once per capture, stream
    /// and reason; ClearStats and the lifecycle handlers remove them so a later occurrence logs
    /// again.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _bufferDiagnosticsLogged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static RTP payload type names; any other type is named by GetCodecName from its numeric
    /// range.
    /// </summary>
    private readonly Dictionary<int, string> _codecMap = new() { {0,"G711U"},{8,"G711A"},{9,"G722"},{18,"G729"},{101,"telephone-event"} };
    /// <summary>
    /// Completed when writes are stopped and the in-flight count reaches zero; continuations run
    /// asynchronously so an awaiting caller is not resumed inside a packet's finally block.
    /// </summary>
    private readonly TaskCompletionSource _bufferWritesDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stamped on every frame that reaches capture, before any drop decision, and read by
    /// LastMediaAt.
    /// </summary>
    private LastMediaClock _lastMedia;
    /// <summary>
    /// The three ints below are flags and a counter touched only through Volatile and Interlocked,
    /// since packets, events and shutdown arrive on different threads.
    /// </summary>
    private int _disposed;
    private int _bufferWritesStopped;
    private int _bufferWritesInFlight;

    /// <summary>
    /// Sums the buffered counts of every pending entry at the moment of the call, without taking
    /// the entries' locks.
    /// </summary>
    internal int BufferedFrameCount => _pendingMedia.Values.Sum(static state => state.Count);
    internal int MaxBufferedFramesPerStream => _maxBufferedFramesPerStream;
    internal int DirectStatsCacheCount => _directStatsCache.Count;

    /// <summary>
    /// Wires the router to the session bridge; which events it subscribes to depends on the sink
    /// type and the auto-flush flag, and Dispose unsubscribes under the same conditions.
    /// </summary>
    public RtpRouter(Serilog.ILogger logger, SipyWebSocketManager webSocketManager, LocalAudioRecorder? localAudioRecorder = null, IAudioBufferSink? audioBufferSink = null, IAssistSessionBridge? sessionBridge = null, int maxBufferedFramesPerStream = DefaultMaxBufferedFramesPerStream, bool autoFlushOnBackendCallCreated = true)
    {
        _logger = logger.ForContext<RtpRouter>();
        _webSocketManager = webSocketManager;
        _localAudioRecorder = localAudioRecorder;
        _audioBufferSink = audioBufferSink;
        _sessionBridge = sessionBridge;
        _autoFlushOnBackendCallCreated = autoFlushOnBackendCallCreated;
        // Admission mode is exactly the case where the backend-created event does not flush
        // automatically; delivery then waits for NotifyPositionReady or NotifyBackendCallReady.
        _requiresPositionAdmission = !autoFlushOnBackendCallCreated;
        // A capacity of 0 or less becomes 1, so every buffer can hold at least one frame.
        _maxBufferedFramesPerStream = Math.Max(1, maxBufferedFramesPerStream);
        if (_sessionBridge != null)
        {
            // Without auto flush this event is ignored, and buffered frames leave only through the
            // Notify methods or the next routed frame.
            if (_autoFlushOnBackendCallCreated)
                _sessionBridge.BackendCallCreated += OnBackendCallCreated;
            _sessionBridge.CallEnded += OnCallEnded;
        }
        // Line-type refinements are recorded only when the sink is a RecoveryAudioBuffer and the
        // bridge also raises refinement events.
        if (_audioBufferSink is RecoveryAudioBuffer
            && sessionBridge is IAssistLineTypeRefinementSource lineTypeRefinementSource)
        {
            _lineTypeRefinementSource = lineTypeRefinementSource;
            _lineTypeRefinementSource.LineTypeRefined += OnLineTypeRefined;
        }
        // Platform start failures matter only in admission mode, where they discard buffered media
        // and revoke the admitted position.
        if (_requiresPositionAdmission
            && sessionBridge is IPlatformCallStartFailureSource platformCallStartFailureSource)
        {
            _platformCallStartFailureSource = platformCallStartFailureSource;
            _platformCallStartFailureSource.PlatformCallStartFailed += OnPlatformCallStartFailed;
        }
    }

    /// <summary>
    /// Entry point for wire media; all exceptions from routing are logged against the call and not
    /// rethrown.
    /// </summary>
    public void RouteRtpPacket(
        SipyCallSession session,
        SIPParticipant participant,
        ParticipantRole role,
        RTPPacket rtpPacket,
        RTPStreamMatchDirection? direction)
    {
        // A disposed router, a missing session or a missing packet drops the packet silently.
        if (Volatile.Read(ref _disposed) != 0 || session == null || rtpPacket == null)
            return;
        // Only source-matched streams (what the participant sends) are routed; a null direction is treated as routable.
        if (direction.HasValue && direction.Value != RTPStreamMatchDirection.Source)
            return;
        // Payload type 101, which the codec map names telephone-event, is dropped before capture,
        // so it is neither persisted, buffered nor counted as media time.
        if (rtpPacket.Packet.Header.PayloadType == 101)
            return;

        // The participant id serves as both the published stream id and the fallback participant
        // id for delivery.
        var participantId = participant.ParticipantId.ToString();
        try
        {
            // Any role other than Caller goes under the call-taker stream key.
            RouteMediaFrame(session, new RoutedMediaFrame(
                role == ParticipantRole.Caller
                    ? WireCallerStreamKey
                    : WireCallTakerStreamKey,
                participantId,
                participantId,
                role,
                GetCodecName(rtpPacket.Packet.Header.PayloadType),
                rtpPacket.Packet.Header.SequenceNumber,
                rtpPacket.Packet.Header.Timestamp,
                rtpPacket.Packet.Payload,
                IsDirectSipRec: false));
        }
        catch (Exception ex)
        {
            _logger.CallError(session.CallId, ex, "Error routing RTP packet");
        }
    }

    /// <summary>
    /// The interface method forwards to the internal one so tests and this assembly can call it
    /// directly.
    /// </summary>
    void IDirectSipRecRtpRouter.RouteDirectMediaFrame(
        DirectSipRecRouteDescriptor route,
        SipRecMediaFrame frame)
        => RouteDirectMediaFrame(route, frame);

    /// <summary>
    /// Entry point for direct SIPREC frames; unlike the wire path, a null route throws instead of
    /// returning.
    /// </summary>
    internal void RouteDirectMediaFrame(
        DirectSipRecRouteDescriptor route,
        SipRecMediaFrame frame)
    {
        ArgumentNullException.ThrowIfNull(route);
        if (Volatile.Read(ref _disposed) != 0) return;
        if (frame.Packet.PayloadType == 101) return;

        // The route's registered stream id is the buffer key, while the frame's own stream id is
        // kept only for logs; the payload is copied out of the memory unless it spans a whole
        // array.
        RouteMediaFrame(route.Session, new RoutedMediaFrame(
            route.RegisteredStreamId,
            frame.StreamId,
            route.ParticipantId,
            route.Role,
            GetDirectCodecName(frame.Codec),
            frame.Packet.SequenceNumber,
            frame.Packet.Timestamp,
            GetPayload(frame.Packet.Payload),
            IsDirectSipRec: true));
    }

    /// <summary>
    /// Time of the last frame that reached capture, or null if none has.
    /// </summary>
    internal DateTimeOffset? LastMediaAt => _lastMedia.Read();
    /// <summary>
    /// Hook run after the in-flight write counter is raised and the stop flag rechecked, just
    /// before the sink is touched.
    /// </summary>
    internal Action? BeforePersistenceAdmission { get; set; }

    /// <summary>
    /// Without a sink only the websocket capture gate wraps the routing; with one, the session must
    /// also grant capture admission, otherwise the frame is dropped silently, and admission is
    /// released in finally even when routing throws.
    /// </summary>
    private void WithCaptureAdmission(SipyCallSession session, Action route)
    {
        if (_audioBufferSink == null)
        {
            _webSocketManager.WithCaptureGate(session, route);
            return;
        }
        if (!session.TryEnterCaptureAdmission()) return;
        try { _webSocketManager.WithCaptureGate(session, route); }
        finally { session.ExitCaptureAdmission(); }
    }

    private void RouteMediaFrame(SipyCallSession session, RoutedMediaFrame frame)
        => WithCaptureAdmission(session, () => CaptureAndRouteMediaFrame(session, frame));

    /// <summary>
    /// Core per-frame path, run under the capture gate: stamp media time, reject ended sessions,
    /// bind the pending entry to this call, persist, then buffer or deliver while holding the
    /// entry's lock.
    /// </summary>
    private void CaptureAndRouteMediaFrame(SipyCallSession session, RoutedMediaFrame frame)
    {
        _lastMedia.Stamp();
        try
        {
            // Capture is custody-guarded whenever frames could be persisted, need admission or
            // feed recovery; in that case frames for an ended session are discarded.
            var custodyGuardedCapture = _audioBufferSink is not null
                || _requiresPositionAdmission
                || _webSocketManager.RecoveryEnabled;
            if (custodyGuardedCapture && session.SessionEnded)
                return;

            // Retry loop: the entry fetched may be retired by another thread before its lock is
            // taken, so a retired entry is skipped and a fresh one is fetched on the next pass.
            while (true)
            {
                var pending = GetOrCreatePendingMedia(session.CaptureId);
                lock (pending.Gate)
                {
                    if (custodyGuardedCapture && session.SessionEnded)
                    {
                        // The key-and-value removal deletes the map entry only if it is still this
                        // instance, so a newer entry for the same capture id is left in place.
                        pending.Retired = true;
                        _pendingMedia.TryRemove(new KeyValuePair<string, PendingCallMedia>(session.CaptureId, pending));
                        return;
                    }
                    if (pending.Retired)
                        continue;
                    // In admission mode, an entry still bound to a previous call on the same
                    // capture id is rebound here, which clears its buffer and that call's state.
                    PreparePendingGenerationLocked(session, pending);

                    // Buffer raw packets if radio recording
                    if (_localAudioRecorder != null && session.RoutingPosition?.Type == PositionType.RADIO)
                    {
                        MarkRadioPrefixPartial(session);
                        _localAudioRecorder.BufferRtpPacket(
                            session.CaptureId,
                            session.CallId,
                            frame.Role,
                            frame.CodecName,
                            frame.Payload);
                        return;
                    }

                    // Persistence runs before the buffer-or-deliver decision, so a frame is
                    // written to the sink even if it is then buffered or discarded; the result
                    // travels on the frame to the send-and-persist call.
                    frame = frame with
                    {
                        PersistenceAdmitted = PersistMediaFrameBestEffort(session, frame)
                    };
                    // After a platform start failure in admission mode, frames are discarded
                    // rather than buffered until a later ready notification clears the flag.
                    if (_requiresPositionAdmission && pending.PlatformStartFailed)
                    {
                        if (_bufferDiagnosticsLogged.TryAdd($"platform-start-failed:{session.CaptureId}", 0))
                            _logger.CallWarning(
                                session.CallId,
                                "Discarding RTP after the admitted platform call failed to start");
                        return;
                    }
                    // With no route target yet, the frame goes into the bounded buffer under the
                    // reason that blocked it.
                    if (!HasRouteTarget(session, out var unavailableReason))
                    {
                        BufferMediaFrame(session, pending, frame, unavailableReason);
                        return;
                    }

                    // Buffered frames are drained before the current one, both under the entry's
                    // lock, so earlier buffered media is sent before later media for this capture.
                    DeliverBufferedFrames(session, pending);
                    DeliverMediaFrame(session, frame);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.CallError(session.CallId, ex, "Error routing RTP packet");
        }
    }

    /// <summary>
    /// Checks in order: metadata ready, then in admission mode an admitted id equal to the current
    /// position (e.g. preferred position 7 with admitted 7 passes, admitted 5 gives
    /// position_admission), then an existing routing position, then a preferred position that is
    /// radio or has a created platform call.
    /// </summary>
    private bool HasRouteTarget(SipyCallSession session, out string unavailableReason)
    {
        if (!session.MetadataInitializationReady)
        {
            unavailableReason = "metadata_initialization";
            return false;
        }

        var position = session.RoutingPosition ?? session.PreferredAgentPosition;
        if (_requiresPositionAdmission)
        {
            if (position == null ||
                !_admittedPositions.TryGetValue(session.CaptureId, out var positionId) ||
                positionId != position.Id)
            {
                unavailableReason = "position_admission";
                return false;
            }
        }

        // Once a routing position is set, no platform-call check applies.
        if (session.RoutingPosition != null)
        {
            unavailableReason = string.Empty;
            return true;
        }

        position = session.PreferredAgentPosition;
        if (position == null)
        {
            unavailableReason = "no_position";
            return false;
        }

        // A non-radio preferred position waits for the platform call; a radio one can be routed to
        // at once.
        if (position.Type != PositionType.RADIO && !session.PlatformCallCreated)
        {
            unavailableReason = "subscriber_unavailable";
            return false;
        }

        // Side effect: the preferred position is promoted to the routing position, so later frames
        // take the earlier branch.
        session.RoutingPosition = position;
        unavailableReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Maps the buffer's three outcomes (buffered, stream limit reached, or otherwise full) to one
    /// debug or warning message each, deduplicated per capture, stream key and reason; a frame that
    /// is not buffered is simply lost.
    /// </summary>
    private void BufferMediaFrame(
        SipyCallSession session,
        PendingCallMedia pending,
        RoutedMediaFrame frame,
        string reason)
    {
        var result = pending.Buffer.TryAdd(frame.StreamKey, frame);
        if (result == InitialMediaBufferWriteResult.Buffered)
        {
            if (_bufferDiagnosticsLogged.TryAdd($"buffering:{session.CaptureId}:{frame.StreamKey}:{reason}", 0))
            {
                _logger.CallDebug(
                    session.CallId,
                    "Buffering RTP until {Reason} is available (RegisteredStreamId={RegisteredStreamId}, PublishedStreamId={PublishedStreamId}, Capacity={Capacity}, Source={Source})",
                    reason,
                    frame.StreamKey,
                    frame.PublishedStreamId,
                    _maxBufferedFramesPerStream,
                    frame.IsDirectSipRec ? "direct_siprec" : "wire");
            }
            return;
        }

        if (result == InitialMediaBufferWriteResult.StreamLimitReached)
        {
            if (_bufferDiagnosticsLogged.TryAdd($"stream-limit:{session.CaptureId}:{frame.StreamKey}:{reason}", 0))
            {
                _logger.CallWarning(
                    session.CallId,
                    "Dropping RTP for additional buffered stream because the per-call initial-media limit is {StreamLimit} streams (RegisteredStreamId={RegisteredStreamId}, PublishedStreamId={PublishedStreamId}, Reason={Reason})",
                    MaxBufferedStreamsPerCall,
                    frame.StreamKey,
                    frame.PublishedStreamId,
                    reason);
            }
            return;
        }

        if (_bufferDiagnosticsLogged.TryAdd($"full:{session.CaptureId}:{frame.StreamKey}:{reason}", 0))
        {
            _logger.CallWarning(
                session.CallId,
                "Dropping RTP after the {Capacity}-packet initial-media buffer filled (RegisteredStreamId={RegisteredStreamId}, PublishedStreamId={PublishedStreamId}, Reason={Reason}, Source={Source})",
                _maxBufferedFramesPerStream,
                frame.StreamKey,
                frame.PublishedStreamId,
                reason,
                frame.IsDirectSipRec ? "direct_siprec" : "wire");
        }
    }

    /// <summary>
    /// Flushes under the same capture admission and gate as live routing, so a flush and a live
    /// frame for one session do not interleave.
    /// </summary>
    private void FlushBufferedFrames(SipyCallSession session)
        => WithCaptureAdmission(session, () => FlushBufferedFramesUnderCaptureGate(session));

    /// <summary>
    /// Only an existing entry is flushed; nothing is created here. A retired entry, one bound to
    /// another call in admission mode, or a session still without a route target is left untouched.
    /// </summary>
    private void FlushBufferedFramesUnderCaptureGate(SipyCallSession session)
    {
        if (!_pendingMedia.TryGetValue(session.CaptureId, out var pending)) return;
        lock (pending.Gate)
        {
            if (pending.Retired ||
                (_requiresPositionAdmission && !pending.Matches(session)) ||
                !HasRouteTarget(session, out _))
            {
                return;
            }

            DeliverBufferedFrames(session, pending);
        }
    }

    /// <summary>
    /// Called when a position becomes available; ignored unless metadata is ready and the session's
    /// preferred position carries this id, so a stale notification for another position has no
    /// effect.
    /// </summary>
    internal void NotifyPositionReady(SipyCallSession session, long positionId)
    {
        if (Volatile.Read(ref _disposed) != 0 ||
            session.SessionEnded ||
            !session.MetadataInitializationReady ||
            session.PreferredAgentPosition?.Id != positionId)
        {
            return;
        }

        if (_requiresPositionAdmission)
        {
            while (true)
            {
                var pending = GetOrCreatePendingMedia(session.CaptureId);
                lock (pending.Gate)
                {
                    if (pending.Retired)
                        continue;
                    PreparePendingGenerationLocked(session, pending);
                    // The admission is recorded before the ended check, and if the session ended
                    // meanwhile it is removed again and nothing is flushed.
                    _admittedPositions[session.CaptureId] = positionId;
                    if (session.SessionEnded)
                    {
                        _admittedPositions.TryRemove(session.CaptureId, out _);
                        return;
                    }
                    // A radio position needs no platform call, so a recorded platform start
                    // failure no longer blocks its media.
                    if (session.PreferredAgentPosition?.Type == PositionType.RADIO)
                        pending.PlatformStartFailed = false;
                }
                break;
            }
            // Dropping the dedupe key lets a later failure for this capture be logged again.
            if (session.PreferredAgentPosition?.Type == PositionType.RADIO)
                _bufferDiagnosticsLogged.TryRemove($"platform-start-failed:{session.CaptureId}", out _);
        }

        // In non-admission mode this flush is the only effect of the call.
        FlushBufferedFrames(session);
    }

    /// <summary>
    /// Called once the platform call exists; ignored until PlatformCallCreated is true. It clears
    /// any start-failure flag, admits the current position in admission mode, then flushes.
    /// </summary>
    internal void NotifyBackendCallReady(SipyCallSession session)
    {
        if (Volatile.Read(ref _disposed) != 0 || session.SessionEnded || !session.PlatformCallCreated)
            return;

        if (_requiresPositionAdmission)
        {
            while (true)
            {
                // In admission mode an entry is created if needed, so the cleared failure flag and
                // the binding hold for frames that arrive later.
                var pending = GetOrCreatePendingMedia(session.CaptureId);
                lock (pending.Gate)
                {
                    if (pending.Retired)
                        continue;
                    PreparePendingGenerationLocked(session, pending);
                    pending.PlatformStartFailed = false;
                }
                break;
            }
        }
        else if (_pendingMedia.TryGetValue(session.CaptureId, out var pending))
        {
            // Outside admission mode only an existing entry is touched.
            lock (pending.Gate)
                pending.PlatformStartFailed = false;
        }
        _bufferDiagnosticsLogged.TryRemove($"platform-start-failed:{session.CaptureId}", out _);
        if (_requiresPositionAdmission)
        {
            // The routing position wins over the preferred one; with neither, nothing is admitted
            // or flushed.
            var position = session.RoutingPosition ?? session.PreferredAgentPosition;
            if (position == null)
                return;
            _admittedPositions[session.CaptureId] = position.Id;
            if (session.SessionEnded)
            {
                _admittedPositions.TryRemove(session.CaptureId, out _);
                return;
            }
        }

        FlushBufferedFrames(session);
    }

    /// <summary>
    /// Each drained frame is delivered separately, so one failing frame is logged with its stream
    /// and sequence and the rest are still sent.
    /// </summary>
    private void DeliverBufferedFrames(SipyCallSession session, PendingCallMedia pending)
    {
        foreach (var frame in pending.Buffer.Drain())
        {
            try { DeliverMediaFrame(session, frame); }
            catch (Exception ex)
            {
                _logger.CallError(
                    session.CallId,
                    ex,
                    "Error delivering buffered RTP frame (RegisteredStreamId={RegisteredStreamId}, PublishedStreamId={PublishedStreamId}, SequenceNumber={SequenceNumber}, Source={Source})",
                    frame.StreamKey,
                    frame.PublishedStreamId,
                    frame.SequenceNumber,
                    frame.IsDirectSipRec ? "direct_siprec" : "wire");
            }
        }
    }

    /// <summary>
    /// Sends one frame to its target; with no position at all the frame is dropped silently.
    /// </summary>
    private void DeliverMediaFrame(SipyCallSession session, RoutedMediaFrame frame)
    {
        var position = session.RoutingPosition ?? session.PreferredAgentPosition;
        if (position == null)
            return;

        // The participant id prefers backend ids, then the session's participants, then
        // call-context ids, then the frame's fallback, and finally "unknown".
        var participantId = GetParticipantId(session, frame.Role, frame.ParticipantId);
        var dialogId = GenerateDialogId(session, frame.Role);

        // Only direct SIPREC frames are counted in the statistics.
        if (frame.IsDirectSipRec)
            UpdateStats(session.CaptureId, frame.Role, frame.SequenceNumber, frame.Payload.AsSpan());

        // The verbose first-packet log runs once per capture and role, and the dedupe key is added
        // only while verbose logging is enabled.
        if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose)
            && _firstPacketLogged.TryAdd($"route:{session.CaptureId}:{frame.Role}", 0))
        {
            _logger.CallVerbose(
                session.CallId,
                "Routing first RTP for {Role}: CaptureId={CaptureId}, RegisteredStreamId={RegisteredStreamId}, PublishedStreamId={PublishedStreamId}, ParticipantId={ParticipantId}, DialogId={DialogId}, Position={Position}, Codec={Codec}, Source={Source}",
                frame.Role,
                session.CaptureId,
                frame.StreamKey,
                frame.PublishedStreamId,
                participantId,
                dialogId,
                position.Name,
                frame.CodecName,
                frame.IsDirectSipRec ? "direct_siprec" : "wire");
        }

        // Buffered frames flushed after a radio position was chosen arrive here and go to the
        // local recorder, with the capture marked partial.
        if (_localAudioRecorder != null && position.Type == PositionType.RADIO)
        {
            MarkRadioPrefixPartial(session);
            _localAudioRecorder.BufferRtpPacket(
                session.CaptureId,
                session.CallId,
                frame.Role,
                frame.CodecName,
                frame.Payload);
            return;
        }

        var rtpMessage = new RTPMessage
        {
            ParticipantId = participantId,
            DialogId = dialogId,
            Encoding = frame.CodecName,
            Sequence = frame.SequenceNumber,
            Timestamp = frame.Timestamp,
            Data = frame.Payload
        };

        // Without recovery the message is only sent; with recovery the send is paired with the
        // persisted flag, passed as a callback.
        if (!_webSocketManager.RecoveryEnabled)
        {
            _webSocketManager.SendRtpPacket(session, rtpMessage);
            return;
        }

        _webSocketManager.SendRtpPacketAndPersist(
            session,
            rtpMessage,
            frame.Role == ParticipantRole.Caller
                ? BufferedParticipantRole.Caller
                : BufferedParticipantRole.CallTaker,
            () => frame.PersistenceAdmitted);
    }

    /// <summary>
    /// Marks the sink capture as a radio prefix only when the sink is a RecoveryAudioBuffer;
    /// failures are logged and swallowed so routing continues.
    /// </summary>
    private void MarkRadioPrefixPartial(SipyCallSession session)
    {
        try
        {
            if (_audioBufferSink is RecoveryAudioBuffer recovery)
                recovery.MarkCapturePartial(session.SolleViaCallId, "RADIO_ROUTE_PREFIX_ONLY");
        }
        catch (Exception ex)
        {
            _logger.CallError(session.CallId, ex, "Unable to mark early telephony capture as a partial radio prefix");
        }
    }

    /// <summary>
    /// Records custody evidence only when the session's custody state version has moved past the
    /// last observed one and the derived inputs differ from the stored key.
    /// </summary>
    private static void RecordRoutingObservation(
        SipyCallSession session,
        RecoveryAudioBuffer sink)
    {
        var revision = session.CustodyStateVersion;
        // A version already observed means this state was recorded, so nothing is built.
        if (revision == Volatile.Read(ref session.CustodyObservedVersion))
            return;
        var preferred = session.GetPreferredAgentPositionSnapshot();
        var position = session.RoutingPosition
            ?? (preferred.HasValue ? preferred.Value.Position : null);
        // A matched identifier is reported only when the chosen position is the preferred one;
        // routing position 4 against preferred position 9 yields null.
        var matchedIdentifier = position?.Id == preferred?.Position.Id
            ? preferred?.MatchedIdentifier
            : null;
        var requestedCaller = session.CallerIdentifier;
        var requestedCallTaker = session.CallTakerIdentifier;
        var cdrAni = AssistSessionBridge.ResolveCdrAni(session) ?? session.OriginalAni;
        var direction = AssistSessionBridge.CustodyDirection(session);
        var lineType = session.LineType;
        var previous = session.CustodyObservationKey;
        // Unchanged inputs under a newer version just advance the observed version without writing
        // an observation.
        if (previous?.Matches(
            position?.Id,
            matchedIdentifier,
            requestedCaller,
            requestedCallTaker,
            session.ConfirmedStateTime,
            cdrAni,
            direction,
            session.TransferredFromCallId,
            session.TransferredToCallId,
            session.UseCallContextParticipantIdentity,
            session.SipRecDirection,
            lineType) == true)
        {
            Volatile.Write(ref session.CustodyObservedVersion, revision);
            return;
        }
        var key = new CustodyObservationKey(
            position?.Id,
            matchedIdentifier,
            requestedCaller,
            requestedCallTaker,
            session.ConfirmedStateTime,
            cdrAni,
            direction,
            session.TransferredFromCallId,
            session.TransferredToCallId,
            session.UseCallContextParticipantIdentity,
            session.SipRecDirection,
            lineType);
        // Compare-and-swap on the key: if another thread replaced it first, this thread returns
        // without recording, so one change is recorded once.
        if (Interlocked.CompareExchange(
            ref session.CustodyObservationKey,
            key,
            previous) != previous)
        {
            return;
        }
        Volatile.Write(ref session.CustodyObservedVersion, revision);
        var observedAt = DateTimeOffset.UtcNow;
        var attempts = new List<CaptureObservedIdentifier>();
        string? authority = null;
        // Unmapped calls list up to two presented identifiers, ordered by call direction, for
        // later matching.
        if (position == null)
        {
            // Inbound SIPREC puts the caller first; any other direction puts the call taker first.
            var callerIsRemoteOriginator = session.SipRecDirection == SipRecCallDirection.Inbound;
            authority = session.UseCallContextParticipantIdentity
                ? "SIPREC_METADATA"
                : "SIP_SIGNALING";
            AddOrderedAttempt(
                callerIsRemoteOriginator ? requestedCaller : requestedCallTaker,
                callerIsRemoteOriginator ? "CALLER" : "CALL_TAKER",
                preferred: true);
            AddOrderedAttempt(
                callerIsRemoteOriginator ? requestedCallTaker : requestedCaller,
                callerIsRemoteOriginator ? "CALL_TAKER" : "CALLER",
                preferred: false);
        }
        sink.RecordObservation(session.SolleViaCallId, new CaptureObservation
        {
            ObservedAt = observedAt,
            MappingState = position == null ? "UNRESOLVED_ACTIVE" : "MAPPED",
            MatchedPositionId = position?.Id,
            MatchedIdentifier = matchedIdentifier,
            ObservedIdentifiers = attempts,
            Snapshot = new CaptureCallSnapshot
            {
                SolleViaCallId = session.SolleViaCallId,
                ReferenceCallId = session.CallId,
                CaptureId = session.CaptureId,
                StartedAt = new DateTimeOffset(session.CreatedAt),
                AnsweredAt = session.ConfirmedStateTime is { } answeredAt
                    ? new DateTimeOffset(answeredAt)
                    : null,
                Ani = cdrAni,
                LineType = lineType,
                Direction = direction,
                TransferredFromCallId = session.TransferredFromCallId,
                TransferredToCallId = session.TransferredToCallId
            }
        });
        // Blank values are skipped, so attempt numbers stay consecutive and the first identifier
        // actually added is primary; an inbound call with a blank caller makes the call taker
        // attempt 1 and primary, still labelled ROLE_FALLBACK.
        void AddOrderedAttempt(string? value, string role, bool preferred)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            attempts.Add(new CaptureObservedIdentifier
            {
                RawValue = value,
                MatchingCandidate = value.Trim(),
                SourceField = "PARTICIPANT_IDENTIFIER",
                MatcherType = "PRESENTED_IDENTITY",
                SourceRole = role,
                Authority = authority,
                Selection = preferred ? "DIRECTION_PRIMARY" : "ROLE_FALLBACK",
                AttemptOrder = attempts.Count + 1,
                Primary = attempts.Count == 0,
                ObservedAt = observedAt
            });
        }
    }

    /// <summary>
    /// Writes a line-type-only observation for a live session; events from another sender, a
    /// non-recovery sink, a disposed router or stopped writes are ignored.
    /// </summary>
    private void OnLineTypeRefined(object? sender, AssistLineTypeRefinementEventArgs args)
    {
        if (!ReferenceEquals(sender, _sessionBridge)
            || _audioBufferSink is not RecoveryAudioBuffer sink
            || Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _bufferWritesStopped) != 0)
        {
            return;
        }

        var session = args.Session;
        // Capture admission and the in-flight counter are both taken, so shutdown waits for this
        // write like it waits for frame writes.
        if (!session.TryEnterCaptureAdmission()) return;
        Interlocked.Increment(ref _bufferWritesInFlight);
        try
        {
            // Rechecked after admission: the session must not have ended, must still be the
            // bridge's session for this capture, and its ids must equal the event's.
            if (Volatile.Read(ref _disposed) != 0
                || Volatile.Read(ref _bufferWritesStopped) != 0
                || session.SessionEnded
                || (_sessionBridge?.GetSession(args.CaptureId) != session
                    || session.CaptureId != args.CaptureId
                    || session.SolleViaCallId != args.SolleViaCallId
                    || session.CallId != args.ReferenceCallId))
            {
                return;
            }

            BeforePersistenceAdmission?.Invoke();
            sink.RecordObservation(
                args.SolleViaCallId,
                new CaptureObservation
                {
                    ObservedAt = DateTimeOffset.UtcNow,
                    Snapshot = new CaptureCallSnapshot
                    {
                        SolleViaCallId = args.SolleViaCallId,
                        ReferenceCallId = args.ReferenceCallId,
                        CaptureId = args.CaptureId,
                        LineType = args.LineType
                    }
                });
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the failure does not affect routing.
            _logger.CallWarning(
                args.ReferenceCallId,
                "Optional call source custody refinement failed ({ExceptionType})",
                ex.GetType().Name);
        }
        finally
        {
            // The last writer to finish after writes are stopped completes the drain task;
            // admission is released last.
            if (Interlocked.Decrement(ref _bufferWritesInFlight) == 0
                && Volatile.Read(ref _bufferWritesStopped) != 0)
            {
                _bufferWritesDrained.TrySetResult();
            }
            session.ExitCaptureAdmission();
        }
    }

    /// <summary>
    /// Writes one frame to the sink and returns whether it was accepted; any failure is logged and
    /// yields false, so routing always continues.
    /// </summary>
    private bool PersistMediaFrameBestEffort(SipyCallSession session, RoutedMediaFrame frame)
    {
        // The stop flag is checked, the counter raised, then the flag checked again: either
        // StopBufferedAudioAsync sees this write in flight, or this write sees the stop and skips
        // the sink.
        if (_audioBufferSink == null || Volatile.Read(ref _bufferWritesStopped) != 0)
            return false;
        Interlocked.Increment(ref _bufferWritesInFlight);
        try
        {
            if (Volatile.Read(ref _bufferWritesStopped) != 0)
                return false;
            BeforePersistenceAdmission?.Invoke();
            var metadata = new CallBufferMetadata
            {
                CallId = session.SolleViaCallId,
                StartUtc = new DateTimeOffset(session.CreatedAt),
                AssistCallId = session.SolleViaCallId
            };
            // The call is begun on every frame, with the reference call id attached as evidence
            // when the sink is a RecoveryAudioBuffer.
            if (_audioBufferSink is RecoveryAudioBuffer recoveryBuffer)
                recoveryBuffer.BeginCallWithEvidence(
                    session.SolleViaCallId,
                    metadata,
                    session.CallId);
            else
                _audioBufferSink.BeginCall(session.SolleViaCallId, metadata);
            var bufferedFrame = new BufferedFrame(
                frame.Role == ParticipantRole.Caller
                    ? BufferedParticipantRole.Caller
                    : BufferedParticipantRole.CallTaker,
                frame.CodecName,
                frame.SequenceNumber,
                frame.Timestamp,
                frame.Payload);
            var written = true;
            // Only the recovery sink reports acceptance; any other sink counts as written unless
            // it throws.
            if (_audioBufferSink is RecoveryAudioBuffer singleWriter)
                written = singleWriter.TryWriteFrame(
                    session.SolleViaCallId,
                    bufferedFrame);
            else
                _audioBufferSink.WriteFrame(
                    session.SolleViaCallId,
                    bufferedFrame);
            // The codec is set once per session, after the first accepted write, from that frame's
            // codec name.
            if (written && !session.BufferCodecSet)
            {
                session.BufferCodecSet = true;
                _audioBufferSink.SetCodec(session.SolleViaCallId, frame.CodecName);
            }
            // A failed custody observation is logged as a warning and does not change the write
            // result.
            if (_audioBufferSink is RecoveryAudioBuffer observationSink)
            {
                try { RecordRoutingObservation(session, observationSink); }
                catch (Exception ex)
                {
                    _logger.CallWarning(
                        session.CallId,
                        ex,
                        "Custody evidence was not recorded for this routing decision");
                }
            }
            return written;
        }
        catch (Exception ex)
        {
            _logger.CallError(session.CallId, ex, "Unable to persist RTP in the telephony recovery buffer");
            return false;
        }
        finally
        {
            if (Interlocked.Decrement(ref _bufferWritesInFlight) == 0
                && Volatile.Read(ref _bufferWritesStopped) != 0)
            {
                _bufferWritesDrained.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Stops new sink writes and returns a task that completes at once when none are in flight, or
    /// when the last in-flight write finishes.
    /// </summary>
    internal Task StopBufferedAudioAsync()
    {
        Volatile.Write(ref _bufferWritesStopped, 1);
        if (Volatile.Read(ref _bufferWritesInFlight) == 0)
            _bufferWritesDrained.TrySetResult();
        return _bufferWritesDrained.Task;
    }
    /// <summary>
    /// Role-specific fallback chain; roles other than Caller and CallTaker use only the frame's
    /// fallback id.
    /// </summary>
    private static string GetParticipantId(SipyCallSession session, ParticipantRole role, string? fallbackParticipantId)
    {
        return role switch
        {
            ParticipantRole.Caller => session.BackendCallerParticipantId ?? session.CallerParticipant?.ParticipantId.ToString() ?? session.CallContext?.Caller?.ParticipantId ?? fallbackParticipantId ?? "unknown",
            ParticipantRole.CallTaker => session.BackendCallTakerParticipantId ?? session.CallTakerParticipant?.ParticipantId.ToString() ?? session.CallContext?.CallTaker?.ParticipantId ?? fallbackParticipantId ?? "unknown",
            _ => fallbackParticipantId ?? "unknown"
        };
    }

    /// <summary>
    /// Builds the call id plus the lowercased role name, e.g. call "abc" and CallTaker give
    /// "abc-calltaker".
    /// </summary>
    private static string GenerateDialogId(SipyCallSession session, ParticipantRole role) => session.CallId + "-" + role.ToString().ToLowerInvariant();
    /// <summary>
    /// Examples: 0 gives G711U, 111 falls in the dynamic range and gives dynamic-111, 50 gives
    /// unknown-50.
    /// </summary>
    private string GetCodecName(int payloadType) => _codecMap.TryGetValue(payloadType, out var codec) ? codec : payloadType is >= 96 and <= 127 ? $"dynamic-{payloadType}" : $"unknown-{payloadType}";
    /// <summary>
    /// A standard payload type wins over the SIPREC codec name; otherwise the name is used, and a
    /// blank name falls back to the numeric naming.
    /// </summary>
    private string GetDirectCodecName(SipRecCodec codec)
        => _codecMap.TryGetValue(codec.PayloadType, out var standardCodec)
            ? standardCodec
            : string.IsNullOrWhiteSpace(codec.Name) ? GetCodecName(codec.PayloadType) : codec.Name;

    /// <summary>
    /// Reuses the backing array only when the memory covers the whole array from offset 0; a slice
    /// or non-array memory is copied.
    /// </summary>
    private static byte[] GetPayload(ReadOnlyMemory<byte> payload)
        => MemoryMarshal.TryGetArray(payload, out var segment)
           && segment.Array is { } bytes
           && segment.Offset == 0
           && segment.Count == bytes.Length
            ? bytes
            : payload.ToArray();

    /// <summary>
    /// Counts packets, bytes and sequence gaps per capture and role, returning the new packet
    /// count.
    /// </summary>
    private long UpdateStats(
        string captureId,
        ParticipantRole role,
        ushort sequenceNumber,
        ReadOnlySpan<byte> payload)
    {
        // The static factory receives _stats as state and adds to it, so the cache and GetStats
        // share one RtpStats object per capture and role.
        var stats = _directStatsCache.GetOrAdd(
            new RtpStatsKey(captureId, role),
            static (key, statsByLegacyKey) => statsByLegacyKey.GetOrAdd(
                $"{key.CaptureId}:{key.Role}",
                static _ => new RtpStats()
            ),
            _stats);
        var count = Interlocked.Increment(ref stats.PacketCount);
        Interlocked.Add(ref stats.ByteCount, payload.Length);
        stats.LastPacketTime = DateTime.UtcNow;

        ushort seq = sequenceNumber;
        // The gap check runs only when a nonzero last sequence is stored; the first packet just
        // seeds it.
        if (stats.LastSequenceNumber > 0)
        {
            ushort expected = (ushort)(stats.LastSequenceNumber + 1);
            if (seq != expected)
            {
                // Loss uses the signed 16-bit difference, so wraparound counts forward: last 65535,
                // next 2 gives expected 0 and lost 2. A late or repeated packet, such as 5 after 10,
                // counts no loss and leaves the last sequence, so the next in-order packet is not
                // counted lost.
                short lost = (short)(seq - expected);
                if (lost < 0)
                    return count;
                Interlocked.Add(ref stats.PacketsLost, lost);
            }
        }
        stats.LastSequenceNumber = seq;
        return count;
    }

    /// <summary>
    /// Statistics are kept per capture and role, under the "captureId:Role" key written above.
    /// </summary>
    public RtpStats? GetStats(string captureId, ParticipantRole role) => _stats.TryGetValue($"{captureId}:{role}", out var stats) ? stats : null;

    /// <summary>
    /// Removes every piece of per-capture state except pending media and admissions: statistics for
    /// both roles, first-packet keys and buffer diagnostics.
    /// </summary>
    public void ClearStats(string captureId)
    {
        // A blank capture id clears nothing, so it cannot match unrelated keys by prefix.
        if (string.IsNullOrWhiteSpace(captureId))
            return;

        var statsPrefix = captureId + ":";
        // Enumerating a concurrent dictionary's keys while removing entries is allowed.
        foreach (var key in _stats.Keys)
        {
            if (key.StartsWith(statsPrefix, StringComparison.OrdinalIgnoreCase))
                _stats.TryRemove(key, out _);
        }
        _directStatsCache.TryRemove(
            new RtpStatsKey(captureId, ParticipantRole.Caller),
            out _);
        _directStatsCache.TryRemove(
            new RtpStatsKey(captureId, ParticipantRole.CallTaker),
            out _);

        var firstPacketPrefix = "route:" + statsPrefix;
        foreach (var key in _firstPacketLogged.Keys)
        {
            if (key.StartsWith(firstPacketPrefix, StringComparison.OrdinalIgnoreCase))
                _firstPacketLogged.TryRemove(key, out _);
        }

        // The ":captureId:" pattern matches the buffering, stream-limit and full keys; the
        // platform-start-failed key ends with the id, so callers remove it separately.
        foreach (var key in _bufferDiagnosticsLogged.Keys)
        {
            if (key.Contains(":" + captureId + ":", StringComparison.OrdinalIgnoreCase))
                _bufferDiagnosticsLogged.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Auto-flush handler: under the session's lifecycle lock it confirms the bridge still maps the
    /// capture to this session with the event's ids, so an event for a replaced session is ignored.
    /// </summary>
    private void OnBackendCallCreated(object? sender, SipyCallLifecycleEventArgs eventArgs)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        var session = _sessionBridge?.GetSession(eventArgs.CaptureId);
        if (session != null)
        {
            lock (session.LifecycleLock)
            {
                if (_sessionBridge?.GetSession(eventArgs.CaptureId) != session
                    || !string.Equals(session.SolleViaCallId, eventArgs.SolleViaCallId, StringComparison.Ordinal)
                    || !string.Equals(session.CallId, eventArgs.ReferenceCallId, StringComparison.Ordinal))
                {
                    return;
                }

                NotifyBackendCallReady(session);
            }
        }
    }

    /// <summary>
    /// In admission mode only an entry bound to the ending call is retired, so a late end event for
    /// an earlier call on the same capture id leaves the newer call's state alone.
    /// </summary>
    private void OnCallEnded(object? sender, SipyCallLifecycleEventArgs eventArgs)
    {
        if (_requiresPositionAdmission)
        {
            if (!_pendingMedia.TryGetValue(eventArgs.CaptureId, out var pending))
                return;
            lock (pending.Gate)
            {
                if (pending.Retired || !pending.Matches(eventArgs))
                    return;
                pending.Retired = true;
                _admittedPositions.TryRemove(eventArgs.CaptureId, out _);
                _pendingMedia.TryRemove(
                    new KeyValuePair<string, PendingCallMedia>(eventArgs.CaptureId, pending));
                _bufferDiagnosticsLogged.TryRemove(
                    $"platform-start-failed:{eventArgs.CaptureId}",
                    out _);
                ClearStats(eventArgs.CaptureId);
            }
            return;
        }

        // Outside admission mode all per-capture state is removed without any identity check.
        _admittedPositions.TryRemove(eventArgs.CaptureId, out _);
        _pendingMedia.TryRemove(eventArgs.CaptureId, out _);
        _bufferDiagnosticsLogged.TryRemove($"platform-start-failed:{eventArgs.CaptureId}", out _);
        ClearStats(eventArgs.CaptureId);
    }

    /// <summary>
    /// Handles a failed platform start under the session's lifecycle lock; if the platform call
    /// exists by then, the event is treated as ready instead.
    /// </summary>
    private void OnPlatformCallStartFailed(object? sender, SipyCallLifecycleEventArgs eventArgs)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        var session = _sessionBridge?.GetSession(eventArgs.CaptureId);
        if (session == null)
            return;
        lock (session.LifecycleLock)
        {
            if (Volatile.Read(ref _disposed) != 0
                || session.SessionEnded
                || _sessionBridge?.GetSession(eventArgs.CaptureId) != session
                || !string.Equals(session.SolleViaCallId, eventArgs.SolleViaCallId, StringComparison.Ordinal)
                || !string.Equals(session.CallId, eventArgs.ReferenceCallId, StringComparison.Ordinal))
            {
                return;
            }
            if (session.PlatformCallCreated)
            {
                NotifyBackendCallReady(session);
                return;
            }

            while (true)
            {
                var pending = GetOrCreatePendingMedia(eventArgs.CaptureId);
                lock (pending.Gate)
                {
                    if (pending.Retired)
                        continue;
                    // Marks the failure and clears buffered frames, so nothing held before the
                    // failure is delivered later.
                    PreparePendingGenerationLocked(session, pending);
                    pending.PlatformStartFailed = true;
                    pending.Buffer.Clear();
                    break;
                }
            }
            // Revoking the admission and the routing position makes HasRouteTarget decide again
            // once a ready notification arrives.
            _admittedPositions.TryRemove(eventArgs.CaptureId, out _);
            session.RoutingPosition = null;
        }
    }

    /// <summary>
    /// Runs once; the exchange makes later calls no-ops. Handlers are detached under the same
    /// conditions used to attach them, then all tracked state is cleared.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _logger.Debug("Disposing RtpRouter with {Count} tracked calls", _stats.Count);
        if (_lineTypeRefinementSource != null)
            _lineTypeRefinementSource.LineTypeRefined -= OnLineTypeRefined;
        if (_sessionBridge != null)
        {
            if (_autoFlushOnBackendCallCreated)
                _sessionBridge.BackendCallCreated -= OnBackendCallCreated;
            _sessionBridge.CallEnded -= OnCallEnded;
        }
        if (_platformCallStartFailureSource != null)
            _platformCallStartFailureSource.PlatformCallStartFailed -= OnPlatformCallStartFailed;
        _pendingMedia.Clear();
        _admittedPositions.Clear();
        _bufferDiagnosticsLogged.Clear();
        _directStatsCache.Clear();
        _stats.Clear();
        _firstPacketLogged.Clear();
    }

    /// <summary>
    /// Entries are created lazily with the configured per-stream capacity and the per-call stream
    /// cap.
    /// </summary>
    private PendingCallMedia GetOrCreatePendingMedia(string captureId)
        => _pendingMedia.GetOrAdd(
            captureId,
            _ => new PendingCallMedia(_maxBufferedFramesPerStream, MaxBufferedStreamsPerCall));

    /// <summary>
    /// Caller holds the entry's Gate. In admission mode an entry bound to different call ids is
    /// rebound to this session, and that capture's admission, failure log key and statistics are
    /// dropped; outside admission mode entries are never bound.
    /// </summary>
    private void PreparePendingGenerationLocked(SipyCallSession session, PendingCallMedia pending)
    {
        if (!_requiresPositionAdmission || pending.Matches(session))
            return;
        pending.Bind(session);
        _admittedPositions.TryRemove(session.CaptureId, out _);
        _bufferDiagnosticsLogged.TryRemove($"platform-start-failed:{session.CaptureId}", out _);
        ClearStats(session.CaptureId);
    }

    /// <summary>
    /// Per-capture buffered media plus the call identity it belongs to; all members are used under
    /// Gate.
    /// </summary>
    private sealed class PendingCallMedia
    {
        public PendingCallMedia(int capacityPerStream, int maxStreams)
        {
            // Stream keys compare ordinally, unlike the case-insensitive capture-id maps in the
            // router.
            Buffer = new BoundedInitialMediaBuffer<string, RoutedMediaFrame>(
                capacityPerStream,
                maxStreams,
                StringComparer.Ordinal);
        }

        public BoundedInitialMediaBuffer<string, RoutedMediaFrame> Buffer { get; }
        public object Gate { get; } = new();
        public bool PlatformStartFailed { get; set; }
        /// <summary>
        /// Once set, the entry has been removed from the map, and routing loops fetch a replacement
        /// instead of using it.
        /// </summary>
        public bool Retired { get; set; }
        private string? SolleViaCallId { get; set; }
        private string? ReferenceCallId { get; set; }

        /// <summary>
        /// An unbound entry holds null ids, so it matches only a session whose ids are also null.
        /// </summary>
        public bool Matches(SipyCallSession session)
            => string.Equals(SolleViaCallId, session.SolleViaCallId, StringComparison.Ordinal)
               && string.Equals(ReferenceCallId, session.CallId, StringComparison.Ordinal);

        public bool Matches(SipyCallLifecycleEventArgs eventArgs)
            => string.Equals(SolleViaCallId, eventArgs.SolleViaCallId, StringComparison.Ordinal)
               && string.Equals(ReferenceCallId, eventArgs.ReferenceCallId, StringComparison.Ordinal);

        /// <summary>
        /// Rebinding discards buffered frames and any start failure from the previous call.
        /// </summary>
        public void Bind(SipyCallSession session)
        {
            Buffer.Clear();
            PlatformStartFailed = false;
            SolleViaCallId = session.SolleViaCallId;
            ReferenceCallId = session.CallId;
        }

        public int Count => Buffer.Count;
    }
    /// <summary>
    /// PersistenceAdmitted starts false and is set with a with-expression after the sink write.
    /// </summary>
    private readonly record struct RoutedMediaFrame(string StreamKey, string PublishedStreamId, string ParticipantId, ParticipantRole Role, string CodecName, ushort SequenceNumber, uint Timestamp, byte[] Payload, bool IsDirectSipRec, bool PersistenceAdmitted = false);
    /// <summary>
    /// Value equality on capture id and role makes this usable as the stats cache key.
    /// </summary>
    private readonly record struct RtpStatsKey(string CaptureId, ParticipantRole Role);
}
