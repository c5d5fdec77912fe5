/*
 * Records counters and histograms for the direct SIPREC bridge through one static Meter named
 * "gw-agent". Callers build a SiprecDirectBridgeMetricsContext, either from connector
 * configuration or the Unknown fallback, and pass it to each Record method. Each Record method
 * turns that context into the same base tag set through BuildTags, sometimes adding a message kind
 * tag, so all instruments share one tag schema. The class keeps no state beyond the instruments
 * themselves.
 */
using System;
using System.Diagnostics;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using System.Diagnostics.Metrics;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Connectors.SIPREC;

/// <summary>
/// Holds the identity labels put onto every metric; as a readonly record struct it is passed by
/// value and compares by its six fields.
/// </summary>
internal readonly record struct SiprecDirectBridgeMetricsContext(
    string AgentName,
    string AgentVersion,
    string ConnectorName,
    string ConnectorVersion,
    string Tenant,
    string DataAgentMode)
{
    /// <summary>
    /// Fallback context used when no configuration is at hand; tenant falls back to "default" and
    /// mode to "PRODUCTION" rather than "unknown".
    /// </summary>
    internal static SiprecDirectBridgeMetricsContext Unknown { get; } = new(
        "unknown",
        "unknown",
        "unknown",
        "unknown",
        "default",
        "PRODUCTION");

    /// <summary>
    /// The tenant name is normalized for the Tenant field and again as the key for
    /// GetConnectorMode, so both use the same value; a null connector name becomes "unknown" in
    /// both places.
    /// </summary>
    internal static SiprecDirectBridgeMetricsContext From(
        ConnectorDto configuration,
        string connectorVersion,
        TelemetryHelper telemetryHelper)
        => new(
            telemetryHelper.AgentName,
            telemetryHelper.AgentVersion,
            configuration.Name ?? "unknown",
            connectorVersion,
            TelemetryHelper.NormalizeTenantName(configuration.TenantName),
            telemetryHelper.GetConnectorMode(
                TelemetryHelper.NormalizeTenantName(configuration.TenantName),
                configuration.Name ?? "unknown"));
}

internal static class SiprecDirectBridgeMetrics
{
    /// <summary>
    /// The instruments are created once, when the type is first used, and are shared by every
    /// caller in the process; their names come from the Metrics constants.
    /// </summary>
    private static readonly Meter Meter = new("gw-agent");
    private static readonly Counter<long> Published = Meter.CreateCounter<long>(
        Metrics.SiprecDirectBridgeItemsPublished,
        "count",
        "Direct SIPREC bridge messages published by the dispatcher");
    private static readonly Counter<long> MediaDropped = Meter.CreateCounter<long>(
        Metrics.SiprecDirectBridgeMediaDropped,
        "count",
        "Direct SIPREC media frames dropped before publishing");
    private static readonly Counter<long> PublishFailures = Meter.CreateCounter<long>(
        Metrics.SiprecDirectBridgePublishFailures,
        "count",
        "Direct SIPREC bridge publish failures");
    private static readonly Histogram<int> QueueDepth = Meter.CreateHistogram<int>(
        Metrics.SiprecDirectBridgeQueueDepth,
        "count",
        "Direct SIPREC bridge dispatcher queue depth");
    private static readonly Histogram<double> PublishDuration = Meter.CreateHistogram<double>(
        Metrics.SiprecDirectBridgePublishDuration,
        "ms",
        "Direct SIPREC bridge publish duration");
    private static readonly Counter<long> RoutingDecisions = Meter.CreateCounter<long>(
        Metrics.SiprecDirectBridgeRoutingDecisions,
        "count",
        "Direct SIPREC calls routed to matching subscribers");

    internal static void RecordPublished(
        SiprecDirectBridgeMetricsContext context,
        SipRecIngressMessageKind kind)
        => Published.Add(1, BuildTags(context, kind));

    internal static void RecordMediaDropped(
        SiprecDirectBridgeMetricsContext context,
        string reason)
    {
        // Media drops are always tagged as media_frame, plus a caller-supplied reason, so each
        // distinct reason string adds its own tag value.
        var tags = BuildTags(context, SipRecIngressMessageKind.MediaFrame);
        tags.Add("reason", reason);
        MediaDropped.Add(1, tags);
    }

    internal static void RecordPublishFailure(
        SiprecDirectBridgeMetricsContext context,
        SipRecIngressMessageKind kind)
        => PublishFailures.Add(1, BuildTags(context, kind));

    /// <summary>
    /// Queue depth is not tied to a message kind, so BuildTags is called without one and no
    /// message_kind tag is added.
    /// </summary>
    internal static void RecordQueueDepth(
        SiprecDirectBridgeMetricsContext context,
        int depth)
        => QueueDepth.Record(depth, BuildTags(context));

    /// <summary>
    /// Records TotalMilliseconds, so an elapsed span of 1.5 ms is stored as 1.5, matching the "ms"
    /// unit.
    /// </summary>
    internal static void RecordPublishDuration(
        SiprecDirectBridgeMetricsContext context,
        SipRecIngressMessageKind kind,
        TimeSpan elapsed)
        => PublishDuration.Record(elapsed.TotalMilliseconds, BuildTags(context, kind));

    internal static void RecordRoutingDecision(
        SiprecDirectBridgeMetricsContext context,
        int subscriberCount)
    {
        // Routing is counted under call_opened; outcome is matched for any positive count and
        // no_match for zero or below, e.g. 3 subscribers gives matched with subscriber_count 3.
        var tags = BuildTags(context, SipRecIngressMessageKind.CallOpened);
        tags.Add("outcome", subscriberCount > 0 ? "matched" : "no_match");
        tags.Add("subscriber_count", subscriberCount);
        RoutingDecisions.Add(1, tags);
    }

    private static TagList BuildTags(
        SiprecDirectBridgeMetricsContext context,
        SipRecIngressMessageKind? kind = null)
    {
        var tags = new TagList
        {
            { "agent_name", context.AgentName },
            { "agent_version", context.AgentVersion },
            { "connector_name", context.ConnectorName },
            { "connector_type", "SIPREC" },
            { "connector_version", context.ConnectorVersion },
            { "tenant_name", context.Tenant },
            { "dataagent_mode", context.DataAgentMode }
        };

        // Only a kind passed explicitly adds message_kind; with null the base seven tags are
        // returned.
        if (kind is not null)
        {
            tags.Add("message_kind", GetKindTag(kind.Value));
        }

        return tags;
    }

    /// <summary>
    /// Any kind not listed here, including an undefined enum value, maps to "unknown".
    /// </summary>
    private static string GetKindTag(SipRecIngressMessageKind kind)
        => kind switch
        {
            SipRecIngressMessageKind.CallOpened => "call_opened",
            SipRecIngressMessageKind.CallUpdated => "call_updated",
            SipRecIngressMessageKind.CallEnded => "call_ended",
            SipRecIngressMessageKind.MediaFrame => "media_frame",
            SipRecIngressMessageKind.PrrRecord => "prr_record",
            _ => "unknown"
        };
}
