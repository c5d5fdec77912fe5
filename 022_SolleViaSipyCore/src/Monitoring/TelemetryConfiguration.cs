namespace SolleVia.Sipy.Core.Monitoring;

public sealed class TelemetryConfiguration
{
    public bool EnableMetrics { get; set; } = true;
}

/// <summary>The connector identity attached to every metric.</summary>
public sealed record TelemetryContext(string? Name, string? Type, string? Version, string? Tenant,
    IReadOnlyDictionary<string, string>? Tags = null)
{
    public static TelemetryContext Empty { get; } = new(null, null, null, null);
}

/// <summary>Holds the context of the connector scope that owns the telemetry helper.</summary>
public sealed class TelemetryContextAccessor
{
    public TelemetryContext? Current { get; set; }
}
