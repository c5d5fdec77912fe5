/*
 * Links a PBX transfer's original capture session to the session of the new leg, and starts a live
 * platform call for a session. HandleTransferAsync waits for park detection on both legs to settle
 * and stops early if the original leg ended or the target resumes a parked call. Otherwise it maps
 * the target to a position, fills the transferred-to and transferred-from CDR participants, copies
 * caller identity, park continuation, direction and line type onto the new session, and force-ends
 * the original. Its finally block always asks TryInitiateCall for the new session.
 * InitiateCallAsync opens a CDR operation and snapshots participant state under the session's
 * LifecycleLock into a StartRealtimeCall. It then sends that call and either commits the returned
 * platform identity or fails or resets the start.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Autofac;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Sipy.Core;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SIP.Transfer;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Connectors.SIPY.Models;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Bridges SIPY SIP sessions to platform AppConnect API.
/// Manages session lifecycle: from new SIP dialog creation to platform integration.
/// </summary>
public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle,
    IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
{
    /// <summary>
    /// Handles PBX call transfers detected by SIP REFER messages.
    /// </summary>
    public async Task HandleTransferAsync(string captureId, SIPCall newCall, TransferResult result)
    {
        // The new leg's capture id can be null. The session is looked up before the try so that
        // the finally block can still initiate it when an early return or exception happens before
        // the later lookups.
        var newCaptureId = newCall.CaptureId;
        var newSession = newCaptureId != null ? GetSession(newCaptureId) : null;

        // Every path, including the early returns, goes through the finally block, which uses
        // whichever new session was looked up most recently.
        try
        {
            // With no original session there is nothing to link. The method returns, but the
            // finally block still initiates the new leg if it was found above.
            if (!_sessions.TryGetValue(captureId, out var originalSession))
            {
                _logger.CallWarning(captureId, "HandleTransferAsync: original session not found");
                return;
            }

            _logger.CallInformation(
                originalSession.CallId,
                "Processing transfer: From={FromExt} To={ToExt}, OriginalCaptureId={OriginalCaptureId}, NewCaptureId={NewCaptureId}, NewSessionFound={Found}",
                result.FromExtension,
                result.ToExtension,
                captureId,
                newCaptureId,
                newSession != null);

            // Both park decisions are awaited in parallel. When the new leg has no session yet, a
            // completed task fills its slot, so WhenAll waits only on the original.
            var parkInspections = new[]
            {
                CloseParkDetectionAndAwaitDecisionAsync(originalSession),
                newSession is null ? Task.CompletedTask : CloseParkDetectionAndAwaitDecisionAsync(newSession)
            };
            await Task.WhenAll(parkInspections).ConfigureAwait(false);

            // Looked up again after the await because the new leg's session may have been created
            // or replaced meanwhile. If it appeared with park detection still open, that detection
            // is closed and awaited, then the session is read once more.
            newSession = newCaptureId is null ? null : GetSession(newCaptureId);
            if (newSession is not null && !newSession.ParkDetectionClosed)
            {
                await CloseParkDetectionAndAwaitDecisionAsync(newSession).ConfigureAwait(false);
                newSession = GetSession(newCaptureId!);
            }

            if (newSession is not null)
            {
                // The new leg is settled before the checks below, so it is settled even when
                // linking is abandoned.
                SettleTransferLeg(newSession);
            }

            // The original leg may have ended while park detection was settling.
            if (!_sessions.TryGetValue(captureId, out var liveOriginal) || !ReferenceEquals(liveOriginal, originalSession))
            {
                // ReferenceEquals also rejects a different session registered under the same
                // capture id, which is not the leg this transfer began on.
                _logger.CallInformation(
                    originalSession.CallId,
                    "Transfer not linked: the original leg ended while waiting for its VIPER park decision");
                return;
            }

            if (newSession?.ParkContinuation is not null)
            {
                // A target that resumes a parked call is not linked, and the original is not
                // force-ended on this path either.
                _logger.CallInformation(
                    newSession.CallId,
                    "Transfer not linked: the target leg resumes a parked VIPER call");
                return;
            }

            // The original leg is settled only after both early exits have been passed.
            SettleTransferLeg(originalSession);

            // The transfer's completion time in UTC is used three ways: as JoinedAt of the
            // transferred-to participant, as LeftAt of the transferred-from participant, and as
            // the original's CompletedStateTime when that is still unset.
            var transferCompletedAt = result.CompletedAt.UtcDateTime;

            SIPParticipant? targetParticipant = null;
            // The target dialog must be Confirmed and have a Call-ID equal, by ordinal comparison,
            // to the transfer's new dialog Call-ID. If several match, the first in the
            // dictionary's enumeration order wins.
            var confirmedTransferTarget =
                newCall.Dialogs.Values.FirstOrDefault(d =>
                    d.CurrentState == DialogState.Confirmed &&
                    string.Equals(d.CallId, result.NewDialogCallId, StringComparison.Ordinal));

            if (confirmedTransferTarget is not null)
            {
                targetParticipant = confirmedTransferTarget.To;
            }
            else
            {
                // With no confirmed dialog, targetParticipant stays null, so no position is mapped
                // and the identifier falls back to the transfer's ToExtension.
                _logger.CallWarning(
                    originalSession.CallId,
                    "Confirmed transfer dialog {NewDialogCallId} was not found; target position remains unmapped",
                    result.NewDialogCallId);
            }

            // Map the transfer targets to positions
            ObmeNo.Models.Realtime.Position? targetPosition = null;
            PositionMatch? targetPositionMatch = null;
            string? normalizedTargetIdentifier = null;

            if (targetParticipant != null)
            {
                // A non-null targetParticipant implies the confirmed dialog was found. The fourth
                // argument is true only when that dialog carries a SipRecActiveAudioStreamCount
                // value.
                targetPositionMatch = _positionMapper.MapParticipantToPositionMatch(
                    targetParticipant,
                    ParticipantRole.CallTaker,
                    originalSession.CallId,
                    confirmedTransferTarget?.SipRecActiveAudioStreamCount is not null,
                    confirmedTransferTarget);
                targetPosition = targetPositionMatch?.Position;
                normalizedTargetIdentifier = NormalizeParticipantIdentifier(targetParticipant);
            }

            // Also covers a participant whose identifier normalizes to null. For example, with no
            // confirmed dialog, a ToExtension is normalized and used as the transferred-to phone
            // number.
            normalizedTargetIdentifier ??= NormalizePhoneNumber(result.ToExtension);

            // The link to the new leg's platform call id is written only when the new leg has a
            // session. Otherwise TransferredToCallId is not assigned here.
            if (newSession != null)
            {
                originalSession.TransferredToCallId = newSession.SolleViaCallId;
            }
            else
            {
                _logger.CallWarning(
                    originalSession.CallId,
                    "Transfer leg session not found for CaptureId={NewCaptureId}; TransferredToCallId will be null",
                    newCall.CaptureId);
            }

            // Populate participant objects for the CDRs.
            originalSession.TransferParticipant = new CdrParticipant
            {
                PhoneNumber = normalizedTargetIdentifier,
                Role = "TRANSFERRED_TO",
                DisplayName = targetPosition?.Identifier ?? normalizedTargetIdentifier,
                PositionId = targetPosition?.Id.ToString(),
                PositionName = targetPosition?.Name,
                JoinedAt = transferCompletedAt
            };

            if (newSession != null)
            {
                // The source line type is read before any field of the new session changes, and is
                // applied last by InheritLineType.
                var transferSourceType = ReadLineType(originalSession, null);
                newSession.TransferredFromCallId = originalSession.SolleViaCallId;
                newSession.TransferredFromReason = CdrTransferredFromReason.PBX_TRANSFER;
                // OriginalAni is resolved from the source's CDR ANI. When the source is a parked
                // continuation, it also becomes the target's caller identifier below.
                newSession.OriginalAni = ResolveCdrAni(originalSession);
                var sourceContinuation = originalSession.ParkContinuation;
                // Only PositionOnFromSide == true selects the original's Caller slots; no
                // continuation, or false, selects the CallTaker slots. These values feed the
                // TRANSFERRED_FROM participant.
                var sourceExternalIsFrom = sourceContinuation?.PositionOnFromSide == true;
                var sourceExternalIdentifier = sourceExternalIsFrom
                    ? originalSession.CallerIdentifier
                    : originalSession.CallTakerIdentifier;
                var sourceExternalPosition = sourceExternalIsFrom
                    ? originalSession.CallerPosition
                    : originalSession.CallTakerPosition;

                // A transferred VIPER leg carries the source continuation forward to the target session.
                var carriedParkContinuation = sourceContinuation ?? originalSession.TransferredParkContinuation;

                // When the original has no continuation of its own, one it received from an
                // earlier transfer is passed on, so a parked call survives repeated transfers.
                newSession.TransferredParkContinuation = carriedParkContinuation;
                // The direction is computed from the original leg, not from the new dialog.
                newSession.TransferredCallDirection = DetermineCallDirection(originalSession);

                if (sourceContinuation is not null)
                {
                    // The target leg completes the parked call rather than starting another outbound call.
                    newSession.CallerIdentifier = newSession.OriginalAni;
                    // The participant comes from the side opposite the slots chosen above. With
                    // PositionOnFromSide true, it is the original's CallTakerParticipant.
                    newSession.CallerParticipant = sourceExternalIsFrom
                        ? originalSession.CallTakerParticipant
                        : originalSession.CallerParticipant;
                }
                else
                {
                    // For an ordinary transfer, caller identity and participant are copied as they
                    // are. Caller position attribution is copied only when the original has a
                    // snapshot; otherwise the new session keeps its own.
                    newSession.CallerIdentifier = originalSession.CallerIdentifier;
                    newSession.CallerParticipant = originalSession.CallerParticipant;

                    var sourceCallerAttribution = originalSession.GetCallerAttributionSnapshot();
                    if (sourceCallerAttribution.HasValue)
                    {
                        var (sourceCallerPosition, sourceCallerIdentifier) = sourceCallerAttribution.Value;
                        newSession.SetCallerPositionAttribution(
                            sourceCallerPosition,
                            sourceCallerIdentifier);
                    }
                }

                // This runs after the branch above, so a carried continuation overrides any copied
                // caller position. A known parked caller position is set with no matched
                // identifier.
                if (carriedParkContinuation is not null)
                {
                    if (carriedParkContinuation.CallerPosition is { } parkedCallerPosition)
                    {
                        newSession.SetCallerPositionAttribution(parkedCallerPosition, null);
                    }
                    else
                    {
                        // An unknown parked caller must not retain the source caller's identity on the target row.
                        newSession.CallerPosition = null;
                    }
                }

                // Call-taker attribution is set only when mapping found a position.
                // targetPositionMatch is then non-null, because targetPosition was read from it.
                // ??= keeps any call-taker participant the new session already has.
                if (targetPosition is not null)
                {
                    newSession.SetCallTakerPositionAttribution(
                        targetPosition,
                        targetPositionMatch!.MatchedIdentifier);

                    if (targetParticipant is not null)
                    {
                        newSession.CallTakerParticipant ??= targetParticipant;
                    }
                }
                // The TRANSFERRED_FROM span runs from the original's confirmed time to the
                // transfer completion. Its display name prefers the position identifier over the
                // raw identifier.
                newSession.TransferParticipant = new CdrParticipant
                {
                    PhoneNumber = sourceExternalIdentifier,
                    Role = "TRANSFERRED_FROM",
                    DisplayName = sourceExternalPosition?.Identifier ?? sourceExternalIdentifier,
                    PositionId = sourceExternalPosition?.Id.ToString(),
                    PositionName = sourceExternalPosition?.Name,
                    JoinedAt = originalSession.ConfirmedStateTime,
                    LeftAt = transferCompletedAt
                };
                // The line type read before the changes above is applied to the target last.
                InheritLineType(newSession, transferSourceType);
            }

            // The log prints "pending" for the new id when no new session exists.
            _logger.CallInformation(
                originalSession.CallId,
                "Transfer linked: Original SolleViaCallId={OriginalCallId} -> New SolleViaCallId={NewCallId}, TransferredTo={To}, TransferredFrom={From}",
                originalSession.SolleViaCallId,
                newSession?.SolleViaCallId ?? "pending",
                normalizedTargetIdentifier,
                originalSession.CallTakerIdentifier);

            // Set CompletedStateTime to the transfer decision
            originalSession.CompletedStateTime ??= transferCompletedAt;

            // End the original session - NewSession will continue on the new session if connected,
            // or complete after creation if still early.
            await ForceEndSessionAsync(captureId, "transferred");
        }
        finally
        {
            // This runs after success, early returns and exceptions alike. The target leg is
            // always offered for initiation, whether or not linking happened.
            if (newSession != null)
            {
                TryInitiateCall(newSession);
            }
        }
    }

    /// <summary>
    /// Initiates a call on the platform (after SDP evaluation).
    /// </summary>
    private async Task InitiateCallAsync(SipyCallSession session)
    {
        // Without a connector there is no token for the platform request. The start request is
        // reset before returning, as on each early return of this method.
        if (_connector == null)
        {
            _logger.CallWarning(
                session.CallId,
                "Cannot initiate call - connector not initialized yet");
            session.ResetStartRequested();
            return;
        }

        // A quick check before starting CDR work. It is repeated under the lock below, because the
        // session can end while the CDR operation is being opened.
        if (!IsActiveSession(session))
        {
            _logger.CallDebug(
                session.CallId,
                "Ignoring platform call initiation for inactive session {CaptureId}",
                session.CaptureId);
            session.ResetStartRequested();
            return;
        }

        // An exception from BeginAsync, from building the DTO or from StartCallAsync is caught
        // below and fails the start.
        try
        {
            // Start the connector-owned CDR before building the StartRealtimeCall.
            using var cdrOperation = await _cdrPolicy.BeginAsync(
                new ConnectorCdrCall(session.SolleViaCallId, session.CallId, Recording: true),
                cancellationToken: _platformOperations.Token);

            // Snapshot shared participant state atomically
            StartRealtimeCall startCallDto;
            // Declared outside the lock because TryCommitPlatformCall uses them after the await.
            // They include the I3 workstation and external ANI overlays applied below, but not the
            // From-side role swap.
            string? platformCallerParticipantId;
            string? platformCallTakerParticipantId;

            // Holding LifecycleLock keeps the snapshot consistent with other code that takes the
            // same lock. If metadata is not ready or a park continuation is pending, the start is
            // reset rather than sent.
            lock (session.LifecycleLock)
            {
                // Verify session is still active, metadata is ready and no park continuation is pending
                if (!IsActiveSession(session) ||
                    !session.MetadataInitializationReady ||
                    session.PendingParkContinuation is not null)
                {
                    session.ResetStartRequested();
                    return;
                }

                // Snapshot participant contexts within the lock
                var callerParticipantContext = ResolveParticipantContext(
                    session.CallerParticipant,
                    session.CallContext?.Caller,
                    SipyCallParticipantRole.Caller,
                    session.UseCallContextParticipantIdentity);
                // Both contexts are resolved in SIP orientation, from the session participant and
                // the call context, before any role swap.
                var callTakerParticipantContext = ResolveParticipantContext(
                    session.CallTakerParticipant,
                    session.CallContext?.CallTaker,
                    SipyCallParticipantRole.CallTaker,
                    session.UseCallContextParticipantIdentity);

                // Participant ids start in SIP orientation. The overlays below may replace them
                // before the oriented pair is built.
                platformCallerParticipantId = ResolveParticipantId(
                    callerParticipantContext,
                    session.CallerIdentifier,
                    session.CallId,
                    ParticipantRole.Caller,
                    session.UseCallContextParticipantIdentity);

                platformCallTakerParticipantId = ResolveParticipantId(
                    callTakerParticipantContext,
                    session.CallTakerIdentifier,
                    session.CallId,
                    ParticipantRole.CallTaker,
                    session.UseCallContextParticipantIdentity);

                // When call-context identity is enabled, the context's display name wins, falling
                // back to the session identifier when it is null.
                var callerIdentifier = session.UseCallContextParticipantIdentity
                    ? callerParticipantContext?.DisplayName ?? session.CallerIdentifier
                    : session.CallerIdentifier;
                var callTakerIdentifier = session.UseCallContextParticipantIdentity
                    ? callTakerParticipantContext?.DisplayName ?? session.CallTakerIdentifier
                    : session.CallTakerIdentifier;

                // The first flag decides the caller/call-taker swap and where the external URI
                // goes. The second is true only for an Outbound SIPREC direction and decides which
                // slot the I3 values overwrite.
                var platformCallerPositionOnSipRecFrom = IsPositionOnFromSide(session);
                var platformDirectionFromSipRec = session.SipRecDirection == SipRecCallDirection.Outbound;

                // If I3 headers are present, overlay workstation as caller/calltaker SIP URI per direction-based SIPRec mapping.
                if (!string.IsNullOrWhiteSpace(session.I3Workstation))
                {
                    // For example, with workstation "ws1" on an outbound call, the caller id
                    // becomes "sip:ws1@" followed by the SIPREC participant domain; on any other
                    // direction the call-taker id changes instead.
                    if (platformDirectionFromSipRec)
                    {
                        platformCallerParticipantId = $"sip:{session.I3Workstation}@{_siprecParticipantDomain}";
                    }
                    else
                    {
                        platformCallTakerParticipantId = $"sip:{session.I3Workstation}@{_siprecParticipantDomain}";
                    }
                }

                // If I3-Agent is present, overlay the platform participant display name from SIPRec mapping.
                if (!string.IsNullOrWhiteSpace(session.I3Agent))
                {
                    // The agent name follows the same side as the workstation overlay: the caller
                    // on outbound calls, otherwise the call-taker.
                    if (platformDirectionFromSipRec)
                    {
                        callerIdentifier = session.I3Agent;
                    }
                    else
                    {
                        callTakerIdentifier = session.I3Agent;
                    }
                }

                // Build external participant SIP URI from corrected ANI captured at INVITE time.
                var correctedAni = ResolveCorrectedAni(session);
                // A non-empty normalized ANI gives "sip:<ani>@domain". Without one, a parked or
                // transferred-parked call gets "sip:unknown@domain". Otherwise the URI is null and
                // the ids stay as they are.
                var normalizedAni = NormalizePhoneNumber(correctedAni);
                var externalParticipantUri = !string.IsNullOrEmpty(normalizedAni)
                    ? $"sip:{normalizedAni}@{_siprecParticipantDomain}"
                    : (session.ParkContinuation ??
                       session.TransferredParkContinuation) is not null
                      ? $"sip:unknown@{_siprecParticipantDomain}"
                      : null;

                if (externalParticipantUri != null)
                {
                    // The external URI goes to the slot opposite the position, and it is applied
                    // after the I3 workstation overlay, so it wins when both target the same slot.
                    if (platformCallerPositionOnSipRecFrom)
                    {
                        platformCallTakerParticipantId = externalParticipantUri;
                    }
                    else
                    {
                        platformCallerParticipantId = externalParticipantUri;
                    }
                }

                // I3-FromName is the platform-verified contact name; it takes precedence over both
                // context-resolved display names and the raw ANI.
                if (!string.IsNullOrWhiteSpace(session.I3CallerName))
                {
                    // The caller name goes to the side opposite the agent overlay: the call-taker
                    // name on outbound calls, otherwise the caller name.
                    if (platformDirectionFromSipRec)
                    {
                        callTakerIdentifier = session.I3CallerName;
                    }
                    else
                    {
                        callerIdentifier = session.I3CallerName;
                    }
                }

                // Build participants for platform DTO, swapping roles when the position is on the From side.
                var orientedCallerParticipantId = platformCallerPositionOnSipRecFrom
                    ? platformCallTakerParticipantId
                    : platformCallerParticipantId;
                // When the position is on the From side, every caller/call-taker pair (ids,
                // contexts and display names) is swapped. The external URI placed on the
                // call-taker slot above then ends up as the platform CALLER.
                var orientedCallTakerParticipantId = platformCallerPositionOnSipRecFrom
                    ? platformCallerParticipantId
                    : platformCallTakerParticipantId;
                var platformCallerParticipantContext = platformCallerPositionOnSipRecFrom
                    ? callTakerParticipantContext
                    : callerParticipantContext;
                var platformCallTakerParticipantContext = platformCallerPositionOnSipRecFrom
                    ? callerParticipantContext
                    : callTakerParticipantContext;
                var platformCallerIdentifier = platformCallerPositionOnSipRecFrom
                    ? callTakerIdentifier
                    : callerIdentifier;
                var platformCallTakerIdentifier = platformCallerPositionOnSipRecFrom
                    ? callerIdentifier
                    : callTakerIdentifier;
                // The caller URI defaults to the oriented caller context's canonical address.
                // Parked calls replace it below.
                var platformCallerSipUri = platformCallerParticipantContext?.CanonicalAddress;
                // A destination leg has no SIPREC From-side ANI, but the parked caller is still on the From side.
                string? platformCallerAni = null;
                string? platformCallerContinuityId = null;
                // The session's own continuation takes precedence over one carried in by a
                // transfer.
                var platformCallerParked = session.ParkContinuation ??
                    session.TransferredParkContinuation;
                if (platformCallerParked is not null)
                {
                    // The name falls through I3CallerName, then the parked caller's display name,
                    // then the corrected ANI, and finally UnknownParkedCaller.
                    correctedAni = ResolveCorrectedAni(session);
                    platformCallerIdentifier = session.I3CallerName ??
                        platformCallerParked.Caller?.DisplayName ??
                        correctedAni ??
                        UnknownParkedCaller;
                    // The parked caller's canonical address is preferred. Otherwise an address is
                    // built from the normalized corrected ANI, or left null when that is empty.
                    platformCallerAni = platformCallerParked.Caller?.CanonicalAddress;
                    if (platformCallerAni is null)
                    {
                        var normalized = NormalizePhoneNumber(correctedAni);
                        platformCallerAni = normalized is { Length: > 0 }
                            ? $"sip:{normalized}@{_siprecParticipantDomain}"
                            : null;
                    }
                    // For parked calls the caller URI follows the ANI even when it is null, so the
                    // CALLER participant's SIPUri then becomes an empty string.
                    platformCallerSipUri = platformCallerAni;
                    // Match the park-continuation identity rule: never use a display name as continuity identity.
                    platformCallerContinuityId = platformCallerAni ?? UnknownParkedCaller;
                }

                if (platformCallerPositionOnSipRecFrom)
                {
                    // Logs the oriented ids chosen by the From-side swap.
                    _logger.CallDebug(session.CallId,
                        "Outgoing call detected - swapping platform roles: CALLER={PlatformCaller}, CALLTAKER={PlatformCallTaker}",
                        orientedCallerParticipantId, orientedCallTakerParticipantId);
                }

                // Holds zero, one or two entries, depending on which oriented contexts resolved.
                var participants = new List<ObmeNo.Models.Realtime.Participant>();

                // CALLER uses channel 0 and CALLTAKER uses channel 1. Both join and update at the
                // session's creation time.
                if (platformCallerParticipantContext != null)
                {
                    participants.Add(new ObmeNo.Models.Realtime.Participant
                    {
                        Id = orientedCallerParticipantId,
                        DisplayName = platformCallerIdentifier,
                        Role = "CALLER",
                        SIPUri = platformCallerSipUri ?? string.Empty,
                        ChannelIndex = 0,
                        JoinTime = session.CreatedAt,
                        LastUpdated = session.CreatedAt
                    });
                }

                // The call-taker URI comes straight from its oriented context, or an empty string
                // when the canonical address is null.
                if (platformCallTakerParticipantContext != null)
                {
                    participants.Add(new ObmeNo.Models.Realtime.Participant
                    {
                        Id = orientedCallTakerParticipantId,
                        DisplayName = platformCallTakerIdentifier,
                        Role = "CALLTAKER",
                        SIPUri = platformCallTakerParticipantContext.CanonicalAddress ?? string.Empty,
                        ChannelIndex = 1,
                        JoinTime = session.CreatedAt,
                        LastUpdated = session.CreatedAt
                    });
                }

                // Build dialogs list from the single SIPREC core dialog
                var dialogs = new List<ObmeNo.Models.Realtime.Dialog>
                {
                    new()
                    {
                        // One dialog describes the whole call: it is keyed by the session Call-ID,
                        // has empty tags, and links the oriented caller and call-taker ids.
                        Id = session.CallId,
                        CallId = session.CallId,
                        FromTag = string.Empty,
                        ToTag = string.Empty,
                        // Use platform identifiers
                        FromParticipantId = orientedCallerParticipantId,
                        ToParticipantId = orientedCallTakerParticipantId,
                        IsActive = true,
                        FirstSeen = session.CreatedAt,
                        LastSeen = session.CreatedAt
                    }
                };

                // Use the current posted call-taker snapshot so the initial mapping and participant list agree.
                var callTakerPositionSnapshot = session.GetPreferredAgentPositionSnapshot();
                // The preferred agent position snapshot sets PositionId and feeds the matched
                // identifier, so the initial mapping agrees with the posted call-taker.
                var callTakerPosition = callTakerPositionSnapshot?.Position;
                // In the DTO, From is the oriented caller id only when the SIPREC ANI on the
                // external side is non-null. Otherwise it is the parked continuity id or a URI
                // resolved from the caller context and name. ConfirmedStateTime.Value and
                // EarlyStateTime.Value throw if unset, which sends control to the catch below.
                var callTakerMatchedIdentifier = ResolveAgentMatchedIdentifier(
                    callTakerPositionSnapshot,
                    callerParticipantContext,
                    callTakerParticipantContext);

                // Create StartRealtimeCall DTO.
                // MediaLayout: MONO when SIPREC created exactly one audio stream.
                startCallDto = new StartRealtimeCall
                {
                    SolleViaCallId = session.SolleViaCallId,
                    PositionId = callTakerPosition?.Id,
                    MatchedIdentifier = callTakerMatchedIdentifier,
                    From = (IsPositionOnFromSide(session) ? session.SipRecCallTakerAni : session.SipRecCallerAni) == null
                        ? (platformCallerContinuityId ?? ResolveParticipantUri(platformCallerParticipantContext, platformCallerIdentifier))
                        : orientedCallerParticipantId,
                    To = ResolveParticipantUri(platformCallTakerParticipantContext, platformCallTakerIdentifier),
                    ReferenceCallId = session.CallId,
                    StartTime = session.ConfirmedStateTime.Value,
                    RingTime = session.RingingStateTime ?? session.EarlyStateTime.Value,
                    Participants = participants,
                    Dialogs = dialogs,
                    MediaLayout = session.CallContext?.ActiveAudioStreamCount == 1
                        ? MediaLayout.MONO
                        : MediaLayout.DUAL,
                    Cdr = cdrOperation.SourceOwned ? null : BuildStartCallCdr(session)
                };
            }

            // Logged outside the lock, from the DTO snapshot.
            _logger.CallDebug(
                session.CallId,
                "Initiating call on platform - PositionId: {PositionId}, From: {From}, To: {To}",
                startCallDto.PositionId,
                startCallDto.From,
                startCallDto.To);

            // CDR metadata, transferred-from reason and park details are captured after the lock
            // is released, just before the platform request.
            cdrOperation.UpdatePlatformMetadata(CreateCdrPlatformMetadata(session, null));
            CaptureTransferredFromReason(cdrOperation, session);
            CaptureParkCdrMetadata(cdrOperation, session, null);

            // An owned live CDR carries the authored start form only; do not deliver it in StartCall too.
            if (cdrOperation.SourceOwned)
            {
                startCallDto.Cdr = null;
            }

            // Call platform API with the domain-scoped token.
            var response = await _appConnectService.StartCallAsync(
                _connector.Token,
                startCallDto,
                _platformOperations.Token);

            // The platform identity is confirmed on the CDR only for a non-blank response id.
            if (!string.IsNullOrWhiteSpace(response?.Id))
            {
                cdrOperation.ConfirmPlatformIdentity(response.Id);
            }

            // The CDR operation is closed here, before the commit or any late correction. The
            // using declaration still disposes it on exits through the catch.
            cdrOperation.Dispose();

            if (response != null && !string.IsNullOrEmpty(response.Id))
            {
                // The commit uses the participant ids snapshotted under the lock. It returns false
                // when the session is no longer active by the time the response arrives.
                var committed = TryCommitPlatformCall(
                    session,
                    platformCallerParticipantId,
                    platformCallTakerParticipantId);

                if (!committed)
                {
                    _logger.CallInformation(
                        session.CallId,
                        "Ignoring late platform call response because session is no longer active");
                    // The platform has already created a call for an inactive session, so its id
                    // is passed on for a correction before returning.
                    await SendLatePlatformCallCorrectionAsync(session, response.Id);
                    return;
                }

                _logger.CallInformation(
                    session.CallId,
                    "Call initiated on platform: SolleViaCallId={SolleViaCallId}, CaptureId={CaptureId}, PositionId={PositionId}",
                    session.SolleViaCallId,
                    session.CaptureId,
                    startCallDto.PositionId);
            }
            else
            {
                // A null response or an empty id is handled like a failure: the start is marked
                // failed and nothing is committed.
                _logger.CallWarning(
                    session.CallId,
                    "Failed to initiate call - platform response did not include an identifier");
                FailPlatformCallStart(session);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the .Value reads in the DTO, is logged and marks
            // the platform start as failed for this session.
            _logger.CallError(
                session.CallId,
                ex,
                "Error initiating call on platform");
            FailPlatformCallStart(session);
        }
    }
}
