/*
 * String tags for realtime message kinds: RTP, SIP and RTP batches.
 */
namespace ObmeNo.Models.Realtime.Messages
{
    public static class MessageType
    {
        public const string RTP = "rtp";
        public const string SIP = "sip";
        public const string RTPBatch = "rtp_batch";
    }
}
