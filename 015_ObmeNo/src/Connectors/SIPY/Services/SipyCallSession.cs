using System.Collections.Concurrent;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.SipyLineTypes;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Models.Realtime;
using CallType = ObmeNo.Models.Realtime.CallType;
using SolleVia.Sipy.Runtime.Metadata;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Represents a tracked SIPY call session for correlating lifecycle events (start, recording, end).
/// </summary>
public class SipyCallSession
{
    /// <summary>
    /// Current SIPY line type classification state.
    /// </summary>
    internal SipyLineTypeState LineTypeState { get; set; }

    private ConnectorCallLineType _lineType;

    /// <summary>
    /// Classified line type of this call's telephone number.
    /// </summary>
    internal ConnectorCallLineType LineType
    {
        get => _lineType;
        set { _lineType = value; TouchCustodyState(); }
    }

    /// <summary>
    /// Admits a capture user unless capture admission has been closed.
    /// A successful entry must be paired with <see cref="ExitCaptureAdmission"/>.
    /// </summary>
    internal bool TryEnterCaptureAdmission()
    {
        // A closed gate turns callers away before they touch the counter, so a drain that has
        // already finished is not disturbed.
        if (Volatile.Read(ref _captureAdmissionClosed) != 0)
            return false;
        // The count goes up before the second check. A concurrent close then sees this entry and
        // waits for it, or this caller sees the close and backs out.
        Interlocked.Increment(ref _captureAdmissions);
        // The gate is read again after counting. If it closed in between, the entry is undone
        // through the normal exit path, so a close waiting on the count still gets its drain
        // signal.
        if (Volatile.Read(ref _captureAdmissionClosed) == 0)
            return true;
        ExitCaptureAdmission();
        return false;
    }
    /// <summary>
    /// Every successful TryEnterCaptureAdmission must be matched by exactly one call here. An extra
    /// call would push the count below zero, and the drain signal would never fire.
    /// </summary>
    internal void ExitCaptureAdmission()
    {
        // Only the exit that brings the count to zero after the gate closed completes the drain.
        // TrySetResult tolerates the rare case where two paths both reach that point.
        if (Interlocked.Decrement(ref _captureAdmissions) == 0 &&
            Volatile.Read(ref _captureAdmissionClosed) != 0)
            _captureAdmissionsDrained.TrySetResult();
    }
    /// <summary>
    /// Closing is one-way: nothing in this class clears the closed flag, and the drain source
    /// completes only once. Callers that await the returned task wait for every admitted capture
    /// user to exit.
    /// </summary>
    internal Task CloseCaptureAdmission()
    {
        // The flag is set before the count is read. Any entry counted after this point will see
        // the flag on its second check and back out.
        Interlocked.Exchange(ref _captureAdmissionClosed, 1);
        // With no admissions outstanding the close finishes at once. Otherwise the drain source
        // completes when the last exit brings the count to zero.
        if (Volatile.Read(ref _captureAdmissions) != 0)
            return _captureAdmissionsDrained.Task;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The SIP Call-ID for this call dialog.
    /// </summary>
    public required string CallId { get; init; }

    /// <summary>
    /// The SIP call context captured at call arrival.
    /// </summary>
    public SipyCallContext? CallContext { get; set; }

    /// <summary>SIP call from library</summary>
    public SIPCall? SipCall { get; set; }

    /// <summary>Current capture identity.</summary>
    public required string CaptureId { get; init; }

    /// <summary>
    /// True once the current inbound leg was admitted and entered normal CDR handling.
    /// </summary>
    internal bool StartCdrAdmitted { get; set; }
    /// <summary>
    /// True once the current inbound-metadata attempt was admitted.
    /// </summary>
    internal bool BackendRegistrationAdmitted { get; set; }
    /// <summary>
    /// True once the current inbound leg was parked and its admission was deferred.
    /// </summary>
    internal bool StartDeferredForPark { get; set; }

    /// <summary>
    /// True once the park check has decided for this attempt.
    /// </summary>
    internal bool ParkCheckDecided { get; set; }

    /// <summary>
    /// True once park detection has been closed for this session.
    /// </summary>
    internal bool ParkDetectionClosed { get; set; }

    /// <summary>
    /// Backend registration held until the park state is known.
    /// </summary>
    internal Task? HeldRegistration { get; set; }

    /// <summary>
    /// Delayed CDR start held until the park state is known.
    /// </summary>
    internal Task? HeldStartCdr { get; set; }

    /// <summary>
    /// True once the CDR start is waiting for a park decision.
    /// </summary>
    internal bool StartCdrAwaitingPark { get; set; }

    internal string? AdoptedViperStation { get; set; }
    internal string? AdoptedViperDialedUser { get; set; }

    /// <summary>
    /// -1 can never equal a real version, since the counter starts at 0. A fresh session therefore
    /// always counts as changed until its first observation.
    /// </summary>
    internal int CustodyObservedVersion = -1;
    internal CustodyObservationKey CustodyObservationKey;
    /// <summary>
    /// Lock guarding lifecycle and custody state changes of this session.
    /// </summary>
    internal object LifecycleLock { get; } = new();
    /// <summary>
    /// Continuations run asynchronously, so the exit that completes the drain does not run the
    /// closer's continuation inline while it is still inside ExitCaptureAdmission.
    /// </summary>
    private readonly TaskCompletionSource _captureAdmissionsDrained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _captureAdmissionClosed;
    private int _captureAdmissions;

    /// <summary>
    /// Completed by code outside this class once the park check decides. The asynchronous
    /// continuation option keeps awaiting code off the completing thread.
    /// </summary>
    internal TaskCompletionSource ParkCheckDecision { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completed once the CDR for this session has been finalized.</summary>
    internal TaskCompletionSource CdrFinalized { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Additional P-Asserted-Identity identifiers seen for this call.
    /// </summary>
    public ConcurrentDictionary<string, byte> SupplementaryPaiIdentifiers { get; } =
        new(StringComparer.Ordinal);

    private bool _useCallContextParticipantIdentity;

    /// <summary>
    /// Whether the call's SIP context drives the backend participant identity.
    /// </summary>
    internal bool UseCallContextParticipantIdentity
    {
        get => _useCallContextParticipantIdentity;
        set { _useCallContextParticipantIdentity = value; TouchCustodyState(); }
    }

    /// <summary>
    /// API-built metadata patch retained during the dialog.
    /// </summary>
    internal CallMetadataPatch? RetainedMetadataPatch { get; set; }

    /// <summary>
    /// True once the platform call was created for this session.
    /// </summary>
    public bool PlatformCallCreated { get; set; }

    /// <summary>
    /// Caller-side position.
    /// </summary>
    public Position? CallerPosition
    {
        // Reads go through the attribution record, so clearing the slot makes the position null.
        get => Volatile.Read(ref _callerAttribution)?.Position;
        set => SetPosition(ref _callerAttribution, value);
    }

    private PositionAttribution? _callerAttribution;

    /// <summary>
    /// Call-taker-side position.
    /// </summary>
    public Position? CallTakerPosition
    {
        get => Volatile.Read(ref _callTakerAttribution)?.Position;
        set => SetPosition(ref _callTakerAttribution, value);
    }

    private PositionAttribution? _callTakerAttribution;

    /// <summary>Commits explicit SIP attribution atomically while preserving
    /// an identifier that still applies to the supplied position.</summary>
    internal void SetCallerPositionAttribution(Position position, string? matchedIdentifier)
    {
        SetPosition(ref _callerAttribution, position, matchedIdentifier);
    }

    internal void SetCallTakerPositionAttribution(
        Position position, string? matchedIdentifier)
    {
        SetPosition(ref _callTakerAttribution, position, matchedIdentifier);
    }

    private void SetPosition(
        ref PositionAttribution? attribution, Position? value, string? matchedIdentifier = null)
    {
        WritePosition(ref attribution, value, matchedIdentifier);
        TouchCustodyState();
    }

    /// <summary>
    /// Shared by both position slots. A null value clears the slot and drops any identifier that
    /// was recorded.
    /// </summary>
    private static void WritePosition(
        ref PositionAttribution? attribution, Position? value, string? matchedIdentifier = null)
    {
        if (value is null)
        {
            Volatile.Write(ref attribution, null);
            return;
        }

        // Compare-and-swap loop. A racing writer forces a retry, so the identifier kept always
        // matches the snapshot that was actually replaced.
        PositionAttribution? snapshot, replacement;
        do
        {
            snapshot = Volatile.Read(ref attribution);
            // An explicit identifier always wins. Without one, the old identifier survives only if
            // the new position has the same Id. For example, replacing position 7 with position 7
            // keeps its identifier, but replacing it with position 9 drops it.
            string? retainedIdentifier = matchedIdentifier ??
                (snapshot is { } same && same.Position.Id == value.Id
                    ? same.MatchedIdentifier : null);
            replacement = new PositionAttribution(value, retainedIdentifier);
        }
        while (!ReferenceEquals(
            Interlocked.CompareExchange(ref attribution, replacement, snapshot), snapshot));
    }

    /// <summary>
    /// Atomically fills an empty slot, or adds a matched identifier to the
    /// same position when none was recorded yet.
    /// </summary>
    internal (Position Position, bool Set) TryAttributeCallTakerPosition(
        Position candidate, string? matchedIdentifier = null)
    {
        // The custody version moves only when the slot actually changed. A rejected attempt leaves
        // cleanup observers undisturbed.
        var result = TryAttributePosition(
            ref _callTakerAttribution, candidate, matchedIdentifier);
        if (result.Set) TouchCustodyState();
        return result;
    }
    internal (Position Position, bool Set) TryAttributeCallerPosition(
        Position candidate, string? matchedIdentifier = null)
    {
        var result = TryAttributePosition(
            ref _callerAttribution, candidate, matchedIdentifier);
        if (result.Set) TouchCustodyState();
        return result;
    }

    /// <summary>
    /// Resolves the contributor direction locally and forwards to its
    /// direction-correct slot.
    /// </summary>
    internal (Position Position, bool Set) TryAttributeExternalPosition(
        Position candidate, string? matchedIdentifier = null)
    {
        // On outbound SIPREC calls the agent sits on the caller side. Every other direction routes
        // the agent to the call-taker slot.
        return SipRecDirection == SipRecCallDirection.Outbound
            ? TryAttributeCallerPosition(candidate, matchedIdentifier)
            : TryAttributeCallTakerPosition(candidate, matchedIdentifier);
    }

    /// <summary>
    /// Fill-only rules: an empty slot takes the candidate. An occupied slot changes only when the
    /// candidate has the same Id, the slot has no identifier yet, and one is supplied now. In every
    /// other case the current occupant is returned with Set false.
    /// </summary>
    private static (Position Position, bool Set) TryAttributePosition(
        ref PositionAttribution? attribution,
        Position candidate, string? matchedIdentifier = null)
    {
        // The null check comes before the loop so the Id comparisons below never run on a null
        // candidate.
        ArgumentNullException.ThrowIfNull(candidate);
        PositionAttribution? snapshot, replacement;
        do
        {
            snapshot = Volatile.Read(ref attribution);
            // A different position never displaces an existing one through this path. Replacement
            // goes through the setters or the Set…Attribution methods.
            if (snapshot is not null &&
                (snapshot.Position.Id != candidate.Id ||
                    snapshot.MatchedIdentifier is not null || matchedIdentifier is null))
                return (snapshot.Position, false);
            replacement = new PositionAttribution(candidate, matchedIdentifier);
        }
        while (!ReferenceEquals(
            Interlocked.CompareExchange(ref attribution, replacement, snapshot), snapshot));
        // The returned position is the one now stored, so the caller can tell whether its own
        // candidate won.
        return (candidate, true);
    }

    /// <summary>
    /// Matched identifier of the preferred agent position.
    /// </summary>
    public string? ExternalPositionIdentifier
        => GetPreferredAgentPositionSnapshot()?.MatchedIdentifier;

    internal (Position Position, string? MatchedIdentifier)? GetCallTakerAttributionSnapshot()
    {
        var attribution = Volatile.Read(ref _callTakerAttribution);
        return attribution is null ? null : (attribution.Position, attribution.MatchedIdentifier);
    }
    internal (Position Position, string? MatchedIdentifier)? GetCallerAttributionSnapshot()
    {
        var attribution = Volatile.Read(ref _callerAttribution);
        return attribution is null ? null : (attribution.Position, attribution.MatchedIdentifier);
    }
    /// <summary>
    /// Both slots are read once, so the result comes from a consistent pair even while other
    /// threads write.
    /// </summary>
    internal (Position Position, string? MatchedIdentifier, bool IsCaller)?
        GetPreferredAgentPositionSnapshot()
    {
        var caller = Volatile.Read(ref _callerAttribution);
        var callTaker = Volatile.Read(ref _callTakerAttribution);
        // An adopted continuation takes precedence over a pending one. Only when none is adopted
        // does the pending payload decide whether the agent was on the From side.
        var parkContinuation = ParkContinuation;
        bool preservedCaller = (parkContinuation is null
            ? PendingParkContinuation?.PositionOnFromSide
            : parkContinuation.PositionOnFromSide) ?? false;
        // Outbound calls, and parked calls whose agent was on the From side, prefer the caller
        // slot. All other calls prefer the call-taker slot. Each branch falls back to the other
        // slot, and returns null only when both are empty.
        if (SipRecDirection == SipRecCallDirection.Outbound || preservedCaller)
        {
            if (caller is not null) return (caller.Position, caller.MatchedIdentifier, true);
            if (callTaker is not null) return (callTaker.Position, callTaker.MatchedIdentifier, false);
            return null;
        }
        if (callTaker is not null) return (callTaker.Position, callTaker.MatchedIdentifier, false);
        if (caller is not null) return (caller.Position, caller.MatchedIdentifier, true);
        return null;
    }
    public Position? PreferredAgentPosition => GetPreferredAgentPositionSnapshot()?.Position;

    /// <summary>
    /// Routing position for this call.
    /// </summary>
    public Position? RoutingPosition
    {
        // Volatile access publishes the routing position to other threads without taking
        // LifecycleLock.
        get => Volatile.Read(ref _routingPosition);
        set { Volatile.Write(ref _routingPosition, value); TouchCustodyState(); }
    }

    private Position? _routingPosition;

    /// <summary>
    /// True once metrics were recorded for this session.
    /// </summary>
    public bool MetricsRecorded { get; set; }

    /// <summary>
    /// Caller phone number (ANI) after NumberNormalization.
    /// </summary>
    public string? CallerIdentifier
    {
        get => _callerIdentifier;
        set { _callerIdentifier = value; TouchCustodyState(); }
    }

    private string? _callerIdentifier;

    /// <summary>
    /// Call taker phone number (DID dialed) after NumberNormalization
    /// </summary>
    public string? CallTakerIdentifier
    {
        get => _callTakerIdentifier;
        set { _callTakerIdentifier = value; TouchCustodyState(); }
    }

    private string? _callTakerIdentifier;

    /// <summary>
    /// Caller-side SIP participant.
    /// </summary>
    public SIPParticipant? CallerParticipant { get; set; }

    /// <summary>
    /// Called-party counterpart to <see cref="CallerParticipant"/>.
    /// </summary>
    public SIPParticipant? CallTakerParticipant { get; set; }

    /// <summary>
    /// Last backend participant ID bound for the caller, if any.
    /// </summary>
    public string? BackendCallerParticipantId { get; set; }

    /// <summary>
    /// Called-party counterpart to <see cref="BackendCallerParticipantId"/>.
    /// </summary>
    public string? BackendCallTakerParticipantId { get; set; }

    /// <summary>
    /// Timestamp when the call was first seen (INVITE received).
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Timestamp when the call transitioned to Early.
    /// </summary>
    public DateTime? EarlyStateTime { get; set; }

    /// <summary>
    /// Timestamp when the call transitioned to Ringing.
    /// </summary>
    public DateTime? RingingStateTime { get; set; }

    /// <summary>Timestamp when the call transitioned to Confirmed.</summary>
    public DateTime? ConfirmedStateTime
    {
        get => _confirmedStateTime;
        set { _confirmedStateTime = value; TouchCustodyState(); }
    }

    private DateTime? _confirmedStateTime;

    /// <summary>
    /// Timestamp when the call transitioned to Completed.
    /// </summary>
    public DateTime? CompletedStateTime { get; set; }

    /// <summary>
    /// Current dialog state — tracks the current state during the call lifecycle.
    /// </summary>
    public DialogState CurrentDialogState { get; set; }

    /// <summary>
    /// SolleVia call ID for this session.
    /// </summary>
    public required string SolleViaCallId { get; init; }

    /// <summary>
    /// Final dialog state if the session was terminated.
    /// </summary>
    public DialogState? FinalDialogState { get; set; }

    /// <summary>
    /// Dialog state at the moment the call was torn down.
    /// </summary>
    public DialogState? TerminatedFromState { get; set; }

    /// <summary>
    /// Call ID of the leg this call was transferred to.
    /// </summary>
    public string? TransferredToCallId
    {
        get => _transferredToCallId;
        set { _transferredToCallId = value; TouchCustodyState(); }
    }

    private string? _transferredToCallId;

    /// <summary>
    /// Call ID of the leg this call was transferred from.
    /// </summary>
    public string? TransferredFromCallId
    {
        get => _transferredFromCallId;
        set { _transferredFromCallId = value; TouchCustodyState(); }
    }

    private string? _transferredFromCallId;

    /// <summary>Reason paired with <see cref="TransferredFromCallId"/>.</summary>
    public CdrTransferredFromReason? TransferredFromReason { get; set; }

    /// <summary>Participant who performed the transfer.</summary>
    public CdrParticipant? TransferParticipant { get; set; }

    /// <summary>
    /// Caller's original ANI before a transfer.
    /// </summary>
    public string? OriginalAni
    {
        get => _originalAni;
        set { _originalAni = value; TouchCustodyState(); }
    }

    private string? _originalAni;

    /// <summary>
    /// Continuation handed over from a resolved parked predecessor.
    /// </summary>
    internal SipyParkContinuation? ParkContinuation
    {
        get => _parkContinuation;
        set { _parkContinuation = value; TouchCustodyState(); }
    }

    private SipyParkContinuation? _parkContinuation;
    public string? ParkedFromCallId => ParkContinuation?.ParkedFromCallId;

    /// <summary>
    /// Continuation payload consumed only by a linked inheritor.
    /// </summary>
    internal SipyPendingParkContinuation? PendingParkContinuation
    {
        get => _pendingParkContinuation;
        set { _pendingParkContinuation = value; TouchCustodyState(); }
    }

    private SipyPendingParkContinuation? _pendingParkContinuation;

    internal SipyParkContinuation? TransferredParkContinuation
    {
        get => _transferredParkContinuation;
        set { _transferredParkContinuation = value; TouchCustodyState(); }
    }

    private SipyParkContinuation? _transferredParkContinuation;

    /// <summary>
    /// Set when the backend registration is waiting for a park decision.
    /// </summary>
    internal bool BackendRegistrationAwaitingPark { get; set; }

    /// <summary>
    /// Call direction carried over from a transferred call.
    /// </summary>
    internal CallType? TransferredCallDirection
    {
        get => _transferredCallDirection;
        set { _transferredCallDirection = value; TouchCustodyState(); }
    }

    private CallType? _transferredCallDirection;

    /// <summary>
    /// Caller ANI taken from SIPREC participant data.
    /// </summary>
    internal string? SipRecCallerAni
    {
        get => _sipRecCallerAni;
        set { _sipRecCallerAni = value; TouchCustodyState(); }
    }

    private string? _sipRecCallerAni;

    /// <summary>Call-taker companion to <see cref="SipRecCallerAni"/>.</summary>
    internal string? SipRecCallTakerAni
    {
        get => _sipRecCallTakerAni;
        set { _sipRecCallTakerAni = value; TouchCustodyState(); }
    }

    private string? _sipRecCallTakerAni;

    /// <summary>
    /// True once SIPREC participant data assigned this session's ANI.
    /// </summary>
    internal bool UsesCustomSipRecAni
    {
        get => _usesCustomSipRecAni;
        set { _usesCustomSipRecAni = value; TouchCustodyState(); }
    }

    private bool _usesCustomSipRecAni;

    /// <summary>
    /// Version counter over all cleanup-relevant custody fields.
    /// </summary>
    internal int CustodyStateVersion => Volatile.Read(ref _custodyStateVersion);
    private int _custodyStateVersion;
    /// <summary>
    /// Every setter that matters for cleanup bumps this counter, including the caller and
    /// call-taker position setters. An observer compares a saved version (CustodyObservedVersion)
    /// against this one to detect any change since it looked. The counter only grows, and it wraps
    /// silently on int overflow.
    /// </summary>
    private void TouchCustodyState() => Interlocked.Increment(ref _custodyStateVersion);

    internal bool UsesXmlSipRecIdentity { get; set; }

    /// <summary>
    /// Set once the custom SIPREC ANI warning has been logged.
    /// </summary>
    internal bool CustomSipRecAniWarningLogged { get; set; }

    /// <summary>
    /// NENA call identifier from the NENA SIP headers; null for ordinary calls.
    /// </summary>
    public string? NenaCallId { get; set; }

    /// <summary>
    /// NENA incident identifier.
    /// </summary>
    public string? NenaIncidentId { get; set; }
    public string? RecordedMediaId { get; set; }

    /// <summary>
    /// i3 call identifier; null when absent.
    /// </summary>
    public string? I3CallIdentifier { get; set; }

    /// <summary>
    /// X-Call-ID header of the call.
    /// </summary>
    public string? XCallId { get; set; }

    /// <summary>
    /// Volatile, because the preferred-position and external-attribution logic read it from other
    /// threads.
    /// </summary>
    private volatile SipRecCallDirection _sipRecDirection;

    /// <summary>
    /// Call direction reported by SIPREC.
    /// </summary>
    public SipRecCallDirection SipRecDirection
    {
        get => _sipRecDirection;
        set { _sipRecDirection = value; TouchCustodyState(); }
    }

    private string? _axonAni;

    public string? AxonAni
    {
        get => _axonAni;
        set { _axonAni = value; TouchCustodyState(); }
    }

    /// <summary>
    /// Caller's workstation/position name.
    /// </summary>
    public string? I3Agent { get; set; }

    /// <summary>
    /// Call taker's workstation name.
    /// </summary>
    public string? I3Workstation { get; set; }

    /// <summary>
    /// Caller's agent ID.
    /// </summary>
    public string? I3OperatorId { get; set; }

    /// <summary>
    /// Caller's tenant group.
    /// </summary>
    public string? I3TenantGroup { get; set; }

    /// <summary>
    /// Caller's agent role.
    /// </summary>
    public string? I3AgentRole { get; set; }

    /// <summary>
    /// PAI/From SIP URI.
    /// </summary>
    public string? I3Uri { get; set; }

    public string? I3TransferTarget { get; set; }

    /// <summary>
    /// Display name for the transfer target.
    /// </summary>
    public string? I3TransferTargetName { get; set; }

    /// <summary>
    /// Transfer method of the call.
    /// </summary>
    public string? I3TransferMethod { get; set; }

    /// <summary>
    /// Transfer reason of the call.
    /// </summary>
    public string? I3TransferReason { get; set; }

    private string? _i3Ani;

    public string? I3Ani
    {
        get => _i3Ani;
        set { _i3Ani = value; TouchCustodyState(); }
    }
    public string? I3Dnis { get; set; }
    public string? I3CallerName { get; set; }

    public string? I3CallType { get; set; }
    public string? I3SignallingType { get; set; }
    public string? I3DisconnectReason { get; set; }
    public string? I3EndCallResponseCode { get; set; }
    public string? I3RouteRule { get; set; }
    public string? I3RouteRuleName { get; set; }
    public string? I3RouteReason { get; set; }
    public string? I3RouteAttempt { get; set; }
    public string? I3RoutePriority { get; set; }
    public string? I3RouteUri { get; set; }
    public string? I3RouteAgent { get; set; }

    /// <summary>
    /// Audio QoS measurements of the call; null when none were received.
    /// </summary>
    public I3VoiceQos? I3VoiceQos { get; set; }
    public string? I3EndMediaResponseCode { get; set; }
    public string? I3EndMediaDisconnectReason { get; set; }

    /// <summary>
    /// Gateway CDR timestamp text.
    /// </summary>
    public string? I3CdrStartTime { get; set; }
    public string? I3CdrPresentedTime { get; set; }
    public string? I3CdrAnsweredTime { get; set; }
    public string? I3CdrEndTime { get; set; }
    public string? I3CdrTransferTime { get; set; }
    public string? I3CdrJobNumber { get; set; }
    public string? I3CdrExternalTransferAttempts { get; set; }

    /// <summary>Path of the local WAV recording of this call.</summary>
    public string? LocalWavFilePath { get; set; }

    /// <summary>Reason the call ended.</summary>
    public string? EndReason { get; set; }

    /// <summary>
    /// True once the buffer codec was set from the SDP offer.
    /// </summary>
    public bool BufferCodecSet { get; set; }

    /// <summary>Time the platform cleanup ran for this session.</summary>
    internal DateTime? PlatformCleanupTime { get; set; }

    /// <summary>
    /// Backend connector session ID while a call is live.
    /// </summary>
    internal string? BackendRegisteredCallId { get; set; }

    /// <summary>
    /// Volatile so that lifecycle signals set on one thread are seen on others without a lock.
    /// SourceCompletionUnavailable is not volatile.
    /// </summary>
    internal volatile bool SessionEnded;
    internal bool SourceCompletionUnavailable;
    internal volatile bool SipEnded;
    internal volatile bool CaptureComplete;
    internal volatile bool DrainStarted;

    /// <summary>
    /// The list always holds just this dialog's Call-ID.
    /// </summary>
    public IReadOnlyCollection<string> GetCallIdsSnapshot() => [CallId];

    /// <summary>Returns the best available position description.</summary>
    public string ResolvePositionDescriptor() =>
        I3Workstation ?? CallTakerPosition?.Identifier ?? CallTakerPosition?.Name ??
        CallTakerIdentifier ?? CallerPosition?.Identifier ?? CallerPosition?.Name ??
        CallerIdentifier ?? "unknown";
    private int _startRequested;
    /// <summary>
    /// Set while a platform start failure transition is in progress.
    /// </summary>
    private int _platformStartFailureTransition;
    internal bool PlatformStartFailureTransitionPending =>
        Volatile.Read(ref _platformStartFailureTransition) != 0;
    /// <summary>
    /// A plain flag with no owner count. Two overlapping transitions share it, and the first to
    /// complete clears it for both.
    /// </summary>
    internal void BeginPlatformStartFailureTransition() =>
        Interlocked.Exchange(ref _platformStartFailureTransition, 1);
    internal void CompletePlatformStartFailureTransition() =>
        Interlocked.Exchange(ref _platformStartFailureTransition, 0);

    /// <summary>
    /// The start latch lets only one path start the current attempt. TryBeginStart returns true
    /// only for the caller that moves it from 0 to 1.
    /// </summary>
    internal bool StartRequested => Volatile.Read(ref _startRequested) != 0;
    public bool TryBeginStart() =>
        Interlocked.CompareExchange(ref _startRequested, 1, 0) == 0;

    /// <summary>
    /// Three states: Idle means ready to begin, Running means initialization is in progress, and
    /// Canceled means it was abandoned.
    /// </summary>
    private const int MetadataInitializationIdle = 0;
    private const int MetadataInitializationRunning = 1;
    private const int MetadataInitializationCanceled = 2;
    private int _metadataInitializationState;

    internal bool MetadataInitializationPending =>
        Volatile.Read(ref _metadataInitializationState) == MetadataInitializationRunning;
    internal bool MetadataInitializationReady =>
        Volatile.Read(ref _metadataInitializationState) == MetadataInitializationIdle;
    internal bool MetadataInitializationCancelled =>
        Volatile.Read(ref _metadataInitializationState) == MetadataInitializationCanceled;

    /// <summary>
    /// Only one initialization can run at a time, and never after a cancel, because Canceled is not
    /// Idle.
    /// </summary>
    internal bool BeginMetadataInitialization() =>
        Interlocked.CompareExchange(ref _metadataInitializationState,
            MetadataInitializationRunning, MetadataInitializationIdle) == MetadataInitializationIdle;
    /// <summary>
    /// The transition is conditional, so completion after a cancel leaves the Canceled state in
    /// place instead of reviving the session.
    /// </summary>
    internal void CompleteMetadataInitialization() =>
        Interlocked.CompareExchange(ref _metadataInitializationState,
            MetadataInitializationIdle, MetadataInitializationRunning);
    /// <summary>
    /// Unconditional: a cancel wins from any state, including Idle, which blocks any later Begin.
    /// </summary>
    internal void CancelMetadataInitialization() =>
        Interlocked.Exchange(ref _metadataInitializationState, MetadataInitializationCanceled);

    /// <summary>
    /// Clears the start latch so a replaced attempt can start again.
    /// </summary>
    public void ResetStartRequested()
    {
        // After this reset, the next TryBeginStart succeeds again. It should be used only once the
        // previous attempt has been replaced.
        Interlocked.Exchange(ref _startRequested, 0);
    }

    /// <summary>
    /// Immutable, so a reader of the slot always sees a position and identifier that were stored
    /// together.
    /// </summary>
    private sealed record PositionAttribution(Position Position, string? MatchedIdentifier);
}
