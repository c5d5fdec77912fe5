namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Direction metadata associated with a recording session.
/// </summary>
public enum SipRecCallDirection
{
    /// <summary>
    /// Implementations or transports that could not map the direction should use this value.
    /// </summary>
    Unknown,

    /// <summary>
    /// Implementations or transports that support inbound recording semantics should use this value.
    /// </summary>
    Inbound,

    /// <summary>
    /// Implementations or transports that support outbound recording semantics should use this value.
    /// </summary>
    Outbound,
}
