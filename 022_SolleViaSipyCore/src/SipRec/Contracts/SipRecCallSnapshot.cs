namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// An immutable snapshot of SIPREC information known for a call at a point in time.
/// </summary>
/// <param name="CallId">The SIP Call-ID of the call.</param>
/// <param name="StartedAt">The time the call began.</param>
/// <param name="TenantRouting">The tenant routing information for the call.</param>
/// <param name="MetadataMode">The flexibility of PCapture's SIPREC metadata templates.</param>
/// <param name="Participants">The known call participants.</param>
/// <param name="MediaStreams">The known media streams.</param>
/// <param name="NenaIdentifiers">NENA-specific identifiers, where non-empty.</param>
/// <param name="RecordedMediaId">The provider-visible recorded-media identifier.</param>
/// <param name="BusinessMetadata">Additional opaque business metadata.</param>
/// <param name="XCallId">The PCapture-specific Call-ID correlation value.</param>
public sealed record SipRecCallSnapshot
{
    /// <summary>
    /// The constructor never assigns this field. Unless Direction is set in an object initializer
    /// or a with-expression, it holds default(SipRecCallDirection), and the IsDefined check in init
    /// is never run.
    /// </summary>
    private SipRecCallDirection _direction;

    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecCallSnapshot"/> record.
    /// </summary>
    /// <param name="callId">The SIP Call-ID of the call.</param>
    /// <param name="startedAt">The time the call began.</param>
    /// <param name="tenantRouting">The tenant routing information for the call.</param>
    /// <param name="metadataMode">The flexibility of PCapture's SIPREC metadata templates.</param>
    /// <param name="participants">The known call participants.</param>
    /// <param name="mediaStreams">The known media streams.</param>
    /// <param name="nenaIdentifiers">NENA-specific identifiers, where non-empty.</param>
    /// <param name="recordedMediaId">The provider-visible recorded-media identifier.</param>
    /// <param name="businessMetadata">Additional opaque business metadata.</param>
    /// <param name="xCallId">The PCapture-specific Call-ID correlation value.</param>
    public SipRecCallSnapshot(
        string callId,
        DateTimeOffset startedAt,
        SipRecTenantRouting tenantRouting,
        SipRecMetadataMode metadataMode,
        IEnumerable<SipRecCallParticipant>? participants = null,
        IEnumerable<SipRecCallMediaStream>? mediaStreams = null,
        SipRecNenaIdentifiers? nenaIdentifiers = null,
        string? recordedMediaId = null,
        IReadOnlyDictionary<string, string>? businessMetadata = null,
        string? xCallId = null)
    {
        CallId = ContractGuard.Required(callId, nameof(callId));
        // default(DateTimeOffset) is treated as "not supplied". Any other value is accepted,
        // including times in the future.
        if (startedAt == default)
        {
            throw new ArgumentException("Call start time must be supplied.", nameof(startedAt));
        }

        ArgumentNullException.ThrowIfNull(tenantRouting);
        if (!Enum.IsDefined(metadataMode))
        {
            throw new ArgumentOutOfRangeException(nameof(metadataMode));
        }

        StartedAt = startedAt;
        TenantRouting = tenantRouting;
        MetadataMode = metadataMode;
        // Participants and streams are copied before the uniqueness checks, so the checks see
        // exactly what the record stores.
        Participants = ContractGuard.CopyList(participants, nameof(participants));
        MediaStreams = ContractGuard.CopyList(mediaStreams, nameof(mediaStreams));
        // Null means no NENA data. A non-null instance always carries at least one identifier,
        // which its own constructor enforces.
        NenaIdentifiers = nenaIdentifiers;
        RecordedMediaId = ContractGuard.Optional(recordedMediaId);
        // Metadata keys and values are trimmed and must be non-blank. Keys that only match after
        // trimming, like "k" and " k", throw as duplicates.
        BusinessMetadata = ContractGuard.CopyDictionary(businessMetadata, nameof(businessMetadata));
        XCallId = ContractGuard.Optional(xCallId);

        // Comparison is ordinal, so "A" and "a" are different participants. Stream identifiers
        // were already trimmed by their own constructor, so " s1" and "s1" collide.
        ContractGuard.EnsureUnique(Participants.Select(participant => participant.ParticipantId), nameof(participants), "participant");
        ContractGuard.EnsureUnique(MediaStreams.Select(stream => stream.StreamId), nameof(mediaStreams), "media stream");
    }

    /// <summary>
    /// Gets the SIP Call-ID of the call.
    /// </summary>
    public string CallId { get; }

    /// <summary>
    /// Gets the time the call began.
    /// </summary>
    public DateTimeOffset StartedAt { get; }

    /// <summary>
    /// Gets the tenant routing information for the call.
    /// </summary>
    public SipRecTenantRouting TenantRouting { get; }

    /// <summary>
    /// Gets the flexibility of PCapture's SIPREC metadata templates.
    /// </summary>
    public SipRecMetadataMode MetadataMode { get; }

    /// <summary>
    /// Gets the known call participants.
    /// </summary>
    public IReadOnlyList<SipRecCallParticipant> Participants { get; }

    /// <summary>
    /// Gets the known media streams.
    /// </summary>
    public IReadOnlyList<SipRecCallMediaStream> MediaStreams { get; }

    /// <summary>
    /// Gets the NENA-specific identifiers, where non-empty.
    /// </summary>
    public SipRecNenaIdentifiers? NenaIdentifiers { get; }

    /// <summary>
    /// Gets the provider-visible recorded-media identifier.
    /// </summary>
    public string? RecordedMediaId { get; }

    /// <summary>
    /// Gets additional opaque business metadata.
    /// </summary>
    public IReadOnlyDictionary<string, string> BusinessMetadata { get; }

    /// <summary>
    /// Gets the PCapture-specific Call-ID correlation value.
    /// </summary>
    public string? XCallId { get; }

    /// <summary>
    /// Gets the call direction, derived from SIPREC metadata when available or from media-stream roles.
    /// </summary>
    public SipRecCallDirection Direction
    {
        get => _direction;
        init
        {
            // This check only runs when Direction is set explicitly. Values copied by a
            // with-expression that does not name Direction are not checked again.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(Direction),
                    value,
                    "The SIPREC call direction is invalid.");
            }

            _direction = value;
        }
    }
}
