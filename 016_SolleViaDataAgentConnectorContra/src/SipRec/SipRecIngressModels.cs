namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

public enum SipRecCallDirection
{
    /// <summary>
    /// Unknown is member 0, so default(SipRecCallDirection) is Unknown, not Inbound. The same holds
    /// for the media direction and participant role enums.
    /// </summary>
    Unknown,
    Inbound,
    Outbound
}

public enum SipRecCallEndReason
{
    Bye,
    Timeout,
    ConnectorShutdown,
    Error
}

public enum SipRecCallUpdateKind
{
    Reinvite,
    MetadataEnriched,
    ParticipantsChanged,
    MediaChanged,
    Other
}

public enum SipRecIngressMessageKind
{
    CallOpened,
    CallUpdated,
    CallEnded,
    MediaFrame,
    PrrRecord
}

public enum SipRecIngressPublishRejectionReason
{
    /// <summary>
    /// None is member 0, so default(SipRecIngressPublishRejectionReason) is None.
    /// </summary>
    None,
    CallAlreadyOwned,
    CorrelationAlreadyOwned
}

/// <summary>
/// Full is a lifecycle message refused by a full queue; media is refused earlier, while the slots
/// kept for lifecycle messages are still free; a PRR record is refused when its key cannot be
/// queued.
/// </summary>
public enum SipRecIngressSubscriberOverloadReason
{
    Full,
    MediaCapacityReserved,
    PrrQueueFull
}

public enum SipRecIngressSubscriptionKind
{
    Media,
    Prr
}

public enum SipRecMediaDirection
{
    Unknown,
    SendOnly,
    ReceiveOnly,
    SendReceive
}

public enum SipRecMetadataMode
{
    Partial,
    Complete
}

public enum SipRecParticipantRole
{
    Unknown,
    Caller,
    CallTaker,
    Supervisor,
    ConferencedParty
}
