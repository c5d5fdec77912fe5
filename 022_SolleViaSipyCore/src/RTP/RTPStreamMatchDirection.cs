namespace SolleVia.Sipy.Core.RTP;

/// <summary>
/// Controls how SIP-provided RTP source and destination endpoints are matched.
/// </summary>
public enum RTPStreamMatchDirection
{
    /// <summary>
    /// Matches packets sent from the supplied source endpoint to the supplied
    /// destination endpoint.
    /// </summary>
    Source,

    /// <summary>
    /// Matches packets sent from the supplied destination endpoint to the supplied
    /// source endpoint.
    /// </summary>
    Destination,

    /// <summary>
    /// Matches either the source-to-destination or destination-to-source packet
    /// direction for the supplied endpoint pair.
    /// </summary>
    Duplex
}
