namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Allowlist entry for a call leg, identified by its call key and whether it is a pickup leg.
/// </summary>
public sealed record AllowListCallLeg(string CallKey, bool IsPickup);
