namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// Identifies the direction of a recorded call.
/// </summary>
public enum SipRecCallDirection
{
    /// <summary>No direction is known.</summary>
    Unknown,

    /// <summary>The call is inbound.</summary>
    Inbound,

    /// <summary>The call is outbound.</summary>
    Outbound
}

/// <summary>
/// Identifies whether an advertised media stream is transmissive or receive-only.
/// </summary>
public enum SipRecMediaDirection
{
    /// <summary>No direction was advertised.</summary>
    Unknown,

    /// <summary>The stream only transmits media.</summary>
    SendOnly,

    /// <summary>The stream only receives media.</summary>
    ReceiveOnly,

    /// <summary>The stream both sends and receives media.</summary>
    SendReceive
}

/// <summary>
/// Identifies the recording role advertised by a participant.
/// </summary>
public enum SipRecParticipantRole
{
    /// <summary>No role was advertised.</summary>
    Unknown,

    /// <summary>The participant is a call caller.</summary>
    Caller,

    /// <summary>The participant is a call taker.</summary>
    CallTaker
}

/// <summary>
/// Describes whether SipRec metadata appears to contain the information needed to record a call.
/// </summary>
public enum SipRecMetadataCompleteness
{
    /// <summary>Metadata exists but lacks the normally required participant and session fields.</summary>
    Partial,

    /// <summary>Metadata includes participants, recording session identity, and media streams.</summary>
    Complete,

    /// <summary>Metadata could not be classified.</summary>
    Unknown
}

/// <summary>
/// Result of enqueuing an observation for asynchronous delivery.
/// </summary>
public enum SipRecObserverEnqueueResult
{
    /// <summary>The observation was accepted for async delivery.</summary>
    Accepted,

    /// <summary>The bounded queue was full and the newest observation was dropped.</summary>
    QueueFull,

    /// <summary>The observer is no longer accepting new observations.</summary>
    Stopped
}
