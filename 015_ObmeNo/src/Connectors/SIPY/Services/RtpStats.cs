using System;

namespace ObmeNo.Connectors.SIPY.Services;
/// <summary>
/// Loss rate is a percentage of expected packets: 5 lost against 95 received gives 5 / (95 + 5) *
/// 100 = 5.
/// </summary>
public class RtpStats
{
    public long PacketCount;
    public long ByteCount;
    public long PacketsLost;
    public DateTime LastPacketTime;
    public ushort LastSequenceNumber;
    private readonly DateTime _startTime = DateTime.UtcNow;

    public double GetLossRate()
    {
        if (PacketCount == 0) return 0;
        return ((double)PacketsLost / (PacketCount + PacketsLost)) * 100;
    }

    public double GetBitrate()
    {
        // Elapsed time runs from when these stats were created to now, so the rate keeps falling
        // while no packets arrive.
        var elapsed = (DateTime.UtcNow - _startTime).TotalSeconds;
        if (elapsed > 0 && PacketCount > 0)
        {
            return (ByteCount * 8) / elapsed;
        }
        return 0;
    }
}
