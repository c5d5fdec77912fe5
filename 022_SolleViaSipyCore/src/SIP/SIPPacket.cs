using SIPSorcery.SIP;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.SipRec;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// One captured (or synthesized) SIP message with the addresses it travelled between and its
/// capture and processing times. Request or Response is parsed from the message once, on first use.
/// </summary>
public class SIPPacket
{
    private SIPMessageBuffer _packet = null!;
    private bool _parsed;
    private SIPRequest? _request;
    private SIPResponse? _response;
    private string? _sipRecMetadata;
    private bool _sipRecMetadataSet;

    public SIPMessageBuffer Packet
    {
        get => _packet;
        init => _packet = value;
    }

    public PacketConnectionInfo ConnectionInfo { get; init; } = null!;

    /// <summary>Capture device time of the packet.</summary>
    public DateTimeOffset CaptureTimestamp { get; init; }

    /// <summary>Wall clock and Stopwatch time at which the buffer handed the packet on.</summary>
    public DateTimeOffset CaptureReceiveTime { get; set; }
    public long CaptureReceiveTimestamp { get; set; }

    /// <summary>Wall clock and Stopwatch time at which the user agent server began processing.</summary>
    public DateTimeOffset ProcessingStartTime { get; set; }
    public long ProcessingStartTimestamp { get; set; }

    /// <summary>Set once the packet is known to belong to a SIPREC session.</summary>
    public bool IsSipRec { get; set; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>>? ParticipantMetadata { get; init; }
    public IReadOnlyDictionary<string, string>? SessionMetadata { get; init; }
    public int? SipRecActiveAudioStreamCount { get; init; }

    public SIPRequest? Request
    {
        get
        {
            EnsureParsed();
            return _request;
        }
    }

    public SIPResponse? Response
    {
        get
        {
            EnsureParsed();
            return _response;
        }
    }

    private SIPHeader? Header => Request?.Header ?? Response?.Header;

    public string? CallId => Header?.CallId;

    /// <summary>The rs-metadata part of a multipart SIPREC body, when there is one.</summary>
    public string? SipRecMetadata
    {
        get
        {
            if (_sipRecMetadataSet) return _sipRecMetadata;
            _sipRecMetadataSet = true;
            var message = (SIPMessageBase?)Request ?? Response;
            var boundary = SipRecMultipartHelper.ParseBoundary(message?.Header.ContentType);
            if (boundary != null &&
                SipRecMultipartHelper.TryExtractParts(boundary, message!.Body, out _, out _, out var metadata, out _))
            {
                _sipRecMetadata = metadata;
            }
            return _sipRecMetadata;
        }
        init
        {
            _sipRecMetadata = value;
            _sipRecMetadataSet = true;
        }
    }

    /// <summary>The Recorded-Media header value, which some recorders send in place of metadata.</summary>
    public string? RecordedMediaId =>
        Header?.UnknownHeaders
            .Where(h => h.StartsWith("Recorded-Media:", StringComparison.OrdinalIgnoreCase))
            .Select(h => h["Recorded-Media:".Length..].Trim())
            .FirstOrDefault(v => v.Length > 0);

    /// <summary>An INVITE outside any dialog: its To header has no tag yet.</summary>
    public bool IsInitialInvite() =>
        Request is { Method: SIPMethodsEnum.INVITE } request && string.IsNullOrEmpty(request.Header.To?.ToTag);

    private void EnsureParsed()
    {
        if (_parsed) return;
        _parsed = true;
        if (_packet == null) return;
        try
        {
            if (_packet.SIPMessageType == SIPMessageTypesEnum.Request)
                _request = SIPRequest.ParseSIPRequest(_packet);
            else if (_packet.SIPMessageType == SIPMessageTypesEnum.Response)
                _response = SIPResponse.ParseSIPResponse(_packet);
        }
        catch (FormatException)
        {
            // A message whose first line or headers do not parse carries neither.
        }
    }
}
