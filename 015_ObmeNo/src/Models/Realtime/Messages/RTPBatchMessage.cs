using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime.Messages;

/// <summary>
/// Message carrying a batch of RTP frames. Payload is the concatenation of every
/// frame's payload, in the order listed in Frames; each frame contributes
/// PayloadLength bytes.
/// </summary>
public class RTPBatchMessage : MessageBase
{
    public override string Type => "rtp_batch";
    /// <summary>
    /// Frame n's bytes start at the sum of PayloadLength over frames 0..n-1; with lengths 33 and
    /// 33, frame 1 spans bytes 33-65.
    /// </summary>
    public List<RTPBatchFrame> Frames { get; } = new();

    /// <summary>
    /// Concatenated payload bytes for all frames in order.
    /// </summary>
    [JsonIgnore]
    public byte[] Payload { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Per-frame metadata for one entry in an RTPBatchMessage.
/// PayloadLength tells how many bytes from the batch payload belong to this frame.
/// </summary>
public class RTPBatchFrame
{
    public required ushort Sequence { get; init; }
    public required uint Timestamp { get; init; }
    public required int PayloadLength { get; init; }
    public required string Encoding { get; init; }
}
