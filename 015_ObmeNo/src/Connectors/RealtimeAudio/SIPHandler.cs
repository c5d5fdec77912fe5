/*
 * Turns raw SIP packets into call-session and dialog state for a CallManager, and mirrors each
 * handled message to the session's WebSocket. HandleSIPMessage parses the buffer into a request or
 * a response. It drops REGISTER, OPTIONS and exact repeats of the last message seen for a Call-ID,
 * then looks up the session for the Call-ID and passes it to the request or the response path. On
 * the request side, INVITE creates sessions (a correlated B2BUA leg of an existing call, otherwise
 * a new call) or moves a dialog by Replaces, while ACK, CANCEL and BYE update dialogs. On the
 * response side, dialogs move through Early, Confirmed, Failed and Terminated, and the CallManager
 * is asked to start or end calls. The retransmission map is shared by every call handled by one
 * instance.
 */
using System.Collections.Concurrent;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;
using SIPSorcery.SIP;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio;

public class SIPHandler
{
    /// <summary>
    /// Unscoped logger kept next to _logger; the few calls that log through it lack the SIPHandler
    /// and Protocol context properties.
    /// </summary>
    private ILogger _baseLogger;
    private readonly ILogger _logger;
    /// <summary>
    /// Retransmission filter holding one entry per Call-ID: the type, CSeq number, CSeq method and
    /// short description of the last message accepted. Only the latest message is remembered. For
    /// example, a 100 Trying for CSeq 1 INVITE is dropped if it repeats straight after itself, but
    /// the same 100 Trying passes again after a 180 Ringing has replaced the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SIPMessageTypesEnum Type, int CSeq, SIPMethodsEnum Method, string ShortDescription)> _lastProcessedCSeq = new();
    
    /// <summary>
    /// Shared call registry; it resolves Call-IDs to sessions and runs SDP updates, call start and
    /// call end for the handlers below.
    /// </summary>
    private CallManager _callManager;

    /// <summary>
    /// Only HandleNewSession calls this factory, once for each INVITE that neither carries Replaces
    /// nor correlates to an existing B2BUA call.
    /// </summary>
    private Func<CallSession> _callSessionFactory;
    public SIPHandler(ILogger logger, CallManager callManager, Func<CallSession> callSessionFactory)
    {
        _baseLogger = logger;
        _callManager = callManager;
        _logger = _baseLogger.ForContext<SIPHandler>().ForContext("Protocol", "SIP");
        _callSessionFactory = callSessionFactory;
    }

    /// <summary>
    /// Returns the session the message ended up belonging to. This can be an existing one, one
    /// created here, or a different one found through Replaces or ACK handling. It returns null
    /// when parsing fails, the packet is skipped or there is no Call-ID. A non-null result does not
    /// mean the message was forwarded, because forwarding also needs a dialog.
    /// </summary>
    public async Task<CallSession> HandleSIPMessage(SIPMessageBuffer sipMessageBuffer)
    {
        var sipMessage = ParseSIPMessage(sipMessageBuffer);
        
        // Both being null means the buffer failed to parse or had an unknown message type, so the
        // packet is ignored.
        if (sipMessage.sipRequest == null && sipMessage.sipResponse == null)
        {
            return null;
        }

        // Requests and responses carry the same header type, so the remaining checks work on
        // whichever one was parsed.
        var header = sipMessage.sipRequest?.Header ?? sipMessage.sipResponse?.Header;
        var sipMessageType = sipMessage.sipRequest != null
            ? SIPMessageTypesEnum.Request
            : SIPMessageTypesEnum.Response;
        // Requests use their full request line and responses their short description. Two
        // responses that share a CSeq but differ in status, such as 180 and 200, are therefore not
        // treated as retransmissions of each other.
        var shortDescription = sipMessage.sipRequest != null
            ? sipMessage.sipRequest.StatusLine
            : sipMessage.sipResponse?.ShortDescription;
        
        // The filter runs before the session lookup and records the message as seen. A packet that
        // later fails to match a session still counts for duplicate detection.
        if (ShouldSkipSIPPacket(sipMessageType, header, shortDescription))
        {
            return null; // Skip processing
        }
        
        var callId = header.CallId;
        if (callId == null)
        {
            return null;
        }

        // The lookup result may be null. Both handlers accept a null session and may create one or
        // swap in another.
        _callManager.TryGetCall(callId, out var callSession);
        string? participantId = null;
        Dialog? dialog = null;
        
        // The participant is the sender of the message: the From URI for requests and the To URI
        // for responses, which comes from the answering side.
        if (sipMessage.sipRequest != null)
        {
            participantId = sipMessage.sipRequest.Header.From.FromURI.ToString();
        }
        else if (sipMessage.sipResponse != null)
        {
            participantId = sipMessage.sipResponse.Header.To.ToURI.ToString();
        }

        if (sipMessage.sipRequest != null)
        {
            (callSession, dialog) = HandleSIPRequest(callSession, sipMessage.sipRequest);
        }

        if (sipMessage.sipResponse != null)
        {
            (callSession, dialog) = await HandleSIPResponse(callSession, sipMessage.sipResponse);
        }

        // All three values are needed before the WebSocket sees anything. For example, a BYE for
        // an unknown Call-ID yields no session, and a 200 OK to INVITE with no matching dialog
        // yields no dialog, so neither one is forwarded.
        if (participantId != null && callSession != null && dialog != null)
        {
            // The full raw SIP text is sent, together with the dialog's internal Id rather than
            // its SIP tags.
            var sipActivity = new SIPMessage
            {
                ParticipantId = participantId,
                DialogId = dialog.Id,
                Message = sipMessage.sipRequest?.ToString() ?? sipMessage.sipResponse?.ToString() ?? String.Empty,
                CSeq = sipMessage.sipRequest?.Header.CSeq ?? sipMessage.sipResponse?.Header.CSeq
            };

            // LastSipActivity is refreshed only after a successful forward, so messages that
            // produce no dialog do not count as activity.
            await callSession.WebSocketHandler.SendToWebSocket(sipActivity);
            callSession.LastSipActivity = DateTime.UtcNow;
            
        }

        return callSession;
    }
    
    /// <summary>
    /// Any exception inside the switch, including the ArgumentOutOfRangeException thrown for an
    /// unexpected enum value, is caught and logged at Verbose only. It then becomes (null, null),
    /// which the caller silently ignores.
    /// </summary>
    private (SIPRequest? sipRequest, SIPResponse? sipResponse) ParseSIPMessage(SIPMessageBuffer sipMessage)
    {
        try
        {
            switch (sipMessage.SIPMessageType)
            {
                case SIPMessageTypesEnum.Request:
                    var sipRequest = SIPRequest.ParseSIPRequest(sipMessage);
                    _logger.Verbose("CallId: {CallId} - SIP REQUEST METHOD: {Method}", sipRequest.Header.CallId,
                        sipRequest.Method);
                    return (sipRequest, null);
                case SIPMessageTypesEnum.Response:
                    var sipResponse = SIPResponse.ParseSIPResponse(sipMessage);
                    _logger.Verbose("CallId: {CallId} - SIP RESPONSE STATUS: {Method} {StatusCode}",
                        sipResponse.Header.CallId,
                        sipResponse.Header.CSeqMethod,
                        sipResponse.StatusCode);
                    return (null, sipResponse);
                // Unknown messages are not parsed at all; they get the same empty result as a
                // parse failure.
                case SIPMessageTypesEnum.Unknown:
                    return (null, null);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception e)
        {
            // The exception object is not logged, so the failure reason is lost at every log
            // level.
            _logger.Verbose("Could not parse SIP message");
            return (null, null);
        }
    }

    /// <summary>
    /// This check has a side effect as well as a result. Returning false stores the message as the
    /// new last-seen entry for its Call-ID, so calling it twice for one packet would skip the
    /// packet the second time.
    /// </summary>
    private bool ShouldSkipSIPPacket(SIPMessageTypesEnum sipMessageType, SIPHeader header, string shortDescription)
    {
        // A missing header ends the check before anything is read or recorded.
        if (header == null)
        {
            return true;
        }
        
        // Registration and keep-alive traffic is dropped without being recorded, so it never
        // displaces the dedup entry of a real dialog message on the same Call-ID.
        if (header.CSeqMethod == SIPMethodsEnum.REGISTER || header.CSeqMethod == SIPMethodsEnum.OPTIONS)
        {
            return true;
        }
        
        
        // A packet is a retransmission only when all four stored fields match exactly. A CSeq
        // bump, a change from request to response, or a different status text lets it through.
        if (_lastProcessedCSeq.TryGetValue(header.CallId, out var last) &&
            (last.Type == sipMessageType) &&
            last.CSeq == header.CSeq &&
            last.Method == header.CSeqMethod &&
            last.ShortDescription == shortDescription) 
        {
            _logger.Verbose(
                "CallId: {CallId} - Ignoring retransmission Type: {type} CSeq: {CSeq}, Method: {Method}, ShortDescription: {ShortDescription}",
                header.CallId,
                Enum.GetName(sipMessageType),
                header.CSeq, header.CSeqMethod, shortDescription);
            return true;
        }

        // The entry is overwritten rather than added to, which keeps the map at one entry per
        // Call-ID.
        _lastProcessedCSeq[header.CallId] = (sipMessageType, header.CSeq, header.CSeqMethod, shortDescription);

        return false;
    }
    
    /// <summary>
    /// Only ACK, INVITE, CANCEL and BYE are acted on. Any other method falls to the final return
    /// with the given session and a null dialog, so it is not forwarded.
    /// </summary>
    private (CallSession? callSession, Dialog? dialog) HandleSIPRequest(CallSession? callSession,
        SIPRequest sipRequest)
    {
        _logger.Debug("CallId: {CallId} - Received {RequestType} request", callSession?.CallId, sipRequest.Method);
        Dialog? dialog = null;
        switch (sipRequest.Method)
        {
            // An ACK changes state only when a session was found whose CallId differs from the
            // ACK's Call-ID and the ACK carries an SDP body. In every other case it returns with
            // no dialog.
            case SIPMethodsEnum.ACK:
                _logger.Debug("CallId: {CallId} - Handling ACK", sipRequest.Header.CallId);
                if (callSession != null)
                {
                    // A mismatch means the Call-ID lookup returned a session registered under
                    // another CallId, such as a Call-ID that the Replaces path linked to the
                    // original session.
                    if (sipRequest.Header.CallId != callSession?.CallId) // The INVITE's dialog was replaced
                    {
                        _logger.Debug(
                            "CallId: {CallId} - Handling ACK for Replaced CallSession: {CallSessionId}",
                            sipRequest.Header.CallId, callSession?.CallId);
                         // This repeats the lookup by the ACK's own Call-ID. The same Call-ID was
                         // already resolved in HandleSIPMessage, so the lookup normally returns
                         // the session already held.
                         if (_callManager.TryGetCall(sipRequest.Header.CallId, out var replacedCallSesion)) {
                             _logger.Debug(
                                 "CallId: {CallId} - Handling ACK for Replaced CallSession: {CallSessionId} - Found replacedCallSesion: {ReplacedCallSessionId}",
                                 sipRequest.Header.CallId, callSession?.CallId, replacedCallSesion?.CallId);
                            
                             callSession = replacedCallSesion;
                             // Only an ACK with a body updates media state. The dialog is then
                             // found by the full dialog key built from the ACK headers, so the key
                             // must already include the To tag learned from earlier responses.
                             if (!String.IsNullOrEmpty(sipRequest.Body))
                             {
                                 _callManager.UpdateCallSessionUsingSDP(callSession, sipRequest.Body, sipRequest);
                                 var ackDialogKey = SIPUtils.GenerateDialogKey(sipRequest.Header);
                                 dialog = callSession.GetDialogByKey(ackDialogKey);
                                 return (callSession, dialog);
                             }
                         }
                        
                    }    
                    
                }
                break;

            case SIPMethodsEnum.INVITE:
                // The Replaces value is taken from the parsed header when present. Otherwise it is
                // the first unrecognised header line starting with "Replaces:", compared without
                // regard to case, and the whole line is passed to the parser.
                var replacesHeaderString = sipRequest.Header.Replaces ??
                                           sipRequest.Header.UnknownHeaders.FirstOrDefault(h =>
                                               h.StartsWith("Replaces:", StringComparison.OrdinalIgnoreCase));
                // A Replaces INVITE is handled whether or not a session already exists for its own
                // Call-ID. A plain INVITE is handled only when none exists, so a re-INVITE on a
                // known Call-ID ends at the break with no dialog.
                if (replacesHeaderString != null)
                {
                    // --- Handle INVITE with Replaces for call transfer ---
                    var replaces = SIPUtils.ParseReplacesHeader(replacesHeaderString);
                    // If the header cannot be parsed, or any later lookup fails, control reaches
                    // the break. The method then returns the incoming session with a null dialog
                    // and creates no new session.
                    if (replaces != null)
                    {
                        // Check if the replaced call exists
                        if (_callManager.TryGetCall(replaces.CallId, out var originalCallSession))
                        {
                            _logger.Debug(
                                "CallId: {CallId} - Handling INVITE with Replaces for CallId: {ReplacedCallId}",
                                sipRequest.Header.CallId, replaces.CallId);
                            // The lookup can succeed and still hand back a null value; that case
                            // ends the handling with nothing returned.
                            if (originalCallSession == null)
                            {
                                _logger.Debug("CallId: {CallId} - Could not find replaced call session",
                                    replaces.CallId);
                                return (null, null);
                            }

                            // Find the specific dialog being replaced
                            var replacedDialogKey = $"{replaces.CallId}|{replaces.FromTag}|{replaces.ToTag}";
                            // The key is built as Call-ID, From tag and To tag joined by "|". For
                            // example, call-id abc with tags 1 and 2 gives "abc|1|2". It must
                            // match the format the session uses for its stored dialog keys, or the
                            // replaced dialog is not found.
                            var replacedDialog = originalCallSession.GetDialogByKey(replacedDialogKey);
                            

                            // The old dialog is switched off and both of its participants are
                            // marked TRANSFERRED. Each participant's RTP source tied to that
                            // dialog is removed. SingleOrDefault expects at most one such source
                            // per participant and throws if there are more.
                            if (replacedDialog != null)
                            {
                                // 1. Mark original dialog as replaced/inactive
                                replacedDialog.IsActive = false;
                                replacedDialog.LastSeen = DateTime.UtcNow;
                                replacedDialog.FromParticipantState = ParticipantState.TRANSFERRED;
                                var fromParticipant = originalCallSession.GetParticipant(replacedDialog.FromParticipantId);
                                var fromRtpSource = fromParticipant?.RtpSources.SingleOrDefault(x => x.DialogId == replacedDialog.Id);
                                if (fromRtpSource != null)
                                {
                                    fromParticipant?.RtpSources.Remove(fromRtpSource);
                                }
                                replacedDialog.ToParticipantState = ParticipantState.TRANSFERRED;
                                var toParticipant =
                                    originalCallSession.GetParticipant(replacedDialog.ToParticipantId);
                                if (toParticipant != null)
                                {
                                    var toRtpSource = toParticipant.RtpSources.SingleOrDefault(x => x.DialogId == replacedDialog.Id);
                                    if (toRtpSource != null)
                                    {
                                        toParticipant.RtpSources.Remove(toRtpSource);
                                    }
                                }

                                
                                var fromParticipantId = replacedDialog.FromParticipantId;
                                var toParticipantId = replacedDialog.ToParticipantId;
                                // Replaces tags are given from the side of the party sending the
                                // new INVITE. If that From tag is not the stored dialog's From
                                // tag, the dialog was recorded in the other direction, so the
                                // participants are swapped. For example, a stored dialog from A
                                // (tag x) to B (tag y), replaced with from-tag y, gives a new
                                // dialog from B to A.
                                if (replacedDialog.FromTag != replaces.FromTag)
                                {
                                    fromParticipantId = replacedDialog.ToParticipantId;
                                    toParticipantId = replacedDialog.FromParticipantId;
                                }

                                // The new dialog keeps the old participants but takes the new
                                // INVITE's Call-ID and From tag. Its To tag stays null until a
                                // provisional or 200 response supplies one and re-keys it.
                                var newDialog = new Dialog
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    CallId = sipRequest.Header.CallId,
                                    FromParticipantId = fromParticipantId, // Use original From Participant
                                    ToParticipantId = toParticipantId, // Use original To Participant
                                    FromTag = sipRequest.Header.From.FromTag, // New From Tag
                                    ToTag = null, // New To Tag (unknown yet)
                                    ReplacesDialogId = replacedDialog.Id, // Track that this dialog replaces another
                                    FirstSeen = DateTime.UtcNow,
                                    LastSeen = DateTime.UtcNow,
                                    IsActive = true // New dialog is active potentially pending 200 OK/ACK
                                };
                                // The old and new dialogs are linked both ways, through
                                // ReplacesDialogId on the new one and this list on the old one.
                                replacedDialog.ReplacedByDialogs.Add(newDialog.Id);
                                originalCallSession.AddOrUpdateDialog(newDialog);
                                // This links the new INVITE's Call-ID to the original session's
                                // CallId, so it is handed the session that already holds both
                                // participants.
                                _callManager.AssociateDialogWithSession(newDialog.CallId, originalCallSession.CallId);

                                // The caller now receives the original session in place of
                                // whatever the Call-ID lookup returned, and forwarding uses it.
                                callSession = originalCallSession;
                                
                                if (!string.IsNullOrEmpty(sipRequest.Body))
                                {
                                    _callManager.UpdateCallSessionUsingSDP(callSession, sipRequest.Body, sipRequest);
                                }

                                return (callSession, newDialog);
                            }
                        }
                        else
                        {
                            // An unknown Call-ID in Replaces is only logged. No session is created
                            // for the transferred leg.
                            _logger.Warning(
                                "CallId: {CallId} - Replaces header references unknown CallId: {ReplacedCallId}",
                                sipRequest.Header.CallId, replaces.CallId);
                        }
                    }
                    else
                    {
                        _logger.Warning("CallId: {CallId} - Invalid Replaces header format: {Header}",
                            sipRequest.Header.CallId, replacesHeaderString);
                    }
                }
                else if (callSession == null)
                {
                    // A new Call-ID is first tried as an internal B2BUA leg of a known call. Only
                    // if that fails is it registered as a new call.
                    var header = sipRequest.Header;
                    var callId = header.CallId;
                    (callSession, dialog) = HandleB2BUARequest(callId, header, sipRequest);
                    if (callSession == null)
                    {
                        (callSession, dialog) = HandleNewSession(callId, header, sipRequest);
                    }

                    return (callSession, dialog);
                }

                break;
            case SIPMethodsEnum.CANCEL:
                return HandleCancel(callSession, sipRequest);
            case SIPMethodsEnum.BYE:
                // A BYE with no session falls to the final return as (null, null), so nothing is
                // forwarded.
                if (callSession == null)
                {
                    _logger.Warning("CallId: {CallId} - Received BYE for a non-existent session.",
                        sipRequest.Header.CallId);
                    break;
                }

                _logger.Debug("CallId: {CallId} - Received BYE request", callSession.CallId);
                // The dialog key comes from the BYE headers, so a BYE matches only a dialog whose
                // stored tags, including a To tag learned from responses, agree with it.
                var dialogKey = SIPUtils.GenerateDialogKey(sipRequest.Header);
                dialog = callSession.GetDialogByKey(dialogKey);

                // A matched dialog ends with both sides marked LEFT. Listeners are notified before
                // the call-level checks below run.
                if (dialog != null)
                {
                    _logger.Information("CallId: {CallId} - Dialog {DialogId} participants transitioning to LEFT due to received BYE.", callSession.CallId, dialog.Id);
                    dialog.FromParticipantState = ParticipantState.LEFT;
                    dialog.ToParticipantState = ParticipantState.LEFT;
                    dialog.IsActive = false;
                    dialog.State = DialogState.Terminated;
                    dialog.TerminationReason = "BYE received";
                    dialog.LastSeen = DateTime.UtcNow;
                    
                    callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Terminated, "BYE received");

                    // The call ends only when no dialog remains active. For example, with two
                    // dialogs, a BYE on the first leaves the second active, so the call goes on
                    // and no leave times are set. When the last dialog closes, only that dialog's
                    // two participants get a leave time here.
                    if (!callSession.GetDialogs().Any(x => x.IsActive))
                    {
                        var fromParticipant = callSession.GetParticipant(dialog.FromParticipantId);
                        if (fromParticipant != null)
                        {
                            fromParticipant.LeaveTime = DateTime.UtcNow;
                        }

                        var toParticipant = callSession.GetParticipant(dialog.ToParticipantId);
                        if (toParticipant != null)
                        {
                            toParticipant.LeaveTime = DateTime.UtcNow;
                        }

                        // A received BYE uses BeginEndCall. The 200 OK to BYE path in
                        // HandleSIPResponse calls EndCall directly.
                        _callManager.BeginEndCall(callSession.CallId);
                    }
                }
                else
                {
                    _logger.Warning("CallId: {CallId} - Could not find specific dialog for BYE. Call session state will be managed by CallManager.", callSession.CallId);
                }
                break;
        }

        return (callSession, dialog);
    }

    /// <summary>
    /// The call's state becomes Cancelled only when the dialog matching the CANCEL headers is
    /// found, and then whether or not other dialogs are still active. Without a match, the session
    /// is returned with no dialog, so nothing is forwarded.
    /// </summary>
    private (CallSession? callSession, Dialog? dialog) HandleCancel(CallSession callSession, SIPRequest sipRequest)
    {
        if (callSession == null)
        {
            _logger.Warning("CallId: {CallId} - Received CANCEL for a non-existent session.", sipRequest.Header.CallId);
            // It's possible to receive a CANCEL after a final response was sent but before the ACK.
            // In that case, the call might have already been terminated.
            // If we can't find the session, we just log it and do nothing.
            return (null, null);
        }
        
        _logger.Information("CallId: {CallId} - Received CANCEL request. Terminating call initiation.", callSession.CallId);
        
        var dialogKey = SIPUtils.GenerateDialogKey(sipRequest.Header);
        var dialog = callSession.GetDialogByKey(dialogKey);

        // Both participants become CANCELLED rather than LEFT, which separates an abandoned setup
        // from a normal hang-up.
        if (dialog != null)
        {
            dialog.FromParticipantState = ParticipantState.CANCELLED;
            dialog.ToParticipantState = ParticipantState.CANCELLED;
            dialog.IsActive = false;
            dialog.State = DialogState.Terminated;
            dialog.TerminationReason = "CANCEL received";
            dialog.LastSeen = DateTime.UtcNow;
            
            callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Terminated, "CANCEL received");
        }
        else
        {
            _logger.Warning("CallId: {CallId} - Could not find a specific dialog for CANCEL request.", callSession.CallId);
            return (callSession, null);
        }
        
        callSession.State = CallSession.CallState.Cancelled;
        return (callSession, dialog);
    }

    /// <summary>
    /// Responses never create a session, so with no session the response is only logged. A session
    /// found here is returned even when no dialog is updated.
    /// </summary>
    private async Task<(CallSession? callSession, Dialog? dialog)> HandleSIPResponse(CallSession callSession,
        SIPResponse sipResponse)
    {
        if (callSession == null)
        {
            _logger.Debug("CallSession not found for CallId: {callId}", sipResponse.Header.CallId);
            _logger.Debug(sipResponse.ShortDescription);
            return (null, null);
        }

        // The dialog is found by Call-ID alone, because responses are matched before their To tag
        // is known. The same dialog object is used by every branch below.
        var dialog = callSession.GetDialogByCallId(sipResponse.Header.CallId);
        // Only a 200 to an INVITE confirms a dialog. A 200 to any other method goes through the
        // switch, where only the BYE case acts on it.
        if (sipResponse.Header.CSeqMethod == SIPMethodsEnum.INVITE && sipResponse.Status == SIPResponseStatusCodesEnum.Ok)
        {
            // With no dialog, the 200 OK changes nothing: no SDP is applied and the call is not
            // started.
            if (dialog == null)
            {
                _baseLogger.Debug("CallId: {CallId} - No dialog found for INVITE response", callSession.CallId);
                return (callSession, null);
            }
            
            // Update dialog with To tag if it was missing
            if (dialog != null && dialog.ToTag == null && sipResponse.Header.To.ToTag != null)
            {
                // The dialog key includes the To tag, so learning the tag changes the key.
                // UpdateDialogKey moves the entry from the old key to the new one so that later
                // key-based lookups for ACK, BYE and CANCEL still find it. The same step is
                // repeated for 180 and 183 below.
                var oldKey = dialog.DialogKey;
                dialog.ToTag = sipResponse.Header.To.ToTag;
                callSession.UpdateDialogKey(oldKey, dialog.DialogKey);
            }

            // The answer SDP is applied before InitiateCall, so the call starts with the media
            // details from this response.
            _callManager.UpdateCallSessionUsingSDP(callSession, sipResponse.Body, sipResponse);
            // InitiateCall runs only while State still holds the enum's default value. Later 200
            // OKs on a session that has moved to another state, such as Active, skip it.
            if (callSession.State == default(CallSession.CallState))
            {
                await _callManager.InitiateCall(callSession);
            }

            // The dialog is confirmed and both participants become ACTIVE, even if an earlier
            // CANCEL or failure had marked them otherwise.
            dialog.IsActive = true;
            dialog.State = DialogState.Confirmed;
            dialog.AnsweredTime = DateTime.UtcNow;
            dialog.FromParticipantState = ParticipantState.ACTIVE;
            dialog.ToParticipantState = ParticipantState.ACTIVE;
            
            callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Confirmed, $"200 OK to INVITE: {sipResponse.ReasonPhrase}");

            // Any 200 OK to INVITE leaves the call Active, including a call previously set to
            // Cancelled.
            if (callSession.State != CallSession.CallState.Active)
            {
                callSession.State = CallSession.CallState.Active;
            }

            // Validate final participant count after call is successfully initiated
            if (!callSession.ValidateParticipantCount())
            {
                // A failed participant-count check is only logged; the call stays Active.
                var participants = callSession.GetParticipants();
                _logger.Warning("CallId: {CallId} - Post-initiation participant count validation failed. Current participants: {ParticipantList}", 
                    callSession.CallId, string.Join(", ", participants.Select(p => $"{p.Role}:{p.SIPUri}")));
            }
        }
        else
        {
            // Provisional responses move the dialog to Early. Only the five failure codes listed
            // end it, and any other status falls to the default branch.
            switch (sipResponse.Status)
            {
                case SIPResponseStatusCodesEnum.Trying:
                    _logger.Debug("CallId: {CallId} - Trying", callSession.CallId);
                    if (dialog != null)
                    {
                        dialog.State = DialogState.Early;
                        callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Early, "100 Trying");
                    }

                    // Status code 100 - This means that the request has been received successfully 
                    // and the server is processing it.
                    break;
                // The ringing side is always the To participant. A 180 can also be the first
                // response to carry the To tag, so it may re-key the dialog.
                case SIPResponseStatusCodesEnum.Ringing:
                    if (dialog != null)
                    {
                        dialog.ToParticipantState = ParticipantState.RINGING;
                        dialog.State = DialogState.Early;
                        if (dialog != null && dialog.ToTag == null && sipResponse.Header.To.ToTag != null)
                        {
                            var oldKey = dialog.DialogKey;
                            dialog.ToTag = sipResponse.Header.To.ToTag;
                            callSession.UpdateDialogKey(oldKey, dialog.DialogKey);
                        }
                        
                        callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Early, "180 Ringing");
                    }

                    // Status code 180 - This means that a resource is available, and the callee is 
                    // being alerted (e.g., their phone is ringing).
                    break;
                // SDP in a 183 is applied only when this same response supplies the missing To
                // tag. A 183 arriving after the tag is already known does not update media.
                case SIPResponseStatusCodesEnum.SessionProgress:
                    if (dialog != null)
                    {
                        dialog.State = DialogState.Early;
                        if (dialog != null && dialog.ToTag == null && sipResponse.Header.To.ToTag != null)
                        {
                            var oldKey = dialog.DialogKey;
                            dialog.ToTag = sipResponse.Header.To.ToTag;
                            callSession.UpdateDialogKey(oldKey, dialog.DialogKey);
                            if (sipResponse.Body != null)
                            {
                                _callManager.UpdateCallSessionUsingSDP(callSession, sipResponse.Body, sipResponse);
                            }
                        }
                        callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Early, "183 Session Progress");
                    }

                    // Status code 183 - This means that further information is being processed 
                    // and the call is not yet ringing.
                    break;
                # region Call Failure Status Codes
                // Only these codes fail a dialog. Other error statuses, such as 486 Busy Here's
                // neighbours 403 or 603, reach the default branch and change nothing.
                case SIPResponseStatusCodesEnum.NotFound:
                case SIPResponseStatusCodesEnum.RequestTimeout:
                case SIPResponseStatusCodesEnum.TemporarilyUnavailable:
                case SIPResponseStatusCodesEnum.BusyHere:
                case SIPResponseStatusCodesEnum.ServiceUnavailable:
                    return await HandleCallFailure(callSession, sipResponse, dialog);
                
                # endregion
                default:
                    // Only a 200 OK to BYE acts here. It sets the dialog's State to Terminated but
                    // leaves IsActive as it was, so the call ends only if every dialog was already
                    // inactive, for example after a received BYE or a failure.
                    if (sipResponse.Header.CSeqMethod == SIPMethodsEnum.BYE && sipResponse.Status == SIPResponseStatusCodesEnum.Ok)
                    {
                        var byeDialog = callSession.GetDialogByCallId(sipResponse.Header.CallId);
                        if (byeDialog != null)
                        {
                            byeDialog.State = DialogState.Terminated;
                            byeDialog.TerminationReason = "200 OK to BYE";
                            callSession.NotifyDialogStateChanged(byeDialog.Id, DialogState.Terminated, "200 OK to BYE");
                        }

                        // Before EndCall is awaited, the state is set to Ending so other code can
                        // see the call is closing.
                        if (!callSession.GetDialogs().Any(x => x.IsActive))
                        {
                            callSession.State = CallSession.CallState.Ending;
                            await _callManager.EndCall(callSession);
                        }
                    }

                    break;
            }
        }

        return (callSession, dialog);
    }

    /// <summary>
    /// Returning (null, null) in any case sends the caller on to HandleNewSession with the same
    /// Call-ID. That happens on a failed correlation, a null session or a session with no main
    /// dialog.
    /// </summary>
    private (CallSession?, Dialog?) HandleB2BUARequest(string? callId, SIPHeader? header, SIPRequest? sipRequest)
    {
        // The correlation match is left to CallManager. Only its success flag and the session it
        // returns are used.
        if (!_callManager.TryCorrelateB2BUALeg(sipRequest, out var callSession))
        {
            return (null, null);
        }

        if (callSession == null)
        {
            _baseLogger.Warning("CallId: {CallId} - Could not correlate B2BUA leg", callId);
            return (null, null);
        }
        

        // Get the existing main dialog to maintain call flow
        var mainDialog = callSession.GetMainDialog();
        // The main dialog is only checked for presence; nothing else here reads it.
        if (mainDialog == null)
        {
            _baseLogger.Warning("CallId: {CallId} - No main dialog found", callId);
            return (null, null);
        }

        // CRITICAL: Check if this B2BUA source port was already classified as external CALLTAKER
        // and reclassify it to prevent duplicate participants with same IP:port
        var existingParticipant = callSession.FindParticipantForB2BUAReclassification(header.From.FromURI.CanonicalAddress);
        Participant fromParticipant;
        
        // An existing external CALLTAKER at the same From address is reused and re-roled as B2BUA
        // rather than added again. Otherwise a participant is fetched or created with the B2BUA
        // role.
        if (existingParticipant != null)
        {
            // Reclassify the existing external CALLTAKER as B2BUA
            callSession.ReclassifyParticipant(existingParticipant.Id, "B2BUA");
            fromParticipant = existingParticipant;
            _logger.Information("CallId: {CallId} - Reclassified existing external CALLTAKER {ParticipantId} as B2BUA to prevent duplicate participants", 
                callSession.CallId, existingParticipant.Id);
        }
        else
        {
            // Create new B2BUA participant as normal
            fromParticipant = callSession.GetOrCreateParticipant("B2BUA", header.From.FromURI.CanonicalAddress, header.From.FromName);
        }
        // The To side is fetched or created as CALLTAKER, so a calltaker already in the session is
        // reused.
        var toParticipant = callSession.GetOrCreateParticipant("CALLTAKER", header.To.ToURI.CanonicalAddress, header.To.ToName);

        // Create a new dialog between the B2BUA participant and the C.A.D. participant
        // This represents the internal B2BUA <-> C.A.D. connection
        _baseLogger.Information("CallId: {CallId} - B2BUA Internal Dialog: B2BUA {B2BUAUri} -> CALLTAKER {CalltakerUri}", 
            callSession.CallId, fromParticipant.SIPUri, toParticipant.SIPUri);
            
        // The leg starts inactive with both sides CONNECTING and copies whatever From and To tags
        // the INVITE carries.
        var newDialog = new Dialog
        {
            Id = Guid.NewGuid().ToString(),
            CallId = sipRequest.Header.CallId,
            FromParticipantId = fromParticipant.Id,
            FromParticipantState = ParticipantState.CONNECTING,
            ToParticipantId = toParticipant.Id,
            ToParticipantState = ParticipantState.CONNECTING,
            FromTag = sipRequest.Header.From.FromTag,
            ToTag = sipRequest.Header.To.ToTag,
            FirstSeen = DateTime.UtcNow,
            LastSeen = DateTime.UtcNow,
            IsActive = false
        };

        // The dialog is stored in the session and linked to the leg's Call-ID before SDP is
        // applied, so the SDP update can find the dialog.
        callSession.AddOrUpdateDialog(newDialog);
        _callManager.AssociateDialogWithSession(newDialog.CallId, callSession.CallId);
        // Register the B2BUA correlation key to prevent duplicate participants from RTP packets
        _callManager.RegisterB2BUACorrelationKey(callSession);

        // Process SDP immediately to establish RTP sources for this dialog
        // This is critical for early RTP packets that arrive before the call is answered
        if (!string.IsNullOrEmpty(sipRequest.Body))
        {
            // The INVITE's SDP is applied right away, and the dialog is marked active and Early
            // without waiting for a 200 OK. Without this step, RTP sent before the answer could
            // not be matched to this leg.
            _logger.Information("CallId: {CallId} - Processing SDP immediately for B2BUA dialog to enable early RTP packet matching", callSession.CallId);
            _callManager.UpdateCallSessionUsingSDP(callSession, sipRequest.Body, sipRequest);
            
            // Mark dialog as active since we have RTP sources configured
            newDialog.IsActive = true;
            newDialog.State = DialogState.Early;
            _logger.Information("CallId: {CallId} - Marked B2BUA dialog {DialogId} as active for early RTP processing (State: Early)", callSession.CallId, newDialog.Id);
        }

        // Validate participant count before completing B2BUA processing
        if (!callSession.ValidateParticipantCount())
        {
            // As in the 200 OK path, a failed count check is only logged and the leg is still
            // returned.
            var participants = callSession.GetParticipants();
            _logger.Warning("CallId: {CallId} - B2BUA participant count validation failed. Current participants: {ParticipantList}", 
                callSession.CallId, string.Join(", ", participants.Select(p => $"{p.Role}:{p.SIPUri}")));
        }

        return (callSession, newDialog);
    }

    /// <summary>
    /// The session is registered with the CallManager before its participants and dialog exist, so
    /// it can be found by Call-ID while it is being set up.
    /// </summary>
    private (CallSession?, Dialog?) HandleNewSession(string? callId, SIPHeader? header, SIPRequest? sipRequest)
    {
        var callSession = _callSessionFactory();
        callSession.CallId = callId;
        callSession.LastSipActivity = DateTime.UtcNow;
        callSession.State = CallSession.CallState.New;
        _logger.Debug("CallId: {CallId} - Creating CallSession", callId);
        _callManager.TryAddCall(callId, callSession);
        
        // Add participants
        var fromParticipant = callSession.GetOrCreateParticipant("CALLER", header.From.FromURI.CanonicalAddress, header.From.FromName);
        // New calls always get a CALLER from the From header and a CALLTAKER from the To header,
        // looked up by canonical address.
        var toParticipant = callSession.GetOrCreateParticipant("CALLTAKER", header.To.ToURI.CanonicalAddress, header.To.ToName);
        
        // Create a new dialog for this request
        var newDialog = new Dialog
        {
            Id = Guid.NewGuid().ToString(),
            CallId = sipRequest.Header.CallId,
            FromParticipantId = fromParticipant.Id,
            FromParticipantState = ParticipantState.CONNECTING,
            ToParticipantId = toParticipant.Id,
            ToParticipantState = ParticipantState.CONNECTING,
            FromTag = sipRequest.Header.From.FromTag,
            ToTag = sipRequest.Header.To.ToTag,
            FirstSeen = DateTime.UtcNow,
            LastSeen = DateTime.UtcNow,
            IsActive = false
        };
        
        // The order is the same as the B2BUA path: store the dialog, link its Call-ID, register
        // the correlation key, then apply SDP. Unlike that path, the dialog stays inactive and
        // CONNECTING even when SDP is present.
        callSession.AddOrUpdateDialog(newDialog);
        _callManager.AssociateDialogWithSession(newDialog.CallId, callSession.CallId);
        // Register B2BUA correlation key for future packets from B2BUA SIP signaling port
        _callManager.RegisterB2BUACorrelationKey(callSession);


        // An INVITE without a body leaves media undefined until a 183 or 200 response supplies
        // SDP.
        if (!String.IsNullOrEmpty(sipRequest.Body))
        {
            _callManager.UpdateCallSessionUsingSDP(callSession, sipRequest.Body, sipRequest);
        }

        _logger.Debug("CallId: {CallId} - Created new session with {ParticipantCount} participants: {ParticipantList}", 
            callSession.CallId, callSession.GetParticipants().Count, 
            string.Join(", ", callSession.GetParticipants().Select(p => $"{p.Role}:{p.SIPUri}")));

        return (callSession, newDialog);
    }

    /// <summary>
    /// When HandleSIPResponse passes a null dialog, the lookup by Call-ID is tried again here. A
    /// failure still updates call state even if no dialog matches.
    /// </summary>
    private async Task<(CallSession? callSession, Dialog? dialog)> HandleCallFailure(CallSession? callSession, SIPResponse? sipResponse, Dialog? dialog = null)
    {
        if (callSession == null)
        {
            _logger.Warning("CallId: {CallId} - Received error response for non-existent session", sipResponse.Header.CallId);
            return (null, null);
        }

        _logger.Information("CallId: {CallId} - Call failed with {Status}: {ReasonPhrase}", 
            callSession.CallId, (int)sipResponse.Status, sipResponse.ReasonPhrase);

        // Update the specific dialog
        if (dialog == null)
        {
            dialog = callSession.GetDialogByCallId(sipResponse.Header.CallId);
        }
        if (dialog != null)
        {
            dialog.FromParticipantState = ParticipantState.FAILED;
            dialog.ToParticipantState = ParticipantState.FAILED;
            dialog.IsActive = false;
            dialog.State = DialogState.Failed;
            // The reason joins the numeric status and reason phrase. For example, status 486 with
            // phrase "Busy Here" gives "486 Busy Here".
            dialog.TerminationReason = $"{(int)sipResponse.Status} {sipResponse.ReasonPhrase}";
            dialog.LastSeen = DateTime.UtcNow;
            
            callSession.NotifyDialogStateChanged(dialog.Id, DialogState.Failed, dialog.TerminationReason);

            var fromParticipant = callSession.GetParticipant(dialog.FromParticipantId);
            if (fromParticipant != null)
            {
                fromParticipant.LeaveTime = DateTime.UtcNow;
            }

            var toParticipant = callSession.GetParticipant(dialog.ToParticipantId);
            if (toParticipant != null)
            {
                toParticipant.LeaveTime = DateTime.UtcNow;
            }
        }

        // The call ends only when no dialog is active. A failed B2BUA leg does not end a call
        // whose other dialogs are still up. When it does end, the state is Cancelled rather than
        // Ending.
        if (!callSession.GetDialogs().Any(x => x.IsActive))
        {
            callSession.State = CallSession.CallState.Cancelled;
            await _callManager.EndCall(callSession, true);
        }

        return (callSession, dialog);
    }
    
}
