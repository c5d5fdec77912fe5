/*
 * Immutable records that carry a release-set upgrade request in, and carry its outcome,
 * diagnostics and a timestamped snapshot of coordinator state out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Request for a release-set upgrade.
/// </summary>
internal sealed record ConnectorReleaseSetUpgradeRequest(
    ConnectorUpgradePackagePreparationRequest Preparation)
{
    /// <summary>
    /// Optional and not a positional parameter, so it stays null unless set through an object
    /// initializer.
    /// </summary>
    public AgentDto? AgentConfiguration { get; init; }
}

internal sealed record ConnectorReleaseSetUpgradeDiagnostic(
    string Code,
    string? PackageId,
    string? InstanceId,
    string Message,
    string? FailureType = null);

/// <summary>
/// Result of a release-set upgrade. Connector-specific details are carried in diagnostics.
/// </summary>
internal sealed record ConnectorReleaseSetUpgradeResult(
    string ReleaseSetId,
    ConnectorReleaseSetUpgradeStatus Status,
    IReadOnlyList<ConnectorReleaseSetUpgradeDiagnostic> Diagnostics,
    IReadOnlyList<ConnectorGenerationRetirementResult> RetirementResults,
    Task<bool>? DeferredRetirementCompletion = null)
{
    /// <summary>
    /// True for both committed statuses, so a result whose retirement is deferred already counts as
    /// committed while DeferredRetirementCompletion may still be pending.
    /// </summary>
    public bool IsCommitted =>
        Status is ConnectorReleaseSetUpgradeStatus.Committed
            or ConnectorReleaseSetUpgradeStatus.CommittedWithDeferredRetirement;
}

internal sealed record ConnectorUpgradeCoordinatorSnapshot(
    ConnectorUpgradeCoordinatorState State,
    string? ReleaseSetId,
    IReadOnlyList<ConnectorReleaseSetUpgradeDiagnostic> Diagnostics,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when no recovery data is set.
    /// </summary>
    public IReadOnlyList<ConnectorRetirementRecoverySnapshot> RetirementRecovery { get; init; } =
        Array.Empty<ConnectorRetirementRecoverySnapshot>();
}
