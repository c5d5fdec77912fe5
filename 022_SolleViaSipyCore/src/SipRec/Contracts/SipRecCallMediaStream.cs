namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// A logical media stream within a call. Streams are modeled independently of codecs and endpoints.
/// </summary>
/// <param name="StreamId">The provider-visible media stream identifier.</param>
/// <param name="SessionId">The owning media session identifier, where one exists.</param>
/// <param name="Label">The human-readable stream label, where known.</param>
/// <param name="ParticipantId">The participant associated with this stream, where known.</param>
/// <param name="ParticipantRole">The role played by the participant associated with this stream.</param>
/// <param name="AdvertisedEndpoints">The RTP endpoints advertised for the stream.</param>
/// <param name="Codecs">The media codecs advertised for the stream.</param>
/// <param name="MediaType">The media type, usually <c>audio</c>.</param>
/// <param name="IsActive">Whether this stream remains active at snapshot time.</param>
public sealed record SipRecCallMediaStream
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecCallMediaStream"/> record.
    /// </summary>
    /// <param name="streamId">The provider-visible media stream identifier.</param>
    /// <param name="sessionId">The owning media session identifier, where one exists.</param>
    /// <param name="label">The human-readable stream label, where known.</param>
    /// <param name="participantId">The participant associated with this stream, where known.</param>
    /// <param name="participantRole">The role played by the participant associated with this stream.</param>
    /// <param name="advertisedEndpoints">The RTP endpoints advertised for the stream.</param>
    /// <param name="codecs">The media codecs advertised for the stream.</param>
    public SipRecCallMediaStream(
        string streamId,
        string? sessionId,
        string? label,
        string? participantId,
        SipRecParticipantRole participantRole,
        IEnumerable<SipRecMediaEndpoint>? advertisedEndpoints,
        IEnumerable<SipRecCodec>? codecs)
        : this(streamId, sessionId, label, participantId, participantRole, advertisedEndpoints, codecs, null, true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecCallMediaStream"/> record.
    /// </summary>
    /// <param name="streamId">The provider-visible media stream identifier.</param>
    /// <param name="sessionId">The owning media session identifier, where one exists.</param>
    /// <param name="label">The human-readable stream label, where known.</param>
    /// <param name="participantId">The participant associated with this stream, where known.</param>
    /// <param name="participantRole">The role played by the participant associated with this stream.</param>
    /// <param name="advertisedEndpoints">The RTP endpoints advertised for the stream.</param>
    /// <param name="codecs">The media codecs advertised for the stream.</param>
    /// <param name="mediaType">The media type, usually <c>audio</c>.</param>
    /// <param name="isActive">Whether this stream remains active at snapshot time.</param>
    public SipRecCallMediaStream(
        string streamId,
        string? sessionId,
        string? label,
        string? participantId,
        SipRecParticipantRole participantRole,
        IEnumerable<SipRecMediaEndpoint>? advertisedEndpoints,
        IEnumerable<SipRecCodec>? codecs,
        string? mediaType,
        bool isActive)
    {
        // Required and Optional trim, and Optional turns blank or whitespace-only text into null,
        // so " a1 " is stored as "a1" and "  " as null.
        StreamId = ContractGuard.Required(streamId, nameof(streamId));
        SessionId = ContractGuard.Optional(sessionId);
        Label = ContractGuard.Optional(label);
        ParticipantId = ContractGuard.Optional(participantId);

        // IsDefined rejects integers cast to the enum that match no declared member, such as
        // (SipRecParticipantRole)99.
        if (!Enum.IsDefined(participantRole))
        {
            throw new ArgumentOutOfRangeException(nameof(participantRole));
        }

        ParticipantRole = participantRole;
        // A null sequence becomes an empty list. A sequence holding a null entry throws. Callers
        // can later change their own collection without affecting this record.
        AdvertisedEndpoints = ContractGuard.CopyList(advertisedEndpoints, nameof(advertisedEndpoints));
        Codecs = ContractGuard.CopyList(codecs, nameof(codecs));
        // A blank media type becomes null, so IsAudio is false. The seven-argument constructor
        // passes null and true, so its streams are active but never report as audio.
        MediaType = ContractGuard.Optional(mediaType);
        IsActive = isActive;

        // Runs on the copied Codecs list, so the caller's sequence is not enumerated again. The
        // RTP payload type is the number a packet carries to name its codec, so two codecs both
        // using 0 would be ambiguous. Duplicate codecs with different payload types are allowed.
        IGrouping<byte, SipRecCodec>? duplicate = Codecs
            .GroupBy(codec => codec.PayloadType)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            // The message uses the trimmed StreamId, not the raw argument.
            throw new ArgumentException(
                $"Media stream '{StreamId}' contains duplicate RTP payload type {duplicate.Key}.",
                nameof(codecs));
        }
    }

    /// <summary>
    /// Gets the provider-visible media stream identifier.
    /// </summary>
    public string StreamId { get; }

    /// <summary>
    /// Gets the owning media session identifier, where one exists.
    /// </summary>
    public string? SessionId { get; }

    /// <summary>
    /// Gets the human-readable stream label, where known.
    /// </summary>
    public string? Label { get; }

    /// <summary>
    /// Gets the participant associated with this stream, where known.
    /// </summary>
    public string? ParticipantId { get; }

    /// <summary>
    /// Gets the role played by the participant associated with this stream.
    /// </summary>
    public SipRecParticipantRole ParticipantRole { get; }

    /// <summary>
    /// Gets the RTP endpoints advertised for the stream.
    /// </summary>
    public IReadOnlyList<SipRecMediaEndpoint> AdvertisedEndpoints { get; }

    /// <summary>
    /// Gets the media codecs advertised for the stream.
    /// </summary>
    public IReadOnlyList<SipRecCodec> Codecs { get; }

    /// <summary>
    /// Gets the media type, usually <c>audio</c>.
    /// </summary>
    public string? MediaType { get; }

    /// <summary>
    /// Gets whether this stream remains active at snapshot time.
    /// </summary>
    public bool IsActive { get; }

    /// <summary>
    /// Gets a value indicating whether this stream carries audio media.
    /// </summary>
    public bool IsAudio => string.Equals(MediaType, "audio", StringComparison.OrdinalIgnoreCase);
}
