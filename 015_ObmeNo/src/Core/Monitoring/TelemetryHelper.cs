using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using ObmeNo.Core.Logging;

namespace ObmeNo.Core.Monitoring;

/// <summary>
/// The agent's connector metrics under the "gw-agent" meter. Every point carries the agent and
/// connector tags that the logs carry (see <see cref="LogContextProperties"/>).
/// </summary>
public class TelemetryHelper
{
    private static readonly Meter Meter = new(Metrics.MeterName, BuildInfo.Version);

    private static readonly Counter<long> Executions = Meter.CreateCounter<long>(Metrics.ConnectorExecutions, "runs", "Connector runs");
    private static readonly Histogram<double> ExecutionDuration = Meter.CreateHistogram<double>(Metrics.ConnectorExecutionDuration, "ms", "Connector run duration");
    private static readonly Counter<long> RecordsProcessed = Meter.CreateCounter<long>(Metrics.ConnectorRecordsProcessed, "records", "Records a connector run processed");
    private static readonly Counter<long> RecordsFailed = Meter.CreateCounter<long>(Metrics.ConnectorRecordsFailed, "records", "Records a connector run failed to process");
    private static readonly Counter<long> CallsStarted = Meter.CreateCounter<long>(Metrics.RealtimeCallsStarted, "calls", "Calls started");
    private static readonly Counter<long> CallsEnded = Meter.CreateCounter<long>(Metrics.RealtimeCallsEnded, "calls", "Calls ended");
    private static readonly Counter<long> WebSocketConnections = Meter.CreateCounter<long>(Metrics.WebSocketConnections, "connections", "WebSocket connections opened");
    private static readonly Counter<long> WebSocketDisconnections = Meter.CreateCounter<long>(Metrics.WebSocketDisconnections, "connections", "WebSocket connections closed");
    private static readonly Counter<long> WebSocketErrors = Meter.CreateCounter<long>(Metrics.WebSocketErrors, "errors", "WebSocket errors");

    private static readonly ConcurrentDictionary<(string Tenant, string Connector), int> SlaMinutes = new();
    private static readonly ConcurrentDictionary<(string Tenant, string Connector), string> Modes = new();
    private static readonly ConcurrentDictionary<(string Name, string Type, string Version, string Tenant), int> ActiveCalls = new();

    static TelemetryHelper()
    {
        Meter.CreateObservableGauge(Metrics.ConnectorSlaMinutes,
            () => SlaMinutes.Select(entry => new Measurement<int>(entry.Value,
                new KeyValuePair<string, object?>(LogContextProperties.Tenant, entry.Key.Tenant),
                new KeyValuePair<string, object?>(LogContextProperties.ConnectorName, entry.Key.Connector))),
            "minutes", "Connector SLA tier");
        Meter.CreateObservableGauge(Metrics.ConnectorMode,
            () => Modes.Select(entry => new Measurement<int>(1,
                new KeyValuePair<string, object?>(LogContextProperties.Tenant, entry.Key.Tenant),
                new KeyValuePair<string, object?>(LogContextProperties.ConnectorName, entry.Key.Connector),
                new KeyValuePair<string, object?>(LogContextProperties.DataAgentMode, entry.Value))),
            null, "Connector pipeline mode");
        Meter.CreateObservableGauge(Metrics.RealtimeCallsActive,
            () => ActiveCalls.Select(entry => new Measurement<int>(entry.Value,
                new KeyValuePair<string, object?>(LogContextProperties.ConnectorName, entry.Key.Name),
                new KeyValuePair<string, object?>(LogContextProperties.ConnectorType, entry.Key.Type),
                new KeyValuePair<string, object?>(LogContextProperties.ConnectorVersion, entry.Key.Version),
                new KeyValuePair<string, object?>(LogContextProperties.Tenant, entry.Key.Tenant))),
            "calls", "Calls in progress");
    }

    private readonly AgentNameEnricher _agentNameEnricher;

    public TelemetryHelper(AgentNameEnricher agentNameEnricher)
    {
        _agentNameEnricher = agentNameEnricher;
    }

    public string AgentName => _agentNameEnricher.AgentName;

    public string AgentVersion => BuildInfo.Version;

    /// <summary>
    /// The tenant tag value: trimmed and lower case, "default" when there is none.
    /// </summary>
    public static string NormalizeTenantName(string? tenantName) =>
        string.IsNullOrWhiteSpace(tenantName) ? "default" : tenantName.Trim().ToLowerInvariant();

    public void RecordConnectorExecution(string name, string type, string version, string tenant, TimeSpan duration, bool succeeded)
    {
        var tags = Tags(name, type, version, tenant);
        tags.Add(LogContextProperties.Status, succeeded ? "success" : "failure");
        Executions.Add(1, tags);
        ExecutionDuration.Record(duration.TotalMilliseconds, tags);
    }

    public void RecordProcessedRecords(string name, string type, string version, string tenant, int successful, int failed)
    {
        var tags = Tags(name, type, version, tenant);
        RecordsProcessed.Add(successful, tags);
        RecordsFailed.Add(failed, tags);
    }

    public void UpdateConnectorSlaMinutes(string connectorName, string tenant, int minutes) =>
        SlaMinutes[(tenant, connectorName)] = minutes;

    public void UpdateConnectorMode(string connectorName, string tenant, string mode) =>
        Modes[(tenant, connectorName)] = mode;

    public string GetConnectorMode(string tenant, string connectorName) =>
        Modes.TryGetValue((tenant, connectorName), out var mode) ? mode : "PRODUCTION";

    public void RecordCallStarted(string name, string type, string? version, string? tenant, int activeCalls,
        string? positionType = null, string? captureOrigin = null)
    {
        var tags = CallTags(name, type, version, tenant, positionType, captureOrigin);
        CallsStarted.Add(1, tags);
        ActiveCalls[(name, type, version ?? string.Empty, NormalizeTenantName(tenant))] = activeCalls;
    }

    public void RecordCallEnded(string name, string type, string? version, string? tenant, int activeCalls,
        string? positionType = null, string? endReason = null, string? captureOrigin = null)
    {
        var tags = CallTags(name, type, version, tenant, positionType, captureOrigin);
        tags.Add("end_reason", endReason ?? "normal");
        CallsEnded.Add(1, tags);
        ActiveCalls[(name, type, version ?? string.Empty, NormalizeTenantName(tenant))] = activeCalls;
    }

    public void RecordWebSocketConnection(string name, string type, string? version, string? tenant) =>
        WebSocketConnections.Add(1, Tags(name, type, version, tenant));

    public void RecordWebSocketDisconnection(string name, string type, string? version, string? tenant, string? reason)
    {
        var tags = Tags(name, type, version, tenant);
        tags.Add("reason", reason ?? "unknown");
        WebSocketDisconnections.Add(1, tags);
    }

    public void RecordWebSocketError(string name, string type, string? version, string? tenant, string? reason)
    {
        var tags = Tags(name, type, version, tenant);
        tags.Add("reason", reason ?? "unknown");
        WebSocketErrors.Add(1, tags);
    }

    private TagList CallTags(string name, string type, string? version, string? tenant, string? positionType, string? captureOrigin)
    {
        var tags = Tags(name, type, version, tenant);
        tags.Add("position_type", positionType ?? "unknown");
        if (captureOrigin != null)
        {
            tags.Add("capture_origin", captureOrigin);
        }

        return tags;
    }

    private TagList Tags(string name, string type, string? version, string? tenant)
    {
        var normalizedTenant = NormalizeTenantName(tenant);
        return new TagList
        {
            { LogContextProperties.AgentName, AgentName },
            { LogContextProperties.AgentVersion, AgentVersion },
            { LogContextProperties.ConnectorName, name },
            { LogContextProperties.ConnectorType, type },
            { LogContextProperties.ConnectorVersion, version ?? string.Empty },
            { LogContextProperties.Tenant, normalizedTenant },
            { LogContextProperties.DataAgentMode, GetConnectorMode(normalizedTenant, name) }
        };
    }
}
