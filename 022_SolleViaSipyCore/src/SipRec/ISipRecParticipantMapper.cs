namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// Maps parsed SIPREC participants to synthetic SIP inbound/outbound metadata.
/// </summary>
public interface ISipRecParticipantMapper
{
    /// <summary>
    /// Resolves caller, call-taker, and supervisor participants for recording correlation.
    /// </summary>
    SipRecCallParticipants MapParticipants(SipRecSession session);
}
