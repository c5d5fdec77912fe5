namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Provider-agnostic RTP header data captured by the synchronous packet observer. The
/// payload is copied so retaining this value does not retain a capture-provider buffer.
/// </summary>
public sealed record SipRecRtpPacketInfo
{
    public SipRecRtpPacketInfo(
        byte payloadType,
        ushort sequenceNumber,
        uint timestamp,
        uint synchronizationSource,
        bool marker,
        ReadOnlyMemory<byte> payload)
    {
        // RTP carries the payload type in seven bits, so valid values are 0 to 127.
        if (payloadType > 127)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadType), "RTP payload type must be between 0 and 127.");
        }

        PayloadType = payloadType;
        SequenceNumber = sequenceNumber;
        Timestamp = timestamp;
        SynchronizationSource = synchronizationSource;
        Marker = marker;
        // ToArray copies, so the capture buffer may be reused once this returns; an empty payload
        // is stored as an empty array.
        Payload = payload.ToArray();
    }

    public byte PayloadType { get; }

    public ushort SequenceNumber { get; }

    public uint Timestamp { get; }

    public uint SynchronizationSource { get; }

    public bool Marker { get; }

    public ReadOnlyMemory<byte> Payload { get; }
}
