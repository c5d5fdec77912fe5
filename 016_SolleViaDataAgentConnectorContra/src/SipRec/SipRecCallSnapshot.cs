/*
 * Defines immutable call-snapshot records whose constructors validate and normalize every input
 * through SipRecContractGuard. Any existing instance therefore holds trimmed identifiers, defined
 * enum values and copied, null-free collections. Blank optional strings become null rather than
 * empty. Participants and media streams are built first and then passed to SipRecCallSnapshot,
 * which adds call-level checks: a non-default start time, non-null routing, and unique participant
 * and stream ids. Direction is the only member set by an initializer, so it is checked at init
 * time rather than in the constructor.
 */
using System.Runtime.CompilerServices;

namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

public sealed record SipRecCallParticipant
{
    public SipRecCallParticipant(
        string participantId,
        SipRecParticipantRole role,
        string? nameId = null,
        string? displayName = null,
        IReadOnlyDictionary<string, string>? extensionMetadata = null)
    {
        ParticipantId = SipRecContractGuard.Required(participantId, nameof(participantId));
        // Enum.IsDefined rejects values cast from numbers outside the enum, such as
        // (SipRecParticipantRole)99, which the type system alone would accept.
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }
        Role = role;
        NameId = SipRecContractGuard.Optional(nameId);
        DisplayName = SipRecContractGuard.Optional(displayName);
        // A null map yields an empty one, so ExtensionMetadata is never null. Keys and values are
        // trimmed and must not be blank.
        ExtensionMetadata = SipRecContractGuard.CopyDictionary(extensionMetadata, nameof(extensionMetadata));
    }

    public string ParticipantId { get; }
    public SipRecParticipantRole Role { get; }
    public string? NameId { get; }
    public string? DisplayName { get; }
    public IReadOnlyDictionary<string, string> ExtensionMetadata { get; }
}

public sealed record SipRecCallMediaStream
{
    public SipRecCallMediaStream(
        string streamId,
        string? sessionId,
        string? label,
        string? participantId,
        SipRecParticipantRole participantRole,
        IEnumerable<SipRecMediaEndpoint> advertisedEndpoints,
        IEnumerable<SipRecCodec> codecs,
        string? mediaType = null,
        bool isActive = true)
    {
        StreamId = SipRecContractGuard.Required(streamId, nameof(streamId));
        SessionId = SipRecContractGuard.Optional(sessionId);
        Label = SipRecContractGuard.Optional(label);
        ParticipantId = SipRecContractGuard.Optional(participantId);
        if (!Enum.IsDefined(participantRole))
        {
            throw new ArgumentOutOfRangeException(nameof(participantRole));
        }
        ParticipantRole = participantRole;
        // A null sequence becomes an empty list, but a null endpoint inside the sequence throws.
        AdvertisedEndpoints = SipRecContractGuard.CopyList(
            advertisedEndpoints,
            nameof(advertisedEndpoints));
        Codecs = SipRecContractGuard.CopyList(codecs, nameof(codecs));
        MediaType = SipRecContractGuard.Optional(mediaType);
        IsActive = isActive;

        // Runs on the copied list after all other checks; for example, two codecs that both have
        // payload type 0 make the constructor throw.
        if (Codecs.GroupBy(codec => codec.PayloadType).Any(group => group.Count() > 1))
        {
            throw new ArgumentException(
                "A media stream cannot contain duplicate payload types.",
                nameof(codecs));
        }
    }

    public string StreamId { get; }
    public string? SessionId { get; }
    public string? Label { get; }
    public string? ParticipantId { get; }
    public SipRecParticipantRole ParticipantRole { get; }
    public IReadOnlyList<SipRecMediaEndpoint> AdvertisedEndpoints { get; }
    public IReadOnlyList<SipRecCodec> Codecs { get; }
    public string? MediaType { get; }
    public bool IsActive { get; }
    /// <summary>
    /// A blank MediaType is stored as null and so yields false. Matching ignores case, so "AUDIO"
    /// also counts as audio.
    /// </summary>
    public bool IsAudio => string.Equals(MediaType, "audio", StringComparison.OrdinalIgnoreCase);
}

public sealed record SipRecNenaIdentifiers
{
    public SipRecNenaIdentifiers(string? callId, string? incidentId)
    {
        CallId = SipRecContractGuard.Optional(callId);
        IncidentId = SipRecContractGuard.Optional(incidentId);
        // Checked after trimming, so passing "  " for both ids counts as supplying none and
        // throws.
        if (CallId is null && IncidentId is null)
        {
            throw new ArgumentException("At least one NENA identifier must be supplied.");
        }
    }

    public string? CallId { get; }
    public string? IncidentId { get; }
}

public sealed record SipRecCallSnapshot
{
    private SipRecCallDirection _direction;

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
        CallId = SipRecContractGuard.Required(callId, nameof(callId));
        // A default DateTimeOffset is treated as unset, so a snapshot built without a real start
        // time fails here.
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
        Participants = SipRecContractGuard.CopyList(participants, nameof(participants));
        MediaStreams = SipRecContractGuard.CopyList(mediaStreams, nameof(mediaStreams));
        // May be null; when present, its own constructor already guarantees at least one
        // identifier.
        NenaIdentifiers = nenaIdentifiers;
        RecordedMediaId = SipRecContractGuard.Optional(recordedMediaId);
        BusinessMetadata = SipRecContractGuard.CopyDictionary(
            businessMetadata,
            nameof(businessMetadata));
        XCallId = SipRecContractGuard.Optional(xCallId);

        // Uniqueness uses ordinal comparison on the already-trimmed ids: "p1" and "P1" are
        // distinct, but " p1" and "p1" collide.
        SipRecContractGuard.EnsureUnique(
            Participants.Select(static value => value.ParticipantId),
            nameof(participants));
        SipRecContractGuard.EnsureUnique(
            MediaStreams.Select(static value => value.StreamId),
            nameof(mediaStreams));
    }

    public string CallId { get; }
    public DateTimeOffset StartedAt { get; }
    public SipRecTenantRouting TenantRouting { get; }
    public SipRecMetadataMode MetadataMode { get; }
    public IReadOnlyList<SipRecCallParticipant> Participants { get; }
    public IReadOnlyList<SipRecCallMediaStream> MediaStreams { get; }
    public SipRecNenaIdentifiers? NenaIdentifiers { get; }
    public string? RecordedMediaId { get; }
    public IReadOnlyDictionary<string, string> BusinessMetadata { get; }
    public string? XCallId { get; }

    public SipRecCallDirection Direction
    {
        get => _direction;
        // Validated in the init accessor because Direction is not a constructor parameter. If no
        // initializer sets it, the field keeps the enum's default value.
        init
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Direction));
            }

            _direction = value;
        }
    }
}
