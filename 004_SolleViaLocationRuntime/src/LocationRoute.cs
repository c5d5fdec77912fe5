namespace SolleVia.Location.Runtime;

/// <summary>Tenant PSAP/CNC route authorized for one ingestion connection.</summary>
public sealed record LocationRoute
{
    /// <summary>Creates a normalized route required for location ingestion.</summary>
    public LocationRoute(string routeId, string tenantId, string cncId)
    {
        // Each part is trimmed. Because records compare by value, routes that differ only by
        // surrounding whitespace are equal.
        RouteId = Required(routeId, nameof(routeId));
        TenantId = Required(tenantId, nameof(tenantId));
        CncId = Required(cncId, nameof(cncId));
    }

    /// <summary>Tenant-scoped route identifier.</summary>
    public string RouteId { get; }

    /// <summary>Tenant that owns the route.</summary>
    public string TenantId { get; }

    /// <summary>Call taking center associated with the route.</summary>
    public string CncId { get; }

    private static string Required(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // Whitespace-only values are rejected before trimming, so a stored part is never empty.
        return value.Trim();
    }
}
