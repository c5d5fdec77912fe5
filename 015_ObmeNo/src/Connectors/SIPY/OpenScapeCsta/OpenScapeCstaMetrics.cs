/*
 * Defines the attribution carried by every OpenScape CSTA measurement and the two counters that
 * record outcomes and position-source changes. A context is built once from connector
 * configuration, or the Unknown fallback is used. It is then passed on each call, and its seven
 * fields are copied into tags next to the per-event tags.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>Complete telemetry attribution for the shared OpenScape CSTA metric instruments.</summary>
internal readonly record struct OpenScapeCstaMetricsContext(
    string AgentName,
    string AgentVersion,
    string ConnectorName,
    string ConnectorType,
    string ConnectorVersion,
    string Tenant,
    string DataAgentMode)
{
    /// <summary>Fallback context for callers or tests that do not yet provide connector metadata.</summary>
    public static OpenScapeCstaMetricsContext Unknown { get; } = new(
        AgentName: "unknown",
        AgentVersion: "unknown",
        ConnectorName: "unknown",
        ConnectorType: "SIPY_AUDIO",
        ConnectorVersion: "unknown",
        Tenant: "default",
        DataAgentMode: "PRODUCTION");

    /// <summary>
    /// Null connector name, type and tenant fall back to "unknown", "SIPY_AUDIO" and "default". The
    /// mode lookup receives the same fallbacks.
    /// </summary>
    public static OpenScapeCstaMetricsContext From(
        ConnectorDto configuration,
        string connectorVersion,
        TelemetryHelper telemetryHelper) => new(
            AgentName: telemetryHelper.AgentName,
            AgentVersion: telemetryHelper.AgentVersion,
            ConnectorName: configuration.Name ?? "unknown",
            ConnectorType: configuration.Type ?? "SIPY_AUDIO",
            ConnectorVersion: connectorVersion,
            Tenant: configuration.TenantName ?? "default",
            DataAgentMode: telemetryHelper.GetConnectorMode(configuration.TenantName ?? "default", configuration.Name ?? "unknown"));
}

/// <summary>Shared OpenScape CSTA instruments, with low-cardinality enum tags only.</summary>
internal static class OpenScapeCstaMetrics
{
    /// <summary>
    /// The meter and counters are static, so every connector instance in the process writes to the
    /// same instruments. Only the tags tell them apart.
    /// </summary>
    private static readonly Meter Meter = new("gw-agent");
    private static readonly Counter<long> Outcomes = Meter.CreateCounter<long>(
        Metrics.OpenScapeCstaOutcomes,
        unit: "count",
        description: "OpenScape CSTA records and bounded-state outcomes");
    private static readonly Counter<long> PositionSources = Meter.CreateCounter<long>(
        Metrics.OpenScapeCstaPositionSources,
        unit: "count",
        description: "OpenScape call position attribution source changes");

    /// <summary>
    /// Adds exactly 1 per call, tagged with the given source string.
    /// </summary>
    public static void RecordPositionSource(OpenScapeCstaMetricsContext context, string source)
    {
        var tags = new TagList
        {
            { "agent_name", context.AgentName },
            { "agent_version", context.AgentVersion },
            { "connector_name", context.ConnectorName },
            { "connector_type", context.ConnectorType },
            { "connector_version", context.ConnectorVersion },
            { "tenant_name", context.Tenant },
            { "dataagent_mode", context.DataAgentMode },
            { "position_source", source }
        };
        PositionSources.Add(1, tags);
    }

    /// <summary>
    /// The count defaults to 1, so a caller reporting a batch, for example three dropped records,
    /// passes count 3 to record them as one measurement.
    /// </summary>
    public static void Record(
        OpenScapeCstaMetricsContext context,
        string outcome,
        string reason,
        string? eventType = null,
        long count = 1)
    {
        // A null event type is tagged "none", so the event_type tag is present on every outcome
        // measurement.
        var tags = new TagList
        {
            { "agent_name", context.AgentName },
            { "agent_version", context.AgentVersion },
            { "connector_name", context.ConnectorName },
            { "connector_type", context.ConnectorType },
            { "connector_version", context.ConnectorVersion },
            { "tenant_name", context.Tenant },
            { "dataagent_mode", context.DataAgentMode },
            { "outcome", outcome },
            { "reason", reason },
            { "event_type", eventType ?? "none" },
        };
        Outcomes.Add(count, tags);
    }
}
