/*
 * Declares the release-set coordinator's view of the generation lifecycle of every registered
 * package. Each generation-level member takes the package id first to select the family. Runtime
 * actions and new-work validation take no package id. Unlike the per-family runtime, it exposes no
 * known-good baseline load.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Exposes the generation lifecycle of every registered connector package,
/// addressed by package identifier, to the release-set coordinator.
/// </summary>
internal interface IConnectorReleaseSetRuntime
{
    /// <summary>
    /// Null when that package has no current generation for the instance.
    /// </summary>
    IConnectorRuntimeGeneration? GetCurrentGeneration(string packageId, string instanceId);

    /// <summary>
    /// Matches the family runtime's candidate loading, with the package id added in front.
    /// </summary>
    ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(
        string packageId,
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        ConnectorPluginTargetInventory targetInventory,
        CancellationToken cancellationToken);

    ValueTask ActivateCandidatesAsync(
        string packageId,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken);

    ValueTask StopPreviousGenerationsAsync(
        string packageId,
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        ConnectorStopRequest request,
        CancellationToken cancellationToken);

    ValueTask RestorePreviousGenerationsAsync(
        string packageId,
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        CancellationToken cancellationToken);

    /// <summary>
    /// The only synchronous lifecycle call besides the current-generation lookup.
    /// </summary>
    void BeginGenerationDrain(string packageId, IConnectorRuntimeGeneration generation);

    ValueTask<ConnectorGenerationRetirementResult> BeginRetirementAsync(
        string packageId,
        IConnectorRuntimeGeneration generation,
        ConnectorStopRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no package id, unlike the generation calls above.
    /// </summary>
    ValueTask ApplyRuntimeActionAsync(
        ConnectorReleaseSetRuntimeAction action,
        CancellationToken cancellationToken);

    ValueTask RollbackRuntimeActionAsync(
        ConnectorReleaseSetRuntimeAction action,
        CancellationToken cancellationToken);

    ValueTask ValidateNewWorkAsync(
        ConnectorReleaseSet releaseSet,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken);
}
