/*
 * Routes connector release-set runtime operations to a per-package family runtime, keyed by
 * package id. Families are added through Register, which returns a handle whose disposal removes
 * that exact family. Each forwarding method looks up the family under a lock and then calls it
 * after the lock is released. ValidateNewWorkAsync splits the candidates by package and validates
 * the packages one after another. SnapshotRetirementRecovery merges snapshots from the families
 * that also implement the recovery interface. A call for a package id with no registered family
 * throws.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class ConnectorReleaseSetRuntimeRegistry
    : IConnectorReleaseSetRuntime,
      IConnectorDurablePackageBootstrapper,
      IConnectorRetirementRecoverySource
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys are compared ignoring case, so "Pkg" and "pkg" name one family; every read and write of
    /// this map happens under _gate.
    /// </summary>
    private readonly Dictionary<string, IConnectorReleaseSetFamilyRuntime> _families =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The matching families are copied under the lock and queried after it is released, so no
    /// family's snapshot call runs while _gate is held. Families that don't implement the recovery
    /// interface contribute nothing, and with no families registered the result is empty.
    /// </summary>
    public IReadOnlyList<ConnectorRetirementRecoverySnapshot> SnapshotRetirementRecovery()
    {
        IConnectorRetirementRecoverySource[] sources;
        lock (_gate)
        {
            sources = _families.Values.OfType<IConnectorRetirementRecoverySource>().ToArray();
        }

        return sources
            .SelectMany(static source => source.SnapshotRetirementRecovery())
            .ToArray();
    }

    public IDisposable Register(string packageId, IConnectorReleaseSetFamilyRuntime familyRuntime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        ArgumentNullException.ThrowIfNull(familyRuntime);

        lock (_gate)
        {
            // A second registration for the same id, in any casing, fails instead of replacing the
            // first. The first handle must be disposed before another runtime can take that id.
            if (!_families.TryAdd(packageId, familyRuntime))
            {
                throw new InvalidOperationException(
                    $"Connector package family '{packageId}' already has a runtime adapter.");
            }
        }

        // The handle keeps the exact runtime instance, so disposing it cannot remove a later
        // registration made under the same id.
        return new Registration(this, packageId, familyRuntime);
    }

    public IConnectorRuntimeGeneration GetCurrentGeneration(string packageId, string instanceId) =>
        GetFamily(packageId).GetCurrentGeneration(instanceId);

    public ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(
        string packageId,
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        ConnectorPluginTargetInventory targetInventory,
        CancellationToken cancellationToken) =>
        GetFamily(packageId).LoadCandidateAsync(
            candidatePackage,
            instance,
            targetInventory,
            cancellationToken);

    public ValueTask ActivateCandidatesAsync(
        string packageId,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken) =>
        GetFamily(packageId).ActivateCandidatesAsync(candidates, cancellationToken);

    public ValueTask StopPreviousGenerationsAsync(
        string packageId,
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        ConnectorStopRequest request,
        CancellationToken cancellationToken) =>
        GetFamily(packageId).StopPreviousGenerationsAsync(
            generations,
            request,
            cancellationToken);

    public ValueTask RestorePreviousGenerationsAsync(
        string packageId,
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        CancellationToken cancellationToken) =>
        GetFamily(packageId).RestorePreviousGenerationsAsync(generations, cancellationToken);

    public void BeginGenerationDrain(
        string packageId,
        IConnectorRuntimeGeneration generation) =>
        GetFamily(packageId).BeginGenerationDrain(generation);

    public ValueTask<ConnectorGenerationRetirementResult> BeginRetirementAsync(
        string packageId,
        IConnectorRuntimeGeneration generation,
        ConnectorStopRequest request,
        CancellationToken cancellationToken) =>
        GetFamily(packageId).BeginRetirementAsync(
            generation,
            request,
            cancellationToken);

    /// <summary>
    /// Actions are routed by their ConsumerPackageId rather than by a separate package id argument.
    /// </summary>
    public ValueTask ApplyRuntimeActionAsync(
        ConnectorReleaseSetRuntimeAction action,
        CancellationToken cancellationToken) =>
        GetFamily(action.ConsumerPackageId).ApplyRuntimeActionAsync(action, cancellationToken);

    public ValueTask RollbackRuntimeActionAsync(
        ConnectorReleaseSetRuntimeAction action,
        CancellationToken cancellationToken) =>
        GetFamily(action.ConsumerPackageId).RollbackRuntimeActionAsync(action, cancellationToken);

    public async ValueTask ValidateNewWorkAsync(
        ConnectorReleaseSet releaseSet,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken)
    {
        // Packages are visited in case-insensitive alphabetical order, and each validation is
        // awaited before the next starts. An id listed twice among the artifacts is validated
        // twice. An id with no family makes GetFamily throw, and the packages after it are
        // skipped.
        foreach (var packageId in releaseSet.Artifacts
            .Select(static item => item.PackageId)
            .OrderBy(static item => item, StringComparer.OrdinalIgnoreCase))
        {
            // A candidate belongs to this package when some activation names both this package and
            // the candidate's instance id, with both compared ignoring case. For example, an
            // activation (pkgA, inst1) sends candidate inst1 to pkgA only. A candidate matched by
            // no activation reaches no family, and a package with no match is still called with an
            // empty array.
            var familyCandidates = candidates
                .Where(candidate => releaseSet.Activations.Any(activation =>
                    string.Equals(activation.PackageId, packageId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(
                        activation.ConnectorInstanceId,
                        candidate.InstanceId,
                        StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            await GetFamily(packageId).ValidateNewWorkAsync(
                releaseSet,
                familyCandidates,
                cancellationToken).ConfigureAwait(false);
        }
    }
    public ValueTask LoadCurrentKnownGoodAsync(
        string packageId,
        ConnectorSelectedPackage selectedPackage,
        CancellationToken cancellationToken) =>
        GetFamily(packageId).LoadCurrentKnownGoodAsync(selectedPackage, cancellationToken);

    private IConnectorReleaseSetFamilyRuntime GetFamily(string packageId)
    {
        // Null or blank ids are rejected before the lookup, so they raise an argument error
        // instead of the missing-adapter error.
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        lock (_gate)
        {
            if (!_families.TryGetValue(packageId, out var family))
            {
                throw new InvalidOperationException(
                    $"Connector package family '{packageId}' has no registered runtime adapter.");
            }

            return family;
        }
    }

    private void Unregister(
        string packageId,
        IConnectorReleaseSetFamilyRuntime runtime)
    {
        lock (_gate)
        {
            // The entry is removed only if it still maps to this same runtime instance; otherwise
            // the call does nothing.
            if (_families.TryGetValue(packageId, out var current) &&
                ReferenceEquals(current, runtime))
            {
                _families.Remove(packageId);
            }
        }
    }

    private sealed class Registration(
        ConnectorReleaseSetRuntimeRegistry owner,
        string packageId,
        IConnectorReleaseSetFamilyRuntime runtime) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose call unregisters, even when calls run concurrently; later
            // calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Unregister(packageId, runtime);
            }
        }
    }
}
