/*
 * Immutable records that carry a release-set validation result, release graph nodes, staged
 * connector artifacts, and a timestamped snapshot of an agent's installed connectors. The snapshot
 * holds entries, and each entry holds the dependency edges that link it to a provider package and
 * instance. Being records, they compare by value, and they are changed only by copying with init
 * setters.
 */
namespace SolleVia.DataAgent.UpgradeGraph;

using SolleVia.DataAgent.ConnectorContracts.Manifest;
using System.Collections.Generic;

/// <summary>
/// Canonical release-set validation result.
/// </summary>
public sealed record ConnectorReleaseSetValidationResult(
    IReadOnlyList<ConnectorReleaseSetResolutionError> Errors)
{
    /// <summary>
    /// Readiness depends only on the error count: an empty list gives true, and a list with one
    /// error gives Count 1 and false.
    /// </summary>
    public bool IsReadyForActivation => this.Errors.Count == 0;
}

/// <summary>
/// Canonical graph-node model for release capability resolution.
/// </summary>
public sealed record ConnectorReleaseGraphNode(
    string ConnectorInstanceId,
    string PackageId,
    string Version,
    string Sha256,
    bool IsEnabled);

/// <summary>
/// Canonical staged artifact model used to evaluate preflight eligibility.
/// </summary>
public sealed record ConnectorStagedArtifact
{
    public required string PackageId { get; init; }

    public required string Version { get; init; }

    public required string Sha256 { get; init; }

    public required long SizeBytes { get; init; }

    /// <summary>
    /// Like every required member, this must be set in the object initializer, or the code will not
    /// compile.
    /// </summary>
    public required ConnectorManifest Manifest { get; init; }

    public required IReadOnlyList<ConnectorBundledDependency> BundledDependencies { get; init; }

    /// <summary>
    /// Defaults to false, so an artifact counts as unverified unless the initializer sets this to
    /// true.
    /// </summary>
    public bool ChecksumVerified { get; init; }

    /// <summary>
    /// Also defaults to false when it is not set.
    /// </summary>
    public bool ArchiveValidated { get; init; }
}

/// <summary>
/// Canonical connector installation graph snapshot.
/// </summary>
public sealed record ConnectorInstallationGraphSnapshot
{
    public required string AgentId { get; init; }

    public required string ConfigurationRevision { get; init; }

    public required DateTimeOffset ObservedAt { get; init; }

    public required IReadOnlyList<ConnectorInstallationGraphEntry> Connectors { get; init; }
}

/// <summary>
/// Canonical connector installation graph entry.
/// </summary>
public sealed record ConnectorInstallationGraphEntry
{
    public required string ConnectorInstanceId { get; init; }

    public required string PackageId { get; init; }

    public required string Version { get; init; }

    public required string Sha256 { get; init; }

    public required ConnectorInstallationState State { get; init; }

    /// <summary>
    /// May be null; unlike the required members, it can be left out.
    /// </summary>
    public string? GenerationId { get; init; }

    public string? ReleaseSetId { get; init; }

    public required IReadOnlyList<ConnectorInstallationDependency> Dependencies { get; init; }
}

/// <summary>
/// Canonical connector installation dependency edge.
/// </summary>
public sealed record ConnectorInstallationDependency
{
    public required string ProviderPackageId { get; init; }

    public required string ProviderInstanceId { get; init; }

    /// <summary>
    /// Nullable, so an edge can name a provider instance without naming its generation.
    /// </summary>
    public string? ProviderGenerationId { get; init; }

    public required ConnectorDependencyBindingState State { get; init; }

    /// <summary>
    /// Required, so every edge states its lease count explicitly, even when that count is zero.
    /// </summary>
    public required int OutstandingLeaseCount { get; init; }
}
