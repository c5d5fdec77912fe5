/*
 * Carries a captured call session from platform call creation, through WebSocket connect, capture
 * completion and RTP drain, to final teardown; it also resolves participant identifiers and looks
 * up live sessions for correlation. TryInitiateCall checks readiness under the session's
 * LifecycleLock and starts InitiateCallAsync. TryCommitPlatformCall records the backend
 * participant ids, sets PlatformCallCreated and triggers the WebSocket start that
 * ConnectInternalAsync carries out. SIP completion and capture completion both reach
 * HandleCaptureComplete, and EndAfterDrainAsync waits for both flags before draining and calling
 * EndSession. EndSession removes the session under its lock, then FinishEndingSessionAsync writes
 * the end records, finalizes local audio and disconnects the socket. Most steps go through
 * IsActiveSession, which treats a session as live only while it is the exact instance stored under
 * its capture id.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Autofac;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SIP.Transfer;
using SolleVia.Sipy.Core.SipRec;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Serilog;

namespace ObmeNo.Connectors.SIPY.Services
{
    /// <summary>
    /// Maps SIPY manager events and SIP/SIPREC call state to positions, backend call contexts,
    /// and AssistWs drain so incoming RTP can be delivered before disconnect.
    /// </summary>
    public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle, IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
    {
        /// <summary>
        /// WebSocket connect only proceeds once the platform call exists, so assist messages can be
        /// bound to the call when the socket opens.
        /// </summary>
        private async Task ConnectInternalAsync(SipyCallSession session)
        {
            // Serves only as the discard target for TryRemove. Every exit path below removes this
            // capture id's entry from _wsStartByCaptureId, so a finished or abandoned start is not
            // left recorded.
            Lazy<Task> startTask;
            try
            {
                LoggerExtensions.CallInformation(_logger, session.CallId, "Starting WebSocket connection handshake");

                // The session can end or be replaced after the start was queued; checking first
                // avoids opening a socket for a call that is already gone.
                if (!IsActiveSession(session))
                {
                    LoggerExtensions.CallDebug(_logger, session.CallId, "Ignoring WebSocket start because session is no longer active");
                    _wsStartByCaptureId.TryRemove(session.CaptureId, out startTask);
                    return;
                }

                // Defensive check: WebSocket should only connect after platform call is created
                if (!session.PlatformCallCreated)
                {
                    // The entry is dropped here as well, so a deferred start leaves no pending
                    // record behind while the platform call does not yet exist.
                    LoggerExtensions.CallDebug(_logger, session.CallId, "Deferring WebSocket start - platform call not yet created");
                    _wsStartByCaptureId.TryRemove(session.CaptureId, out startTask);
                    return;
                }

                // The session may end while this connect is awaited. The check that follows
                // therefore disconnects the connection that was just made instead of leaving it
                // attached to a finished call.
                await _webSocketManager.ConnectForCallAsync(session).ConfigureAwait(false);

                if (!IsActiveSession(session))
                {
                    LoggerExtensions.CallInformation(_logger, session.CallId, "WebSocket connection completed after session ended; disconnecting orphaned state");
                    await _webSocketManager.DisconnectForCallAsync(session).ConfigureAwait(false);
                    _wsStartByCaptureId.TryRemove(session.CaptureId, out startTask);
                    return;
                }

                // Waits up to 3 seconds for the socket to report open. Activity is checked again
                // before the result is looked at, because the session can end during the wait; in
                // that case the state is torn down even if the socket did open.
                var opened = await _webSocketManager.WaitUntilOpenAsync(session.CaptureId, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                if (!IsActiveSession(session))
                {
                    LoggerExtensions.CallInformation(_logger, session.CallId, "WebSocket session ended while waiting for open; disconnecting state");
                    await _webSocketManager.DisconnectForCallAsync(session).ConfigureAwait(false);
                    _wsStartByCaptureId.TryRemove(session.CaptureId, out startTask);
                    return;
                }

                // A timeout only logs a warning and drops the start entry; no call-started metric
                // is recorded for this session on this path.
                if (!opened)
                {
                    LoggerExtensions.CallWarning(_logger, session.CallId, "WebSocket did not open within timeout window for position {Position}",
                        session.ResolvePositionDescriptor());
                    _wsStartByCaptureId.TryRemove(session.CaptureId, out startTask);
                    return;
                }

                LoggerExtensions.CallInformation(_logger, session.CallId, "WebSocket opened successfully");
                // On the WebSocket path, the call-started metric is recorded only after the socket
                // is confirmed open and the session is still active. Radio sessions record it in
                // TryInitiateCall instead.
                RecordCallStartedMetric(session);
            }
            catch (Exception ex)
            {
                // Any exception removes the start entry and is then rethrown, so whoever awaits
                // the start task sees the failure.
                _wsStartByCaptureId.TryRemove(session.CaptureId, out startTask);
                LoggerExtensions.CallError(_logger, session.CallId, ex, "WebSocket connect failed");
                throw;
            }
        }

        /// <summary>
        /// Capture finished; drain RTP then close the WebSocket.
        /// </summary>
        private void OnCaptureComplete(string captureId)
        {
            // Blank or unknown capture ids are ignored, which also covers a completion that
            // arrives after EndSession has already removed the session.
            if (string.IsNullOrWhiteSpace(captureId) || !_sessions.TryGetValue(captureId, out var session))
            {
                return;
            }

            // On its own this marks only the capture as complete. EndAfterDrainAsync returns until
            // SipEnded is also set.
            HandleCaptureComplete(session);
        }

        public void NotifySipCallCompleted(string captureId)
        {
            if (string.IsNullOrWhiteSpace(captureId) || !_sessions.TryGetValue(captureId, out var session))
            {
                return;
            }

            var callId = session.CallId;
            // SipEnded is set once and logged once. A repeated notification still falls through to
            // HandleCaptureComplete, which is guarded against running the drain twice.
            if (!session.SipEnded)
            {
                session.SipEnded = true;
                LoggerExtensions.CallDebug(_logger, callId, "SIP ended (Completed/Terminated)");
            }

            // HandleCaptureComplete also sets CaptureComplete, so a SIP completion on its own
            // satisfies both conditions in EndAfterDrainAsync and starts ending, even if the
            // capture-complete event has not arrived yet.
            HandleCaptureComplete(session);
        }

        private async Task EndAfterDrainAsync(SipyCallSession session)
        {
            // Both flags must be set. After OnCaptureComplete alone, SipEnded is still false and
            // nothing happens until NotifySipCallCompleted runs.
            if (!session.SipEnded || !session.CaptureComplete)
            {
                return;
            }

            var captureId = session.CaptureId;
            var callId = session.CallId;
            // DrainStarted is checked and set under LifecycleLock. The capture and SIP completion
            // paths can both get here at the same time, and this keeps the drain to at most one
            // run per session.
            lock (session.LifecycleLock)
            {
                if (session.DrainStarted)
                {
                    LoggerExtensions.CallDebug(_logger, callId, "Drain already in progress; skipping duplicate execution");
                    return;
                }

                session.DrainStarted = true;
            }

            LoggerExtensions.CallDebug(_logger, callId, "Starting drain workflow");

            // Radio sessions have no WebSocket stream; skip drain and end directly.
            if (IsRadioSession(session))
            {
                LoggerExtensions.CallDebug(_logger, callId, "Radio session; skipping WebSocket drain");
                await EndSession(captureId);
                return;
            }

            // Draining before the socket opens is meaningless and would spin the full
            // timeout, so give a half-established stream a bounded chance to open first.
            var opened = await _webSocketManager.WaitUntilOpenAsync(captureId, TimeSpan.FromSeconds(2));

            // If the socket stayed closed for the whole 2 seconds, there is no open stream to
            // flush, so the session goes straight to EndSession.
            if (!opened)
            {
                LoggerExtensions.CallDebug(_logger, callId, "WebSocket never opened for position {Position}; ending session without drain", session.ResolvePositionDescriptor());
            }
            else
            {
                // Only a socket that reports no remaining drain work is complete. A timeout
                // with data still outstanding forces the drain to complete.
                while (true)
                {
                    // Each pass waits up to the per-capture timeout supplied by the manager. A
                    // false result forces the drain to complete and leaves the loop. A true result
                    // ends the loop only if TryBeginEndAfterDrain succeeds; otherwise another wait
                    // starts with a fresh timeout.
                    var drained = await _webSocketManager.WaitUntilDrainedAsync(captureId, _webSocketManager.GetDrainTimeout(captureId));
                    if (!drained)
                    {
                        LoggerExtensions.CallWarning(_logger, callId, "Drain timed out; forcing WebSocket closure");
                        _webSocketManager.ForceCompleteDrain(captureId);
                        break;
                    }

                    if (_webSocketManager.TryBeginEndAfterDrain(captureId))
                    {
                        LoggerExtensions.CallInformation(_logger, callId, "RTP drain completed");
                        break;
                    }
                }
            }

            // Reached after a drain, a forced drain, or a socket that never opened; the radio
            // branch has already ended the session on its own path.
            await EndSession(captureId);
        }

        private void HandleCaptureComplete(SipyCallSession session)
        {
            // The flag is set and the manager notified only on the first call. Later calls go
            // straight to the drain attempt below.
            if (!session.CaptureComplete)
            {
                session.CaptureComplete = true;
                LoggerExtensions.CallDebug(_logger, session.CallId, "Capture complete");

                // Skip WebSocket drain initiation for radio sessions.
                if (!IsRadioSession(session))
                    _webSocketManager.NotifyCaptureComplete(session.CaptureId, session.SolleViaCallId);
            }

            // The drain runs without being awaited, so its exceptions are not observed here.
            // Repeated calls are absorbed by the flag checks and the DrainStarted guard in
            // EndAfterDrainAsync.
            _ = EndAfterDrainAsync(session);
        }

        private void FailPlatformCallStart(SipyCallSession session)
        {
            // Read once, outside the lock: the failure transition is begun only when at least one
            // PlatformCallStartFailed handler is subscribed. The finally completes it based on
            // this same value, even if subscriptions change in the meantime.
            var failureTransitionHandled = PlatformCallStartFailed != null;
            lock (session.LifecycleLock)
            {
                // A call that TryCommitPlatformCall has already committed is not treated as
                // failed. Both methods take LifecycleLock, so the commit and this check cannot
                // interleave.
                if (session.PlatformCallCreated)
                {
                    return;
                }

                if (failureTransitionHandled)
                {
                    // While the transition is pending, IsReadyToInitiate defers any new start, so
                    // a retry cannot begin until the failure handlers have run.
                    session.BeginPlatformStartFailureTransition();
                }

                // Done under the same lock as the PlatformCallCreated check and before any handler
                // is raised.
                session.ResetStartRequested();
            }

            try
            {
                // Handlers are raised outside the lock. The finally ends the transition even if
                // raising throws, although RaiseLifecycleEvent already catches exceptions from
                // individual handlers.
                RaisePlatformCallStartFailed(session);
            }
            finally
            {
                if (failureTransitionHandled)
                {
                    session.CompletePlatformStartFailureTransition();
                }
            }
        }

        private bool TryCommitPlatformCall(
            SipyCallSession session,
            string callerParticipantId,
            string callTakerParticipantId)
        {
            // The whole commit happens under LifecycleLock, so TryInitiateCall,
            // FailPlatformCallStart and the correlation lookups, which take the same lock, see
            // PlatformCallCreated and the participant ids change together.
            lock (session.LifecycleLock)
            {
                // Returns false without recording anything if the session ended or was replaced
                // while the platform call was being created.
                if (!IsActiveSession(session))
                {
                    return false;
                }

                session.BackendCallerParticipantId = callerParticipantId;
                session.BackendCallTakerParticipantId = callTakerParticipantId;
                // The identities are pinned and buffering begun before PlatformCallCreated is set
                // and the WebSocket start is triggered. ConnectInternalAsync requires
                // PlatformCallCreated, so these are already in place when it runs.
                _webSocketManager.PinPreConnectionReplayIdentities(
                    session.CaptureId,
                    session.CallId,
                    callerParticipantId,
                    callTakerParticipantId);
                _webSocketManager.BeginBufferedCall(session);
                session.PlatformCallCreated = true;
                // Started without awaiting while the lock is still held. ConnectInternalAsync
                // checks session activity again before and after connecting.
                _ = EnsureWebSocketStartedAsync(session);
                // BackendCallCreated handlers run synchronously while this session's LifecycleLock
                // is held.
                RaiseBackendCallCreated(session);
                return true;
            }
        }

        private bool IsActiveSession(SipyCallSession session)
        {
            // All four must hold: the bridge is not disposed, the session has not ended, and its
            // capture id still maps to this very instance. A newer session stored under the same
            // capture id makes the older one inactive.
            return !_disposed
                && !session.SessionEnded
                && _sessions.TryGetValue(session.CaptureId, out var current)
                && ReferenceEquals(current, session);
        }

        /// <summary>
        /// Normalize participant identifier to phone number format (e.g., +15555550100).
        /// Prefers P-Asserted-Identity when the ANI source is PAI, otherwise uses the participant user.
        /// </summary>
        private string NormalizeParticipantIdentifier(SIPParticipant participant)
        {
            // Wraps a raw SIP participant with the Unknown role and default options, so the PAI
            // preference applies and no SIPREC AOR override is used.
            return NormalizeParticipantIdentifier(
                SipyCallParticipantContext.FromSip(participant, SipyCallParticipantRole.Unknown));
        }

        private string NormalizeParticipantIdentifier(
            SipyCallParticipantContext participant,
            bool preferParticipantUser = false,
            string sipRecAorAni = null)
        {
            // An AOR-derived ANI, once resolved, wins outright and is returned as it is, without
            // passing through NormalizeAniValue.
            if (sipRecAorAni != null)
            {
                return sipRecAorAni;
            }

            // The P-Asserted-Identity user is taken only when _aniSource is exactly "PAI"
            // (case-sensitive), the caller has not asked for the participant user, and the PAI
            // user is not blank. Example: with source "PAI", PAI user "5551234" and User "ext100",
            // the result is based on "5551234"; with preferParticipantUser set it is based on
            // "ext100".
            var user = !preferParticipantUser && _aniSource == "PAI" && !string.IsNullOrWhiteSpace(participant.PAssertedIdentityUser)
                ? participant.PAssertedIdentityUser
                : participant.User;

            return NormalizeAniValue(user);
        }

        private string NormalizeAniValue(string user, bool requireRegexMatch = false)
        {
            // Blank input yields null before any regex runs.
            if (string.IsNullOrWhiteSpace(user))
            {
                return null;
            }

            // Apply ANI_REGEX to extract specific phone number from SIP URI
            if (_aniRegex != null)
            {
                try
                {
                    var aniMatch = _aniRegex.Match(user);
                    // Group 1 is the default. In strict mode, when the pattern has exactly two
                    // group numbers (group 0 plus one other), that other group is used whatever
                    // its number, so a single explicitly numbered group still works.
                    var groupNumbers = _aniRegex.GetGroupNumbers();
                    var aniGroupNumber = requireRegexMatch && groupNumbers.Length == 2
                        ? groupNumbers[1]
                        : 1;

                    // A match with a non-blank group replaces the input with the group's value.
                    // Without one, the whole input is kept in lenient mode; strict mode returns
                    // null instead.
                    if (aniMatch.Success && !string.IsNullOrWhiteSpace(aniMatch.Groups[aniGroupNumber].Value))
                    {
                        user = aniMatch.Groups[aniGroupNumber].Value;
                    }
                    else if (requireRegexMatch)
                    {
                        return null;
                    }
                }
                catch (RegexMatchTimeoutException) when (requireRegexMatch)
                {
                    // A regex timeout becomes null only in strict mode; in lenient mode the
                    // exception propagates to the caller.
                    return null;
                }
            }

            // Extract phone number from user field
            return NormalizePhoneNumber(user);
        }

        /// <summary>
        /// Chooses among three sources for a participant's identifier: the stored XML SIPREC ANIs,
        /// the standard SIP or PAI user with an optional AOR override, and the custom SIPREC ANI
        /// path.
        /// </summary>
        private string ResolveCallContextParticipantIdentifier(
            SipyCallSession session,
            SipyCallParticipantContext participant,
            bool isCaller)
        {
            // With XML SIPREC identity, a participant whose role is known and differs from the
            // requested side is not used; the ANI already stored for that side is returned
            // instead.
            if (session.UsesXmlSipRecIdentity && !MatchesParticipantRole(participant, isCaller))
            {
                return isCaller ? session.SipRecCallerAni : session.SipRecCallTakerAni;
            }

            if (!session.UsesCustomSipRecAni)
            {
                // The participant user is preferred over PAI when there is no SIP call or when the
                // session uses call-context identity.
                return NormalizeParticipantIdentifier(
                    participant,
                    session.SipCall == null || session.UseCallContextParticipantIdentity,
                    ResolveSipRecAorAni(session, participant, isCaller));
            }

            // In custom mode, one side uses the participant user and the other uses the custom
            // path. Example: for an Outbound call CustomAniUsesCallTaker is true, so the caller
            // (isCaller true) comes from User and the call taker goes through the custom path. For
            // an Inbound call it is the other way around.
            if (isCaller == CustomAniUsesCallTaker(session))
            {
                return NormalizePhoneNumber(participant.User);
            }

            var directAni = PositionMapper.ResolveIdentifier(
                participant,
                "SIPREC_CUSTOM",
                _directSipRecAniPath);
            // Strict mode requires a regex match. A null result keeps the previously stored ANI,
            // so a later signal without a match does not erase a value found earlier.
            var normalizedAni = NormalizeAniValue(directAni, requireRegexMatch: true);
            if (isCaller)
            {
                session.SipRecCallerAni = normalizedAni ?? session.SipRecCallerAni;
            }
            else
            {
                session.SipRecCallTakerAni = normalizedAni ?? session.SipRecCallTakerAni;
            }

            return isCaller ? session.SipRecCallerAni : session.SipRecCallTakerAni;
        }

        private static bool CustomAniUsesCallTaker(SipyCallSession session)
        {
            // The custom ANI belongs to the call taker for outbound calls, or when the direction
            // is unknown and a caller position has already been mapped; otherwise it belongs to
            // the caller.
            return session.SipRecDirection == SipRecCallDirection.Outbound
                || (session.SipRecDirection == SipRecCallDirection.Unknown && session.CallerPosition != null);
        }

        private static string ResolveCustomSipRecAni(SipyCallSession session)
        {
            return CustomAniUsesCallTaker(session) ? session.SipRecCallTakerAni : session.SipRecCallerAni;
        }

        private static bool MatchesParticipantRole(SipyCallParticipantContext participant, bool isCaller)
        {
            // A participant with the Unknown role matches either side.
            return participant.Role == SipyCallParticipantRole.Unknown
                || participant.Role == (isCaller ? SipyCallParticipantRole.Caller : SipyCallParticipantRole.CallTaker);
        }

        private string ResolveSipRecAorAni(
            SipyCallSession session,
            SipyCallParticipantContext participant,
            bool isCaller)
        {
            // "siprec_aor" always uses the AOR, while "auto" uses it only when the participant's
            // metadata has a "siprec.aor" key. Both are skipped when a SIP call exists or
            // call-context identity is in use, and the null returned makes the caller fall back to
            // PAI or the participant user.
            var auto = _directSipRecAniSource == "auto"
                && participant.Metadata.ContainsKey("siprec.aor");
            if ((_directSipRecAniSource != "siprec_aor" && !auto) ||
                session.SipCall != null ||
                session.UseCallContextParticipantIdentity)
            {
                return null;
            }

            // A null result keeps the stored value for that side. The stored value is what gets
            // returned, and it can itself be null, in which case NormalizeParticipantIdentifier
            // falls back.
            var normalized = NormalizeAniValue(SipRecXmlIdentity.AorUser(participant.Aor));
            if (isCaller)
            {
                session.SipRecCallerAni = normalized ?? session.SipRecCallerAni;
                return session.SipRecCallerAni;
            }

            session.SipRecCallTakerAni = normalized ?? session.SipRecCallTakerAni;
            return session.SipRecCallTakerAni;
        }

        private static string SelectParticipantIdentifier(
            string existingIdentifier,
            string candidateIdentifier,
            bool forceUpdate)
        {
            // A blank candidate never overwrites, not even with forceUpdate.
            if (string.IsNullOrWhiteSpace(candidateIdentifier))
            {
                return existingIdentifier;
            }

            // A candidate that differs other than by case replaces the existing value. One equal
            // ignoring case keeps the existing spelling unless forced. Example: existing "SIP:100"
            // and candidate "sip:100" keep "SIP:100"; with forceUpdate the result is "sip:100".
            if (forceUpdate ||
                existingIdentifier == null ||
                !string.Equals(existingIdentifier, candidateIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return candidateIdentifier;
            }

            return existingIdentifier;
        }

        private static string ResolveParticipantId(
            SipyCallParticipantContext participant,
            string fallbackIdentifier,
            string callId,
            ParticipantRole role,
            bool preferCanonicalAddress)
        {
            // When a participant is given, its canonical address is used if preferred and not
            // blank; otherwise its ParticipantId is returned, even if blank, and the fallback
            // identifier is ignored.
            if (participant != null)
            {
                if (preferCanonicalAddress && !string.IsNullOrWhiteSpace(participant.CanonicalAddress))
                {
                    return participant.CanonicalAddress;
                }

                return participant.ParticipantId;
            }

            if (!string.IsNullOrWhiteSpace(fallbackIdentifier))
            {
                return "sip:" + fallbackIdentifier;
            }

            // Last resort when there is neither a participant nor a fallback. Example: callId
            // "abc" and a role whose name is Caller give "sip:abc:caller".
            return $"sip:{callId}:{role.ToString().ToLowerInvariant()}";
        }

        private static string ResolveParticipantUri(SipyCallParticipantContext participant, string fallbackIdentifier)
        {
            // The canonical address is used whenever it is present; unlike ResolveParticipantId,
            // there is no preference flag here.
            if (participant != null && !string.IsNullOrWhiteSpace(participant.CanonicalAddress))
            {
                return participant.CanonicalAddress;
            }

            if (!string.IsNullOrWhiteSpace(fallbackIdentifier))
            {
                return fallbackIdentifier;
            }

            return UnknownParkedCaller;
        }

        private static SipyCallParticipantContext ResolveParticipantContext(
            SIPParticipant legacyParticipant,
            SipyCallParticipantContext callContextParticipant,
            SipyCallParticipantRole role,
            bool preferCallContext)
        {
            // The call-context participant wins only when preferred. Otherwise the SIP participant
            // is converted with the given role, and the call-context participant, possibly null,
            // is the final fallback.
            if (preferCallContext && callContextParticipant != null)
            {
                return callContextParticipant;
            }

            if (legacyParticipant != null)
            {
                return SipyCallParticipantContext.FromSip(legacyParticipant, role);
            }

            return callContextParticipant;
        }

        private static DateTimeOffset ToDateTimeOffset(DateTime value)
        {
            // A value of Unspecified kind is treated as UTC rather than local time; Local values
            // are converted. The result always has a zero offset.
            if (value.Kind == DateTimeKind.Unspecified)
            {
                value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }

            return new DateTimeOffset(value.ToUniversalTime());
        }

        /// <summary>
        /// Attempts to initiate platform call creation when sufficient data is available.
        /// </summary>
        public void TryInitiateCall(SipyCallSession session)
        {
            // All decisions are made under LifecycleLock, but InitiateCallAsync is started only
            // after the lock is released.
            var shouldStart = false;
            lock (session.LifecycleLock)
            {
                if (!IsActiveSession(session))
                {
                    LoggerExtensions.CallDebug(_logger, session.CallId, "Ignoring platform call initiation for inactive session {CaptureId}", session.CaptureId);
                    return;
                }

                // Safety check: prevent duplicate calls
                if (session.PlatformCallCreated)
                {
                    return; // Already initiated
                }

                // Check if we have sufficient data to create the call
                if (!IsReadyToInitiate(session))
                {
                    return; // Wait for more data
                }

                // Check if this is a radio position
                if (IsRadioSession(session))
                {
                    // Radio positions never get a platform call or a WebSocket; only the
                    // call-started metric is recorded, and PlatformCallCreated stays false.
                    LoggerExtensions.CallDebug(_logger, session.CallId, "Skipping platform call initiation for radio position");
                    // Radio calls don't need WebSocket or backend call context
                    RecordCallStartedMetric(session);
                    return;
                }

                // SIPREC may deliver several SIP/XML signals between capture completion and queue execution.
                if (!session.TryBeginStart())
                {
                    LoggerExtensions.CallDebug(_logger, session.CallId, "Start already requested; skipping duplicate initiation attempt");
                    return;
                }

                shouldStart = true;
            }

            if (shouldStart)
            {
                // Started without awaiting; TryBeginStart above keeps concurrent callers from
                // reaching this more than once per start request.
                _ = InitiateCallAsync(session);
            }
        }

        private bool IsReadyToInitiate(SipyCallSession session)
        {
            // Checks run in a fixed order: park continuation, pending failure transition, metadata
            // provider, positions, then participants. The first unmet condition returns false. A
            // pending park also records the deferral on the session.
            if (session.PendingParkContinuation != null)
            {
                session.StartDeferredForPark = true;
                LoggerExtensions.CallDebug(_logger, session.CallId,
                    "Deferring call initiation - waiting for the VIPER park this leg resumes");
                return false;
            }

            // Set by FailPlatformCallStart while failure handlers run; a new start waits until the
            // transition is completed.
            if (session.PlatformStartFailureTransitionPending)
            {
                LoggerExtensions.CallDebug(_logger, session.CallId,
                    "Deferring call initiation - the previous platform start is still being invalidated");
                return false;
            }

            // A provider that is still initializing and one that was retired both return false;
            // only the log message tells them apart.
            if (!session.MetadataInitializationReady)
            {
                LoggerExtensions.CallDebug(_logger, session.CallId,
                    session.MetadataInitializationPending
                        ? "Deferring call initiation - selected metadata provider is still initializing"
                        : "Ignoring call initiation - selected metadata provider was retired");
                return false;
            }

            // Either position is enough to proceed.
            bool hasIdentifiers = session.CallTakerPosition != null || session.CallerPosition != null;
            if (!hasIdentifiers)
            {
                LoggerExtensions.CallDebug(_logger, session.CallId, "Deferring call initiation - Position not mapped yet");
                return false;
            }

            // Each side may be known from the SIP participant or from the call context.
            bool hasCaller = session.CallerParticipant != null || session.CallContext?.Caller != null;
            bool hasCallTaker = session.CallTakerParticipant != null || session.CallContext?.CallTaker != null;

            if (!hasCaller || !hasCallTaker)
            {
                LoggerExtensions.CallDebug(_logger, session.CallId,
                    "Deferring call initiation. Participants not resolved yet (HasCaller={HasCaller}, HasCallTaker={HasCallTaker})",
                    hasCaller, hasCallTaker);
                return false;
            }

            return true;
        }

        private async Task EndSession(string captureId)
        {
            // Blank ids are ignored. The first lookup below runs without the lock and only avoids
            // work for sessions that are already gone.
            if (string.IsNullOrWhiteSpace(captureId))
            {
                return;
            }

            if (!_sessions.TryGetValue(captureId, out var session))
            {
                LoggerExtensions.CallDebug(_logger, captureId, "Session already removed or does not exist");
                return;
            }

            // Awaited before taking the lock. The session is looked up again under the lock
            // because it may have been removed or replaced in the meantime.
            await CloseParkDetectionAndAwaitDecisionAsync(session).ConfigureAwait(false);

            var releasesLiveCount = false;
            bool settledPendingParkContinuation;
            bool recordStartBeforeEnd;
            object? retiringState;
            Task captureDrain;
            TerminalCompletion terminalCompletion;
            lock (session.LifecycleLock)
            {
                SipyCallSession removed;
                if (!_sessions.TryGetValue(captureId, out removed) || !ReferenceEquals(removed, session))
                {
                    LoggerExtensions.CallDebug(_logger, captureId, "Session already removed or replaced");
                    return;
                }

                // These steps run under LifecycleLock against the still-registered session. Their
                // results are carried out of the lock to be acted on during teardown.
                settledPendingParkContinuation = SettlePendingParkContinuation(session);
                recordStartBeforeEnd = TakeStartCdrAwaitingPark(session);
                retiringState = _webSocketManager.CaptureStateForRetirement(session);
                // One timestamp serves both correlation completion and the default
                // PlatformCleanupTime; a cleanup time that is already set is kept.
                var endedAt = DateTimeOffset.UtcNow;
                _xCallIdCorrelationService?.CompleteSession(session, endedAt);
                if (!session.PlatformCleanupTime.HasValue)
                {
                    session.PlatformCleanupTime = endedAt.UtcDateTime;
                }

                // The lock order here is LifecycleLock, then _terminalCompletionGate. Choosing the
                // terminal completion, closing capture admission, setting SessionEnded and
                // removing the dictionary entry happen together under the gate.
                lock (_terminalCompletionGate)
                {
                    // No terminal completion is taken when the session's source completion is
                    // unavailable; null is passed on to CompleteTerminalTeardown.
                    terminalCompletion = session.SourceCompletionUnavailable
                        ? null
                        : GetTerminalCompletion(session);
                    captureDrain = session.CloseCaptureAdmission();
                    session.SessionEnded = true;
                    // True only if this call actually removed the entry. The finally therefore
                    // decrements _liveSessions at most once per removed session, even if teardown
                    // throws.
                    releasesLiveCount = _sessions.TryRemove(captureId, out _);
                }
            }

            try
            {
                await FinishEndingSessionAsync(
                    captureId,
                    session,
                    retiringState,
                    captureDrain,
                    terminalCompletion,
                    recordStartBeforeEnd,
                    settledPendingParkContinuation);
            }
            finally
            {
                if (releasesLiveCount)
                {
                    Interlocked.Decrement(ref _liveSessions);
                }
            }
        }

        private async Task FinishEndingSessionAsync(
            string captureId,
            SipyCallSession session,
            object? retiringState,
            Task captureDrain,
            TerminalCompletion terminalCompletion,
            bool recordStartBeforeEnd,
            bool registerBeforeEnd)
        {
            LoggerExtensions.CallInformation(_logger, session.CallId, "Ending session");

            _wsStartByCaptureId.TryRemove(captureId, out _);

            // The task returned by CloseCaptureAdmission is awaited before CallEnded handlers are
            // raised.
            await captureDrain.ConfigureAwait(false);
            RaiseCallEnded(session);

            var liveTeardownCompleted = false;
            try
            {
                // The start record is written here if it was held back for a park; otherwise any
                // held start task is awaited. Either way it completes before RecordCallEnd runs.
                if (recordStartBeforeEnd)
                {
                    await RecordCallStart(session);
                }
                else if (session.HeldStartCdr is { } heldStartCdr)
                {
                    await heldStartCdr;
                }

                // Backend registration follows the same pattern. Its flag is the result of
                // SettlePendingParkContinuation taken under the lock in EndSession.
                if (registerBeforeEnd)
                {
                    await RegisterCallWithBackendAsync(session);
                }
                else if (session.HeldRegistration is { } heldRegistration)
                {
                    await heldRegistration;
                }

                // Finalize local WAV file for local audio dispatch (if local recorder is enabled)
                if (_localAudioRecorder != null && _localAudioRecorder.HasRecording(captureId))
                {
                    var wavPath = _localAudioRecorder.Finalize(captureId, session.CallId, session.SolleViaCallId);
                    if (wavPath != null)
                    {
                        session.LocalWavFilePath = wavPath;
                        LoggerExtensions.CallInformation(_logger, session.CallId, "Local WAV file ready for upload: {WavPath}", wavPath);
                        // Started without awaiting; its outcome does not affect the rest of
                        // teardown.
                        _ = ((IAssistSessionBridge)this).OnSidecarAppendingAsync(session);
                    }
                }

                // Only logs a warning; a SIPREC call with a NENA id but no i3 workstation still
                // ends normally.
                if (_i3CorrelationService != null && session != null && session.NenaCallId != null && session.I3Workstation == null)
                {
                    LoggerExtensions.CallWarning(_logger, session.CallId,
                        "[i3] SIPREC call ended without i3 correlation - NenaCallId={NenaCallId}. No matching i3 Answer event was received. Position data may be missing.",
                        session.NenaCallId);
                }

                // CdrFinalized is set right after RecordCallEnd whether or not it throws; the
                // outer finally calls TrySetResult again, which then has no effect.
                try
                {
                    await RecordCallEnd(session, false, null);
                }
                finally
                {
                    session.CdrFinalized.TrySetResult();
                }

                // liveTeardownCompleted becomes true only if the disconnect returns without an
                // exception, and that value is passed to CompleteTerminalTeardown.
                await _webSocketManager.DisconnectForCallAsync(session, retiringState);
                liveTeardownCompleted = true;

                LoggerExtensions.CallInformation(_logger, session.CallId, "Call ended successfully");

                // Record call ended metric only if the call start metric was recorded
                if (session.MetricsRecorded)
                {
                    RecordCallEndedMetric(session);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so EndSession's finally still decrements
                // the live count and the caller sees a normal completion.
                LoggerExtensions.CallError(_logger, session.CallId, ex, "Error ending session");
            }
            finally
            {
                session.CdrFinalized.TrySetResult();
                // Always runs, including after an error, and receives whether the live teardown
                // completed.
                CompleteTerminalTeardown(session, terminalCompletion, liveTeardownCompleted);
            }
        }

        /// <summary>
        /// Raises an event when a platform call is created with callId and positionId.
        /// </summary>
        private void RaiseBackendCallCreated(SipyCallSession session)
        {
            RaiseLifecycleEvent(BackendCallCreated, nameof(BackendCallCreated), session);
        }

        /// <summary>
        /// Raises an event when platform call creation fails before it could be announced.
        /// </summary>
        private void RaisePlatformCallStartFailed(SipyCallSession session)
        {
            RaiseLifecycleEvent(PlatformCallStartFailed, nameof(PlatformCallStartFailed), session);
        }

        /// <summary>
        /// Raises an event when a call ends.
        /// </summary>
        private void RaiseCallEnded(SipyCallSession session)
        {
            RaiseLifecycleEvent(CallEnded, nameof(CallEnded), session);
        }

        private void RaiseLifecycleEvent(
            EventHandler<SipyCallLifecycleEventArgs> handlers,
            string eventName,
            SipyCallSession session)
        {
            RaiseLifecycleEvent(handlers, eventName, CreateLifecycleEventArgs(session));
        }

        private void RaiseLifecycleEvent(
            EventHandler<SipyCallLifecycleEventArgs> handlers,
            string eventName,
            SipyCallLifecycleEventArgs args)
        {
            // A null delegate means no subscribers, so nothing is raised.
            if (handlers == null)
            {
                return;
            }

            // Each handler is called separately and synchronously, so one that throws is logged
            // with the reference call id and does not stop the others.
            foreach (var handler in handlers.GetInvocationList().OfType<EventHandler<SipyCallLifecycleEventArgs>>())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    LoggerExtensions.CallWarning(_logger, args.ReferenceCallId, ex,
                        "SIPY lifecycle handler failed for {EventName}", eventName);
                }
            }
        }

        private SipyCallLifecycleEventArgs CreateLifecycleEventArgs(SipyCallSession session)
        {
            // The preferred agent user is included only when the snapshot's position id equals the
            // effective target position's id; otherwise it is null.
            var targetPosition = ResolveEffectiveTargetPosition(session);
            var preferredAgentPosition = session.GetPreferredAgentPositionSnapshot();
            var preferredAgentUser = targetPosition != null
                && preferredAgentPosition?.Item1.Id == targetPosition.Id
                    ? preferredAgentPosition.Value.Item2
                    : null;
            return new SipyCallLifecycleEventArgs(
                session.SolleViaCallId,
                session.CallId,
                session.CaptureId,
                targetPosition?.Id,
                _connector?.Id,
                _connector?.Name,
                DateTime.UtcNow,
                session.EndReason,
                session.ConfirmedStateTime,
                session.CompletedStateTime,
                ResolveCdrAni(session) ?? session.OriginalAni,
                CustodyDirection(session),
                session.TransferredFromCallId,
                session.TransferredToCallId,
                preferredAgentUser)
            {
                LineType = ReadLineType(session, null)
            };
        }

        /// <summary>
        /// Gets the answered session whose participants match a correlation identifier (phone number).
        /// </summary>
        /// <param name="identifier">Correlation identifier (e.g., "+15555550100" or "sip:+15555550100@sip.example")</param>
        /// <returns>Matching answered session or null if not found</returns>
        public SipyCallSession GetSessionByIdentifier(string identifier)
        {
            // The input is normalized the same way as stored identifiers before comparison; input
            // that normalizes to null matches nothing.
            var normalized = NormalizePhoneNumber(identifier);
            if (normalized == null)
            {
                return null;
            }

            var candidateCount = 0;
            // Sessions are visited newest first, and the first answered match is returned. A newer
            // match that has not been answered is counted and skipped, so an older answered call
            // can still be returned.
            foreach (var session in _sessions.Values
                .OrderByDescending(s => s.CreatedAt))
            {
                lock (session.LifecycleLock)
                {
                    // Inactive sessions and those whose metadata provider is not ready are
                    // skipped. A session matches on its caller or call-taker identifier, on its
                    // original ANI when it has a park or transferred-park continuation, or, in PAI
                    // mode without call-context identity, on its supplementary PAI identifiers.
                    if (!IsActiveSession(session)
                        || !session.MetadataInitializationReady
                        || (!string.Equals(session.CallerIdentifier, normalized, StringComparison.Ordinal)
                         && !string.Equals(session.CallTakerIdentifier, normalized, StringComparison.Ordinal)
                         && ((session.ParkContinuation ?? session.TransferredParkContinuation) == null
                             || !string.Equals(
                                 NormalizePhoneNumber(session.OriginalAni),
                                 normalized,
                                 StringComparison.Ordinal))
                         && (_aniSource != "PAI"
                             || session.UseCallContextParticipantIdentity
                             || !session.SupplementaryPaiIdentifiers.ContainsKey(normalized))))
                    {
                        continue;
                    }

                    candidateCount++;
                    if (session.ConfirmedStateTime.HasValue)
                    {
                        return session;
                    }
                }
            }

            // Unanswered matches are only logged at debug level; the result is still null.
            if (candidateCount > 0)
            {
                _logger.Debug(
                    "SIPY correlation: {MatchCount} session(s) matched the identifier but none have been answered (no 200 OK) — not correlating",
                    candidateCount);
            }

            return null;
        }

        /// <summary>
        /// Gets session by platform physical position id.
        /// </summary>
        /// <param name="positionId">Position id.</param>
        /// <returns>Matching session or null when not found.</returns>
        public SipyCallSession GetSessionByPosition(long positionId)
        {
            var candidateCount = 0;
            // Same newest-first, answered-only rule as GetSessionByIdentifier, with a match on
            // either the call-taker or the caller position id.
            foreach (var session in _sessions.Values
                .OrderByDescending(s => s.CreatedAt))
            {
                lock (session.LifecycleLock)
                {
                    if (!IsActiveSession(session)
                        || !session.MetadataInitializationReady
                        || (session.CallTakerPosition?.Id != positionId
                            && session.CallerPosition?.Id != positionId))
                    {
                        continue;
                    }

                    candidateCount++;
                    if (session.ConfirmedStateTime.HasValue)
                    {
                        return session;
                    }
                }
            }

            if (candidateCount > 0)
            {
                _logger.Debug(
                    "SIPY correlation: {MatchCount} session(s) at position {PositionId} but none have been answered (no 200 OK) — not correlating",
                    candidateCount, positionId);
            }

            return null;
        }

        /// <summary>
        /// Sets the i3 correlation service for position resolution.
        /// </summary>
        /// <param name="service">The i3 correlation service</param>
        public void SetI3CorrelationService(I3CorrelationService service)
        {
            // Stores the service; EndSession and FinishEndingSessionAsync check for null before
            // using their correlation services.
            _i3CorrelationService = service;
        }

        public void SetXCallIdCorrelationService(XCallIdCorrelationService service)
        {
            _xCallIdCorrelationService = service;
        }

        /// <summary>
        /// Retrieves a SIPY call session by NENA Call ID for position correlation.
        /// </summary>
        public SipyCallSession GetSessionByNenaCallId(string nenaCallId)
        {
            // Returns the first match in dictionary enumeration order, ignoring case, without
            // checking whether the session is active, ready or answered.
            return _sessions.Values
                .FirstOrDefault(s => string.Equals(s.NenaCallId, nenaCallId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retrieves a SIPY call session by MelviDex recorded media id for transfer correlation.
        /// </summary>
        public SipyCallSession GetSessionByRecordedMediaId(string recordedMediaId)
        {
            if (string.IsNullOrEmpty(recordedMediaId))
            {
                return null;
            }

            // Blank ids return null; otherwise the first session in enumeration order whose id
            // matches ignoring case is returned.
            return _sessions.Values
                .FirstOrDefault(s => string.Equals(s.RecordedMediaId, recordedMediaId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retrieves a SIPY call session by raw i3 call identifier for transfer correlation.
        /// </summary>
        public SipyCallSession GetSessionByI3CallIdentifier(string i3CallIdentifier)
        {
            if (string.IsNullOrEmpty(i3CallIdentifier))
            {
                return null;
            }

            return _sessions.Values
                .FirstOrDefault(s => string.Equals(s.I3CallIdentifier, i3CallIdentifier, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retrieves a SIPY call session by XCallId for transfer correlation.
        /// Checks only the current session cache (no historical store fallback).
        /// </summary>
        public SipyCallSession GetSessionByXCallId(string xCallId)
        {
            if (string.IsNullOrEmpty(xCallId))
            {
                return null;
            }

            return _sessions.Values
                .FirstOrDefault(s => string.Equals(s.XCallId, xCallId, StringComparison.OrdinalIgnoreCase));
        }

        public void ApplyExternalPositionMatch(SipyCallSession session, string positionIdentifier, string source)
        {
            // Nothing changes when the identifier does not resolve to a position.
            var callTakerPosition = ResolveExternalPosition(positionIdentifier, source, session.CallId);
            if (callTakerPosition == null)
            {
                return;
            }

            // Direction-aware update: For outbound, the Position API resolves the caller (agent).
            // The stored field is CallTakerPosition but semantically holds the caller position in outbound.
            var isOutbound = session.SipRecDirection == SipRecCallDirection.Outbound;
            // Returns the position the session now attributes and whether this call changed it.
            var attribution = session.TryAttributeExternalPosition(callTakerPosition, positionIdentifier);
            var attributedPosition = attribution.Item1;
            var updated = attribution.Item2;

            // If the session already holds a different position, the newly matched one belongs to
            // an additional participant and is ignored.
            if (attributedPosition.Id != callTakerPosition.Id)
            {
                LoggerExtensions.CallDebug(_logger, session.CallId,
                    "[{Source}] Additional participant matched via {Identifier}; keeping existing {PositionRole} PositionId={ExistingPositionId}, ignoring joiner PositionId={JoinerPositionId}",
                    source,
                    positionIdentifier,
                    isOutbound ? "caller" : "call taker",
                    attributedPosition.Id,
                    callTakerPosition.Id);
                return;
            }

            if (updated)
            {
                LoggerExtensions.CallInformation(_logger, session.CallId,
                    "[{Source}] {PositionRole} position matched via {Identifier}: PositionId={PositionId}",
                    source,
                    isOutbound ? "Caller" : "CallTaker",
                    positionIdentifier,
                    callTakerPosition.Id);
            }

            // Before the call is answered, only the attribution is stored. Once answered, the
            // resolved position is announced and call initiation is retried, which may now pass
            // the position check in IsReadyToInitiate.
            if (session.ConfirmedStateTime.HasValue)
            {
                RaiseExternalPositionResolved(session, attributedPosition.Id);
                TryInitiateCall(session);
            }
        }
    }
}
