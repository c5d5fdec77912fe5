using ObmeNo.Core.Logging;
using PacketDotNet;
using PacketDotNet.Utils;
using Serilog;
using SharpPcap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ObmeNo.Connectors.RealtimeAudio
{
    // A dedicated class to hold the result of a UDP packet processing attempt
    public class UdpReassemblyResult
    {
        public UdpPacket? ReassembledUdpPacket { get; init; }
        public bool IsCurrentPacketAFragment { get; init; }
        public bool ReassemblyCompletedThisCall { get; init; } // True if this specific call to ProcessPacket finished a full SIP reassembly

        // These pieces are essential for correctly logging the SIP message with its raw context
        public List<RawCapture>? ConstituentRawFragments { get; init; } // List of original RawCapture for the full SIP message
    }

    /// <summary>
    /// Keeps fragment state in an unsynchronized Dictionary. Calls must come from one thread at a
    /// time.
    /// </summary>
    public class UdpReassembler
    {
        // Dictionary to store fragments: (SrcIP, DstIP, IPID) -> List of FragmentInfo
        private readonly Dictionary<Tuple<IPAddress, IPAddress, ushort>, List<FragmentInfo>> _fragmentGroups = [];
        private readonly TimeSpan _fragmentGroupTimeout = TimeSpan.FromSeconds(30);

        public UdpReassemblyResult ProcessPacket(
            RawCapture rawCapture,
            IPv4Packet ipv4Packet,
            PacketCounterEnricher packetCounterEnricher)
        {
            // Runs on every call, so stale groups are dropped only while packets keep arriving.
            CleanupOldFragmentGroups();

            // We are only interested in UDP fragments or potential UDP packets that aren't fragmented
            if (ipv4Packet.Protocol != ProtocolType.Udp)
            {
                return new UdpReassemblyResult { IsCurrentPacketAFragment = false };
            }

            // FragmentOffset is in 8-byte units. For example, 185 means byte 1480.
            int fragmentOffsetBytes = ipv4Packet.FragmentOffset * 8;
            // Bit 0x01 of FragmentFlags is "more fragments".
            bool moreFragmentsFlag = (ipv4Packet.FragmentFlags & 0x01) != 0;
            bool isFragmented = (fragmentOffsetBytes > 0) || moreFragmentsFlag;

            // If the packet is not fragmented (or is already a complete UDP packet),
            // try to extract UDP packet directly.
            if (!isFragmented)
            {
                if (ipv4Packet.PayloadPacket is UdpPacket udpPacket)
                {
                    return new UdpReassemblyResult
                    {
                        ReassembledUdpPacket = udpPacket,
                        IsCurrentPacketAFragment = false,
                        ReassemblyCompletedThisCall = false, // This is a direct UDP packet, not a reassembled one
                        ConstituentRawFragments = [rawCapture] // This packet itself was the single fragment
                    };
                }
            }

            // If we reach here, it means it's a UDP fragment that needs reassembly.
            var key = new Tuple<IPAddress, IPAddress, ushort>(ipv4Packet.SourceAddress, ipv4Packet.DestinationAddress, ipv4Packet.Id);

            if (!_fragmentGroups.TryGetValue(key, out var value))
            {
                value = [];
                _fragmentGroups[key] = value;
            }

            // Create a cloned copy of the captured fragment
            var newFragment = new FragmentInfo(rawCapture);


            // Duplicate fragments, such as retransmissions or double captures, are detected by
            // offset. The first copy is kept.
            if (!value.Any(f => f.ParsedIPv4Packet.FragmentOffset == newFragment.ParsedIPv4Packet.FragmentOffset))
            {
                value.Add(newFragment);
            }

            // Reassembly is attempted on every fragment arrival, whatever the arrival order.
            if (TryReassemble(key, value, out var reassembledUdp, out var rawList))
            {
                // A group is removed only on success. Incomplete groups wait for the 30 s timeout.
                _fragmentGroups.Remove(key);
                return new UdpReassemblyResult
                {
                    ReassembledUdpPacket = reassembledUdp!,
                    IsCurrentPacketAFragment = true,
                    ReassemblyCompletedThisCall = true,
                    ConstituentRawFragments = rawList!
                };
            }

            return new UdpReassemblyResult { IsCurrentPacketAFragment = true }; // It was a fragment, but not yet complete
        }

        /// <summary>
        /// Attempts to reassemble a group of fragments into a complete UDP packet
        /// </summary>
        private static bool TryReassemble(
            Tuple<IPAddress, IPAddress, ushort> key,
            List<FragmentInfo> fragments,
            out UdpPacket? udpPacket,
            out List<RawCapture>? rawList)
        {
            udpPacket = null;
            rawList = null;

            // Until a fragment with "more fragments" clear is stored, the datagram cannot be
            // complete.
            if (fragments.All(f => (f.ParsedIPv4Packet.FragmentFlags & 0x01) != 0))
            {
                return false;
            }

            // Check for a packet that's part of the series but not the first.
            // Such a packet has a non-zero offset but no "more fragments" flag.
            fragments.Sort((a, b) => a.ParsedIPv4Packet.FragmentOffset.CompareTo(b.ParsedIPv4Packet.FragmentOffset));

            // The last fragment has "more fragments" clear and a non-zero offset.
            var isSequenceCompleteCandidate =
                fragments.Any(f => ((f.ParsedIPv4Packet.FragmentFlags & 0x01) == 0) &&
                                   (f.ParsedIPv4Packet.FragmentOffset > 0));
            if (!isSequenceCompleteCandidate)
            {
                return false; // Not the last fragment, so can't be complete
            }

            // Sort them by fragment offset
            fragments.Sort((a, b) => a.ParsedIPv4Packet.FragmentOffset.CompareTo(b.ParsedIPv4Packet.FragmentOffset));

            // Verify correct sequence and check for gaps
            int expectedOffset = 0;
            // Each fragment must start where the previous one ended. For example, a TotalLength of
            // 1500 with a 5-word header gives 1480 / 8 = 185 as the next offset.
            foreach (var fragment in fragments)
            {
                if (fragment.ParsedIPv4Packet.FragmentOffset != expectedOffset)
                {
                    return false; // Gap found, not a complete reassembly yet.
                }
                int headerLength = fragment.ParsedIPv4Packet.TotalLength - (fragment.ParsedIPv4Packet.HeaderLength * 4);
                expectedOffset += headerLength / 8; // Offset is in 8-byte units
            }

            // Where the first fragment parses as UDP, its 8-byte UDP header is excluded here and
            // rebuilt below.
            int totalPayloadLength = fragments.Sum(f =>
                f.ParsedIPv4Packet.HasPayloadPacket
                    ? f.ParsedIPv4Packet.PayloadPacket.PayloadData.Length
                    : f.ParsedIPv4Packet.PayloadData.Length);

            byte[] fullPayload = new byte[totalPayloadLength];
            int currentOffset = 0;

            foreach (var fragment in fragments)
            {
                var data = fragment.ParsedIPv4Packet.HasPayloadPacket
                    ? fragment.ParsedIPv4Packet.PayloadPacket.PayloadData
                    : fragment.ParsedIPv4Packet.PayloadData;

                Array.Copy(data, 0, fullPayload, currentOffset, data.Length);
                currentOffset += data.Length;
            }

            // Recreate the UDP packet from the reassembled payload
            var firstFragment = fragments.First();
            if (firstFragment.ParsedIPv4Packet.PayloadPacket is UdpPacket originalUdpHeader)
            {
                // The rebuilt header takes its ports from the first fragment and a length of 8
                // plus the payload, for example 3008 for 3000 bytes. Checksum bytes 6-7 start at
                // zero.
                byte[] reassembledUdpBytes = new byte[8 + fullPayload.Length]; // UDP Header (8 bytes) + payload
                // The cast to short wraps ports above 32767 but leaves their two bytes unchanged.
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)originalUdpHeader.SourcePort)), 0, reassembledUdpBytes, 0, 2);
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)originalUdpHeader.DestinationPort)), 0, reassembledUdpBytes, 2, 2);
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(8 + fullPayload.Length))), 0, reassembledUdpBytes, 4, 2);
                Array.Copy(fullPayload, 0, reassembledUdpBytes, 8, fullPayload.Length);

                udpPacket = new UdpPacket(new ByteArraySegment(reassembledUdpBytes));
                udpPacket.UpdateCalculatedValues();

                // Get the original raw fragments for logging
                rawList = [.. fragments.Select(f => f.ClonedRawCapture)];

                return true;
            }
            else
            {
                // If the first fragment does not parse as UDP, the group is kept until the
                // timeout.
                return false;
            }
        }

        /// <summary>
        /// Internal helper class to track fragment information
        /// </summary>
        private class FragmentInfo
        {
            public RawCapture ClonedRawCapture { get; }
            public IPv4Packet ParsedIPv4Packet { get; }
            public DateTime ReceivedTime { get; } = DateTime.UtcNow;

            /// <summary>
            /// The copy keeps the stored fragment independent of the caller's buffer for as long as
            /// the group waits.
            /// </summary>
            public FragmentInfo(RawCapture rawCapture)
            {
                // Create a deep copy of the packet data
                byte[] clonedData = new byte[rawCapture.Data.Length];
                Buffer.BlockCopy(rawCapture.Data, 0, clonedData, 0, clonedData.Length);

                var timeval = new PosixTimeval
                {
                    Seconds = rawCapture.Timeval.Seconds,
                    MicroSeconds = rawCapture.Timeval.MicroSeconds
                };

                ClonedRawCapture = new RawCapture(
                    rawCapture.LinkLayerType,
                    timeval,
                    clonedData
                );

                var parsedPacket = Packet.ParsePacket(rawCapture.LinkLayerType, clonedData);
                // Throws for frames without IPv4, and the exception leaves ProcessPacket.
                ParsedIPv4Packet = parsedPacket.Extract<IPv4Packet>() ?? throw new ArgumentException("Invalid IPv4 packet.");
            }
        }

        private void CleanupOldFragmentGroups()
        {
            var now = DateTime.UtcNow;
            var keysToRemove = _fragmentGroups
                .Where(kvp => now - kvp.Value[0].ReceivedTime > _fragmentGroupTimeout)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                _fragmentGroups.Remove(key);
            }
        }
    }
}
