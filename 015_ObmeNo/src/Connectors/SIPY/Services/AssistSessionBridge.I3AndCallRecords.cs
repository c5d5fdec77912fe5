/*
 * Merges i3 log events (answer, transfer, start call, end call, route, end media and CDR) into a
 * call session, chooses the ANI that reaches backend registration and CDRs, and records start and
 * end CDRs and call telemetry. Answer events may map a workstation to a position and then try to
 * start the platform call. StartCall and CDR events share one ANI policy, driven by whether the
 * session uses direct SIPREC selection and by the configured `_directSipRecAniSource`. Backend
 * registration and the start CDR take `session.LifecycleLock` and are deferred while a park
 * continuation is pending, setting an awaiting flag instead. Dispose cancels platform operations,
 * ends the remaining sessions synchronously, then clears the shared capture and completion maps.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.Sipy.Core;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec.Contracts;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Polly;
using Polly.Retry;
using Serilog;
using CallTypeEnum = ObmeNo.Models.Realtime.CallType;
using PositionEnum = ObmeNo.Models.Realtime.PositionType;
using SolleVia.Sipy.Runtime.Metadata;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services
{
    /// <summary>
    /// Sipy assist bridge honoring the generic telephony connector contract and
    /// operation semantics.
    /// </summary>
    public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle,
        IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
    {
        /// <summary>
        /// Calls each subscriber separately, so a handler that throws is logged against the call
        /// and the remaining handlers still run.
        /// </summary>
        private void RaiseExternalPositionResolved(SipyCallSession session, long positionId)
        {
            // The delegate is copied to a local first, so an unsubscribe racing with this call
            // cannot null it between the check and the invocation.
            var handler = ExternalPositionResolved;
            if (handler == null)
                return;

            var eventArgs = new AssistExternalPositionResolvedEventArgs(session, positionId);
            foreach (EventHandler<AssistExternalPositionResolvedEventArgs> invocation in handler.GetInvocationList())
            {
                try
                {
                    invocation(this, eventArgs);
                }
                catch (Exception ex)
                {
                    _logger.CallWarning(session.CallId, ex, "SIPY external-position handler failed");
                }
            }
        }

        /// <summary>
        /// A null or blank identifier returns null without consulting the mapper; otherwise the
        /// mapper gets the source label and optional call id as given.
        /// </summary>
        public Position ResolveExternalPosition(string positionIdentifier, string source, string? callId = null)
        {
            return !string.IsNullOrWhiteSpace(positionIdentifier)
                ? _positionMapper.MapIdentifierToPosition(positionIdentifier, source, callId)
                : null;
        }

        /// <summary>
        /// Blank ANIs are dropped here; the real assignment is first-writer-wins in
        /// TryApplyAxonAni.
        /// </summary>
        public void ApplyAxonAni(SipyCallSession session, string ani)
        {
            if (string.IsNullOrWhiteSpace(ani))
                return;

            TryApplyAxonAni(session, ani);
        }

        /// <summary>
        /// Under the lifecycle lock, sets the ANI only while none is stored and returns whether it
        /// did; a second value, even an identical one, returns false and leaves the first.
        /// </summary>
        internal bool TryApplyAxonAni(SipyCallSession session, string ani)
        {
            lock (session.LifecycleLock)
            {
                if (string.IsNullOrEmpty(session.AxonAni))
                {
                    session.AxonAni = ani;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Once a workstation is recorded, an event from a different workstation (case-insensitive)
        /// returns here without changing any field; the debug log is skipped when the event carries
        /// no workstation.
        /// </summary>
        public void ApplyI3AnswerData(SipyCallSession session, I3LogEvent evt)
        {
            if (!string.IsNullOrEmpty(session.I3Workstation) &&
                !string.Equals(session.I3Workstation, evt.Workstation, StringComparison.OrdinalIgnoreCase))
            {
                // The first workstation to answer keeps the attribution; a later
                // joiner on a different workstation is only logged.
                if (!string.IsNullOrEmpty(evt.Workstation))
                {
                    _logger.CallDebug(session.CallId,
                        "[i3] Additional participant answered call. " +
                        "Keeping existing {PositionRole} (Workstation={AttributedWorkstation}, Role={AttributedAgentRole}, Operator={AttributedOperator}), " +
                        "ignoring joiner (Agent={Agent}, Workstation={Workstation}, Role={JoinerRole}, Operator={JoinerOperator}, Answered={JoinerTs})",
                        session.SipRecDirection == SipRecCallDirection.Outbound
                            ? "caller"
                            : "call taker",
                        session.I3Workstation,
                        session.I3AgentRole,
                        session.I3OperatorId,
                        evt.Agent,
                        evt.Workstation,
                        evt.AgentRole,
                        evt.OperatorId,
                        evt.Timestamp);
                }
                return;
            }

            // matchedPos stays non-null even when the session keeps a different pinned position,
            // so the call is still initiated below; only the "matched via workstation" log depends
            // on the attribution agreeing.
            Position matchedPos = null;
            bool matchedViaWorkstation = false;
            if (!string.IsNullOrEmpty(evt.Workstation))
            {
                matchedPos = _positionMapper.MapIdentifierToPosition(
                    evt.Workstation, "i3", session.CallId);
                if (matchedPos != null)
                {
                    var isCaller = session.SipRecDirection == SipRecCallDirection.Outbound;
                    var (attributedPosition, attributedViaWorkstation) =
                        session.TryAttributeExternalPosition(matchedPos, evt.Workstation);
                    // TryAttributeExternalPosition returns the position the session actually
                    // holds; a different id means an earlier attribution won and this answer only
                    // contributes metadata.
                    if (attributedPosition.Id != matchedPos.Id)
                    {
                        _logger.CallDebug(session.CallId,
                            "[i3] Answer position differs from the already-attributed {PositionRole} " +
                            "(ExistingPositionId={ExistingPositionId}, Workstation={Workstation}, PositionId={PositionId}); " +
                            "recording metadata without moving the pinned position",
                            isCaller ? "caller" : "call taker",
                            attributedPosition.Id,
                            evt.Workstation,
                            matchedPos.Id);
                    }
                    else
                    {
                        matchedViaWorkstation = attributedViaWorkstation;
                    }
                }
            }

            // These fields are copied straight from the event, including null values, whether or
            // not a position was matched.
            session.I3Agent          = evt.Agent;
            session.I3Workstation    = evt.Workstation;
            session.I3OperatorId     = evt.OperatorId;
            session.I3TenantGroup    = evt.TenantGroup;
            session.I3AgentRole      = evt.AgentRole;
            session.I3Uri            = evt.Uri;

            _logger.CallInformation(session.CallId,
                "[i3] Metadata applied: Agent={Agent}, Workstation={Workstation}, Operator={OperatorId}, Tenant={TenantGroup}",
                evt.Agent, evt.Workstation, evt.OperatorId, evt.TenantGroup);

            // Without a mapped position, the answer never triggers call initiation from here.
            if (matchedPos == null)
                return;

            if (matchedViaWorkstation)
            {
                _logger.CallInformation(session.CallId,
                    "[i3] {PositionRole} position matched via workstation: PositionId={PositionId}",
                    session.SipRecDirection == SipRecCallDirection.Outbound ? "Caller" : "CallTaker",
                    matchedPos.Id);
            }

            // Runs after the metadata is stored, so TryInitiateCall sees the answering agent's
            // fields.
            TryInitiateCall(session);
        }

        /// <summary>
        /// Each transfer event replaces all four transfer fields, so only the latest transfer
        /// survives, null values included.
        /// </summary>
        public void ApplyI3TransferMetadata(SipyCallSession session, I3LogEvent evt)
        {
            session.I3TransferTarget     = evt.TransferTarget;
            session.I3TransferTargetName = evt.TransferTargetName;
            session.I3TransferMethod     = evt.TransferMethod;
            session.I3TransferReason     = evt.TransferReason;

            _logger.CallInformation(session.CallId,
                "[i3] Transfer metadata applied: Target={Target}, TargetName={TargetName}, Method={Method}",
                evt.TransferTarget, evt.TransferTargetName, evt.TransferMethod);
        }

        /// <summary>
        /// When the direct source is "cdr.ani", the StartCall ANI is ignored and left for
        /// ApplyI3CdrData.
        /// </summary>
        public void ApplyI3StartCallData(SipyCallSession session, I3LogEvent evt)
        {
            var preserveDirectCdrAni = UsesDirectI3AniSelection(session) &&
                                        _directSipRecAniSource == "cdr.ani";
            // Otherwise the StartCall ANI is applied for non-direct sessions, for source "auto",
            // or when it is non-blank and not "."; e.g. a direct session with source
            // "startcall.ani" and ANI "." keeps its current I3Ani.
            var preserveDirectStartCallAni = !preserveDirectCdrAni &&
                                             (!UsesDirectI3AniSelection(session) ||
                                              _directSipRecAniSource == "auto" ||
                                              (!string.IsNullOrWhiteSpace(evt.Ani) && evt.Ani.Trim() != "."));
            // In the non-direct case this assignment happens even when the event ANI is null or
            // empty, replacing any earlier value.
            if (preserveDirectStartCallAni)
                session.I3Ani = evt.Ani;
            // DNIS, caller name, call type and signalling type are always overwritten, independent
            // of the ANI policy.
            session.I3Dnis           = evt.Dnis;
            session.I3CallerName     = evt.CallerName;
            session.I3CallType       = evt.CallType;
            session.I3SignallingType = evt.SignallingType;

            // CallerIdentifier takes the normalized number, or the raw ANI when normalization
            // returns null.
            if (preserveDirectStartCallAni && !string.IsNullOrEmpty(evt.Ani))
            {
                // Normalize the StartCall ANI when it is a telephone number.
                session.CallerIdentifier = NormalizePhoneNumber(evt.Ani) ?? evt.Ani;
            }

            // With `_logI3EventData` off, ANI, DNIS and caller name stay out of the log and only
            // the call type is written.
            if (_logI3EventData)
            {
                _logger.CallInformation(session.CallId,
                    "[i3] StartCall data applied: ANI={Ani}, DNIS={Dnis}, CallerName={CallerName}, CallType={CallType}",
                    evt.Ani, evt.Dnis, evt.CallerName, evt.CallType);
            }
            else
            {
                _logger.CallInformation(session.CallId,
                    "[i3] StartCall data applied: CallType={CallType}",
                    evt.CallType);
            }
        }

        /// <summary>
        /// EndCall overwrites the disconnect reason unconditionally, while ApplyI3CdrData only
        /// fills it when empty, so an EndCall value replaces a CDR value whichever arrives first.
        /// </summary>
        public void ApplyI3EndCallData(SipyCallSession session, I3LogEvent evt)
        {
            session.I3DisconnectReason = evt.DisconnectReason;
            session.I3EndCallResponseCode = evt.ResponseCode;

            _logger.CallInformation(session.CallId,
                "[i3] EndCall received: DisconnectReason={Reason}, ResponseCode={Code}",
                evt.DisconnectReason, evt.ResponseCode);

        }

        /// <summary>
        /// The route agent is kept apart from I3Agent, so a route event does not change the
        /// answering agent used for attribution.
        /// </summary>
        public void ApplyI3RouteData(SipyCallSession session, I3LogEvent evt)
        {
            session.I3RouteRule      = evt.RouteRule;
            session.I3RouteRuleName  = evt.RouteRuleName;
            session.I3RouteReason    = evt.RouteReason;
            session.I3RouteAttempt   = evt.RouteAttempt;
            session.I3RoutePriority  = evt.RoutePriority;
            session.I3RouteUri       = evt.RouteUri;
            session.I3RouteAgent     = evt.Agent;

            _logger.CallInformation(session.CallId,
                "[i3] Route applied: Rule={Rule} ({RuleName}), Reason={Reason}, Attempt={Attempt}, Uri={Uri}, Agent={Agent}",
                evt.RouteRule, evt.RouteRuleName, evt.RouteReason, evt.RouteAttempt, evt.RouteUri, evt.Agent);
        }

        /// <summary>
        /// The QoS payload is stored even when null, clearing any earlier value; the response code
        /// and reason go to EndMedia fields separate from the EndCall ones.
        /// </summary>
        public void ApplyI3EndMediaData(SipyCallSession session, I3LogEvent evt)
        {
            session.I3VoiceQos = evt.VoiceQos;
            session.I3EndMediaResponseCode          = evt.ResponseCode;
            session.I3EndMediaDisconnectReason      = evt.DisconnectReason;

            if (evt.VoiceQos == null)
            {
                _logger.CallInformation(session.CallId,
                    "[i3] EndMedia received without voiceQOS payload: ResponseCode={Code}",
                    evt.ResponseCode);
                return;
            }

            _logger.CallInformation(session.CallId,
                "[i3] EndMedia QoS applied: RtpRx={RtpRx}, RtpTx={RtpTx}, RtpLost={RtpLost}, Jitter={Jitter}, Latency={Latency}, FarEndLossPct={FarLoss}",
                evt.VoiceQos.MediaNumOfRtpPktRxed,
                evt.VoiceQos.MediaNumOfRtpPktTxed,
                evt.VoiceQos.MediaNumOfRtpPktLost,
                evt.VoiceQos.MediaRtpJitter,
                evt.VoiceQos.MediaRtpLatency,
                evt.VoiceQos.MediaFarEndPacketLostPercentage);
        }

        /// <summary>
        /// A lone "." counts as no value, as does null or empty; whitespace counts as a value.
        /// </summary>
        private static bool IsMeaningfulCdrValue(string? value)
            => !string.IsNullOrEmpty(value) && value != ".";

        /// <summary>
        /// Timing, job number and transfer attempt fields always take the event's values, while
        /// operator, ANI, DNIS and disconnect reason only fill gaps unless the direct ANI policy
        /// says otherwise.
        /// </summary>
        public void ApplyI3CdrData(SipyCallSession session, I3LogEvent evt)
        {
            session.I3CdrStartTime    = evt.CdrStartTime;
            session.I3CdrPresentedTime = evt.CdrPresentedTime;
            session.I3CdrAnsweredTime  = evt.CdrAnsweredTime;
            session.I3CdrEndTime       = evt.CdrEndTime;
            session.I3CdrTransferTime  = evt.CdrTransferTime;
            session.I3CdrJobNumber                  = evt.CdrJobNumber;
            session.I3CdrExternalTransferAttempts   = evt.CdrExternalTransferAttempts;

            // An operator id from an answer event is never replaced by the CDR's.
            if (string.IsNullOrEmpty(session.I3OperatorId) && IsMeaningfulCdrValue(evt.OperatorId))
                session.I3OperatorId = evt.OperatorId;

            // The CDR ANI fills an empty I3 ANI, or replaces it when the direct
            // source is "cdr.ani"; it is never used when the source is "startcall.ani".
            var preserveDirectCdrAni = UsesDirectI3AniSelection(session) &&
                                        _directSipRecAniSource == "cdr.ani";
            // CDR ANI is blocked only for a direct session whose source is "startcall.ani"; every
            // other combination may use it.
            var allowCdrAni = !UsesDirectI3AniSelection(session) ||
                              _directSipRecAniSource != "startcall.ani";

            // With "cdr.ani", a meaningful non-blank CDR ANI replaces I3Ani (e.g. "111" becomes
            // "222"); otherwise it only fills an empty I3Ani, so a whitespace ANI fills a gap but
            // is rejected under "cdr.ani".
            if (allowCdrAni &&
                (preserveDirectCdrAni || string.IsNullOrEmpty(session.I3Ani))
                && IsMeaningfulCdrValue(evt.Ani) &&
                (!preserveDirectCdrAni || !string.IsNullOrWhiteSpace(evt.Ani)))
            {
                // Unlike ApplyI3StartCallData, CallerIdentifier is not updated here.
                session.I3Ani = evt.Ani;
            }

            if (string.IsNullOrEmpty(session.I3Dnis) && IsMeaningfulCdrValue(evt.Dnis))
                session.I3Dnis = evt.Dnis;

            if (string.IsNullOrEmpty(session.I3DisconnectReason) && IsMeaningfulCdrValue(evt.DisconnectReason))
                session.I3DisconnectReason = evt.DisconnectReason;

            if (_logI3EventData)
            {
                _logger.CallInformation(session.CallId,
                    "[i3] CDR applied: Start={Start}, Presented={Presented}, Answered={Answered}, End={End}, Operator={Op}, ANI={Ani}, DNIS={Dnis}",
                    evt.CdrStartTime, evt.CdrPresentedTime, evt.CdrAnsweredTime,
                    evt.CdrEndTime, evt.OperatorId, evt.Ani, evt.Dnis);
            }
            else
            {
                _logger.CallInformation(session.CallId,
                    "[i3] CDR applied: Start={Start}, Presented={Presented}, Answered={Answered}, End={End}, Operator={Op}",
                    evt.CdrStartTime, evt.CdrPresentedTime, evt.CdrAnsweredTime,
                    evt.CdrEndTime, evt.OperatorId);
            }
        }

        /// <summary>
        /// Resolves the effective target position using precedence:
        /// 1. RoutingPosition (from i3 transfer destination) - highest priority
        /// 2. PreferredAgentPosition (pre-assigned via x-i3-agent header)
        /// </summary>
        private static Position ResolveEffectiveTargetPosition(SipyCallSession session)
        {
            // A routing position always wins; the preferred agent position is used only when no
            // routing position is set.
            return session.RoutingPosition ?? session.PreferredAgentPosition;
        }

        /// <summary>
        /// Direct selection needs both no SIP call object and a capture id with the ordinal
        /// "siprec:" prefix.
        /// </summary>
        private static bool UsesDirectI3AniSelection(SipyCallSession session)
            => session.SipCall == null && session.CaptureId.StartsWith("siprec:", StringComparison.Ordinal);

        private static bool IsRadioSession(SipyCallSession session)
        {
            var targetPos = ResolveEffectiveTargetPosition(session);
            // A position with no type is compared using the enum's default value.
            return targetPos != null && targetPos.Type.GetValueOrDefault() == PositionType.RADIO;
        }

        /// <summary>
        /// Precedence is OriginalAni, I3Ani, then AxonAni, each trimmed and skipped when blank;
        /// after that the custom SIPREC ANI or the direction-based SIPREC ANI is returned as is.
        /// </summary>
        private static string ResolveCorrectedAni(SipyCallSession session)
        {
            if (!string.IsNullOrWhiteSpace(session.OriginalAni))
                return session.OriginalAni.Trim();

            if (!string.IsNullOrWhiteSpace(session.I3Ani))
                return session.I3Ani.Trim();

            if (!string.IsNullOrWhiteSpace(session.AxonAni))
                return session.AxonAni.Trim();

            if (session.UsesCustomSipRecAni)
                return ResolveCustomSipRecAni(session);

            // Fallback to SIPREC ANI based on call direction
            var callType = DetermineCallType(session);
            // Any call type other than OUTGOING, including unknown ones, takes the caller's SIPREC
            // ANI.
            return callType != CallTypeEnum.OUTGOING
                ? session.SipRecCallerAni      // Incoming/Backtap: caller's phone number
                : session.SipRecCallTakerAni;  // Outgoing: call taker's position
        }

        /// <summary>
        /// Falls back to session identifiers only when the corrected ANI is null or empty.
        /// </summary>
        internal static string? ResolveCdrAni(SipyCallSession session)
        {
            var ani = ResolveCorrectedAni(session);
            if (!string.IsNullOrEmpty(ani)) return ani;

            // A session tied to an active or pending park continuation returns null instead of
            // guessing an identifier.
            if (session.ParkContinuation is not null || session.PendingParkContinuation is not null)
                return null;

            if (session.UsesCustomSipRecAni)
                return ResolveCustomSipRecAni(session);

            // Outbound prefers the call-taker identifier and falls back to the caller; inbound
            // always uses the caller.
            if (session.SipRecDirection == SipRecCallDirection.Outbound)
            {
                return !string.IsNullOrEmpty(session.CallTakerIdentifier)
                    ? session.CallTakerIdentifier : session.CallerIdentifier;
            }

            if (session.SipRecDirection == SipRecCallDirection.Inbound)
                return session.CallerIdentifier;

            // With no known direction, the call-taker identifier is used only when a caller
            // position exists and the identifier is non-empty.
            return session.CallerPosition != null && !string.IsNullOrEmpty(session.CallTakerIdentifier)
                ? session.CallTakerIdentifier : session.CallerIdentifier;
        }

        private static string? NormalizePhoneNumber(string? value)
            => SolleVia.Sipy.Runtime.Metadata.SipyMetadataProjection.NormalizePhoneNumber(value);

        public IEnumerable<SipyCallSession> GetActiveSessions()
        {
            return _sessions.Values;
        }

        /// <summary>
        /// Reads the `_liveSessions` counter, which counts sessions held by the bridge;
        /// GetActiveCallCount, used in metrics, counts only emitted calls.
        /// </summary>
        public int ActiveCallCount => Volatile.Read(ref _liveSessions);

        private void RecordCallStartedMetric(SipyCallSession session)
        {
            // Records at most once per session; the flag is set before the telemetry call, so a
            // failure there is logged and not retried.
            if (session.MetricsRecorded)
                return;

            session.MetricsRecorded = true;

            try
            {
                // Since MetricsRecorded is already true, this session is included in the count
                // once its platform call exists.
                var callCount = GetActiveCallCount();
                var positionType = ResolvePositionType(session);
                _telemetryHelper.RecordCallStarted(
                    _metricsContext.Name,
                    _metricsContext.Type,
                    _metricsContext.Version,
                    _metricsContext.Tenant,
                    callCount,
                    positionType,
                    _captureOrigin);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to record call started metric");
            }
        }

        /// <summary>
        /// Has no once-only guard of its own; a missing EndReason is reported as "normal".
        /// </summary>
        private void RecordCallEndedMetric(SipyCallSession session)
        {
            try
            {
                var callCount = GetActiveCallCount();
                var positionType = ResolvePositionType(session);
                var endReason = session.EndReason ?? "normal";

                _telemetryHelper.RecordCallEnded(
                    _metricsContext.Name,
                    _metricsContext.Type,
                    _metricsContext.Version,
                    _metricsContext.Tenant,
                    callCount,
                    positionType,
                    endReason,
                    _captureOrigin);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to record call ended metric");
            }
        }

        /// <summary>
        /// Returns the effective target position's type name, or null when there is no target or no
        /// type.
        /// </summary>
        private static string? ResolvePositionType(SipyCallSession session)
        {
            var targetPos = ResolveEffectiveTargetPosition(session);
            return targetPos?.Type?.ToString();
        }

        /// <summary>
        /// E.g. three sessions where two have platform calls and only one of those has recorded
        /// metrics gives a count of 1.
        /// </summary>
        private int GetActiveCallCount()
        {
            // Count only calls that were actually emitted (platform + metrics).
            return _sessions.Values.Count(s => s.PlatformCallCreated && s.MetricsRecorded);
        }

        /// <summary>
        /// Notifies the Bridge that capture has ended and all pending sessions should be completed.
        /// This should be called when the SIPREC capture stops (Stop() message received).
        /// </summary>
        public void NotifyCaptureComplete()
        {
            _logger.Information("Capture complete - notifying {Count} session(s)", _sessions.Count);
            foreach (var session in _sessions.Values)
            {
                // Completion is keyed by each session's capture id, not by its call id.
                OnCaptureComplete(session.CaptureId);
            }
        }

        /// <summary>
        /// Cancels pending platform operations, ends every remaining session,
        /// removes it from the bridge and clears the terminal-completion and
        /// capture state.
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls return here.
            if (_disposed) return;
            _disposed = true;

            // Cancelled before sessions are ended, so pending platform operations are stopped
            // rather than raced.
            _platformOperations.Cancel();

            _logger.Information("Disposing AssistSessionBridge with {Count} active sessions", _sessions.Count);

            if (!_sessions.IsEmpty)
            {
                _logger.Warning("Disposing with {Count} active sessions still present - this indicates improper shutdown sequence",
                    _sessions.Count);
            }

            // Iterates a copy of the keys, so sessions changing during EndSession do not disturb
            // the loop; one failing session is logged and the rest still end.
            foreach (var captureId in _sessions.Keys.ToList())
            {
                try
                {
                    // Blocks on each asynchronous end in turn.
                    EndSession(captureId).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.CallWarning(captureId, ex, "Error ending session during disposal");
                }
            }

            // Removes whatever is still present, decrementing the live counter only for entries
            // this loop actually removed.
            foreach (var captureId in _sessions.Keys)
            {
                if (_sessions.TryRemove(captureId, out _))
                    Interlocked.Decrement(ref _liveSessions);
            }

            // The completion list is cleared under its own gate, matching the lock other code
            // takes on it.
            lock (_terminalCompletionGate)
                _terminalCompletions.Clear();
            _wireSourceLifetimes.Clear();
            _wsStartByCaptureId.Clear();
        }

        public void RecordDialogState(
            string captureId,
            DateTime stateTime,
            bool isEarly = false,
            bool isRinging = false,
            bool isConfirmed = false,
            bool isCompleted = false,
            DialogState? terminatedFromState = null,
            DialogState? finalDialogState = null)
        {
            // Unknown or blank capture ids are ignored; each flag is handled independently, so one
            // call can record several states.
            if (string.IsNullOrWhiteSpace(captureId) || !_sessions.TryGetValue(captureId, out var session))
                return;

            // The earliest Early time is kept: events at t=5 s then t=2 s leave 2 s.
            if (isEarly && (!session.EarlyStateTime.HasValue || stateTime < session.EarlyStateTime.Value))
            {
                session.EarlyStateTime = stateTime;
                session.CurrentDialogState = DialogState.Early;
            }

            // Ringing and Confirmed keep only their first reported time.
            if (isRinging && !session.RingingStateTime.HasValue)
            {
                session.RingingStateTime = stateTime;
                session.CurrentDialogState = DialogState.Ringing;
            }

            if (isConfirmed && !session.ConfirmedStateTime.HasValue)
            {
                session.ConfirmedStateTime = stateTime;
                session.CurrentDialogState = DialogState.Confirmed;
            }

            // Completion keeps the latest time, and the terminated-from and final states are
            // replaced together with it, so they always describe the same completion.
            if (isCompleted && (!session.CompletedStateTime.HasValue || stateTime >= session.CompletedStateTime.Value))
            {
                session.CompletedStateTime = stateTime;
                session.TerminatedFromState = terminatedFromState;
                session.FinalDialogState = finalDialogState;
            }
        }

        public async Task RegisterCallWithBackendAsync(SipyCallSession session)
        {
            // While a park continuation is pending, registration is only flagged as awaiting and
            // nothing is sent.
            lock (session.LifecycleLock)
            {
                if (session.PendingParkContinuation != null)
                {
                    session.BackendRegistrationAwaitingPark = true;
                    return;
                }

                // Admission is granted early only when both the connector and the CDR collection
                // service exist; otherwise it is decided below, once the policy reports source
                // ownership.
                if (_connector != null && _cdrCollectionService != null)
                    session.BackendRegistrationAdmitted = true;
            }

            // The line type is read before sending, so a change during registration is detected
            // afterwards and delivered as a catch-up.
            var lineType = ReadLineType(session, null);
            ConnectorCallLineType? catchUpLineType = null;

            using (var cdrOperation = await _cdrPolicy.BeginAsync(
                       new ConnectorCdrCall(session.SolleViaCallId, session.CallId, false),
                       new ConnectorCdrPlatformMetadata(null, null, null, null, null, null) { LineType = lineType },
                       CancellationToken.None))
            {
                // Registration needs a connector, and either a CDR collection service or a
                // source-owned CDR operation.
                if (_connector == null || (_cdrCollectionService == null && !cdrOperation.SourceOwned))
                    return;

                // Repeats the park check under the lock, since a continuation can appear while
                // BeginAsync is awaited.
                if (!session.BackendRegistrationAdmitted)
                {
                    lock (session.LifecycleLock)
                    {
                        if (session.PendingParkContinuation != null)
                        {
                            session.BackendRegistrationAwaitingPark = true;
                            return;
                        }
                        session.BackendRegistrationAdmitted = true;
                    }
                }

                try
                {
                    // EarlyStateTime must be set; if not, the exception is caught below and
                    // registration is logged as failed.
                    var registerCall = new RegisterRealtimeCall
                    {
                        SolleViaCallId = session.SolleViaCallId,
                        StartTime = session.EarlyStateTime.Value,
                        ReferenceCallId = session.CallId,
                        AniNumber = ResolveCdrAni(session),
                        LineType = lineType
                    };

                    _logger.CallDebug(session.CallId,
                        "[Register] Registering call with backend (SolleViaCallId={SolleViaCallId}, ReferenceCallId={ReferenceCallId})",
                        session.SolleViaCallId, session.CallId);

                    // A source-owned operation registers the identity through the CDR policy;
                    // otherwise the call goes to the AppConnect service with the connector token.
                    if (cdrOperation.SourceOwned)
                        await cdrOperation.RegisterSourceIdentityAsync(registerCall.AniNumber, CancellationToken.None);
                    else
                        await _appConnectService.RegisterCallAsync(_connector.Token, registerCall, CancellationToken.None);

                    // Records the registered id used later by RecordCallEnd, and captures any line
                    // type set while registration was in flight.
                    lock (session.LifecycleLock)
                    {
                        session.BackendRegisteredCallId = registerCall.SolleViaCallId;
                        if (session.LineType != lineType)
                            catchUpLineType = session.LineType;
                    }

                    _logger.CallInformation(session.CallId,
                        "[Register] Call registered: SolleViaCallId={SolleViaCallId}",
                        session.SolleViaCallId);
                }
                catch (Exception ex)
                {
                    // Failures are logged and not rethrown; no catch-up line type is delivered
                    // after a failure.
                    _logger.CallWarning(session.CallId, ex, "[Register] Failed to register call with backend (non-fatal)");
                }
            }

            // The catch-up is sent after the CDR operation is disposed.
            if (catchUpLineType != null)
                await DeliverLineTypeAsync(session, catchUpLineType);
        }

        private static string? DetermineFailureReason(SipyCallSession session)
        {
            // A created platform call, or a missed, cancelled or completed status, yields no
            // failure reason.
            if (session.PlatformCallCreated)
                return null;

            var status = DetermineCallStatus(session);
            if (status == CallCdrStatus.MISSED || status == CallCdrStatus.CANCELLED || status == CallCdrStatus.COMPLETED)
                return null;

            // No final dialog state means the platform call never started; otherwise the reason
            // names the transition, formatted from TerminatedFromState and FinalDialogState.
            if (!session.FinalDialogState.HasValue)
                return "Platform call initiation failed";

            return $"Call terminated unexpectedly ({session.TerminatedFromState} -> {session.FinalDialogState})";
        }

        private async Task RecordCallStart(SipyCallSession session)
        {
            var admitted = false;
            var sent = false;
            try
            {
                // As with registration, a pending park continuation defers the start CDR by
                // setting StartCdrAwaitingPark.
                lock (session.LifecycleLock)
                {
                    if (session.PendingParkContinuation != null)
                    {
                        session.StartCdrAwaitingPark = true;
                        return;
                    }
                    session.StartCdrAdmitted = true;
                    admitted = true;
                }

                // When the CDR policy uses source CDRs, no start record is sent here and admission
                // stays granted.
                if (CaptureSourceCdrPlatformMetadata(session))
                    return;

                // Without a collection service, admission is withdrawn before
                // DetectParkContinuation runs, so it sees the start CDR as not admitted.
                if (_cdrCollectionService == null)
                {
                    SetStartCdrAdmission(session, false);
                    DetectParkContinuation(session, null);
                    return;
                }

                // A start record is always marked unsuccessful; EarlyStateTime must already be
                // set.
                var cdr = new CallDetailRecordDto
                {
                    LineType = ReadLineType(session, null),
                    CallId = session.CallId,
                    AniNumber = ResolveCdrAni(session),
                    CallStartedAt = session.EarlyStateTime.Value,
                    ConnectorName = _connector?.Name,
                    Success = false,
                    Participants = BuildCdrParticipants(session, null)
                };

                // Set before the await, so a failure inside the service call keeps admission; only
                // failures while building the record withdraw it.
                sent = true;
                await _cdrCollectionService.RecordCallStartAsync(cdr, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.CallError(session.CallId, ex, "Error recording call start in CDR");
                if (admitted && !sent)
                {
                    SetStartCdrAdmission(session, false);
                    DetectParkContinuation(session, null);
                }
            }
        }

        private static void SetStartCdrAdmission(SipyCallSession session, bool admitted)
        {
            lock (session.LifecycleLock)
            {
                session.StartCdrAdmitted = admitted;
            }
        }

        /// <summary>
        /// `latePlatformCreated` marks a platform call that appeared after the call ended;
        /// `acceptedPlatformCallId` overrides the id the final CDR is sent under.
        /// </summary>
        private async Task RecordCallEnd(SipyCallSession session, bool latePlatformCreated = false, string? acceptedPlatformCallId = null)
        {
            ParkedLegFinal? parked = null;
            try
            {
                // The parked-leg final is completed in the finally block on every path, including
                // errors and early returns.
                parked = PrepareParkedLegFinal(session);
                if (parked != null)
                    parked.LatePlatformCreated = latePlatformCreated;

                var platformCallId = acceptedPlatformCallId ?? session.SolleViaCallId;
                var metadata = CreateCdrPlatformMetadata(session, session.CompletedStateTime);
                // A late-created platform call forces the metadata to success with no failure
                // reason.
                if (latePlatformCreated)
                    metadata = metadata with { Success = true, FailureReason = null };

                var sourceConfigured = _cdrPolicy.UsesSourceCdr(
                    new ConnectorCdrCall(session.SolleViaCallId, session.CallId, false), metadata);
                // Without a source CDR, any accepted platform id is dropped and the session's own
                // id is used.
                if (!sourceConfigured)
                    platformCallId = session.SolleViaCallId;

                using (var completion = await _cdrPolicy.BeginCompletionAsync(
                           new ConnectorCdrCall(platformCallId, session.CallId, false), metadata, CancellationToken.None))
                {
                    // Transfer and park metadata are captured onto the completion before any
                    // ownership branch, so both source-owned and local paths carry them.
                    CaptureTransferredFromReason(completion, session);
                    this.CaptureParkCdrMetadata(completion, session, parked?.View);

                    // When the source owns the CDR, nothing is sent from here; the parked leg only
                    // records the id used.
                    if (completion.SourceOwned)
                    {
                        if (parked != null)
                            parked.SentAs = platformCallId;
                        return;
                    }

                    if (!sourceConfigured && _cdrCollectionService == null)
                        return;

                    if (!session.CompletedStateTime.HasValue)
                    {
                        _logger.CallDebug(session.CallId, "[CDR] CompletedStateTime not set, using current time as fallback");
                    }

                    // Timing uses the platform cleanup time; a missing completion time only
                    // produces the debug log above.
                    var (endedAt, duration, talkTime) = ComputeCdrEndTiming(session, session.PlatformCleanupTime);
                    // Success stays null (left to CreateFinalCdr) unless the platform call was
                    // created late.
                    bool? success = latePlatformCreated ? true : null;
                    var cdr = CreateFinalCdr(session, endedAt, duration, talkTime, success, parked?.View);
                    cdr.SolleViaCallId = platformCallId;
                    if (parked != null)
                        parked.CreatedAt = cdr.CreatedAt;

                    if (_cdrCollectionService != null)
                        await _cdrCollectionService.RecordCallEndAsync(cdr, CancellationToken.None);

                    // Without a connector, delivery ends after the local collection service.
                    if (_connector == null)
                        return;

                    if (sourceConfigured)
                    {
                        // The whole source-CDR delivery is bounded by
                        // SourceCdrAuthority.CompletionDeliveryWindow.
                        using (var cleanup = new CancellationTokenSource(SourceCdrAuthority.CompletionDeliveryWindow))
                        {
                            // A fallback identity registration runs only when no platform call
                            // exists and the backend never registered this id.
                            if (!latePlatformCreated && !session.PlatformCallCreated &&
                                session.BackendRegisteredCallId != platformCallId)
                            {
                                try
                                {
                                    using (var registration = CancellationTokenSource.CreateLinkedTokenSource(cleanup.Token))
                                    {
                                        // The registration gets at most one second of the delivery
                                        // window, so the final CDR update still has time to send.
                                        registration.CancelAfter(TimeSpan.FromSeconds(1));
                                        await completion.RegisterSourceIdentityAsync(ResolveCdrAni(session), registration.Token);
                                        session.BackendRegisteredCallId = session.SolleViaCallId;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed fallback registration logs only the exception type,
                                    // and the final CDR is still attempted.
                                    _logger.CallWarning(session.CallId,
                                        "[CDR] Fallback registration failed; attempting final CDR. Failure type {ExceptionType}",
                                        ex.GetType().Name);
                                }
                            }

                            if (parked != null)
                                parked.SentAs = platformCallId;
                            // The final CDR is sent under platformCallId with the window's token.
                            await _appConnectService.UpdateCdrAsync(_connector.Token, platformCallId, cdr, cleanup.Token);
                            return;
                        }
                    }

                    if (parked != null)
                        parked.SentAs = platformCallId;
                    // Without a source CDR, delivery goes through SendCdrUpdateToApi.
                    await SendCdrUpdateToApi(session, cdr, false);
                }
            }
            catch (Exception ex)
            {
                _logger.CallError(session.CallId, ex, "Error recording call end in CDR");
            }
            finally
            {
                CompleteParkedLegFinal(parked);
            }
        }

        private static string? ResolveAgentMatchedIdentifier(
            (Position Position, string Identifier, bool IsCaller)? selection,
            SipyCallParticipantContext caller,
            SipyCallParticipantContext callTaker)
        {
            // No selection gives null; an explicit identifier on the selection wins over resolving
            // one.
            if (!selection.HasValue)
                return null;

            if (!string.IsNullOrWhiteSpace(selection.Value.Identifier))
                return selection.Value.Identifier;

            // Otherwise the identifier is resolved from the caller or call-taker context,
            // whichever matches the selection, using the position's matcher; a missing context
            // gives null.
            var participant = selection.Value.IsCaller ? caller : callTaker;
            return participant != null
                ? PositionMapper.ResolveIdentifier(participant, selection.Value.Position.PositionMatcher, null)
                : null;
        }

        private bool CaptureSourceCdrPlatformMetadata(SipyCallSession session, DateTime? endedAt = null)
        {
            // Returns only whether the CDR policy uses a source CDR for this call, with metadata
            // built for the optional end time; RecordCallStart treats true as a reason to send
            // nothing itself.
            return _cdrPolicy.UsesSourceCdr(
                new ConnectorCdrCall(session.SolleViaCallId, session.CallId, false),
                CreateCdrPlatformMetadata(session, endedAt));
        }
    }
}
