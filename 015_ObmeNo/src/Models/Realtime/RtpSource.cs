/*
 * One RTP media stream seen in a dialog: endpoint IP, port, codec, optional SSRC, and its start
 * and end times.
 */
namespace ObmeNo.Models.Realtime;

public class RtpSource
{
    public required string DialogId { get; set; }
    public required string Ip { get; set; }
    public required int Port { get; set; }
    public required string Codec { get; set; }
    public uint? SSRC { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
}
