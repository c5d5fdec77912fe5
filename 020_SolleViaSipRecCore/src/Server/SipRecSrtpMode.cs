namespace SolleVia.SipRec.Core.Server;

using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Selects how inbound SIPREC SRTP media is negotiated.
/// </summary>
public enum SipRecSrtpMode
{
    /// <summary>Default mode.</summary>
    Auto,

    /// <summary>
    /// Requires SRTP media.
    /// </summary>
    Required,

    /// <summary>
    /// Uses plain RTP.
    /// </summary>
    Disabled
}
