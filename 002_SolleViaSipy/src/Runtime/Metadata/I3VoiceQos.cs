#nullable enable

namespace SolleVia.Sipy.Runtime.Metadata
{
    /// <summary>
    /// Calculated v1-compatible I3VOICEQOS values for call-leg QoS records.
    /// </summary>
    /// <param name="MediaIpSourceAddr">Calculated MEDIAIP_SOURCE_ADDR value.</param>
    /// <param name="MediaIpDestAddr">Calculated MEDIAIP_DEST_ADDR value.</param>
    /// <param name="MediaUdpRtpSourcePort">Calculated MEDIAUDP_RTP_SOURCE_PORT value.</param>
    /// <param name="MediaUdpRtpDestPort">Calculated MEDIAUDP_RTP_DEST_PORT value.</param>
    /// <param name="MediaNumOfIpPktRxed">Calculated MEDIA_NUM_OF_IP_PKT_RXED value.</param>
    /// <param name="MediaNumOfIpPktTxed">Calculated MEDIA_NUM_OF_IP_PKT_TXED value.</param>
    /// <param name="MediaNumOfIpErroredPktRxed">Calculated MEDIA_NUM_OF_IP_ERRORED_PKT_RXED value.</param>
    /// <param name="MediaNumOfRtpPktRxed">Calculated MEDIA_NUM_OF_RTP_PKT_RXED value.</param>
    /// <param name="MediaNumOfRtpPktTxed">Calculated MEDIA_NUM_OF_RTP_PKT_TXED value.</param>
    /// <param name="MediaNumOfRtpPktLost">Calculated MEDIA_NUM_OF_RTP_PKT_LOST value.</param>
    /// <param name="MediaNumOfRtpPktDiscarded">Calculated MEDIA_NUM_OF_RTP_PKT_DISCARDED value.</param>
    /// <param name="MediaRtpJitter">Calculated MEDIA_RTP_JITTER value.</param>
    /// <param name="MediaRtpLatency">Calculated MEDIA_RTP_LATENCY value.</param>
    /// <param name="MediaNumOfRtcpPktRxed">Calculated MEDIA_NUM_OF_RTCP_PKT_RXED value.</param>
    /// <param name="MediaNumOfRtcpPktTxed">Calculated MEDIA_NUM_OF_RTCP_PKT_TXED value.</param>
    /// <param name="MediaFarEndPacketLostPercentage">Calculated MEDIA_FAR_END_PACKET_LOST_PERCENTAGE value.</param>
    /// <param name="MediaFarEndCumulativePacketLost">Calculated MEDIA_FAR_END_CUMULATIVE_PACKET_LOST value.</param>
    /// <param name="MediaFarEndInterarrivalJitter">Calculated MEDIA_FAR_END_INTERARRIVAL_JITTER value.</param>
    public sealed record I3VoiceQos(
        string? MediaIpSourceAddr,
        string? MediaIpDestAddr,
        int? MediaUdpRtpSourcePort,
        int? MediaUdpRtpDestPort,
        int? MediaNumOfIpPktRxed,
        int? MediaNumOfIpPktTxed,
        int? MediaNumOfIpErroredPktRxed,
        int? MediaNumOfRtpPktRxed,
        int? MediaNumOfRtpPktTxed,
        int? MediaNumOfRtpPktLost,
        int? MediaNumOfRtpPktDiscarded,
        int? MediaRtpJitter,
        int? MediaRtpLatency,
        int? MediaNumOfRtcpPktRxed,
        int? MediaNumOfRtcpPktTxed,
        int? MediaFarEndPacketLostPercentage,
        int? MediaFarEndCumulativePacketLost,
        int? MediaFarEndInterarrivalJitter);
}
