/*
 * Holds a route and tenant id pair, rejecting null or whitespace ids and storing them trimmed; as
 * a record, routes with equal ids compare equal.
 */
using System.Runtime.CompilerServices;

namespace SolleVia.Sipy.Runtime;

public sealed record SipyTenantRoute
{
    public SipyTenantRoute(string routeId, string tenantId)
    {
        RouteId = Required(routeId, nameof(routeId));
        TenantId = Required(tenantId, nameof(tenantId));
    }

    public string RouteId { get; }

    public string TenantId { get; }

    private static string Required(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }
}
