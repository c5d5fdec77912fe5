using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Allows recording-side SBC/media callbacks to adapt in-process SIP and RTP
/// objects into the existing packet model without injecting fake prepended
/// capture headers.
/// </summary>
public interface IInProcessSipRtpSource
{
    /// <summary>
    /// Raised when SIP signaling has been parsed into the shared SIP packet model.
    /// </summary>
    event Action<SIPPacket>? SipPacketReceived;

    /// <summary>
    /// Raised when RTP has been parsed into the shared RTP packet model.
    /// </summary>
    event Action<RTPPacket>? RtpPacketReceived;

    /// <summary>
    /// Publishes an already-adapted SIP packet into the recording pipeline.
    /// </summary>
    void PublishSip(SIPPacket packet);

    /// <summary>
    /// Publishes an already-adapted RTP packet into the recording pipeline.
    /// </summary>
    void PublishRtp(RTPPacket packet);
}
