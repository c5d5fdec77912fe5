namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// Describes the supported recording SIP dialect when SIPREC is enabled.
/// </summary>
public enum SipRecFlavor
{
    /// <summary>
    /// No SIPREC projection is enabled.
    /// </summary>
    None,

    /// <summary>
    /// Standards-oriented SIPREC projection.
    /// </summary>
    Rfc7866,

    /// <summary>
    /// Synthesized SIP INVITE flow for recorders expecting RTP on INVITE.
    /// </summary>
    Solacom,
}
