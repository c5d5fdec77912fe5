namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Media direction advertised for a SIPREC media stream.
/// </summary>
public enum SipRecMediaDirection
{
    /// <summary>
    /// Direction was not present or not recognized.
    /// </summary>
    Unknown,

    /// <summary>
    /// Participant sends RTP to the connector.
    /// </summary>
    SendOnly,

    /// <summary>
    /// Participant receives RTP from the connector.
    /// </summary>
    ReceiveOnly,

    /// <summary>
    /// Participant exchanges RTP in both directions.
    /// </summary>
    SendReceive,
}
