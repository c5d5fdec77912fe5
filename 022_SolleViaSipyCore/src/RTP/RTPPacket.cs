using SolleVia.Sipy.Core.Net;

namespace SolleVia.Sipy.Core.RTP;

/// <summary>A captured RTP packet with the addresses it travelled between.</summary>
public class RTPPacket
{
    public PacketConnectionInfo ConnectionInfo { get; init; } = null!;

    public SIPSorcery.Net.RTPPacket Packet { get; init; } = null!;

    public DateTimeOffset CaptureTimestamp { get; init; }
}

/// <summary>
/// Which RTP a listener wants: packets from or to IP:Port (and SSRC when set). Null fields match
/// anything.
/// </summary>
public class RTPStreamMatch
{
    public string? IP { get; init; }

    public ushort? Port { get; init; }

    public uint? SynchronizationSource { get; init; }

    public RTPStreamMatchDirection Direction { get; init; } = RTPStreamMatchDirection.Duplex;
}

/// <summary>
/// Drops RTP packets already seen, by SSRC and sequence number, keeping a window of the most recent
/// sequence numbers per stream (mirrored SPAN ports and VLANs deliver the same packet twice).
/// </summary>
public sealed class RTPDeduplicator
{
    private const int Window = 512;
    private readonly object _sync = new();
    private readonly Dictionary<uint, StreamWindow> _streams = new();

    public bool IsDuplicate(uint ssrc, ushort sequenceNumber)
    {
        lock (_sync)
        {
            if (!_streams.TryGetValue(ssrc, out var stream))
            {
                _streams[ssrc] = stream = new StreamWindow();
            }
            return !stream.Add(sequenceNumber);
        }
    }

    public void RemoveStream(uint ssrc)
    {
        lock (_sync) _streams.Remove(ssrc);
    }

    public void Clear()
    {
        lock (_sync) _streams.Clear();
    }

    private sealed class StreamWindow
    {
        private readonly HashSet<ushort> _seen = new();
        private readonly Queue<ushort> _order = new();

        public bool Add(ushort sequenceNumber)
        {
            if (!_seen.Add(sequenceNumber)) return false;
            _order.Enqueue(sequenceNumber);
            if (_order.Count > Window) _seen.Remove(_order.Dequeue());
            return true;
        }
    }
}
