using System.Text.RegularExpressions;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Polly;
using Polly.Retry;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Bridges SIPY SIP/RTP session monitoring to SolleVia Assist platform.
/// Handles the lifecycle of AI Assist calls from SIP events to platform communication.
/// </summary>
public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle,
    IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
{
    /// <summary>
    /// Gets or creates a session for a direct SIPREC call.
    /// </summary>
    /// <param name="callContext">The SIPREC call context with participant information.</param>
    /// <param name="eventTimestamp">Optional timestamp of the underlying event.</param>
    /// <returns>The session, or null if creation failed.</returns>
    public SipyCallSession? GetOrCreateSession(SipyCallContext callContext, DateTime? eventTimestamp = default)
    {
        ArgumentNullException.ThrowIfNull(callContext);

        if (_disposed || _connector is null)
        {
            _logger.CallWarning(callContext.CallId, "Cannot create direct SIPREC session - manager disposed or not initialized");
            return null;
        }

        // Check if session already exists (race condition safe)
        if (_sessions.TryGetValue(callContext.CaptureId, out var existingSession))
        {
            // An existing session is refreshed instead of replaced, so its SolleVia call ID,
            // creation time and early-state time stay those of the first admission.
            return UpdateSession(callContext);
        }

        // Create new session for direct SIPREC
        var call_time = eventTimestamp ?? callContext.StartedAt.UtcDateTime;
        var session = new SipyCallSession
        {
            CallId = callContext.CallId,
            SolleViaCallId = AssistIds.NewCallId(),
            CaptureId = callContext.CaptureId,
            CallContext = callContext,
            CreatedAt = DateTime.UtcNow,
            EarlyStateTime = call_time,
            PlatformCallCreated = false,
        };

        // Update session with available call context information
        UpdateSessionFromCallContext(session, callContext, sessionIsRegistered: false);

        if (TryAdmitSession(callContext.CaptureId, session))
        {
            _logger.CallInformation(callContext.CallId, "Created direct SIPREC session - CallerPos: {CallerPos}, CallTakerPos: {CallTakerPos}",
                session.CallerPosition?.Id.ToString() ?? "none",
                session.CallTakerPosition?.Id.ToString() ?? "none");
            // Runs only after a successful admission, so buffered I3 events and retained
            // call-level events are replayed against the session that actually owns the capture
            // ID.
            CorrelatePendingDirectI3Events(session);
            if (!string.IsNullOrWhiteSpace(callContext.XCallId))
            {
                _xCallIdCorrelationService?.TryCorrelate(callContext.XCallId, session);
            }
            // The start record is fire-and-forget; the caller gets the session back without
            // waiting on it.
            _ = RecordCallStart(session);
            return session;
        }

        // Lost the add race — a concurrent metadata callback admitted the session first;
        // refresh the winner rather than registering a second, duplicate session.
        return UpdateSession(callContext);
    }

    /// <summary>
    /// Updates an existing session with new call context information.
    /// </summary>
    /// <param name="callContext">The updated SIPREC call context.</param>
    /// <returns>The updated session, or null if not found.</returns>
    public SipyCallSession? UpdateSession(SipyCallContext callContext)
    {
        var session = UpdateSessionCore(callContext);

        // A direct SIPREC session can reach communication before XML identity metadata exists.
        if (session?.CurrentDialogState == DialogState.Established && !session.PlatformCallCreated)
        {
            TryInitiateCall(session);
        }

        return session;
    }

    /// <summary>Updates session identity without retrying communication creation.</summary>
    public SipyCallSession? UpdateSessionMetadata(SipyCallContext callContext) =>
        UpdateSessionCore(callContext);

    private SipyCallSession? UpdateSessionCore(SipyCallContext callContext)
    {
        ArgumentNullException.ThrowIfNull(callContext);

        // An unknown capture ID or a disposed bridge yields null rather than creating a session.
        if (_disposed || !_sessions.TryGetValue(callContext.CaptureId, out var session))
        {
            return null;
        }

        // The active check and the context write happen under the lifecycle lock, so an end racing
        // with this update cannot leave an ended session carrying fresh context.
        lock (session.LifecycleLock)
        {
            if (!IsActiveSession(session))
            {
                return null;
            }

            session.CallContext = callContext;
            UpdateSessionFromCallContext(session, callContext);
        }

        return session;
    }

    /// <summary>
    /// Gets a session by capture ID.
    /// </summary>
    /// <param name="captureId">The SIPREC capture ID.</param>
    /// <returns>The session, or null if not found.</returns>
    public SipyCallSession? GetSession(string captureId)
    {
        if (string.IsNullOrWhiteSpace(captureId))
            return null;

        return _sessions.TryGetValue(captureId, out var session) ? session : null;
    }

    /// <summary>Inserts a retained test session without overwriting its live owner.</summary>
    internal void AddSessionForTesting(SipyCallSession session)
    {
        // When the capture ID is already taken the test session overwrites the entry, and the
        // live-session count is not raised a second time.
        if (!TryAdmitSession(session.CaptureId, session))
        {
            _sessions[session.CaptureId] = session;
        }
    }

    /// <summary>Atomically reserves a session and its live-session count.</summary>
    private bool TryAdmitSession(string captureId, SipyCallSession session)
    {
        // The live-session count is raised before the add so a concurrent reader never sees a
        // session in the map without it being counted; a lost add gives the count back.
        Interlocked.Increment(ref _liveSessions);
        if (_sessions.TryAdd(captureId, session))
        {
            return true;
        }

        Interlocked.Decrement(ref _liveSessions);
        return false;
    }

    public Task ForceEndSessionAsync(string captureId, string reason)
    {
        if (string.IsNullOrWhiteSpace(captureId))
        {
            return Task.CompletedTask;
        }

        if (_sessions.TryGetValue(captureId, out var sipySession))
        {
            // The reason is stored before EndSession so the end path can read it; an unknown
            // capture ID still logs and calls EndSession.
            sipySession.EndReason = reason;
        }
        _logger.CallInformation(captureId, "Force ending session due to {Reason}", reason);

        return EndSession(captureId);
    }

    private static bool IsB2BuaCorrelationEnabled(ConnectorDto connector)
    {
        if (connector.Variables is null)
        {
            return false;
        }

        // Only the first variable whose key matches, ignoring case, decides; a value that does not
        // parse as a boolean counts as disabled.
        foreach (var variable in connector.Variables)
        {
            if (!string.Equals(variable.AttributeKey, "Sipy:B2BuaCorrelation:Enabled", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return ConnectorVariableValue.TryParseBoolean(variable.Value, out var enabled)
                && enabled;
        }

        return false;
    }

    /// <summary>Starts WebSocket communication exactly once for an active session.</summary>
    public Task EnsureWebSocketStartedAsync(SipyCallSession session, CancellationToken ct = default)
    {
        // A retained dialog handler or other wall-clock path may call this after the
        // session ended. Never create WebSocket state for an inactive capture.
        if (!IsActiveSession(session))
        {
            _logger.CallDebug(
                session.CallId,
                "Ignoring WebSocket start for inactive session {CaptureId}",
                session.CaptureId);
            return Task.CompletedTask;
        }

        // The Lazy with ExecutionAndPublication makes concurrent callers share one
        // ConnectInternalAsync task per capture ID, so the connection starts at most once even
        // under a race.
        return _wsStartByCaptureId.GetOrAdd(
            session.CaptureId,
            _ => new Lazy<Task>(
                () => ConnectInternalAsync(session),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>Update session with dialog information from SIPY.</summary>
    private void UpdateSessionFromDialog(SipyCallSession session, SIPCall sipCall, SIPDialog dialog)
    {
        // Set SipCall if not already set
        session.SipCall ??= sipCall;
        // A not-yet-registered session skips i3 correlation here; the creation path correlates
        // after admission, so a deferred HELDresponse finds the session by its NENA call id.
        var sessionIsRegistered = ReferenceEquals(GetSession(session.CaptureId), session);

        // The presence of a SIPREC active-audio-stream count, even zero, is passed on as the PLAI
        // hint for position matching.
        bool hasPlai = dialog.SipRecActiveAudioStreamCount.HasValue;

        // Update identifiers from dialog
        if (dialog.SessionMetadata is not null && dialog.SessionMetadata.Count > 0)
        {
            // Each identifier is taken once; later metadata with a different value never replaces
            // the first one or triggers a second correlation.
            if (session.NenaCallId is null && dialog.SessionMetadata.TryGetValue("nena-CallId", out var nenaCallId))
            {
                session.NenaCallId = nenaCallId;
                _logger.CallInformation(session.CallId, "NENA CallId extracted: {NenaCallId}", nenaCallId);
                if (sessionIsRegistered)
                    _i3CorrelationService?.TryCorrelate(nenaCallId, session, keyIsCallIdentifier: true);
            }

            if (session.NenaIncidentId is null && dialog.SessionMetadata.TryGetValue("nena-IncidentId", out var nenaIncidentId))
            {
                session.NenaIncidentId = nenaIncidentId;
                _logger.CallInformation(session.CallId, "NENA IncidentId extracted: {NenaIncidentId}", nenaIncidentId);
            }

            if (session.RecordedMediaId is null && dialog.SessionMetadata.TryGetValue("recorded-media", out var recordedMediaId))
            {
                session.RecordedMediaId = recordedMediaId;
                _logger.CallInformation(session.CallId, "Recorded-Media extracted: {RecordedMediaId}", recordedMediaId);
                if (sessionIsRegistered)
                    _i3CorrelationService?.TryCorrelate(recordedMediaId, session, keyIsCallIdentifier: false);
            }
        }

        // Update participant identities
        // When CallerPosition is already resolved, a re-INVITE with a different
        // From URI must not overwrite the caller participant.
        var fromParticipant = dialog.From;

        // A session that came from a transfer keeps its caller side, so dialog updates do not
        // touch the caller participant, identifier or position.
        if (fromParticipant is not null && session.TransferredFromCallId is null)
        {
            var callerMatch = session.UseCallContextParticipantIdentity
                ? null
                : _positionMapper.MapParticipantToPositionMatch(
                    fromParticipant,
                    ParticipantRole.Caller,
                    session.CallId,
                    isSyntheticSipRec: hasPlai,
                    dialog: dialog);
            var callerPos = callerMatch?.Position;

            // Replace the packet participant only if the session has no usable identity yet.
            // Once either the participant or its position is present, a later packet must
            // not replace the participant on one dialog without a fresh position; eventual
            // RTP processing could otherwise attribute an old audio activity time to
            // another identity.
            if (session.CallerParticipant is null || (session.CallerPosition is null && callerPos is not null))
            {
                if (session.PlatformCallCreated && session.CallerParticipant is not null)
                {
                    _logger.CallWarning(
                        session.CallId,
                        "Caller participant changed after platform call created. Backend correlation uses pinned ID");
                }
                else
                {
                    _logger.CallDebug(session.CallId, "Caller participant set: PositionId={PositionId}, PlatformCreated={PlatformCreated}",
                        callerPos?.Id, session.PlatformCallCreated);
                }

                session.CallerParticipant = fromParticipant;
            }
            else
            {
                _logger.CallDebug(session.CallId, "Caller participant NOT updated from dialog: ExistingPositionId={ExistingPosId}, IncomingPositionId={IncomingPosId}",
                    session.CallerPosition?.Id, callerPos?.Id);
            }

            if (!session.UseCallContextParticipantIdentity)
            {
                var callerIdentifier = NormalizeParticipantIdentifier(fromParticipant);

                session.CallerIdentifier = SelectParticipantIdentifier(
                    session.CallerIdentifier,
                    callerIdentifier,
                    forceUpdate: false);
            }

            if (callerPos != null)
            {
                // The position is attributed even when the participant itself was not replaced, so
                // a later match can fill a missing caller position.
                session.SetCallerPositionAttribution(callerPos, callerMatch!.MatchedIdentifier);
            }
        }

        // Check for supplementary PAI identifier (e.g. i-phone-number-source provides phone
        // number as PAI when dialog.From carries an anonymous/SIP-URI value).
        if (_aniSource == "PAI" && !session.UseCallContextParticipantIdentity
            && fromParticipant is not null
            && !string.IsNullOrWhiteSpace(fromParticipant.PAssertedIdentityUser))
        {
            var pai = fromParticipant.PAssertedIdentityUser;

            if (_aniRegex is not null)
            {
                var aniMatch = _aniRegex.Match(pai);
                // Group 1 replaces the PAI only when the configured pattern captures a non-blank
                // value; otherwise the raw PAI is normalised as is.
                if (aniMatch.Success && aniMatch.Groups.Count > 1 && !string.IsNullOrWhiteSpace(aniMatch.Groups[1].Value))
                {
                    pai = aniMatch.Groups[1].Value;
                }
            }

            var normalized = NormalizePhoneNumber(pai);
            // TryAdd keeps the set free of duplicates, so each normalised number is logged only
            // once per session.
            if (!string.IsNullOrWhiteSpace(normalized) && session.SupplementaryPaiIdentifiers.TryAdd(normalized, 0))
            {
                _logger.CallInformation(session.CallId, "Registered supplementary PAI correlation identifier {Pai}", normalized);
            }
        }

        var toParticipant = dialog.To;

        if (toParticipant is not null)
        {
            var callTakerMatch = session.UseCallContextParticipantIdentity
                ? null
                : _positionMapper.MapParticipantToPositionMatch(
                    toParticipant,
                    ParticipantRole.CallTaker,
                    session.CallId,
                    isSyntheticSipRec: hasPlai,
                    dialog: dialog);
            var callTakerPos = callTakerMatch?.Position;

            // Unlike the caller side, the call-taker participant is replaced whenever its position
            // is still missing, even if the new match also has no position.
            var shouldReplaceCallTaker = session.CallTakerParticipant is null || session.CallTakerPosition is null;
            if (shouldReplaceCallTaker)
            {
                if (session.PlatformCallCreated && session.CallTakerParticipant is not null)
                {
                    _logger.CallWarning(
                        session.CallId,
                        "CallTaker participant changed after platform call created. Backend correlation uses pinned ID");
                }
                else
                {
                    _logger.CallDebug(session.CallId, "CallTaker participant set: PositionId={PositionId}, PlatformCreated={PlatformCreated}",
                        callTakerPos?.Id, session.PlatformCallCreated);
                }

                session.CallTakerParticipant = toParticipant;
            }
            else
            {
                _logger.CallDebug(session.CallId, "CallTaker participant NOT updated from dialog: ExistingPositionId={ExistingPosId}, IncomingPositionId={IncomingPosId}",
                    session.CallTakerPosition?.Id, callTakerPos?.Id);
            }

            if (!session.UseCallContextParticipantIdentity)
            {
                var callTakerIdentifier = NormalizeParticipantIdentifier(toParticipant);
                session.CallTakerIdentifier = SelectParticipantIdentifier(
                    session.CallTakerIdentifier,
                    callTakerIdentifier,
                    shouldReplaceCallTaker);
            }

            if (callTakerPos != null)
            {
                session.SetCallTakerPositionAttribution(callTakerPos, callTakerMatch!.MatchedIdentifier);
            }
        }

        // VIPER may identify a parked leg long after the signaling leg arrives.
        DetectParkContinuation(session);
        ReadLineType(session);
    }

    /// <summary>Installs the VIPER feed lookup after the feed handle is available.</summary>
    internal void SetViperParkLookup(IViperParkLookup lookup) => _parkLookup = lookup;

    /// <summary>
    /// Detects a VIPER pickup leg (unpark, ringback or line retrieve) from its trunk-channel
    /// headers and holds it until the parked origin is known.
    /// </summary>
    private void DetectParkContinuation(SipyCallSession session, SipyCallContext? headerSource = null)
    {
        var lookup = _parkLookup;
        if (lookup is null || session.UseCallContextParticipantIdentity)
        {
            return;
        }

        lock (session.LifecycleLock)
        {
            // Detection stops once any start step has been admitted or a decision exists, so a
            // park continuation can never rewrite a call the platform already knows.
            if (session.SessionEnded || session.ParkDetectionClosed
                || session.ParkCheckDecided || session.ParkContinuation is not null
                || session.PendingParkContinuation is not null || session.PlatformCallCreated
                || session.StartRequested || session.BackendRegistrationAdmitted
                || session.StartCdrAdmitted)
            {
                return;
            }

            var context = headerSource ?? session.CallContext;
            // The adopted dialed user is preferred only when reading the session's own context; an
            // explicit header source uses its own call-taker user.
            var dialedUser = (headerSource is null ? session.AdoptedViperDialedUser : null)
                ?? context?.CallTaker?.User;
            var headers = ViperSipHeaders.Parse(session.CallContext?.InviteHeaders, dialedUser);
            if (headers.PositionOriginated && headers.TrunkChannel != null)
            {
                // First adoption wins: a successful unpark redirect carries a second
                // INVITE that reaches the same session on a different socket, and its CT
                // user may already have changed.
                session.AdoptedViperDialedUser ??= dialedUser;
            }
            // Only unpark, ringback and line-retrieve legs with a trunk channel are held;
            // everything else proceeds without a park continuation.
            if (headers.Kind is not (ViperLegKind.Unpark or ViperLegKind.Ringback or ViperLegKind.LineRetrieve)
                || headers.TrunkChannel is null)
            {
                return;
            }

            // The WoThruXfer values seized by the two directions describe opposite legs.
            var headerChannel = headers.PositionOriginated ? context?.Caller : context?.CallTaker;
            var station = (headerSource is null ? session.AdoptedViperStation : null)
                ?? (!string.IsNullOrWhiteSpace(headerChannel?.User) ? headerChannel.User.Trim() : null);
            session.AdoptedViperStation ??= station;
            var pending = new SipyPendingParkContinuation(
                headers.Kind,
                headers.TrunkChannel,
                headers.UniqueCallId,
                station,
                headers.PositionOriginated);

            // A pickup leg defers until the parked origin leg has been seen on the feed.
            if (TryApplyParkContinuation(session, pending, final: false)
                != ParkContinuationOutcome.StillPending)
            {
                return;
            }
            session.PendingParkContinuation = pending;
        }

        _logger.CallDebug(session.CallId, "VIPER pickup leg is waiting for the console feed");
        // Started outside the lock; it resolves the held leg with final set after
        // ParkContinuationWait unless the platform token is cancelled first.
        _ = ExpirePendingParkContinuationAsync(session);
    }

    /// <summary>
    /// Settles every held marker against the current feed.
    /// </summary>
    internal void SettlePendingParkContinuations()
    {
        // Final settlement for every session, used when the feed can no longer supply the parked
        // origin.
        foreach (var session in _sessions.Values)
        {
            ResolvePendingParkContinuation(session, final: true);
        }
    }

    internal void ReconsiderPendingParkContinuations(string trunkChannel)
    {
        foreach (var session in _sessions.Values)
        {
            // A non-final re-check limited to sessions held on the given trunk channel.
            ResolvePendingParkContinuation(session, final: false, trunkChannel: trunkChannel);
        }
    }

    /// <summary>Holds a pickup leg for at most <see cref="ParkContinuationWait"/>.</summary>
    private async Task ExpirePendingParkContinuationAsync(SipyCallSession session)
    {
        try
        {
            await Task.Delay(ParkContinuationWait, ParkContinuationClock, _platformOperations.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the bridge is shutting down, so the held leg is left as it is.
            return;
        }

        ResolvePendingParkContinuation(session, final: true);
    }

    /// <summary>
    /// Re-checks a held pickup leg. Until the final decision it waits; on timeout the
    /// parked source remains unknown but the leg continues (a legitimate pickup keeps its
    /// trunk roles).
    /// </summary>
    private void ResolvePendingParkContinuation(
        SipyCallSession session,
        bool final,
        string? trunkChannel = null)
    {
        bool shouldInitiate;
        TaskCompletionSource? startCdrReservation;
        TaskCompletionSource? registrationReservation;
        lock (session.LifecycleLock)
        {
            var pending = session.PendingParkContinuation;
            // A different trunk channel or an ended session leaves the held leg untouched.
            if (pending is null
                || (trunkChannel is not null && pending.TrunkChannel != trunkChannel)
                || !IsActiveSession(session))
            {
                return;
            }
            if (TryApplyParkContinuation(session, pending, final) == ParkContinuationOutcome.StillPending)
            {
                return;
            }

            // Reserve the start CDR and the backend registration under the lifecycle lock,
            // but send them after it is released.
            startCdrReservation = ReserveHeldStartCdr(session);
            registrationReservation = ReserveHeldRegistration(session);
            var deferredByPark = session.StartDeferredForPark;
            session.StartDeferredForPark = false;
            // A transfer-candidate call is started here only if its start was explicitly deferred
            // for the park check.
            shouldInitiate = session.CurrentDialogState == DialogState.Established
                && !session.PlatformCallCreated
                && (deferredByPark || session.SipCall?.IsTransferCandidate != true);
        }

        if (startCdrReservation is not null)
        {
            _ = SendHeldStartCdrAsync(session, startCdrReservation);
        }

        if (registrationReservation is not null)
        {
            _ = SendHeldRegistrationAsync(session, registrationReservation);
        }

        if (shouldInitiate)
        {
            TryInitiateCall(session);
        }
    }

    private ParkContinuationOutcome TryApplyParkContinuation(
        SipyCallSession session,
        SipyPendingParkContinuation pending,
        bool final)
    {
        var result = _parkLookup?.FindParkedCall(
            pending.Kind, pending.TrunkChannel, pending.UniqueCallId, pending.Station)
            ?? ViperParkLookupResult.NotYetKnown;

        // Without a final decision, both unresolved statuses keep waiting; with one, they fall
        // through to the switch.
        if (!final && result.Status is ViperParkLookupStatus.AwaitingParkedLeg
            or ViperParkLookupStatus.NotYetKnown)
        {
            return ParkContinuationOutcome.StillPending;
        }

        session.ParkCheckDecided = true;
        // Completing the decision releases waiters in CloseParkDetectionAndAwaitDecisionAsync;
        // TrySetResult tolerates being reached more than once.
        session.ParkCheckDecision.TrySetResult();
        switch (result.Status)
        {
            case ViperParkLookupStatus.Found:
            case ViperParkLookupStatus.UnknownParkedLeg:
                ApplyParkContinuation(session, pending, result);
                return ParkContinuationOutcome.Applied;
            case ViperParkLookupStatus.AwaitingParkedLeg:
                // The parked origin still has not surfaced after the complete wait.
                // Keep the pickup leg's platform role rather than discarding it,
                // but make the bounded source-attribution loss explicit.
                ApplyParkContinuation(session, pending,
                    ViperParkLookupResult.Unknown(result.ParkId, result.Park));
                return ParkContinuationOutcome.Applied;
            // A Line Retrieve leg never adopts an unknown parked origin.
            case ViperParkLookupStatus.NotYetKnown when
            pending.Kind != ViperLegKind.LineRetrieve:
                ApplyParkContinuation(session, pending, ViperParkLookupResult.Unknown());
                return ParkContinuationOutcome.Applied;
            default:
                // Not a parking leg after all (the found path resets this itself).
                session.PendingParkContinuation = null;
                return ParkContinuationOutcome.NotAPickup;
        }
    }

    private async Task CloseParkDetectionAndAwaitDecisionAsync(SipyCallSession session)
    {
        bool pickupPending;
        lock (session.LifecycleLock)
        {
            // Closing detection first stops new pickups being held, so the pending check below
            // cannot be invalidated by a later detection.
            session.ParkDetectionClosed = true;
            pickupPending = session.PendingParkContinuation is not null;
        }
        if (!pickupPending)
        {
            return;
        }
        // Waits for the decision, bounded by the same ParkContinuationWait; a cancelled delay
        // completes the wait too.
        await Task.WhenAny(
            session.ParkCheckDecision.Task,
            Task.Delay(ParkContinuationWait, ParkContinuationClock, _platformOperations.Token))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Expects the caller to hold the lifecycle lock; it forces a final park decision and reports
    /// whether a registration was held for it.
    /// </summary>
    private bool SettlePendingParkContinuation(SipyCallSession session)
    {
        var pending = session.PendingParkContinuation;
        if (pending is not null)
        {
            TryApplyParkContinuation(session, pending, final: true);
        }

        return TakeRegistrationAwaitingPark(session);
    }

    private void SettleTransferLeg(SipyCallSession session)
    {
        TaskCompletionSource? registrationReservation;
        TaskCompletionSource? startCdrReservation;
        lock (session.LifecycleLock)
        {
            registrationReservation = SettlePendingParkContinuation(session)
                ? ReserveRegistration(session)
                : null;
            startCdrReservation = ReserveHeldStartCdr(session);
        }
        if (startCdrReservation is not null)
        {
            _ = SendHeldStartCdrAsync(session, startCdrReservation);
        }

        if (registrationReservation is not null)
        {
            _ = SendHeldRegistrationAsync(session, registrationReservation);
        }
    }

    private static TaskCompletionSource? ReserveHeldRegistration(SipyCallSession session)
    {
        if (!TakeRegistrationAwaitingPark(session))
        {
            return null;
        }
        return ReserveRegistration(session);
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of the held registration from running inline
    /// on the thread that completes it.
    /// </summary>
    private static TaskCompletionSource ReserveRegistration(SipyCallSession session)
    {
        var reservation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.HeldRegistration = reservation.Task;
        return reservation;
    }

    private async Task SendHeldRegistrationAsync(
        SipyCallSession session,
        TaskCompletionSource reservation)
    {
        try
        {
            await RegisterCallWithBackendAsync(session).ConfigureAwait(false);
        }
        finally
        {
            // Completed in finally so waiters on the held registration are released even when
            // registration throws.
            reservation.TrySetResult();
        }
    }

    /// <summary>
    /// Test-and-clear under the caller's lock ensures the held start record is sent at most once.
    /// </summary>
    private static bool TakeStartCdrAwaitingPark(SipyCallSession session)
    {
        if (!session.StartCdrAwaitingPark)
        {
            return false;
        }
        session.StartCdrAwaitingPark = false;
        return true;
    }

    private static TaskCompletionSource? ReserveHeldStartCdr(SipyCallSession session)
    {
        if (!TakeStartCdrAwaitingPark(session))
        {
            return null;
        }
        var reservation = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        session.HeldStartCdr = reservation.Task;
        return reservation;
    }

    private async Task SendHeldStartCdrAsync(
        SipyCallSession session,
        TaskCompletionSource reservation)
    {
        try
        {
            await RecordCallStart(session).ConfigureAwait(false);
        }
        finally
        {
            // Completed in finally so waiters on the held start record are released even when
            // recording throws.
            reservation.TrySetResult();
        }
    }

    /// <summary>
    /// Test-and-clear under the caller's lock ensures the held registration is sent at most once.
    /// </summary>
    private static bool TakeRegistrationAwaitingPark(SipyCallSession session)
    {
        if (!session.BackendRegistrationAwaitingPark)
        {
            return false;
        }
        session.BackendRegistrationAwaitingPark = false;
        return true;
    }

    private void ApplyParkContinuation(
        SipyCallSession session,
        SipyPendingParkContinuation pending,
        ViperParkLookupResult result)
    {
        var continuation = SipyParkContinuation.From(
            pending.Kind, pending.PositionOnFromSide, result, pending.Station);
        session.ParkContinuation = continuation;
        // Clearing the pending marker in the same step as setting the continuation keeps both from
        // being set together.
        session.PendingParkContinuation = null;

        // Adopt the parked caller's ANI when the feed supplied one.
        if (!string.IsNullOrWhiteSpace(continuation.CallerAni))
        {
            session.OriginalAni = continuation.CallerAni;
        }

        // Inherit the parked call's line type.
        InheritLineType(session, continuation.LineType);

        _logger.CallInformation(session.CallId,
            "VIPER pickup leg resumes parked call {ParkedFromCallId} ({Resumption}, park {ParkId})",
            continuation.ParkedFromCallId ?? UnknownParkedCaller, continuation.Resumption, continuation.ParkId);
    }

    /// <summary>Correlates pending direct SIPREC identifiers against the buffered leg.</summary>
    private void CorrelatePendingDirectI3Events(SipyCallSession session)
    {
        if (!string.IsNullOrWhiteSpace(session.RecordedMediaId))
        {
            _i3CorrelationService?.TryCorrelate(session.RecordedMediaId, session, keyIsCallIdentifier: false);
        }

        if (!string.IsNullOrWhiteSpace(session.NenaCallId))
        {
            _i3CorrelationService?.TryCorrelate(session.NenaCallId, session, keyIsCallIdentifier: true);
        }

        _i3CorrelationService?.ReplayRetainedCallLevelEvents(session);
    }

    /// <summary>Update session from SipRecCallContext (for direct SIPREC calls).</summary>
    private void UpdateSessionFromCallContext(
        SipyCallSession session,
        SipyCallContext callContext,
        bool sessionIsRegistered = true)
    {
        // Custom and XML SIPREC identity apply only to direct SIPREC sessions without a SIP call
        // and without call-context participant identity.
        session.UsesCustomSipRecAni = session.SipCall is null
            && !session.UseCallContextParticipantIdentity
            && _directSipRecAniSource == "siprec_custom";
        session.UsesXmlSipRecIdentity =
            session.SipCall is null
            && !session.UseCallContextParticipantIdentity
            && (_directXmlMetadata
                || session.UsesXmlSipRecIdentity
                || _directSipRecAniSource is "siprec_custom"
                    or "siprec_aor"
                || callContext.Participants.Any(p => p.Metadata.ContainsKey("siprec.aor")));
        if (session.UseCallContextParticipantIdentity)
        {
            // Park/unpark ANI is intentionally not transformed by the direct-SIPREC
            // ANI source. Once participant identity comes from the origin channel,
            // a supplementary SIPREC AOR must not override that outbound identity
            // during record_recent_calls matching.
            session.SupplementaryPaiIdentifiers.Clear();
        }

        // Update direction from SIPREC call context (overrides default)
        if (session.SipRecDirection == SipRecCallDirection.Unknown && callContext.Direction != SipRecCallDirection.Unknown)
        {
            session.SipRecDirection = callContext.Direction;
        }

        var hasNewI3Metadata = false;

        if (session.RecordedMediaId is null && !string.IsNullOrWhiteSpace(callContext.RecordedMediaId))
        {
            session.RecordedMediaId = callContext.RecordedMediaId;
            hasNewI3Metadata = true;
        }

        if (session.NenaCallId is null && !string.IsNullOrWhiteSpace(callContext.NenaCallId))
        {
            session.NenaCallId = callContext.NenaCallId;
            _logger.CallInformation(session.CallId, "NENA CallId extracted from direct SIPREC context: {NenaCallId}", callContext.NenaCallId);
            hasNewI3Metadata = true;
        }

        if (session.NenaIncidentId is null && !string.IsNullOrWhiteSpace(callContext.NenaIncidentId))
        {
            session.NenaIncidentId = callContext.NenaIncidentId;
        }

        // A not-yet-registered session skips correlation here; the creation path correlates after
        // admission.
        if (sessionIsRegistered && hasNewI3Metadata)
        {
            CorrelatePendingDirectI3Events(session);
        }

        if (session.XCallId is null && !string.IsNullOrWhiteSpace(callContext.XCallId))
        {
            session.XCallId = callContext.XCallId;
            _logger.CallInformation(session.CallId, "X-Call-ID extracted from direct SIPREC context: {XCallId}", callContext.XCallId);

            if (sessionIsRegistered)
            {
                _xCallIdCorrelationService?.TryCorrelate(callContext.XCallId, session);
            }
        }

        // Update participant identities
        var caller = callContext.Caller;

        if (caller is not null && session.TransferredFromCallId is null)
        {
            var callerMatch = session.UseCallContextParticipantIdentity
                || (session.UsesXmlSipRecIdentity && !MatchesParticipantRole(caller, true))
                ? null
                : _positionMapper.MapParticipantToPositionMatch(
                    caller,
                    ParticipantRole.Caller,
                    session.CallId);
            var callerPos = callerMatch?.Position;

            if (callerPos is not null)
            {
                session.SetCallerPositionAttribution(callerPos, callerMatch!.MatchedIdentifier);
            }

            if (!session.UseCallContextParticipantIdentity
                && (!session.UsesXmlSipRecIdentity || MatchesParticipantRole(caller, true)))
            {
                RegisterSupplementaryPai(session, caller);
            }
        }

        var callTaker = callContext.CallTaker;

        if (callTaker is not null)
        {
            var callTakerMatch = session.UseCallContextParticipantIdentity
                || (session.UsesXmlSipRecIdentity && !MatchesParticipantRole(callTaker, false))
                ? null
                : _positionMapper.MapParticipantToPositionMatch(
                    callTaker,
                    ParticipantRole.CallTaker,
                    session.CallId);
            var callTakerPos = callTakerMatch?.Position;

            if (callTakerPos is not null)
            {
                session.SetCallTakerPositionAttribution(callTakerPos, callTakerMatch!.MatchedIdentifier);
            }
        }

        if (caller is not null && session.TransferredFromCallId is null)
        {
            var resolvedCaller = ResolveCallContextParticipantIdentifier(
                session,
                caller,
                isCaller: true);
            // With custom ANI on the caller side, the resolved caller value overwrites
            // unconditionally, even when null.
            session.CallerIdentifier = session.UsesCustomSipRecAni && !CustomAniUsesCallTaker(session)
                ? resolvedCaller
                : SelectParticipantIdentifier(
                session.CallerIdentifier,
                resolvedCaller,
                forceUpdate: false);
        }

        if (callTaker is not null)
        {
            var resolvedCallTaker = ResolveCallContextParticipantIdentifier(
                session,
                callTaker,
                isCaller: false);
            session.CallTakerIdentifier = session.UsesCustomSipRecAni && CustomAniUsesCallTaker(session)
                ? resolvedCallTaker
                : SelectParticipantIdentifier(
                session.CallTakerIdentifier,
                resolvedCallTaker,
                // A stale CdrIdentifier must not overrule an absent or invalid CT position.
                forceUpdate: session.UseCallContextParticipantIdentity
                    || session.CallTakerPosition is null);
        }

        // Logged at most once per session; a missing custom ANI is not backed by any participant
        // identity.
        if (session.UsesCustomSipRecAni
            && !session.CustomSipRecAniWarningLogged
            && ResolveCustomSipRecAni(session) is null)
        {
            session.CustomSipRecAniWarningLogged = true;
            _logger.CallWarning(
                session.CallId,
                "Custom XML ANI field is missing or does not match the configured ANI pattern; no participant identity fallback will be used");
        }
    }

    /// <summary>Registers a participant's PAI as an exact correlation identifier.</summary>
    private void RegisterSupplementaryPai(SipyCallSession session, SipyCallParticipantContext participant)
    {
        // Only applies when the ANI source is PAI; blank or unnormalisable values are ignored.
        if (_aniSource != "PAI"
            || string.IsNullOrWhiteSpace(participant.PAssertedIdentityUser))
        {
            return;
        }

        var normalized = NormalizePhoneNumber(participant.PAssertedIdentityUser);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            session.SupplementaryPaiIdentifiers.TryAdd(normalized, 0);
        }
    }
}
