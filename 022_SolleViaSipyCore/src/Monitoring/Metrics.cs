namespace SolleVia.Sipy.Core.Monitoring;

/// <summary>
/// Metric names emitted by the core capture and reassembly pipeline.
/// </summary>
internal static class Metrics
{
    // 1
    /// <summary>Successfully enqueued SIP + RTP packets per minute per Capture Service layer.</summary>
    public const string PacketCaptureRate = "gw.agent.realtime.packet.capture.rate";

    // 2
    /// <summary>Packets dropped at any inbound packet boundary per minute (NIC drops + ingress channel write-backs).</summary>

    public const string PacketDropCount = "gw.agent.realtime.packet.drop.count";

    // 3
    /// <summary>SIP/RTP parse error rate per minute (also increments <see cref="PacketDropCount"/>).</summary>

    public const string PacketParseErrors = "gw.agent.realtime.packet.parse.errors";

    // 4
    /// <summary>End-to-end producer-consumer latency histogram, in milliseconds.</summary>

    public const string PacketEnqueueLatency = "gw.agent.realtime.packet.enqueue.latency";

    // 5
    /// <summary>Ingress + capture-relay Channel Depth (occupancy/total-capacity, synchronous single-occupant read per tick).</summary>

    public const string PacketChannelDepth = "gw.agent.realtime.packet.channel.depth";

    // 6
    /// <summary>Producer waiters stalled on bounded Channel.TryWrite/UnboundedSingle.TryWrite (synchronous occupancy read per tick).</summary>
    public const string PacketChannelWaiters = "gw.agent.realtime.packet.channel.waiters";

    // 7
    /// <summary>SharpPcap CaptureStatistics Received packets — tick-change totals compatible with the Incrementing Counter tick model.</summary>
    public const string CaptureReceivedPackets = "gw.agent.realtime.capture.received.packets";

    // 8
    /// <summary>SharpPcap CaptureStatistics Dropped packets — tick-change totals compatible with the Incrementing Counter tick model.</summary>

    public const string CaptureDroppedPackets = "gw.agent.realtime.capture.dropped.packets";

    // 9
    /// <summary>SharpPcap CaptureStatistics Interface Dropped packets — tick-change totals compatible with the Incrementing Counter tick model.</summary>
    public const string CaptureInterfaceDroppedPackets = "gw.agent.realtime.capture.interface.dropped.packets";
}
