using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Control-state record for a connector package selected for the host.
/// </summary>
internal sealed record ConnectorSelectedPackage
{
    /// <summary>
    /// Omitted from serialized output when null; null and an empty list are therefore distinct once
    /// written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ConnectorHostConsumerBinding> HostConsumers { get; init; }
    /// <summary>
    /// Version, checksum and folder must be set whenever a package record is created.
    /// </summary>
    public required string Version { get; init; }
    public required string Sha256 { get; init; }
    public required string PackageDirectory { get; init; }
    public string ReleaseSetId { get; init; }
    public string ConfigurationRevision { get; init; }
    public string GraphHash { get; init; }
    /// <summary>
    /// Deserialization fails if the property is absent from the input; the empty default applies
    /// only to objects built in code.
    /// </summary>
    [JsonRequired]
    public IReadOnlyList<string> StartupProviderPackageIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// A pending package upgrade with its current phase and candidate package.
/// </summary>
internal sealed record ConnectorPendingPackageUpgrade
{
    public required ConnectorPackageUpgradePhase Phase { get; init; }
    /// <summary>
    /// The candidate is a full package record, so it carries the same required fields.
    /// </summary>
    public required ConnectorSelectedPackage Candidate { get; init; }
}

/// <summary>Request to upgrade a package to a candidate.</summary>
internal sealed record ConnectorPackageUpgradeRequest(
    string PackageId,
    ConnectorSelectedPackage Candidate);

/// <summary>
/// Release commit for a package, optionally carrying an unchanged package.
/// </summary>
internal sealed record ConnectorPackageReleaseCommit(
    string PackageId,
    ConnectorSelectedPackage UnchangedPackage = null);
