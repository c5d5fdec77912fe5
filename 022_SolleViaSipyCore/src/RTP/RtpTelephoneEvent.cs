using System.Buffers.Binary;
using SIPSorcery.Net;

namespace SolleVia.Sipy.Core.RTP;

/// <summary>
/// The RTP payload types a participant's telephone events (RFC 4733) are sent with, as settled by
/// the SDP offer and answer.
/// </summary>
public sealed class RtpTelephoneEventNegotiation
{
    public const string TelephoneEventEncoding = "telephone-event";

    public static RtpTelephoneEventNegotiation None { get; } = new(Array.Empty<byte>());

    private readonly HashSet<byte> _payloadTypes;

    public RtpTelephoneEventNegotiation(IEnumerable<byte> payloadTypes) => _payloadTypes = new HashSet<byte>(payloadTypes);

    public IReadOnlyCollection<byte> PayloadTypes => _payloadTypes;

    public bool SupportsPayloadType(byte payloadType) => _payloadTypes.Contains(payloadType);

    /// <summary>The telephone-event payload types of the audio sections of an SDP body.</summary>
    public static IReadOnlyList<byte> ReadPayloadTypes(string? sdpBody)
    {
        if (string.IsNullOrWhiteSpace(sdpBody)) return Array.Empty<byte>();
        SDP sdp;
        try
        {
            sdp = SDP.ParseSDPDescription(sdpBody);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
        return sdp.Media
            .Where(m => m.Media == SDPMediaTypesEnum.audio && m.Port > 0)
            .SelectMany(m => m.MediaFormats)
            .Where(f => f.Key is >= 0 and <= 127 &&
                        string.Equals(f.Value.Name(), TelephoneEventEncoding, StringComparison.OrdinalIgnoreCase))
            .Select(f => (byte)f.Key)
            .Distinct()
            .ToList();
    }
}

/// <summary>One logical telephone event (RFC 4733 section 2.3): a DTMF digit or a hook flash.</summary>
public sealed record RtpTelephoneEvent(byte EventCode, uint RtpTimestamp, uint SyncSource, ushort Duration, bool IsEnd)
{
    private const string DtmfCharacters = "0123456789*#ABCD";

    public bool IsHookFlash => EventCode == 16;

    public bool TryGetDtmfCharacter(out char character)
    {
        if (EventCode < DtmfCharacters.Length)
        {
            character = DtmfCharacters[EventCode];
            return true;
        }
        character = default;
        return false;
    }
}

/// <summary>
/// Turns the packet train of telephone events into one event each: every packet of an event
/// carries the same RTP timestamp, and end packets are sent three times.
/// </summary>
public sealed class RtpTelephoneEventDetector
{
    private readonly Dictionary<uint, uint> _lastEventTimestamp = new();

    public bool TryObserve(RTPPacket packet, RtpTelephoneEventNegotiation negotiation, out RtpTelephoneEvent? telephoneEvent)
    {
        telephoneEvent = null;
        var rtp = packet.Packet;
        if (rtp?.Header is not { } header || !negotiation.SupportsPayloadType((byte)header.PayloadType))
            return false;
        var payload = rtp.Payload;
        if (payload == null || payload.Length < 4)
            return false;
        if (_lastEventTimestamp.TryGetValue(header.SyncSource, out var last) && last == header.Timestamp)
            return false;
        _lastEventTimestamp[header.SyncSource] = header.Timestamp;
        telephoneEvent = new RtpTelephoneEvent(
            payload[0],
            header.Timestamp,
            header.SyncSource,
            BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(2)),
            (payload[1] & 0x80) != 0);
        return true;
    }
}
