/*
 * Carries one RTP packet with its identifier and stream direction; ReceivedAt is DateTime.MinValue
 * unless set.
 */
using SolleVia.Sipy.Core.RTP;

namespace SolleVia.Pelvirel.Events;

public class RtpPacketReceivedEventArgs : EventArgs
{
   public string? CaptureId { get; init; }
   public required string SipToLrdiId { get; init; }
   public required RTPPacket Packet { get; init; }
   public required RtpDirection Direction { get; init; }
   public DateTime ReceivedAt { get; init; }
}
