using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SIP.Transfer;
using ObmeNo.Models;
using ObmeNo.Models.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SolleVia.Sipy.Runtime.Metadata;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services
{
    /// <summary>
    /// Interface for SessionBridge operations used by SipyConnectorHandler.
    /// Enables unit testing and loose coupling between the handler and bridge.
    /// </summary>
    public interface IAssistSessionBridge : IDisposable
    {
        /// <summary>
        /// Raised when a new backend GUID is generated for a call (initial or transfer).
        /// Contains the SipyCallSession for registration with WebSocketHandler.
        /// </summary>
        event EventHandler<SipyCallLifecycleEventArgs>? BackendCallCreated;
        /// <summary>
        /// Raised when a call ends and cleanup should occur.
        /// </summary>
        event EventHandler<SipyCallLifecycleEventArgs>? CallEnded;


        /// <summary>
        /// Initializes the session bridge with connector configuration.
        /// </summary>
        void Initialize(ObmeNo.Models.AppConnect.ConnectorDto connector);

        /// <summary>
        /// Gets or creates a session for a specific capture.
        /// </summary>
        SipyCallSession GetOrCreateSession(string captureId, SolleVia.Sipy.Core.SIP.SIPCall sipCall, string callId, SolleVia.Sipy.Core.SIP.SIPDialog? dialogHint = null, DateTime? packetTimestamp = null);

        /// <summary>
        /// Gets an existing session.
        /// </summary>
        SipyCallSession? GetSession(string captureId);

        /// <summary>
        /// Ensures WebSocket is started for a session.
        /// </summary>
        Task EnsureWebSocketStartedAsync(SipyCallSession session, CancellationToken ct = default);

        /// <summary>
        /// Forces termination of a session.
        /// </summary>
        Task ForceEndSessionAsync(string captureId, string reason);

        /// <summary>
        /// Called when a SIP call completes.
        /// </summary>
        void NotifySipCallCompleted(string captureId);

        /// <summary>
        /// Called when the capture ends.
        /// </summary>
        void NotifyCaptureComplete();

        /// <summary>
        /// Gets a session by phone number or extension identifier.
        /// </summary>
        SipyCallSession? GetSessionByIdentifier(string identifier);

        /// <summary>
        /// Gets a session by position ID.
        /// </summary>
        SipyCallSession? GetSessionByPosition(long positionId);

        /// <summary>
        /// Gets all active sessions.
        /// </summary>
        IEnumerable<SipyCallSession> GetActiveSessions();

        /// <summary>
        /// Records a dialog state change.
        /// </summary>
        void RecordDialogState(
            string captureId,
            DateTime stateTime,
            bool isEarly = false,
            bool isRinging = false,
            bool isConfirmed = false,
            bool isCompleted = false,
            DialogState? terminatedFromState = null,
            DialogState? finalDialogState = null);

        /// <summary>
        /// Attempts to initiate a call (send INVITE to backend).
        /// </summary>
        void TryInitiateCall(SipyCallSession session);

        /// <summary>
        /// Writes the radio upload sidecar next to the session's recorded WAV and uploads it.
        /// </summary>
        Task OnSidecarAppendingAsync(SipyCallSession session);

        /// <summary>
        /// Handles a SIP transfer according to matrix rules.
        /// </summary>
        Task HandleTransferAsync(
            string captureId,
            SolleVia.Sipy.Core.SIP.SIPCall newCall,
            TransferResult result);

        /// <summary>
        /// Registers or re-registers a session with the backend.
        /// </summary>
        Task RegisterCallWithBackendAsync(SipyCallSession session);




        /// <summary>
        /// Sets the I3 correlation service for scenario-based correlation.
        /// </summary>
        void SetI3CorrelationService(I3CorrelationService service);

        /// <summary>
        /// Sets the X-Call ID correlation service for NENA-based correlation.
        /// </summary>
        void SetXCallIdCorrelationService(XCallIdCorrelationService service);

        /// <summary>
        /// Gets a session by NENA call ID.
        /// </summary>
        SipyCallSession? GetSessionByNenaCallId(string nenaCallId);

        /// <summary>
        /// Gets a session by recorded media ID.
        /// </summary>
        SipyCallSession? GetSessionByRecordedMediaId(string recordedMediaId);

        /// <summary>
        /// Gets a session by I3 call identifier.
        /// </summary>
        SipyCallSession? GetSessionByI3CallIdentifier(string i3CallIdentifier);

        /// <summary>
        /// Gets a session by X-Call ID.
        /// </summary>
        SipyCallSession? GetSessionByXCallId(string xCallId);

        /// <summary>
        /// Applies I3 answer data to a session.
        /// </summary>
        void ApplyI3AnswerData(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Applies I3 transfer metadata to a session.
        /// </summary>
        void ApplyI3TransferMetadata(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Applies I3 start call data to a session.
        /// </summary>
        void ApplyI3StartCallData(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Applies I3 end call data to a session.
        /// </summary>
        void ApplyI3EndCallData(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Applies I3 route data to a session.
        /// </summary>
        void ApplyI3RouteData(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Applies I3 end media data to a session.
        /// </summary>
        void ApplyI3EndMediaData(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Applies I3 CDR data to a session.
        /// </summary>
        void ApplyI3CdrData(SipyCallSession session, I3LogEvent evt);

        /// <summary>
        /// Gets or creates a session from a protocol-neutral call context.
        /// </summary>
        public SipyCallSession GetOrCreateSession(SipyCallContext callContext, DateTime? eventTimestamp = null)
        {
            // This is a default interface member, so implementers that never override it throw
            // here. Callers holding only IAssistSessionBridge must be ready for
            // NotSupportedException, or check the concrete type first, before passing a
            // protocol-neutral context.
            throw new NotSupportedException("This session bridge does not support protocol-neutral call contexts.");
        }

        /// <summary>
        /// Updates a session from a protocol-neutral call context.
        /// </summary>
        public SipyCallSession UpdateSession(SipyCallContext callContext)
        {
            // Like the context-based GetOrCreateSession default, this throws unless the
            // implementing bridge overrides it. There is no silent fallback to the SIP-based path,
            // so a bridge that only handles SIP calls fails loudly instead of producing a
            // half-built session.
            throw new NotSupportedException("This session bridge does not support protocol-neutral call contexts.");
        }

        /// <summary>
        /// Updates session metadata without initiating a call.
        /// </summary>
        public SipyCallSession UpdateSessionMetadata(SipyCallContext callContext)
        {
            // Kept separate from UpdateSession because this path must never initiate a call. Its
            // default throws, so a bridge that cannot promise metadata-only updates refuses them
            // rather than risk starting a call.
            throw new NotSupportedException("This session bridge does not support non-initiating metadata updates.");
        }

        /// <summary>
        /// Gets the number of active sessions.
        /// </summary>
        public int ActiveCallCount => GetActiveSessions().Count();

        /// <summary>
        /// Applies an externally resolved position to a session.
        /// </summary>
        public void ApplyExternalPositionMatch(SipyCallSession session, string positionIdentifier, string source)
        {
            // Throws by default, unlike ResolveExternalPosition below, which returns null. Callers
            // can resolve safely on any bridge, but applying a match needs an implementation that
            // overrides this.
            throw new NotSupportedException("This session bridge does not support external position matching.");
        }

        /// <summary>
        /// Resolves an external position identifier to a position.
        /// </summary>
        public ObmeNo.Models.Realtime.Position? ResolveExternalPosition(string positionIdentifier, string source, string? callId = null)
        {
            // The default resolver returns null, the same result as an identifier that matches no
            // position. Callers cannot tell "not supported" from "not found", so both must be
            // handled as no match.
            return null;
        }

        /// <summary>
        /// Applies an Axon-provided ANI to a session.
        /// </summary>
        public void ApplyAxonAni(SipyCallSession session, string ani)
        {
            // Throws by default, so passing an Axon ANI to a bridge that does not override this
            // raises NotSupportedException rather than ignoring the value.
            throw new NotSupportedException("This session bridge does not support Axon ANI.");
        }
    }
}
