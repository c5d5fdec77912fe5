using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Presents exactly one provider generation for each connector affected by
/// an exact family package. The transaction owns all lifecycle control.
/// </summary>
internal interface IConnectorFamilyUpgradeRuntime
{
    /// <summary>
    /// Loads private candidates into generation-scoped registries. This must
    /// create no durable ingress binding, data-source writer, egress adapter,
    /// background worker, port listener, socket, endpoint, output writer, or
    /// temporary file.
    /// </summary>
    ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        CancellationToken cancellationToken);

    /// <summary>
    /// Performs every atomic fresh-work activation. A failure must eagerly
    /// roll back all candidates before reporting cancellation or an error.
    /// </summary>
    ValueTask ActivateCandidatesAsync(
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken);

    /// <summary>
    /// Performs a repeatable synchronous ingress and target drain barrier.
    /// </summary>
    void BeginGenerationDrain(IConnectorRuntimeGeneration generation);

    /// <summary>
    /// Releases every lease in deterministic dependency order and invokes the
    /// generation's own platform, component, and disposable cleanup.
    /// </summary>
    ValueTask<ConnectorGenerationRetirementResult> BeginRetirementAsync(
        IConnectorRuntimeGeneration generation,
        ConnectorStopRequest request,
        CancellationToken cancellationToken);
}
