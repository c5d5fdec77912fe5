/*
 * Immutable records that describe a connector instance and the data passed between it and its
 * host: identity, configuration, stop requests, health snapshots and log entries.
 */
namespace SolleVia.DataAgent.ConnectorContracts;

public sealed record ConnectorIdentity(
    string PackageId,
    string PackageVersion,
    string ConnectorType,
    string InstanceId);

public sealed record ConnectorConfiguration(
    string Revision,
    IReadOnlyDictionary<string, string> Values);

public sealed record ConnectorStopRequest(
    ConnectorStopReason Reason,
    DateTimeOffset DrainDeadline);

public sealed record ConnectorHealthSnapshot(
    ConnectorHealthStatus Status,
    string Summary,
    IReadOnlyDictionary<string, string> Details);

/// <summary>
/// Exception defaults to null, so an entry can be built without an exception summary.
/// </summary>
public sealed record ConnectorLogEntry(
    ConnectorLogLevel Level,
    string Message,
    IReadOnlyDictionary<string, string> Properties,
    ConnectorExceptionSummary? Exception = null);
