/*
 * Counts two things on one static meter: direct SIPREC subscriber overloads, and calls force-ended
 * after inactivity. A context record carries the agent and connector identity. From builds that
 * record from configuration and telemetry, and Unknown supplies fixed defaults. Each recording
 * call builds a fresh tag list from the context and adds one to its counter. Overloads also get
 * subscriber, reason, message kind and terminal tags.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core.Monitoring;

internal readonly record struct DirectSipRecBridgeSubscriberMetricsContext(
    string AgentName,
    string AgentVersion,
    string ConnectorName,
    string ConnectorType,
    string ConnectorVersion,
    string Tenant,
    string DataAgentMode)
{
    /// <summary>
    /// Uses the same type and tenant defaults as From, and reports the mode as "PRODUCTION".
    /// </summary>
    internal static DirectSipRecBridgeSubscriberMetricsContext Unknown { get; } = new(
        "unknown",
        "unknown",
        "unknown",
        "SIPY_AUDIO",
        "unknown",
        "default",
        "PRODUCTION");

    internal static DirectSipRecBridgeSubscriberMetricsContext From(
        ConnectorDto configuration,
        string connectorVersion,
        TelemetryHelper telemetryHelper)
    {
        // Tenant and name are defaulted once and reused for the mode lookup, so the lookup sees
        // the same values as the tags.
        var tenant = configuration.TenantName ?? "default";
        var connectorName = configuration.Name ?? "unknown";
        // The connector version comes from the argument, not from the configuration.
        return new DirectSipRecBridgeSubscriberMetricsContext(
            telemetryHelper.AgentName,
            telemetryHelper.AgentVersion,
            connectorName,
            configuration.Type ?? "SIPY_AUDIO",
            connectorVersion,
            tenant,
            telemetryHelper.GetConnectorMode(tenant, connectorName));
    }
}

internal static class DirectSipRecBridgeSubscriberMetrics
{
    /// <summary>
    /// Static, so both counters exist for the process lifetime under the same meter name.
    /// </summary>
    private static readonly Meter Meter = new("gw-agent");

    private static readonly Counter<long> Overloads = Meter.CreateCounter<long>(
        Monitoring.Metrics.SiprecDirectBridgeSubscriberOverload,
        unit: "count",
        description: "Direct SIPREC subscriber overloads");

    private static readonly Counter<long> StaleCallCleanups = Meter.CreateCounter<long>(
        Monitoring.Metrics.SiprecDirectBridgeSubscriberStaleCallCleanup,
        unit: "count",
        description: "Direct SIPREC calls force-ended after inactivity");

    internal static void Record(
        DirectSipRecBridgeSubscriberMetricsContext context,
        SipRecIngressSubscriberOverload overload)
    {
        // Eleven tags in all: the seven identity tags shared with stale cleanup, plus four that
        // describe the overload. Enums are recorded as their names.
        var tags = new TagList
        {
            { "agent_name", context.AgentName },
            { "agent_version", context.AgentVersion },
            { "connector_name", context.ConnectorName },
            { "connector_type", context.ConnectorType },
            { "connector_version", context.ConnectorVersion },
            { "tenant_name", context.Tenant },
            { "dataagent_mode", context.DataAgentMode },
            { "subscriber_id", overload.SubscriberId },
            { "reason", overload.Reason.ToString() },
            { "message_kind", overload.MessageKind.ToString() },
            { "terminal", overload.IsTerminal }
        };
        Overloads.Add(1, tags);
    }

    internal static void RecordStaleCleanup(DirectSipRecBridgeSubscriberMetricsContext context)
    {
        // Only the seven identity tags, so stale cleanups can be grouped by connector and tenant
        // but not by subscriber.
        var tags = new TagList
        {
            { "agent_name", context.AgentName },
            { "agent_version", context.AgentVersion },
            { "connector_name", context.ConnectorName },
            { "connector_type", context.ConnectorType },
            { "connector_version", context.ConnectorVersion },
            { "tenant_name", context.Tenant },
            { "dataagent_mode", context.DataAgentMode }
        };
        StaleCallCleanups.Add(1, tags);
    }
}
