using System.Net;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SolleVia.Sipy.Core.RTP;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// A dialog rebuilt from captured signalling: created from the initial INVITE, moved through its
/// states by the responses, ACK and BYE, with the SDP of offer and answer applied to its two
/// participants by <see cref="SIPDialogNegotiator"/>.
/// </summary>
public sealed class SIPDialog : ISIPDialogStateMachine, IDisposable
{
    public enum ParticipantRole
    {
        From,
        To,
    }

    private readonly ILogger _logger;
    private readonly SIPDialogNegotiator _negotiator;
    private readonly object _sync = new();
    private DateTime _packetTimestamp;

    internal SIPDialog(SIPPacket invite, string captureId, HashSet<IPAddress> sipAccounts,
        IReadOnlyDictionary<string, string>? inviteHeaders, ILogger logger)
    {
        var request = invite.Request ?? throw new ArgumentException("The dialog needs an INVITE request.", nameof(invite));
        _logger = logger;
        CaptureId = captureId;
        CallId = request.Header.CallId;
        EarlyKey = DialogKey.Create(CallId, request.Header.From?.FromTag, null);
        CurrentKey = EarlyKey;
        InitialInviteRawMessage = request.ToString();
        InviteHeaders = inviteHeaders ?? new Dictionary<string, string>();
        SessionMetadata = invite.SessionMetadata;
        SipRecActiveAudioStreamCount = invite.SipRecActiveAudioStreamCount;
        LastSipActivity = DateTime.UtcNow;

        From = new SIPParticipant(request.Header.From!.FromURI, false, sipAccounts, captureId, CallId, null, 1);
        To = new SIPParticipant(request.Header.To!.ToURI, false, sipAccounts, captureId, CallId, null, 1);
        From.ContactHost = request.Header.Contact?.FirstOrDefault()?.ContactURI.HostAddress ?? invite.ConnectionInfo?.SourceIPAddress;
        From.PAssertedIdentityUser = request.Header.PassertedIdentity.FirstOrDefault()?.URI.UserWithoutParameters;
        if (invite.ParticipantMetadata is { } participantMetadata)
        {
            // SIPREC participants come in From, To order.
            if (participantMetadata.Count > 0) CopyInto(From.Metadata, participantMetadata[0]);
            if (participantMetadata.Count > 1) CopyInto(To.Metadata, participantMetadata[1]);
        }

        _negotiator = new SIPDialogNegotiator(this, logger);
    }

    public string? CallId { get; }
    public string CaptureId { get; }
    public DialogKey CurrentKey { get; private set; }
    public DialogKey EarlyKey { get; }
    public DialogState CurrentState { get; private set; } = DialogState.Initial;
    public DialogState PreviousState { get; private set; } = DialogState.Unknown;
    public DateTime? EarlyTimestamp { get; private set; }
    public SIPParticipant From { get; }
    public SIPParticipant To { get; }
    public IReadOnlyDictionary<string, string>? SessionMetadata { get; }
    public IReadOnlyDictionary<string, string> InviteHeaders { get; }
    public string InitialInviteRawMessage { get; }
    public string? InitialInviteOkRawMessage { get; private set; }
    public int? SipRecActiveAudioStreamCount { get; }

    /// <summary>Wall clock of the last SIP message seen for the dialog (for expiry).</summary>
    internal DateTime LastSipActivity { get; private set; }

    internal bool IsFinished => CurrentState is DialogState.Completed or DialogState.Terminated or DialogState.Rejected;

    public event EventHandler<DialogCompletedEventArgs>? OnDialogCompleted;
    public event EventHandler<DialogStateChangedEventArgs>? OnDialogStateChanged;

    /// <summary>Feeds one captured message of this dialog.</summary>
    internal void Handle(SIPPacket packet)
    {
        _packetTimestamp = packet.CaptureTimestamp == default ? DateTime.UtcNow : packet.CaptureTimestamp.UtcDateTime;
        LastSipActivity = DateTime.UtcNow;
        if (packet.Request is { } request) ObserveRequest(request);
        else if (packet.Response is { } response) ObserveResponse(response);
    }

    public void ObserveRequest(SIPRequest request)
    {
        lock (_sync)
        {
            UpdateContact(request.Header, request.Header.From?.FromURI);
            _negotiator.HandleRequest(request);
            switch (request.Method)
            {
                case SIPMethodsEnum.ACK when CurrentState == DialogState.Confirmed:
                    MoveTo(DialogState.Established);
                    break;
                case SIPMethodsEnum.BYE when !IsFinished:
                case SIPMethodsEnum.CANCEL when CurrentState < DialogState.Confirmed:
                    MoveTo(DialogState.CompletionPending);
                    break;
            }
        }
    }

    public void ObserveResponse(SIPResponse response)
    {
        lock (_sync)
        {
            var header = response.Header;
            UpdateContact(header, header.To?.ToURI);
            _negotiator.HandleResponse(response);
            var code = response.StatusCode;
            if (header.CSeqMethod == SIPMethodsEnum.INVITE && CurrentState < DialogState.Confirmed)
            {
                // A final refusal that arrives in Initial passes through Early first, as any other refused dialog.
                if (code is > 100 and < 200 || code is >= 200 and < 300 || code >= 300 && CurrentState == DialogState.Initial)
                {
                    if (CurrentState == DialogState.Initial)
                    {
                        EarlyTimestamp = _packetTimestamp;
                        MoveTo(DialogState.Early);
                    }
                    if (!string.IsNullOrEmpty(header.To?.ToTag))
                        CurrentKey = DialogKey.Create(CallId, header.From?.FromTag, header.To.ToTag);
                }
                if (code == 180 && CurrentState == DialogState.Early)
                    MoveTo(DialogState.Ringing);
                else if (code == 183 && CurrentState is DialogState.Early or DialogState.Ringing)
                    MoveTo(DialogState.EarlyMedia);
                else if (code is >= 200 and < 300)
                {
                    InitialInviteOkRawMessage = response.ToString();
                    MoveTo(DialogState.Confirmed);
                }
                else if (code >= 300)
                {
                    Finish(DialogState.Rejected);
                }
            }
            else if (header.CSeqMethod == SIPMethodsEnum.INVITE && code >= 300 && CurrentState == DialogState.CompletionPending)
            {
                // 487 after CANCEL.
                Finish(DialogState.Terminated);
            }
            else if (header.CSeqMethod == SIPMethodsEnum.BYE && code >= 200 && CurrentState == DialogState.CompletionPending)
            {
                Finish(DialogState.Completed);
            }
        }
    }

    public void ForceTerminate()
    {
        lock (_sync)
        {
            if (!IsFinished) Finish(DialogState.Terminated);
        }
    }

    /// <summary>Ends a dialog whose BYE got no captured response within the grace time.</summary>
    internal void CompletePendingBye()
    {
        lock (_sync)
        {
            if (CurrentState == DialogState.CompletionPending) Finish(DialogState.Completed);
        }
    }

    /// <summary>
    /// Applies an SDP body to the participant that sent it: its first audio section's address
    /// (section or session connection), port and SSRC become where that participant's RTP is matched.
    /// </summary>
    public void ApplySdp(SIPParticipant? participant, ParticipantRole role, string? sdp, bool isAnswer, SIPResponse? response = null)
    {
        participant ??= role == ParticipantRole.From ? From : To;
        if (string.IsNullOrWhiteSpace(sdp)) return;
        SDP description;
        try
        {
            description = SDP.ParseSDPDescription(sdp);
        }
        catch (FormatException ex)
        {
            _logger.LogWarning(ex, "[CallId: {id}] Ignoring SDP that does not parse from {role}", CallId, role);
            return;
        }
        var audio = description.Media.FirstOrDefault(m => m.Media == SDPMediaTypesEnum.audio);
        if (audio == null)
        {
            _logger.LogDebug("[CallId: {id}] SDP from {role} has no audio section", CallId, role);
            return;
        }
        var address = (audio.Connection ?? description.Connection)?.ConnectionAddress;
        participant.UpdateMedia(address, audio.Port, audio.SsrcAttributes.FirstOrDefault()?.SSRC);
        _logger.LogDebug("[CallId: {id}] Applied {kind} SDP to {role}: {address}:{port}", CallId, isAnswer ? "answer" : "offer",
            role, address, audio.Port);
    }

    /// <summary>
    /// Each side sends telephone events with the payload type the other side listed (RFC 3264 6.1):
    /// the offerer with the answer's, the answerer with the offer's. Without the event on both sides
    /// neither may send it.
    /// </summary>
    public void ApplyNegotiatedTelephoneEventPayloadTypes(string offerBody, string? answerBody, ParticipantRole offerer)
    {
        var offered = RtpTelephoneEventNegotiation.ReadPayloadTypes(offerBody);
        var answered = RtpTelephoneEventNegotiation.ReadPayloadTypes(answerBody);
        var offererNegotiation = offered.Count > 0 && answered.Count > 0 ? new RtpTelephoneEventNegotiation(answered) : RtpTelephoneEventNegotiation.None;
        var answererNegotiation = offered.Count > 0 && answered.Count > 0 ? new RtpTelephoneEventNegotiation(offered) : RtpTelephoneEventNegotiation.None;
        (offerer == ParticipantRole.From ? From : To).SetTelephoneEventNegotiation(offererNegotiation);
        (offerer == ParticipantRole.From ? To : From).SetTelephoneEventNegotiation(answererNegotiation);
    }

    private void UpdateContact(SIPHeader header, SIPURI? senderUri)
    {
        var contactHost = header.Contact?.FirstOrDefault()?.ContactURI.HostAddress;
        if (contactHost == null) return;
        if (To.MatchesUri(senderUri) && !From.MatchesUri(senderUri)) To.ContactHost = contactHost;
        else if (From.MatchesUri(senderUri)) From.ContactHost ??= contactHost;
    }

    private void Finish(DialogState finalState)
    {
        MoveTo(finalState);
        OnDialogCompleted?.Invoke(this, new DialogCompletedEventArgs
        {
            Dialog = this,
            FinalState = finalState,
            CaptureId = CaptureId,
            CallId = CallId,
            PacketTimestamp = _packetTimestamp == default ? DateTime.UtcNow : _packetTimestamp,
        });
    }

    private void MoveTo(DialogState state)
    {
        if (state == CurrentState) return;
        PreviousState = CurrentState;
        CurrentState = state;
        _logger.LogDebug("[CallId: {id}] Dialog {key} {previous} -> {state}", CallId, CurrentKey, PreviousState, state);
        OnDialogStateChanged?.Invoke(this, new DialogStateChangedEventArgs
        {
            Dialog = this,
            PreviousState = PreviousState,
            NewState = state,
            CaptureId = CaptureId,
            CallId = CallId,
            PacketTimestamp = _packetTimestamp == default ? DateTime.UtcNow : _packetTimestamp,
        });
    }

    private static void CopyInto(Dictionary<string, string> target, IReadOnlyDictionary<string, string> source)
    {
        foreach (var (key, value) in source) target[key] = value;
    }

    public void Dispose()
    {
        From.Dispose();
        To.Dispose();
    }
}
