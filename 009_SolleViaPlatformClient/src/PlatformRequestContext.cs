namespace SolleVia.PlatformClient;

/// <summary>
/// Represents the caller-assigned route-scoped platform request identifier.
/// </summary>
public sealed record PlatformRequestContext
{
  private readonly string _id;
  private readonly string _routeId;

  private readonly string _tenantId;
  public PlatformRequestContext(string id)
  {
    System.ArgumentException.ThrowIfNullOrWhiteSpace(id);
    _id = id.Trim();
    // With a single identifier, RouteId equals Id and TenantId stays null.
    _routeId = Id;
  }

  public PlatformRequestContext(string routeId, string tenantId)
  {
    _routeId = Required(routeId, nameof(routeId));
    _tenantId = Required(tenantId, nameof(tenantId));
    // With route and tenant, Id equals the trimmed route ID.
    _id = RouteId;
  }

  /// <summary>Gets the stable route-scoped platform request identifier.</summary>
  public string Id => _id;
  public string RouteId => _routeId;
  /// <summary>
  /// TenantId is null when the single-identifier constructor was used.
  /// </summary>
  public string TenantId => _tenantId;

  /// <summary>Indicates whether the route and tenant identity are complete.</summary>
  public bool HasCompleteRouteIdentity => TenantId is not null;

  /// <summary>
  /// Rejects null, empty or whitespace input, naming the caller's parameter, and returns the value
  /// trimmed.
  /// </summary>
  private static string Required(string value, string parameterName)
  {
    System.ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
    return value.Trim();
  }
}
