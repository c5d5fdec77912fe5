/*
 * Carries one RTP packet's payload and header fields together with the participant and dialog it
 * was attributed to, its UDP endpoints and its capture and arrival times.
 */
using System.Net;

namespace ObmeNo.Models.Realtime;

public class RTPPacketInfo
{
    public required AudioEncodings Encoding { get; init; }
    public required ushort SequenceNumber { get; init; }
    public uint Timestamp { get; init; }
    public uint SSRC { get; set; }
    public required byte[] Payload { get; init; }
    public required string ParticipantId { get; set; }
    public required string DialogId { get; set; }

    public required IPEndPoint SourceEndpoint { get; init; }
    public required IPEndPoint DestinationEndpoint { get; init; }

    public DateTime PcapTimestamp { get; init; }
    /// <summary>
    /// Defaults to the UTC time the object is created unless an initializer sets it.
    /// </summary>
    public DateTime ArrivalTime { get; init; } = DateTime.UtcNow;

    public double ProcessingTime { get; set; }
}
