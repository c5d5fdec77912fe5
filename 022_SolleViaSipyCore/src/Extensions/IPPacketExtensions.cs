using Microsoft.Extensions.Logging;
using PacketDotNet;
using SIPSorcery.SIP;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.UDP;

namespace SolleVia.Sipy.Core.Extensions;

/// <summary>
/// Reads the connection of a captured IP packet and turns its UDP/TCP payload into SIP, RTP or a
/// UDP subscription packet.
/// </summary>
public static class IPPacketExtensions
{
    private const int MoreFragmentsFlag = 0x1;

    public static bool IsFragment(this IPPacket packet) =>
        packet is IPv4Packet ipv4 && ((ipv4.FragmentFlags & MoreFragmentsFlag) != 0 || ipv4.FragmentOffset > 0);

    /// <summary>The last piece of a fragmented packet: its more-fragments flag is clear.</summary>
    public static bool IsFinalFragment(this IPv4Packet packet) => (packet.FragmentFlags & MoreFragmentsFlag) == 0;

    /// <summary>True when the packet carries a UDP or TCP payload that may hold SIP or RTP.</summary>
    public static bool IsProtocolEnvelope(this IPPacket packet) =>
        packet.PayloadPacket is UdpPacket or TcpPacket;

    public static bool TryGetPacketConnectionInfo(this IPPacket packet, out PacketConnectionInfo? info, ILogger? logger = null)
    {
        info = null;
        try
        {
            ushort sourcePort = 0, destinationPort = 0;
            // Only a first (or whole) packet carries the transport header.
            var carriesTransportHeader = packet is not IPv4Packet { FragmentOffset: > 0 };
            if (carriesTransportHeader && packet.PayloadPacket is TransportPacket transport)
            {
                sourcePort = transport.SourcePort;
                destinationPort = transport.DestinationPort;
            }
            info = new PacketConnectionInfo
            {
                SourceIPAddress = packet.SourceAddress.ToString(),
                SourcePort = sourcePort,
                DestinationIPAddress = packet.DestinationAddress.ToString(),
                DestinationPort = destinationPort,
                Id = packet is IPv4Packet v4 ? v4.Id : 0u,
            };
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogTrace(ex, "Could not read the connection of an IP packet");
            return false;
        }
    }

    public static bool TryExtractSIPPacket(this IPPacket packet, out SIPPacket? sipPacket, ILogger? logger = null,
        DateTimeOffset captureTimestamp = default)
    {
        sipPacket = null;
        if (!TryGetPayload(packet, out var payload) || !LooksLikeSip(payload) ||
            !packet.TryGetPacketConnectionInfo(out var info, logger))
        {
            return false;
        }

        var buffer = SIPMessageBuffer.ParseSIPMessage(payload, null, null);
        if (buffer == null) return false;
        var candidate = new SIPPacket { Packet = buffer, ConnectionInfo = info!, CaptureTimestamp = captureTimestamp };
        if (candidate.Request == null && candidate.Response == null)
        {
            logger?.LogDebug("Dropping SIP-like payload that does not parse, from {Connection}", info);
            return false;
        }
        sipPacket = candidate;
        return true;
    }

    public static bool TryExtractRTPPacket(this IPPacket packet, out RTPPacket? rtpPacket, ILogger? logger = null,
        DateTimeOffset captureTimestamp = default)
    {
        rtpPacket = null;
        if (packet.PayloadPacket is not UdpPacket udp || udp.PayloadData is not { Length: >= 12 } payload)
            return false;
        // RTCP shares the version bits; its packet types 200-204 sit where RTP keeps marker and type.
        if (payload[1] is >= 200 and <= 204)
            return false;
        if (!SIPSorcery.Net.RTPPacket.TryParse(payload, out var parsed, out _) ||
            !packet.TryGetPacketConnectionInfo(out var info, logger))
        {
            return false;
        }
        rtpPacket = new RTPPacket { Packet = parsed, ConnectionInfo = info!, CaptureTimestamp = captureTimestamp };
        return true;
    }

    public static bool TryExtractUdpPacket(this IPPacket packet, out UdpSubscriptionPacket? udpPacket, ILogger? logger = null,
        DateTimeOffset captureTimestamp = default)
    {
        udpPacket = null;
        if (packet.PayloadPacket is not UdpPacket udp || !packet.TryGetPacketConnectionInfo(out var info, logger))
            return false;
        udpPacket = new UdpSubscriptionPacket
        {
            ConnectionInfo = info!,
            Payload = udp.PayloadData?.ToArray() ?? Array.Empty<byte>(),
            Parent = packet,
            CaptureTimestamp = captureTimestamp,
        };
        return true;
    }

    private static bool TryGetPayload(IPPacket packet, out byte[] payload)
    {
        payload = packet.PayloadPacket switch
        {
            UdpPacket udp => udp.PayloadData,
            TcpPacket tcp => tcp.PayloadData,
            _ => null!,
        };
        return payload is { Length: > 0 };
    }

    /// <summary>A SIP message starts with a method token or "SIP/2.0"; RTP starts with a binary byte.</summary>
    internal static bool LooksLikeSip(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 8) return false;
        var first = payload[0];
        return first is >= (byte)'A' and <= (byte)'Z';
    }
}
