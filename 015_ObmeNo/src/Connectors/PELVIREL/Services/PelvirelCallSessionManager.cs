/*
 * Tracks Pelvirel calls from start to stop, grouping each call session under the position session
 * it arrived on and carrying it through platform registration, audio-buffer bookkeeping and a
 * per-call WebSocket. OnCallStarted builds the position and call sessions under a shared lock,
 * registers the call through the AppConnect service, opens the buffer entry and starts the
 * WebSocket in the background. OnCallStopped marks the session as ending, waits for the socket to
 * open and drain, then closes the buffer entry and hands off to EndSession, which unlinks the call
 * from its position and disconnects the socket. Sessions are keyed by the capture ID when one is
 * present and by the SIP-LRDI ID otherwise, and Initialize must run before any call is accepted.
 */
using System.Collections.Concurrent;
using SolleVia.Persist;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Pelvirel.Events;
using SolleVia.Pelvirel.Models;
using ObmeNo.Connectors.PELVIREL.Models;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Newtonsoft.Json;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// Holds a per-position map, a per-call map and a live-call counter; the counter moves with every
/// successful insert into or removal from the call map.
/// </summary>
public class PelvirelCallSessionManager : IDisposable
{
    private readonly AppConnectService _appConnectService;
    private readonly PelvirelPositionMapper _positionMapper;
    private readonly PelvirelWebSocketManager _webSocketManager;
    private readonly PelvirelRtpRouter _rtpRouter;
    private readonly IAudioBufferSink? _audioBufferSink;
    private readonly Serilog.ILogger _logger;
    
    // Sessions by Pelvirel ACU/Position ID
    private readonly ConcurrentDictionary<string, PelvirelPositionSession> _positionSessions = new();
    /// <summary>
    /// Serialises changes that touch both the position map and a position's ActiveCalls, so a
    /// position cannot be dropped for being empty while a new call is being attached to it.
    /// </summary>
    private readonly object _positionGate = new();
    
    // Individual call sessions by SIP-LRDI ID
    private readonly ConcurrentDictionary<string, PelvirelLrdiSession> _callSessions = new();
    /// <summary>
    /// Counts calls added to the call map and not yet ended; it is incremented before the add so
    /// that a rejected add can be undone with a single decrement.
    /// </summary>
    private int _liveCallSessions;

    // Per-MaxCtGuid single-flight task cache - eliminates race conditions when
    // duplicate StartCallAsync / OnCallStarted invocations land concurrently.
    private readonly ConcurrentDictionary<string, Lazy<Task>> _wsStartByMaxCtGuid = new();
    
    // Connector configuration
    private ConnectorDto? _connector;
    /// <summary>
    /// Set only at the end of Dispose; OnCallStarted checks it, and no other member does.
    /// </summary>
    private bool _disposed;
    
    public PelvirelCallSessionManager(
        Serilog.ILogger logger,
        AppConnectService appConnectService,
        PelvirelPositionMapper positionMapper,
        PelvirelWebSocketManager webSocketManager,
        PelvirelRtpRouter rtpRouter,
        IAudioBufferSink? audioBufferSink = null)
    {
        _appConnectService = appConnectService;
        _positionMapper = positionMapper;
        _webSocketManager = webSocketManager;
        _rtpRouter = rtpRouter;
        _audioBufferSink = audioBufferSink;
        _logger = logger.ForContext<PelvirelCallSessionManager>();
    }
    
    /// <summary>
    /// Must be called before OnCallStarted, which refuses calls while the connector is null;
    /// calling it again replaces the connector whose token is used for later platform requests.
    /// </summary>
    public void Initialize(ConnectorDto connector)
    {
        _connector = connector;
        _logger.Information("PelvirelCallSessionManager initialized for connector {Name}", connector.Name);
    }
    
    /// <summary>
    /// Errors for a call that has a capture ID are rethrown to the caller; for other calls they are
    /// only logged, and the caller sees the task complete normally.
    /// </summary>
    public async Task OnCallStarted(PelvirelCallStartedEventArgs e)
    {
        if (_disposed || _connector == null)
        {
            _logger.Warning("Cannot handle call started - manager disposed or not initialized");
            return;
        }
        
        try
        {
            PelvirelLrdiSession callSession;
            // Holding the gate across lookup, creation and both inserts keeps EndSession from
            // removing the position between GetOrAdd and the ActiveCalls insert.
            lock (_positionGate)
            {
                var positionSession = GetOrCreatePositionSession(e.PositionId, e);
                callSession = CreateCallSession(e, positionSession);
                Interlocked.Increment(ref _liveCallSessions);
                // A duplicate key means a session for this MaxCtGuid already exists; the new
                // session is discarded without touching the position's ActiveCalls, and the
                // existing session is left as it was.
                if (!_callSessions.TryAdd(callSession.MaxCtGuid, callSession))
                {
                    Interlocked.Decrement(ref _liveCallSessions);
                    _logger.Warning("Call session already exists for {SipToLrdiId}", e.SipToLrdiId);
                    return;
                }

                // Added only after the call map accepted the session, so ActiveCalls never holds a
                // session that the call map rejected.
                positionSession.ActiveCalls.TryAdd(callSession.MaxCtGuid, callSession);
            }
            
            _logger.Information("Created Pelvirel call session for {SipToLrdiId} - User: {UserName} (Position: {PositionId})",
                e.CaptureId ?? e.SipToLrdiId,
                e.LrdiStartRecord.UserName,
                e.PositionId);

            // Notify the platform and initialize buffer metadata before publishing 
            // the WebSocket identity. This avoids intentionally dirty first writes.
            await InitiateCallAsync(callSession);
            // InitiateCallAsync logs and swallows its own errors, so an empty AssistCallId is the
            // only sign that platform registration failed; for static captures this is fatal and
            // reaches the catch below, which rethrows it.
            if (callSession.IsStaticCapture && string.IsNullOrWhiteSpace(callSession.AssistCallId))
            {
                throw new InvalidOperationException("Static Pelvirel platform call initialization failed.");
            }
            // StartUtc follows the same split as the session times: a static capture uses the
            // event's StartTime, any other call uses the current time.
            _audioBufferSink?.BeginCall(callSession.MaxCtGuid, new CallBufferMetadata
            {
                CallId = callSession.MaxCtGuid,
                State = "Active",
                StartUtc = e.CaptureId != null ? new DateTimeOffset(e.StartTime) : DateTimeOffset.UtcNow,
                AssistCallId = callSession.AssistCallId
            });

            // InitiateCallAsync must fully complete first so callSession.AssistCallId is
            // populated. We kick the WS connect off in the background and don't block
            // the call-event thread on WS handshake - RTP arrival doesn't depend on
            // WS being up, and we don't want WS latency to delay event processing.
            EnsureWebSocketStartedAsync(callSession);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error handling call started for {SipToLrdiId}",
                e.CaptureId ?? e.SipToLrdiId);
            if (e.CaptureId != null)
            {
                throw;
            }
        }
    }
    
    /// <summary>
    /// Looks the session up by the same key OnCallStarted used, the capture ID or else the SIP-LRDI
    /// ID; an unknown key is logged at debug level and the method returns without effect, so a
    /// repeated stop does nothing.
    /// </summary>
    public async Task OnCallStopped(PelvirelCallStoppedEventArgs e)
    {
        var captureId = e.CaptureId ?? e.SipToLrdiId;
        if (!_callSessions.TryGetValue(captureId, out var session))
        {
            _logger.Debug("No session found for stopped call {SipToLrdiId}", captureId);
            return;
        }
        try
        {
            // State moves to Ending before the drain waits begin; EndSession later sets it to
            // Ended.
            session.State = PelvirelCallSessionState.Ending;
            // Static captures keep the stop time reported by the event; other calls stamp the
            // current UTC time.
            session.StopTime = e.CaptureId != null ? e.StopTime : DateTime.UtcNow;
            
            _logger.Information("Pelvirel call stopped - {SipToLrdiId}, User: {UserName} (Position: {PositionId}), Duration: {Duration:hh\\:mm\\:ss}",
                captureId,
                e.LrdiStopRecord?.UserName ?? "unknown",
                e.PositionId,
                e.Duration);

            // Signal capture-complete and wait for the WS writer to drain.
            // RTP stop can race ahead of platform delivery; without this hold the
            // last ~buffer-depth of audio packets get truncated when we tear down.
            _webSocketManager.NotifyCaptureComplete(captureId);
            // If the socket is not open within two seconds there is nothing to drain; the early
            // return still runs the finally block, so the buffer entry and the session are closed
            // either way.
            bool opened = await _webSocketManager.WaitUntilOpenAsync(captureId, TimeSpan.FromSeconds(2));
            if (!opened)
            {
                _logger.Warning("WS never opened for {SipToLrdiId}; ending without drain", captureId);
                return;
            }
            // Waits up to ten seconds for queued audio to be written; a timeout is logged and
            // teardown continues regardless.
            bool drained = await _webSocketManager.WaitUntilDrainedAsync(captureId, TimeSpan.FromSeconds(10));
            if (!drained)
                _logger.Warning("Drain timeout for {SipToLrdiId}; ending anyway", captureId);
            else
                _logger.Information("RTP drained for {SipToLrdiId}", captureId);

        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error handling call stopped for {SipToLrdiId}", captureId);
        } finally
        {
            // Each teardown step has its own try, so a failure in one does not skip the rest; the
            // buffer entry is stamped with the AssistCallId before it is closed, and EndSession
            // runs last.
            try
            {
                _audioBufferSink?.SetAssistCallId(session.MaxCtGuid, session.AssistCallId);
            }
            catch (Exception ex) { _logger.Warning(ex, "Unable to stamp telephony buffer for {SipToLrdiId}", captureId); }
            try { _audioBufferSink?.EndCall(session.MaxCtGuid, "call-stopped"); }
            catch(Exception ex) { _logger.Warning(ex, "Unable to finalize telephony buffer for {SipToLrdiId}", captureId); }
            // EndSession removes the session from the call map; if it is already gone, it returns
            // after a debug log.
            try { await EndSession(captureId); }
            catch(Exception ex) { _logger.Error(ex, "Unable to end Pelvirel session for {SipToLrdiId}", captureId); }
        }
        
    }
    
    /// <summary>
    /// Runs only inside the position gate. The first call on a position fixes the position
    /// session's From and To endpoints; later calls on the same position reuse them even if their
    /// own events carry different endpoints.
    /// </summary>
    private PelvirelPositionSession GetOrCreatePositionSession(string positionId, PelvirelCallStartedEventArgs e)
    {
        return _positionSessions.GetOrAdd(positionId, _ =>
        {
            var session = new PelvirelPositionSession
            {
                PositionId = positionId,
                FromEndpoint = e.FromEndpoint,
                ToEndpoint = e.ToEndpoint
            };
            
            _logger.Information("Created position session for Pelvirel position {PositionId} - User: {UserName}",
                positionId, e.LrdiStartRecord.UserName);
            
            return session;
        });
    }
    
    /// <summary>
    /// Builds the session and resolves its two positions but adds it to no map; OnCallStarted does
    /// that afterwards.
    /// </summary>
    private PelvirelLrdiSession CreateCallSession(PelvirelCallStartedEventArgs e, PelvirelPositionSession positionSession)
    {
        // MaxCtGuid becomes the key for every map here and for the buffer sink, WebSocket manager
        // and RTP router calls, so the choice made here decides how every later event finds this
        // call.
        var callSession = new PelvirelLrdiSession
        {
            MaxCtGuid = e.CaptureId ?? e.SipToLrdiId,
            IsStaticCapture = e.CaptureId != null,
            PositionId = e.PositionId,
            PositionSession = positionSession,
            Ani = e.LrdiStartRecord.Ani,
            UserName = e.LrdiStartRecord.UserName,
            LrdiStartRecord = e.LrdiStartRecord,
            State = PelvirelCallSessionState.Initiated,
            StartTime = e.StartTime
        };

        // Caller position resolution tries, in order, the ANI, then the called party for outbound
        // calls, then a fixed "Remote" placeholder for static captures; a non-static call with
        // neither an ANI nor an outbound called party keeps a null caller position.
        if (!string.IsNullOrWhiteSpace(callSession.Ani))
        {
            callSession.CallerPosition = _positionMapper.MapAniToPosition(callSession.Ani);
            if (callSession.CallerPosition == null)
            {
                _logger.Warning("Caller doesn't match to an existing position, caller: {Ani}", callSession.Ani);
                // Id -1 marks a position built from the call's own data rather than one returned
                // by the mapper.
                callSession.CallerPosition = new Position
                {
                    Id = -1, // Pelvirel doesn't have a configured caller position
                    Name = ResolveCallerDisplayName(callSession),
                    Identifier = callSession.Ani ?? "unknown"
                };
            }
        }
        
        else if (e.LrdiStartRecord.CallDirection == CallDirection.Out &&
                 !string.IsNullOrWhiteSpace(e.LrdiStartRecord.CalledParty))
        {
            // For outbound calls the called party is looked up as a position ID, not as an ANI.
            callSession.CallerPosition = _positionMapper.MapPositionIdToPosition(e.LrdiStartRecord.CalledParty);
            if (callSession.CallerPosition == null)
            {
                _logger.Debug("CalledParty {CalledParty} has no position mapping - using synthetic position",
                    e.LrdiStartRecord.CalledParty);
                callSession.CallerPosition = new Position
                {
                    Id = -1,
                    Name = e.LrdiStartRecord.CalledParty,
                    Identifier = e.LrdiStartRecord.CalledParty
                };
            }
        }
        if (e.CaptureId != null && callSession.CallerPosition == null)
        {
            callSession.CallerPosition = new Position
            {
                Id = -1,
                Name = "Remote",
                Identifier = "unknown"
            };
        }

        // Map UserName to CallTaker position (Pelvirel-specific logic)
        callSession.CallTakerPosition = _positionMapper.MapUserNameToPosition(callSession.UserName)
            ?? _positionMapper.MapPositionIdToPosition(e.PositionId);
        
        _logger.Debug("Mapped call session - Caller position: {CallerPos}, CallTaker position: {CallTakerPos}",
            callSession.CallerPosition?.Name ?? "none",
            callSession.CallTakerPosition?.Name ?? "none");

        return callSession;

    }
    
    /// <summary>
    /// Registers the call with the platform and records the returned ID. It returns normally on
    /// every failure path, whether the connector is missing, the response lacks an ID or the
    /// request throws, leaving AssistCallId unset, so callers must check that field to learn
    /// whether registration worked.
    /// </summary>
    private async Task InitiateCallAsync(PelvirelLrdiSession session)
    {
        if (_connector == null)
        {
            _logger.Warning("Cannot initiate call - no connector configured");
            return;
        }
        
        try
        {
            // Build participants
            var participants = new List<Participant>();
            
            // Add caller participant
            var calledParty = !string.IsNullOrWhiteSpace(session.Ani)
                ? session.Ani
                : session.LrdiStartRecord?.CalledParty;
            // For a static capture an empty caller number becomes "unknown", so static captures
            // always get a caller participant; a non-static call with no number gets none.
            if (session.IsStaticCapture && string.IsNullOrWhiteSpace(calledParty))
                calledParty = "unknown";
            if (!string.IsNullOrWhiteSpace(calledParty)) 
            {
                var callerParticipant = new Participant
                {
                    Id = ResolveParticipantId(session.MaxCtGuid, ParticipantRole.Caller),
                    DisplayName = ResolveCallerDisplayName(session),
                    Role = "CALLER",
                    SIPUri = ResolveParticipantUri(calledParty),
                    ChannelIndex = 0,
                    JoinTime = session.StartTime,
                    LastUpdated = session.StartTime
                };
                
                // Add RTP source if we have endpoint information
                if (!session.IsStaticCapture && session.PositionSession?.FromEndpoint != null)
                {
                    // The caller's RTP source comes from the position's FromEndpoint and the call
                    // taker's from its ToEndpoint, with the codec defaulting to PCMU when the
                    // endpoint reports none; static captures never get RTP sources.
                    var rtpSource = new RtpSource
                    {
                        DialogId = session.MaxCtGuid,
                        Ip = session.PositionSession.FromEndpoint.IpAddress,
                        Port = session.PositionSession.FromEndpoint.Port,
                        Codec = session.PositionSession.FromEndpoint.Codec ?? "PCMU",
                        SSRC = session.PositionSession.FromEndpoint.Ssrc,
                        StartTime = session.StartTime
                    };
                    callerParticipant.RtpSources.Add(rtpSource);
                }
                else if (!session.IsStaticCapture)
                {
                    _logger.Warning("FromEndpoint not available for caller participant {SipToLrdiId} - RtpSource not populated",
                        session.MaxCtGuid);
                }
                
                participants.Add(callerParticipant);
            }
            
            // Add call taker participant
            if (!string.IsNullOrWhiteSpace(session.UserName) || session.IsStaticCapture)
            {
                // The call taker uses channel 1 and the caller channel 0; when UserName is blank,
                // the display name falls back to the position ID.
                var callTakerParticipant = new Participant
                {
                    Id = ResolveParticipantId(session.MaxCtGuid, ParticipantRole.CallTaker),
                    DisplayName = string.IsNullOrWhiteSpace(session.UserName) ? session.PositionId : session.UserName,
                    Role = "CALLTAKER",
                    SIPUri = ResolveParticipantUri(session.PositionId ?? session.UserName ?? "unknown"),
                    ChannelIndex = 1,
                    JoinTime = session.StartTime,
                    LastUpdated = session.StartTime
                };
                // Add RTP source if we have endpoint information
                if (!session.IsStaticCapture && session.PositionSession?.ToEndpoint != null)
                {
                    var rtpSource = new RtpSource
                    {
                        DialogId = session.MaxCtGuid,
                        Ip = session.PositionSession.ToEndpoint.IpAddress,
                        Port = session.PositionSession.ToEndpoint.Port,
                        Codec = session.PositionSession.ToEndpoint.Codec ?? "PCMU",
                        SSRC = session.PositionSession.ToEndpoint.Ssrc,
                        StartTime = session.StartTime
                    };
                    callTakerParticipant.RtpSources.Add(rtpSource);
                }
                else if (!session.IsStaticCapture)
                {
                    _logger.Warning("ToEndpoint not available for call taker participant {SipToLrdiId} - RtpSource not populated",
                        session.MaxCtGuid);
                }
                
                participants.Add(callTakerParticipant);
            }

            _logger.Verbose("Participants: {participants}", JsonConvert.SerializeObject(participants,Formatting.Indented));
            // Create dialog connecting the participants
            var dialogs = new List<Dialog>
            {
                new Dialog
                {
                    // The dialog's participant IDs come from the same helper and roles as the
                    // participants above, so for a given MaxCtGuid they equal those participants'
                    // IDs.
                    Id = session.MaxCtGuid,  // Stable dialog ID for correlation
                    CallId = session.MaxCtGuid,
                    FromTag = "",
                    ToTag = "",
                    FromParticipantId = ResolveParticipantId(session.MaxCtGuid, ParticipantRole.Caller),
                    ToParticipantId = ResolveParticipantId(session.MaxCtGuid, ParticipantRole.CallTaker),
                    IsActive = true,
                    FirstSeen = session.StartTime,
                    LastSeen = session.StartTime
                }
            };
            
            // Build realtime call request
            var realtimeCall = new StartRealtimeCall
            {
                From = ResolveParticipantUri(!string.IsNullOrWhiteSpace(calledParty)
                    ? calledParty
                    : "unknown"),
                To = ResolveParticipantUri(session.PositionId ?? session.UserName ?? "unknown"),
                ReferenceCallId = session.MaxCtGuid,
                StartTime = session.StartTime,
                RingTime = session.StartTime, // Pelvirel doesn't have explicit ring time
                Participants = participants,
                Dialogs = dialogs
            };
            
            _logger.Debug("Initiating Pelvirel call {SipToLrdiId} on platform - From: {From}, To: {To}",
                session.MaxCtGuid, realtimeCall.From, realtimeCall.To);
            
            // Start the call on the platform
            var response = await _appConnectService.StartCallAsync(_connector.Token, realtimeCall, CancellationToken.None);
            
            // A response counts as success only when it carries a non-empty ID; that ID is what
            // ConnectInternalAsync needs before it dials, so the WebSocket start is kicked off
            // here too, and the later call in OnCallStarted receives the same cached task.
            if (response != null && !string.IsNullOrEmpty(response.Id))
            {
                session.AssistCallId = response.Id;
                session.State = PelvirelCallSessionState.Connecting;
                
                _logger.Information("Pelvirel call {SipToLrdiId} initiated on platform with ID {AssistId}",
                    session.MaxCtGuid, session.AssistCallId);
                // Also start the websocket when it inits.
                EnsureWebSocketStartedAsync(session);
            }
            else
            {
                _logger.Warning("Failed to initiate Pelvirel call {SipToLrdiId} - no response from platform",
                    session.MaxCtGuid);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error initiating Pelvirel call {SipToLrdiId}", session.MaxCtGuid);
        }
    }

    /// <summary>
    /// Example: callId "abc" with ParticipantRole.Caller gives "sip:abc:caller"; the role's enum
    /// name is lower-cased.
    /// </summary>
    private string ResolveParticipantId(string callId, ParticipantRole role) =>
        $"sip:{callId}:{role.ToString().ToLowerInvariant()}";

    /// <summary>
    /// Example: "1001" gives "sip:1001@pelvirel".
    /// </summary>
    private string ResolveParticipantUri(string participant) => $"sip:{participant}@pelvirel";
    /// <summary>
    /// Example: ANI "5551234" with CallerName "Dispatch" gives "Dispatch (5551234)"; with no ANI
    /// the called party takes its place, and with neither the result is "unknown".
    /// </summary>
    private string ResolveCallerDisplayName(PelvirelLrdiSession session)
    {
        var dialed = string.IsNullOrWhiteSpace(session.Ani)
            ? session.LrdiStartRecord?.CalledParty ?? "unknown"
            : session.Ani;
        return string.IsNullOrWhiteSpace(session.LrdiStartRecord?.CallerName)
            ? dialed
            : $"{session.LrdiStartRecord.CallerName} ({dialed})";
    }
    /// <summary>
    /// Single-flight WS connect for a session. Subsequent callers (concurrent StartCall
    /// retries, OnCallStarted backgrounds) get the same in-flight task instead of
    /// opening duplicate sockets.
    /// </summary>
    private Task EnsureWebSocketStartedAsync(PelvirelLrdiSession session, CancellationToken ct = default)
    {
        // GetOrAdd may build more than one Lazy under contention, but only the stored one is ever
        // evaluated, and ExecutionAndPublication makes ConnectInternalAsync run once for that
        // instance.
        var lazy = _wsStartByMaxCtGuid.GetOrAdd(session.MaxCtGuid, _ => new Lazy<Task>(
            () => ConnectInternalAsync(session),
            LazyThreadSafetyMode.ExecutionAndPublication));
        // Both callers in this class discard the returned task, so the connect runs in the
        // background while they carry on.
        return lazy.Value;
    }

    /// <summary>
    /// Each exit that does not reach the open state removes the cache entry, so the next
    /// EnsureWebSocketStartedAsync call for this MaxCtGuid starts a fresh attempt instead of
    /// getting back a finished or failed task.
    /// </summary>
    private async Task ConnectInternalAsync(PelvirelLrdiSession session)
    {
        try
        {
            _logger.Information("Starting WebSocket for Pelvirel call {SipToLrdiId}", session.MaxCtGuid);

            // Don't dial with an empty assistCallId; the platform rejects with TIMEOUT
            if (string.IsNullOrWhiteSpace(session.AssistCallId))
            {
                _logger.Debug("Defer WS connect for {SipToLrdiId} - AssistCallId not set yet",
                    session.MaxCtGuid);
                // Dropping the entry lets a later EnsureWebSocketStartedAsync call for the same
                // MaxCtGuid try again once AssistCallId has been set.
                _wsStartByMaxCtGuid.TryRemove(session.MaxCtGuid, out _);
                return;
            }

            await _webSocketManager.ConnectForCallAsync(session).ConfigureAwait(false);

            // The session becomes Active only after the socket reports open within three seconds;
            // OnCallStopped uses its own two-second wait.
            bool opened = await _webSocketManager.WaitUntilOpenAsync(session.MaxCtGuid, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            if (!opened)
            {
                _logger.Warning("WebSocket did not open within timeout for {SipToLrdiId}",
                    session.MaxCtGuid);
                _wsStartByMaxCtGuid.TryRemove(session.MaxCtGuid, out _);
                return;
            }

            session.State = PelvirelCallSessionState.Active;
            _logger.Information("WebSocket opened successfully for Pelvirel call {SipToLrdiId}",
                session.MaxCtGuid);
        }
        catch (Exception ex)
        {
            _wsStartByMaxCtGuid.TryRemove(session.MaxCtGuid, out _);
            _logger.Error(ex, "WebSocket connect failed for Pelvirel call {SipToLrdiId}",
                session.MaxCtGuid);
            // The rethrow faults the shared task that every caller of EnsureWebSocketStartedAsync
            // received; the cache entry is already gone by then.
            throw;
        }
    }
    
    /// <summary>
    /// TryRemove lets the cleanup below run at most once per session, even when EndSession is
    /// called repeatedly or concurrently, and only the caller that removed the entry decrements the
    /// counter.
    /// </summary>
    private async Task EndSession(string maxCtGuid)
    {
        if (!_callSessions.TryRemove(maxCtGuid, out var session))
        {
            _logger.Debug("Session {SipToLrdiId} already removed or doesn't exist", maxCtGuid);
            return;
        }
        
        _logger.Information("Ending Pelvirel call session {SipToLrdiId}", maxCtGuid);
        
        try
        {
            session.State = PelvirelCallSessionState.Ended;
            // Taken so that the emptiness check and the position removal cannot interleave with
            // OnCallStarted attaching a new call to the same position.
            lock (_positionGate)
            {
                // Remove from position session
                if (session.PositionSession != null)
                {
                    session.PositionSession.ActiveCalls.TryRemove(maxCtGuid, out _);
                    
                    // If no more calls for this position, remove the position session
                    if (session.PositionSession.ActiveCalls.IsEmpty)
                    {
                        // The key-and-value overload removes the position only if it still maps to
                        // this exact instance, so a newer session under the same position ID is
                        // left in place.
                        _positionSessions.TryRemove(
                            new KeyValuePair<string, PelvirelPositionSession>(session.PositionId, session.PositionSession));
                    }
                }
            }
            // Disconnect WebSocket
            await _webSocketManager.DisconnectForCallAsync(session);

            // Router stats are keyed by the same MaxCtGuid as the session.
            _rtpRouter.ClearStats(maxCtGuid);
            
            // Drop the single-flight cache entry so a recycled MaxCtGuid can be
            // re-initialised cleanly if Pelvirel ever reuses one.
            _wsStartByMaxCtGuid.TryRemove(maxCtGuid, out _);
            
            _logger.Information("Pelvirel call {SipToLrdiId} ended successfully", maxCtGuid);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error ending Pelvirel call session {SipToLrdiId}", maxCtGuid);
        } finally
        {
            // In finally so the counter drops even if the disconnect throws, balancing the
            // increment made in OnCallStarted.
            Interlocked.Decrement(ref _liveCallSessions);
        }
        
    }

    
    /// <summary>
    /// Returns null when no session exists under the key, including after EndSession or Dispose has
    /// removed it.
    /// </summary>
    public PelvirelLrdiSession? GetSession(string maxCtGuid)
    {
        return _callSessions.TryGetValue(maxCtGuid, out var session) ? session : null;
    }

    /// <summary>
    /// Volatile.Read returns the latest value written by the Interlocked updates without taking a
    /// lock.
    /// </summary>
    internal int ActiveCallCount => Volatile.Read(ref _liveCallSessions);
    
    /// <summary>
    /// Returns the sessions currently in the call map; EndSession and Dispose remove ended sessions
    /// from it.
    /// </summary>
    public IEnumerable<PelvirelLrdiSession> GetActiveSessions()
    {
        return _callSessions.Values;
    }
    
    /// <summary>
    /// Clears only the in-memory maps and adjusts the counter; it makes no calls to the WebSocket
    /// manager, RTP router or buffer sink, and a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _logger.Information("Disposing PelvirelCallSessionManager with {CallCount} active calls, {PositionCount} positions",
            _callSessions.Count, _positionSessions.Count);

        if (!_callSessions.IsEmpty)
        {
            _logger.Warning("Disposing with {Count} active call sessions still present", _callSessions.Count);
        }

        // Clean up sessions
        foreach (var maxCtGuid in _callSessions.Keys)
        {
            // Decrements only for keys this loop actually removed, so an EndSession running at the
            // same time for the same key cannot cause a second decrement.
            if (_callSessions.TryRemove(maxCtGuid, out _))
                Interlocked.Decrement(ref _liveCallSessions);
        }
        _positionSessions.Clear();
        _wsStartByMaxCtGuid.Clear();
        // OnCallStarted starts refusing calls only once this flag is set.
        _disposed = true;
    }
}
