using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Aggregates the output of connector package preparation.
/// </summary>
internal sealed record ConnectorUpgradePackagePreparationResult(
    IReadOnlyList<ConnectorPreparedPackageSelection> Packages,
    IReadOnlyList<ConnectorStagedArtifact> StagedArtifacts,
    ConnectorPackageSelectionState SelectionState,
    IReadOnlyList<ConnectorUpgradePackagePreparationError> Errors,
    ConnectorPluginTargetInventory? TargetInventory = null,
    IReadOnlyList<ConnectorPackageReleaseCommit>? ReleaseCommits = null)
{
    /// <summary>
    /// Gets a value indicating whether preparation produced package candidates, a selection state,
    /// a target inventory and release commits, and no error.
    /// </summary>
    public bool IsPrepared =>
        Packages.Count > 0 &&
        SelectionState is not null &&
        TargetInventory is not null &&
        ReleaseCommits is not null &&
        Errors.Count == 0;
}

/// <summary>
/// Describes a connector package preparation failure.
/// </summary>
internal sealed record ConnectorUpgradePackagePreparationError(
    string Code,
    string Path,
    string Message,
    string? PackageId = null,
    string? InstanceId = null);
