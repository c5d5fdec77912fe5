/*
 * Immutable records for a lab inventory snapshot: an authority with its coach connectors, built-in
 * connectors, and installed packages with version, SHA-256, generation and configuration values.
 */
using System.Collections.Generic;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed record LabCoachConnector(string InstanceId, string ConnectorType, string Module, bool Enabled);
internal sealed record LabAuthority(string AgentId, string CloudConfigurationRevision, IReadOnlyList<LabCoachConnector> Connectors);
internal sealed record LabBuiltIn(string InstanceId, string ConnectorType, bool Enabled);
internal sealed record LabInstalled(string InstanceId, string PackageId, string Version, string Sha256, bool Enabled, string GenerationId, IReadOnlyDictionary<string, string> Configuration);
