/*
 * Drives a call session through its states. InitiateCall marks it Starting, asks the AppConnect
 * server to start a realtime call through StartCallOnServer, then marks it Active, or ends it on
 * any failure. StartCallOnServer picks the From and To participants from the session's dialogs,
 * stores the server's call id on the session and connects its WebSocket. BeginEndCall only marks a
 * session Ending, while EndCall moves it to Ended, hands the per-call pcap writer to a delayed
 * background close and records telemetry. Initialize must run first, because the connector it
 * stores supplies the server token and the telemetry labels.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Serilog;
using SIPSorcery.SIP;
using SharpPcap.LibPcap;

namespace ObmeNo.Connectors.RealtimeAudio.Services
{
    /// <summary>
    /// Service responsible for managing the call lifecycle including call initiation, ringing, and termination
    /// </summary>
    public class CallLifecycleService
    {
        private readonly ILogger _logger;
        private readonly AppConnectService _appConnectService;
        private readonly TelemetryHelper _telemetryHelper;
        /// <summary>
        /// Called each time telemetry is recorded, so the active-call count reflects the sessions'
        /// states at that moment, not at construction.
        /// </summary>
        private readonly Func<System.Collections.Generic.IEnumerable<CallSession>> _getActiveCalls;

        /// <summary>
        /// Null until Initialize runs; while it is null, InitiateCall returns early and the
        /// telemetry methods record nothing.
        /// </summary>
        private ConnectorDto? _connector;

        public CallLifecycleService(
            ILogger logger,
            AppConnectService appConnectService,
            TelemetryHelper telemetryHelper,
            Func<System.Collections.Generic.IEnumerable<CallSession>> getActiveCalls)
        {
            _logger = logger.ForContext<CallLifecycleService>();
            _appConnectService = appConnectService;
            _telemetryHelper = telemetryHelper;
            _getActiveCalls = getActiveCalls;
        }

        /// <summary>
        /// Initializes the call lifecycle service with connector information
        /// </summary>
        /// <param name="connector">The connector configuration</param>
        public void Initialize(ConnectorDto connector)
        {
            // A null connector throws before the assignment, so any connector stored by an earlier
            // call stays in place.
            _connector = connector ?? throw new ArgumentNullException(nameof(connector));
            _logger.Information("Initialized CallLifecycleService for connector {ConnectorName}", connector.Name);
        }

        /// <summary>
        /// Initiates a call by connecting to the server and updating session state
        /// </summary>
        /// <param name="callSession">The call session to initiate</param>
        public async Task InitiateCall(CallSession callSession)
        {
            // Without a connector the session keeps its current state and nothing is sent to the
            // server.
            if (_connector == null)
            {
                _logger.Warning("CallLifecycleService not initialized");
                return;
            }

            callSession.State = CallSession.CallState.Starting;
            _logger.Information("CallId: {CallId} - Initiating call", callSession.CallId);
            
            try
            {
                // A false return such as no main dialog or a null server reply is handled as an
                // initiation error, the same as ServerInitError.
                var started = await StartCallOnServer(callSession);

                if (started && !callSession.ServerInitError)
                {
                    // BeginEndCall may have set Ending while the server call was being started; in
                    // that case the session is not promoted to Active and no start telemetry is
                    // recorded.
                    if (callSession.State == CallSession.CallState.Starting) // Set to active unless ending has been requested
                    {
                        callSession.State = CallSession.CallState.Active;
                        // Recorded after the state change, so the active count sent to telemetry
                        // includes this call: with two calls already Active, three is reported.
                        RecordCallStarted();
                        _logger.Information("CallId: {CallId} - Call successfully activated", callSession.CallId);
                    }
                    else
                    {
                        _logger.Warning("CallId: {CallId} - Tried to activate call in unexpected state {State}", 
                            callSession.CallId, callSession.State);
                    }
                }
                else
                {
                    await HandleCallInitiationError(callSession);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Reached when StartCallOnServer rethrows after flagging ServerInitError;
                // cancellation is not caught here and propagates without ending the call.
                _logger.Error(ex, "CallId: {CallId} - Failed to initiate call", callSession.CallId);
                await HandleCallInitiationError(callSession);
            }
        }

        /// <summary>
        /// Starts the call on the server
        /// </summary>
        /// <param name="callSession">The call session to start</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> StartCallOnServer(CallSession callSession)
        {
            try
            {
                // The main dialog is the one whose SIP Call-ID equals the session's own call id; a
                // session without such a dialog cannot be started.
                var mainDialog = callSession.GetDialogByCallId(callSession.CallId);
                if (mainDialog == null)
                {
                    _logger.Warning("CallId: {CallId} - No main dialog found", callSession.CallId);
                    return false;
                }

                var participantInfo = DetermineCallParticipants(callSession, mainDialog);
                // DetermineCallParticipants only logs a missing participant, so an incomplete pair
                // is rejected here.
                if (participantInfo.FromParticipant == null || participantInfo.ToParticipant == null)
                {
                    _logger.Warning("CallId: {CallId} - Could not determine call participants", callSession.CallId);
                    return false;
                }

                _logger.Information("CallId: {CallId} - Starting call on server: From:{FromId}, To:{ToId}", 
                    callSession.CallId, participantInfo.FromParticipant.Id, participantInfo.ToParticipant.Id);

                var startCallRequest = new StartRealtimeCall
                {
                    From = participantInfo.FromParticipant.SIPUri,
                    To = participantInfo.ToParticipant.SIPUri,
                    StartTime = callSession.StartTime,
                    ReferenceCallId = callSession.CallId,
                    Participants = callSession.GetParticipants(),
                    Dialogs = callSession.GetDialogs()
                };

                // The token comes from Initialize; the request carries every participant and
                // dialog of the session, not only the two chosen as From and To.
                var realtimeCall = await _appConnectService.StartCallAsync(_connector!.Token, startCallRequest);
                if (realtimeCall == null)
                {
                    _logger.Error("CallId: {CallId} - Server returned null when starting call", callSession.CallId);
                    return false;
                }
                
                // Stored before the WebSocket connects, so if ConnectWebSocket throws, the session
                // still holds the server's call id.
                callSession.AssistCallId = realtimeCall.Id;
                
                await callSession.WebSocketHandler.ConnectWebSocket();
                
                _logger.Information("CallId: {CallId} - Successfully started on server with AssistCallId: {AssistCallId}", 
                    callSession.CallId, callSession.AssistCallId);
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CallId: {CallId} - Error starting call on server", callSession.CallId);
                // Any failure in this method sets the flag, and the exception is rethrown so that
                // InitiateCall's catch ends the call.
                callSession.ServerInitError = true;
                throw;
            }
        }

        /// <summary>
        /// Handles call ringing state
        /// </summary>
        /// <param name="callSession">The call session that is ringing</param>
        public void HandleCallRing(CallSession callSession)
        {
            // Ringing changes no session state; only a debug entry is written.
            _logger.Debug("CallId: {CallId} - Call is ringing", callSession.CallId);
        }

        /// <summary>
        /// Begins the call end process by marking it for cleanup
        /// </summary>
        /// <param name="callId">The call ID to end</param>
        /// <param name="callSession">The call session to end</param>
        public void BeginEndCall(string callId, CallSession callSession)
        {
            _logger.Debug("CallId: {CallId} - Received end call request - marking for cleanup", callId);
            // Only the state changes here and no resources are released; the cleanup pass in
            // CallCleanupService selects Ending sessions after five seconds without activity
            // instead of the usual thirty.
            callSession.State = CallSession.CallState.Ending;
        }

        /// <summary>
        /// Ends a call with proper cleanup and notification
        /// </summary>
        /// <param name="callSession">The call session to end</param>
        /// <param name="hasLock">Whether the call has a lock (for cleanup scenarios)</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> EndCall(CallSession callSession, bool hasLock = false)
        {
            try
            {
                _logger.Debug("CallId: {CallId} - Ending call", callSession.CallId);

                // Sessions already Ending keep that state; any other state, including Ended as set
                // by HandleCallInitiationError, becomes Ending before teardown.
                if (callSession.State != CallSession.CallState.Ending)
                {
                    callSession.State = CallSession.CallState.Ending;
                }

                // Returns once the writer is detached; the actual close runs later in the
                // background, so a failure there never reaches this method's catch.
                await DisposePcapWriter(callSession);
                callSession.State = CallSession.CallState.Ended;

                // Recorded after the state becomes Ended, so this call is left out of the active
                // total: with three calls Active before, two are reported.
                RecordCallEnded();
                _logger.Information("CallId: {CallId} - Successfully ended call", callSession.CallId);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures are reported through the false return rather than an exception;
                // cancellation still propagates.
                _logger.Error(ex, "CallId: {CallId} - Error during call end", callSession.CallId);
                return false;
            }
        }

        /// <summary>
        /// Handles call initiation errors
        /// </summary>
        /// <param name="callSession">The call session that had an error</param>
        private async Task HandleCallInitiationError(CallSession callSession)
        {
            // The state becomes Ended here, then EndCall sets it to Ending and back to Ended after
            // releasing the pcap writer and recording end telemetry.
            callSession.State = CallSession.CallState.Ended;
            _logger.Error("CallId: {CallId} - Call initiation failed, ending call", callSession.CallId);
            await EndCall(callSession, true);
        }

        /// <summary>
        /// Represents call participant information for server communication
        /// </summary>
        private class CallParticipantInfo
        {
            public Participant? FromParticipant { get; set; }
            public Participant? ToParticipant { get; set; }
        }

        /// <summary>
        /// Determines the correct participants for server communication with comprehensive debugging
        /// </summary>
        /// <param name="callSession">The call session</param>
        /// <param name="mainDialog">The main dialog</param>
        /// <returns>Participant information for server communication</returns>
        private CallParticipantInfo DetermineCallParticipants(CallSession callSession, Dialog mainDialog)
        {
            // Either participant can stay null when a dialog refers to an id the session does not
            // resolve; the result is returned regardless and the caller decides.
            Participant? fromParticipant;
            Participant? toParticipant;
            var dialogs = callSession.GetDialogs();
            
            // Comprehensive debugging
            _logger.Information("CallId: {CallId} - Analyzing {DialogCount} dialog(s) for participant determination:", 
                callSession.CallId, dialogs.Count);
            
            foreach (var dialog in dialogs)
            {
                _logger.Information("  Dialog {DialogId}: CallId={DialogCallId}, From={FromId} -> To={ToId}, Active={IsActive}",
                    dialog.Id, dialog.CallId, dialog.FromParticipantId, dialog.ToParticipantId, dialog.IsActive);
            }
            
            var allParticipants = callSession.GetParticipants();
            _logger.Information("CallId: {CallId} - Available participants:", callSession.CallId);
            foreach (var participant in allParticipants)
            {
                _logger.Information("  Participant {ParticipantId}: Role={Role}, SIPUri={SIPUri}",
                    participant.Id, participant.Role, participant.SIPUri);
            }
            
            // Determine call scenario
            if (dialogs.Count == 1)
            {
                // Simple call: use main dialog as before
                fromParticipant = callSession.GetParticipant(mainDialog.FromParticipantId);
                toParticipant = callSession.GetParticipant(mainDialog.ToParticipantId);
                
                _logger.Debug("CallId: {CallId} - Simple call scenario: From={FromRole}, To={ToRole}", 
                    callSession.CallId, fromParticipant?.Role, toParticipant?.Role);
            }
            else
            {
                // B2BUA/PSTN scenario: need to find the correct external participants
                // Pattern: Dialog from External -> EndUser, Dialog from EndUser -> External
                var externalDialog = dialogs.FirstOrDefault(d => d.CallId == callSession.CallId);
                // With several dialogs, the first dialog carrying the session's Call-ID is taken
                // as the external leg and the first with any other Call-ID as the internal leg;
                // further dialogs are ignored.
                var internalDialog = dialogs.FirstOrDefault(d => d.CallId != callSession.CallId);
                
                // If every dialog shares the session's Call-ID, or none does, one leg is missing
                // and the main dialog's own endpoints are used, as in the single-dialog case.
                if (externalDialog == null || internalDialog == null)
                {
                    _logger.Warning("CallId: {CallId} - Could not identify external/internal dialogs in B2BUA scenario. Dialog count: {Count}", 
                        callSession.CallId, dialogs.Count);
                    
                    // Fallback: try to use main dialog participants
                    fromParticipant = callSession.GetParticipant(mainDialog.FromParticipantId);
                    toParticipant = callSession.GetParticipant(mainDialog.ToParticipantId);
                }
                else
                {
                    // B2BUA scenario: External caller -> External target
                    fromParticipant = callSession.GetParticipant(externalDialog.FromParticipantId);
                    // From comes from the external leg and To from the internal leg. For dialogs A
                    // (Call-ID X, P1 to P2) and B (Call-ID Y, P2 to P3) in session X, the server
                    // gets From P1 and To P3, skipping the middle hop P2.
                    toParticipant = callSession.GetParticipant(internalDialog.ToParticipantId);
                    
                    _logger.Information("CallId: {CallId} - B2BUA call scenario resolved:", callSession.CallId);
                    _logger.Information("  External Dialog {ExternalDialogId}: {ExternalFrom} -> {ExternalTo}", 
                        externalDialog.Id, externalDialog.FromParticipantId, externalDialog.ToParticipantId);
                    _logger.Information("  Internal Dialog {InternalDialogId}: {InternalFrom} -> {InternalTo}", 
                        internalDialog.Id, internalDialog.FromParticipantId, internalDialog.ToParticipantId);
                    _logger.Information("  Cloud will receive: From={FromRole} ({FromSip}), To={ToRole} ({ToSip})",
                        fromParticipant?.Role, fromParticipant?.SIPUri, 
                        toParticipant?.Role, toParticipant?.SIPUri);
                }
            }
            
            if (fromParticipant == null)
            {
                _logger.Warning("CallId: {CallId} - FromParticipant could not be determined", callSession.CallId);
            }
            
            if (toParticipant == null)
            {
                _logger.Warning("CallId: {CallId} - ToParticipant could not be determined", callSession.CallId);
            }

            return new CallParticipantInfo { FromParticipant = fromParticipant, ToParticipant = toParticipant };
        }
        
        /// <summary>
        /// Disposes the per-call pcap writer if it exists
        /// </summary>
        /// <param name="callSession">The call session</param>
        private async Task DisposePcapWriter(CallSession callSession)
        {
            if (callSession.PcapWriter != null)
            {
                var pcapWriter = callSession.PcapWriter;
                // Detached before the close is scheduled, so a second EndCall on the same session
                // finds no writer and does not close it again.
                callSession.PcapWriter = null;
                
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // EndCall does not wait for this task; the writer is closed three seconds
                        // later on the thread pool, and errors are only logged.
                        await Task.Delay(TimeSpan.FromSeconds(3));
                        _logger.Information("CallId: {CallId} - Closing per-call pcap capture", callSession.CallId);
                        pcapWriter.Close();
                        pcapWriter.Dispose();
                        _logger.Information("CallId: {CallId} - Closed per-call pcap capture", callSession.CallId);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "CallId: {CallId} - Error while closing pcap capture", callSession.CallId);
                    }
                });
            }
        }

        /// <summary>
        /// Records call started telemetry
        /// </summary>
        private void RecordCallStarted()
        {
            // Skipped without a connector, whose name, type, version and tenant label every
            // metric.
            if (_connector != null)
            {
                var currentActiveCalls = _getActiveCalls().Count(x => x.State == CallSession.CallState.Active);
                _telemetryHelper.RecordCallStarted(_connector.Name, _connector.Type, _connector.Version, _connector.TenantName, currentActiveCalls);
            }
        }

        /// <summary>
        /// Records call ended telemetry
        /// </summary>
        private void RecordCallEnded()
        {
            if (_connector != null)
            {
                var currentActiveCalls = _getActiveCalls().Count(x => x.State == CallSession.CallState.Active);
                _telemetryHelper.RecordCallEnded(_connector.Name, _connector.Type, _connector.Version, _connector.TenantName, currentActiveCalls);
            }
        }
    }
}
