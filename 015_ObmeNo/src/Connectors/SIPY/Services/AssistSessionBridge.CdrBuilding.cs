/*
 * Builds call detail records (CDRs) for SIP call sessions and keeps each session's line type
 * current as more call data arrives. ReadLineType and InheritLineType change the line type under
 * the session's lifecycle lock, raise the refinement event, refresh the park tracker's snapshot,
 * and, once the backend has registered the call, push the type out in the background. Start and
 * final CDR DTOs are assembled from the session's state timestamps, its resolved direction and its
 * participant list. SendCdrUpdateToApi sends each CDR either through a source-owned CDR operation
 * or as a direct API update.
 */
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;
using ObmeNo.Core.Capabilities;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using SolleVia.DataAgent.SipyLineTypes;
using SolleVia.Sipy.Core;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec.Contracts;
using SolleVia.Sipy.Runtime;
using Microsoft.EntityFrameworkCore;
using Assist = SolleVia.DataAgent.ConnectorContracts;
using Serilog;
using Newtonsoft.Json.Linq;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services;

public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle, IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
{
	/// <summary>
	/// Backing delegate for the explicit interface event. PublishLineTypeRefinement invokes it one
	/// subscriber at a time.
	/// </summary>
	private event EventHandler<AssistLineTypeRefinementEventArgs>? _lineTypeRefined;
	internal TimeProvider? ParkCdrClock { get; set; }

	/// <summary>
	/// Explicit implementation, so subscribers can only reach the event through the interface.
	/// </summary>
	event EventHandler<AssistLineTypeRefinementEventArgs> IAssistLineTypeRefinementSource.LineTypeRefined
	{
		add => _lineTypeRefined += value;
		remove => _lineTypeRefined -= value;
	}

	/// <summary>
	/// Feeds the current call context into the session's line type state and returns the result.
	/// When a race candidate is passed and the session has already ended, the stored type comes
	/// back unchanged and nothing is observed.
	/// </summary>
	private Assist.ConnectorCallLineType? ReadLineType(SipyCallSession session, SipyCallContext? raceCandidate = null)
	{
		Assist.ConnectorCallLineType? updated;
		bool changed;
		lock (session.LifecycleLock)
		{
			if (raceCandidate is not null && session.SessionEnded) return session.LineType;
			// Created lazily and then reused, so later observations build on earlier ones.
			session.LineTypeState ??= new SipyLineTypeState(_lineTypePolicy);
			SipyCallContext? context = session.CallContext;
			// Applies while a park continuation is pending, or while the SIP call is a transfer
			// candidate that is not itself a transferred leg. In that case the called number and
			// invite headers are passed as null, so only the call id is observed.
			var protectedInt = session.PendingParkContinuation is not null || (session.SipCall?.IsTransferCandidate == true && session.TransferredFromCallId is null);
			// The call id falls back to session.CallId when there is no context or the context has
			// no initial dialog id.
			updated = session.LineTypeState.Observe(context?.InitialDialogCallId ?? session.CallId, protectedInt ? null : context?.OriginalCalledNumber, protectedInt ? null : context?.OriginalInviteHeaders);
			// A race candidate is observed only when the leg is not protected and the context has
			// its own dialog id. Its result replaces the first one.
			if (!protectedInt && context?.InitialDialogCallId is not null)
			{
				var race = raceCandidate?.InitialDialogCallId;
				if (race is not null) updated = session.LineTypeState.Observe(race, raceCandidate!.OriginalCalledNumber, raceCandidate.OriginalInviteHeaders);
			}
			// The event and the park refresh happen inside the lock, and only when the value
			// actually changes.
			changed = updated != session.LineType;
			if (changed) { session.LineType = updated; PublishLineTypeRefinement(session, updated); RefreshParkLineType(session); }
		}
		// Fire-and-forget delivery outside the lock. It is sent only for a non-null changed type
		// and only after the backend has registered the call. DeliverLineTypeAsync catches its own
		// failures.
		if (changed && updated is not null && session.BackendRegisteredCallId is not null) _ = DeliverLineTypeAsync(session, updated);
		return updated;
	}
	/// <summary>
	/// Opens a CDR policy operation whose metadata carries nothing but the line type. A
	/// source-owned operation only registers the ANI identity. Otherwise the realtime call is
	/// registered again with the new type, and its start time falls back to CreatedAt when there is
	/// no early state time.
	/// </summary>
	private async Task DeliverLineTypeAsync(SipyCallSession session, Assist.ConnectorCallLineType snapshot)
	{
		// Read into a local once, so the null check and the later Token use see the same
		// connector.
		var connector = _connector;
		if (connector is null) return;
		try
		{
			using var operation = await _cdrPolicy.BeginAsync(new Assist.ConnectorCdrCall(session.SolleViaCallId, session.CallId, false), new Assist.ConnectorCdrPlatformMetadata(null, null, null, null, null, null) { LineType = snapshot }, _platformOperations.Token).ConfigureAwait(false);
			if (operation.SourceOwned) { await operation.RegisterSourceIdentityAsync(ResolveCdrAni(session), _platformOperations.Token).ConfigureAwait(false); return; }
			await _appConnectService.RegisterCallAsync(connector.Token, new RegisterRealtimeCall { SolleViaCallId = session.SolleViaCallId, ReferenceCallId = session.CallId, StartTime = session.EarlyStateTime ?? session.CreatedAt, AniNumber = ResolveCdrAni(session), LineType = snapshot }, _platformOperations.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (_platformOperations.IsCancellationRequested) { }
		catch (Exception exception) { _logger.CallWarning(session.CallId, "Optional call source update failed ({ExceptionType})", exception.GetType().Name); }
	}

	/// <summary>
	/// Inherits the answered leg's enum-only type for a transfer destination.
	/// </summary>
	private void InheritLineType(SipyCallSession session, Assist.ConnectorCallLineType original)
	{
		Assist.ConnectorCallLineType? updated;
		lock (session.LifecycleLock)
		{
			var before = session.LineType;
			session.LineTypeState ??= new SipyLineTypeState(_lineTypePolicy);
			// Takes the type from the original leg. Unlike ReadLineType, the park refresh and the
			// delivery below run even when the type did not change.
			session.LineType = session.LineTypeState.Inherit(original);
			if (session.LineType != before) PublishLineTypeRefinement(session, session.LineType);
			RefreshParkLineType(session);
			updated = session.LineType;
		}
		// Delivery depends only on a non-null type and backend registration, not on whether the
		// type changed.
		if (updated is not null && session.BackendRegisteredCallId is not null) _ = DeliverLineTypeAsync(session, updated);
	}

	/// <summary>
	/// Only a ViperParkTracker is refreshed; any other park lookup gets nothing.
	/// </summary>
	private void RefreshParkLineType(SipyCallSession session) { if (_parkLookup is ViperParkTracker tracker) tracker.RefreshLegLineType(DescribeForPark(session)); }
	/// <summary>
	/// Null types are never published. Each handler is called on its own, so one that throws is
	/// logged and the rest still run. Callers hold the session lifecycle lock, so handlers run
	/// while that lock is held.
	/// </summary>
	private void PublishLineTypeRefinement(SipyCallSession session, Assist.ConnectorCallLineType? lineType)
	{
		if (lineType is null || _lineTypeRefined is not { } subscribers) return;
		var args = new AssistLineTypeRefinementEventArgs(session, session.CaptureId, session.SolleViaCallId, session.CallId, lineType);
		foreach (EventHandler<AssistLineTypeRefinementEventArgs> subscriber in subscribers.GetInvocationList())
		{
			try { subscriber(this, args); }
			catch (Exception exception) { _logger.CallWarning(session.CallId, "Optional call source refinement observer failed ({ExceptionType})", exception.GetType().Name); }
		}
	}
	/// <summary>
	/// Records transferredFromReason only when the session has a reason and the operation accepts
	/// host metadata.
	/// </summary>
	private static void CaptureTransferredFromReason(Assist.IConnectorCallCdrOperation operation, SipyCallSession session)
	{ if (session.TransferredFromReason is { } reason && operation is IHostCdrMetadataOperation metadata) metadata.CaptureHostMetadata(new JObject { ["transferredFromReason"] = reason.ToString() }); }
	/// <summary>
	/// When endedAt is not given, it is read under the lock as the completed or cleanup time, but
	/// only for an ended session. Null means the call is still live, which makes the success flag
	/// null. The failure reason is set only for ended calls never created on the platform. Calling
	/// ReadLineType here can also publish a refinement and start a delivery.
	/// </summary>
	private Assist.ConnectorCdrPlatformMetadata CreateCdrPlatformMetadata(SipyCallSession session, DateTime? endedAt = null)
	{
		lock (session.LifecycleLock) endedAt ??= session.SessionEnded ? session.CompletedStateTime ?? session.PlatformCleanupTime : null;
		var participants = BuildCdrParticipants(session, endedAt).Select(p => new Assist.ConnectorCdrParticipant(p.PhoneNumber, p.Role, p.DisplayName, p.PositionId, p.PositionName, p.JoinedAt, p.LeftAt)).ToArray();
		var agentPositionSnapshot = session.GetPreferredAgentPositionSnapshot();
		var participantAgentSnapshot = ResolveParticipantContext(session.CallerParticipant, session.CallContext?.Caller, SipyCallParticipantRole.Caller, session.UseCallContextParticipantIdentity);
		var callTakerAgentSnapshot = ResolveParticipantContext(session.CallTakerParticipant, session.CallContext?.CallTaker, SipyCallParticipantRole.CallTaker, session.UseCallContextParticipantIdentity);
		// The matched agent identifier drives the location-block decision on the returned
		// metadata.
		var agentMatched = ResolveAgentMatchedIdentifier(agentPositionSnapshot, participantAgentSnapshot, callTakerAgentSnapshot);
		return new(participants, endedAt is null ? null : session.PlatformCallCreated || IsRadioSession(session), endedAt is not null && !session.PlatformCallCreated ? DetermineFailureReason(session) : null, session.TransferredToCallId, session.TransferredFromCallId, _connector?.Name)
		{ LocationBlocked = SipyLocationCapabilityProxy.LocationBlockDecision(_connector, agentMatched), LineType = ReadLineType(session) };
	}
	/// <summary>
	/// Waits for CdrFinalized so the correction follows the original final CDR, then records the
	/// call end again with the platform call id. Errors are logged, not rethrown.
	/// </summary>
	private async Task SendLatePlatformCallCorrectionAsync(SipyCallSession session, string platformCallId)
	{
		try { await session.CdrFinalized.Task.ConfigureAwait(false); await RecordCallEnd(session, true, platformCallId).ConfigureAwait(false); _logger.CallInformation(session.CallId, "Sent corrected CDR after a late platform call creation for an already-ended session"); }
		catch (Exception ex) { _logger.CallError(session.CallId, ex, "Error sending corrected CDR for late platform call creation"); }
	}
	/// <summary>
	/// Compute platform-facing CDR end timing: end time, talk duration and ring duration.
	/// </summary>
	private static (DateTime EndedAt, long? DurationMs, long? RingDurationMs) ComputeCdrEndTiming(SipyCallSession session, DateTime? cleanupBoundary = null)
	{
		// The end time comes from the completed state first, then the cleanup boundary, then the
		// current UTC time.
		var endedAt = session.CompletedStateTime ?? cleanupBoundary ?? DateTime.UtcNow;
		long? durationMs = null;
		if (session.ConfirmedStateTime is { } confirmedAt)
		{
			// Example: answered at 10:00:00.000 and ended at 10:00:45.500 gives 45500. A negative
			// span is clamped to 0, and an unanswered call keeps a null duration.
			var duration = (endedAt - confirmedAt).TotalMilliseconds;
			durationMs = duration >= 0 ? (long)duration : 0L;
		}
		// The end time is passed as the fallback, so an unanswered call reports ringing up to the
		// end time.
		var ringMs = CalculateRingDurationMs(session, endedAt);
		return (endedAt, durationMs, ringMs);
	}
	/// <summary>
	/// Unlike DeliverLineTypeAsync, the policy call here gets no cancellation token, and every
	/// exception is logged as a non-fatal warning.
	/// </summary>
	private async Task SendCdrUpdateToApi(SipyCallSession session, CallDetailRecordDto cdr, bool parkUpdate = false)
	{
		try
		{
			// The DTO's own call id wins over the session's.
			var solleViaCallId = cdr.SolleViaCallId ?? session.SolleViaCallId;
			_logger.CallDebug(session.CallId, "[CDR] Sending CDR update to API for SolleViaCallId {SolleViaCallId}", solleViaCallId);
			using var operation = await _cdrPolicy.BeginAsync(new Assist.ConnectorCdrCall(solleViaCallId, session.CallId, false), CreateCdrPlatformMetadata(session, session.CompletedStateTime)).ConfigureAwait(false);
			CaptureTransferredFromReason(operation, session);
			if (_parkCdrSettings is not null && operation is IHostCdrMetadataOperation withMetadata) CaptureParkCdrMetadata(withMetadata, cdr);
			// For a source-owned operation the full CDR is never sent. Non-park updates that carry
			// a line type register the ANI identity. Park updates send only the park fields, and
			// only when there are any.
			if (operation.SourceOwned)
			{
				if (!parkUpdate && cdr.LineType is not null) await operation.RegisterSourceIdentityAsync(ResolveCdrAni(session)).ConfigureAwait(false);
				if (parkUpdate && ParkCdrFields(cdr) is { } parkFields)
					await _appConnectService.UpdateCdrFieldsAsync(_connector!.Token, solleViaCallId, parkFields).ConfigureAwait(false);
				return;
			}
			// A non-owned operation pushes the whole CDR.
			await _appConnectService.UpdateCdrAsync(_connector!.Token, solleViaCallId, cdr).ConfigureAwait(false);
			_logger.CallDebug(session.CallId, "[CDR] CDR update sent successfully");
		}
		catch (Exception ex)
		{
			_logger.CallWarning(session.CallId, ex, "[CDR] Failed to send CDR update to API (non-fatal)");
		}
	}
	/// <summary>
	/// Requires EarlyStateTime to be set, because .Value throws otherwise. Status is RINGING until
	/// the call is answered, then CONNECTED. Ring duration has no fallback end, so it stays null
	/// until answer.
	/// </summary>
	private CallDetailRecordDto BuildStartCallCdr(SipyCallSession session)
	{
		var dto = new CallDetailRecordDto
		{
			LineType = ReadLineType(session),
			CallId = session.CallId,
			SolleViaCallId = session.SolleViaCallId,
			AniNumber = ResolveCdrAni(session),
			CallStartedAt = session.EarlyStateTime!.Value,
			CallAnsweredAt = session.ConfirmedStateTime,
			RingDurationMs = CalculateRingDurationMs(session),
			ConnectorName = _connector?.Name,
			CallStatus = session.ConfirmedStateTime is null ? CallCdrStatus.RINGING : CallCdrStatus.CONNECTED,
			CallType = DetermineCallType(session),
			CreatedAt = DateTime.UtcNow,
			Participants = BuildCdrParticipants(session)
		};
		ApplyParkCdrFields(dto, session, null);
		return dto;
	}
	/// <summary>
	/// Wall-clock span from first ring to the answer, or to the fallback end when the call was not answered.
	/// </summary>
	private static long? CalculateRingDurationMs(SipyCallSession session, DateTime? fallbackRingEnd = null)
	{
		// Ringing starts at the ringing state and falls back to the early state. Example: ringing
		// at 12:00:02 and answered at 12:00:07 gives 5000.
		if ((session.RingingStateTime ?? session.EarlyStateTime) is not { } ringingStartedAt) return null;
		var ringingEndedAt = session.ConfirmedStateTime ?? fallbackRingEnd;
		// An unanswered call with no fallback end has no ring duration.
		if (ringingEndedAt is null) return null;
		var duration = (ringingEndedAt.Value - ringingStartedAt).TotalMilliseconds;
		return duration >= 0 ? (long)duration : 0L;
	}
	/// <summary>
	/// Builds the final CDR DTO from the session and the given end timing.
	/// </summary>
	private CallDetailRecordDto CreateFinalCdr(SipyCallSession session, DateTime callEndedAt, long? callDurationMs, long? ringDurationMs, bool? platformCallCreatedOverride = null, ParkedLegCdrView? parked = null)
	{
		// The override lets a caller mark the call as created on the platform even when the
		// session flag says otherwise. A radio session still counts as a success either way.
		var wasCallCreatedOnPlatform = platformCallCreatedOverride ?? session.PlatformCallCreated;
		var dto = new CallDetailRecordDto
		{
			LineType = ReadLineType(session),
			CallId = session.CallId,
			AniNumber = ResolveCdrAni(session),
			CallStartedAt = session.EarlyStateTime!.Value,
			CallAnsweredAt = session.ConfirmedStateTime,
			CallEndedAt = callEndedAt,
			CallDurationMs = callDurationMs,
			RingDurationMs = ringDurationMs,
			SolleViaCallId = session.SolleViaCallId,
			ConnectorName = _connector?.Name,
			Success = wasCallCreatedOnPlatform || IsRadioSession(session),
			FailureReason = wasCallCreatedOnPlatform ? null : DetermineFailureReason(session),
			CallStatus = DetermineCallStatus(session),
			CallType = DetermineCallType(session),
			TransferredToCallId = session.TransferredToCallId,
			TransferredFromCallId = session.TransferredFromCallId,
			TransferredFromReason = session.TransferredFromReason,
			CreatedAt = DateTime.UtcNow,
			Participants = BuildCdrParticipants(session, callEndedAt)
		};
		// Park fields are applied last, with the parked-leg view when one is given.
		ApplyParkCdrFields(dto, session, parked);
		return dto;
	}
	/// <summary>
	/// Any answered call is COMPLETED, however it ended. An unanswered call ended from a pre-answer
	/// state is CANCELLED, a rejected one is MISSED, and anything else is FAILED.
	/// </summary>
	private static CallCdrStatus DetermineCallStatus(SipyCallSession session)
	{
		if (session.ConfirmedStateTime is not null)
			return CallCdrStatus.COMPLETED;
		if (session.FinalDialogState == DialogState.Terminated &&
			(session.TerminatedFromState is DialogState.Initial or DialogState.Early or DialogState.Ringing or DialogState.EarlyMedia))
			return CallCdrStatus.CANCELLED;
		if (session.FinalDialogState == DialogState.Rejected && session.ConfirmedStateTime is null)
			return CallCdrStatus.MISSED;
		return CallCdrStatus.FAILED;
	}
	/// <summary>
	/// Transfer out is checked before transfer in, so a leg with both ids counts as
	/// TRANSFERRED_OUT.
	/// </summary>
	internal static CallType DetermineCallType(SipyCallSession session)
	{
		// Check if this is a transferred call first
		if (session.TransferredToCallId != null)
			return CallType.TRANSFERRED_OUT;

		if (session.TransferredFromCallId != null)
			return CallType.TRANSFERRED_IN;

		return DetermineCallDirection(session);
	}
	/// <summary>
	/// Custody label (INBOUND/OUTBOUND/INTERNAL) for the pure call direction, transfers aside.
	/// </summary>
	internal static string CustodyDirection(SipyCallSession session) => DetermineCallDirection(session) switch
	{
		CallType.INCOMING => "INBOUND",
		CallType.OUTGOING => "OUTBOUND",
		CallType.INTERNAL => "INTERNAL",
		_ => "UNKNOWN"
	};

	/// <summary>
	/// When no snapshot, transfer or SIPREC direction is known, the known positions decide: both
	/// give INTERNAL, only the caller's gives OUTGOING, only the call taker's gives INCOMING, and
	/// none gives UNKNOWN.
	/// </summary>
	internal static CallType DetermineCallDirection(SipyCallSession session)
	{
		// A resumed park leg trusts its continuation snapshot.
		if (session.ParkContinuation?.CallType is { } continuationDirection)
			return continuationDirection;

		// The resumed remote leg likewise trusts its own snapshot.
		if (session.TransferredParkContinuation?.CallType is { } transferredLegDirection)
			return transferredLegDirection;

		// Check the direction recorded for a transferred leg
		if (session.TransferredCallDirection is { } transferredDirection)
			return transferredDirection;

		// Check SIPREC direction
		if (session.SipRecDirection == SipRecCallDirection.Outbound)
			return CallType.OUTGOING;

		if (session.SipRecDirection == SipRecCallDirection.Inbound)
			return CallType.INCOMING;

		// Fall back to position-based logic
		bool hasCallerPosition = session.CallerPosition != null;

		bool hasCalltakerPosition = session.CallTakerPosition != null;

		if (hasCallerPosition && hasCalltakerPosition)
			return CallType.INTERNAL;

		if (hasCallerPosition)
			return CallType.OUTGOING; // Agent placed the call (outbound)

		if (hasCalltakerPosition)
			return CallType.INCOMING; // Call received by agent (inbound)

		return CallType.UNKNOWN;
	}
	/// <summary>
	/// Which park-leg side the snapshot's position occupies, falling back to direction when there's no snapshot.
	/// </summary>
	internal static bool IsPositionOnFromSide(SipyCallSession session)
	{
		// Without a snapshot this goes through DetermineCallType, so a transferred leg is never
		// OUTGOING and yields false.
		if (session.ParkContinuation is not null) return session.ParkContinuation.PositionOnFromSide;
		return DetermineCallType(session) == CallType.OUTGOING; // an established outgoing leg's position is on the caller's side
	}
	/// <summary>
	/// Describes the session as a snapshot for the park tracker.
	/// </summary>
	internal static ViperParkCallSnapshot DescribeForPark(SipyCallSession session)
	{
		// The leg's own park continuation takes precedence over the transferred one.
		var resumed = session.ParkContinuation ?? session.TransferredParkContinuation;
		var type = DetermineCallDirection(session);
		var onFromSide = IsPositionOnFromSide(session);
		// A true internal leg (agent to agent) has no outside caller, so it takes the corrected ANI or the caller's own number.
		var ani = resumed is null && type == CallType.INTERNAL && session.TransferredFromCallId is null
			? ResolveCorrectedAni(session) ?? session.CallerIdentifier
			: resumed is null && type == CallType.INTERNAL ? session.CallerIdentifier : ResolveCdrAni(session);
		// A non-resumed, transferred-in leg whose direction is outgoing. Its participant context
		// and caller position are left null. For internal legs, only one that was not transferred
		// in tries the corrected ANI.
		var recallTransferOut = resumed is null && session.TransferredFromCallId is not null && type == CallType.OUTGOING;
		// Arguments are the participant context (resumed caller, else the side opposite the
		// position), ANI, caller position (null when the position is on the from side or for a
		// recall), the leg's own position, and the direction.
		return new(session.CaptureId, session.CallId, session.SolleViaCallId,
			resumed is not null
				? resumed.Caller
				: recallTransferOut ? null : onFromSide
					? ResolveParticipantContext(session.CallTakerParticipant, session.CallContext?.CallTaker, SipyCallParticipantRole.CallTaker, session.UseCallContextParticipantIdentity)
					: ResolveParticipantContext(session.CallerParticipant, session.CallContext?.Caller, SipyCallParticipantRole.Caller, session.UseCallContextParticipantIdentity),
			ani, resumed is not null
				? resumed.CallerPosition
				: onFromSide || recallTransferOut ? null : session.CallerPosition,
			onFromSide ? session.CallerPosition : session.CallTakerPosition, type) { LineType = session.LineType };
	}

	/// <summary>
	/// Builds the participant list for CDR.
	/// For resumed park legs the snapshot orientation decides which side's identifier takes the leg's type.
	/// </summary>
	private static List<CdrParticipant> BuildCdrParticipants(SipyCallSession session, DateTime? leftAt = null)
	{
		var participants = new List<CdrParticipant>();
		// A resumed park leg keeps the orientation its snapshot was parked with.
		if (session.ParkContinuation is { } resumed)
		{
			AddResumedLegParticipants(session, resumed, participants, leftAt);
			AddTransferParticipant(session, participants, leftAt);
			return participants;
		}
		// An outgoing leg uses the raw caller id; other legs prefer the corrected ANI. Transferred
		// legs are never OUTGOING here.
		var isOutboundCall = DetermineCallType(session) == CallType.OUTGOING;
		// An outbound SIPREC call swaps which I3 name labels the caller and the call taker.
		var isSiprecCall = session.SipRecDirection == SipRecCallDirection.Outbound;
		var callerNumber = isOutboundCall ? session.CallerIdentifier : ResolveCorrectedAni(session) ?? session.CallerIdentifier;

		// An empty number adds no entry. The caller joins at the early state, and the call taker
		// joins at answer, which is null while unanswered.
		if (!string.IsNullOrEmpty(callerNumber))
		{
			participants.Add(new CdrParticipant
			{
				PhoneNumber = callerNumber,
				Role = "CALLER",
				DisplayName = (isSiprecCall ? session.I3Agent : session.I3CallerName) ?? session.CallerPosition?.Identifier ?? session.CallerIdentifier,
				PositionId = session.CallerPosition?.Id.ToString(),
				PositionName = session.CallerPosition?.Name,
				JoinedAt = session.EarlyStateTime,
				LeftAt = leftAt
			});
		}

		if (!string.IsNullOrEmpty(session.CallTakerIdentifier))
		{
			participants.Add(new CdrParticipant
			{
				PhoneNumber = session.CallTakerIdentifier,
				Role = "CALLTAKER",
				DisplayName = (isSiprecCall ? session.I3CallerName : session.I3Agent) ?? session.CallTakerPosition?.Identifier ?? session.CallTakerIdentifier,
				PositionId = session.CallTakerPosition?.Id.ToString(),
				PositionName = session.CallTakerPosition?.Name,
				JoinedAt = session.ConfirmedStateTime,
				LeftAt = leftAt
			});
		}

		// An outgoing transferred park continuation swaps the caller and call taker roles.
		if (session.TransferredParkContinuation?.CallType == CallType.OUTGOING)
		{
			// Roles are swapped after both entries are built. The transfer participant is added
			// afterwards, so its role is left alone.
			foreach (var p in participants)
				p.Role = p.Role switch
				{
					"CALLER" => "CALLTAKER",
					"CALLTAKER" => "CALLER",
					_ => p.Role
				};
		}

		AddTransferParticipant(session, participants, leftAt);
		return participants;
	}

	/// <summary>
	/// The outside party uses the corrected ANI, and the snapshot's orientation picks the
	/// agent-side identifier and position. On an outgoing snapshot the agent is CALLER, joining at
	/// the early state, and the outside party is CALLTAKER, joining at answer.
	/// </summary>
	private static void AddResumedLegParticipants(SipyCallSession session, SipyParkContinuation resumed, List<CdrParticipant> participants, DateTime? leftAt)
	{
		var identifier = resumed.PositionOnFromSide ? session.CallerIdentifier : session.CallTakerIdentifier;
		var position = resumed.PositionOnFromSide ? session.CallerPosition : session.CallTakerPosition;
		var isOutboundCall = resumed.CallType == CallType.OUTGOING;
		var correctedCallerNumber = ResolveCorrectedAni(session);
		if (!string.IsNullOrEmpty(correctedCallerNumber))
			participants.Add(new CdrParticipant
			{
				PhoneNumber = correctedCallerNumber,
				Role = isOutboundCall ? "CALLTAKER" : "CALLER",
				DisplayName = session.I3CallerName ?? resumed.CallerPosition?.Identifier ?? correctedCallerNumber,
				PositionId = resumed.CallerPosition?.Id.ToString(),
				PositionName = resumed.CallerPosition?.Name,
				JoinedAt = isOutboundCall ? session.ConfirmedStateTime : session.EarlyStateTime,
				LeftAt = leftAt
			});
		if (!string.IsNullOrEmpty(identifier))
			participants.Add(new CdrParticipant
			{
				PhoneNumber = identifier,
				Role = isOutboundCall ? "CALLER" : "CALLTAKER",
				DisplayName = session.I3Agent ?? position?.Identifier ?? identifier,
				PositionId = position?.Id.ToString(),
				PositionName = position?.Name,
				JoinedAt = isOutboundCall ? session.EarlyStateTime : session.ConfirmedStateTime,
				LeftAt = leftAt
			});
	}

	private static void AddTransferParticipant(SipyCallSession session, List<CdrParticipant> participants, DateTime? leftAt)
	{
		if (session.TransferParticipant is not null)
		{
			// This sets LeftAt on the session's own participant object, and only when it is unset.
			// The first non-null leftAt therefore carries into every later CDR.
			if (session.TransferParticipant.Role == "TRANSFERRED_FROM")
				session.TransferParticipant.LeftAt ??= leftAt;
			participants.Add(session.TransferParticipant);
		}
	}
}
