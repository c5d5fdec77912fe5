/*
 * Defines the immutable, validated records that a SIPREC capture server hands to its log or
 * ingestion consumers: call snapshots with participants and media streams, signaling addresses,
 * raw SIP captures, RTP packets, and the observation types built on them. Every constructor checks
 * its arguments and throws ArgumentException or ArgumentOutOfRangeException on default timestamps,
 * undefined enum values, out-of-range ports or payload types, and duplicate identifiers. Byte
 * buffers received as ReadOnlyMemory are copied with ToArray. Each observation passes through
 * SipRecServerObservation, which accepts only CurrentVersion. Lifecycle events add a per-call
 * sequence, and lifecycle and media events each expose an idempotency key for deduplicating
 * repeated deliveries.
 */
namespace SolleVia.SipRec.Core.Server;

using System.Collections.Generic;
using System.Net;

/// <summary>
/// Runtime contract metadata for the server-neutral SIPREC capture API.
/// </summary>
public static class SipRecServerContract
{
    /// <summary>
    /// Current raw completed call-lifecycle and media event schema version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Returns whether this log or ingestion process can consume the requested
    /// schema version without silently discarding data.
    /// </summary>
    public static bool IsSupported(int version) => version == CurrentVersion;
}

/// <summary>
/// Stable completed fact identity: exactly one occurrence per SIPREC call, sequence and event kind.
/// </summary>
public readonly record struct SipRecCallEventKey(
    string CallId,
    long Sequence,
    SipRecServerEventKind Kind);

/// <summary>
/// Stable media observation identity: one RTP packet header can appear in exactly one observation.
/// The sender timestamp is included because SIPREC endpoints may restart RTP sequences.
/// </summary>
public readonly record struct SipRecMediaFrameKey(
    string CallId,
    string StreamId,
    uint SynchronizationSource,
    ushort SequenceNumber,
    uint Timestamp);

/// <summary>
/// State of one call at a point in time; every lifecycle event carries one, and nothing in it can
/// be changed after construction.
/// </summary>
public sealed class SipRecCallSnapshot
{
    /// <summary>
    /// Backing field for the init-only Direction. When an object initializer does not set Direction
    /// it stays at the enum's zero value, which never passes through the IsDefined check in init.
    /// </summary>
    private SipRecCallDirection _direction;

    public SipRecCallSnapshot(
        string callId,
        DateTimeOffset startedAt,
        SipRecMetadataCompleteness metadataCompleteness,
        IEnumerable<SipRecCallParticipant>? participants = null,
        IEnumerable<SipRecCallMediaStream>? mediaStreams = null,
        string? sessionId = null,
        string? recordedMediaId = null,
        ReadOnlyMemory<byte> rawSipMessage = default,
        SipRecSignalingInfo? signaling = null,
        string? xCallId = null,
        string? tenantId = null)
    {
        // CallId is resolved before any other argument, so a bad id is reported ahead of every
        // other validation failure.
        CallId = SipRecServerContractGuard.Required(callId, nameof(callId));
        // Comparing with default rejects an unset start time; any other value, including one in
        // the future, is accepted.
        if (startedAt == default)
        {
            throw new ArgumentException("A call start time must be supplied.", nameof(startedAt));
        }

        // IsDefined rejects casts such as (SipRecMetadataCompleteness)99, which the type system
        // would otherwise let through.
        if (!Enum.IsDefined(metadataCompleteness))
        {
            throw new ArgumentOutOfRangeException(nameof(metadataCompleteness));
        }

        StartedAt = startedAt;
        MetadataCompleteness = metadataCompleteness;
        // The lists are stored before the EnsureUnique calls below, which read Participants and
        // MediaStreams rather than the raw arguments.
        Participants = SipRecServerContractGuard.CopyList(participants, nameof(participants));
        MediaStreams = SipRecServerContractGuard.CopyList(mediaStreams, nameof(mediaStreams));
        SessionId = SipRecServerContractGuard.Optional(sessionId);
        RecordedMediaId = SipRecServerContractGuard.Optional(recordedMediaId);
        // ToArray copies the bytes so later writes to the caller's buffer do not show through; a
        // default (empty) memory yields an empty array, so a snapshot without a raw INVITE is
        // allowed.
        RawSipMessage = rawSipMessage.ToArray();
        // Signaling is optional here and stored as given; SipRecSignalingReceived, by contrast,
        // requires it.
        Signaling = signaling;
        XCallId = SipRecServerContractGuard.Optional(xCallId);
        TenantId = SipRecServerContractGuard.Optional(tenantId);
        // Uniqueness is checked last, so two participants both with id "p1" throw only after every
        // other argument has passed validation.
        SipRecServerContractGuard.EnsureUnique(Participants.Select(participant => participant.ParticipantId), nameof(participants), "participant");
        // Stream ids follow the same rule: two streams with one id throw, using the parameter name
        // mediaStreams.
        SipRecServerContractGuard.EnsureUnique(MediaStreams.Select(stream => stream.StreamId), nameof(mediaStreams), "media stream");
    }

    public string CallId { get; }

    public DateTimeOffset StartedAt { get; }

    public SipRecMetadataCompleteness MetadataCompleteness { get; }

    public IReadOnlyList<SipRecCallParticipant> Participants { get; }

    public IReadOnlyList<SipRecCallMediaStream> MediaStreams { get; }

    /// <summary>Transport correlation copied from the call. Not used for call identity.</summary>
    public string? SessionId { get; }

    public string? RecordedMediaId { get; }

    /// <summary>Raw, unmodified INVITE bytes.</summary>
    public ReadOnlyMemory<byte> RawSipMessage { get; }

    public SipRecSignalingInfo? Signaling { get; }

    public string? XCallId { get; }

    public string? TenantId { get; }

    /// <summary>
    /// Not a constructor parameter, so it is supplied through an object initializer, e.g. new
    /// SipRecCallSnapshot(...) { Direction = ... }, after the constructor has run.
    /// </summary>
    public SipRecCallDirection Direction
    {
        get => _direction;
        init
        {
            // Applies the same undefined-value rejection as the constructor's enum checks, because
            // init is the only place Direction can be set.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Direction), value, "The SIPREC call direction is invalid.");
            }

            _direction = value;
        }
    }
}

/// <summary>
/// Network addressing of one SIP message: source and destination address and port, plus an optional
/// Request-URI host.
/// </summary>
public sealed class SipRecSignalingInfo
{
    public SipRecSignalingInfo(
        IPAddress sourceAddress,
        int sourcePort,
        IPAddress destinationAddress,
        int destinationPort,
        string? requestUriHost = null)
    {
        // Both addresses are required; only RequestUriHost may be absent.
        ArgumentNullException.ThrowIfNull(sourceAddress);
        ArgumentNullException.ThrowIfNull(destinationAddress);
        ValidatePort(sourcePort, nameof(sourcePort));
        ValidatePort(destinationPort, nameof(destinationPort));
        SourceAddress = sourceAddress;
        SourcePort = sourcePort;
        DestinationAddress = destinationAddress;
        DestinationPort = destinationPort;
        RequestUriHost = SipRecServerContractGuard.Optional(requestUriHost);
    }

    public IPAddress SourceAddress { get; }

    public int SourcePort { get; }

    public IPAddress DestinationAddress { get; }

    public int DestinationPort { get; }

    public string? RequestUriHost { get; }

    /// <summary>
    /// Shared port check for both endpoints, so source and destination follow one rule.
    /// </summary>
    private static void ValidatePort(int port, string parameterName)
    {
        // Accepts 1 through 65535: 0 and negative ports fail, and so does 65536.
        if (port is <= 0 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Ports must be between 1 and 65535.");
        }
    }
}

/// <summary>Raw SIP bytes captured before a log processor inspects them.</summary>
public sealed class SipRecRawSipMessage
{
    /// <summary>
    /// Public entry point: validates, then copies the caller's bytes so the instance owns its
    /// buffer.
    /// </summary>
    public SipRecRawSipMessage(
        ReadOnlyMemory<byte> rawSipMessage,
        DateTimeOffset occurredAt,
        SipRecRawSipMessageDirection direction = SipRecRawSipMessageDirection.Incoming)
    {
        // IsEmpty is true for default(ReadOnlyMemory<byte>) as well as zero-length slices, so no
        // record without bytes is built here.
        if (rawSipMessage.IsEmpty)
        {
            throw new ArgumentException("A raw SIP message must be supplied.", nameof(rawSipMessage));
        }

        if (occurredAt == default)
        {
            throw new ArgumentException("An occurrence time must be supplied.", nameof(occurredAt));
        }

        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        // Copying here is what separates this constructor from FromOwned, which keeps the caller's
        // array.
        RawSipMessage = rawSipMessage.ToArray();
        OccurredAt = occurredAt;
        Direction = direction;
    }

    /// <summary>
    /// For callers holding a freshly allocated array: it repeats the public constructor's checks
    /// but stores that array without copying, so the caller must not write to it afterwards.
    /// </summary>
    internal static SipRecRawSipMessage FromOwned(
        byte[] rawSipMessage,
        DateTimeOffset occurredAt,
        SipRecRawSipMessageDirection direction)
    {
        // Needed because a byte[] argument can be null, whereas a ReadOnlyMemory cannot.
        ArgumentNullException.ThrowIfNull(rawSipMessage);
        if (rawSipMessage.Length == 0)
        {
            throw new ArgumentException("A raw SIP message must be supplied.", nameof(rawSipMessage));
        }

        if (occurredAt == default)
        {
            throw new ArgumentException("An occurrence time must be supplied.", nameof(occurredAt));
        }

        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        // Overload resolution picks the private byte[] constructor, an exact match, over the
        // public ReadOnlyMemory one, so the bytes are neither copied nor validated a second time.
        return new SipRecRawSipMessage(rawSipMessage, occurredAt, direction);
    }

    /// <summary>
    /// Performs no validation; it is reached only through FromOwned after the checks above.
    /// </summary>
    private SipRecRawSipMessage(byte[] rawSipMessage, DateTimeOffset occurredAt, SipRecRawSipMessageDirection direction)
    {
        RawSipMessage = rawSipMessage;
        OccurredAt = occurredAt;
        Direction = direction;
    }

    public ReadOnlyMemory<byte> RawSipMessage { get; }

    public DateTimeOffset OccurredAt { get; }

    public SipRecRawSipMessageDirection Direction { get; }
}

/// <summary>
/// One party in a recorded call; ParticipantId is the value the snapshot checks for uniqueness.
/// </summary>
public sealed class SipRecCallParticipant
{
    public SipRecCallParticipant(
        string participantId,
        SipRecParticipantRole role = SipRecParticipantRole.Unknown,
        string? aor = null,
        string? displayName = null,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        ParticipantId = SipRecServerContractGuard.Required(participantId, nameof(participantId));
        // Role defaults to Unknown, which passes this check like any other defined value.
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }

        Role = role;
        Aor = SipRecServerContractGuard.Optional(aor);
        DisplayName = SipRecServerContractGuard.Optional(displayName);
        Metadata = SipRecServerContractGuard.CopyDictionary(metadata, nameof(metadata));
    }

    public string ParticipantId { get; }

    public SipRecParticipantRole Role { get; }

    public string? Aor { get; }

    public string? DisplayName { get; }

    public IReadOnlyDictionary<string, string> Metadata { get; }
}

/// <summary>
/// Address, port and direction of one RTP media endpoint, used both as advertised endpoints and as
/// the packet source and destination.
/// </summary>
public sealed class SipRecMediaEndpoint
{
    public SipRecMediaEndpoint(
        IPAddress address,
        int port,
        SipRecMediaDirection direction = SipRecMediaDirection.Unknown)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Same 1 to 65535 range as SipRecSignalingInfo.ValidatePort, written inline here.
        if (port is <= 0 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Ports must be between 1 and 65535.");
        }

        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        Address = address;
        Port = port;
        Direction = direction;
    }

    public IPAddress Address { get; }

    public int Port { get; }

    public SipRecMediaDirection Direction { get; }
}

/// <summary>
/// One codec entry for a media stream, keyed by RTP payload type; name, clock rate and channel
/// count are optional.
/// </summary>
public sealed class SipRecCodec
{
    public SipRecCodec(byte payloadType, string? name = null, int? clockRate = null, int? channels = null)
    {
        // The RTP payload type field is 7 bits wide, so only 0 to 127 fit, although a byte holds
        // up to 255.
        if (payloadType > 127)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadType));
        }

        // A null clock rate does not match the pattern and passes; only a supplied value of zero
        // or less throws, e.g. 8000 is accepted and 0 is rejected.
        if (clockRate is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clockRate));
        }

        // Same rule for channels: omitted is fine, while 0 or a negative count throws.
        if (channels is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        PayloadType = payloadType;
        Name = SipRecServerContractGuard.Optional(name);
        ClockRate = clockRate;
        Channels = channels;
    }

    public byte PayloadType { get; }

    public string? Name { get; }

    public int? ClockRate { get; }

    public int? Channels { get; }
}

/// <summary>
/// One media stream of a call, with its advertised endpoints, codecs and an optional link to a
/// participant.
/// </summary>
public sealed class SipRecCallMediaStream
{
    /// <summary>
    /// Forwards to the full constructor with mediaType null and isActive true, so streams built
    /// this way count as active and report IsAudio false.
    /// </summary>
    public SipRecCallMediaStream(
        string streamId,
        IEnumerable<SipRecMediaEndpoint>? advertisedEndpoints = null,
        IEnumerable<SipRecCodec>? codecs = null,
        string? sessionId = null,
        string? label = null,
        string? participantId = null,
        SipRecParticipantRole participantRole = SipRecParticipantRole.Unknown)
        : this(
            streamId,
            advertisedEndpoints,
            codecs,
            sessionId,
            label,
            participantId,
            participantRole,
            mediaType: null,
            isActive: true)
    {
    }

    /// <summary>
    /// Constructs a media stream, including the stream media type and directional activity from SDP.
    /// </summary>
    public SipRecCallMediaStream(
        string streamId,
        IEnumerable<SipRecMediaEndpoint>? advertisedEndpoints,
        IEnumerable<SipRecCodec>? codecs,
        string? sessionId,
        string? label,
        string? participantId,
        SipRecParticipantRole participantRole,
        string? mediaType,
        bool isActive)
    {
        StreamId = SipRecServerContractGuard.Required(streamId, nameof(streamId));
        // ParticipantRole is validated even when participantId is null; the two are stored
        // independently.
        if (!Enum.IsDefined(participantRole))
        {
            throw new ArgumentOutOfRangeException(nameof(participantRole));
        }

        AdvertisedEndpoints = SipRecServerContractGuard.CopyList(advertisedEndpoints, nameof(advertisedEndpoints));
        Codecs = SipRecServerContractGuard.CopyList(codecs, nameof(codecs));
        SessionId = SipRecServerContractGuard.Optional(sessionId);
        Label = SipRecServerContractGuard.Optional(label);
        ParticipantId = SipRecServerContractGuard.Optional(participantId);
        ParticipantRole = participantRole;
        MediaType = SipRecServerContractGuard.Optional(mediaType);
        IsActive = isActive;
        // Payload types are formatted as invariant-culture strings so the string-based uniqueness
        // check can compare them: two codecs with payload type 0 throw, while 0 and 8 pass.
        SipRecServerContractGuard.EnsureUnique(
            Codecs.Select(codec => codec.PayloadType.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            nameof(codecs),
            "codec payload type");
    }

    public string StreamId { get; }

    public IReadOnlyList<SipRecMediaEndpoint> AdvertisedEndpoints { get; }

    public IReadOnlyList<SipRecCodec> Codecs { get; }

    public string? SessionId { get; }

    public string? Label { get; }

    public string? ParticipantId { get; }

    public SipRecParticipantRole ParticipantRole { get; }

    /// <summary>The stream type, for example <c>audio</c>, when conveyed by SDP.</summary>
    public string? MediaType { get; }

    /// <summary>Whether the stream is active.</summary>
    public bool IsActive { get; }

    /// <summary>
    /// Whether the stream carries audio. True when the stream type is “audio”.
    /// </summary>
    public bool IsAudio => string.Equals(MediaType, "audio", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One RTP packet's header fields and payload as received; the header fields feed
/// SipRecMediaFrameKey.
/// </summary>
public sealed class SipRecRtpPacket
{
    public SipRecRtpPacket(
        byte payloadType,
        ushort sequenceNumber,
        uint timestamp,
        uint synchronizationSource,
        bool marker,
        ReadOnlyMemory<byte> payload)
    {
        // Same 7-bit payload type limit as SipRecCodec.
        if (payloadType > 127)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadType));
        }

        PayloadType = payloadType;
        SequenceNumber = sequenceNumber;
        Timestamp = timestamp;
        SynchronizationSource = synchronizationSource;
        Marker = marker;
        // The payload is copied; an empty payload is allowed, unlike an empty raw SIP message.
        Payload = payload.ToArray();
    }

    public byte PayloadType { get; }

    public ushort SequenceNumber { get; }

    public uint Timestamp { get; }

    public uint SynchronizationSource { get; }

    public bool Marker { get; }

    public ReadOnlyMemory<byte> Payload { get; }
}

/// <summary>
/// Base of every observation: it fixes the timestamp and contract version, and each subclass
/// reports its own Kind.
/// </summary>
public abstract class SipRecServerObservation
{
    protected SipRecServerObservation(DateTimeOffset occurredAt, int contractVersion)
    {
        // The version is checked before the timestamp, so an unsupported version is reported even
        // when occurredAt is also unset; only CurrentVersion (1) passes.
        if (!SipRecServerContract.IsSupported(contractVersion))
        {
            throw new ArgumentOutOfRangeException(nameof(contractVersion), contractVersion, "Unsupported SIPREC server contract version.");
        }

        if (occurredAt == default)
        {
            throw new ArgumentException("An occurrence time must be supplied.", nameof(occurredAt));
        }

        OccurredAt = occurredAt;
        ContractVersion = contractVersion;
    }

    public DateTimeOffset OccurredAt { get; }

    public int ContractVersion { get; }

    public abstract SipRecServerEventKind Kind { get; }
}

/// <summary>
/// A SIP request as captured, tied to a call id and carrying its mandatory signaling addresses.
/// </summary>
public sealed class SipRecSignalingReceived : SipRecServerObservation
{
    public SipRecSignalingReceived(
        string callId,
        string method,
        ReadOnlyMemory<byte> rawSipMessage,
        SipRecSignalingInfo signaling,
        DateTimeOffset occurredAt,
        int contractVersion = SipRecServerContract.CurrentVersion)
        : base(occurredAt, contractVersion)
    {
        CallId = SipRecServerContractGuard.Required(callId, nameof(callId));
        Method = SipRecServerContractGuard.Required(method, nameof(method));
        // An empty message is rejected here, while SipRecCallSnapshot accepts an empty
        // RawSipMessage.
        if (rawSipMessage.IsEmpty)
        {
            throw new ArgumentException("A raw SIP message must be supplied.", nameof(rawSipMessage));
        }

        // Signaling is mandatory here, unlike in SipRecCallSnapshot.
        ArgumentNullException.ThrowIfNull(signaling);
        RawSipMessage = rawSipMessage.ToArray();
        Signaling = signaling;
    }

    public string CallId { get; }

    public string Method { get; }

    public ReadOnlyMemory<byte> RawSipMessage { get; }

    public SipRecSignalingInfo Signaling { get; }

    public override SipRecServerEventKind Kind => SipRecServerEventKind.SignalingReceived;
}

/// <summary>
/// Shared base for opened, updated and ended events: each carries a call snapshot and a per-call
/// sequence.
/// </summary>
public abstract class SipRecCallLifecycleEvent : SipRecServerObservation
{
    protected SipRecCallLifecycleEvent(SipRecCallSnapshot call, long sequence, DateTimeOffset occurredAt, int contractVersion)
        : base(occurredAt, contractVersion)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Sequences start at 1; 0 and negative values throw before any derived constructor runs.
        if (sequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence));
        }

        Call = call;
        Sequence = sequence;
    }

    public SipRecCallSnapshot Call { get; }

    public long Sequence { get; }

    /// <summary>
    /// Built on every read from the call id, the sequence and the derived Kind, e.g. ("c1", 1,
    /// CallOpened) for an opened event.
    /// </summary>
    public SipRecCallEventKey IdempotencyKey => new(Call.CallId, Sequence, Kind);
}

/// <summary>
/// The first lifecycle event of a call.
/// </summary>
public sealed class SipRecCallOpened : SipRecCallLifecycleEvent
{
    /// <summary>
    /// Sequence is fixed at 1, so every opened event for one call id has the same key and repeats
    /// count as duplicates.
    /// </summary>
    public SipRecCallOpened(
        SipRecCallSnapshot call,
        DateTimeOffset occurredAt,
        int contractVersion = SipRecServerContract.CurrentVersion)
        : base(call, sequence: 1, occurredAt, contractVersion)
    {
    }

    public override SipRecServerEventKind Kind => SipRecServerEventKind.CallOpened;
}

public sealed class SipRecCallUpdated : SipRecCallLifecycleEvent
{
    /// <summary>
    /// Creates a new update revision.
    /// </summary>
    public SipRecCallUpdated(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        SipRecCallUpdateKind updateKind,
        int contractVersion = SipRecServerContract.CurrentVersion)
        : base(call, sequence, occurredAt, contractVersion)
    {
        // The base has already rejected values below 1, so this leaves 2 and above; 1 is kept for
        // the opened event.
        if (sequence == 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), "Call updates must have sequence greater than one.");
        }

        // The update kind is checked after the sequence, so a sequence of 1 is reported first.
        if (!Enum.IsDefined(updateKind))
        {
            throw new ArgumentOutOfRangeException(nameof(updateKind));
        }

        UpdateKind = updateKind;
    }

    public SipRecCallUpdateKind UpdateKind { get; }

    public override SipRecServerEventKind Kind => SipRecServerEventKind.CallUpdated;
}

public sealed class SipRecCallEnded : SipRecCallLifecycleEvent
{
    public SipRecCallEnded(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        SipRecCallEndReason reason,
        string? detail = null,
        int contractVersion = SipRecServerContract.CurrentVersion)
        : base(call, sequence, occurredAt, contractVersion)
    {
        // Same rule as updates: an end event must follow the opened event, so its sequence is at
        // least 2.
        if (sequence == 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), "Call end events must have sequence greater than one.");
        }

        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        Reason = reason;
        // Detail is optional free text beside the required Reason.
        Detail = SipRecServerContractGuard.Optional(detail);
    }

    public SipRecCallEndReason Reason { get; }

    public string? Detail { get; }

    public override SipRecServerEventKind Kind => SipRecServerEventKind.CallEnded;
}

/// <summary>
/// One RTP packet observed on a call's stream, with its endpoints and optional participant
/// attribution.
/// </summary>
public sealed class SipRecMediaReceived : SipRecServerObservation
{
    /// <param name="capturedAt">Local wall-clock arrival, not the RTP timestamp or correlation time.</param>
    public SipRecMediaReceived(
        string callId,
        string streamId,
        SipRecRtpPacket packet,
        SipRecMediaEndpoint sourceEndpoint,
        SipRecMediaEndpoint destinationEndpoint,
        DateTimeOffset capturedAt,
        string? participantId = null,
        SipRecParticipantRole participantRole = SipRecParticipantRole.Unknown,
        int contractVersion = SipRecServerContract.CurrentVersion)
        : base(capturedAt, contractVersion)
    {
        // Call and stream ids are both required because both are part of the IdempotencyKey.
        CallId = SipRecServerContractGuard.Required(callId, nameof(callId));
        StreamId = SipRecServerContractGuard.Required(streamId, nameof(streamId));
        // The packet and both endpoints are required; only the participant fields are optional.
        ArgumentNullException.ThrowIfNull(packet);
        ArgumentNullException.ThrowIfNull(sourceEndpoint);
        ArgumentNullException.ThrowIfNull(destinationEndpoint);
        if (!Enum.IsDefined(participantRole))
        {
            throw new ArgumentOutOfRangeException(nameof(participantRole));
        }

        Packet = packet;
        SourceEndpoint = sourceEndpoint;
        DestinationEndpoint = destinationEndpoint;
        ParticipantId = SipRecServerContractGuard.Optional(participantId);
        ParticipantRole = participantRole;
    }

    public string CallId { get; }

    public string StreamId { get; }

    public SipRecRtpPacket Packet { get; }

    public SipRecMediaEndpoint SourceEndpoint { get; }

    public SipRecMediaEndpoint DestinationEndpoint { get; }

    public string? ParticipantId { get; }

    public SipRecParticipantRole ParticipantRole { get; }

    /// <summary>
    /// The timestamp tells apart packets whose SSRC and sequence repeat after a restart: sequence
    /// 100 with timestamps 16000 and 48000 gives two different keys.
    /// </summary>
    public SipRecMediaFrameKey IdempotencyKey =>
        new(CallId, StreamId, Packet.SynchronizationSource, Packet.SequenceNumber, Packet.Timestamp);

    public override SipRecServerEventKind Kind => SipRecServerEventKind.MediaReceived;
}
