/*
 * Identifies a call by route, tenant and trimmed call id; as a record struct it compares by value,
 * so it suits dictionary keys.
 */
namespace SolleVia.Sipy.Runtime;

public readonly record struct SipyCallKey(string RouteId, string TenantId, string CallId)
{
    public static SipyCallKey Create(SipyTenantRoute route, string callId)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentException.ThrowIfNullOrWhiteSpace(callId);
        return new SipyCallKey(route.RouteId, route.TenantId, callId.Trim());
    }
}
