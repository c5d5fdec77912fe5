/*
 * Runs one release-set upgrade as a single cutover with a rollback path. ExecuteAsync first waits
 * for startup recovery. It then takes this instance's execution gate and process-wide per-package
 * gates in sorted order, and hands off to ExecuteLockedAsync. That method prepares packages,
 * stages candidates family by family, starts and health-checks them interleaved with runtime
 * actions, activates them, validates new work and durably commits the selection. A failure before
 * the commit goes through RollbackBeforeCommitAsync; after the commit, RetireCommittedGraphAsync
 * drains and retires the previous generations and finalizes them, retrying in a background task. A
 * lock-guarded snapshot reports the coordinator state to observers between and during runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Executes one durable package plan as a single dependency-ordered release-set cutover.
/// Work within each set remains gated until every member is activated and new-work composition validates.
/// </summary>
internal sealed class ConnectorReleaseSetUpgradeCoordinator : IConnectorReleaseSetUpgradeCoordinator
{
    /// <summary>
    /// Bounds the wait for a stop-then-start family's previous generations to stop before its candidates load.
    /// </summary>
    private static readonly TimeSpan StopThenStartTransitionTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Produces the prepared packages, target inventory and release commits. A throw or rejection
    /// from it ends the run with the state back at Ready and nothing loaded.
    /// </summary>
    private readonly IConnectorUpgradePackagePreparer _packagePreparer;
    /// <summary>
    /// Holds the durable selection state: commit, rollback, blocked marks and retirement
    /// finalization all go through it. Its StateFilePath is part of every family gate key.
    /// </summary>
    private readonly ConnectorPackageSelectionStore _selectionStore;
    /// <summary>
    /// Performs every runtime operation: reading live generations, stopping and restoring previous
    /// generations, loading and activating candidates, applying and rolling back actions, draining
    /// and retiring. GetSnapshot also asks it for retirement recovery when it implements
    /// IConnectorRetirementRecoverySource.
    /// </summary>
    private readonly IConnectorReleaseSetRuntime _runtime;
    /// <summary>
    /// Captured just before staging and released in the finally block with the captured revision,
    /// on every exit path after a successful capture.
    /// </summary>
    private readonly ConnectorPluginConfigurationSnapshotStore _configurationSnapshots;
    /// <summary>
    /// ExecuteAsync awaits its result before doing any work. GetSnapshot only polls it, to leave
    /// the Starting state once a result exists.
    /// </summary>
    private readonly ConnectorUpgradeStartupBarrier _startupBarrier;
    /// <summary>
    /// When present, its lease is acquired after all family gates. ReleaseConfiguration is called
    /// on the lease after staging, and Commit is called only after the durable commit succeeds.
    /// </summary>
    private readonly IConnectorReleaseSetExecutionGuard? _executionGuard;
    private readonly ILogger? _logger;
    /// <summary>
    /// Its ApplicationStopping token is linked into the run, so host shutdown cancels an in-flight
    /// cutover the same way a caller's cancellation does.
    /// </summary>
    private readonly IHostApplicationLifetime? _hostLifetime;
    /// <summary>
    /// Supplies snapshot timestamps, stop and retirement deadlines, and retry delays, so tests can
    /// substitute a controllable clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Allows one ExecuteAsync at a time on this instance. The static FamilyGates coordinate across
    /// instances.
    /// </summary>
    private readonly SemaphoreSlim _executionGate = new(1, 1);
    /// <summary>
    /// Guards every read and replacement of _snapshot, including the lazy transition out of
    /// Starting.
    /// </summary>
    private readonly object _snapshotGate = new();
    /// <summary>
    /// Replaced as a whole record on each change and never mutated in place; readers receive copies
    /// from GetSnapshot.
    /// </summary>
    private ConnectorUpgradeCoordinatorSnapshot _snapshot;
    /// <summary>
    /// Per-family gates, keyed by the selection state file and package family, shared by every
    /// coordinator instance in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FamilyGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Captures the validated cutover dependencies. Time defaults to the system clock; the execution
    /// guard, logger and host lifetime are optional.
    /// </summary>
    public ConnectorReleaseSetUpgradeCoordinator(
        IConnectorUpgradePackagePreparer packagePreparer,
        ConnectorPackageSelectionStore selectionStore,
        IConnectorReleaseSetRuntime runtime,
        ConnectorPluginConfigurationSnapshotStore configurationSnapshots,
        ConnectorUpgradeStartupBarrier startupBarrier,
        TimeProvider? timeProvider = null,
        IConnectorReleaseSetExecutionGuard? executionGuard = null,
        ILogger? logger = null,
        IHostApplicationLifetime? hostLifetime = null)
    {
        // Dependencies are stored as given, without null checks. Only the clock gets a default.
        _packagePreparer = packagePreparer;
        _selectionStore = selectionStore;
        _runtime = runtime;
        _configurationSnapshots = configurationSnapshots;
        _startupBarrier = startupBarrier;
        _executionGuard = executionGuard;
        _logger = logger;
        _hostLifetime = hostLifetime;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The run starts in Starting. It leaves that state only when GetSnapshot observes a
        // startup barrier result.
        _snapshot = new ConnectorUpgradeCoordinatorSnapshot(
            ConnectorUpgradeCoordinatorState.Starting,
            ReleaseSetId: null,
            Diagnostics: Array.Empty<ConnectorReleaseSetUpgradeDiagnostic>(),
            UpdatedAt: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Falls back to the ambient Serilog logger, tagged with this class as source context, when
    /// none was injected.
    /// </summary>
    private ILogger Logger => _logger ?? Log.ForContext<ConnectorReleaseSetUpgradeCoordinator>();

    /// <summary>
    /// Returns a point-in-time copy of the owned coordinator snapshot, including retirement
    /// recovery reported by the runtime.
    /// </summary>
    public ConnectorUpgradeCoordinatorSnapshot GetSnapshot()
    {
        // The transition and the copy happen under one lock, so a caller never sees a half-applied
        // startup transition.
        lock (_snapshotGate)
        {
            // Resolves the Starting state lazily: Starting becomes RecoveryRequired or Ready once
            // the barrier reports. Each recovery diagnostic is converted with its condition name
            // as the code and no instance id.
            if (_snapshot.State == ConnectorUpgradeCoordinatorState.Starting
                && _startupBarrier.TryGetResult(out var recovery))
            {
                _snapshot = _snapshot with
                {
                    State = recovery.RequiresRecovery
                        ? ConnectorUpgradeCoordinatorState.RecoveryRequired
                        : ConnectorUpgradeCoordinatorState.Ready,
                    Diagnostics = recovery.Diagnostics.Select(static item =>
                        new ConnectorReleaseSetUpgradeDiagnostic(item.Condition.ToString(), item.PackageId, null, item.Message)).ToArray(),
                    UpdatedAt = _timeProvider.GetUtcNow()
                };
            }

            // The diagnostics array is copied so a caller cannot alter the stored snapshot.
            // Retirement recovery is queried fresh on every call and is empty when the runtime
            // does not provide it or returns null.
            var copy = _snapshot with
            {
                Diagnostics = _snapshot.Diagnostics.ToArray(),
                RetirementRecovery = (_runtime as IConnectorRetirementRecoverySource)
                    ?.SnapshotRetirementRecovery() ?? Array.Empty<ConnectorRetirementRecoverySnapshot>(),
            };
            return copy;
        }
    }

    /// <summary>
    /// Prepares the release set's packages and coordinates a dependency-ordered, rollback-safe cutover.
    /// </summary>
    public async Task<ConnectorReleaseSetUpgradeResult> ExecuteAsync(
        ConnectorReleaseSetUpgradeRequest request,
        CancellationToken cancellationToken)
    {
        // The request, its preparation and its release set are all required; a missing one throws
        // before any gate is taken.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Preparation);
        ArgumentNullException.ThrowIfNull(request.Preparation.ReleaseSet);
        // The linked source ends the run on either caller cancellation or host shutdown. It is
        // disposed when ExecuteAsync returns, after all gates are released.
        using var shutdown = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _hostLifetime?.ApplicationStopping ?? CancellationToken.None);
        // Reassigned so every later await, including the gate waits and ExecuteLockedAsync,
        // observes the linked token.
        cancellationToken = shutdown.Token;

        // Blocks until durable startup recovery has been evaluated. An unresolved recovery rejects
        // the upgrade outright.
        var recovery = await _startupBarrier.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (recovery.RequiresRecovery)
        {
            throw new InvalidOperationException(
                "Connector upgrades are blocked until durable startup recovery is resolved.");
        }
        var releaseSet = request.Preparation.ReleaseSet;
        // Artifact package ids are the families being upgraded. They are checked separately below
        // for emptiness and uniqueness.
        var artifactPackageIds = releaseSet.Artifacts.Select(static artifact => artifact.PackageId).ToArray();
        // Gate ids cover artifact packages plus every consumer and provider package named by
        // runtime actions. They are deduplicated and sorted case-insensitively. Example: artifacts
        // B and a, with an action of consumer A and provider c, yield a, B, c.
        var packageIds = artifactPackageIds
            .Concat(releaseSet.RuntimeActions.Select(static action => action.ConsumerPackageId))
            .Concat(releaseSet.RuntimeActions.SelectMany(static action => action.ProviderPackageIds))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static packageId => packageId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Rejects an empty artifact list and duplicate families; for example, artifacts pkg and
        // PKG collide because the comparison ignores case.
        if (artifactPackageIds.Length == 0
            || artifactPackageIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != artifactPackageIds.Length)
        {
            throw new ArgumentException("A release-set upgrade requires unique package families.", nameof(request));
        }
        // Taken before the package gates, so a second run on this instance waits here while
        // holding no package gate.
        await _executionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate because the previous run on this instance may have
            // ended in RecoveryRequired. This call also performs the Starting transition if it is
            // still pending.
            if (GetSnapshot().State == ConnectorUpgradeCoordinatorState.RecoveryRequired)
            {
                throw new InvalidOperationException(
                    "Connector upgrades are blocked because the previous transaction requires recovery.");
            }
            // Only gates actually acquired are listed. If cancellation interrupts the loop, the
            // finally block releases just those.
            var acquiredGates = new List<SemaphoreSlim>(packageIds.Length);
            try
            {
                // Gates are taken in sorted package order so every set acquires them consistently.
                foreach (var packageId in packageIds)
                {
                    // The state file path and package id are joined with a control-character
                    // separator. Coordinators sharing a state file therefore contend on the same
                    // gates, and the dictionary's comparer makes ids differing only by case share
                    // one gate.
                    var gateKey = "release-set\u001F" + _selectionStore.StateFilePath + "\u001F" + packageId;
                    // Gates are created on first use and stay in the static dictionary, because
                    // nothing in this class removes them.
                    var gate = FamilyGates.GetOrAdd(gateKey, static _ => new SemaphoreSlim(1, 1));
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    acquiredGates.Add(gate);
                }

                // Acquired only after every family gate is held. The lease is disposed when
                // ExecuteLockedAsync finishes or throws, before the gates are released.
                using var executionLease = _executionGuard is null
                    ? null
                    : await _executionGuard.AcquireAsync(request, cancellationToken).ConfigureAwait(false);
                return await ExecuteLockedAsync(
                        request.Preparation,
                        cancellationToken,
                        executionLease)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Releases the gates in reverse acquisition order.
                for (var index = acquiredGates.Count - 1; index >= 0; index--)
                {
                    acquiredGates[index].Release();
                }
            }
        }
        finally
        {
            // Released last, after every package gate.
            _executionGate.Release();
        }
    }

    /// <summary>
    /// Expects all gates to be held. Returns Rejected when preparation rejects, and RolledBack or
    /// RollbackBlocked after a failure. A cancellation is rethrown after rolling back. After the
    /// durable commit, returns Committed or CommittedWithDeferredRetirement.
    /// </summary>
    private async Task<ConnectorReleaseSetUpgradeResult> ExecuteLockedAsync(
        ConnectorUpgradePackagePreparationRequest preparation,
        CancellationToken cancellationToken,
        IConnectorReleaseSetExecutionLease? executionLease)
    {
        var releaseSet = preparation.ReleaseSet;
        // Publishes Executing with this release set id and clears the diagnostics of the previous
        // run.
        UpdateSnapshot(ConnectorUpgradeCoordinatorState.Executing, releaseSet.ReleaseSetId,
            Array.Empty<ConnectorReleaseSetUpgradeDiagnostic>());

        ConnectorUpgradePackagePreparationResult prepared;
        try
        {
            // Preparation runs before anything is loaded or captured, so its failure needs no
            // rollback.
            prepared = await _packagePreparer.PrepareAsync(preparation, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Observers see Ready again, and the original exception propagates unchanged.
            UpdateSnapshot(ConnectorUpgradeCoordinatorState.Ready, null,
                Array.Empty<ConnectorReleaseSetUpgradeDiagnostic>());
            throw;
        }
        // A rejected preparation is a normal result rather than an exception. Its errors become
        // diagnostics on both the snapshot and the result.
        if (!prepared.IsPrepared)
        {
            var diagnostics = prepared.Errors.Select(static error =>
                    new ConnectorReleaseSetUpgradeDiagnostic(error.Code, error.PackageId, error.InstanceId, error.Message))
                .ToArray();
            UpdateSnapshot(ConnectorUpgradeCoordinatorState.Ready, null, diagnostics);
            return new ConnectorReleaseSetUpgradeResult(releaseSet.ReleaseSetId, ConnectorReleaseSetUpgradeStatus.Rejected,
                diagnostics, Array.Empty<ConnectorGenerationRetirementResult>());
        }

        // Prepared packages are looked up case-insensitively by family id when activations are
        // resolved.
        var packageById = prepared.Packages.ToDictionary(
            static package => package.PackageId, StringComparer.OrdinalIgnoreCase);
        ResolvedActivationFamily[] resolvedFamilies;
        OrderedStep[] orderedRuntimeSteps;
        // The next five locals are read by the catch blocks to drive rollback. Each must be
        // updated before the runtime call it describes, so that a throw inside that call is still
        // undone.
        var loaded = new Dictionary<string, LoadedCandidate>(StringComparer.OrdinalIgnoreCase);
        var previousFamiliesToRestore = new List<PreviousFamily>();
        var appliedActions = new List<ConnectorReleaseSetRuntimeAction>();
        var diagnosticsList = new List<ConnectorReleaseSetUpgradeDiagnostic>();
        // Set only once Capture succeeds, so the finally block releases only a capture that
        // actually happened.
        var configurationCaptured = false;
        string? capturedConfigurationRevision = null;

        try
        {
            // Ordinal comparison of the revisions. A mismatch throws inside the try, so it takes
            // the rollback path with nothing loaded and normally ends as RolledBack.
            if (!string.Equals(
                    preparation.CurrentAgent.ConfigurationRevision,
                    releaseSet.ConfigurationRevision,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The validated release set and configuration snapshot revisions differ.");
            }
            capturedConfigurationRevision = releaseSet.ConfigurationRevision;
            _configurationSnapshots.Capture(preparation.CurrentAgent);
            configurationCaptured = true;

            // Activations are grouped by package family and resolved against the prepared packages.
            var activationFamilies = BuildActivationFamilies(releaseSet.Activations);
            // Each family must match a prepared package. Each activation must name exactly one
            // enabled instance, because SingleOrDefault throws on duplicates. Each live generation
            // must equal the activation's PreviousGenerationId, otherwise
            // PreviousGenerationChangedException is raised and reported as
            // previous_generation_changed.
            resolvedFamilies = activationFamilies
                .Select(family =>
                {
                    if (!packageById.TryGetValue(family.PackageId, out var package))
                    {
                        throw new InvalidOperationException(
                            $"Activation references unprepared package family '{family.PackageId}'.");
                    }
                    var instances = family.Activations.Select(activation =>
                    {
                        var instance = package.Instances.SingleOrDefault(item =>
                            string.Equals(item.InstanceId, activation.ConnectorInstanceId, StringComparison.OrdinalIgnoreCase));
                        if (instance is null || !instance.IsEnabled)
                        {
                            throw new InvalidOperationException(
                                $"Activation references unavailable enabled instance '{activation.ConnectorInstanceId}'.");
                        }
                        var current = _runtime.GetCurrentGeneration(package.PackageId, instance.InstanceId);
                        ValidatePreviousGeneration(package.PackageId, activation, current);
                        // Each instance is bound to the release set's configuration revision and
                        // to the generation read during resolution.
                        return new FamilyInstance(
                            activation,
                            new ConnectorFamilyUpgradeInstance(
                                instance.InstanceId,
                                releaseSet.ConfigurationRevision,
                                true,
                                current));
                    }).ToArray();
                    return new ResolvedActivationFamily(family, package, instances);
                })
                .ToArray();

            // Stage each family in activation order while the family gates are held.
            foreach (var resolved in resolvedFamilies.OrderBy(static item => item.Family.ActivationOrder))
            {
                var family = resolved.Family;
                var package = resolved.Package;
                var familyInstances = resolved.Instances.Select(item =>
                {
                    // The live generation is read and validated again just before staging, because
                    // it can change after resolution. The instance record carries the fresh value
                    // into the candidate load.
                    var current = _runtime.GetCurrentGeneration(package.PackageId, item.Instance.InstanceId);
                    ValidatePreviousGeneration(package.PackageId, item.Activation, current);
                    return item with { Instance = item.Instance with { CurrentGeneration = current } };
                }).ToArray();

                // Stop-then-start families must have their old generations stopped before any
                // candidate loads. Hot-swap families keep the old generations running at this
                // point.
                if (family.UpgradeStrategy == ConnectorUpgradeStrategy.StopThenStart)
                {
                    var previous = familyInstances
                        .Where(static item => item.Instance.CurrentGeneration is not null)
                        .Select(static item => item.Instance.CurrentGeneration!)
                        .ToArray();
                    if (previous.Length > 0)
                    {
                        // The previous generations are recorded for restore before they are stopped,
                        // and the stop is bounded by a fixed transition deadline.
                        var stopDeadline = _timeProvider.GetUtcNow().Add(StopThenStartTransitionTimeout);
                        // Recorded before the stop call, so rollback also restores generations
                        // whose stop failed partway.
                        previousFamiliesToRestore.Add(new PreviousFamily(family, previous));
                        // The stop uses the Update reason and a deadline of 30 seconds after the
                        // current time.
                        await _runtime.StopPreviousGenerationsAsync(
                                family.PackageId,
                                previous,
                                new ConnectorStopRequest(
                                    ConnectorStopReason.Update,
                                    stopDeadline),
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                foreach (var familyInstance in familyInstances)
                {
                    // Each candidate is loaded against the prepared target inventory. A null
                    // candidate counts as a failure and rolls the run back.
                    var candidateTask = _runtime.LoadCandidateAsync(
                        package.PackageId,
                        package.CandidatePackage,
                        familyInstance.Instance,
                        prepared.TargetInventory,
                        cancellationToken);
                    var candidate = await candidateTask.ConfigureAwait(false)
                        ?? throw new InvalidOperationException("Candidate runtime loader returned null.");
                    // Added before identity validation, so a rejected candidate is still drained
                    // and retired on rollback. Add throws when an instance id, compared
                    // case-insensitively, repeats anywhere in the release set.
                    loaded.Add(
                        familyInstance.Instance.InstanceId,
                        new LoadedCandidate(
                            familyInstance.Activation,
                            package.PackageId,
                            familyInstance.Instance.CurrentGeneration,
                            candidate));
                    // Compared against every other loaded candidate, with the new one excluded by
                    // reference, so its own entry never counts as a duplicate.
                    ValidateCandidateIdentity(
                        familyInstance.Instance,
                        candidate,
                        loaded.Values.Where(item => item.Candidate != candidate));
                }
            }

            // Commit only after the complete set has loaded, started, and passed candidate health.
            executionLease?.ReleaseConfiguration();

            // Families and runtime actions are merged into one sequence, sorted by order and then
            // by identity: the package id for a family, the consumer instance id for an action.
            // Example: action x at order 1 and families b and a at order 2 run as x, a, b.
            orderedRuntimeSteps = activationFamilies
                .Select(static family => new OrderedStep(
                    family.ActivationOrder,
                    family.PackageId,
                    ActivationFamily: family,
                    RuntimeAction: null))
                .Concat(releaseSet.RuntimeActions.Select(static action =>
                    new OrderedStep(action.ActivationOrder, action.ConsumerInstanceId, null, action)))
                .OrderBy(static step => step.Order)
                .ThenBy(static step => step.Identity, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Collects families whose candidates all started healthy, in step order, for the
            // activation pass below.
            var readyFamilies = new List<ActivationFamily>(activationFamilies.Count);

            // Start and health-check each family, and apply each runtime action, in activation order.
            foreach (var step in orderedRuntimeSteps)
            {
                // Every candidate of a family is started before any is health-checked. The start
                // order follows the family's instance order.
                if (step.ActivationFamily is { } family)
                {
                    var candidates = family.Activations
                        .Select(activation => loaded[activation.ConnectorInstanceId].Candidate)
                        .ToArray();
                    foreach (var candidate in candidates)
                    {
                        await candidate.StartAsync(cancellationToken).ConfigureAwait(false);
                    }
                    foreach (var candidate in candidates)
                    {
                        var health = await candidate.GetHealthAsync(cancellationToken).ConfigureAwait(false);
                        // Any status other than Healthy aborts the cutover, and the rollback path
                        // then drains and retires all loaded candidates.
                        if (health.Status != ConnectorHealthStatus.Healthy)
                        {
                            throw new ConnectorCandidateHealthException(
                                candidate.InstanceId,
                                candidate.ProviderGenerationId,
                                health.Status);
                        }
                    }
                    readyFamilies.Add(family);
                    continue;
                }

                // Recorded before it is applied, so an action that throws partway is still rolled
                // back.
                var action = step.RuntimeAction!;
                appliedActions.Add(action);
                await _runtime.ApplyRuntimeActionAsync(action, cancellationToken).ConfigureAwait(false);
            }

            // Activate each ready family after revalidating its current generation.
            foreach (var family in readyFamilies)
            {
                // Candidates are gathered in the family's instance order and passed to one
                // activation call per family.
                var activated = new List<IConnectorRuntimeGeneration>(family.Activations.Count);
                foreach (var activation in family.Activations)
                {
                    var current = loaded[activation.ConnectorInstanceId];
                    // Validated a third time immediately before activation. The generation read
                    // here becomes Previous, which later drives post-commit retirement for both
                    // strategies.
                    var previous = _runtime.GetCurrentGeneration(family.PackageId, activation.ConnectorInstanceId);
                    ValidatePreviousGeneration(family.PackageId, activation, previous);
                    loaded[activation.ConnectorInstanceId] = current with { Previous = previous };
                    activated.Add(current.Candidate);
                }
                // Hot-swap previous generations are added only now, just before activation,
                // because until this point they were never displaced.
                if (family.UpgradeStrategy == ConnectorUpgradeStrategy.HotSwap)
                {
                    // Hot-swapped previous generations are recorded so they can be restored if a
                    // later step fails.
                    var previousGenerations = family.Activations
                        .Select(activation => loaded[activation.ConnectorInstanceId].Previous)
                        .OfType<IConnectorRuntimeGeneration>()
                        .ToArray();
                    if (previousGenerations.Length > 0)
                    {
                        previousFamiliesToRestore.Add(new PreviousFamily(family, previousGenerations));
                    }
                }
                // Families are activated in the order they became ready, which follows the merged
                // step order.
                await _runtime.ActivateCandidatesAsync(family.PackageId, activated.ToArray(), cancellationToken)
                    .ConfigureAwait(false);
            }

            // Checks that new work composes across every loaded candidate. A failure here still
            // rolls the run back.
            await _runtime.ValidateNewWorkAsync(
                    releaseSet,
                    loaded.Values.Select(static item => item.Candidate).ToArray(),
                    cancellationToken)
                .ConfigureAwait(false);
            // The durable commit is the last step inside the try. Once it returns, neither catch
            // block can run for this run.
            await _selectionStore.CommitReleaseSetAsync(
                releaseSet.ReleaseSetId,
                prepared.ReleaseCommits,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            diagnosticsList.Add(Failure("release_set_cutover_failed", exception));
            // Rollback uses the state gathered so far: loaded candidates, previous families to
            // restore and applied actions.
            var rollback = await RollbackBeforeCommitAsync(
                    releaseSet,
                    prepared.Packages,
                    loaded.Values.ToArray(),
                    previousFamiliesToRestore,
                    appliedActions,
                    diagnosticsList)
                .ConfigureAwait(false);
            var status = rollback.IsSafe
                ? ConnectorReleaseSetUpgradeStatus.RolledBack
                : ConnectorReleaseSetUpgradeStatus.RollbackBlocked;
            // An unsafe rollback leaves RecoveryRequired with this release set id. The check in
            // ExecuteAsync then refuses every later run on this instance.
            UpdateSnapshot(rollback.IsSafe ? ConnectorUpgradeCoordinatorState.Ready : ConnectorUpgradeCoordinatorState.RecoveryRequired,
                rollback.IsSafe ? null : releaseSet.ReleaseSetId, diagnosticsList);
            return new ConnectorReleaseSetUpgradeResult(releaseSet.ReleaseSetId, status, diagnosticsList.AsReadOnly(), rollback.CandidateRetirements);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still runs the full rollback, which uses no cancellation token, before
            // the cancellation is rethrown to the caller.
            diagnosticsList.Add(new ConnectorReleaseSetUpgradeDiagnostic(
                "release_set_cutover_cancelled",
                null,
                null,
                "Release-set cutover was cancelled before the durable commit."));
            var rollback = await RollbackBeforeCommitAsync(
                    releaseSet, prepared.Packages, loaded.Values.ToArray(), previousFamiliesToRestore,
                    appliedActions, diagnosticsList)
                .ConfigureAwait(false);
            // The snapshot is updated even though the method then throws, so observers see the
            // outcome of the rollback.
            UpdateSnapshot(rollback.IsSafe ? ConnectorUpgradeCoordinatorState.Ready : ConnectorUpgradeCoordinatorState.RecoveryRequired,
                rollback.IsSafe ? null : releaseSet.ReleaseSetId, diagnosticsList);
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, releasing the exact revision that
            // was captured.
            if (configurationCaptured)
            {
                _configurationSnapshots.Release(capturedConfigurationRevision);
            }
        }

        // The durable commit has already happened; commit the lease and retire the previous generations.
        executionLease?.Commit();
        // Reached only after a successful commit. Retirement problems from here on never undo the
        // commit.
        return await RetireCommittedGraphAsync(
                releaseSet,
                prepared.Packages,
                loaded.Values.ToArray(),
                diagnosticsList)
            .ConfigureAwait(false);
    }


    /// <summary>
    /// Undoes an uncommitted cutover. Each step records failures in diagnostics rather than
    /// throwing, so later steps still run. The IsSafe flag decides between rolling back the durable
    /// selection and marking it blocked.
    /// </summary>
    private async Task<RollbackBeforeCommitResult> RollbackBeforeCommitAsync(
        ConnectorReleaseSet releaseSet,
        IReadOnlyList<ConnectorPreparedPackageSelection> packages,
        IReadOnlyList<LoadedCandidate> loaded,
        IReadOnlyList<PreviousFamily> previousFamiliesToRestore,
        IReadOnlyList<ConnectorReleaseSetRuntimeAction> appliedActions,
        ICollection<ConnectorReleaseSetUpgradeDiagnostic> diagnostics)
    {
        // Starts true; any failed step that affects the previous graph sets it to false.
        var rollbackSafe = true;
        var candidateRetirements = new List<ConnectorGenerationRetirementResult>(loaded.Count);

        // Move every loaded candidate into drain first. Stop-then-start candidates are then retired
        // before the previous families are restored; runtime actions are rolled back afterwards and
        // the remaining candidates are retired last.
        foreach (var candidate in loaded.OrderBy(item => item.Activation.RollbackOrder))
        {
            try
            {
                _runtime.BeginGenerationDrain(candidate.PackageId, candidate.Candidate);
            }
            catch (Exception exception)
            {
                rollbackSafe = false;
                diagnostics.Add(Failure("candidate_drain_failed", exception, candidate.PackageId, candidate.Candidate.InstanceId));
            }
        }

        // Stop-then-start candidates may hold exclusive resources that the stopped previous
        // generations need back. Any deferred or failed retirement therefore blocks the restore.
        var stopThenStartCleanupSafe = true;
        foreach (var candidate in loaded
                     .Where(static item => item.Activation.UpgradeStrategy == ConnectorUpgradeStrategy.StopThenStart)
                     .OrderBy(static item => item.Activation.RollbackOrder))
        {
            var cleanup = await RetireRollbackCandidateAsync(candidate, diagnostics).ConfigureAwait(false);
            candidateRetirements.Add(cleanup.Retirement);
            if (!cleanup.RestoreCanProceed)
            {
                stopThenStartCleanupSafe = false;
                rollbackSafe = false;
            }
        }

        // Previous families are restored only when every stop-then-start candidate released its resources.
        var previousGraphAvailable = stopThenStartCleanupSafe;
        // Restores run in family rollback order, with no cancellation token, so a cancelled run
        // still tries to bring the old graph back.
        if (stopThenStartCleanupSafe)
        {
            foreach (var previous in previousFamiliesToRestore.OrderBy(static item => item.Family.RollbackOrder))
            {
                try
                {
                    await _runtime.RestorePreviousGenerationsAsync(
                            previous.Family.PackageId,
                            previous.Generations,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    previousGraphAvailable = false;
                    rollbackSafe = false;
                    diagnostics.Add(Failure(
                        "previous_generation_restore_failed", exception, previous.Family.PackageId));
                }
            }
        }
        // Runtime actions are rolled back only when the previous provider graph was restored.
        // Otherwise each action is listed as blocked, and rollbackSafe is already false on that
        // path.
        if (previousGraphAvailable)
        {
            foreach (var action in appliedActions.OrderBy(static item => item.RollbackOrder))
            {
                try
                {
                    await _runtime.RollbackRuntimeActionAsync(action, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    rollbackSafe = false;
                    diagnostics.Add(Failure(
                        "dependent_rollback_failed", exception,
                        action.ConsumerPackageId, action.ConsumerInstanceId));
                }
            }
        }
        else
        {
            foreach (var action in appliedActions.OrderBy(static item => item.RollbackOrder))
            {
                diagnostics.Add(new ConnectorReleaseSetUpgradeDiagnostic(
                    "dependent_rollback_blocked",
                    action.ConsumerPackageId,
                    action.ConsumerInstanceId,
                    "Dependent rollback was not attempted because the previous provider graph is unavailable."));
            }
        }

        // Remaining candidates are retired last. Their deferral or failure adds diagnostics but
        // never makes the rollback unsafe.
        foreach (var candidate in loaded
                     .Where(static item => item.Activation.UpgradeStrategy != ConnectorUpgradeStrategy.StopThenStart)
                     .OrderBy(static item => item.Activation.RollbackOrder))
        {
            var cleanup = await RetireRollbackCandidateAsync(candidate, diagnostics).ConfigureAwait(false);
            candidateRetirements.Add(cleanup.Retirement);
        }

        // Durable updates name the prepared packages, not the larger gate list that includes
        // action packages.
        var packageIds = packages.Select(static package => package.PackageId).ToArray();
        // An unsafe rollback is persisted as blocked. If that write itself fails, the result is
        // still unsafe and gains one more diagnostic.
        if (!rollbackSafe)
        {
            try
            {
                await _selectionStore.MarkReleaseSetRollbackBlockedAsync(
                        releaseSet.ReleaseSetId, packageIds, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                diagnostics.Add(Failure("rollback_block_persistence_failed", exception));
            }
            return new RollbackBeforeCommitResult(false, candidateRetirements.AsReadOnly());
        }

        // A safe rollback reverts the durable selection. If the revert fails, the code falls back
        // to the blocked marking and reports the rollback as unsafe.
        try
        {
            await _selectionStore.RollbackReleaseSetAsync(releaseSet.ReleaseSetId, packageIds, CancellationToken.None)
                .ConfigureAwait(false);
            return new RollbackBeforeCommitResult(true, candidateRetirements.AsReadOnly());
        }
        catch (Exception exception)
        {
            diagnostics.Add(Failure("selection_rollback_failed", exception));
            try
            {
                await _selectionStore.MarkReleaseSetRollbackBlockedAsync(
                        releaseSet.ReleaseSetId, packageIds, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception blockException)
            {
                diagnostics.Add(Failure("rollback_block_persistence_failed", blockException));
            }
            return new RollbackBeforeCommitResult(false, candidateRetirements.AsReadOnly());
        }
    }

    /// <summary>
    /// Retires one candidate after a failed cutover. The reason is DependencyFailure and the
    /// deadline is the rollback cleanup timeout from the current time. The result says whether
    /// restoring the previous family may proceed.
    /// </summary>
    private async Task<RollbackCandidateCleanup> RetireRollbackCandidateAsync(
        LoadedCandidate candidate,
        ICollection<ConnectorReleaseSetUpgradeDiagnostic> diagnostics)
    {
        try
        {
            var result = await _runtime.BeginRetirementAsync(
                    candidate.PackageId,
                    candidate.Candidate,
                    new ConnectorStopRequest(
                        ConnectorStopReason.DependencyFailure,
                        _timeProvider.GetUtcNow().Add(ConnectorPluginRollbackDefaults.CleanupAttemptTimeout)),
                    CancellationToken.None)
                .ConfigureAwait(false);
            // A stop-then-start candidate that has not completed retirement still holds its
            // resources, so the restore of its family must wait.
            if (candidate.Activation.UpgradeStrategy == ConnectorUpgradeStrategy.StopThenStart
                && !result.Completed)
            {
                diagnostics.Add(new ConnectorReleaseSetUpgradeDiagnostic(
                    "stop_then_start_candidate_cleanup_deferred",
                    candidate.PackageId,
                    candidate.Candidate.InstanceId,
                    "The stopped previous family cannot be restored until its candidate releases exclusive resources.",
                    result.FailureType));
                return new RollbackCandidateCleanup(result, RestoreCanProceed: false);
            }
            // For other strategies, a deferred or failed retirement only adds a diagnostic, and
            // the restore may proceed.
            if (result.Status == ConnectorGenerationRetirementStatus.Deferred)
            {
                diagnostics.Add(new ConnectorReleaseSetUpgradeDiagnostic(
                    "candidate_cleanup_deferred",
                    candidate.PackageId,
                    candidate.Candidate.InstanceId,
                    "Candidate rollback restored the previous graph, but the drained candidate remains resident until its outstanding work releases.",
                    result.FailureType));
            }
            else if (result.Status == ConnectorGenerationRetirementStatus.Failed)
            {
                diagnostics.Add(new ConnectorReleaseSetUpgradeDiagnostic(
                    "candidate_cleanup_failed",
                    candidate.PackageId,
                    candidate.Candidate.InstanceId,
                    "Candidate rollback restored the previous graph, but candidate cleanup failed and requires a later retry.",
                    result.FailureType));
            }
            return new RollbackCandidateCleanup(result, RestoreCanProceed: true);
        }
        catch (Exception exception)
        {
            diagnostics.Add(Failure("candidate_cleanup_failed", exception, candidate.PackageId, candidate.Candidate.InstanceId));
            // A throwing retirement becomes a Failed result carrying only the exception type. It
            // blocks the restore only for stop-then-start candidates.
            return new RollbackCandidateCleanup(
                new ConnectorGenerationRetirementResult(
                    candidate.Candidate.InstanceId,
                    candidate.Candidate.ProviderGenerationId,
                    ConnectorGenerationRetirementStatus.Failed,
                    Array.Empty<string>(),
                    SafeType(exception)),
                RestoreCanProceed: candidate.Activation.UpgradeStrategy != ConnectorUpgradeStrategy.StopThenStart);
        }
    }

    /// <summary>
    /// Retires the generations that the commit replaced and reports the final status. Finalization
    /// that cannot finish now is handed back as a task that the caller may observe.
    /// </summary>
    private async Task<ConnectorReleaseSetUpgradeResult> RetireCommittedGraphAsync(
        ConnectorReleaseSet releaseSet,
        IReadOnlyList<ConnectorPreparedPackageSelection> packages,
        IReadOnlyList<LoadedCandidate> loaded,
        List<ConnectorReleaseSetUpgradeDiagnostic> diagnostics)
    {
        // Only candidates that reached activation have Previous set from the activation-time read.
        var previous = loaded.Where(static item => item.Previous is not null).ToArray();
        foreach (var item in previous)
        {
            try
            {
                // A drain failure here is only reported, because the release is already committed.
                _runtime.BeginGenerationDrain(item.PackageId, item.Previous!);
            }
            catch (Exception exception)
            {
                diagnostics.Add(Failure("old_generation_drain_failed", exception, item.PackageId, item.Previous!.InstanceId));
            }
        }

        // Retirements run concurrently. RetireOldAsync turns a thrown failure into a Failed
        // result, so WhenAll does not fault when a retirement throws.
        var retirements = await Task.WhenAll(previous.Select(RetireOldAsync)).ConfigureAwait(false);
        var packageIds = packages.Select(static package => package.PackageId).ToArray();

        Task<bool>? deferred = null;
        var finalized = false;
        // This also holds when there is nothing to retire, in which case finalization runs
        // straight away.
        if (retirements.All(static result => result.Completed))
        {
            try
            {
                await _selectionStore.FinalizeRetirementsAsync(
                    releaseSet.ReleaseSetId,
                    packageIds,
                    CancellationToken.None).ConfigureAwait(false);
                finalized = true;
            }
            catch (Exception exception)
            {
                diagnostics.Add(Failure("retirement_finalize_failed", exception));
                // Only I/O, access and timeout failures get a background retry. Any other failure
                // leaves no deferred task, and the status stays CommittedWithDeferredRetirement.
                if (IsRetryableFinalizationFailure(exception))
                {
                    deferred = FinalizeRetirementsWithRetryAsync(releaseSet.ReleaseSetId, packageIds);
                }
            }
        }
        else
        {
            foreach (var result in retirements.Where(static result => !result.Completed))
            {
                // Each unfinished retirement is matched back to its package by ordinal generation
                // id, for the diagnostic.
                var item = previous.FirstOrDefault(candidate =>
                    string.Equals(candidate.Previous!.ProviderGenerationId, result.ProviderGenerationId, StringComparison.Ordinal));
                diagnostics.Add(new ConnectorReleaseSetUpgradeDiagnostic(
                    "old_generation_retirement_deferred",
                    item?.PackageId,
                    result.InstanceId,
                    "The selected release remains active while an old generation stays resident.",
                    result.FailureType));
            }
            // The returned task waits for the deferred completions and then finalizes. It runs in
            // the background and is not awaited here.
            deferred = FinalizeDeferredRetirementsAsync(releaseSet.ReleaseSetId, packageIds, retirements);
        }

        // Committed means retirements were durably finalized; otherwise the release is active while
        // the old state is still pending.
        var status = finalized
            ? ConnectorReleaseSetUpgradeStatus.Committed
            : ConnectorReleaseSetUpgradeStatus.CommittedWithDeferredRetirement;
        // Ready with the release set id cleared, because the commit stands even while retirement
        // is still pending.
        UpdateSnapshot(ConnectorUpgradeCoordinatorState.Ready, null, diagnostics);
        return new ConnectorReleaseSetUpgradeResult(releaseSet.ReleaseSetId, status, diagnostics.AsReadOnly(), retirements, deferred);
    }

    /// <summary>
    /// Retires one replaced generation with the Update reason and never throws.
    /// </summary>
    private async Task<ConnectorGenerationRetirementResult> RetireOldAsync(LoadedCandidate item)
    {
        var bounds = item.Activation.DrainPolicy;
        // The drain policy's seconds are used when positive; otherwise the orchestrator minimum
        // applies. A positive value below the minimum is raised to it, so the deadline is never
        // shorter than the minimum.
        var timeout = bounds is not null && bounds.TimeoutSeconds > 0
            ? TimeSpan.FromSeconds(bounds.TimeoutSeconds)
            : ConnectorFamilyUpgradeOrchestrator.MinimumOldGenerationDrainTimeout;
        if (timeout < ConnectorFamilyUpgradeOrchestrator.MinimumOldGenerationDrainTimeout)
        {
            timeout = ConnectorFamilyUpgradeOrchestrator.MinimumOldGenerationDrainTimeout;
        }

        try
        {
            // No cancellation token is passed, so retirement after the commit is not cut short by
            // the run's cancellation.
            return await _runtime.BeginRetirementAsync(
                    item.PackageId,
                    item.Previous!,
                    new ConnectorStopRequest(
                        ConnectorStopReason.Update,
                        _timeProvider.GetUtcNow().Add(timeout)),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            return new ConnectorGenerationRetirementResult(
                item.Previous!.InstanceId,
                item.Previous.ProviderGenerationId,
                ConnectorGenerationRetirementStatus.Failed,
                Array.Empty<string>(),
                SafeType(exception));
        }
    }

    /// <summary>
    /// Returns true only when every deferred retirement eventually completes and finalization then
    /// succeeds.
    /// </summary>
    private async Task<bool> FinalizeDeferredRetirementsAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds,
        IReadOnlyList<ConnectorGenerationRetirementResult> initial)
    {
        // Every incomplete result must expose a DeferredCompletion task. If any lacks one, the
        // method gives up at once without finalizing.
        var pending = initial.Where(static item => !item.Completed)
            .Select(static item => item.DeferredCompletion)
            .ToArray();
        if (pending.Any(static item => item is null))
        {
            return false;
        }

        ConnectorGenerationRetirementResult[] results;
        try
        {
            // A fault in any deferred completion ends the wait with false.
            results = await Task.WhenAll(pending.Select(static item => item!)).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }

        // Finalization is attempted only when every deferred retirement reports completed.
        return results.All(static item => item.Completed)
               && await FinalizeRetirementsWithRetryAsync(releaseSetId, packageIds).ConfigureAwait(false);
    }

    /// <summary>
    /// Retries durable finalization until it succeeds or hits a non-retryable failure; there is no
    /// attempt limit. Returns true on success and false on a non-retryable failure.
    /// </summary>
    private async Task<bool> FinalizeRetirementsWithRetryAsync(
        string releaseSetId,
        IReadOnlyList<string> packageIds)
    {
        // Retryable failures are retried with bounded backoff; any other failure leaves durable
        // recovery pending.
        var attempt = 0;
        while (true)
        {
            // The counter stops growing at int.MaxValue instead of overflowing during an unbounded
            // retry loop.
            if (attempt < int.MaxValue)
            {
                attempt++;
            }
            try
            {
                await _selectionStore.FinalizeRetirementsAsync(
                    releaseSetId,
                    packageIds,
                    CancellationToken.None).ConfigureAwait(false);
                return true;
            }
            catch (Exception exception) when (IsRetryableFinalizationFailure(exception))
            {
                // Computed from the attempt number that just failed, so the first failure waits
                // five seconds.
                var delay = GetRetirementFinalizationRetryDelay(attempt);
                // Attempts one to five log warnings; the sixth and each later attempt log errors.
                Logger.Write(
                    attempt >= 6 ? LogEventLevel.Error : LogEventLevel.Warning,
                    "Connector release {ReleaseSetId} retirement finalization attempt {Attempt} failed; retrying in {RetryDelaySeconds} seconds. Exception type: {ExceptionType}",
                    releaseSetId,
                    attempt,
                    delay.TotalSeconds,
                    exception.GetType().FullName);
                // Waits on the injected clock with no cancellation token, so the loop keeps
                // running through host shutdown.
                await Task.Delay(delay, _timeProvider, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.Error(
                    "Connector release {ReleaseSetId} retirement finalization failed without retry; durable recovery remains pending. Exception type: {ExceptionType}",
                    releaseSetId,
                    exception.GetType().FullName);
                return false;
            }
        }
    }

    /// <summary>
    /// Worked values: attempt 1 waits 5 seconds, 2 waits 10, 3 waits 20, 4 waits 40, and attempt 5
    /// or later is capped at 60. The inner Min keeps the power of two from growing without bound.
    /// </summary>
    private static TimeSpan GetRetirementFinalizationRetryDelay(int failedAttempt) =>
        // Five seconds, doubling to a one-minute ceiling.
        TimeSpan.FromSeconds(Math.Min(5 * Math.Pow(2, Math.Min(failedAttempt - 1, 4)), 60));

    /// <summary>
    /// Derived types also count, so FileNotFoundException retries as an IOException.
    /// </summary>
    private static bool IsRetryableFinalizationFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or TimeoutException;

    /// <summary>
    /// Replaces the coordinator snapshot atomically, stamped with the current time.
    /// </summary>
    private void UpdateSnapshot(
        ConnectorUpgradeCoordinatorState state,
        string? releaseSetId,
        IEnumerable<ConnectorReleaseSetUpgradeDiagnostic> diagnostics)
    {
        // The diagnostics are materialized into a new array, so later additions to the caller's
        // list never change a published snapshot.
        lock (_snapshotGate)
        {
            _snapshot = new ConnectorUpgradeCoordinatorSnapshot(
                state,
                releaseSetId,
                diagnostics.ToArray(),
                _timeProvider.GetUtcNow());
        }
    }

    /// <summary>
    /// The candidate must report the instance id it was loaded for, compared case-insensitively.
    /// Its generation id must be non-blank and ordinally distinct from every other loaded
    /// candidate's.
    /// </summary>
    private static void ValidateCandidateIdentity(
        ConnectorFamilyUpgradeInstance instance,
        IConnectorRuntimeGeneration candidate,
        IEnumerable<LoadedCandidate> loaded)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (!string.Equals(candidate.InstanceId, instance.InstanceId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Candidate runtime identity does not match instance '{instance.InstanceId}'.");
        }
        if (string.IsNullOrWhiteSpace(candidate.ProviderGenerationId)
            || loaded.Any(item => string.Equals(
                item.Candidate.ProviderGenerationId,
                candidate.ProviderGenerationId,
                StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Candidate generation IDs must be non-empty and unique.");
        }
    }

    /// <summary>
    /// A missing live generation counts as changed, as does any ordinal difference from the
    /// resolved PreviousGenerationId.
    /// </summary>
    private static void ValidatePreviousGeneration(
        string packageId,
        ConnectorReleaseSetActivation activation,
        IConnectorRuntimeGeneration? current)
    {
        if (current is null || !string.Equals(
                current.ProviderGenerationId,
                activation.PreviousGenerationId,
                StringComparison.Ordinal))
        {
            throw new PreviousGenerationChangedException(packageId, activation.ConnectorInstanceId);
        }
    }

    /// <summary>
    /// Builds a diagnostic from a failure. A PreviousGenerationChangedException replaces the given
    /// code and ids with its own package and instance and a resubmit message. Any other exception
    /// keeps the given code with a generic message.
    /// </summary>
    private static ConnectorReleaseSetUpgradeDiagnostic Failure(
        string code,
        Exception exception,
        string? packageId = null,
        string? instanceId = null) =>
        exception switch
        {
            PreviousGenerationChangedException changed => new ConnectorReleaseSetUpgradeDiagnostic(
                "previous_generation_changed", changed.PackageId, changed.InstanceId,
                "The live connector generation changed after release-set resolution; " +
                "resolve and submit a fresh release set.",
                SafeType(exception)),
            _ => new ConnectorReleaseSetUpgradeDiagnostic(
                code, packageId, instanceId,
                "Connector release-set operation failed and requires the host safety policy.",
                SafeType(exception))
        };

    /// <summary>
    /// Only the exception type name goes into diagnostics; the message and stack trace are left
    /// out.
    /// </summary>
    private static string SafeType(Exception exception) =>
        exception.GetType().FullName ?? exception.GetType().Name;

    /// <summary>
    /// Merges activations for one package into a family when its upgrade strategy is consistent.
    /// A family takes the latest activation order and the earliest rollback order of its members.
    /// </summary>
    private static IReadOnlyList<ActivationFamily> BuildActivationFamilies(
        IReadOnlyList<ConnectorReleaseSetActivation> activations)
    {
        // Groups activations by package case-insensitively, and the key takes the spelling of the
        // first member. Example: orders 1 and 4 with rollback orders 3 and 2 give a family
        // activation order of 4 and a rollback order of 2.
        return activations
            .GroupBy(static item => item.PackageId, StringComparer.OrdinalIgnoreCase)
            .Select(static group =>
            {
                var strategies = group.Select(static item => item.UpgradeStrategy).Distinct().ToArray();
                if (strategies.Length != 1)
                {
                    throw new InvalidOperationException(
                        $"Package family '{group.Key}' has inconsistent upgrade strategies.");
                }

                // This order later fixes both the start order and the activation order of the
                // family's candidates.
                var orderedInstances = group
                    .OrderBy(static item => item.ActivationOrder)
                    .ThenBy(static item => item.ConnectorInstanceId, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return new ActivationFamily(
                    group.Key,
                    strategies[0],
                    orderedInstances.Max(static item => item.ActivationOrder),
                    orderedInstances.Min(static item => item.RollbackOrder),
                    orderedInstances);
            })
            .ToArray();
    }

    /// <summary>
    /// One staged candidate. Previous starts as the generation read at staging and is overwritten
    /// at activation. Activation supplies the rollback order, strategy and drain policy.
    /// </summary>
    private sealed record LoadedCandidate(
        ConnectorReleaseSetActivation Activation,
        string PackageId,
        IConnectorRuntimeGeneration? Previous,
        IConnectorRuntimeGeneration Candidate);

    /// <summary>
    /// An activation paired with its runtime instance record; staging replaces the record with the
    /// freshly read generation.
    /// </summary>
    private sealed record FamilyInstance(
        ConnectorReleaseSetActivation Activation,
        ConnectorFamilyUpgradeInstance Instance);

    /// <summary>
    /// A family resolved against its prepared package, with one instance per activation in family
    /// order.
    /// </summary>
    private sealed record ResolvedActivationFamily(
        ActivationFamily Family,
        ConnectorPreparedPackageSelection Package,
        IReadOnlyList<FamilyInstance> Instances);

    /// <summary>
    /// Merged per-package activation data. A family runs at its latest member's order and rolls
    /// back at its earliest.
    /// </summary>
    private sealed record ActivationFamily(
        string PackageId,
        ConnectorUpgradeStrategy UpgradeStrategy,
        int ActivationOrder,
        int RollbackOrder,
        IReadOnlyList<ConnectorReleaseSetActivation> Activations);

    /// <summary>
    /// Generations to restore on rollback, recorded before a stop-then-start stop or a hot-swap
    /// activation.
    /// </summary>
    private sealed record PreviousFamily(
        ActivationFamily Family,
        IReadOnlyList<IConnectorRuntimeGeneration> Generations);

    private sealed record RollbackBeforeCommitResult(
        bool IsSafe,
        IReadOnlyList<ConnectorGenerationRetirementResult> CandidateRetirements);

    /// <summary>
    /// RestoreCanProceed is false only for a stop-then-start candidate whose retirement did not
    /// complete.
    /// </summary>
    private sealed record RollbackCandidateCleanup(
        ConnectorGenerationRetirementResult Retirement,
        bool RestoreCanProceed);

    /// <summary>
    /// A merged step carries exactly one of ActivationFamily or RuntimeAction. Identity breaks ties
    /// between steps with the same order.
    /// </summary>
    private sealed record OrderedStep(
        int Order,
        string Identity,
        ActivationFamily? ActivationFamily,
        ConnectorReleaseSetRuntimeAction? RuntimeAction);

    /// <summary>
    /// Marks a setup failure caused by a changed prior-generation edge.
    /// </summary>
    private sealed class PreviousGenerationChangedException : InvalidOperationException
    {
        /// <summary>
        /// Carries the package and instance that Failure reports in place of the ids of the failing
        /// step.
        /// </summary>
        public PreviousGenerationChangedException(string packageId, string instanceId)
            : base("The live connector generation no longer matches the resolved release set.")
        {
            PackageId = packageId;
            InstanceId = instanceId;
        }

        public string PackageId { get; }
        public string InstanceId { get; }
    }
}
