namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

/// <summary>
/// Base of every message that crosses the SIPREC ingress router: call lifecycle events, media
/// frames and PRR records.
/// </summary>
public abstract record SipRecIngressMessage
{
    public const int CurrentContractVersion = 1;

    protected SipRecIngressMessage(int contractVersion, DateTimeOffset occurredAt)
    {
        if (contractVersion != CurrentContractVersion)
            throw new ArgumentOutOfRangeException(nameof(contractVersion), contractVersion, "Unsupported SIPREC ingress contract version.");
        if (occurredAt == default)
            throw new ArgumentException("The message occurrence time must be supplied.", nameof(occurredAt));
        ContractVersion = contractVersion;
        OccurredAt = occurredAt;
    }

    public int ContractVersion { get; }

    public DateTimeOffset OccurredAt { get; }

    public abstract SipRecIngressMessageKind Kind { get; }
}

/// <summary>
/// One event of a call's ordered lifecycle; sequence one belongs to CallOpened.
/// </summary>
public abstract record SipRecCallEvent : SipRecIngressMessage
{
    protected SipRecCallEvent(SipRecCallSnapshot call, long sequence, DateTimeOffset occurredAt, int contractVersion)
        : base(contractVersion, occurredAt)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (sequence <= 0)
            throw new ArgumentOutOfRangeException(nameof(sequence), "Call event sequence must be greater than zero.");
        Call = call;
        Sequence = sequence;
    }

    public SipRecCallSnapshot Call { get; }

    public long Sequence { get; }
}

public sealed record SipRecCallOpened : SipRecCallEvent
{
    public SipRecCallOpened(SipRecCallSnapshot call, DateTimeOffset occurredAt, int contractVersion = CurrentContractVersion)
        : base(call, 1, occurredAt, contractVersion)
    {
    }

    public override SipRecIngressMessageKind Kind => SipRecIngressMessageKind.CallOpened;
}

public sealed record SipRecCallUpdated : SipRecCallEvent
{
    public SipRecCallUpdated(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        SipRecCallUpdateKind updateKind,
        int contractVersion = CurrentContractVersion)
        : base(call, sequence, occurredAt, contractVersion)
    {
        if (sequence == 1)
            throw new ArgumentOutOfRangeException(nameof(sequence), "CallUpdated sequence must be greater than one.");
        if (!Enum.IsDefined(updateKind))
            throw new ArgumentOutOfRangeException(nameof(updateKind));
        UpdateKind = updateKind;
    }

    public SipRecCallUpdateKind UpdateKind { get; }

    public override SipRecIngressMessageKind Kind => SipRecIngressMessageKind.CallUpdated;
}

public sealed record SipRecCallEnded : SipRecCallEvent
{
    public SipRecCallEnded(
        SipRecCallSnapshot call,
        long sequence,
        DateTimeOffset occurredAt,
        SipRecCallEndReason reason,
        string? detail = null,
        int contractVersion = CurrentContractVersion)
        : base(call, sequence, occurredAt, contractVersion)
    {
        if (sequence == 1)
            throw new ArgumentOutOfRangeException(nameof(sequence), "CallEnded sequence must be greater than one.");
        if (!Enum.IsDefined(reason))
            throw new ArgumentOutOfRangeException(nameof(reason));
        Reason = reason;
        Detail = SipRecContractGuard.Optional(detail);
    }

    public SipRecCallEndReason Reason { get; }

    public string? Detail { get; }

    public override SipRecIngressMessageKind Kind => SipRecIngressMessageKind.CallEnded;
}

/// <summary>
/// Identifies one RTP frame of a call's stream, so a redelivered frame can be recognised.
/// </summary>
public readonly record struct SipRecMediaFrameKey(
    string CallId,
    string StreamId,
    uint SynchronizationSource,
    ushort SequenceNumber,
    uint RtpTimestamp);

/// <summary>
/// Reported to a subscriber's overload callback when the router could not queue a message for it.
/// </summary>
public sealed record SipRecIngressSubscriberOverload(
    string SubscriberId,
    string ProviderInstanceId,
    string ProviderGenerationId,
    SipRecIngressSubscriberOverloadReason Reason,
    SipRecIngressMessageKind MessageKind,
    int QueueDepth,
    int Capacity)
{
    /// <summary>
    /// A lost lifecycle message invalidates the subscriber's call state; dropped media and PRR
    /// records do not.
    /// </summary>
    public bool IsTerminal => Reason == SipRecIngressSubscriberOverloadReason.Full;
}

public sealed class SipRecIngressSubscriberOverloadedException(SipRecIngressSubscriberOverload overload)
    : InvalidOperationException($"SIPREC ingress subscriber {overload.SubscriberId} was removed after {overload.Reason}.")
{
    public SipRecIngressSubscriberOverload Overload { get; } = overload;
}
