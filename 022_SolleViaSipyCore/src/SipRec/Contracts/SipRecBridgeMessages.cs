namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Identifies a durable SIPREC call event. Original and replayed events must contain this
/// same identity so stream-time duplicates can be discarded precisely.
/// </summary>
public readonly record struct SipRecCallEventKey(
    string CallId,
    long Sequence,
    SipRecBridgeMessageKind Kind);

/// <summary>
/// Uniquely identifies a decoded RTP frame in the SIPREC receiver's durable frame journal.
/// Across replayed, rolled-over, or restarted RTP sessions, the frame timestamp is only
/// meaningful within one synchronization source and at one sequence position.
/// </summary>
public readonly record struct SipRecMediaFrameKey(
    string CallId,
    string StreamId,
    uint SynchronizationSource,
    ushort SequenceNumber,
    uint RtpTimestamp);

/// <summary>
/// Base type for messages the SIPREC receiver emits to OpenTranscription. These messages
/// model application-level call state only; RTP, SIP, and RS-004 wire concerns are not
/// represented here.
/// </summary>
public abstract record SipRecBridgeMessage
{
    protected SipRecBridgeMessage(int contractVersion, DateTimeOffset occurredAt)
    {
        // Checked in the base constructor, so an unsupported version fails before any call,
        // sequence or enum argument is validated.
        if (!SipRecBridgeContract.IsSupported(contractVersion))
        {
            throw new ArgumentOutOfRangeException(nameof(contractVersion), contractVersion,
                $"Unsupported SIPREC bridge contract version. This build supports version {SipRecBridgeContract.CurrentVersion}.");
        }

        // default(DateTimeOffset) is treated as a missing time; any other value, however old, is
        // accepted.
        if (occurredAt == default)
        {
            throw new ArgumentException("The message occurrence time must be supplied.", nameof(occurredAt));
        }

        ContractVersion = contractVersion;
        OccurredAt = occurredAt;
    }

    /// <summary>
    /// Version of this receiver-to-OpenTranscription message contract.
    /// </summary>
    public int ContractVersion { get; }

    /// <summary>
    /// Timestamp at which the receiver observed the event, not when a recipient processed it.
    /// </summary>
    public DateTimeOffset OccurredAt { get; }

    public abstract SipRecBridgeMessageKind Kind { get; }
}

/// <summary>
/// Base for messages that are part of one call's ordered lifecycle. The sequence preserves
/// causality across both durability and the stream's wall-clock timestamp guarantee.
/// </summary>
public abstract record SipRecCallEvent : SipRecBridgeMessage
{
    protected SipRecCallEvent(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        int contractVersion)
        : base(contractVersion, occurredAt)
    {
        // Call must be non-null because IdempotencyKey reads Call.CallId without a null check.
        ArgumentNullException.ThrowIfNull(call);

        // Zero and negative sequences are rejected for every event kind; derived constructors add
        // only the rule that sequence one belongs to CallOpened.
        if (sequence <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), "Call event sequence must be greater than zero.");
        }

        Call = call;
        Sequence = sequence;
    }

    /// <summary>
    /// Call-level metadata available when this event is emitted. An update may add or
    /// revise metadata.
    /// </summary>
    public SipRecCallSnapshot Call { get; }

    /// <summary>
    /// Call-local delivery order. Every event has a unique sequence, including sequence one.
    /// </summary>
    public long Sequence { get; }

    /// <summary>
    /// Kind is part of the key, so an update and an end with the same sequence give distinct keys,
    /// while replays of one event compare equal.
    /// </summary>
    public SipRecCallEventKey IdempotencyKey => new(Call.CallId, Sequence, Kind);
}

/// <summary>
/// Recognized SIPREC signaling and metadata have passed policy and are ready for
/// anchored RTP to arrive.
/// </summary>
public sealed record SipRecCallOpened : SipRecCallEvent
{
    /// <summary>
    /// Sequence is fixed at one, so CallOpened always carries sequence one and no other event type
    /// can.
    /// </summary>
    public SipRecCallOpened(
        SipRecCallSnapshot call,
        DateTimeOffset occurredAt,
        int contractVersion = SipRecBridgeContract.CurrentVersion)
        : base(call, 1, occurredAt, contractVersion)
    {
    }

    public override SipRecBridgeMessageKind Kind => SipRecBridgeMessageKind.CallOpened;
}

/// <summary>
/// The call's signaling or SIPREC metadata changed after the call was opened.
/// Update events have sequence two or greater.
/// </summary>
public sealed record SipRecCallUpdated : SipRecCallEvent
{
    public SipRecCallUpdated(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        SipRecCallUpdateKind updateKind,
        int contractVersion = SipRecBridgeContract.CurrentVersion)
        : base(call, sequence, occurredAt, contractVersion)
    {
        // With the base check this leaves sequences of two or more; zero or negative values
        // already threw in the base constructor.
        if (sequence == 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), "CallUpdated sequence must be greater than one.");
        }

        // Rejects integer values cast to the enum that match no declared member.
        if (!Enum.IsDefined(updateKind))
        {
            throw new ArgumentOutOfRangeException(nameof(updateKind));
        }

        UpdateKind = updateKind;
    }

    public SipRecCallUpdateKind UpdateKind { get; }

    public override SipRecBridgeMessageKind Kind => SipRecBridgeMessageKind.CallUpdated;
}

/// <summary>
/// No further SIPREC call event will be sent for the call.
/// </summary>
public sealed record SipRecCallEnded : SipRecCallEvent
{
    public SipRecCallEnded(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        SipRecCallEndReason reason,
        string? detail = null,
        int contractVersion = SipRecBridgeContract.CurrentVersion)
        : base(call, sequence, occurredAt, contractVersion)
    {
        // Same rule as CallUpdated: sequence one is reserved for CallOpened.
        if (sequence == 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), "CallEnded sequence must be greater than one.");
        }

        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        Reason = reason;
        Detail = ContractGuard.Optional(detail);
    }

    public SipRecCallEndReason Reason { get; }

    public string? Detail { get; }

    public override SipRecBridgeMessageKind Kind => SipRecBridgeMessageKind.CallEnded;
}
