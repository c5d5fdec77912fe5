/*
 * Routes an SDP body carried in a SIP request or response to one participant of a call, then
 * passes the parsed SDP to RtpSourceManager to record its audio endpoints. The dialog is found
 * from the message headers. The participant is then chosen in one of two ways: a standard rule
 * based on message direction, or, when B2BUADetector reports a B2BUA in the session, a B2BUA path
 * that first classifies the B2BUA as relay or terminating. Each failed lookup along the way logs a
 * warning and returns without changes, and exceptions are logged, not rethrown.
 */
using ObmeNo.Core.Utils;
using ObmeNo.Models.Realtime;
using Serilog;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPRequest = SIPSorcery.SIP.SIPRequest;
using SIPResponse = SIPSorcery.SIP.SIPResponse;

namespace ObmeNo.Connectors.RealtimeAudio.Services;

/// <summary>
/// Processes SDP (Session Description Protocol) offers and answers,
/// converting them into RTP source assignments for call participants.
/// </summary>
public class SdpProcessor
{
    private readonly RtpSourceManager _rtpSourceManager;
    private readonly B2BUADetector _b2buaDetector;
    private readonly ILogger _logger;

    public SdpProcessor(ILogger logger, RtpSourceManager rtpSourceManager, B2BUADetector b2BUADetector)
    {
        _rtpSourceManager = rtpSourceManager;
        _b2buaDetector = b2BUADetector;
        _logger = logger.ForContext<SdpProcessor>();
    }

    /// <summary>
    /// Processes an SDP offer or answer, converting it to RTP sources for the appropriate participant(s).
    /// </summary>
    public void ProcessSdp(CallSession callSession, string sdpBody, SIPMessageBase sipMessage)
    {
        // Parsing, lookup and assignment all sit inside this try. A malformed SDP or a failure in
        // RtpSourceManager is therefore logged here and not passed back to the caller.
        try
        {
            _logger.Information("CallId: {CallId} - Processing SDP for message type: {MessageType}", 
                callSession.CallId, sipMessage.GetType().Name);

            var sdp = SDP.ParseSDPDescription(sdpBody);
            // Processing stops only when both are missing. An SDP with media but no session-level
            // connection goes on, because its media lines may carry their own address.
            if (sdp.Connection?.ConnectionAddress == null && sdp.Media.Count == 0)
            {
                _logger.Warning("CallId: {CallId} - No connection address in SDP, and no media defined", callSession.CallId);
                return;
            }

            // The key comes from the message headers through SIPUtils. It has to match the key the
            // dialog was stored under in the session, or the lookup below finds nothing.
            var dialogKey = SIPUtils.GenerateDialogKey(sipMessage.Header);
            var dialog = callSession.GetDialogByKey(dialogKey);

            if (dialog == null)
            {
                _logger.Warning("CallId: {CallId} - No dialog found for SDP processing with key {DialogKey}", 
                    callSession.CallId, dialogKey);
                return;
            }

            // A null from any selection path ends processing with a warning, and no RTP sources
            // are changed.
            var targetParticipantId = DetermineParticipantForSDP(callSession, dialog, sipMessage, sdp);
            if (targetParticipantId == null)
            {
                _logger.Warning("CallId: {CallId} - Could not determine participant for SDP processing", callSession.CallId);
                return;
            }

            var participant = callSession.GetParticipant(targetParticipantId);
            if (participant == null)
            {
                _logger.Warning("CallId: {CallId} - Participant {ParticipantId} not found for SDP", 
                    callSession.CallId, targetParticipantId);
                return;
            }

            _logger.Information("CallId: {CallId} - Assigning SDP media to participant {ParticipantId} ({Role}) for dialog {DialogId}", 
                callSession.CallId, targetParticipantId, participant.Role, dialog.Id);

            _rtpSourceManager.ProcessSdpMediaForParticipant(callSession, participant, dialog, sdp);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "CallId: {CallId} - Error processing SDP", callSession.CallId);
        }
    }

    /// <summary>
    /// Determines which participant should receive the SDP media
    /// </summary>
    private string? DetermineParticipantForSDP(CallSession callSession, Dialog dialog, SIPMessageBase sipMessage, SDP sdp)
    {
        // The detector is asked again for every SDP, so a session switches to the B2BUA path once
        // the detector reports a B2BUA.
        var isB2BUAScenario = _b2buaDetector.IsB2BUAScenario(callSession);
        
        if (isB2BUAScenario)
        {
            _logger.Debug("CallId: {CallId} - B2BUA scenario detected, using B2BUA-aware logic", callSession.CallId);
            return DetermineParticipantForB2BUASDP(callSession, dialog, sipMessage, sdp);
        }
        else
        {
            _logger.Debug("CallId: {CallId} - Non-B2BUA scenario, using standard SDP assignment", callSession.CallId);
            return DetermineParticipantForStandardSDP(callSession, dialog, sipMessage, sdp);
        }
    }

    /// <summary>
    /// Determines SDP assignment for B2BUA scenarios
    /// </summary>
    private string? DetermineParticipantForB2BUASDP(CallSession callSession, Dialog dialog, SIPMessageBase sipMessage, SDP sdp)
    {
        var b2BUAInfo = _b2buaDetector.IdentifyB2BUAParticipant(callSession);
        if (b2BUAInfo == null)
        {
            _logger.Warning("CallId: {CallId} - B2BUA scenario detected but no B2BUA participant identified", callSession.CallId);
            // Falls back to direction-based assignment when the detector reports a B2BUA but
            // cannot name which participant it is.
            return DetermineParticipantForStandardSDP(callSession, dialog, sipMessage, sdp);
        }

        var b2BUAParticipantId = b2BUAInfo.ParticipantId;
        _logger.Debug("CallId: {CallId} - B2BUA participant identified: {ParticipantId} (method: {Method}, confidence: {Confidence})", 
            callSession.CallId, b2BUAParticipantId, b2BUAInfo.DetectionMethod, b2BUAInfo.Confidence);
        _logger.Debug("CallId: {CallId} - SDP connection: {SdpConnection}, Dialog: {DialogId}", 
            callSession.CallId, sdp.Connection?.ConnectionAddress, dialog.Id);

        var mediaMode = DetermineB2BUAMediaMode(callSession, sdp);
        _logger.Debug("CallId: {CallId} - B2BUA media mode: {Mode}", callSession.CallId, mediaMode);
        
        // Any mode other than Relay goes to the terminating handler.
        return mediaMode switch
        {
            B2BUAMediaMode.Relay => HandleRelayB2BUA(callSession, dialog, b2BUAParticipantId),
            _ => HandleTerminatingB2BUA(callSession, dialog, sipMessage)
        };
    }

    /// <summary>
    /// Determines SDP assignment for non-B2BUA scenarios
    /// </summary>
    private string? DetermineParticipantForStandardSDP(CallSession callSession, Dialog dialog, SIPMessageBase sipMessage, SDP sdp)
    {
        // A request's SDP goes to the dialog's From side and a response's SDP goes to the To side.
        if (sipMessage is SIPRequest)
        {
            _logger.Debug("CallId: {CallId} - SIP Request: assigning SDP to FromParticipant", callSession.CallId);
            return dialog.FromParticipantId;
        }
        else if (sipMessage is SIPResponse)
        {
            _logger.Debug("CallId: {CallId} - SIP Response: assigning SDP to ToParticipant", callSession.CallId);
            return dialog.ToParticipantId;
        }

        // Reached only for a message that is neither a SIPRequest nor a SIPResponse. The first
        // participant whose SIPUri contains the SDP owner string is then picked.
        if (!string.IsNullOrEmpty(sdp.Owner))
        {
            var participants = callSession.GetParticipants();
            var matchingParticipant = participants.FirstOrDefault(p => p.SIPUri.Contains(sdp.Owner));
            if (matchingParticipant != null)
            {
                _logger.Debug("CallId: {CallId} - Matched SDP to participant {ParticipantId} by SDP owner {Owner}", 
                    callSession.CallId, matchingParticipant.Id, sdp.Owner);
                return matchingParticipant.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Determines the B2BUA media mode based on call session and SDP
    /// </summary>
    private B2BUAMediaMode DetermineB2BUAMediaMode(CallSession callSession, SDP sdp)
    {
        var participants = callSession.GetParticipants();
        // The B2BUA is found by the literal role "B2BUA". Without such a participant, the mode is
        // Relay.
        var b2BUAParticipant = participants.FirstOrDefault(p => p.Role == "B2BUA");
        
        if (b2BUAParticipant == null)
            return B2BUAMediaMode.Relay;

        // Holds the distinct IPs from every participant's recorded sources, plus this SDP's
        // session-level address. Ports are ignored, so several sources on one IP count once.
        var rtpEndpoints = new HashSet<string>();
        
        foreach (var participant in participants)
        {
            foreach (var rtpSource in participant.RtpSources)
            {
                rtpEndpoints.Add(rtpSource.Ip);
            }
        }

        if (sdp.Connection?.ConnectionAddress != null)
        {
            rtpEndpoints.Add(sdp.Connection.ConnectionAddress);
        }

        // More than three distinct IPs means Terminating, for example four participants that each
        // use their own IP.
        if (rtpEndpoints.Count > 3)
        {
            _logger.Debug("CallId: {CallId} - Many RTP endpoints detected ({Count}), treating as terminating B2BUA", 
                callSession.CallId, rtpEndpoints.Count);
            return B2BUAMediaMode.Terminating;
        }

        var hasPublicIps = rtpEndpoints.Any(ip => NetworkUtils.IsPublicIP(ip));
        var hasPrivateIps = rtpEndpoints.Any(ip => NetworkUtils.IsPrivateIP(ip));
        
        // The count is at most three here, so this matches exactly three IPs that mix public and
        // private addresses as NetworkUtils classifies them. Two private IPs and one public IP
        // give Terminating, while three private IPs give Relay.
        if (hasPublicIps && hasPrivateIps && rtpEndpoints.Count > 2)
        {
            _logger.Debug("CallId: {CallId} - Mixed network topology with multiple endpoints, treating as terminating B2BUA", 
                callSession.CallId);
            return B2BUAMediaMode.Terminating;
        }

        _logger.Debug("CallId: {CallId} - Emergency services scenario detected, defaulting to relay B2BUA", 
            callSession.CallId);
        // Everything else ends here as Relay, including any case with two or fewer distinct IPs.
        return B2BUAMediaMode.Relay;
    }

    /// <summary>
    /// Handles SDP assignment for relay B2BUA
    /// </summary>
    private string? HandleRelayB2BUA(CallSession callSession, Dialog dialog, string b2BUAParticipantId)
    {
        // The SDP goes to whichever side of the dialog is not the B2BUA, whether it came in a
        // request or a response. If the B2BUA is on neither side, the From side is used.
        var nonB2BUAParticipantId = dialog.FromParticipantId == b2BUAParticipantId 
            ? dialog.ToParticipantId 
            : dialog.FromParticipantId;
            
        var nonB2BUAParticipant = callSession.GetParticipant(nonB2BUAParticipantId);
        if (nonB2BUAParticipant != null)
        {
            _logger.Debug("CallId: {CallId} - Relay B2BUA detected for dialog {DialogId}. " +
                         "Assigning SDP to {Role} participant {ParticipantId} to prevent B2BUA audio duplication", 
                callSession.CallId, dialog.Id, nonB2BUAParticipant.Role, nonB2BUAParticipantId);
            return nonB2BUAParticipantId;
        }

        _logger.Warning("CallId: {CallId} - Could not find non-B2BUA participant for relay B2BUA dialog {DialogId}", 
            callSession.CallId, dialog.Id);
        return null;
    }

    /// <summary>
    /// Handles SDP assignment for terminating B2BUA
    /// </summary>
    private string? HandleTerminatingB2BUA(CallSession callSession, Dialog dialog, SIPMessageBase sipMessage)
    {
        // Follows the same direction rule as the standard path, but the chosen participant must
        // also exist in the session, or null is returned.
        if (sipMessage is SIPRequest)
        {
            var senderParticipantId = dialog.FromParticipantId;
            var senderParticipant = callSession.GetParticipant(senderParticipantId);
            if (senderParticipant != null)
            {
                _logger.Debug("CallId: {CallId} - Terminating B2BUA INVITE: assigning SDP to sender {Role} participant {ParticipantId}", 
                    callSession.CallId, senderParticipant.Role, senderParticipantId);
                return senderParticipantId;
            }
        }
        else if (sipMessage is SIPResponse)
        {
            var responderParticipantId = dialog.ToParticipantId;
            var responderParticipant = callSession.GetParticipant(responderParticipantId);
            if (responderParticipant != null)
            {
                _logger.Debug("CallId: {CallId} - Terminating B2BUA response: assigning SDP to responder {Role} participant {ParticipantId}", 
                    callSession.CallId, responderParticipant.Role, responderParticipantId);
                return responderParticipantId;
            }
        }

        _logger.Warning("CallId: {CallId} - Could not determine participant for terminating B2BUA scenario", callSession.CallId);
        return null;
    }
    
    /// <summary>
    /// Relay sends the SDP to the non-B2BUA side of the dialog; Terminating assigns it by message
    /// direction.
    /// </summary>
    private enum B2BUAMediaMode
    {
        Relay,
        Terminating
    }
}
