namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// SIPREC-neutral kind of mid-call metadata or media update.
/// </summary>
public enum SipRecCallUpdateKind
{
    /// <summary>
    /// A SIP re-INVITE updated the recording session.
    /// </summary>
    Reinvite,

    /// <summary>
    /// Metadata supplied by an allow-listed correlation SIP header updated the recording session.
    /// </summary>
    MetadataEnriched,

    /// <summary>
    /// Participant metadata changed.
    /// </summary>
    ParticipantsChanged,

    /// <summary>
    /// Media metadata changed.
    /// </summary>
    MediaChanged,

    /// <summary>
    /// Other SIPREC update content that does not map to a current explicit operation.
    /// </summary>
    Other,
}
