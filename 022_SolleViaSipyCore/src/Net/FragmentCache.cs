/*
 * Reassembles fragmented IPv4 datagrams that carry UDP into one rebuilt IPv4 packet.
 * AssemblePacket builds a key from each fragment's Id and source and destination addresses, then
 * files the fragment into that key's FragmentGroup. The group returns a packet once it holds the
 * final fragment and its offsets run without a gap, and the cache then drops the group. Every call
 * also sweeps out groups older than the configured age, logging each one and recording a drop.
 * FragmentGroup sorts its fragments by offset, skips exact duplicates and joins their payloads
 * behind a UDP header taken from the first fragment.
 */
using SolleVia.Sipy.Core.Extensions;

using Microsoft.Extensions.Logging;

using PacketDotNet;
using PacketDotNet.Utils;

using System.Buffers;
using System.Buffers.Binary;
using System.Net;

namespace SolleVia.Sipy.Core.Net;

/// <summary>
/// Holds no locks, so callers must not share one instance across threads while AssemblePacket runs.
/// </summary>
public sealed class FragmentCache : IDisposable
{
  private readonly ILogger<FragmentCache> _logger;

  private readonly Monitoring.TelemetryHelper? _telemetryHelper;

  /// <summary>
  /// Age limit in seconds for a group. A group whose age is equal to or greater than this is
  /// discarded on the next call.
  /// </summary>
  private readonly int _maxAssemblySeconds;

  /// <summary>
  /// Maps the key from PacketConnectionInfo.ToPacketId to the group collecting that datagram's
  /// pieces. The key leaves out ports, so fragments that carry no UDP header still land in the same
  /// group.
  /// </summary>
  private readonly Dictionary<PacketId, FragmentGroup> _fragments;

  private bool _disposed;

  public FragmentCache(ILogger<FragmentCache> logger, Monitoring.TelemetryHelper? telemetryHelper = null, int maxAssemblySeconds = 30)
  {
    _logger = logger;
    _telemetryHelper = telemetryHelper;
    _maxAssemblySeconds = maxAssemblySeconds;
    _fragments = [];
  }

  /// <summary>
  /// Returns null for non-IPv4 input, for a fragment without connection info, and while a datagram
  /// is still incomplete. The expiry sweep runs in every one of these cases.
  /// </summary>
  public IPPacket? AssemblePacket(IPPacket fragment)
  {
    IPPacket? assembled = default;

    if (fragment is IPv4Packet ipv4Packet)
    {
      if (fragment.TryGetPacketConnectionInfo(out var info, _logger) &&
          info is not null)
      {
        var id = info.ToPacketId();

        _logger.LogTrace("Got fragment with id: {id}", id);

        if (_fragments.TryGetValue(id, out var _) is false)
        {
          _logger.LogTrace("Creating new group for fragment with id: {id}", id);
          _fragments[id] = new FragmentGroup();
        }

        // The group keeps this fragment even when it returns null, so later fragments build on it.
        assembled = _fragments[id].AddFragment(ipv4Packet);

        // a packet was assembled, remove the fragment group
        if (assembled is not null)
        {
          _logger.LogTrace("Removing group after assembly for fragment with id: {id}", id);
          // Dropping the group means a later datagram that reuses the same key starts with an
          // empty group and is not mixed with this one.
          _ = _fragments.Remove(id);
        }
      }
    }

    RemoveExpiredFragmentGroups();

    return assembled;
  }

  // Discard any reassembly group that has waited longer than the maximum
  // assembly time (the final fragment never arrived / packet was lost).
  private void RemoveExpiredFragmentGroups()
  {
    // A single timestamp is taken, so every group is measured against the same instant.
    DateTime now = DateTime.UtcNow;

    var expiredPackets = new List<PacketId>();

    foreach (var pair in _fragments)
    {
      var createdAt = pair.Value.CreatedAt;
      if ((now - createdAt).TotalSeconds >= _maxAssemblySeconds)
        expiredPackets.Add(pair.Key);
    }

    // Keys are collected first and removed in a second loop, because a Dictionary cannot be
    // changed while it is being enumerated.
    foreach (var packetId in expiredPackets)
    {
      var group = _fragments[packetId];
      _logger.LogWarning(
          "Discarding incomplete IP fragment group {Id} after {Seconds}s — {Count} fragment(s) received, final fragment {FinalSeen}; timed out waiting for the remaining fragments",
          packetId, _maxAssemblySeconds, group.FragmentCount, group.FinalFragmentSeen ? "seen" : "missing");

      _telemetryHelper?.RecordPacketDrop("fragment_reassembly_timeout");
      _ = _fragments.Remove(packetId);
    }
  }

  /// <summary>
  /// Repeat calls return early. Pending groups are cleared without any drop being recorded.
  /// </summary>
  public void Dispose()
  {
    if (_disposed)
    {
      return;
    }

    _logger.LogTrace("Disposing FragmentCache with {count} pending fragments", _fragments.Count);

    _fragments.Clear();

    _logger.LogTrace("FragmentCache disposed");

    _disposed = true;
  }
}

/// <summary>
/// Collects the fragments of one datagram. Reassembly is tried again after each new fragment is
/// added.
/// </summary>
public class FragmentGroup
{
  /// <summary>
  /// Set once, when the group is created. The cache's expiry sweep measures a group's age from this
  /// value.
  /// </summary>
  public readonly DateTime CreatedAt = DateTime.UtcNow;

  private bool _finalFragmentSeen = false;

  // Fragments are kept per group and reassembled by offset, so packets that NAT devices
  // re-fragment with differing boundaries can still be put back together.
  // Keep this family-specific; a future IPv6 cache would need a different fragment header layout.
  private readonly List<IPv4Packet> _fragments;

  public FragmentGroup()
  {
    _fragments = [];
  }
  public int FragmentCount => _fragments.Count;

  public bool FinalFragmentSeen => _finalFragmentSeen;

  /// <summary>
  /// Returns null for an exact duplicate, while the datagram is incomplete, or when assembly fails.
  /// </summary>
  public IPPacket? AddFragment(IPv4Packet fragment)
  {
    IPv4Packet? assembled = default;

    // Exact duplicate datagram fragments are redundant and must not contribute a second
    // payload copy. A duplicate with a different boundary still participates normally.
    if (IsExactDuplicate(fragment))
    {
      return default;
    }

    _fragments.Add(fragment);

    // This flag only goes from false to true, so fragments arriving after the final one cannot
    // clear it again.
    if (_finalFragmentSeen is false)
    {
      _finalFragmentSeen = fragment.IsFinalFragment();
    }

    // don't bother checking assembly unless we've already found
    // the last frag
    _ = TryAssemblePacket(out assembled);

    return assembled;
  }

  /// <summary>
  /// Any exception during assembly is swallowed. The method then returns false, and the group stays
  /// until more fragments arrive or it expires.
  /// </summary>
  private bool TryAssemblePacket(out IPv4Packet? assembled)
  {
    bool success = false;

    int totalPayload = 0;

    assembled = default;

    try
    {
      if (FragmentsReadyToAssemble(out totalPayload) &&
          AssembleFragments(totalPayload, out var assembledUdp) &&
          assembledUdp is not null)
      {
        // The fragments are already sorted at this point, so this is the offset-0 fragment and
        // supplies the addresses and parent frame.
        var firstFrag = _fragments.First();

        var packet = new IPv4Packet(firstFrag.SourceAddress, firstFrag.DestinationAddress)
        {
          ParentPacket = firstFrag.ParentPacket,
          PayloadPacket = assembledUdp,
        };

        // The values are recalculated before the checksum is computed, so the checksum covers the
        // new total length.
        packet.UpdateCalculatedValues();
        packet.UpdateIPChecksum();

        assembled = packet;

        success = true;
      }
    }
    catch
    {
      // ignore failures
    }

    return success;
  }

  private bool FragmentsReadyToAssemble(out int totalPayload)
  {
    bool ready = false;

    totalPayload = 0;

    if (_finalFragmentSeen)
    {
      // Sorting happens in place on each attempt, because fragments may arrive in any order.
      _fragments.Sort(new FragmentComparer());

      ready = FragmentsHaveNoOffsetGap(out totalPayload);
    }

    return ready;
  }

  private bool FragmentsHaveNoOffsetGap(out int totalPayload)
  {
    bool ready = true;

    totalPayload = 0;

    // FragmentOffset is measured in 8-byte units. Each fragment must start exactly where the
    // previous one ended; any gap or overlap leaves the group incomplete.
    int expectedOffset = 0;

    foreach (var fragment in _fragments)
    {
      if (fragment.FragmentOffset != expectedOffset)
      {
        ready = false;
        break;
      }

      // Worked example: TotalLength 1500 with HeaderLength 5 (20 bytes) gives 1480 data bytes,
      // which is 185 units, so the next fragment must have offset 185.
      int dataLength = fragment.TotalLength - (fragment.HeaderLength * 4);
      expectedOffset += dataLength / 8;

      // For a fragment parsed as a packet with a payload, only that payload's data is counted.
      // Otherwise the raw IP payload is counted.
      totalPayload += fragment.HasPayloadPacket ? fragment.PayloadPacket.PayloadData.Length : fragment.PayloadData.Length;
    }

    return ready;
  }

  /// <summary>
  /// Fails, leaving assembled null, when the first fragment did not parse as UDP. Without that UDP
  /// header the datagram cannot be rebuilt.
  /// </summary>
  private bool AssembleFragments(int totalPayload, out UdpPacket? assembled)
  {
    UdpPacket udpPacket;

    bool success = false;

    assembled = default;

    // The first 8 bytes are reserved for the UDP header. The fragment data is then copied after it
    // in offset order.
    byte[] payload = new byte[8 + totalPayload];
    int dataIndex = 8; /* start after where the UDP header will be */

    foreach (var frag in _fragments)
    {
      byte[] data = frag.HasPayloadPacket ? frag.PayloadPacket.PayloadData : frag.PayloadData;
      Array.Copy(data, 0, payload, dataIndex, data.Length);
      dataIndex += data.Length;
    }

    var firstFragment = _fragments.First();

    if (firstFragment is not null &&
          firstFragment.HasPayloadPacket &&
          firstFragment.PayloadPacket is UdpPacket firstUdp) /* grab the first UDP header */
    {
      // Each port is cast to short, turned to network byte order with HostToNetworkOrder, and its
      // two bytes are copied into the header.
      Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)firstUdp.SourcePort)), 0, payload, 0, 2);
      Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)firstUdp.DestinationPort)), 0, payload, 2, 2);
      Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(8 + payload.Length))), 0, payload, 4, 2);
      udpPacket = new UdpPacket(new ByteArraySegment(payload));
      udpPacket.UpdateCalculatedValues();

      assembled = udpPacket;

      success = true;
    }

    return success;
  }

  /// <summary>
  /// A fragment is an exact duplicate when a stored fragment has the same offset, flags,
  /// header length, data length and payload bytes.
  /// </summary>
  private bool IsExactDuplicate(IPv4Packet fragment)
  {
    // The cheap header fields are compared first. Payload bytes are read only for a stored
    // fragment whose fields all match.
    int offset = fragment.FragmentOffset;
    int flags = fragment.FragmentFlags;
    int headerLength = fragment.HeaderLength;
    int dataLength = fragment.TotalLength - (headerLength * 4);

    byte[]? fragmentPayload = null;
    foreach (var existing in _fragments)
    {
      if (existing.FragmentOffset != offset ||
        existing.FragmentFlags != flags ||
        existing.HeaderLength != headerLength ||
        existing.TotalLength - (existing.HeaderLength * 4) != dataLength)
      {
        continue;
      }

      // The incoming payload is read lazily and only once, however many stored fragments need a
      // byte comparison.
      if (fragmentPayload is null)
      {
        fragmentPayload = PayloadBytesOf(fragment);
      }

      var existingPayload = (ReadOnlySpan<byte>)PayloadBytesOf(existing);

      if (existingPayload.SequenceEqual(fragmentPayload))
      {
        return true;
      }
    }

    return false;
  }

  private static byte[] PayloadBytesOf(IPv4Packet fragment)
  {
    if (fragment.HasPayloadPacket is false)
    {
      // fragments without a parsed payload packet fall back to the raw payload data
      return fragment.PayloadData ?? [];
    }

    // Bytes of the parsed payload packet include its own header, so the header takes part in
    // duplicate detection.
    return fragment.PayloadPacket.Bytes;
  }

  /// <summary>
  /// Orders by FragmentOffset. A null on either side compares as equal.
  /// </summary>
  private class FragmentComparer : Comparer<IPv4Packet>
  {
    public override int Compare(IPv4Packet? a, IPv4Packet? b)
    {
      if (a is null || b is null)
      {
        return 0;
      }

      return a.FragmentOffset.CompareTo(b.FragmentOffset);
    }
  }
}

public class PacketConnectionInfo
{
  public required string SourceIPAddress { get; init; }

  public required UInt16 SourcePort { get; init; }

  public required string DestinationIPAddress { get; init; }

  public required UInt16 DestinationPort { get; init; }

  public required UInt32 Id { get; init; }

  /// <summary>
  /// Compares only this source IP and port with the other's destination IP and port. The other
  /// direction is not checked.
  /// </summary>
  public bool IsReverseMatch(PacketConnectionInfo reverse)
  {
    bool match = false;
    if (SourceIPAddress.Equals(reverse.DestinationIPAddress) &&
        SourcePort == reverse.DestinationPort)
    {
      match = true;
    }

    return match;
  }

  public override string ToString()
  {
    (object id, object srcIp, object srcPort, object dstIp, object dstPort) = 
    (
      Id,
      SourceIPAddress,
      SourcePort,
      DestinationIPAddress,
      DestinationPort
    );

    ReadOnlySpan<object> span = [id, srcIp, srcPort, dstIp, dstPort];

    string packetId = "(id[{0}]|src[{1}:{2}]|dst[{3}:{4}])";

    return string.Format(packetId, span);
  }

  /// <summary>
  /// Ports are left out here, unlike ToString, so only the Id and the two addresses decide fragment
  /// grouping.
  /// </summary>
  public PacketId ToPacketId()
  {
    ReadOnlySpan<object> info = [Id, SourceIPAddress, DestinationIPAddress];

    string packetId = "(id[{0}]|src[{1}]|dst[{2}])";

    string id = string.Format(packetId, info);

    return new PacketId(id);
  }
}

public class PacketId
{
  private readonly string Value;

  /// <summary>
  /// The value is trimmed, so ids that differ only in surrounding whitespace count as equal.
  /// </summary>
  public PacketId(string id) => Value = id.Trim();

  public override string ToString()
  {
    return Value;
  }

  public override bool Equals(object? obj)
  {
    if (obj is not PacketId pid)
    {
      return false;
    }

    // Uses ordinal, case-sensitive string equality. GetHashCode hashes the same value, so the two
    // stay consistent for Dictionary keys.
    return Value.Equals(pid.Value);
  }

  public override int GetHashCode()
  {
    return Value.GetHashCode();
  }
}
