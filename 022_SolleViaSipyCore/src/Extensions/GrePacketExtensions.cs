/*
 * Unwraps GRE-encapsulated IP traffic so the inner IPv4 or IPv6 packet can be parsed on its own.
 * TryExtractGreInnerPacket first rejects non-GRE packets and non-first IPv4 fragments. It then
 * uses PacketDotNet's parsed GrePacket when one exists and falls back to reading the GRE header
 * from the outer packet's raw bytes otherwise. Both paths branch on the GRE protocol field. The
 * payload is parsed as plain IP, as a bridged Ethernet frame, or as an ERSPAN Type II header
 * followed by an Ethernet frame. Every successful path ends in CreateIsolatedIpPacket, which
 * copies the inner bytes into a new array before parsing.
 */
using PacketDotNet;
using Microsoft.Extensions.Logging;
using Utils = PacketDotNet.Utils;

namespace SolleVia.Sipy.Core.Extensions;

/// <summary>
/// Extension methods for GRE (Generic Routing Encapsulation) packet handling.
/// </summary>
public static class GrePacketExtensions
{
    private const int GreProtocolNumber = 47;
    private const ushort EtherTypeTransparentEthernetBridging = 0x6558;
    private const ushort EtherTypeIPv4 = 0x0800;
    private const ushort EtherTypeIPv6 = 0x86DD;
    private const int MinEthernetHeaderSize = 14;
    private const int MinGreHeaderSize = 4;
    /// <summary>
    /// The GRE flag bits live in the first 16-bit word. Each set bit adds one 4-byte optional field
    /// after the base 4-byte header.
    /// </summary>
    private const ushort GreFlagChecksum = 0x8000;
    private const ushort GreFlagKey = 0x2000;
    private const ushort GreFlagSequence = 0x1000;
    private const int MinIpv4HeaderSize = 20;
    private const int EtherTypeOffset = 12;
    private const ushort EtherTypeErspanTypeII = 0x88BE;
    private const int ErspanTypeIIHeaderSize = 8;
    private const ushort EtherTypeVlan = 0x8100;
    /// <summary>
    /// An 802.1Q tag sits after the two MAC addresses. It moves the real EtherType from offset 12
    /// to offset 16 and grows the header from 14 to 18 bytes.
    /// </summary>
    private const int VlanEtherTypeOffset = 16;
    private const int VlanTagSize = 4;

    /// <summary>
    /// Determines whether the packet is a GRE packet.
    /// </summary>
    /// <param name="packet">The packet to check.</param>
    /// <returns>True if the packet is a GRE packet.</returns>
    public static bool IsGrePacket(this IPPacket packet)
    {
        // Only the outer IP protocol field is compared, so a GRE packet nested deeper than one
        // level is not detected here.
        return packet.Protocol == (ProtocolType)GreProtocolNumber;
    }

    /// <summary>
    /// Attempts to extract an inner IP packet from a GRE encapsulated packet.
    /// GRE packets wrap the original IP traffic and need to be unwrapped to
    /// access the actual SIP/RTP packets.
    /// </summary>
    /// <param name="outerPacket">The outer packet (potentially GRE encapsulated).</param>
    /// <param name="innerPacket">The extracted inner packet, or null if extraction failed.</param>
    /// <param name="logger">Optional logger for debugging extraction issues.</param>
    /// <returns>True if a valid inner packet was extracted.</returns>
    public static bool TryExtractGreInnerPacket(
        this IPPacket outerPacket, out IPPacket? innerPacket, ILogger? logger = null)
    {
        innerPacket = null;

        if (!outerPacket.IsGrePacket())
        {
            logger?.LogTrace("Packet is not a GRE packet (protocol={Protocol})", outerPacket.Protocol);
            return false;
        }

        // A fragment with a non-zero offset carries a later slice of the GRE payload, not its
        // header, so reading a GRE header from it would misinterpret payload bytes.
        if (outerPacket is IPv4Packet { FragmentOffset: > 0 })
        {
            logger?.LogTrace("Skipping GRE extraction for IP fragment (offset={Offset})", 
                ((IPv4Packet)outerPacket).FragmentOffset);
            return false;
        }

        // PacketDotNet's own decode is preferred when it produced a GrePacket; otherwise the GRE
        // header is decoded by hand from the bytes after the outer IP header.
        if (outerPacket.PayloadPacket is GrePacket grePacket)
        {
            return TryExtractFromGrePacket(grePacket, out innerPacket, logger);
        }

        logger?.LogTrace("PacketDotNet did not parse GRE packet, attempting manual extraction");
        return TryExtractGreManually(outerPacket, out innerPacket, logger);
    }

    /// <summary>
    /// Tries the already-decoded payload first, directly as IP or as IP inside Ethernet. If neither
    /// applies, it computes the GRE header length from the flags and dispatches on the GRE protocol
    /// type using the bytes that follow.
    /// </summary>
    private static bool TryExtractFromGrePacket(
        GrePacket grePacket, out IPPacket? innerPacket, ILogger? logger)
    {
        innerPacket = null;
        var protocolType = (ushort)grePacket.Protocol;

        if (grePacket.PayloadPacket is IPPacket directIpPayload)
        {
            innerPacket = CreateIsolatedIpPacket(directIpPayload.BytesSegment);
            return innerPacket != null;
        }

        if (grePacket.PayloadPacket is EthernetPacket ethernetPayload)
        {
            if (ethernetPayload.PayloadPacket is IPPacket ipFromEth)
            {
                innerPacket = CreateIsolatedIpPacket(ipFromEth.BytesSegment);
                return innerPacket != null;
            }
            
            // This covers the case where PacketDotNet parsed the Ethernet frame but not its IP
            // payload. A VLAN-tagged frame is one example; its real EtherType is read here at
            // offset 16.
            var ethSegment = ethernetPayload.BytesSegment;
            if (ethSegment.Length >= MinEthernetHeaderSize + MinIpv4HeaderSize)
            {
                var ipOffset = GetEthernetIpPayloadOffset(ethSegment);
                // A negative offset means an unsupported EtherType, and control falls through to
                // the raw-byte path below.
                if (ipOffset > 0)
                {
                    var ipSegment = new Utils.ByteArraySegment(
                        ethSegment.Bytes, 
                        ethSegment.Offset + ipOffset, 
                        ethSegment.Length - ipOffset);
                    return TryParseIpPacket(ipSegment, out innerPacket, logger);
                }
            }
        }

        var innerSegment = grePacket.BytesSegment;
        if (innerSegment.Length < MinGreHeaderSize)
        {
            logger?.LogTrace("GRE packet has no payload data");
            return false;
        }

        // The base header length is then adjusted by the optional fields, so the payload offset
        // depends on which flags are set.
        var greHeaderLength = CalculateGreHeaderLength(grePacket);

        // Equal lengths mean a header with no payload bytes, which is rejected as well as a
        // truncated one.
        if (innerSegment.Length <= greHeaderLength)
        {
            logger?.LogTrace("GRE packet too small for payload: total={Total}, header={Header}", 
                innerSegment.Length, greHeaderLength);
            return false;
        }

        var payloadOffset = innerSegment.Offset + greHeaderLength;
        var payloadLength = innerSegment.Length - greHeaderLength;
        var payloadSegment = new Utils.ByteArraySegment(innerSegment.Bytes, payloadOffset, payloadLength);

        // Values are matched as EtherTypes. IPv4 and IPv6 go straight to IP parsing, while bridged
        // Ethernet and ERSPAN first strip their framing; anything else is logged and fails.
        return protocolType switch
        {
            EtherTypeTransparentEthernetBridging => TryExtractFromEthernetBridging(
                payloadSegment, out innerPacket, logger),
            EtherTypeErspanTypeII => TryExtractFromErspan(
                payloadSegment, out innerPacket, logger),
            EtherTypeIPv4 => TryParseIpPacket(payloadSegment, out innerPacket, logger),
            EtherTypeIPv6 => TryParseIpPacket(payloadSegment, out innerPacket, logger),
            _ => LogUnsupportedProtocol(protocolType, logger)
        };
    }

    /// <summary>
    /// Worked example: key and sequence flags set with no checksum gives 4 + 4 + 4 = 12 bytes
    /// before the payload.
    /// </summary>
    private static int CalculateGreHeaderLength(GrePacket grePacket)
    {
        var headerLength = MinGreHeaderSize;

        if (grePacket.HasCheckSum)
            headerLength += 4;

        if (grePacket.HasKey)
            headerLength += 4;

        if (grePacket.HasSequence)
            headerLength += 4;

        return headerLength;
    }

    /// <summary>
    /// Returns the byte offset of the IP header inside an Ethernet frame, or -1 if the frame is too
    /// short or does not carry IPv4 or IPv6. For example, EtherType 0x8100 at bytes 12–13 with
    /// 0x0800 at bytes 16–17 yields 18; an untagged IPv4 frame yields 14.
    /// </summary>
    private static int GetEthernetIpPayloadOffset(Utils.ByteArraySegment ethSegment)
    {
        if (ethSegment.Length < MinEthernetHeaderSize)
            return -1;

        var bytes = ethSegment.Bytes;
        var offset = ethSegment.Offset;
        var etherType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
            bytes.AsSpan(offset + EtherTypeOffset, 2));

        var headerSize = MinEthernetHeaderSize;

        if (etherType == EtherTypeVlan)
        {
            // The tagged header needs 18 bytes before the inner EtherType at offset 16 can be read
            // safely.
            if (ethSegment.Length < MinEthernetHeaderSize + VlanTagSize)
                return -1;
            etherType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
                bytes.AsSpan(offset + VlanEtherTypeOffset, 2));
            headerSize = MinEthernetHeaderSize + VlanTagSize;
        }

        return etherType switch
        {
            EtherTypeIPv4 => headerSize,
            EtherTypeIPv6 => headerSize,
            _ => -1
        };
    }

    /// <summary>
    /// Mirrors the GrePacket path using raw big-endian reads. The GRE header starts right after the
    /// outer IP header, and its protocol field picks the same dispatch targets.
    /// </summary>
    private static bool TryExtractGreManually(
        IPPacket outerPacket, out IPPacket? innerPacket, ILogger? logger)
    {
        innerPacket = null;
        var segment = outerPacket.BytesSegment;
        var bytes = segment.Bytes;
        var offset = segment.Offset;

        int ipHeaderLength;
        switch (outerPacket)
        {
            case IPv4Packet ipv4:
                // HeaderLength counts 32-bit words, so an IPv4 header with no options (value 5)
                // gives 20 bytes.
                ipHeaderLength = ipv4.HeaderLength * 4;
                break;
            case IPv6Packet ipv6:
                ipHeaderLength = ipv6.HeaderLength * 4;
                break;
            default:
                logger?.LogTrace("Unsupported outer IP packet type");
                return false;
        }

        var greOffset = offset + ipHeaderLength;
        var greAvailableLength = segment.Length - ipHeaderLength;

        if (greAvailableLength < MinGreHeaderSize)
        {
            logger?.LogTrace("GRE payload too small: {Length} bytes", greAvailableLength);
            return false;
        }

        var greSpan = bytes.AsSpan(greOffset, greAvailableLength);
        // The first two bytes hold the flags and the next two hold the protocol EtherType, which
        // is why at least four bytes must be present.
        var flags = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(greSpan.Slice(0, 2));
        var protocolType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(greSpan.Slice(2, 2));

        var greHeaderLength = MinGreHeaderSize;
        // Example: flags 0xA000 have both the checksum and key bits set, giving a 12-byte header.
        if ((flags & GreFlagChecksum) != 0) greHeaderLength += 4;
        if ((flags & GreFlagKey) != 0) greHeaderLength += 4;
        if ((flags & GreFlagSequence) != 0) greHeaderLength += 4;

        if (greAvailableLength < greHeaderLength)
        {
            logger?.LogTrace("GRE payload too small for header: need {Need}, have {Have}", 
                greHeaderLength, greAvailableLength);
            return false;
        }

        var innerOffset = greOffset + greHeaderLength;
        var innerAvailableLength = greAvailableLength - greHeaderLength;
        var innerSegment = new Utils.ByteArraySegment(bytes, innerOffset, innerAvailableLength);

        logger?.LogTrace("GRE packet (manual): flags=0x{Flags:X4}, protocol=0x{Protocol:X4}, headerLen={HeaderLen}, innerLen={InnerLen}",
            flags, protocolType, greHeaderLength, innerAvailableLength);

        return protocolType switch
        {
            EtherTypeTransparentEthernetBridging => TryExtractFromEthernetBridging(
                innerSegment, out innerPacket, logger),
            EtherTypeErspanTypeII => TryExtractFromErspan(innerSegment, out innerPacket, logger),
            EtherTypeIPv4 => TryParseIpPacket(innerSegment, out innerPacket, logger),
            EtherTypeIPv6 => TryParseIpPacket(innerSegment, out innerPacket, logger),
            _ => LogUnsupportedProtocol(protocolType, logger)
        };
    }

    /// <summary>
    /// Treats the segment as a full Ethernet frame, skips its 14- or 18-byte header, and parses the
    /// rest as IP. An unsupported or short frame fails without logging.
    /// </summary>
    private static bool TryExtractFromEthernetBridging(
        Utils.ByteArraySegment innerSegment, out IPPacket? innerPacket, ILogger? logger)
    {
        innerPacket = null;

        var ipOffset = GetEthernetIpPayloadOffset(innerSegment);
        if (ipOffset < 0)
        {
            return false;
        }

        var ipSegment = new Utils.ByteArraySegment(
            innerSegment.Bytes, 
            innerSegment.Offset + ipOffset, 
            innerSegment.Length - ipOffset);

        return TryParseIpPacket(ipSegment, out innerPacket, logger);
    }

    private static bool TryExtractFromErspan(
        Utils.ByteArraySegment innerSegment, out IPPacket? innerPacket, ILogger? logger)
    {
        innerPacket = null;
        
        // Needs the 8-byte ERSPAN header plus at least a 14-byte Ethernet header, so 22 bytes at
        // minimum.
        if (innerSegment.Length < ErspanTypeIIHeaderSize + MinEthernetHeaderSize)
        {
            logger?.LogTrace("ERSPAN payload too small: {Length} bytes", innerSegment.Length);
            return false;
        }

        // The version is the high nibble of the first ERSPAN byte. Only version 1 is accepted,
        // because only that layout has the fixed 8-byte header skipped below.
        var version = (innerSegment.Bytes[innerSegment.Offset] >> 4) & 0x0F;
        if (version != 1)
        {
            logger?.LogTrace("Unexpected ERSPAN version: {Version}, expected 1 for Type II", version);
            return false;
        }

        var ethOffset = innerSegment.Offset + ErspanTypeIIHeaderSize;
        var ethSegment = new Utils.ByteArraySegment(
            innerSegment.Bytes, ethOffset, innerSegment.Length - ErspanTypeIIHeaderSize);

        return TryExtractFromEthernetBridging(ethSegment, out innerPacket, logger);
    }

    /// <summary>
    /// Wraps CreateIsolatedIpPacket with length checking and trace logging. Any exception is turned
    /// into a false result, so callers only branch on the return value.
    /// </summary>
    private static bool TryParseIpPacket(
        Utils.ByteArraySegment segment, out IPPacket? ipPacket, ILogger? logger)
    {
        ipPacket = null;

        // Twenty bytes is the minimum IPv4 header size, and the same threshold is applied to IPv6
        // input.
        if (segment.Length < MinIpv4HeaderSize)
        {
            logger?.LogTrace("IP payload too small: {Length} bytes", segment.Length);
            return false;
        }

        try
        {
            ipPacket = CreateIsolatedIpPacket(segment);

            if (ipPacket == null)
            {
                logger?.LogTrace("Failed to parse inner IP packet from {Length} byte segment", 
                    segment.Length);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            logger?.LogTrace(ex, "Failed to parse inner IP packet");
            return false;
        }
    }

    /// <summary>
    /// Copies the segment into a fresh array so the returned packet starts at offset 0 and does not
    /// reference the outer capture buffer. The IP version nibble of the first byte picks the
    /// parser; a version other than 4 or 6, or a constructor exception, yields null.
    /// </summary>
    private static IPPacket? CreateIsolatedIpPacket(Utils.ByteArraySegment segment)
    {
        if (segment.Length < MinIpv4HeaderSize)
            return null;

        try
        {
            var isolatedBytes = new byte[segment.Length];
            Buffer.BlockCopy(segment.Bytes, segment.Offset, isolatedBytes, 0, segment.Length);
            
            var isolatedSegment = new Utils.ByteArraySegment(isolatedBytes);

            var version = (isolatedBytes[0] >> 4) & 0x0F;

            return version switch
            {
                4 => new IPv4Packet(isolatedSegment),
                6 => new IPv6Packet(isolatedSegment),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false so it can serve directly as the default arm of the protocol switches.
    /// </summary>
    private static bool LogUnsupportedProtocol(ushort protocolType, ILogger? logger)
    {
        logger?.LogTrace("Unsupported GRE protocol type: 0x{Protocol:X4}", protocolType);
        return false;
    }
}
