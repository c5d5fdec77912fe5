/*
 * Acts as a SIPREC recording server. It listens for SIP over UDP and TCP on IPv4 and IPv6, and
 * answers recording INVITEs with a receive-only SDP. The RTP it then receives is turned into
 * packets for the matching call's audio processor and, optionally, written to per-stream WAV
 * files. Start must run first, because it creates the transport, the RTP port pool and the hook
 * that routes INVITE, BYE and ACK to their handlers. SIPREC sessions sit in a Call-ID keyed
 * dictionary shared by the request handlers, the RTP callback and the timeout sweep, while the
 * CallManager holds the parallel CallSession with its participants and main dialog. Ports handed
 * out during an INVITE are returned whenever a session is closed by BYE, by timeout or by Stop.
 */
using ObmeNo.Connectors.RealtimeAudio;
using ObmeNo.Connectors.SIPREC.Sessions;
using ObmeNo.Models.Realtime;
using NAudio.Codecs;
using Serilog;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static ObmeNo.Models.Realtime.CallSession;

namespace ObmeNo.Connectors.SIPREC
{
    /// <summary>
    /// Main class for handling SIPREC recording functionality
    /// </summary>
    public class SIPRECHandler : IDisposable
    {
        /// <summary>
        /// Used in two ways: to detect a session type from an INVITE body, and to create a session
        /// of a named type.
        /// </summary>
        private SessionFactory _sirecSessionFactory;
        private CallManager _callManager;
        /// <summary>
        /// Called once per initial INVITE to produce a fresh CallSession, which is then registered
        /// with the CallManager under the SIP Call-ID.
        /// </summary>
        private Func<CallSession> _callSessionFactory;
        private readonly ILogger _logger;
        private SIPTransport _sipTransport;
        private SIPUserAgent _userAgent;
        /// <summary>
        /// Keyed by the session's Call-ID. Entries are added on an initial INVITE. They are removed
        /// by BYE, or by TryCloseTimedOutSessions once closed. The SIP request callbacks, the RTP
        /// callback and the sweep all read it, which is why a concurrent dictionary is used.
        /// </summary>
        private readonly ConcurrentDictionary<string, SIPRECSession> _activeSessions;
        private PortManager _portManager;
        private int _sipListenPort = 0;
        /// <summary>
        /// Loopback serves as the marker for "no external address configured": SDP building then
        /// falls back to the address the INVITE arrived on. The same value is used as the local
        /// side of RTP endpoints reported to the audio processor.
        /// </summary>
        private IPAddress _sipExternalIP = IPAddress.Loopback; // Set during Start
        /// <summary>
        /// When null or whitespace, no WAV file is started for any stream and no payload is
        /// written.
        /// </summary>
        private string _outputDirectory; // Directory for output WAV files
        private bool _isRunning = false;
        /// <summary>
        /// Read only by TryCloseTimedOutSessions: a session whose CallSession still exists is
        /// closed once its newest RTP packet is older than this span.
        /// </summary>
        private readonly TimeSpan _sessionLastCommTimeoutToClose = TimeSpan.FromMinutes(5); // Default timeout for closing sessions
        private PacketDotNet.LinkLayers DefaultLinkLayer = PacketDotNet.LinkLayers.Ethernet;
        /// <summary>
        /// Either "detect" (compared case-insensitively) or a type name the session factory knows.
        /// Any unknown name also falls back to detection from the INVITE body.
        /// </summary>
        private string _srcType = "detect"; // Default source type for session creation
        public SIPRECHandler(ILogger logger, 
            SessionFactory sessionFactory,
            CallManager callManager, 
            Func<CallSession> callSessionFactory)
        {
            _sirecSessionFactory = sessionFactory;
            _callManager = callManager;
            _callSessionFactory = callSessionFactory;
            // The logger is tagged with this class as its source context, so every entry written
            // here can be filtered by handler.
            _logger = logger.ForContext<SIPRECHandler>() ?? throw new ArgumentNullException(nameof(logger));
            _activeSessions = new ConcurrentDictionary<string, SIPRECSession>();
        }

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Sets up ports, addresses and the output directory before the request hook is attached.
        /// Handlers can fire as soon as the hook exists, and the fields they read must already hold
        /// their final values by then.
        /// </summary>
        public void Start(int sipPort, int rtpPortsStart, int rtpPortsEnd, string externalIP, 
            string directory, string srcType)
        {
            _sipListenPort =  sipPort;

            // The range must be positive and strictly increasing. For example, 10000-10100 is
            // accepted, while 20000-20000 or 0-100 is rejected. On rejection only a fatal log
            // entry is written and no PortManager is created.
            if (rtpPortsStart < rtpPortsEnd && rtpPortsStart > 0 && rtpPortsEnd > 0)
            {
                _portManager = new PortManager(rtpPortsStart, rtpPortsEnd);
            }
            else
            {
                _logger.Fatal("RTP Port Range not supported {start}-{end}", rtpPortsStart, rtpPortsEnd);
            }
            // Only a parseable address replaces the Loopback default. An empty or malformed value
            // leaves Loopback in place, which later selects the local endpoint address for SDP.
            if (!string.IsNullOrWhiteSpace(externalIP) && IPAddress.TryParse(externalIP, out var extIP))
            {
                _sipExternalIP = extIP;
            }
            _outputDirectory = directory;
            _srcType = srcType;

            // Create SIP channels
            var IPv4SIPListenEndpoint = new IPEndPoint(IPAddress.Any, _sipListenPort);
            // Both wildcard endpoints share the one SIP port, so the four channels below cover UDP
            // and TCP on every local IPv4 and IPv6 address.
            var IPv6SIPListenEndpoint = new IPEndPoint(IPAddress.IPv6Any, _sipListenPort);

            _sipTransport = new SIPTransport();
            _sipTransport.AddSIPChannel(new SIPUDPChannel(IPv4SIPListenEndpoint,false));
            _sipTransport.AddSIPChannel(new SIPTCPChannel(IPv4SIPListenEndpoint, false));
            _sipTransport.AddSIPChannel(new SIPUDPChannel(IPv6SIPListenEndpoint, false));
            _sipTransport.AddSIPChannel(new SIPTCPChannel(IPv6SIPListenEndpoint, false));

            // From this point every incoming SIP request, whatever its method, is delivered to
            // OnSIPRequest.
            _sipTransport.SIPTransportRequestReceived += OnSIPRequest;

            // Built on the same transport as the handlers; within this class it is only created
            // here and disposed in Dispose.
            _userAgent = new SIPUserAgent(_sipTransport, null, isServer: false, null);

            _logger.Information("SRS listening on {endpointipv4} and {endpointipv6}", IPv4SIPListenEndpoint, IPv6SIPListenEndpoint);
            _isRunning = true;
        }

        /// <summary>
        /// The transport is shut down before sessions are closed, so no new request can arrive
        /// while teardown runs. Each session is closed and its ports go back to the pool. The
        /// dictionary entries remain until a later TryCloseTimedOutSessions pass removes the ones
        /// marked closed.
        /// </summary>
        public void Stop(string reason)
        {
            _isRunning = false;
            _sipTransport?.Shutdown();
            foreach (var session in _activeSessions)
            {
                CloseSessionReleasePorts(session.Value, "SIPRECHandler Stopped.");
            }
        }

        /// <summary>
        /// Meant to be called periodically. Returns true when this pass closed at least one session
        /// or removed one that was already closed. closedCallIds then holds each affected Call-ID
        /// once.
        /// </summary>
        public bool TryCloseTimedOutSessions(out List<string> closedCallIds)
        {
            var sessionsClosed = false;
            // The loop below works on a ToList snapshot of open sessions, so closing them cannot
            // disturb the enumeration of the live dictionary.
            closedCallIds = new List<string>();
            
            // Check active sessions for timeouts
            foreach (var session in _activeSessions.Select(s => s.Value).Where(s => !s.isClosed).ToList())
            {
                // A session whose CallSession is missing skips both keep-alive checks below and is
                // closed, whatever its RTP history.
                var callSessionExists = _callManager.TryGetCall(session.CallId, out var callSession) 
                    && callSession != null;

                // The fold yields null when the session has no streams. It yields
                // DateTime.MinValue when streams exist but none has received RTP. Otherwise it
                // yields the latest LastCommunication; for example, streams last heard at 10:00
                // and 10:03 give 10:03.
                DateTime? lastSeen = session.RTPMediaStreams.
                    Aggregate<RTPMediaStream, DateTime?>(null, (current, stream) => (stream.LastCommunication ?? DateTime.MinValue) > (current ?? DateTime.MinValue) ? stream.LastCommunication : current ?? DateTime.MinValue);
                
                // With a live CallSession, a session that has never received RTP is kept
                // indefinitely and never times out here.
                if (callSessionExists && lastSeen.GetValueOrDefault(DateTime.MinValue) <= DateTime.MinValue) 
                { // no RTP data so nothing to timeout
                    continue; 
                }
                else if(callSessionExists)
                {
                    // lastSeen is non-null at this point because the branch above already skipped
                    // the null case. Example: last packet at 10:03 and now 10:07 gives 4 minutes,
                    // which is within 5, so the session is kept. At 10:09 it is 6 minutes and the
                    // session is closed.
                    if (DateTime.UtcNow.Subtract(lastSeen.Value) <= _sessionLastCommTimeoutToClose)
                    {// session is active and callSession is present, not timed out yet                       
                        continue; 
                    }
                }
                // The log shows DateTime.MinValue when the session was closed without ever
                // receiving RTP.
                _logger.Information("Closing out CallId {callid}, last comm: {lastComm}", session.CallId, lastSeen ?? DateTime.MinValue);
                CloseSessionReleasePorts(session, "Session timeout reached.");
                sessionsClosed = true;
                closedCallIds.Add(session.CallId);
            }

            // This second pass removes every session marked closed: those closed just above, those
            // closed by Stop, and any closed elsewhere. It is the only place in this class,
            // besides BYE, that drops dictionary entries.
            var deadSessions = _activeSessions.Where(s => s.Value.isClosed).ToList();
            foreach (var closedSession in deadSessions)
            {
                if(!closedCallIds.Contains(closedSession.Value.CallId))
                {
                    closedCallIds.Add(closedSession.Value.CallId);
                }
                
                // The KeyValuePair overload removes the entry only if the same session object is
                // still stored under the key. A session that has since replaced it under that
                // Call-ID stays in place.
                if(!_activeSessions.TryRemove(closedSession))
                {
                    _logger.Warning("Unable to remove CallId {callId} from active sessions", closedSession.Key);
                }
            }
            // sessionsClosed is only set when a Call-ID is also added to the list, so the result
            // is true exactly when closedCallIds is non-empty.
            return sessionsClosed || closedCallIds.Count > 0;
        }

        #region Request Handlers

        /// <summary>
        /// Dispatches each request by its SIP method. Exceptions from the INVITE and ACK paths,
        /// including format errors thrown by ExtractCodecName, are caught here and answered with
        /// 500. HandleSIPRECBye returns void and catches its own errors, so its failures never
        /// reach this catch.
        /// </summary>
        private async Task OnSIPRequest(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            try
            {
                _logger.Debug($"OnSIPRequest {sipRequest.Method} received from {remoteEndPoint} to {localEndPoint}, Call-ID: {sipRequest.Header.CallId}");
                
                // Handle different SIP methods
                if (sipRequest.Method == SIPMethodsEnum.INVITE)
                {
                    await HandleSIPRECInvite(localEndPoint, remoteEndPoint, sipRequest);
                }
                else if (sipRequest.Method == SIPMethodsEnum.BYE)
                {
                    HandleSIPRECBye(localEndPoint, remoteEndPoint, sipRequest);
                }
                else if (sipRequest.Method == SIPMethodsEnum.ACK)
                {
                    await HandleSIPRECAck(localEndPoint, remoteEndPoint, sipRequest);
                }
                else
                {
                    // Any method other than INVITE, BYE or ACK, such as OPTIONS or CANCEL, is
                    // answered with 405.
                    _logger.Warning($"Unsupported SIP request method {sipRequest.Method}.");
                    
                    // Send a 405 Method Not Allowed for unsupported methods
                    var response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.MethodNotAllowed, null);
                    await _sipTransport.SendResponseAsync(response);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error handling SIP request: {ex}");

                // Send a 500 Server Error for exceptions
                var response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError, null);
                await _sipTransport.SendResponseAsync(response);
            }
        }

        private async Task HandleSIPRECInvite(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            // The Contact and Require checks that follow only log warnings, and a request failing
            // them is still processed. Require is inspected only when the header is present, so an
            // INVITE without it produces no warning.
            _logger.Information($"NEW SIPREC SESSION=>From: {remoteEndPoint},Call-ID: {sipRequest.Header.CallId},From: {sipRequest.Header.From},To: {sipRequest.Header.To}");
            
            // Log additional SIPREC specific headers
            if (!sipRequest.Header.Contact.Any(c => c.RawHeader.Contains("+sip.src"))) {
                _logger.Warning("INVITE missing Contact with +sip.src");
            }
            if (sipRequest.Header.Require != null && !sipRequest.Header.Require.Contains("siprec")) {
                _logger.Warning("INVITE missing Require:siprec");
            }
            
            // Initialize SIPREC session
            string callId = sipRequest.Header.CallId;

            SIPRECSession session = null;

            // An INVITE counts as a re-INVITE only when its Call-ID is already active and the
            // existing session accepts the update. Everything else, including an update the
            // existing session rejects, goes through the initial-INVITE path.
            bool isReINVITE = false;
            // Check if our session is already established
            if (_activeSessions.TryGetValue(callId, out var existingSession))
            {
                _logger.Information("SIPREC INVITE received for existing Call-ID: {callId}", callId);
                if (existingSession.TryUpdateFromReInvite(localEndPoint, remoteEndPoint, sipRequest, _sipExternalIP))
                {
                    _logger.Information("SIPREC session updated from re-INVITE for Call-ID: {callId}", callId);
                    isReINVITE =  true;
                    session = existingSession;
                }
            }

            if(isReINVITE)
            {
                await HandleSIPRECReInvite(localEndPoint, remoteEndPoint, sipRequest, session);
                return;
            }
            else
            {
                await HandleSIPRECInitialInvite(localEndPoint, remoteEndPoint, sipRequest);
                return;
            }
        }

        #region INVITE Related Method
        /// <summary>
        /// handles a new call when INVITE packet received
        /// </summary>
        /// <param name="localEndPoint">Local Endpoint</param>
        /// <param name="remoteEndPoint">Remote Endpoint</param>
        /// <param name="sipRequest">SIPRequest Packet</param>
        /// <returns></returns>
        private async Task HandleSIPRECInitialInvite(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            // The order of steps matters. The session is chosen, initialized and registered first.
            // Then ports and RTP channels are set up, and the CallSession and dialog are created.
            // Then 200 OK is sent, and only after that may the call be initiated. Each failure
            // answers the INVITE with 500 and stops.
            SIPRECSession session;
            var header = sipRequest.Header;
            var callId = header.CallId;

            bool isValidSessionType = _sirecSessionFactory.IsKnownSessionType(_srcType);
            bool isDetectSession = _srcType.Equals("detect", StringComparison.OrdinalIgnoreCase);

            SIPResponse response;

            // Examples: with _srcType "detect" the type comes from the body and an information
            // entry is logged. With an unknown name such as "abc" the type is still detected, with
            // a warning. With a known name the session is created directly and the body is not
            // inspected for its type.
            if (!isValidSessionType || isDetectSession)
            {
                // let the session(s) discover themselves
                string sessionType = _sirecSessionFactory.DetectSession(sipRequest.Body);
                session = _sirecSessionFactory.CreateSession(sessionType);
                if (!isDetectSession && !isValidSessionType)
                {
                    _logger.Warning($"Unknown session type {_srcType}, detected session type {sessionType}");
                }
                else if (isDetectSession)
                {
                    _logger.Information($"Detected session type {sessionType}");
                }
            }
            else
            {
                // Use the configured session type
                session = _sirecSessionFactory.CreateSession(_srcType);
            }

            // Initialize receives the external address as well as both endpoints. A false result
            // rejects the INVITE before the session is registered or any port is allocated.
            if (!session.Initialize(localEndPoint, remoteEndPoint, sipRequest, _sipExternalIP))
            {
                _logger.Error("Failed to initialize SIPREC session for Call-ID: {callId}, From: {from}, To: {to}", callId, header.From, header.To);
                response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError, "Failed to create SIPREC session");
                await _sipTransport.SendResponseAsync(response);
                return;
            }
            // Set up packet handling for the session
            session.OnRtpPacketReceived += OnRtpPacketReceived;
            // When the session raises OnUnsubscribeEvents, the RTP handler is detached, so a
            // torn-down session stops calling back into this handler.
            session.OnUnsubscribeEvents += () => session.OnRtpPacketReceived -= OnRtpPacketReceived;

            // The session is registered under its own CallId before ports and channels exist. This
            // lets the RTP callback, ACK and BYE find it as soon as traffic starts.
            _activeSessions.TryAdd(session.CallId, session);

            // Allocate ports for RTP streams
            foreach (var mediaStream in session.RTPMediaStreams.Where(s => s.RtpChannel is null)) // new session?
            {
                // Write Mono to disk
                if (!string.IsNullOrWhiteSpace(_outputDirectory))
                {
                    // The WAV file is opened per stream, named after the Call-ID and the stream
                    // label, before any RTP can arrive for that stream.
                    var wavPath = GetWavPath(callId, mediaStream.Label);
                    _logger.Information("Writing CallId: {callId} to {wavPath}", callId, wavPath);
                    mediaStream.StartWav(wavPath, null);
                }

                // Ports come from the configured range as an RTP/RTCP pair. When the pool has no
                // pair left, the whole INVITE is answered with 500.
                var ports = _portManager.AllocatePortPair();
                if (ports.HasValue)
                {
                    mediaStream.LocalRtpPort = ports.Value.Item1;
                    mediaStream.LocalRtcpPort = ports.Value.Item2;
                    _logger.Information($"Allocated ports for {mediaStream.MediaType}: RTP={mediaStream.LocalRtpPort}, RTCP={mediaStream.LocalRtcpPort}");
                }
                else
                {
                    _logger.Warning("ERROR: No available ports for media stream");
                    response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError,
                        "No available media ports");
                    await _sipTransport.SendResponseAsync(response);
                    return;
                }
            }

            // Configure RTP channels
            if (session.RTPMediaStreams.Count > 0)
            {
                // Runs only after the loop above has given every new stream its local RTP and RTCP
                // ports.
                await session.SetupRtpChannels();
            }

            // Create CallSession for the new SIPREC session
            var (callSession, dialog) = HandleNewCallSession(callId, header, localEndPoint, remoteEndPoint, sipRequest, session);

            // Check if we successfully created a CallSession
            if (callSession == null || dialog == null)
            {
                // A null CallSession or dialog comes from HandleNewCallSession when the
                // CallManager refuses to add the call under this Call-ID.
                _logger.Error("Failed to create CallSession for Call-ID: {callId}", callId);

                response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError,
                "Failed to create call session");

                await _sipTransport.SendResponseAsync(response);
                return;
            }

            // Log the call session state after participant assignment
            LogCallSessionState(callSession);
      
            string sdpResponse;
            // Use the external IP for SDP if available, otherwise use the local endpoint IP
            if (_sipExternalIP != null && !Equals(_sipExternalIP, IPAddress.Loopback))
            {
                sdpResponse = CreateResponseSdp(_sipExternalIP, session.RTPMediaStreams);
            }
            else
            {
                sdpResponse = CreateResponseSdp(localEndPoint.Address, session.RTPMediaStreams);
            }

            // Create 200 OK response with our SDP
            response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);

            response.Header.To.ToTag = session.LocalTag; // confirm to tag so packet tracks as dialog, confirms this is the 2xx response to INVITE
            response.Header.ContentType = SDP.SDP_MIME_CONTENT_TYPE;
            // The user agent string carries the connector's version as reported by
            // SIPRECServiceConnector.GetVersion.
            response.Header.UserAgent = "SolleViaSIPREC/v" + SIPRECServiceConnector.GetVersion();

            // Add Contact header
            var responseHeader = response.Header;
            // The response copies headers from the request, and Contact may be absent there, so a
            // list is created before adding this server's own Contact.
            if (responseHeader.Contact == null)
            {
                responseHeader.Contact = new List<SIPContactHeader>();
            }
            string localAddress = $"{localEndPoint.Address}";
            // An IPv6 host inside a SIP URI must be bracketed so its colons are not read as the
            // port separator. For example, ::1 on port 5060 becomes [::1]:5060.
            if (localEndPoint.Address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                localAddress = $"[{localEndPoint.Address}]";
            }
            // The Contact uses the local SIP endpoint's address and port, and carries the same
            // +sip.src parameter that incoming INVITE Contacts are checked for.
            responseHeader.Contact.Add(new SIPContactHeader(
                new SIPUserField("SRS", new SIPURI("SRS", $"{localAddress}:{localEndPoint.Port}", "+sip.src"), string.Empty)));

            // Set the SDP body
            response.Body = sdpResponse;

            // Send 200 OK response
            await _sipTransport.SendResponseAsync(response);
            
            _logger.Information($"Sent 200 OK response with {session.RTPMediaStreams.Count} media stream(s), Session {callId} established");

            // Example: a recording with caller and calltaker streams (two) initiates the call,
            // confirms the dialog and marks the call Active. With a single stream, the CallSession
            // keeps the New state set in HandleNewCallSession and its dialog stays inactive; a
            // later accepted re-INVITE is what initiates it.
            if(session.RTPMediaStreams.Count > 1) // if only one media stream no need to notify call manager
            {
                // The SIP session is already created, so we directly initiate the call
                await _callManager.InitiateCall(callSession);

                // set dialog to active and confirm intiation of call has been done
                dialog.IsActive = true;
                // The dialog is confirmed only after InitiateCall has completed for this
                // CallSession.
                dialog.State = DialogState.Confirmed;
                dialog.AnsweredTime = DateTime.UtcNow;
                // Update participant states
                dialog.FromParticipantState = ParticipantState.ACTIVE;
                dialog.ToParticipantState = ParticipantState.ACTIVE;
                // Notify state change
                callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Confirmed, "200 OK to INVITE");
                // The state is only assigned when it differs, so a call already Active is left
                // unchanged.
                if (callSession.State != CallState.Active)
                {
                    callSession.State = CallState.Active;
                }
                
                // Log the call session state after handling the dialog
                LogCallSessionState(callSession);
            }
            else
            {
                _logger.Information("SIPREC session has only one media stream, not initiating call");
            }
        }

        /// <summary>
        /// Handles a SIPREC session re-invite
        /// </summary>
        /// <param name="localEndPoint"></param>
        /// <param name="remoteEndPoint"></param>
        /// <param name="sipRequest"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        private async Task HandleSIPRECReInvite(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest, SIPRECSession session)
        {
            // The session passed in already holds the streams updated by TryUpdateFromReInvite.
            // The existing CallSession and main dialog are reused rather than recreated. New
            // streams get ports and channels, and the SDP answer lists every stream. RTP sources
            // are then attached to participants before the call is initiated again.
            string callId = sipRequest.Header.CallId;

            // Allocate new ports as needed
            foreach (var mediaStream in session.RTPMediaStreams.Where(s => s.RtpChannel is null)) // new session?
            {
                // Write Mono to disk
                if (!string.IsNullOrWhiteSpace(_outputDirectory))
                {
                    // Only streams without an RTP channel reach this point, so established streams
                    // keep their WAV file and ports and only newly added ones get new ones.
                    var wavPath = GetWavPath(callId, mediaStream.Label);
                    _logger.Information("Writing CallId: {callId} to {wavPath}", callId, wavPath);
                    mediaStream.StartWav(wavPath, null);
                }

                var ports = _portManager.AllocatePortPair();
                if (ports.HasValue)
                {
                    mediaStream.LocalRtpPort = ports.Value.Item1;
                    mediaStream.LocalRtcpPort = ports.Value.Item2;
                    _logger.Information($"Allocated ports for {mediaStream.MediaType}: RTP={mediaStream.LocalRtpPort}, RTCP={mediaStream.LocalRtcpPort}");
                }
                else
                {
                    _logger.Warning("ERROR: No available ports for media stream");
                    var errorResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError,
                        "No available media ports");
                    await _sipTransport.SendResponseAsync(errorResponse);
                    return;
                }
            }

            // Configure RTP channels
            if (session.RTPMediaStreams.Count > 0)
            {
                // SetupRtpChannels runs over the whole session after new streams have ports.
                // Streams that already had a channel were excluded from the allocation loop above.
                await session.SetupRtpChannels();
            }

            // Retrieve the existing CallSession rather than creating a new one
            if (!_callManager.TryGetCall(callId, out var callSession) || callSession is null)
            {
                // A missing CallSession or dialog fails the re-INVITE with 500 even though ports
                // and channels for new streams were already set up above.
                _logger.Error("Failed to retrieve existing CallSession for re-INVITE Call-ID: {callId}", callId);
                var errorResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError,
                    "Failed to retrieve existing call session");
                await _sipTransport.SendResponseAsync(errorResponse);
                return;
            }

            // Get the main dialog for this session
            var dialog = callSession.GetMainDialog();
            if (dialog is null)
            {
                _logger.Error("Failed to retrieve main dialog for re-INVITE Call-ID: {callId}", callId);
                var errorResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.InternalServerError,
                    "Failed to retrieve main dialog");
                await _sipTransport.SendResponseAsync(errorResponse);
                return;
            }

            string sdpResponse;
            // Use the external IP for SDP if available, otherwise use the local endpoint IP
            if (_sipExternalIP != null && !Equals(_sipExternalIP, IPAddress.Loopback))
            {
                // Same address choice as the initial INVITE: the configured external address, or
                // the local endpoint address when only Loopback is set.
                sdpResponse = CreateResponseSdp(_sipExternalIP, session.RTPMediaStreams);
            }
            else
            {
                sdpResponse = CreateResponseSdp(localEndPoint.Address, session.RTPMediaStreams);
            }

            // Create 200 OK response with our SDP
            var response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);

            // The same LocalTag as in the initial answer keeps this 200 OK inside the existing
            // dialog.
            response.Header.To.ToTag = session.LocalTag; // confirm to tag so packet tracks as dialog, confirms this is the 2xx response to INVITE
            response.Header.ContentType = SDP.SDP_MIME_CONTENT_TYPE;
            response.Header.UserAgent = "SolleViaSIPREC/v" + SIPRECServiceConnector.GetVersion();

            // Add Contact header
            var responseHeader = response.Header;
            if (responseHeader.Contact == null)
            {
                responseHeader.Contact = new List<SIPContactHeader>();
            }
            string localAddress = $"{localEndPoint.Address}";
            if (localEndPoint.Address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                localAddress = $"[{localEndPoint.Address}]";
            }
            responseHeader.Contact.Add(new SIPContactHeader(
                new SIPUserField("SRS", new SIPURI("SRS", $"{localAddress}:{localEndPoint.Port}", "+sip.src"), string.Empty)));

            // Set the SDP body
            response.Body = sdpResponse;

            // Send 200 OK response
            await _sipTransport.SendResponseAsync(response);

            // make sure any RTP info that came in on the re-invite is handled and map to participants in call
            foreach (var participant in callSession.GetParticipants())
            {
                // Every participant is checked against every stream that has an RTP channel. A
                // stream is attached to a participant only when its metadata participant matches
                // the dialog side: the calling party for the From participant, and the non-calling
                // party for the To participant.
                foreach (var mediaStream in session.RTPMediaStreams.Where(ms => ms.RtpChannel is not null))
                {
                    // The source records the INVITE sender's address with the stream's remote port
                    // and SSRC, stamped with the current time.
                    var source = new RtpSource
                    {
                        DialogId = dialog.Id,
                        Ip = remoteEndPoint.Address.ToString(),
                        Port = mediaStream.RemotePort,
                        Codec = ExtractCodecName(mediaStream.Codecs.FirstOrDefault("0 PCMU/8000")),
                        SSRC = mediaStream.SSRC,
                        StartTime = DateTime.UtcNow
                    };

                    // When a stream has no metadata participant, the condition below is false for
                    // every participant, so that stream adds no RTP source.
                    var streamParticipant = mediaStream.StreamData?.GetParticipant;
                    // iff our participant ID = dialog.FromParticipant && streamparticipant.isCallingParty
                    //  || our participantId = dialog.ToParticipant && streamParticipant is not calling party
                    if ((participant.Id == dialog.FromParticipantId && (streamParticipant is not null && streamParticipant.IsCallingParty)) ||
                        (participant.Id == dialog.ToParticipantId && (streamParticipant is not null && !streamParticipant.IsCallingParty)))
                    {
                        // add to participant RTP sources
                        participant.RtpSources.Add(source);
                        // The participant's SIP URI is replaced by the stream's AOR whenever the
                        // two differ, ignoring case. This keeps participant identities in step
                        // with the latest recording metadata.
                        if (!participant.SIPUri.Equals(streamParticipant.Aor, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.Debug("Updating participant {participantId} AOR from {oldAor} to {newAor} with RTP port {rtpPort}"
                                , participant.Id, participant.SIPUri, streamParticipant.Aor, source.Port);
                            participant.SIPUri = streamParticipant.Aor;
                        }
                    }
                }
            }

            // The SIP session is already created, so we directly initiate the call
            await _callManager.InitiateCall(callSession);

            // As on an initial INVITE, the dialog and both participants are marked active only
            // after InitiateCall has completed.
            dialog.IsActive = true;
            dialog.State = DialogState.Confirmed;
            dialog.AnsweredTime = DateTime.UtcNow;
            // Update participant states
            dialog.FromParticipantState = ParticipantState.ACTIVE;
            dialog.ToParticipantState = ParticipantState.ACTIVE;
            // Notify state change
            callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Confirmed, "200 OK to INVITE");
            if (callSession.State != CallState.Active)
            {
                callSession.State = CallState.Active;
            }

            // Log the call session state after handling the dialog
            LogCallSessionState(callSession);

            _logger.Information($"Sent 200 OK response with {session.RTPMediaStreams.Count} media stream(s), Session {callId} established (re-INVITE)");
        }

        #endregion

        #region BYE Related Methods
        /// <summary>
        /// Returns void, so OnSIPRequest cannot await it, and all errors are caught and logged
        /// here. The SIPREC session is closed and its ports freed first. Then 200 OK is sent. Then
        /// the CallManager's call is taken through BeginEndCall, the Ending state and EndCall.
        /// </summary>
        private async void HandleSIPRECBye(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            try
            {
                // Removing the entry first means the RTP callback, ACK and the timeout sweep no
                // longer find this session while it is being closed.
                if (_activeSessions.TryRemove(sipRequest.Header.CallId, out var session))
                {
                    // The duration runs from the session's StartTime to now and is logged as
                    // minutes and seconds.
                    var sessionDuration = DateTime.UtcNow - session.StartTime;
                    _logger.Information("CallId {callId} received BYE. Duration: {duration:mm\\:ss}, packets received: {packets}", 
                        session.CallId, sessionDuration, session.PacketCount);

                    CloseSessionReleasePorts(session, "Received BYE.");
                }

                CallSession call = null;
                Dialog dialog = null;
                // The CallManager is queried separately, so a call can still be ended even when no
                // SIPREC session was found for this Call-ID.
                if (_callManager.TryGetCall(sipRequest.Header.CallId, out call) && call != null)
                {
                    dialog = call.GetMainDialog();
                }

                // Send 200 OK response
                var response = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                // 200 OK is sent whether or not a session or call exists. The send is started
                // without being awaited, so the teardown below proceeds right away.
                _sipTransport.SendResponseAsync(response);

                // Handle call termination
                if (call != null && dialog != null)
                {
                    // Update dialog
                    dialog.FromParticipantState = ParticipantState.LEFT;
                    // Both sides are marked LEFT and the dialog inactive before listeners are told
                    // of the termination.
                    dialog.ToParticipantState = ParticipantState.LEFT;
                    dialog.IsActive = false;
                    dialog.State = DialogState.Terminated;
                    dialog.TerminationReason = "BYE received";
                    dialog.LastSeen = DateTime.UtcNow;
                    
                    // Notify state change
                    call.NotifyDialogStateChanged(dialog.Id, DialogState.Terminated, "BYE received");

                    // BeginEndCall comes before the second Terminated notification and the Ending
                    // state. EndCall runs last, after every state change on the call and dialog.
                    _callManager.BeginEndCall(call.CallId);

                    // Update dialog state
                    dialog.State = DialogState.Terminated;
                    dialog.TerminationReason = "200 OK to BYE";
                    call.NotifyDialogStateChanged(dialog.Id, DialogState.Terminated, "200 OK to BYE");

                    call.State = CallState.Ending;

                    _callManager.EndCall(call, true);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error handling SIP BYE request: {ex}");
            }
        }
        #endregion

        /// <summary>
        /// ACK receives no SIP response. It only marks an existing session as confirmed, and an
        /// unknown Call-ID is just logged.
        /// </summary>
        private async Task HandleSIPRECAck(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (_activeSessions.TryGetValue(sipRequest.Header.CallId, out var session))
            {
                session.IsConfirmed = true;
                _logger.Information("ACK received for " + sipRequest.Header.CallId + ", session confirmed and active");
            }
            else {
                _logger.Information("ACK received for " + sipRequest.Header.CallId + ", no session found");
            }
        }
        #endregion
        
        #region Helper Methods
        /// <summary>
        /// Builds and registers the CallSession for a new recording, creates the CALLER and
        /// CALLTAKER participants, and creates a single dialog with CONNECTING participants. Each
        /// stream is then recorded as an RTP source of one of the two participants. Returns (null,
        /// null) when TryAddCall returns false, in which case nothing else is created.
        /// </summary>
        private (CallSession? call, Dialog? dialog) HandleNewCallSession(string callId, SIPHeader header, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint,
            SIPRequest sipRequest, SIPRECSession session)
        {
            // Create a new call session directly using SIPUri
            var callSession = _callSessionFactory();
            callSession.CallId = callId;
            callSession.LastSipActivity = DateTime.UtcNow;
            // The call starts in state New; HandleSIPRECInitialInvite moves it to Active only when
            // the call is initiated.
            callSession.State = CallState.New;

            _logger.Debug("CallId: {CallId} - Creating CallSession", callId);

            if (!_callManager.TryAddCall(callId, callSession))
            {
                return (null, null);
            }

            // Extract Address of Record from SIPREC metadata
            string callerAor = header.From.FromURI.CanonicalAddress;
            // The From and To URIs are only defaults. Stream metadata overrides them below.
            string calltakerAor = header.To.ToURI.CanonicalAddress;
            
            // Use the AOR of media streams flagged as calltaker or caller
            foreach (var mediaStream in session.RTPMediaStreams)
            {
                // Example: a non-calltaker stream with AOR "sip:a@x" replaces the From-derived
                // caller AOR. If several streams of one role carry an AOR, the last one in list
                // order wins. A stream with an empty AOR changes nothing.
                bool isCalltaker = session.IsCalltaker(mediaStream);
                string aor = mediaStream.GetAor();
                
                if (!string.IsNullOrEmpty(aor))
                {
                    if (isCalltaker)
                    {
                        calltakerAor = aor;
                    }
                    else
                    {
                        callerAor = aor;
                    }
                }
            }

            // Create or get participants
            var caller = callSession.GetOrCreateParticipant("CALLER", callerAor, header.From.FromName);
            // GetOrCreateParticipant takes a role, an AOR and a display name, which here come from
            // the To header for the calltaker and the From header for the caller.
            var calltaker = callSession.GetOrCreateParticipant("CALLTAKER", calltakerAor, header.To.ToName);

            // Create dialog
            var dialog = new Dialog
            {
                Id = Guid.NewGuid().ToString(),
                CallId = sipRequest.Header.CallId,
                FromParticipantId = caller.Id,
                FromParticipantState = ParticipantState.CONNECTING,
                ToParticipantId = calltaker.Id,
                ToParticipantState = ParticipantState.CONNECTING,
                FromTag = sipRequest.Header.From.FromTag,
                ToTag = sipRequest.Header.To.ToTag,
                FirstSeen = DateTime.UtcNow,
                LastSeen = DateTime.UtcNow,
                IsActive = false
            };
            // The dialog keeps the request's From and To tags. Both participants start CONNECTING
            // and the dialog inactive until the call is initiated.
            callSession.AddOrUpdateDialog(dialog);

            // Associate the dialog with the call session
            _callManager.AssociateDialogWithSession(dialog.CallId, callSession.CallId);

            // Calltaker streams are recorded with the external address and caller streams with the
            // INVITE sender's address. OnRtpPacketReceived reports packet endpoints the same way,
            // with the calltaker's source on the local side.
            foreach (var mediaStream in session.RTPMediaStreams)
            {
                bool isCalltaker = session.IsCalltaker(mediaStream);
                // With no codec listed, the fallback "0 PCMU/8000" gives the codec name PCMU.
                var rtpSource = new RtpSource
                {
                    DialogId = dialog.Id,
                    Ip = (isCalltaker) ? _sipExternalIP.ToString() : remoteEndPoint.Address.ToString(),
                    Port = mediaStream.RemotePort,
                    Codec = ExtractCodecName(mediaStream.Codecs.FirstOrDefault("0 PCMU/8000")),
                    SSRC = mediaStream.SSRC,
                    StartTime = DateTime.UtcNow
                };

                if (isCalltaker)
                {
                    calltaker.RtpSources.Add(rtpSource);
                }
                else
                {
                    caller.RtpSources.Add(rtpSource);
                }
            }

            // Participants are listed as Role:SIPUri pairs, for example "CALLER:sip:a@x,
            // CALLTAKER:sip:b@y".
            _logger.Debug("CallId: {CallId} - Created new session with {ParticipantCount} participants: {ParticipantList}",
                callSession.CallId,
                callSession.GetParticipants().Count,
                string.Join(", ", callSession.GetParticipants().Select(p => p.Role + ":" + p.SIPUri)));

            return (callSession, dialog);
        }


        private string GetWavPath(string callId, string label)
        {
            // Example: Call-ID "abc/1" with label "2" becomes output_abc_1_2.wav on systems where
            // '/' is an invalid file name character. Which characters get replaced depends on the
            // platform.
            var wavFilename = $"output_{callId}_{label}.wav";
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                wavFilename = wavFilename.Replace(invalidChar, '_');
            }
            return Path.Combine(_outputDirectory, wavFilename);
        }

        /// <summary>
        /// Expects the SDP format "payload name/rate". For example, "0 PCMU/8000" splits into "0"
        /// and "PCMU/8000", giving "PCMU". An empty string, a missing space or a missing slash
        /// throws ArgumentException, which the INVITE paths let propagate to OnSIPRequest's 500
        /// reply.
        /// </summary>
        private static string ExtractCodecName(string codecInfo)
        {
            if (string.IsNullOrWhiteSpace(codecInfo))
            {
                throw new ArgumentException("codecInfo cannot be null or empty.", nameof(codecInfo));
            }

            var parts = codecInfo.Split(' ');
            if (parts.Length < 2)
            {
                throw new ArgumentException("Codec info string is not formatted correctly.", nameof(codecInfo));
            }

            var codecDescription = parts[1]; // The second part contains the codec name and sample rate
            var slashIndex = codecDescription.IndexOf('/');
            if (slashIndex == -1)
            {
                throw new ArgumentException("Codec info string is not formatted correctly (missing '/').", nameof(codecInfo));
            }
            
            return codecDescription.Substring(0, slashIndex);// Extract the codec name
        }

        /// <summary>
        /// Creates an SDP response for the SIPREC client
        /// </summary>
        private string CreateResponseSdp(IPAddress ipAddress, List<RTPMediaStream> rtpMediaStreams)
        {
            // Use IPv6 or IPv4 based on the local endpoint IP
            string addrType = $"IP4 {ipAddress}"; // Default to IPv4
            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                addrType = $"IP6 {ipAddress}"; // For IPv6, SDP uses the address without square brackets
            }

            var streamSdp = new StringBuilder();
            streamSdp.AppendLine("v=0");
            // The session id and version in the o= line are both the current Unix time in seconds,
            // so each answer carries a new version.
            streamSdp.AppendLine($"o=SRC {DateTimeOffset.Now.ToUnixTimeSeconds()} {DateTimeOffset.Now.ToUnixTimeSeconds()} IN {addrType}");
            streamSdp.AppendLine("s=SolleViaSIPREC");
            // One session-level connection line covers every media section, so all streams are
            // received on the same address.
            streamSdp.AppendLine($"c=IN {addrType}");
            streamSdp.AppendLine("t=0 0");

            var label = 1;
            foreach (var mediaStream in rtpMediaStreams)
            {
                // Each m= line advertises the stream's allocated LocalRtpPort and the protocol
                // taken from the offer.
                var mediaLine = $"m={mediaStream.MediaType} {mediaStream.LocalRtpPort} {mediaStream.Protocol}";
                // Add payload types if available
                if (mediaStream.PayloadTypes.Any())
                {
                    // Payload types from the offer are echoed in order. The defaults below apply
                    // only when the offer listed none.
                    mediaLine += " " + string.Join(" ", mediaStream.PayloadTypes);
                }
                else if (mediaStream.MediaType == "audio")
                {
                    mediaLine += " 0 8"; // Default to PCMU and PCMA
                }
                else if (mediaStream.MediaType == "video")
                {
                    mediaLine += " 96"; // Default to H264
                }

                streamSdp.AppendLine(mediaLine);
                _logger.Debug("SDP Response - Media line: " + mediaLine);
                // Add RTP map attributes based on media type
                if (mediaStream.MediaType == "audio")
                {
                    // The PCMU and PCMA rtpmap lines are written for every audio stream, whichever
                    // payload types the m= line carries.
                    streamSdp.AppendLine("a=rtpmap:0 PCMU/8000");
                    streamSdp.AppendLine("a=rtpmap:8 PCMA/8000");
                }
                else if (mediaStream.MediaType == "video")
                {
                    streamSdp.AppendLine("a=rtpmap:96 H264/90000");
                }
                
                // Add SIPREC-specific direction attributes
                // For SIPREC it should always be receive-only
                string direction = $"recvonly";
                
                // recvonly tells the recording client this server only receives media and never
                // sends any.
                streamSdp.AppendLine($"a={direction}");
                
                // Add label attribute to match SIPREC requirements
                if (!string.IsNullOrWhiteSpace(mediaStream.Label))
                {
                    // The counter advances for every stream, labelled or not. For example, streams
                    // labelled "", "7" and "" produce the labels 1, 7 and 3.
                    streamSdp.AppendLine($"a=label:{mediaStream.Label}");
                }
                else
                {
                    streamSdp.AppendLine($"a=label:{label}");
                
                }
                label++;
            }

            // Always ensure there's at least one media stream in the response
            if (!rtpMediaStreams.Any())
            {
                // Add default audio stream with the first available port
                var ports = _portManager.AllocatePortPair();
                // This branch runs only for a session with no streams, so the answer still carries
                // one audio section.
                int portToUse = ports?.Item1 ?? 20000; // Use default if allocation fails
                
                streamSdp.AppendLine($"m=audio {portToUse} RTP/AVP 0 8");
                streamSdp.AppendLine("a=rtpmap:0 PCMU/8000");
                streamSdp.AppendLine("a=rtpmap:8 PCMA/8000");
                streamSdp.AppendLine("a=recvonly");
                streamSdp.AppendLine("a=label:1");
                
                _logger.Debug($"SDP Response - Default media line: m=audio {portToUse} RTP/AVP 0 8");
            }

            return streamSdp.ToString();
        }

        /// <summary>
        /// Called by the session for each datagram on one of its stream's RTP channels. A parsed
        /// packet refreshes the stream's LastCommunication, which drives the timeout sweep. When
        /// the payload type is known, the packet is forwarded to the call's audio processor and
        /// optionally written to the stream's WAV file.
        /// </summary>
        private void OnRtpPacketReceived(IPEndPoint remoteEndPoint, int localPort, byte[] buffer,
            SIPRECSession session, RTPMediaStream mediaStream)
        {
            var rtpPacket = ParseRTPPacket(buffer);
            if (rtpPacket != null)
            {
                mediaStream.LastCommunication = DateTime.UtcNow;
                // Example: sequence numbers 100, 200 and 65500 are logged, while 101 is not.
                // Because the number is 16-bit, the pattern continues across wrap-around.
                if (rtpPacket.Header.SequenceNumber % 100 == 0)// Log progress every X packets to avoid excessive logging
                {
                    _logger.Debug($"SSRC: {rtpPacket.Header.SyncSource} receiving packets, seq: {rtpPacket.Header.SequenceNumber}");
                }

                if (session != null)
                {
                    // Every parsed packet is counted, including ones rejected by the payload type
                    // check below.
                    session.PacketCount++;

                    // The payload type must be a defined value of SDPWellKnownMediaFormatsEnum.
                    // Any other type is neither forwarded nor written to WAV.
                    bool validPayloadType = Enum.IsDefined(typeof(SDPWellKnownMediaFormatsEnum), rtpPacket.Header.PayloadType);

                    if (validPayloadType)
                    {
                        bool isCalltaker = session.IsCalltaker(mediaStream);
                        IPEndPoint source = remoteEndPoint;
                        IPEndPoint dest = new IPEndPoint(IPAddress.Parse(_sipExternalIP.ToString()), localPort);
                        // Calltaker streams swap the direction so the calltaker appears as the
                        // sender, matching the addresses HandleNewCallSession records for
                        // calltaker RTP sources.
                        if (isCalltaker)
                        {
                            source = dest;
                            dest = remoteEndPoint;
                        }
                        // Without a CallSession the packet is not forwarded to the audio
                        // processor, but it is still written to the WAV file below.
                        if (_callManager.TryGetCall(session.CallId, out var call))
                        {
                            var dialog = call.GetMainDialog();
                            var rtpPacketInfo = new RTPPacketInfo
                            {
                                Encoding = DetermineEncoding(rtpPacket.Header.PayloadType),
                                Payload = rtpPacket.Payload,
                                SequenceNumber = rtpPacket.Header.SequenceNumber,
                                SSRC = rtpPacket.Header.SyncSource,
                                Timestamp = rtpPacket.Header.Timestamp,
                                SourceEndpoint = source,
                                DestinationEndpoint = dest,
                                DialogId = dialog.Id,
                                ParticipantId = (isCalltaker) ? dialog.ToParticipantId : dialog.FromParticipantId
                            };

                            // Each packet is tagged with the main dialog and with the To
                            // participant for calltaker streams or the From participant otherwise.
                            call.AudioProcessor.AddPacket(rtpPacketInfo);

                            call.LastRtpActivity = DateTime.UtcNow;

                            if (rtpPacket.Header.SequenceNumber % 100 == 0)
                            {
                                _logger.Debug("Sent {packetcount} RTP packets to websocket", session.PacketCount);
                            }
                        }

                        // WAV writing depends only on an output directory being configured, not on
                        // whether the call was found.
                        if (!string.IsNullOrWhiteSpace(_outputDirectory))
                        {
                            byte[] payload = rtpPacket.Payload;
                            WriteToMediaStreamWav(mediaStream, payload, rtpPacket.Header.PayloadType, session.CallId);
                        }
                    }
                    else
                    {
                        _logger.Debug($"OnRtpPacketReceived rtp payloadtype: {rtpPacket.Header.PayloadType} not audio: {1}");
                    }
                }
            }
            else
            {
                _logger.Debug($"OnRtpPacketReceived couldn't parse buffer to packet");
            }
        }

        /// <summary>
        /// determines byte encoding from sip payload type
        /// </summary>
        /// <param name="payloadType"></param>
        /// <returns></returns>
        private static AudioEncodings DetermineEncoding(int payloadType)
        {
            // Maps the static RTP payload numbers 0, 8, 3 and 18 to G.711 mu-law, G.711 A-law, GSM
            // and G.729. Every other number, including dynamic types, maps to UNKNOWN.
            return payloadType switch
            {
                0 => AudioEncodings.G711U,
                8 => AudioEncodings.G711A,
                3 => AudioEncodings.GSM,
                18 => AudioEncodings.G729,
                _ =>AudioEncodings.UNKNOWN // Default fallback,
            };
        }

        /// <summary>
        /// Decodes the RTP payload and writes the raw samples to the WAV file of the media stream. NOTE: This method is for DEBUG purposes and not intended for Production use.
        /// </summary>
        /// <param name="mediaStream"></param>
        /// <param name="buffer"></param>
        /// <param name="payLoadType"></param>
        /// <param name="callId"></param>
        private void WriteToMediaStreamWav(RTPMediaStream mediaStream, 
            byte[] buffer, int payLoadType, string callId)
        {
            // Each payload byte is decoded into one 16-bit sample. For example, a 160-byte payload
            // appends 320 bytes of PCM. Payload type 8 is decoded as A-law, and every other type
            // goes through the mu-law decoder.
            if (mediaStream is not null && mediaStream.WaveFile is not null)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (payLoadType == 8)
                    {
                        // alaw
                        short alawToPcm = ALawDecoder.ALawToLinearSample(buffer[i]);
                        // The low byte is written before the high byte, giving the little-endian
                        // 16-bit PCM layout WAV data uses.
                        byte[] pcmSample = new byte[] { (byte)(alawToPcm & 0xFF), (byte)(alawToPcm >> 8) };
                        mediaStream.WaveFile?.Write(pcmSample, 0, 2);
                    }
                    else
                    {
                        // mulaw
                        short mulawToPcm = MuLawDecoder.MuLawToLinearSample(buffer[i]);
                        byte[] pcmSample = new byte[] { (byte)(mulawToPcm & 0xFF), (byte)(mulawToPcm >> 8) };
                        mediaStream.WaveFile?.Write(pcmSample, 0, 2);
                    }
                }
            }
            else
            {
                // Reached when the stream is null or has no open WAV file, for example when
                // StartWav was never called for it.
                _logger.Debug($"CallId: {callId} couldn't find matching mediaStream!");
            }
        }

        /// <summary>
        /// Parses a raw RTP packet from a byte buffer
        /// </summary>
        private RTPPacket? ParseRTPPacket(byte[] packetData)
        {
            // Twelve bytes is the fixed RTP header size, so anything shorter cannot hold a packet.
            if (packetData is null || packetData.Length < 12)
            {
                return null;
            }

            // Check if this is valid RTP data
            var version = (packetData[0] & 0xC0) >> 6;
            // The version sits in the top two bits of the first byte. For example, a first byte of
            // 0x80 gives (0x80 & 0xC0) >> 6 = 2. Anything other than version 2 is rejected before
            // full parsing.
            if (version != 2)
            {
                return null;
            }
            try
            {
                if (!RTPPacket.TryParse(new ReadOnlySpan<byte>(packetData), out var rtpPacket, out var parsedBytes))
                {
                    return null;
                }
                var payloadType = rtpPacket.Header.PayloadType;
                // The RTP payload type field is 7 bits wide, so valid values run from 0 to 127.
                return payloadType is >= 0 and <= 127
                    ? rtpPacket
                    : null;
            }
            catch (OverflowException overflowException)
            {
                // Parse errors are logged with the datagram size and turned into a null result, so
                // a bad packet is skipped without stopping the RTP callback.
                _logger.Warning("RTP overflow exception: {Message}, Packet size: {Size}", overflowException.Message, packetData.Length);
            }
            catch (Exception ex)
            {
                _logger.Warning("RTP parsing error: {Message}, Packet size: {Size}", ex.Message, packetData.Length);
            }

            return null;
        }

        // Helper method to log the current state of the call session
        private void LogCallSessionState(CallSession callSession)
        {
            // Everything is logged at Debug level: the call state, each participant with its RTP
            // sources, and each dialog with its two participant ids and active flag.
            _logger.Debug("CallId: {CallId} - Current session state:", callSession.CallId);
            _logger.Debug("  State: {State}", callSession.State);
            _logger.Debug("  Participants: {Count}", callSession.GetParticipants().Count);
            
            foreach (var participant in callSession.GetParticipants())
            {
                _logger.Debug("    Participant {Id}: Role={Role}, SIPUri={SIPUri}, RtpSources={Count}",
                    participant.Id, participant.Role, participant.SIPUri, participant.RtpSources.Count);
                
                foreach (var source in participant.RtpSources)
                {
                    _logger.Debug("      RtpSource: {Ip}:{Port} (Dialog={DialogId}, Codec={Codec})",
                        source.Ip, source.Port, source.DialogId, source.Codec);
                }
            }
            
            _logger.Debug("  Dialogs: {Count}", callSession.GetDialogs().Count);
            foreach (var dialog in callSession.GetDialogs())
            {
                _logger.Debug("    Dialog {Id}: {FromParticipantId} -> {ToParticipantId} (Active={IsActive})",
                    dialog.Id, dialog.FromParticipantId, dialog.ToParticipantId, dialog.IsActive);
            }
        }

        /// <summary>
        /// Used by Stop, BYE and the timeout sweep. The session's Close returns the port pairs its
        /// streams held, and each pair is handed back to the PortManager so later INVITEs can reuse
        /// it.
        /// </summary>
        private void CloseSessionReleasePorts(SIPRECSession session, string reason)
        {
            var ports = session.Close(reason);

            foreach (var (rtpPort, rtcpPort) in ports)
            {
                _portManager.ReleasePortPair(rtpPort, rtcpPort);
                _logger.Information("Released ports: RTP={rtpPort}, RTCP={rtcpPort}", rtpPort, rtcpPort);
            }
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Expects Start to have run, since the transport and user agent are created only there. A
        /// running handler is stopped first, which closes every session and returns its ports
        /// before both objects are disposed.
        /// </summary>
        public void Dispose()
        {
            if(_isRunning)
            {
                Stop("SIPRECHandler being disposed");
            }
            _sipTransport.Dispose();
            _userAgent.Dispose();
        }
        #endregion
    }
}
