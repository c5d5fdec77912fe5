using System.Diagnostics;
using System.Diagnostics.Metrics;
using ObmeNo.Connectors.SIPY.OpenScapeCsta;
using ObmeNo.Core.Monitoring;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

/// <summary>Shared Viper console feed instruments, tagged like the OpenScape CSTA ones.</summary>
internal static class ViperFeedMetrics
{
    private static readonly Meter Meter = new(Metrics.MeterName);
    private static readonly Counter<long> Outcomes = Meter.CreateCounter<long>(
        Metrics.ViperFeedOutcomes,
        unit: "count",
        description: "Viper console feed and park tracker outcomes");

    /// <summary>Outcome and reason become tags and must stay low-cardinality.</summary>
    public static void Record(OpenScapeCstaMetricsContext context, string outcome, string reason)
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
            { "outcome", outcome },
            { "reason", reason },
        };
        Outcomes.Add(1, tags);
    }
}
