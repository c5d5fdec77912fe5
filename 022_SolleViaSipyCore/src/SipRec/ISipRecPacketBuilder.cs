using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.SIP;

namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// Packet synthesis contract used by recording-session orchestration to turn normalized recording state into
/// the fake SIP/SIPREC packets consumed by the existing packet pipeline.
/// </summary>
public interface ISipRecPacketBuilder
{
    /// <summary>
    /// Builds the fake SIP/SIPREC packet sequence for one supported recording session.
    /// </summary>
    /// <param name="session">Supported recording session.</param>
    /// <param name="offerSdp">Offered session SDP containing endpoint metadata.</param>
    /// <param name="answerSdp">Optional answered session SDP.</param>
    /// <param name="timestamp">Optional timestamp for the synthesized packets.</param>
    /// <param name="sessionMetadata">Optional session-level key/value metadata.</param>
    /// <param name="sourceConnection">Observed source addressing to use for synthesized packets.</param>
    IReadOnlyList<SIPPacket> BuildPackets(
        SipRecSession session,
        string offerSdp,
        string? answerSdp = null,
        DateTimeOffset? timestamp = null,
        IReadOnlyDictionary<string, string?>? sessionMetadata = null,
        PacketConnectionInfo? sourceConnection = null);

    /// <summary>
    /// Builds a fake SIP BYE packet sequence using the same synthetic dialog identity as <paramref name="context"/>.
    /// </summary>
    /// <param name="context">Active synthetic call context.</param>
    /// <param name="timestamp">Optional timestamp for the synthesized packets.</param>
    /// <param name="sourceConnection">Observed source addressing to use for the synthesized packet.</param>
    IReadOnlyList<SIPPacket> BuildByePackets(
        SipRecSyntheticCallContext context,
        DateTimeOffset? timestamp = null,
        PacketConnectionInfo? sourceConnection = null);
}
