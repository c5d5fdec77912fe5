namespace SolleVia.SipRec.Core.Server;

using SolleVia.SipRec.Core.Metadata;

/// <summary>
/// Identifies the high-level event represented by a <see cref="SipRecServerObservation"/>.
/// </summary>
public enum SipRecServerEventKind
{
    /// <summary>A new call dialog was opened and stored.</summary>
    CallOpened,

    /// <summary>An existing call dialog was refreshed with new SIPREC content.</summary>
    CallUpdated,

    /// <summary>A call dialog has ended.</summary>
    CallEnded,

    /// <summary>An accepted media packet was received and decrypted by the recording server.</summary>
    MediaReceived,

    /// <summary>A SIP request that is stored in the raw SIP transaction history was received.</summary>
    SignalingReceived
}

/// <summary>
/// Identifies the SIPREC call update type.
/// </summary>
public enum SipRecCallUpdateKind
{
    /// <summary>The update is a SIP re-INVITE.</summary>
    Reinvite,

    /// <summary>The update refreshes recording metadata.</summary>
    MetadataChanged,

    /// <summary>The update refreshes media attributes or stream semantics.</summary>
    MediaChanged,

    /// <summary>The update is an exact retransmission of an earlier SIP INVITE.</summary>
    Retransmission,

    /// <summary>The update does not match a more specific classification.</summary>
    Other
}

/// <summary>
/// Identifies the transport direction of a raw SIP message.
/// </summary>
public enum SipRecRawSipMessageDirection
{
    /// <summary>The message was received by the server.</summary>
    Incoming,

    /// <summary>The message was emitted by the server.</summary>
    Outgoing
}
