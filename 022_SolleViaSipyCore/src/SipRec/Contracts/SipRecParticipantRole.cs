namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Recording role advertised for a SIPREC participant.
/// </summary>
public enum SipRecParticipantRole
{
    /// <summary>
    /// Role was not present or not recognized.
    /// </summary>
    Unknown,

    /// <summary>
    /// Initiator or caller-side participant.
    /// </summary>
    Caller,

    /// <summary>
    /// Recipient or call taker participant.
    /// </summary>
    CallTaker,

    /// <summary>
    /// Supervisor or monitor participant.
    /// </summary>
    Supervisor,

    /// <summary>
    /// Additional conferenced participant.
    /// </summary>
    ConferencedParty,
}
