namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// A decoded RTP packet and its capture metadata.
/// </summary>
public sealed record SipRecMediaFrame : SipRecBridgeMessage
{
    /// <summary>
    /// Gets the SIP Call-ID associated with the recording session.
    /// </summary>
    public string CallId { get; }

    /// <summary>
    /// Gets the RFC 7865 SIPREC stream identifier.
    /// </summary>
    public string StreamId { get; }

    /// <summary>
    /// Gets the participant identifier declared in SIPREC metadata, when present.
    /// </summary>
    public string? ParticipantId { get; }

    /// <summary>
    /// Gets the role of <see cref="ParticipantId"/> in the recording session.
    /// </summary>
    public SipRecParticipantRole ParticipantRole { get; }

    /// <summary>
    /// Gets the packet source endpoint.
    /// </summary>
    public SipRecMediaEndpoint SourceEndpoint { get; }

    /// <summary>
    /// Gets the packet destination endpoint.
    /// </summary>
    public SipRecMediaEndpoint DestinationEndpoint { get; }

    /// <summary>
    /// Gets the negotiated or observed audio codec.
    /// </summary>
    public SipRecCodec Codec { get; }

    /// <summary>
    /// Gets the decoded RTP packet.
    /// </summary>
    public SipRecRtpPacketInfo Packet { get; }

    /// <summary>
    /// Gets the stream-sequence idempotency key for the frame.
    /// </summary>
    public SipRecMediaFrameKey IdempotencyKey =>
        new(CallId, StreamId, Packet.SynchronizationSource, Packet.SequenceNumber, Packet.Timestamp);

    /// <inheritdoc />
    public override SipRecBridgeMessageKind Kind => SipRecBridgeMessageKind.MediaFrame;

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecMediaFrame"/> class.
    /// </summary>
    /// <param name="callId">The SIP Call-ID value.</param>
    /// <param name="streamId">The SIPREC stream identifier.</param>
    /// <param name="participantId">The optional participant identifier.</param>
    /// <param name="participantRole">The participant role.</param>
    /// <param name="sourceEndpoint">The packet source endpoint.</param>
    /// <param name="destinationEndpoint">The packet destination endpoint.</param>
    /// <param name="codec">The negotiated or observed codec.</param>
    /// <param name="packet">The decoded RTP packet.</param>
    /// <param name="capturedAt">The original packet arrival time.</param>
    /// <param name="contractVersion">The bridge contract version.</param>
    public SipRecMediaFrame(
        string callId,
        string streamId,
        string? participantId,
        SipRecParticipantRole participantRole,
        SipRecMediaEndpoint sourceEndpoint,
        SipRecMediaEndpoint destinationEndpoint,
        SipRecCodec codec,
        SipRecRtpPacketInfo packet,
        DateTimeOffset capturedAt,
        int contractVersion = 1)
        : base(contractVersion, capturedAt)
    {
        // Each string is stored as soon as it passes its guard. Any later throw still leaves no
        // instance, so this order only decides which bad argument is reported first.
        CallId = ContractGuard.Required(callId, nameof(callId));
        StreamId = ContractGuard.Required(streamId, nameof(streamId));
        ParticipantId = ContractGuard.Optional(participantId);
        // Enums accept any cast integer, so IsDefined rejects values outside the declared
        // participant roles.
        if (!Enum.IsDefined(participantRole))
            throw new ArgumentOutOfRangeException(nameof(participantRole));
        // The four references are checked before the payload-type comparison, which reads codec
        // and packet.
        ArgumentNullException.ThrowIfNull(sourceEndpoint);
        ArgumentNullException.ThrowIfNull(destinationEndpoint);
        ArgumentNullException.ThrowIfNull(codec);
        ArgumentNullException.ThrowIfNull(packet);
        // The codec must describe the payload actually carried. For example, a codec with payload
        // type 0 paired with a packet of type 8 is rejected.
        if (codec.PayloadType != packet.PayloadType)
        {
            throw new ArgumentException(
                $"Codec payload type {codec.PayloadType} does not match RTP payload type {packet.PayloadType}.",
                nameof(codec));
        }

        // These are assigned only after every check has passed.
        ParticipantRole = participantRole;
        SourceEndpoint = sourceEndpoint;
        DestinationEndpoint = destinationEndpoint;
        Codec = codec;
        Packet = packet;
    }
}
