namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// In-process implementation of <see cref="ISipRtpSource"/> that receives packets via direct
/// method calls.
/// </summary>
public sealed class InProcessSipRtpSource : IInProcessSipRtpSource
{
    /// <summary>
    /// Handlers run synchronously on the publishing thread. With no subscribers, a published packet
    /// is dropped.
    /// </summary>
    public event Action<SIP.SIPPacket>? SipPacketReceived;
    public event Action<RTP.RTPPacket>? RtpPacketReceived;

    /// <summary>Delivers a captured SIP packet to subscribers.</summary>
    public void PublishSip(SIP.SIPPacket packet) => SipPacketReceived?.Invoke(packet);

    /// <summary>Delivers a captured RTP packet to subscribers.</summary>
    public void PublishRtp(RTP.RTPPacket packet) => RtpPacketReceived?.Invoke(packet);
}
