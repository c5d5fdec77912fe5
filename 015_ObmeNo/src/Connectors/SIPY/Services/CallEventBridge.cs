/*
 * Connects a SIP capture library's calls, dialogs and participants to the assist session bridge
 * and the RTP router, keyed by capture identifier. MonitorCall attaches call-level handlers, and
 * each dialog's state transitions then create or fetch the session, record analytics, attach
 * per-participant RTP handlers that feed HandleRtpPacket, and start the downstream call once media
 * is established. A position-to-capture map lets a new session that claims an agent position
 * already held by another live call end one of the two. With a metadata provider, competing claims
 * are ordered by confirmation time and sequence, and media release waits until the previous holder
 * has been retired. Position state is guarded by _positionBindingGate; where a session's
 * LifecycleLock is also needed it is taken first. HandleCallEmpty and Dispose detach handlers and
 * clear the maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SIP.Transfer;
using ObmeNo.Models.Realtime;
using Serilog;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Handles all SIP event subscriptions and coordinates event flow across SipCall, Dialog, Participants, and Streams
/// Manages the lifecycle of subscriptions to prevent memory leaks
/// </summary>
public class CallEventBridge : IDisposable
{
    /// <summary>
    /// Logger scoped to this class; every log call below goes through it.
    /// </summary>
    private readonly Serilog.ILogger _logger;
    private readonly IAssistSessionBridge _sessionBridge;
    private readonly RtpRouter _rtpRouter;
    /// <summary>
    /// Optional processor that is offered source-side RTP before routing and may consume a packet
    /// so it is never routed.
    /// </summary>
    private readonly LanguageLineTransferEventProcessor? _languageLineTransferProcessor;
    /// <summary>
    /// When non-null, position binding switches to the admission path, and call initiation goes
    /// through the provider instead of the session bridge directly.
    /// </summary>
    private readonly IWireCallMetadataProvider? _wireCallMetadataProvider;
    /// <summary>
    /// Set only when a metadata provider exists and the session bridge also implements the external
    /// position interface; otherwise external resolutions are never received.
    /// </summary>
    private readonly IAssistExternalPositionSource? _externalPositionSource;
    /// <summary>
    /// Incremented under _positionBindingGate for every new PositionAdmission, so two sessions
    /// confirmed at the same instant still get a strict order.
    /// </summary>
    private long _positionAdmissionSequence;
    /// <summary>
    /// Incremented under _positionBindingGate each time a new ProviderPositionAdmission replaces
    /// the record for a position.
    /// </summary>
    private long _providerPositionAdmissionGeneration;

    // Track active calls being monitored
    private readonly ConcurrentDictionary<string, SIPCall> _activeCalls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per capture, each monitored dialog mapped to whether it last reached Completed, Terminated
    /// or Rejected; read and removed by HandleCallEmpty to decide whether the source finished
    /// terminally.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<SIPDialog, bool>> _sourceDialogCompletions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Position id as a decimal string mapped to the capture that currently owns it. On the
    /// admission path, multi-step changes happen under _positionBindingGate.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _positionToCall = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the three plain dictionaries below, the multi-step updates to _positionToCall, both
    /// admission counters and the one-time setting of _disposed.
    /// </summary>
    private readonly object _positionBindingGate = new();
    /// <summary>
    /// Per capture, the ordering record used when sessions contend for a position; it is replaced
    /// when the capture's session identity changes.
    /// </summary>
    private readonly Dictionary<string, PositionAdmission> _positionAdmissions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per position key, the admission that tracks whether the previous holder's retirement must
    /// finish before this session's media is released.
    /// </summary>
    private readonly Dictionary<string, ProviderPositionAdmission> _providerPositionAdmissions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Transfer sessions waiting for a call-taker position. Under the gate, the transfer path or
    /// the external resolution path removes the entry, and whichever gets there first completes the
    /// admission.
    /// </summary>
    private readonly Dictionary<string, SipyCallSession> _pendingTransferPositions = new(StringComparer.OrdinalIgnoreCase);

    // Track participant RTP event subscriptions per call
    private readonly ConcurrentDictionary<string, List<(SIPParticipant Participant, SIPParticipant.RtpPacketReceived Handler)>> _participantSubscriptions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once, under _positionBindingGate, in Dispose; the event entry points read it without the
    /// lock and return early.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Without a transfer processor or metadata provider, every position claim takes the legacy
    /// path and calls are initiated directly through the session bridge.
    /// </summary>
    public CallEventBridge(Serilog.ILogger logger, IAssistSessionBridge sessionBridge, RtpRouter rtpRouter)
        : this(logger, sessionBridge, rtpRouter, null)
    {
    }

    internal CallEventBridge(
        Serilog.ILogger logger,
        IAssistSessionBridge sessionBridge,
        RtpRouter rtpRouter,
        LanguageLineTransferEventProcessor? languageLineTransferProcessor = null,
        IWireCallMetadataProvider? wireCallMetadataProvider = null)
    {
        // The logger context is enriched with this type so its entries can be filtered.
        _logger = logger.ForContext<CallEventBridge>();
        _sessionBridge = sessionBridge;
        _rtpRouter = rtpRouter;
        _languageLineTransferProcessor = languageLineTransferProcessor;
        _wireCallMetadataProvider = wireCallMetadataProvider;
        // Position-change and external-resolution handlers are attached only when a provider
        // exists, because both drive the admission path alone.
        if (_wireCallMetadataProvider != null)
        {
            _wireCallMetadataProvider.PositionChanged += OnWirePositionChanged;
            _externalPositionSource = sessionBridge as IAssistExternalPositionSource;
            if (_externalPositionSource != null)
            {
                _externalPositionSource.ExternalPositionResolved += OnExternalPositionResolved;
            }
        }

        // These bridge subscriptions last as long as this object and are detached in Dispose.
        _sessionBridge.BackendCallCreated += OnBackendCallCreated;
        _sessionBridge.CallEnded += OnCallEnded;
    }

    /// <summary>
    /// Start monitoring a call
    /// </summary>
    public void MonitorCall(SIPCall sipCall, string? callId, string? captureId)
    {
        // A call with no dialogs, or one arriving after disposal, is ignored before any handler is
        // attached.
        if (_disposed || sipCall.Dialogs.Count == 0)
        {
            _logger.Warning(
                "Cannot monitor call - Disposed={Disposed}, DialogCount={Count}",
                _disposed,
                sipCall.Dialogs.Count);
            return;
        }

        // The capture identifier keys every map in this class, so without one nothing can be
        // tracked.
        if (string.IsNullOrWhiteSpace(captureId))
        {
            _logger.CallWarning(callId, "Cannot monitor call - capture identifier missing");
            return;
        }

        if (string.IsNullOrWhiteSpace(callId))
        {
            _logger.Warning("Cannot monitor call with null CallId");
            return;
        }

        // TryAdd makes monitoring idempotent per capture, compared case-insensitively. A second
        // request returns before any handler is attached, so events are never handled twice.
        if (!_activeCalls.TryAdd(captureId, sipCall))
        {
            _logger.CallDebug(
                callId,
                "Call already being monitored for capture {CaptureId}; ignoring duplicate monitor request",
                captureId);
            return;
        }

        _logger.CallInformation(
            callId,
            "Started monitoring call for capture {CaptureId} with {DialogCount} dialog(s). Active Calls: {activeCalls}",
            captureId,
            sipCall.Dialogs.Count,
            _activeCalls.Count);

        // Subscribe to call-level events
        sipCall.OnCallEmpty += HandleCallEmpty;
        // Dialogs added later reach MonitorDialog through HandleDialogAdded with the same capture
        // identifier.
        sipCall.OnDialogAdded += HandleDialogAdded;

        // Process existing dialogs
        foreach (var dialog in sipCall.Dialogs.Values)
        {
            _logger.CallDebug(
                callId,
                "Monitor dialog {DialogKey} - State={State}, From={From}, To={To}",
                dialog.CurrentKey,
                dialog.CurrentState,
                dialog.From?.CanonicalAddress,
                dialog.To?.CanonicalAddress);
            // Existing dialogs may already be past Initial, so MonitorDialog catches them up
            // instead of waiting for a transition that has already happened.
            MonitorDialog(sipCall, dialog, captureId);
        }

        _logger.CallDebug(callId, "MonitorCall setup complete");
    }

    /// <summary>
    /// These three states count as a resolved source outcome, both when the tracking map is updated
    /// and in the final check in HandleCallEmpty.
    /// </summary>
    private static bool IsSourceResolved(DialogState state)
        => state is DialogState.Completed or DialogState.Terminated or DialogState.Rejected;

    /// <summary>
    /// Monitor a dialog
    /// </summary>
    private void MonitorDialog(SIPCall sipCall, SIPDialog dialog, string captureId)
    {
        // The dialog is registered before the call-id check, so a dialog with no call id still
        // counts toward the call-empty decision. TryAdd keeps the first value, and later
        // transitions overwrite it through the indexer.
        var sourceCompletions = _sourceDialogCompletions.GetOrAdd(captureId, _ => new());
        sourceCompletions.TryAdd(dialog, IsSourceResolved(dialog.CurrentState));

        // With no call id, no completion or state handlers are attached for this dialog.
        var callId = dialog.CallId;
        if (callId == null)
        {
            return;
        }

        // Logged with the dialog's current key and state as they are at subscribe time.
        _logger.CallInformation(callId, "Monitoring dialog {DialogId} (State={State})", dialog.CurrentKey, dialog.CurrentState);

        // Check if participants have already been created (dialog was already in Early state or later).
        _logger.CallDebug(
            callId,
            "Checking participants: From={From}, To={To}",
            dialog.From?.ParticipantId ?? "null",
            dialog.To?.ParticipantId ?? "null");

        // Subscribe to dialog completion event
        dialog.OnDialogCompleted += (sender, e) => HandleDialogCompleted(sipCall, e);

        // Subscribe to dialog state changes to detect when participants become available
        dialog.OnDialogStateChanged += (sender, e) => HandleDialogStateChangedDirect(sipCall, e);

        // The comparison relies on the declared order of DialogState, so any state declared after
        // Early also triggers catch-up. A dialog that also raises its Early transition can reach
        // HandleEarlyState twice; the reference check in SubscribeToParticipantRtp keeps that from
        // doubling RTP handlers.
        if (dialog.CurrentState >= DialogState.Early)
        {
            // The dialog is already in the Early phase and may have
            // just initialized participants from cached SDP, before
            // this monitor method reached the direct Early subscription.
            // Handle the phase once to recover from that interleaving.
            var timestamp = dialog.EarlyTimestamp ?? DateTime.UtcNow;
            // The timestamp is the dialog's recorded Early time if it has one, otherwise the
            // current UTC time.
            _logger.CallDebug(
                callId,
                "Dialog already in {State} at subscribe time — handling Early setup now (ts={CaptureTs})",
                dialog.CurrentState,
                timestamp);
            // Runs the same setup as the Initial-to-Early transition in
            // HandleDialogStateChangedDirect.
            HandleEarlyState(sipCall, dialog, captureId, callId, timestamp);
        }
    }

    /// <summary>
    /// Handle new dialog added
    /// </summary>
    private void HandleDialogAdded(SIPCall sipCall, SIPDialog dialog, string captureId, string? dialogCallId)
    {
        // The call id carried by the event is preferred over the dialog's own. Even with neither,
        // the dialog is still monitored so it counts toward the source-completion tracking.
        var callId = dialogCallId ?? dialog.CallId;
        if (callId == null)
        {
            _logger.Warning("Received OnDialogAdded with null CallId (CaptureId={CaptureId})", captureId);
            MonitorDialog(sipCall, dialog, captureId);
            return;
        }

        _logger.CallInformation(
            callId,
            "New dialog added for capture {CaptureId} - DialogKey={DialogKey}, State={State}",
            captureId,
            dialog.CurrentKey,
            dialog.CurrentState);
        MonitorDialog(sipCall, dialog, captureId);
    }

    /// <summary>
    /// Creates or fetches the session at the Early timestamp, prepares provider metadata, attaches
    /// RTP handlers, records Early analytics and starts backend registration. The registration task
    /// is not awaited, so this method returns before registration finishes.
    /// </summary>
    private void HandleEarlyState(SIPCall call, SIPDialog dialog, string captureId, string callId, DateTime timestamp)
    {
        var session = _sessionBridge.GetOrCreateSession(
            captureId,
            call,
            callId,
            dialog,
            timestamp);

        // With no session there is nothing to attach RTP to or register, so the dialog's Early
        // phase leaves no other trace.
        if (session != null)
        {
            if (_wireCallMetadataProvider != null)
            {
                _wireCallMetadataProvider.PrepareSession(session);
            }

            // RTP handlers are attached only after the session exists, because HandleRtpPacket
            // drops every packet whose capture has no session.
            SubscribeToDialogParticipantsIfReady(call, dialog, captureId);

            // Record analytics (Early arrival)
            _sessionBridge.RecordDialogState(
                captureId,
                timestamp,
                isEarly: true,
                isConfirmed: false,
                isCompleted: false);
            _sessionBridge.RegisterCallWithBackendAsync(session);
        }
    }

    /// <summary>
    /// Handle dialog state changes
    /// </summary>
    private void HandleDialogStateChangedDirect(
        SIPCall call,
        DialogStateChangedEventArgs e)
    {
        var dialog = e.Dialog;
        var oldState = e.PreviousState;
        var newState = e.NewState;
        var captureId = e.CaptureId;
        // The call id falls back from event to dialog to capture id, so logging and session
        // creation always have a key.
        var callId = e.CallId ?? dialog.CallId ?? captureId;
        var timestamp = e.PacketTimestamp;

        // The resolution flag is updated on every transition, so the map reflects the latest
        // state. Captures with no entry (never monitored, or already emptied) are skipped.
        if (_sourceDialogCompletions.TryGetValue(captureId, out var sourceDialogs))
        {
            sourceDialogs[dialog] = IsSourceResolved(newState);
        }

        // Every transition is logged, including the ones the branches below ignore.
        _logger.CallInformation(callId, "Dialog state transition: {Prev} -> {New}", oldState, newState);

        // 1. HANDLE PRE-ANSWER START (Early)
        // We initialize tracking and session here. 
        // Crucially, we DO NOT initiate the call resources yet.
        if (newState == DialogState.Early && oldState == DialogState.Initial)
        {
            // Early setup runs only from Initial. Other routes into Early rely on the catch-up in
            // MonitorDialog.
            _logger.CallDebug(callId, "Dialog entered Early state - participants created");
            // Shared with MonitorDialog's catch-up path, so both produce the same session setup.
            HandleEarlyState(call, dialog, captureId, callId, timestamp);
        }
        // 2. HANDLE CONFIRMED (200 OK, ACKed)
        else if (newState == DialogState.Confirmed)
        {
            // Signaling is settled, but we still wait for Established (Media)
            _sessionBridge.RecordDialogState(
                captureId,
                timestamp,
                isEarly: false,
                isConfirmed: true,
                isCompleted: false);
        }
        // 3. HANDLE MEDIA START (Established)
        // This is the definitive "Go" for resource initiation and recording.
        else if (newState == DialogState.Established)
        {
            // With a provider, the early session is re-prepared only when it reports that metadata
            // initialization is ready.
            if (_wireCallMetadataProvider != null)
            {
                // Looked up by capture id only; the session may not exist yet if the Early packet
                // was missed.
                var earlySession = _sessionBridge.GetSession(captureId);
                if (earlySession?.MetadataInitializationReady == true)
                {
                    _wireCallMetadataProvider.PrepareSession(earlySession);
                }
            }

            // Record analytics (Media start)
            _sessionBridge.RecordDialogState(
                captureId,
                timestamp,
                isEarly: false,
                isConfirmed: false,
                isCompleted: false);

            // With a metadata provider, use the 180 Ringing timestamp for the file start time instead of 200 OK,
            // so the call recording begins with the "Ringback" period.
            var captureTime = _wireCallMetadataProvider == null
                ? timestamp
                : dialog.EarlyTimestamp ?? timestamp;

            // Get or create session (in case Early packet came out of order)
            // IMPORTANT: Pass captureTime so we retroactively fix the file start time if session already exists
            var session = _sessionBridge.GetOrCreateSession(
                captureId,
                call,
                callId,
                dialog,
                captureTime);

            // A null session means creation was refused, so no position claim, initiation or
            // websocket start happens for this dialog.
            if (session != null)
            {
                if (_wireCallMetadataProvider != null)
                {
                    _sessionBridge.RecordDialogState(
                        captureId,
                        timestamp,
                        isEarly: false,
                        isConfirmed: false,
                        isCompleted: false);
                    // Records the Established packet time as this session's ordering key before
                    // any position contest. TryPreemptPositionWithAdmission reuses this record
                    // when the ids match, instead of falling back to ConfirmedStateTime or
                    // CreatedAt.
                    RegisterPositionAdmission(captureId, timestamp);
                }

                if (_wireCallMetadataProvider != null
                    && session.MetadataInitializationReady)
                {
                    // Same readiness gate as above, now applied to the session that
                    // GetOrCreateSession returned.
                    _wireCallMetadataProvider.PrepareSession(session);
                }

                // Ensure participants and RTP subscriptions are ready (safety net)
                SubscribeToDialogParticipantsIfReady(call, dialog, captureId);

                // NOW we initiate the downstream calls
                // because we have confirmed headers and active media.
                if (!call.IsTransferCandidate)
                {
                    // Transfer candidates skip both initiation and position binding here;
                    // HandleTransferDetected binds them after the sessions are linked. With a
                    // provider, initiation is delegated to it.
                    if (_wireCallMetadataProvider != null)
                    {
                        _wireCallMetadataProvider.OnSessionConfirmed(session);
                    }
                    else
                    {
                        // Without a provider, the bridge initiates the call directly at media
                        // start.
                        _sessionBridge.TryInitiateCall(session);
                    }

                    if (_wireCallMetadataProvider == null)
                    {
                        // Legacy binding uses the preferred agent position id as the resolved id,
                        // so the routing position, then the preferred position, supplies the name.
                        // Any displaced session is ended without waiting.
                        ExecutePreemption(
                            session.CallId,
                            TryPreemptPosition(session, captureId, session.PreferredAgentPosition?.Id).Preemption);
                    }
                }

                // Start websocket if not already done (safety net)
                _sessionBridge.EnsureWebSocketStartedAsync(session);
            }
        }
        // 4. HANDLE PLAYOUT (Bridge Audio)
        else if (newState == DialogState.EarlyMedia)
        {
            // EarlyMedia is logged only; no session or analytics work is done for it.
            _logger.CallDebug(callId, "EarlyMedia state detected for CaptureId={CaptureId}", captureId);
        }
        // 5. HANDLE TERMINATION (Bye)
        else if (newState == DialogState.Completed || newState == DialogState.Terminated || newState == DialogState.Rejected)
        {
            // Terminal states record the state the dialog left and the one it ended in; cleanup
            // itself waits for the call-empty event.
            _logger.CallInformation(callId, "Dialog terminated/completed: {PreviousState} -> {NewState}", oldState, newState);

            // Record analytics (Ended)
            _sessionBridge.RecordDialogState(
                captureId,
                timestamp,
                isEarly: false,
                isConfirmed: false,
                isCompleted: true,
                terminatedFromState: oldState,
                finalDialogState: newState);
        }
    }

    /// <summary>
    /// Subscribe to RTP events from participants once they're available
    /// </summary>
    private void SubscribeToDialogParticipantsIfReady(SIPCall sipCall, SIPDialog dialog, string captureId)
    {
        // A dialog without a call id cannot key the RTP handler's log context, so nothing is
        // subscribed.
        var callId = dialog.CallId;
        if (callId == null)
        {
            return;
        }

        // Either participant may exist alone; each present side is subscribed on its own, From as
        // Caller and To as CallTaker.
        if (dialog.From == null && dialog.To == null)
        {
            _logger.CallDebug(callId, "Participants not yet created for dialog");
            return;
        }

        // Subscribe to both Caller and CallTaker participants
        if (dialog.From != null)
        {
            SubscribeToParticipantRtp(sipCall, dialog, dialog.From, ParticipantRole.Caller, captureId);
        }

        if (dialog.To != null)
        {
            SubscribeToParticipantRtp(sipCall, dialog, dialog.To, ParticipantRole.CallTaker, captureId);
        }
    }

    /// <summary>
    /// Attaches one RTP handler per participant instance and records it per capture so
    /// HandleCallEmpty and Dispose can detach it. The role is fixed in the closure for every
    /// packet.
    /// </summary>
    private void SubscribeToParticipantRtp(SIPCall sipCall, SIPDialog dialog, SIPParticipant? participant, ParticipantRole role, string? captureId)
    {
        _logger.CallDebug(dialog.CallId, "SubscribeToParticipantRtp invoked - Role={Role}, Participant={Part}", role, participant?.ParticipantId);

        // Logs a warning and returns when either the participant or the dialog's call id is
        // missing.
        if (participant == null || dialog.CallId == null)
        {
            _logger.CallWarning(dialog.CallId, "Cannot subscribe to RTP - Participant={Part}", participant?.ParticipantId);
            return;
        }

        // Safe to dereference: the guard above returned when the call id was null.
        var callId = dialog.CallId!;
        // One handler list per capture, shared by both roles and every dialog of the call.
        var subs = _participantSubscriptions.GetOrAdd(captureId!, _ => new());

        // Both counters belong to this one handler's closure, so each subscription counts its
        // packets from 1 on its own.
        long captureIdOverrideLogged = 0;
        long rtpPacketCount = 0;

        // Create a closure-scoped handler that passes the correct role to HandleRtpPacket
        SIPParticipant.RtpPacketReceived handler = (evtCaptureId, participantCallId, packet, direction) =>
        {
            try
            {
                // A non-blank capture id from the event wins over the one captured at subscribe
                // time; the call id likewise prefers the participant's value.
                var effectiveCaptureId = string.IsNullOrWhiteSpace(evtCaptureId) ? captureId! : evtCaptureId!;
                var effectiveCallId = participantCallId ?? dialog.CallId ?? callId;

                // Warn once if event CaptureId differs from closure (should never happen, but catch it if it does)
                if (effectiveCaptureId != captureId && Interlocked.CompareExchange(ref captureIdOverrideLogged, 1, 0) == 0)
                {
                    _logger.CallWarning(
                        callId,
                        "RTP captureId override: evtCaptureId={EvtCaptureId}, closureCaptureId={ClosureCaptureId}, effective={Effective}, Role={Role}, Participant={Pid}",
                        evtCaptureId, captureId, effectiveCaptureId, role, participant.ParticipantId);
                }

                // Incremented atomically because packets may arrive concurrently; the value drives
                // sampled logging in HandleRtpPacket.
                var packetNum = Interlocked.Increment(ref rtpPacketCount);
                HandleRtpPacket(sipCall, dialog, participant, role, effectiveCaptureId, effectiveCallId, packet, direction, packetNum);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so one failing packet does not propagate
                // into the participant's packet dispatch.
                _logger.CallError(callId, ex, "Error in RTP event handler");
            }
        };

        // The list is a plain List shared with HandleCallEmpty and Dispose, which lock the same
        // instance before touching it.
        lock (subs)
        {
            // Prevent duplicate handler subscriptions for the same participant instance.
            if (subs.Any(s => ReferenceEquals(s.Participant, participant)))
            {
                // Matching uses reference equality, so a new participant object with the same id
                // gets its own handler, while a repeat call for the same instance is ignored.
                _logger.CallDebug(callId, "Already subscribed to RTP for {Role} participant {ParticipantId} (instance {Hash})", role, participant.ParticipantId, participant.GetHashCode());
                return;
            }

            // The entry is recorded before subscribing and removed if subscribing throws, so the
            // list holds only handlers that were actually attached.
            subs.Add((participant, handler));
            try
            {
                // Runs while the list lock is held, so a concurrent cleanup of this capture waits
                // until it returns.
                participant.SubscribeAndReplayBufferedPackets(handler);
            }
            catch
            {
                subs.Remove((participant, handler));
                throw;
            }
        }

        // Only reached when a new handler was attached; the duplicate case returned above.
        _logger.CallInformation(callId, "Subscribed to RTP events for {Role} participant {ParticipantId} (instance {Hash})", role, participant.ParticipantId, participant.GetHashCode());
    }

    /// <summary>
    /// Handle RTP packet received from a participant
    /// </summary>
    private void HandleRtpPacket(
        SIPCall sipCall,
        SIPDialog dialog,
        SIPParticipant participant,
        ParticipantRole role,
        string captureId,
        string? dialogCallId,
        RTPPacket rtpPacket,
        RTPStreamMatchDirection? direction,
        long packetCount)
    {
        // With neither a call id from the handler nor from the dialog, the packet is dropped
        // without logging.
        var callId = dialogCallId ?? dialog.CallId;
        if (callId == null)
        {
            return;
        }

        // Sampled logging: the first packet and every 10,000th (10000, 20000, …) per handler are
        // logged, so the hot path writes almost nothing.
        if (packetCount == 1 || (packetCount % 10000 == 0))
        {
            _logger.CallVerbose(
                callId,
                "RTP packet received - Role={Role}, Direction={Direction}, Seq={Seq}, Size={Size}",
                role,
                direction,
                rtpPacket.Packet?.Header?.SequenceNumber,
                rtpPacket.Packet?.Payload?.Length);

            if (packetCount == 1)
            {
                // The first packet logs the callback's participant next to the session's live and
                // pinned participant ids, so a mismatch between them shows up in one entry.
                var session = _sessionBridge.GetSession(captureId);
                _logger.CallDebug(callId,
                    "First RTP callback for {Role}: CaptureId={CaptureId}, CallbackPid={Pid} (hash={Hash}), " +
                    "DialogCallId={DlgCallId}, SessionCallerPid={SessionCallerPid}, SessionCallTakerPid={SessionCallTakerPid}, " +
                    "PinnedCallerPid={PinnedCallerPid}, PinnedCallTakerPid={PinnedCallTakerPid}, PlatformCreated={PlatformCreated}",
                    role, captureId, participant.ParticipantId, participant.GetHashCode(),
                    dialogCallId,
                    session?.CallerParticipant?.ParticipantId,
                    session?.CallTakerParticipant?.ParticipantId,
                    session?.BackendCallerParticipantId,
                    session?.BackendCallTakerParticipantId,
                    session?.PlatformCallCreated);
            }
        }

        try
        {
            // Look up session to route packet
            var session = _sessionBridge.GetSession(captureId);
            if (session == null)
            {
                // Dropped packets use the same sampling; the check against 1 covers the first
                // packet.
                if (packetCount <= 1 || packetCount % 10000 == 0)
                {
                    _logger.CallWarning(callId,
                        "RTP dropped — no session for CaptureId={CaptureId}, Role={Role}, PacketCount={PacketCount}",
                        captureId, role, packetCount);
                }
                // A packet that arrives before the session exists, or after it is gone, is
                // discarded.
                return; // No session - drop packet
            }

            // Language Line Transfer silence detection
            if (_languageLineTransferProcessor != null
                && direction is (null or RTPStreamMatchDirection.Source)
                && _languageLineTransferProcessor.TryProcess(session, participant, role, rtpPacket))
            {
                // Only packets with no direction or a Source direction are offered to the transfer
                // processor; a true result means it consumed the packet, so routing is skipped.
                return;
            }

            // Route packet to appropriate destinations based on role/direction
            _rtpRouter.RouteRtpPacket(
                session,
                participant,
                role,
                rtpPacket,
                direction);
        }
        catch (Exception ex)
        {
            // Routing failures are logged per packet and do not stop later packets.
            _logger.CallError(callId, ex, "Error handling RTP packet");
        }
    }

    /// <summary>
    /// Handle dialog completion
    /// </summary>
    private void HandleDialogCompleted(SIPCall sipCall, DialogCompletedEventArgs e)
    {
        // Logging only; state bookkeeping for completion happens in the state-changed handler.
        var callId = e.CallId ?? e.Dialog.CallId;
        if (callId == null)
        {
            return;
        }

        _logger.CallInformation(
            callId,
            "Dialog completed (State={State}, Dialog Count: {DialogCount})",
            e.FinalState,
            sipCall.Dialogs.Count);
    }

    /// <summary>
    /// Handle call empty (all dialogs removed) - cleanup subscriptions
    /// </summary>
    private void HandleCallEmpty(SIPCall sipCall, string captureId, string? callId)
    {
        // A missing call id is logged, but cleanup still runs using the capture id as the log key.
        if (callId == null)
        {
            _logger.Warning("Received OnCallEmpty with null CallId");
        }

        var effectiveCallId = callId ?? captureId;

        _logger.CallInformation(
            effectiveCallId,
            "Call empty for capture {CaptureId} - all dialogs removed",
            captureId);

        try
        {
            // True only if tracking existed, held at least one dialog, and every dialog was
            // recorded resolved or is resolved now. For example, one Terminated and one Confirmed
            // dialog give false. TryRemove also drops the tracking in either case.
            var hasAuthoritativeSourceWinner = _sourceDialogCompletions.TryRemove(captureId, out var sourceDialogs)
                && !sourceDialogs.IsEmpty
                && sourceDialogs.All(entry => entry.Value || IsSourceResolved(entry.Key.CurrentState));

            // The terminal-lifecycle interface is optional on the bridge; without it no source
            // outcome is reported.
            if (_sessionBridge is IAssistTerminalCallLifecycle sourceLifecycle)
            {
                // The terminal decision is made before the bridge is told the SIP call completed.
                if (hasAuthoritativeSourceWinner)
                {
                    // Every monitored source dialog reached a terminal state.
                    sourceLifecycle.MarkSourceTerminalCompletion(captureId, sipCall);
                }
                else
                {
                    // No monitored source dialog was terminal. Forget only this
                    // level.
                    sourceLifecycle.ForgetSourceCompletion(captureId, sipCall);
                }
            }

            // The bridge is notified before local tracking is removed.
            _sessionBridge.NotifySipCallCompleted(captureId);

            // Remove from active calls
            _activeCalls.TryRemove(captureId, out _);
            // Releases every position this capture still owns, so a later call can claim them
            // without preempting a finished capture.
            RemovePositionBinding(captureId);

            // Unsubscribe from participant events to prevent memory leaks
            if (_participantSubscriptions.TryRemove(captureId, out var subscriptions))
            {
                // The same lock as in SubscribeToParticipantRtp, so cleanup does not interleave
                // with a subscription still in progress.
                lock (subscriptions)
                {
                    foreach (var (participant, handler) in subscriptions)
                    {
                        try
                        {
                            // Detached through the participant's event directly; a failure for one
                            // participant is logged and the rest are still detached.
                            participant.OnRTPPacketReceived -= handler;
                        }
                        catch (Exception ex)
                        {
                            _logger.CallWarning(effectiveCallId, ex, "Error unsubscribing from participant RTP events");
                        }
                    }
                    subscriptions.Clear();
                }
            }

            // Lets the transfer processor drop whatever it holds for this capture.
            _languageLineTransferProcessor?.RemoveCall(captureId);

            // Unsubscribe from call-level events
            sipCall.OnCallEmpty -= HandleCallEmpty;
            // Detaching the call-level handlers means a repeated empty event from this call is not
            // handled by this bridge again.
            sipCall.OnDialogAdded -= HandleDialogAdded;

            // Router statistics for the capture are cleared last.
            _rtpRouter.ClearStats(captureId);
        }
        catch (Exception ex)
        {
            // A failure is logged, and the cleanup steps after the failing one are skipped for
            // this capture.
            _logger.CallError(effectiveCallId, ex, "Error handling call empty");
        }
    }

    /// <summary>
    /// Handle transfer detection
    /// </summary>
    public async Task HandleTransferDetected(TransferResult result, SIPCall newCall, string newCallId)
    {
        // Transfers after disposal are ignored, so nothing is linked or bound.
        if (_disposed)
        {
            return;
        }

        // The original capture id links the new call's session to the old one in the bridge.
        var originalCaptureId = result.OriginalCallCaptureId;

        _logger.CallInformation(
            newCallId,
            "Transfer detected: Original={OriginalCaptureId} New={NewCaptureId} From={From} To={To}",
            originalCaptureId,
            newCall.CaptureId,
            result.FromExtension,
            result.ToExtension);

        // Delegate to session bridge to link the sessions
        await _sessionBridge.HandleTransferAsync(originalCaptureId, newCall, result);

        // Re-home the position binding to the new call (if there is one)
        if (newCall.CaptureId != null)
        {
            // After linking, the new capture's session is looked up; without one there is nothing
            // to bind.
            var newSession = _sessionBridge.GetSession(newCall.CaptureId);
            if (newSession == null)
            {
                return;
            }

            // Legacy binding happens only when a call-taker position is known. No resolved id is
            // passed, so the call-taker position, then the caller position, is used.
            if (_wireCallMetadataProvider == null)
            {
                if (newSession.CallTakerPosition != null)
                {
                    var binding = TryPreemptPosition(newSession, newCall.CaptureId);
                    ExecutePreemption(newSession.CallId, binding.Preemption);
                }
                return;
            }

            // Under the gate the session is parked as pending before its position is read, so
            // OnExternalPositionResolved either finds the pending entry or the position is already
            // known here, and only one of them completes the admission.
            long? positionId;
            lock (_positionBindingGate)
            {
                _pendingTransferPositions[newCall.CaptureId] = newSession;
                positionId = newSession.CallTakerPosition?.Id;
                if (positionId.HasValue)
                {
                    // The position is already known, so the claim is withdrawn at once and the
                    // admission is completed directly below.
                    _pendingTransferPositions.Remove(newCall.CaptureId);
                }
            }
            if (positionId.HasValue)
            {
                // Runs outside the gate because TryPreemptPosition takes the gate itself.
                CompleteTransferProviderAdmission(newSession, positionId.Value);
            }
            else
            {
                // Pure-IP transfers have no Position/DeviceInfo/MetadataUpdate stream
                if (!_wireCallMetadataProvider.CompleteSessionWithoutMetadata(newSession))
                {
                    // When the provider cannot complete without metadata, the pending entry is
                    // dropped only if it still holds this same session, so a later external
                    // resolution for it is ignored.
                    lock (_positionBindingGate)
                    {
                        if (_pendingTransferPositions.TryGetValue(newCall.CaptureId, out var pending)
                            && ReferenceEquals(pending, newSession))
                        {
                            _pendingTransferPositions.Remove(newCall.CaptureId);
                        }
                    }
                    return;
                }

                lock (_positionBindingGate)
                {
                    // Metadata can synchronously win the start race. Its
                    // delayed synthetic fallback must then find no claim, and
                    // must only consume a claim for the session it snapshotted.
                    positionId = newSession.CallTakerPosition?.Id;
                    // The position is read again because completing the session may have set it. A
                    // missing or replaced pending entry means the external resolution path has
                    // already claimed it.
                    if (!positionId.HasValue
                        || !_pendingTransferPositions.TryGetValue(newCall.CaptureId, out var pending)
                        || !ReferenceEquals(pending, newSession))
                    {
                        return;
                    }

                    _pendingTransferPositions.Remove(newCall.CaptureId);
                }
                // Completed outside the gate for the same reason as above.
                CompleteTransferProviderAdmission(newSession, positionId.Value);
            }
        }
    }

    /// <summary>
    /// Handle call expiry event
    /// </summary>
    public void HandleCallExpired(SIPCall sipCall, string captureId, string? callId, string reason)
    {
        // Expiry after disposal is ignored.
        if (_disposed)
        {
            return;
        }

        var effectiveCallId = callId ?? captureId;

        _logger.CallWarning(effectiveCallId, "Call expired (Reason={Reason}) for capture {CaptureId}", reason, captureId);

        // Expiry reuses the call-empty path, so expired calls go through the same
        // source-completion decision, unbinding and RTP detachment.
        HandleCallEmpty(sipCall, captureId, callId);
    }

    /// <summary>
    /// If a new session arrives for a position that's already bound to a
    /// different call, end the older duplicate.
    ///
    /// The binding decision is made synchronously; the existing session is
    /// ended only after that decision completes.
    /// </summary>
    private PositionBindingDecision TryPreemptPosition(
        SipyCallSession session,
        string? captureId,
        long? resolvedPositionId = null)
    {
        // The provider's presence alone picks the path; the two paths differ in ordering and in
        // whether media release is gated.
        if (_wireCallMetadataProvider != null)
        {
            return TryPreemptPositionWithAdmission(session, captureId, resolvedPositionId);
        }

        return TryPreemptPositionLegacy(session, captureId, resolvedPositionId);
    }

    /// <summary>
    /// The new claim always wins: any other live holder is displaced and the incoming session is
    /// always admitted.
    /// </summary>
    private PositionBindingDecision TryPreemptPositionLegacy(
        SipyCallSession session,
        string? captureId,
        long? resolvedPositionId)
    {
        // With a resolved position, prefer the routing position; otherwise use the
        // call target position, falling back to the caller position.
        var newPosition = resolvedPositionId.HasValue
            ? session.RoutingPosition ?? session.PreferredAgentPosition
            : session.CallTakerPosition ?? session.CallerPosition;
        // An explicit resolved id wins over the position object's id. For example, resolved id 7
        // with a routing position of id 9 gives key "7" and no name, because the ids differ, so
        // the preemption reports "7".
        var newPositionId = resolvedPositionId ?? newPosition?.Id;

        if (newPositionId == null)
        {
            // With no position id there is nothing to bind, so the session is not admitted and
            // nothing is preempted.
            return new PositionBindingDecision(false, null);
        }

        // Keys are decimal strings of the id, matching every other lookup in this class.
        var positionKey = newPositionId.Value.ToString();
        var positionName = newPosition != null && newPosition.Id == newPositionId
            ? newPosition.Name
            : null;

        PositionPreemption? preemption = null;

        // A binding already owned by the same capture is not a conflict.
        if (_positionToCall.TryGetValue(positionKey, out var existingCaptureId)
            && !string.Equals(existingCaptureId, captureId, StringComparison.OrdinalIgnoreCase))
        {
            // Removing the pair removes the entry only if it still maps to that capture, so a
            // concurrent rebinding to a third capture is left alone.
            if (_positionToCall.TryRemove(new KeyValuePair<string, string>(positionKey, existingCaptureId)))
            {
                // Only a session the bridge still tracks is preempted; a stale owner is just
                // unbound.
                var sessionStillTracked = _sessionBridge.GetSession(existingCaptureId);
                if (sessionStillTracked != null)
                {
                    preemption = new PositionPreemption(existingCaptureId, positionName ?? positionKey);
                }
            }
        }

        // Any other position this capture held is released, so in this path a capture owns at most
        // one position.
        RemovePositionBinding(captureId);
        _positionToCall[positionKey] = captureId!;

        // Admitted even when nothing was preempted.
        return new PositionBindingDecision(true, preemption);
    }

    /// <summary>
    /// The later-confirmed session keeps the position, and the whole decision is made under
    /// _positionBindingGate.
    /// </summary>
    private PositionBindingDecision TryPreemptPositionWithAdmission(
        SipyCallSession session,
        string? captureId,
        long? resolvedPositionId)
    {
        var newPosition = resolvedPositionId.HasValue
            ? session.RoutingPosition ?? session.PreferredAgentPosition
            : session.CallTakerPosition ?? session.CallerPosition;
        var newPositionId = resolvedPositionId ?? newPosition?.Id;
        if (newPositionId == null)
        {
            return new PositionBindingDecision(false, null);
        }

        var positionKey = newPositionId.Value.ToString();
        var positionName = newPosition != null && newPosition.Id == newPositionId
            ? newPosition.Name
            : null;
        string? preemptedCaptureId = null;

        PositionAdmission incomingAdmission;

        lock (_positionBindingGate)
        {
            // Refuses under the gate if disposed, if the session has ended, or if it is no longer
            // the bridge's current session for this capture.
            if (_disposed || session.SessionEnded || _sessionBridge.GetSession(captureId!) != session)
            {
                return new PositionBindingDecision(false, null);
            }

            // Falls back to CreatedAt only when no matching admission exists; one recorded at
            // Established keeps its earlier time.
            var confirmedAt = session.ConfirmedStateTime ?? session.CreatedAt;
            incomingAdmission = GetOrCreatePositionAdmissionLocked(session, confirmedAt);

            if (_positionToCall.TryGetValue(positionKey, out var existingCaptureId)
                && !string.Equals(existingCaptureId, captureId, StringComparison.OrdinalIgnoreCase))
            {
                var existingSession = _sessionBridge.GetSession(existingCaptureId);
                // An ended or untracked owner is not contested, so the incoming session simply
                // takes the position.
                if (existingSession != null && !existingSession.SessionEnded)
                {
                    var existingConfirmedAt = existingSession.ConfirmedStateTime ?? existingSession.CreatedAt;
                    var existingAdmission = GetOrCreatePositionAdmissionLocked(existingSession, existingConfirmedAt);
                    // A negative result means the incoming session was confirmed earlier and
                    // loses. For example, existing at t=5s and incoming at t=3s ends the incoming.
                    // With equal times, the higher sequence wins.
                    if (ComparePositionAdmissions(incomingAdmission, existingAdmission) < 0)
                    {
                        preemptedCaptureId = captureId;
                    }
                    else
                    {
                        // The existing owner loses, so its binding is removed only if it still
                        // points to that capture.
                        _positionToCall.TryRemove(
                            new KeyValuePair<string, string>(positionKey, existingCaptureId));
                        preemptedCaptureId = existingCaptureId;
                    }
                }
            }

            // Unless it lost, the incoming session takes the binding; other positions it held are
            // released, but this key is kept.
            if (!string.Equals(preemptedCaptureId, captureId, StringComparison.OrdinalIgnoreCase))
            {
                RemovePositionBindingLocked(captureId, positionKey);
                _positionToCall[positionKey] = captureId!;
            }

            // The incoming session lost, so it is not admitted and the preemption names itself;
            // CompleteProviderAdmission then ends it.
            if (string.Equals(preemptedCaptureId, captureId, StringComparison.OrdinalIgnoreCase))
            {
                return new PositionBindingDecision(
                    false,
                    new PositionPreemption(captureId!, positionName ?? positionKey));
            }

            _providerPositionAdmissions.TryGetValue(positionKey, out var prior);
            var incomingProviderAdmission = prior;
            // A record already held by this same session is reused, so repeated events keep one
            // generation.
            if (incomingProviderAdmission == null || !ReferenceEquals(incomingProviderAdmission.Session, session))
            {
                // A new record chains the previous record's retirement. It starts with retirement
                // pending if someone is being preempted or the previous retirement has not
                // completed successfully.
                var priorRetirement = prior?.RetirementCompletion.Task ?? Task.CompletedTask;
                incomingProviderAdmission = new ProviderPositionAdmission(
                    session,
                    ++_providerPositionAdmissionGeneration,
                    preemptedCaptureId != null || !priorRetirement.IsCompletedSuccessfully,
                    priorRetirement);
                _providerPositionAdmissions[positionKey] = incomingProviderAdmission;
            }

            PositionPreemption? preemption = preemptedCaptureId == null
                ? null
                : new PositionPreemption(preemptedCaptureId, positionName ?? positionKey);
            // Returned under the gate together with the provider record that later gates media
            // release.
            return new PositionBindingDecision(true, preemption, incomingProviderAdmission);
        }
    }

    /// <summary>
    /// Logs and ends the named session without waiting; the returned task is discarded, so a
    /// failure there is not seen here.
    /// </summary>
    private void ExecutePreemption(string? callId, PositionPreemption? preemption)
    {
        if (preemption is not { } value)
        {
            return;
        }

        _logger.CallInformation(
            callId,
            "Preempting session {Existing} for position {Position}",
            value.CaptureId,
            value.Position);
        _ = _sessionBridge.ForceEndSessionAsync(value.CaptureId, "preempted_by_new_call_on_position");
    }

    /// <summary>
    /// Runs after the binding decision. It decides whether media is released now, after the
    /// previous holder retires, or never; releaseMedia is the caller's start action.
    /// </summary>
    private void CompleteProviderAdmission(
        SipyCallSession session,
        string captureId,
        long positionId,
        PositionBindingDecision binding,
        Action releaseMedia)
    {
        // Not admitted: metadata initialization is cancelled. If the preemption names the incoming
        // session itself, that session is ended.
        if (!binding.IncomingAdmitted)
        {
            session.CancelMetadataInitialization();
            ExecutePreemption(session.CallId, binding.Preemption);
            return;
        }

        var admission = binding.ProviderAdmission;
        // Without a provider record there is no media gate to open.
        if (admission is null)
        {
            return;
        }

        // Nothing to retire, so media may be released now, still subject to the checks in
        // TryReleaseProviderMedia.
        if (!admission.RetirementPending)
        {
            TryReleaseProviderMedia(
                session,
                captureId,
                positionId,
                admission,
                retirementCompleted: false,
                releaseMedia);
            return;
        }

        // Only the first caller drives retirement; later callers wait for its completion task
        // before releasing.
        if (!admission.TryBeginRetirement())
        {
            _ = ReleaseProviderMediaAfterRetirementAsync(session, captureId, positionId, admission, releaseMedia);
            return;
        }

        // The retirement task is started and not awaited; its failures are handled inside it.
        _ = CompleteProviderRetirementAndReleaseMediaAsync(
            session,
            captureId,
            positionId,
            admission,
            binding.Preemption,
            releaseMedia);
    }

    private async Task CompleteProviderRetirementAndReleaseMediaAsync(
        SipyCallSession session,
        string captureId,
        long positionId,
        ProviderPositionAdmission admission,
        PositionPreemption? preemption,
        Action releaseMedia)
    {
        try
        {
            // With nothing to preempt, only the previous record's retirement is awaited.
            var retiredSession = Task.CompletedTask;
            if (preemption is { } value)
            {
                _logger.CallInformation(
                    session.CallId,
                    "Preempting session {Existing} for position {Position}",
                    value.CaptureId,
                    value.Position);
                retiredSession = _sessionBridge.ForceEndSessionAsync(
                    value.CaptureId,
                    "preempted_by_new_call_on_position");
            }

            // Waits for both the displaced session's end and the chained earlier retirement before
            // media can flow.
            await Task.WhenAll(retiredSession, admission.PriorRetirement).ConfigureAwait(false);
            // Completing the source wakes waiters and lets the next admission for this position
            // see a successful retirement.
            admission.RetirementCompletion.TrySetResult(true);
            // Passing true clears the pending flag even if release is then refused.
            TryReleaseProviderMedia(session, captureId, positionId, admission, true, releaseMedia);
        }
        catch (Exception ex)
        {
            _logger.CallError(
                session.CallId,
                ex,
                "Could not complete prior-session retirement before releasing media for position {Position}",
                positionId);

            // Rolls back under the gate only if this record is still current: the record and the
            // incoming binding are removed, and the previous owner is restored if it is still
            // live.
            lock (_positionBindingGate)
            {
                var positionKey = positionId.ToString();
                if (_providerPositionAdmissions.TryGetValue(positionKey, out var current)
                    && ReferenceEquals(current, admission))
                {
                    _providerPositionAdmissions.Remove(positionKey);
                    _positionToCall.TryRemove(new KeyValuePair<string, string>(positionKey, captureId));
                    if (preemption is { } value
                        && _sessionBridge.GetSession(value.CaptureId) is { SessionEnded: false })
                    {
                        // Restore the binding to the existing call while it is still active.
                        _positionToCall[positionKey] = value.CaptureId;
                    }
                }
            }

            // Faulting the source makes waiters' awaits throw, and a later admission sees it did
            // not complete successfully, so that admission starts with retirement pending.
            admission.RetirementCompletion.TrySetException(ex);
            try
            {
                // The incoming session is ended because its claim could not be completed; a
                // failure here is logged only.
                await _sessionBridge.ForceEndSessionAsync(
                    captureId,
                    "position_preemption_failed").ConfigureAwait(false);
            }
            catch (Exception endEx)
            {
                _logger.CallError(
                    session.CallId,
                    endEx,
                    "Could not end incoming session after position preemption failed");
            }
        }
    }

    private async Task ReleaseProviderMediaAfterRetirementAsync(
        SipyCallSession session,
        string captureId,
        long positionId,
        ProviderPositionAdmission admission,
        Action releaseMedia)
    {
        try
        {
            // Throws if the retirement faulted, in which case media is not released and the error
            // is logged.
            await admission.RetirementCompletion.Task.ConfigureAwait(false);
            TryReleaseProviderMedia(session, captureId, positionId, admission, true, releaseMedia);
        }
        catch (Exception ex)
        {
            _logger.CallError(
                session.CallId,
                ex,
                "Could not release deferred media readiness for position {Position}",
                positionId);
        }
    }

    /// <summary>
    /// Releases media only while this session still holds both the binding and the current provider
    /// record; the check and the release happen under both locks.
    /// </summary>
    private void TryReleaseProviderMedia(
        SipyCallSession session,
        string captureId,
        long positionId,
        ProviderPositionAdmission expectedAdmission,
        bool retirementCompleted,
        Action releaseMedia)
    {
        // The session lock is taken before the gate, the same order used by the lifecycle
        // handlers, so release cannot interleave with those handlers' binding changes.
        lock (session.LifecycleLock)
        {
            // Evaluated under the session lock so the session cannot end between this check and
            // the release.
            var stillCurrentSession = !_disposed
                && !session.SessionEnded
                && _sessionBridge.GetSession(captureId) == session;

            lock (_positionBindingGate)
            {
                if (retirementCompleted)
                {
                    // Cleared whenever the retirement has finished, whether or not release goes
                    // ahead below.
                    expectedAdmission.RetirementPending = false;
                }

                // Release requires the current session, a binding to this capture, and this exact
                // record as the current provider admission.
                if (!stillCurrentSession
                    || !_positionToCall.TryGetValue(positionId.ToString(), out var currentCaptureId)
                    || !string.Equals(currentCaptureId, captureId, StringComparison.OrdinalIgnoreCase)
                    || !_providerPositionAdmissions.TryGetValue(positionId.ToString(), out var current)
                    || !ReferenceEquals(current, expectedAdmission))
                {
                    // After a finished retirement, a record that is still stored but whose
                    // position now has another owner or none is removed, so it does not hold the
                    // position's slot.
                    if (retirementCompleted
                        && _providerPositionAdmissions.TryGetValue(positionId.ToString(), out var stale)
                        && ReferenceEquals(stale, expectedAdmission)
                        && (!_positionToCall.TryGetValue(positionId.ToString(), out var owner)
                            || !string.Equals(owner, captureId, StringComparison.OrdinalIgnoreCase)))
                    {
                        _providerPositionAdmissions.Remove(positionId.ToString());
                    }

                    return;
                }

                // Reached with retirementCompleted false on a record still waiting; the retirement
                // path calls back later.
                if (current.RetirementPending)
                {
                    return;
                }

                // Runs while both locks are held.
                releaseMedia();
            }
        }
    }

    /// <summary>
    /// Creates the ordering record at the Established packet time; if a matching record already
    /// exists, its earlier time is kept.
    /// </summary>
    private void RegisterPositionAdmission(string captureId, DateTime confirmedAt)
    {
        lock (_positionBindingGate)
        {
            var session = _sessionBridge.GetSession(captureId);
            if (session != null)
            {
                GetOrCreatePositionAdmissionLocked(session, confirmedAt);
            }
        }
    }

    private PositionAdmission GetOrCreatePositionAdmissionLocked(
        SipyCallSession session,
        DateTime confirmedAt)
    {
        // Reused only when both call ids match. A new call on the same capture id gets a new
        // record with a new sequence. Callers must hold _positionBindingGate.
        if (_positionAdmissions.TryGetValue(session.CaptureId, out var existing)
            && existing.Matches(session))
        {
            return existing;
        }

        var admission = new PositionAdmission(
            confirmedAt,
            ++_positionAdmissionSequence,
            session.SolleViaCallId,
            session.CallId);
        _positionAdmissions[session.CaptureId] = admission;
        return admission;
    }

    private static int ComparePositionAdmissions(PositionAdmission left, PositionAdmission right)
    {
        // Time decides first and the sequence only breaks ties. For example, equal times with
        // sequences 4 and 6 return -1, so the left record loses.
        var byTime = left.ConfirmedAt.CompareTo(right.ConfirmedAt);
        return byTime != 0 ? byTime : left.Sequence.CompareTo(right.Sequence);
    }

    /// <summary>
    /// A backend call creation triggers the position claim for that session.
    /// </summary>
    private void OnBackendCallCreated(object? sender, SipyCallLifecycleEventArgs eventArgs)
    {
        if (_disposed)
        {
            return;
        }

        // Events for captures without a session are ignored.
        var session = _sessionBridge.GetSession(eventArgs.CaptureId);
        if (session == null)
        {
            return;
        }

        // Legacy path: identity and binding are checked under the session lock, and the displaced
        // session is ended after the lock is released.
        if (_wireCallMetadataProvider == null)
        {
            PositionBindingDecision binding;
            lock (session.LifecycleLock)
            {
                // The event must refer to the current session and carry the same two call ids, so
                // late events from an earlier call on this capture are ignored.
                if (!ReferenceEquals(_sessionBridge.GetSession(eventArgs.CaptureId), session)
                    || !MatchesLifecycle(session, eventArgs))
                {
                    return;
                }
                binding = TryPreemptPosition(session, eventArgs.CaptureId, eventArgs.PositionId);
            }
            ExecutePreemption(session.CallId, binding.Preemption);
            return;
        }

        // Starts as not admitted; if any check below fails, CompleteProviderAdmission cancels
        // metadata initialization, and with no preemption nothing is ended.
        var providerBinding = new PositionBindingDecision(false, null);
        lock (session.LifecycleLock)
        {
            if (!_disposed
                && !session.SessionEnded
                && ReferenceEquals(_sessionBridge.GetSession(eventArgs.CaptureId), session)
                && MatchesLifecycle(session, eventArgs))
            {
                providerBinding = TryPreemptPosition(session, eventArgs.CaptureId, eventArgs.PositionId);
            }
        }

        // The event's position id is preferred over the session's preferred agent position.
        var providerPositionId = eventArgs.PositionId ?? session.PreferredAgentPosition?.Id;
        if (providerPositionId != null)
        {
            // The backend-ready notification is the media release, so the router hears about it
            // only once the position is settled.
            CompleteProviderAdmission(
                session,
                eventArgs.CaptureId,
                providerPositionId.Value,
                providerBinding,
                () => _rtpRouter.NotifyBackendCallReady(session));
        }
        else
        {
            // Without a position id there is no admission to complete; only a preemption, if one
            // was decided, is carried out.
            ExecutePreemption(session.CallId, providerBinding.Preemption);
        }
    }

    private void OnWirePositionChanged(object? sender, WireCallPositionChangedEventArgs eventArgs)
    {
        if (_disposed)
        {
            return;
        }

        var session = eventArgs.Session;
        // A change for a session that is no longer current is ignored before the provider is told
        // the initiation is handled.
        if (!ReferenceEquals(_sessionBridge.GetSession(eventArgs.CaptureId), session))
        {
            return;
        }

        // Metadata owns this transition. Its success gate checks the positions
        // it is about to send, including explicit nulls that replace a carried
        // or folded position after the session already has one.
        eventArgs.InitiationHandled = true;
        // InitiationHandled is already set, so even the early returns below leave initiation to
        // this bridge.
        PositionBindingDecision binding;
        long positionId;
        lock (session.LifecycleLock)
        {
            // Checked again under the session lock; the event's position must equal the session's
            // preferred position, so an outdated change is dropped.
            if (_disposed
                || session.SessionEnded
                || !ReferenceEquals(_sessionBridge.GetSession(eventArgs.CaptureId), session)
                || session.PreferredAgentPosition?.Id != eventArgs.PositionId)
            {
                return;
            }

            // A null position releases whatever this capture holds instead of claiming a new one.
            if (!eventArgs.PositionId.HasValue)
            {
                RemovePositionBinding(eventArgs.CaptureId);
                return;
            }
            positionId = eventArgs.PositionId.Value;

            // Claimed under the session lock; completion runs outside it because
            // TryReleaseProviderMedia takes that lock itself.
            binding = TryPreemptPosition(session, eventArgs.CaptureId, positionId);
        }

        // Release both initiates the call and tells the router the position is ready, in that
        // order.
        CompleteProviderAdmission(
            session,
            eventArgs.CaptureId,
            eventArgs.PositionId!.Value,
            binding,
            () =>
            {
                _sessionBridge.TryInitiateCall(session);
                _rtpRouter.NotifyPositionReady(session, eventArgs.PositionId.Value);
            });
    }

    private void OnExternalPositionResolved(object? sender, AssistExternalPositionResolvedEventArgs eventArgs)
    {
        // External resolutions matter only on the provider path.
        if (_disposed || _wireCallMetadataProvider == null)
        {
            return;
        }

        var session = eventArgs.Session;
        // The pending entry is claimed under the gate and only for the same session instance; if
        // HandleTransferDetected already claimed it, this returns.
        lock (_positionBindingGate)
        {
            if (!_pendingTransferPositions.TryGetValue(session.CaptureId, out var pending)
                || !ReferenceEquals(pending, session))
            {
                return;
            }
            _pendingTransferPositions.Remove(session.CaptureId);
        }

        CompleteTransferProviderAdmission(session, eventArgs.PositionId);
    }

    /// <summary>
    /// Binds the transfer session to the resolved position; the release action initiates the call
    /// only if the provider completes the session without metadata.
    /// </summary>
    private void CompleteTransferProviderAdmission(SipyCallSession session, long positionId)
    {
        var binding = TryPreemptPosition(session, session.CaptureId, positionId);
        CompleteProviderAdmission(
            session,
            session.CaptureId,
            positionId,
            binding,
            () =>
            {
                if (_wireCallMetadataProvider?.CompleteSessionWithoutMetadata(session) == true)
                {
                    _sessionBridge.TryInitiateCall(session);
                    _rtpRouter.NotifyPositionReady(session, positionId);
                }
            });
    }

    /// <summary>
    /// A call end releases that capture's position state.
    /// </summary>
    private void OnCallEnded(object? sender, SipyCallLifecycleEventArgs eventArgs)
    {
        if (_disposed)
        {
            return;
        }

        // Legacy path: the binding and the ordering record are removed without an identity check.
        if (_wireCallMetadataProvider == null)
        {
            RemovePositionBinding(eventArgs.CaptureId, retireAdmission: true);
            return;
        }

        lock (_positionBindingGate)
        {
            var currentSession = _sessionBridge.GetSession(eventArgs.CaptureId);
            // An end event for an earlier call is ignored when a different session is now current
            // on the capture; with no session, cleanup proceeds.
            if (currentSession != null && !MatchesLifecycle(currentSession, eventArgs))
            {
                return;
            }

            // Binding, ordering record and pending transfer claim are removed together under the
            // gate.
            RemovePositionBindingLocked(eventArgs.CaptureId);
            _positionAdmissions.Remove(eventArgs.CaptureId);
            _pendingTransferPositions.Remove(eventArgs.CaptureId);
        }
    }

    /// <summary>
    /// Both comparisons are ordinal, so two null ids count as equal.
    /// </summary>
    private static bool MatchesLifecycle(SipyCallSession session, SipyCallLifecycleEventArgs eventArgs)
        => string.Equals(session.SolleViaCallId, eventArgs.SolleViaCallId, StringComparison.Ordinal)
            && string.Equals(session.CallId, eventArgs.ReferenceCallId, StringComparison.Ordinal);

    /// <summary>
    /// Takes the gate for callers that do not hold it; retireAdmission also drops the capture's
    /// ordering record.
    /// </summary>
    private void RemovePositionBinding(string? captureId, bool retireAdmission = false)
    {
        lock (_positionBindingGate)
        {
            RemovePositionBindingLocked(captureId);
            if (retireAdmission)
            {
                _positionAdmissions.Remove(captureId!);
            }
        }
    }

    private void RemovePositionBindingLocked(string? captureId, string? exceptPositionKey = null)
    {
        // Iterates a snapshot so entries can be removed during the loop. A null exceptPositionKey
        // matches no key, so every position owned by the capture is released.
        foreach (var (positionKey, owner) in _positionToCall.ToArray())
        {
            if (!string.Equals(positionKey, exceptPositionKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(owner, captureId, StringComparison.OrdinalIgnoreCase))
            {
                _positionToCall.TryRemove(new KeyValuePair<string, string>(positionKey, owner));
                // A handoff may still be waiting for the prior session's
                // retirement, so retain its generation.
                if (!_providerPositionAdmissions.TryGetValue(positionKey, out var admission)
                    || !admission.RetirementPending)
                {
                    // A provider record that is still waiting for retirement is kept, so the
                    // pending handoff keeps its generation.
                    _providerPositionAdmissions.Remove(positionKey);
                }
            }
        }
    }

    public void Dispose()
    {
        // The flag is set under the gate, so only the first call proceeds and later ones return.
        lock (_positionBindingGate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Bridge and provider handlers are detached before the maps are cleared, so no new work
        // arrives mid-cleanup.
        _sessionBridge.BackendCallCreated -= OnBackendCallCreated;
        _sessionBridge.CallEnded -= OnCallEnded;
        if (_wireCallMetadataProvider != null)
        {
            _wireCallMetadataProvider.PositionChanged -= OnWirePositionChanged;
        }
        if (_externalPositionSource != null)
        {
            _externalPositionSource.ExternalPositionResolved -= OnExternalPositionResolved;
        }

        _logger.Information("Disposing CallEventBridge with {Count} active calls", _activeCalls.Count);

        // Unsubscribe from all calls
        foreach (var (captureId, call) in _activeCalls)
        {
            try
            {
                // Only the call-empty handler is detached here; failures are logged per call.
                call.OnCallEmpty -= HandleCallEmpty;
            }
            catch (Exception ex)
            {
                _logger.CallWarning(captureId, ex, "Error unsubscribing from call OnCallEmpty");
            }
        }

        _activeCalls.Clear();
        // Source-completion tracking is dropped without reporting any outcome.
        _sourceDialogCompletions.Clear();

        // Clean up any remaining participant subscriptions
        foreach (var (captureId, subscriptions) in _participantSubscriptions)
        {
            // Each list is locked as in HandleCallEmpty, and every handler is detached before the
            // list is cleared.
            lock (subscriptions)
            {
                foreach (var (participant, handler) in subscriptions)
                {
                    try
                    {
                        participant.OnRTPPacketReceived -= handler;
                    }
                    catch (Exception ex)
                    {
                        _logger.CallWarning(captureId, ex, "Error unsubscribing from participant RTP handler");
                    }
                }
                subscriptions.Clear();
            }
        }
        _participantSubscriptions.Clear();
        // The position maps are cleared under the gate they are guarded by.
        lock (_positionBindingGate)
        {
            _positionToCall.Clear();
            _positionAdmissions.Clear();
            _providerPositionAdmissions.Clear();
            _pendingTransferPositions.Clear();
        }

        // The transfer processor's state is cleared last.
        _languageLineTransferProcessor?.Clear();
    }

    /// <summary>
    /// Orders competing sessions for a position: by confirmation time first,
    /// then by a monotonic sequence that resolves equal timestamps.
    /// </summary>
    private readonly record struct PositionAdmission(
        DateTime ConfirmedAt,
        long Sequence,
        string? SolleViaCallId,
        string? ReferenceCallId)
    {
        /// <summary>
        /// True when both call ids equal the session's, compared ordinally;
        /// GetOrCreatePositionAdmissionLocked uses this to decide whether the stored record can be
        /// reused.
        /// </summary>
        public bool Matches(SipyCallSession session)
            => string.Equals(SolleViaCallId, session.SolleViaCallId, StringComparison.Ordinal)
                && string.Equals(ReferenceCallId, session.CallId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The capture to end, with the position name or, failing that, its key for logging.
    /// </summary>
    private readonly record struct PositionPreemption(string CaptureId, string Position);

    /// <summary>
    /// Admission outcome: whether the incoming session keeps the position, who to end, and on the
    /// provider path the record that gates media release.
    /// </summary>
    private readonly record struct PositionBindingDecision(
        bool IncomingAdmitted,
        PositionPreemption? Preemption,
        ProviderPositionAdmission? ProviderAdmission = null);

    /// <summary>
    /// Per-position handoff record. Its completion source signals when the previous holder has been
    /// retired, and the next record chains on it through PriorRetirement.
    /// </summary>
    private sealed class ProviderPositionAdmission
    {
        /// <summary>
        /// 0 until TryBeginRetirement first succeeds, then 1.
        /// </summary>
        private int _retirementStarted;

        public ProviderPositionAdmission(
            SipyCallSession session,
            long generation,
            bool retirementPending,
            Task priorRetirement)
        {
            CaptureId = session.CaptureId;
            Session = session;
            Generation = generation;
            RetirementPending = retirementPending;
            PriorRetirement = priorRetirement;
            // A record with nothing to retire starts already completed, so chaining on it does not
            // wait.
            RetirementCompletion = CreateCompletion(retirementPending);
        }

        public string CaptureId { get; }
        public SipyCallSession Session { get; }
        public long Generation { get; }
        public bool RetirementPending { get; set; }
        public Task PriorRetirement { get; }
        public TaskCompletionSource<bool> RetirementCompletion { get; }

        /// <summary>
        /// Atomically flips 0 to 1, so exactly one caller starts the retirement.
        /// </summary>
        public bool TryBeginRetirement()
            => Interlocked.CompareExchange(ref _retirementStarted, 1, 0) == 0;

        private static TaskCompletionSource<bool> CreateCompletion(bool retirementPending)
        {
            // Continuations run asynchronously instead of inline on the thread that sets the
            // result.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!retirementPending)
            {
                // Completed at once when no retirement is pending, so waiters pass straight
                // through.
                completion.TrySetResult(true);
            }

            return completion;
        }
    }
}
