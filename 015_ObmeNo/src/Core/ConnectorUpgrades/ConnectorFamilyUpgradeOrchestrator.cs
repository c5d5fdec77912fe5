/*
 * Runs a fail-closed cutover of one package family from its current connector generations to a
 * staged candidate release, or undoes it. ExecuteAsync validates the request and takes a
 * per-family semaphore. While holding it, ExecuteLockedAsync reads the persisted selection, then
 * loads, starts and health-checks one candidate per enabled instance, applies dependents,
 * activates, probes for new work and commits. After the commit, old generations are drained and
 * retired against a shared deadline, and retirement is finalized now or by a returned background
 * task. A failure before the commit rolls everything back, and if that can't be confirmed a
 * rollback block is persisted, with a static in-memory map as fallback that later runs enforce.
 */
using System.Collections.Concurrent;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Coordinates complete, fail-closed cutover of one configured package family.
/// The family's exclusive gate is held across selection reads and commit.
/// </summary>
internal sealed class ConnectorFamilyUpgradeOrchestrator
{
    /// <summary>
    /// Lower bound for the old-generation retirement deadline: GetEffectiveDrainTimeout raises any
    /// shorter requested timeout to this, so a request of 5 minutes still gives a deadline 30
    /// minutes after retirement begins.
    /// </summary>
    internal static readonly TimeSpan MinimumOldGenerationDrainTimeout =
        TimeSpan.FromMinutes(30);

    /// <summary>
    /// One single-slot semaphore per family key, shared by every orchestrator instance in the
    /// process; because keys include the store's state file path, the same package id under two
    /// different stores gets two independent gates.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FamilyGates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Family key to release set id for rollback blocks whose write to the selection store has not
    /// succeeded yet; an entry lasts only while persistence is failing, and
    /// EnforceInMemoryRollbackBlockAsync retries the write on the family's next run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> InMemoryRollbackBlocks =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConnectorPackageSelectionStore selectionStore;
    private readonly IConnectorFamilyUpgradeRuntime runtime;
    private readonly IConnectorUpgradeDependentCoordinator dependentCoordinator;
    private readonly IConnectorCandidateNewWorkProbe newWorkProbe;

    public ConnectorFamilyUpgradeOrchestrator(
        ConnectorPackageSelectionStore selectionStore,
        IConnectorFamilyUpgradeRuntime runtime,
        IConnectorUpgradeDependentCoordinator dependentCoordinator,
        IConnectorCandidateNewWorkProbe newWorkProbe)
    {
        this.selectionStore = selectionStore;
        this.runtime = runtime;
        this.dependentCoordinator = dependentCoordinator;
        this.newWorkProbe = newWorkProbe;
    }

    /// <summary>
    /// Validation runs before the gate so malformed requests fail without queuing; the wait honours
    /// cancellation, and the finally releases the gate even when ExecuteLockedAsync throws, so one
    /// failed cutover can't lock the family out.
    /// </summary>
    public async Task<ConnectorFamilyUpgradeResult> ExecuteAsync(
        ConnectorFamilyUpgradeRequest request,
        CancellationToken cancellationToken)
    {
        ValidateRequest(request);
        var familyGateKey = GetFamilyGateKey(request.PackageId);
        var familyGate = FamilyGates.GetOrAdd(
            familyGateKey,
            static _ => new SemaphoreSlim(1, 1));
        await familyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ExecuteLockedAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            familyGate.Release();
        }
    }

    private async Task<ConnectorFamilyUpgradeResult> ExecuteLockedAsync(
        ConnectorFamilyUpgradeRequest request,
        CancellationToken cancellationToken)
    {
        // The selection state is read only after the gate is held, so the phase checks below can't
        // interleave with another cutover of the same family in this process.
        var selectionState = await selectionStore.LoadAsync(cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if two entries match the package id case-insensitively; no match
        // gives null, which ends at the "does not have the requested staged upgrade" error below.
        var family = selectionState.Packages.SingleOrDefault(item =>
            string.Equals(item.PackageId, request.PackageId, StringComparison.OrdinalIgnoreCase));

        // Runs before the persisted-phase checks so a block held only in memory is either written
        // to the store now or dropped in favour of what the store already records.
        await EnforceInMemoryRollbackBlockAsync(family, request.PackageId)
            .ConfigureAwait(false);
        // A persisted RollbackBlocked phase for this exact release set refuses the cutover; a
        // block for a different release set is not Staged either, so the next check rejects it.
        if (family?.PendingUpgrade is
            {
                Phase: ConnectorPackageUpgradePhase.RollbackBlocked,
                Candidate.ReleaseSetId: var blockedReleaseSetId,
            } &&
            string.Equals(blockedReleaseSetId, request.ReleaseSetId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Package family '{request.PackageId}' requires explicit rollback " +
                "recovery before another cutover.");
        }

        var pending = family?.PendingUpgrade;
        // Proceeds only for a Staged upgrade whose candidate release set id equals the requested
        // one under ordinal, case-sensitive comparison.
        if (pending is null ||
            pending.Phase != ConnectorPackageUpgradePhase.Staged ||
            !string.Equals(pending.Candidate.ReleaseSetId, request.ReleaseSetId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Package family '{request.PackageId}' does not have the requested staged upgrade.");
        }
        // Every instance in the request, enabled or not, must already carry the candidate's
        // configuration revision.
        ValidateConfigurationRevisions(request.Instances, pending.Candidate.ConfigurationRevision);

        var enabledInstances = request.Instances
            .Where(instance => instance.IsEnabled)
            .ToArray();
        // Current generations are taken from all instances, disabled ones included, so a disabled
        // instance that still runs a generation is retired after the commit.
        var previousGenerations = request.Instances
            .Where(instance => instance.CurrentGeneration is not null)
            .Select(instance => instance.CurrentGeneration!)
            .ToArray();

        // With every instance disabled, no candidate is loaded: the selection commits as disabled
        // and all current generations go straight to retirement with an empty candidate list.
        if (enabledInstances.Length == 0)
        {
            await selectionStore.CommitDisabledAsync(
                    request.PackageId,
                    request.ReleaseSetId,
                    cancellationToken)
                .ConfigureAwait(false);
            return await RetireCommittedGenerationsAsync(
                    request,
                    [],
                    previousGenerations,
                    [],
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The same list object is placed in the context, so dependents and the probe see the
        // candidates, and rollback cleans up exactly those loaded before a failure.
        var candidates = new List<IConnectorRuntimeGeneration>(enabledInstances.Length);
        var context = new ConnectorFamilyCutoverContext(
            request.PackageId,
            request.ReleaseSetId,
            previousGenerations,
            candidates);
        var diagnostics = new List<ConnectorFamilyUpgradeDiagnostic>();
        // Set before ApplyAsync rather than after it, so a dependent apply that throws part-way
        // still leads to a dependent rollback.
        var dependentApplyAttempted = false;

        try
        {
            // Candidate generation ids are compared ordinally and must be unique within this
            // cutover.
            var candidateGenerationIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var instance in enabledInstances)
            {
                var candidate = await runtime.LoadCandidateAsync(
                            pending.Candidate,
                            instance,
                            cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Candidate runtime loader returned null.");
                // Added before the identity and id checks, so a candidate that fails them is still
                // drained and retired by the rollback.
                candidates.Add(candidate);

                if (!string.Equals(
                        candidate.InstanceId,
                        instance.InstanceId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Candidate runtime identity does not match configured instance '{instance.InstanceId}'.");
                }
                if (string.IsNullOrWhiteSpace(candidate.ProviderGenerationId) ||
                    !candidateGenerationIds.Add(candidate.ProviderGenerationId))
                {
                    throw new InvalidOperationException(
                        "Candidate runtime generation IDs must be non-empty and unique.");
                }
            }

            // Every candidate is started before any is health-checked; the first non-Healthy
            // status throws ConnectorCandidateHealthException, which CreateFailureDiagnostic
            // reports as candidate_unhealthy.
            foreach (var candidate in candidates)
            {
                await candidate.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            foreach (var candidate in candidates)
            {
                var health = await candidate.GetHealthAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (health.Status != ConnectorHealthStatus.Healthy)
                {
                    throw new ConnectorCandidateHealthException(
                        candidate.InstanceId,
                        candidate.ProviderGenerationId,
                        health.Status);
                }
            }

            // After health checks the order is apply dependents, activate candidates, probe that
            // they take new work, then commit; a throw at any of these steps, the commit included,
            // rolls back what came before it.
            dependentApplyAttempted = true;
            await dependentCoordinator.ApplyAsync(context, cancellationToken)
                .ConfigureAwait(false);
            await runtime.ActivateCandidatesAsync(candidates, cancellationToken)
                .ConfigureAwait(false);
            await newWorkProbe.ValidateAsync(context, cancellationToken)
                .ConfigureAwait(false);
            await selectionStore.CommitActivatedAsync(
                    request.PackageId,
                    request.ReleaseSetId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException ||
            !cancellationToken.IsCancellationRequested)
        {
            // The filter sends every exception here except cancellation of this call's own token;
            // an OperationCanceledException raised for some other token is treated as an ordinary
            // failure and returns a result instead of propagating.
            diagnostics.Add(CreateFailureDiagnostic(
                $"candidate_cutover_failed",
                exception));

            var rollbackSafe = await RollbackBeforeCommitAsync(
                    request,
                    candidates,
                    context,
                    dependentApplyAttempted,
                    diagnostics)
                .ConfigureAwait(false);

            // The returned ids cover only candidates loaded before the failure, which can be fewer
            // than the enabled instances; retirement results are empty because old generations
            // were never touched.
            return new ConnectorFamilyUpgradeResult(
                rollbackSafe
                    ? ConnectorFamilyUpgradeStatus.RolledBack
                    : ConnectorFamilyUpgradeStatus.RollbackIncomplete,
                candidates.Select(candidate => candidate.ProviderGenerationId).ToArray(),
                Array.Empty<ConnectorGenerationRetirementResult>(),
                diagnostics);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still runs the full rollback, which uses CancellationToken.None
            // internally, and then rethrows; the rollback outcome goes only into this local
            // diagnostics list.
            diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                "candidate_cutover_cancelled",
                null,
                "Candidate cutover was cancelled before the package selection committed.",
                null));
            await RollbackBeforeCommitAsync(
                    request,
                    candidates,
                    context,
                    dependentApplyAttempted,
                    diagnostics)
                .ConfigureAwait(false);
            throw;
        }

        // Reached only after CommitActivatedAsync succeeded, so from here on failures are reported
        // as diagnostics and the commit stands.
        return await RetireCommittedGenerationsAsync(
                request,
                candidates.Select(candidate => candidate.ProviderGenerationId).ToArray(),
                previousGenerations,
                diagnostics,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ConnectorFamilyUpgradeResult> RetireCommittedGenerationsAsync(
        ConnectorFamilyUpgradeRequest request,
        IReadOnlyList<string> candidateGenerationIds,
        IReadOnlyList<IConnectorRuntimeGeneration> previousGenerations,
        List<ConnectorFamilyUpgradeDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        // Computed once so all old generations share one deadline; a requested 45 minutes stays
        // 45, while zero or 10 minutes becomes 30.
        var retirementDeadline = DateTimeOffset.UtcNow.Add(
            GetEffectiveDrainTimeout(request.OldGenerationDrainTimeout));

        // Drain boundaries for all old generations are set before any retirement starts; a drain
        // failure is only recorded and neither skips that generation's retirement nor undoes the
        // commit.
        foreach (var previousGeneration in previousGenerations)
        {
            try
            {
                runtime.BeginGenerationDrain(previousGeneration);
            }
            catch (Exception exception)
            {
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "old_generation_drain_failed",
                    previousGeneration.InstanceId,
                    "The selected package remains committed, but the old generation drain boundary requires operator attention.",
                    GetSafeExceptionType(exception)));
            }
        }

        // Retirements run concurrently; RetireCommittedGenerationAsync turns each exception into a
        // Failed result, so the results list keeps the order of previousGenerations.
        var retirementResults = (await Task.WhenAll(
                previousGenerations.Select(previousGeneration =>
                    RetireCommittedGenerationAsync(
                        previousGeneration,
                        retirementDeadline,
                        cancellationToken)))
            .ConfigureAwait(false)).ToList();
        // An incomplete retirement gets a deferred diagnostic; a completed one that still carries
        // a failure type gets a lifecycle-failure diagnostic; a clean completion adds nothing.
        foreach (var result in retirementResults)
        {
            if (!result.Completed)
            {
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "old_generation_retirement_deferred",
                    result.InstanceId,
                    "The selected candidate remains active while the old generation stays resident for cleanup.",
                    result.FailureType));
            }
            else if (result.FailureType is not null)
            {
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "old_generation_retired_with_lifecycle_failure",
                    result.InstanceId,
                    "The old generation unloaded, but its stop or disposal lifecycle reported a failure.",
                    result.FailureType));
            }
        }

        var retirementFinalized = false;
        Task<bool>? deferredRetirementCompletion = null;
        // An empty list, as when no instance had a current generation, counts as all completed, so
        // finalization runs at once; CancellationToken.None keeps caller cancellation from
        // interrupting it after the commit.
        if (retirementResults.All(result => result.Completed))
        {
            try
            {
                await selectionStore.FinalizeRetirementAsync(
                        request.PackageId,
                        request.ReleaseSetId,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                retirementFinalized = true;
            }
            catch (Exception exception)
            {
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "retirement_finalize_failed",
                    null,
                    "Old generations stopped, but durable retirement finalization requires operator attention.",
                    GetSafeExceptionType(exception)));
            }
        }
        else
        {
            // Not awaited: the task waits for the deferred completions in the background and is
            // handed back in the result, so it keeps running after the family gate is released.
            deferredRetirementCompletion = FinalizeDeferredRetirementAsync(
                request,
                retirementResults);
        }

        // The status is Committed only when the durable finalization succeeds. Deferred retirement
        // or a failed finalize reports CommittedWithDeferredRetirement.
        return new ConnectorFamilyUpgradeResult(
            retirementFinalized
                ? ConnectorFamilyUpgradeStatus.Committed
                : ConnectorFamilyUpgradeStatus.CommittedWithDeferredRetirement,
            candidateGenerationIds,
            retirementResults,
            diagnostics,
            deferredRetirementCompletion);
    }

    /// <summary>
    /// Wraps BeginRetirementAsync so any exception, cancellation included, becomes a Failed result
    /// carrying the exception type name, letting the concurrent WhenAll above collect every
    /// generation's outcome.
    /// </summary>
    private async Task<ConnectorGenerationRetirementResult> RetireCommittedGenerationAsync(
        IConnectorRuntimeGeneration previousGeneration,
        DateTimeOffset retirementDeadline,
        CancellationToken cancellationToken)
    {
        try
        {
            return await runtime.BeginRetirementAsync(
                    previousGeneration,
                    new ConnectorStopRequest(
                        ConnectorStopReason.UpgradeCompleted,
                        retirementDeadline),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            return new ConnectorGenerationRetirementResult(
                previousGeneration.InstanceId,
                previousGeneration.ProviderGenerationId,
                ConnectorGenerationRetirementStatus.Failed,
                Array.Empty<string>(),
                GetSafeExceptionType(exception));
        }
    }

    /// <summary>
    /// Returns true only when the selection store rollback itself succeeded. Steps run in order:
    /// drain every candidate newest first, restore dependents if their apply was attempted, retire
    /// every candidate, then either roll back the selection or persist a block. Only a drain or
    /// dependent failure makes the rollback unsafe.
    /// </summary>
    private async Task<bool> RollbackBeforeCommitAsync(
        ConnectorFamilyUpgradeRequest request,
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        ConnectorFamilyCutoverContext context,
        bool dependentApplyAttempted,
        ICollection<ConnectorFamilyUpgradeDiagnostic> diagnostics)
    {
        var rollbackSafe = true;
        // Reverse order handles the most recently loaded candidate first; a candidate whose drain
        // boundary can't be set marks the rollback unsafe.
        foreach (var candidate in Enumerable.Reverse(candidates))
        {
            try
            {
                runtime.BeginGenerationDrain(candidate);
            }
            catch (Exception exception)
            {
                rollbackSafe = false;
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "candidate_drain_failed",
                    candidate.InstanceId,
                    "Candidate rollback could not establish the host drain boundary.",
                    GetSafeExceptionType(exception)));
            }
        }

        if (dependentApplyAttempted)
        {
            try
            {
                // CancellationToken.None lets dependents be restored even when the cutover itself
                // was cancelled.
                await dependentCoordinator.RollbackAsync(
                        context,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                rollbackSafe = false;
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "dependent_rollback_failed",
                    null,
                    "Dependent connector rollback failed and requires operator attention.",
                    GetSafeExceptionType(exception)));
            }
        }

        // Each candidate's cleanup deadline is 30 seconds from its own start; deferred or failed
        // cleanup is recorded but leaves rollbackSafe unchanged.
        foreach (var candidate in Enumerable.Reverse(candidates))
        {
            try
            {
                var cleanup = await runtime.BeginRetirementAsync(
                        candidate,
                        new ConnectorStopRequest(
                            ConnectorStopReason.CutoverRollback,
                            DateTimeOffset.UtcNow.Add(
                                ConnectorPluginRollbackDefaults.CleanupAttemptTimeout)),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                if (!cleanup.Completed)
                {
                    diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                        "candidate_cleanup_deferred",
                        cleanup.InstanceId,
                        "Candidate rollback started, but cleanup remains deferred and the candidate must stay resident.",
                        cleanup.FailureType));
                }
            }
            catch (Exception exception)
            {
                diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                    "candidate_cleanup_failed",
                    candidate.InstanceId,
                    "Candidate rollback cleanup failed and the candidate must stay resident for retry.",
                    GetSafeExceptionType(exception)));
            }
        }

        // An unsafe rollback leaves the staged selection in place and marks it blocked, so a retry
        // of the same release set is refused until explicit recovery.
        if (!rollbackSafe)
        {
            await PersistRollbackBlockedAsync(request, diagnostics).ConfigureAwait(false);
            diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                "selection_retained_for_incomplete_rollback",
                null,
                "The staged package selection remains blocked until dependent restoration and the drain boundary are confirmed.",
                null));
            return false;
        }

        try
        {
            // Reached only when drains and dependent restoration succeeded; if this store rollback
            // fails, the family is blocked in the same way as an unsafe rollback.
            await selectionStore.RollbackAsync(
                    request.PackageId,
                    request.ReleaseSetId,
                    CancellationToken.None)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                "selection_rollback_failed",
                null,
                "The staged package selection could not be rolled back and requires operator attention.",
                GetSafeExceptionType(exception)));
            await PersistRollbackBlockedAsync(request, diagnostics).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// The in-memory marker is written before the store write, so if persistence fails the block
    /// survives in the static map and the next run for this family enforces it; on success the
    /// marker is removed because the store now records the block.
    /// </summary>
    private async Task PersistRollbackBlockedAsync(
        ConnectorFamilyUpgradeRequest request,
        ICollection<ConnectorFamilyUpgradeDiagnostic> diagnostics)
    {
        var familyGateKey = GetFamilyGateKey(request.PackageId);
        InMemoryRollbackBlocks[familyGateKey] = request.ReleaseSetId;
        try
        {
            await selectionStore.MarkRollbackBlockedAsync(
                    request.PackageId,
                    request.ReleaseSetId,
                    CancellationToken.None)
                .ConfigureAwait(false);
            InMemoryRollbackBlocks.TryRemove(familyGateKey, out _);
        }
        catch (Exception exception)
        {
            diagnostics.Add(new ConnectorFamilyUpgradeDiagnostic(
                "rollback_block_persistence_failed",
                null,
                "The host could not persist the rollback recovery marker; operator intervention is required.",
                GetSafeExceptionType(exception)));
        }
    }

    /// <summary>
    /// No marker means nothing to do. A pending upgrade that is gone or belongs to another release
    /// set makes the marker obsolete. A store that already shows RollbackBlocked takes over from
    /// it. Any phase other than Staged is refused outright. A Staged upgrade of the blocked release
    /// set has its block persisted now and the run refused.
    /// </summary>
    private async Task EnforceInMemoryRollbackBlockAsync(
        ConnectorPackageFamilySelection? family,
        string packageId)
    {
        var familyGateKey = GetFamilyGateKey(packageId);
        if (!InMemoryRollbackBlocks.TryGetValue(familyGateKey, out var releaseSetId))
        {
            return;
        }

        var pending = family?.PendingUpgrade;
        if (pending is null ||
            !string.Equals(
                pending.Candidate.ReleaseSetId,
                releaseSetId,
                StringComparison.Ordinal))
        {
            InMemoryRollbackBlocks.TryRemove(familyGateKey, out _);
            return;
        }
        if (pending.Phase == ConnectorPackageUpgradePhase.RollbackBlocked)
        {
            InMemoryRollbackBlocks.TryRemove(familyGateKey, out _);
            return;
        }
        if (pending.Phase != ConnectorPackageUpgradePhase.Staged)
        {
            throw new InvalidOperationException(
                $"Package family '{packageId}' requires explicit rollback recovery before another cutover.");
        }

        // A successful write drops the marker; a failed one keeps it and refuses this run with the
        // store exception as inner exception.
        try
        {
            await selectionStore.MarkRollbackBlockedAsync(
                    packageId,
                    releaseSetId,
                    CancellationToken.None)
                .ConfigureAwait(false);
            InMemoryRollbackBlocks.TryRemove(familyGateKey, out _);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Package family '{packageId}' remains blocked in memory because rollback recovery could not be persisted.",
                exception);
        }
        // Even after persisting, this run is refused; the stored RollbackBlocked phase then
        // governs later runs through the check in ExecuteLockedAsync.
        throw new InvalidOperationException(
            $"Package family '{packageId}' requires explicit rollback recovery before another cutover.");
    }

    /// <summary>
    /// Joins the state file path and package id with a control-character separator, so the gate and
    /// in-memory block are scoped per store and per family.
    /// </summary>
    private string GetFamilyGateKey(string packageId) =>
        selectionStore.StateFilePath + "\u001F" + packageId;

    /// <summary>
    /// Resolves to true only if every deferred retirement has a completion task, all complete, and
    /// durable finalization succeeds; any other outcome resolves to false without adding
    /// diagnostics, because the result holding the diagnostics list has already been returned.
    /// </summary>
    private async Task<bool> FinalizeDeferredRetirementAsync(
        ConnectorFamilyUpgradeRequest request,
        IReadOnlyList<ConnectorGenerationRetirementResult> initialResults)
    {
        var deferredCompletions = initialResults
            .Where(result => !result.Completed)
            .Select(result => result.DeferredCompletion)
            .ToArray();
        // A deferred result without a completion task can't be awaited, so finalization is
        // abandoned for the whole family.
        if (deferredCompletions.Any(completion => completion is null))
        {
            return false;
        }

        ConnectorGenerationRetirementResult[] finalResults;
        try
        {
            finalResults = await Task.WhenAll(deferredCompletions!).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }

        if (finalResults.Any(result => !result.Completed))
        {
            return false;
        }

        try
        {
            await selectionStore.FinalizeRetirementAsync(
                    request.PackageId,
                    request.ReleaseSetId,
                    CancellationToken.None)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// At least one instance is required even if all are disabled; a zero drain timeout is allowed
    /// since it is raised to the minimum later. Instance ids must be unique case-insensitively, and
    /// each current generation must belong to its instance and have a non-empty, ordinally unique
    /// id.
    /// </summary>
    private static void ValidateRequest(ConnectorFamilyUpgradeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ReleaseSetId);
        ArgumentNullException.ThrowIfNull(request.Instances);
        if (request.Instances.Count == 0)
        {
            throw new ArgumentException(
                "A connector family upgrade must include at least one configured instance.",
                nameof(request));
        }
        if (request.OldGenerationDrainTimeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                "Old-generation drain timeout cannot be negative.");
        }

        var instanceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var generationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var instance in request.Instances)
        {
            if (instance is null)
            {
                throw new ArgumentException(
                    "Connector instance list cannot contain null entries.",
                    nameof(request));
            }
            ArgumentException.ThrowIfNullOrWhiteSpace(instance.InstanceId);
            ArgumentException.ThrowIfNullOrWhiteSpace(instance.ConfigurationRevision);
            if (!instanceIds.Add(instance.InstanceId))
            {
                throw new ArgumentException(
                    $"Connector instance '{instance.InstanceId}' is listed more than once.",
                    nameof(request));
            }
            if (instance.CurrentGeneration is not null)
            {
                if (!string.Equals(
                        instance.CurrentGeneration.InstanceId,
                        instance.InstanceId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        $"Current generation does not belong to connector instance '{instance.InstanceId}'.",
                        nameof(request));
                }
                if (string.IsNullOrWhiteSpace(instance.CurrentGeneration.ProviderGenerationId) ||
                    !generationIds.Add(instance.CurrentGeneration.ProviderGenerationId))
                {
                    throw new ArgumentException(
                        "Current connector generation IDs must be non-empty and unique.",
                        nameof(request));
                }
            }
        }
    }

    /// <summary>
    /// A blank candidate revision throws ArgumentException before any instance is compared;
    /// instance revisions must match ordinally.
    /// </summary>
    private static void ValidateConfigurationRevisions(
        IReadOnlyList<ConnectorFamilyUpgradeInstance> instances,
        string candidateConfigurationRevision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateConfigurationRevision);
        foreach (var instance in instances)
        {
            if (!string.Equals(
                    instance.ConfigurationRevision,
                    candidateConfigurationRevision,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Connector instance '{instance.InstanceId}' does not match the staged candidate configuration revision.");
            }
        }
    }

    private static TimeSpan GetEffectiveDrainTimeout(TimeSpan requestedTimeout) =>
        requestedTimeout < MinimumOldGenerationDrainTimeout
            ? MinimumOldGenerationDrainTimeout
            : requestedTimeout;

    /// <summary>
    /// A health failure gets its own code and the failing instance id; any other exception keeps
    /// the given code with no instance id.
    /// </summary>
    private static ConnectorFamilyUpgradeDiagnostic CreateFailureDiagnostic(
        string code,
        Exception exception) =>
        exception is ConnectorCandidateHealthException health
            ? new ConnectorFamilyUpgradeDiagnostic(
                "candidate_unhealthy",
                health.InstanceId,
                $"Candidate generation did not report Healthy status ({health.Status}).",
                GetSafeExceptionType(exception))
            : new ConnectorFamilyUpgradeDiagnostic(
                code,
                null,
                "Candidate cutover failed before the package selection committed.",
                GetSafeExceptionType(exception));

    /// <summary>
    /// Diagnostics carry only the exception type name, never its message; Name is the fallback when
    /// FullName is null.
    /// </summary>
    private static string GetSafeExceptionType(Exception exception) =>
        exception.GetType().FullName ?? exception.GetType().Name;
}

internal static class ConnectorPluginRollbackDefaults
{
    /// <summary>
    /// Per-candidate cleanup deadline used when retiring candidates during rollback.
    /// </summary>
    public static readonly TimeSpan CleanupAttemptTimeout = TimeSpan.FromSeconds(30);
}

/// <summary>
/// Carries the instance, generation id and reported status so CreateFailureDiagnostic can build a
/// candidate_unhealthy diagnostic; as an InvalidOperationException it is caught by the cutover's
/// general failure handler.
/// </summary>
internal sealed class ConnectorCandidateHealthException(
    string instanceId,
    string providerGenerationId,
    ConnectorHealthStatus status)
    : InvalidOperationException($"Candidate generation '{providerGenerationId}' of connector '{instanceId}' reported health '{status}'.")
{
    public string InstanceId { get; } = instanceId;
    public string ProviderGenerationId { get; } = providerGenerationId;
    public ConnectorHealthStatus Status { get; } = status;
}
