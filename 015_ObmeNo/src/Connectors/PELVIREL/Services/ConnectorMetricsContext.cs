namespace ObmeNo.Connectors.PELVIREL.Services;

using ObmeNo.Models.AppConnect;

/// <summary>
/// Carries the identifying attributes for a Pelvirel SIP connector instance.
/// </summary>
public readonly record struct ConnectorMetricsContext(
    string Name,
    string Type,
    string Version,
    string Tenant)
{
  /// <summary>
  /// Null configuration fields fall back to fixed labels so metric attributes are never null; a
  /// missing type is labelled PELVIREL_AUDIO.
  /// </summary>
  public static ConnectorMetricsContext From(ConnectorDto configuration)
  {
    return new ConnectorMetricsContext(
        configuration.Name ?? "unknown",
        configuration.Type ?? "PELVIREL_AUDIO",
        configuration.Version ?? "unknown",
        configuration.TenantName ?? "default");
  }
}
