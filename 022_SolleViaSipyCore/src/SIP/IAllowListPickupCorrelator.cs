using System.Collections.Generic;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Parses an SBC transfer SIP <c>INVITE</c>'s Request-URI / Contact URI to
/// identify whether it carries a pickup marker, and if so, to
/// which extension and on which line. Implementations own their marker grammar
/// and the SIP header names whose values they search; the rule engine has no
/// built-in knowledge of any marker grammar.
/// </summary>
public interface IAllowListPickupCorrelator
{
    /// <summary>
    /// Gets the SIP header names whose values this correlator searches for pickup markers.
    /// </summary>
    IReadOnlyList<string> HeaderNames { get; }

    /// <summary>
    /// Parses the supplied SIP headers for a pickup marker and, when found, returns
    /// the parsed call leg.
    /// </summary>
    /// <param name="inviteHeaders">SIP header names and values from an outbound INVITE.</param>
    /// <returns>The parsed allow-list call leg, or <see langword="null"/> when no pickup marker is present.</returns>
    AllowListCallLeg? Identify(IReadOnlyDictionary<string, string?> inviteHeaders);
}
