using System.Net;
using SIPSorcery.SIP;
using SolleVia.Sipy.Core.RTP;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// One side of a dialog: its SIP identity, the media address its SDP announced, and the RTP sent
/// from that address. Packets that arrive before anyone subscribes are kept (bounded) and replayed
/// to the first subscriber.
/// </summary>
public sealed class SIPParticipant : IDisposable
{
    private const int MaxBufferedPackets = 500;

    public delegate void RtpPacketReceived(string? captureId, string? callId, RTPPacket packet, RTPStreamMatchDirection? direction);

    private readonly object _sync = new();
    private readonly Queue<(RTPPacket Packet, RTPStreamMatchDirection? Direction)> _buffered = new();
    private readonly Action<SIPParticipant>? _onHangup;
    private readonly string _correlationId;
    private readonly string? _callId;
    private RtpPacketReceived? _subscribers;
    private RtpTelephoneEventNegotiation _telephoneEventNegotiation = RtpTelephoneEventNegotiation.None;
    private bool _disposed;

    public SIPParticipant(
        SIPURI uri,
        bool isAlreadyOnCall,
        HashSet<IPAddress> sipAccounts,
        string correlationId,
        string? callID,
        Action<SIPParticipant>? onHangup,
        int audioChannelCount)
    {
        URI = uri;
        IsAlreadyOnCall = isAlreadyOnCall;
        SipAccounts = sipAccounts;
        _correlationId = correlationId;
        _callId = callID;
        _onHangup = onHangup;
        AudioChannelCount = audioChannelCount;
    }

    public string ParticipantId { get; } = Guid.NewGuid().ToString("N");
    public SIPURI URI { get; }
    public string User => URI.UserWithoutParameters;
    public string CanonicalAddress => URI.CanonicalAddress;
    public bool IsAlreadyOnCall { get; }
    public HashSet<IPAddress> SipAccounts { get; }
    public int AudioChannelCount { get; }

    /// <summary>Host of the participant's Contact header, once one was seen.</summary>
    public string? ContactHost { get; internal set; }

    public string? PAssertedIdentityUser { get; internal set; }

    public Dictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The address and port its SDP announced for audio; null before SDP or when audio is off.</summary>
    public string? MediaAddress { get; private set; }
    public ushort? MediaPort { get; private set; }
    public uint? MediaSyncSource { get; private set; }
    public bool HasAudio => MediaPort is > 0;

    /// <summary>Raised when SDP moved the participant's audio to another address or port.</summary>
    internal event Action<SIPParticipant>? MediaEndpointChanged;

    /// <summary>The media buffer callback bound to this participant (one per participant).</summary>
    internal Buffers.IMediaBuffer.RTPPacketReceived MediaCallback => _mediaCallback ??= HandleRTPPacket;
    private Buffers.IMediaBuffer.RTPPacketReceived? _mediaCallback;

    public RtpTelephoneEventNegotiation TelephoneEventNegotiation => Volatile.Read(ref _telephoneEventNegotiation);

    public event RtpPacketReceived? OnRTPPacketReceived
    {
        add { lock (_sync) _subscribers += value; }
        remove { lock (_sync) _subscribers -= value; }
    }

    public bool MatchesUri(SIPURI? uri)
    {
        if (uri == null) return false;
        if (string.Equals(uri.CanonicalAddress, CanonicalAddress, StringComparison.OrdinalIgnoreCase)) return true;
        // A B2BUA may rewrite the host; the same user on the same leg still identifies the side.
        return !string.IsNullOrEmpty(User) &&
               string.Equals(uri.UserWithoutParameters, User, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(uri.HostAddress, URI.HostAddress, StringComparison.OrdinalIgnoreCase);
    }

    public void SetTelephoneEventNegotiation(RtpTelephoneEventNegotiation negotiation) =>
        Volatile.Write(ref _telephoneEventNegotiation, negotiation ?? RtpTelephoneEventNegotiation.None);

    internal void UpdateMedia(string? address, int port, uint? syncSource)
    {
        var newPort = port is > 0 and <= ushort.MaxValue ? (ushort?)port : null;
        if (MediaAddress == address && MediaPort == newPort && MediaSyncSource == syncSource) return;
        MediaAddress = address;
        MediaPort = newPort;
        MediaSyncSource = syncSource;
        MediaEndpointChanged?.Invoke(this);
    }

    public void HandleRTPPacket(RTPPacket packet, RTPStreamMatchDirection? direction)
    {
        RtpPacketReceived? subscribers;
        lock (_sync)
        {
            if (_disposed) return;
            subscribers = _subscribers;
            if (subscribers == null)
            {
                _buffered.Enqueue((packet, direction));
                if (_buffered.Count > MaxBufferedPackets) _buffered.Dequeue();
                return;
            }
        }
        subscribers(_correlationId, _callId, packet, direction);
    }

    /// <summary>Subscribes and hands the handler every packet kept so far, in arrival order.</summary>
    public void SubscribeAndReplayBufferedPackets(RtpPacketReceived handler)
    {
        (RTPPacket Packet, RTPStreamMatchDirection? Direction)[] replay;
        lock (_sync)
        {
            replay = _buffered.ToArray();
            _buffered.Clear();
            _subscribers += handler;
        }
        foreach (var (packet, direction) in replay)
            handler(_correlationId, _callId, packet, direction);
    }

    /// <summary>Writes the payloads of the packets still held (not yet handed to a subscriber).</summary>
    public void WriteParticipantAudioBuffer(MemoryStream stream)
    {
        lock (_sync)
        {
            foreach (var (packet, _) in _buffered)
                stream.Write(packet.Packet.Payload);
        }
    }

    internal void Hangup() => _onHangup?.Invoke(this);

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _buffered.Clear();
            _subscribers = null;
        }
        MediaEndpointChanged = null;
    }
}
