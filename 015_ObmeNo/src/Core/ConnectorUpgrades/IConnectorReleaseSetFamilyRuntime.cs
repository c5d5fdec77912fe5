/*
 * Declares the lifecycle that a release-set coordinator drives for one connector family. It covers
 * reading the current generation, loading and activating candidates, stopping or restoring
 * previous generations, draining and retiring a generation, applying or undoing runtime actions,
 * validating new work and rebuilding the known-good baseline. No call takes a package id, because
 * the runtime is already paired with one package through its registration.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Exposes one exact-family runtime's generation lifecycle to the algorithmic release-set
/// coordinator while retaining its exclusive durable lifecycle coordinator.
/// </summary>
internal interface IConnectorReleaseSetFamilyRuntime
{
    /// <summary>
    /// The result is nullable, so the instance may have no current generation.
    /// </summary>
    IConnectorRuntimeGeneration? GetCurrentGeneration(string instanceId);

    /// <param name="instance">An immutable exact-revision configuration snapshot for the release set.</param>
    ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        ConnectorPluginTargetInventory targetInventory,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives every candidate in one list rather than one call per candidate.
    /// </summary>
    ValueTask ActivateCandidatesAsync(
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken);

    ValueTask StopPreviousGenerationsAsync(
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        ConnectorStopRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Counterpart of the stop call, and it takes no stop request.
    /// </summary>
    ValueTask RestorePreviousGenerationsAsync(
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous and returns nothing, unlike the other lifecycle calls.
    /// </summary>
    void BeginGenerationDrain(IConnectorRuntimeGeneration generation);

    ValueTask<ConnectorGenerationRetirementResult> BeginRetirementAsync(
        IConnectorRuntimeGeneration generation,
        ConnectorStopRequest request,
        CancellationToken cancellationToken);

    ValueTask ApplyRuntimeActionAsync(
        ConnectorReleaseSetRuntimeAction action,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same action type as ApplyRuntimeActionAsync.
    /// </summary>
    ValueTask RollbackRuntimeActionAsync(
        ConnectorReleaseSetRuntimeAction action,
        CancellationToken cancellationToken);

    /// <summary>
    /// Checks this family's candidates against the whole release set rather than against this
    /// package alone.
    /// </summary>
    ValueTask ValidateNewWorkAsync(
        ConnectorReleaseSet releaseSet,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken);

    /// <summary>
    /// Constructs the durable baseline generation using the existing exact-family recovery semantics.
    /// </summary>
    ValueTask LoadCurrentKnownGoodAsync(
        ConnectorSelectedPackage selectedPackage,
        CancellationToken cancellationToken);
}
