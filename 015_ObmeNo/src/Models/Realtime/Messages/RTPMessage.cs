using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime.Messages;

/// <summary>
/// Single-frame RTP audio message.
/// </summary>
public class RTPMessage : MessageBase
{
    public override string Type => "rtp";
    public required string Encoding { get; set; }
    /// <summary>
    /// RTP sequence numbers wrap at 65535, matching ushort.
    /// </summary>
    public required ushort Sequence { get; set; }
    public required uint Timestamp { get; set; }

    /// <summary>
    /// RTP payload bytes.
    /// </summary>
    [JsonIgnore]
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
