/*
 * Manages the generations of one connector package family: it checks a candidate package, loads it
 * as a tracked generation, activates sets of candidates together, and retires old generations. A
 * candidate passes PreflightCandidateAsync, then LoadPreflightedCandidateAsync, before
 * ActivateCandidatesAsync will accept it, because activation only takes generations held in the
 * tracking map. Retirement runs as one shared operation per generation id, so concurrent callers
 * wait on the same work, each bounded by its own drain deadline and token. Stops or disposals that
 * outlive a deadline continue as deferred cleanup, with the generation held in host quarantine
 * until that cleanup finishes. All per-generation state is keyed by provider generation id with
 * ordinal comparison, and CompleteTracking clears it when the generation is gone.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ObmeNo.Core.ConnectorPlugins;
using SolleVia.DataAgent.ConnectorContracts;
using Serilog;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class ConnectorPluginFamilyUpgradeRuntime :
    IConnectorFamilyUpgradeRuntime,
    IConnectorRetirementRecoverySource
{
    /// <summary>
    /// Per-generation record of blocked retirement-preparation attempts and any pending shutdown
    /// request; CompleteTracking removes the entry once the generation has finished retiring.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectorRetirementRecovery> _retirementRecovery =
        new(StringComparer.Ordinal);

    private readonly string _packageId;
    private readonly ConnectorPluginHost _pluginHost;
    private readonly ConnectorPackageSelectionStore _selectionStore;
    private readonly IConnectorStagedPackageVerifier _packageVerifier;
    private readonly IConnectorPluginInstanceConfigurationSource _configurationSource;
    private readonly IConnectorPluginTargetInventorySource _targetInventorySource;
    private readonly ConnectorRetirementPreparation? _prepareRetirement;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Generations this runtime owns, keyed by provider generation id; activation and retirement
    /// compare against the stored instance by reference, so a different object with the same id is
    /// rejected.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedConnectorPlugin> _generations = new(StringComparer.Ordinal);
    /// <summary>
    /// One completion task per generation whose stop or disposal outlived a deadline; later
    /// retirement calls for that id wait on this task instead of starting another stop.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<ConnectorGenerationRetirementResult>> _deferredRetirementTasks =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The single in-flight retirement per generation id; Lazy with ExecutionAndPublication makes
    /// sure only one ExecuteRetirementOperationAsync runs even when callers race.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<ConnectorGenerationRetirementResult>>> _retirementOperations =
        new(StringComparer.Ordinal);

    public ConnectorPluginFamilyUpgradeRuntime(
        string packageId,
        ConnectorPluginHost pluginHost,
        ConnectorPackageSelectionStore selectionStore,
        IConnectorStagedPackageVerifier packageVerifier,
        IConnectorPluginInstanceConfigurationSource configurationSource,
        IConnectorPluginTargetInventorySource targetInventorySource,
        ConnectorRetirementPreparation? prepareRetirement = null,
        TimeProvider? timeProvider = null,
        ILogger? logger = null)
    {
        // Optional dependencies fall back to the system clock and a Serilog logger scoped to this
        // class; the required ones throw straight away, so a bad wiring fails at construction
        // rather than during an upgrade.
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        _packageId = packageId;
        _pluginHost = pluginHost ?? throw new ArgumentNullException(nameof(pluginHost));
        _selectionStore = selectionStore ?? throw new ArgumentNullException(nameof(selectionStore));
        _packageVerifier = packageVerifier ?? throw new ArgumentNullException(nameof(packageVerifier));
        _configurationSource = configurationSource ?? throw new ArgumentNullException(nameof(configurationSource));
        _targetInventorySource = targetInventorySource
            ?? throw new ArgumentNullException(nameof(targetInventorySource));
        _prepareRetirement = prepareRetirement;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger ?? Log.ForContext<ConnectorPluginFamilyUpgradeRuntime>();
    }

    /// <summary>
    /// True when a retirement-preparation delegate was supplied; that choice also decides whether
    /// the caller's token reaches StopAsync.
    /// </summary>
    internal bool HasRetirementPreparation => _prepareRetirement is not null;

    public IReadOnlyList<ConnectorRetirementRecoverySnapshot> SnapshotRetirementRecovery()
    {
        // Records whose Snapshot returns null are dropped by OfType, and the rest are sorted by
        // generation id so repeated calls list them in a stable order.
        return _retirementRecovery.Values
            .Select(item => item.Snapshot())
            .OfType<ConnectorRetirementRecoverySnapshot>()
            .OrderBy(item => item.ProviderGenerationId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Looks up the target inventory for the candidate's release set and configuration revision,
    /// then runs the full preflight-and-load path.
    /// </summary>
    public async ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidatePackage);
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePackage.ReleaseSetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePackage.ConfigurationRevision);
        var inventory = _targetInventorySource.GetTargetInventory(
            candidatePackage.ReleaseSetId,
            candidatePackage.ConfigurationRevision);
        return await LoadCandidateAsync(
                candidatePackage,
                instance,
                inventory,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Preflight comes first so nothing is loaded into the host unless the package, configuration
    /// and inventory all agree; a null inventory is rejected inside preflight.
    /// </summary>
    internal async ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        ConnectorPluginTargetInventory? targetInventory,
        CancellationToken cancellationToken)
    {
        var package = await PreflightCandidateAsync(
                candidatePackage,
                instance,
                targetInventory,
                cancellationToken)
            .ConfigureAwait(false);
        return await LoadPreflightedCandidateAsync(
                package,
                instance,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Assumes the package has already passed PreflightCandidateAsync; it loads it through the host
    /// and starts tracking the result.
    /// </summary>
    internal async ValueTask<IConnectorRuntimeGeneration> LoadPreflightedCandidateAsync(
        ConnectorPluginPackage package,
        ConnectorFamilyUpgradeInstance instance,
        CancellationToken cancellationToken)
    {
        var candidate = await _pluginHost.LoadCandidateAsync(
                package,
                instance.InstanceId,
                instance.ConfigurationRevision,
                cancellationToken)
            .ConfigureAwait(false);
        // A duplicate id leaves the generation already tracked in place; the new one is disposed
        // so it does not stay loaded without an owner.
        if (!_generations.TryAdd(candidate.ProviderGenerationId, candidate))
        {
            await candidate.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("Connector generation is already tracked.");
        }

        return candidate;
    }

    /// <summary>
    /// Runs every check before loading and returns the validated package; each failed check throws,
    /// and nothing is loaded or tracked here.
    /// </summary>
    internal async ValueTask<ConnectorPluginPackage> PreflightCandidateAsync(
        ConnectorSelectedPackage candidatePackage,
        ConnectorFamilyUpgradeInstance instance,
        ConnectorPluginTargetInventory? targetInventory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidatePackage);
        ArgumentNullException.ThrowIfNull(instance);
        var releaseSetId = candidatePackage.ReleaseSetId;
        var configurationRevision = candidatePackage.ConfigurationRevision;
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseSetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationRevision);
        // The instance must be configured at exactly the revision the candidate was selected for;
        // revisions are compared ordinally, so "A1" and "a1" count as different.
        if (!string.Equals(configurationRevision, instance.ConfigurationRevision, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Connector instance '{instance.InstanceId}' does not match the candidate configuration revision.");
        }

        // The inventory must describe the same release set and revision; one prepared for another
        // selection would check capabilities against the wrong targets.
        if (targetInventory is null
            || !string.Equals(targetInventory.ReleaseSetId, releaseSetId, StringComparison.Ordinal)
            || !string.Equals(
                targetInventory.ConfigurationRevision,
                configurationRevision,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The prepared connector target inventory does not match the candidate package selection.");
        }

        // Fetches the instance's configuration snapshot at the requested revision; preflight
        // validates the package against this snapshot.
        var configuration = await _configurationSource.GetConfigurationAsync(
                _packageId,
                instance.InstanceId,
                instance.ConfigurationRevision,
                cancellationToken)
            .ConfigureAwait(false);
        if (configuration is null)
        {
            throw new InvalidOperationException(
                $"No connector configuration snapshot was returned for instance '{instance.InstanceId}'.");
        }

        // The verifier rechecks the staged files against the selected version and SHA-256;
        // integrity errors are passed on unchanged inside the exception.
        var packageDirectory = _selectionStore.ResolvePackageDirectory(candidatePackage);
        var verified = await _packageVerifier.VerifyExistingPackageAsync(
                _packageId,
                candidatePackage.Version,
                candidatePackage.Sha256,
                packageDirectory,
                cancellationToken)
            .ConfigureAwait(false);
        if (!verified.IsSuccess)
        {
            throw new ConnectorPluginCandidateIntegrityException(instance.InstanceId, verified.Errors);
        }

        // Both paths are made absolute and stripped of trailing separators before an ordinal
        // compare, so "/pkgs/a/" and "/pkgs/a" match, but paths differing only in letter case do
        // not.
        if (!string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(verified.PackageDirectory)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageDirectory)),
                StringComparison.Ordinal))
        {
            throw new ConnectorPluginCandidateIntegrityException(
                instance.InstanceId,
                [new ConnectorArtifactStageError(
                    "artifact_destination_conflict",
                    "packageDirectory",
                    "Verified package directory does not match the durable package selection.")]);
        }

        // Host API version 2.0.0 and a dependency-manifest cap of 16 × 1024 × 1024 = 16,777,216
        // bytes are fixed here; capabilities and available packages come from the matched
        // inventory.
        var preflight = ConnectorPluginPreflight.Validate(
            packageDirectory,
            configuration,
            targetInventory.Capabilities,
            hostApiVersion: "2.0.0",
            maxDependencyManifestBytes: 16 * 1024 * 1024,
            availablePackages: targetInventory.Packages);
        if (!preflight.IsValid)
        {
            throw new ConnectorPluginCandidatePreflightException(instance.InstanceId, preflight.Errors);
        }

        var package = preflight.Package!;
        // Package id is compared case-insensitively, but the manifest version must match the
        // selected version exactly, so "1.0.0" and "1.0" do not match.
        if (!string.Equals(package.Manifest.PackageId, _packageId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                package.Manifest.PackageVersion,
                candidatePackage.Version,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Staged connector package identity does not match '{_packageId}' " +
                $"version '{candidatePackage.Version}'.");
        }

        return package;
    }

    /// <summary>
    /// Accepts only generations this runtime loaded and still tracks; all are handed to the host in
    /// a single call.
    /// </summary>
    public async ValueTask ActivateCandidatesAsync(
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var generations = candidates.Select(RequireTrackedGeneration).ToArray();
        // Activating the same generation twice in one batch is refused by counting distinct ids:
        // three entries with two distinct ids throws.
        if (generations.Select(item => item.ProviderGenerationId).Distinct(StringComparer.Ordinal).Count()
            != generations.Length)
        {
            throw new ArgumentException("Candidate generation list contains duplicate entries.", nameof(candidates));
        }

        await _pluginHost.ActivateCandidatesAsync(generations, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts draining only while the generation is still resident; validation also adopts a
    /// matching untracked generation into the tracking map.
    /// </summary>
    public void BeginGenerationDrain(IConnectorRuntimeGeneration generation)
    {
        var owned = RequireRetirementGeneration(generation);
        if (owned.IsResident)
        {
            owned.BeginRetirement();
        }
    }

    /// <summary>
    /// Drains the generation, records a shutdown if requested, and joins or starts the single
    /// retirement operation for that id; the result may be Completed, Deferred with a continuation
    /// task, or Failed.
    /// </summary>
    public async ValueTask<ConnectorGenerationRetirementResult> BeginRetirementAsync(
        IConnectorRuntimeGeneration generation,
        ConnectorStopRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var owned = RequireRetirementGeneration(generation);
        BeginGenerationDrain(owned);
        // The recovery record is shared by every concurrent caller for this id, so a shutdown
        // recorded here reaches a preparation loop that is already running.
        var recovery = _retirementRecovery.GetOrAdd(
            owned.ProviderGenerationId,
            _ => new ConnectorRetirementRecovery(_packageId, owned.InstanceId, owned.ProviderGenerationId));
        // A shutdown request is kept on the recovery record so that a blocked preparation loop
        // gives up retrying and goes straight to stopping.
        if (request.Reason == ConnectorStopReason.Shutdown)
        {
            recovery.RequestShutdown(request);
        }

        // The first caller's request and token are captured in the operation; later callers share
        // that work, and their own deadline and token only limit how long they wait.
        var operation = new Lazy<Task<ConnectorGenerationRetirementResult>>(
            () => ExecuteRetirementOperationAsync(owned, request, cancellationToken, recovery),
            LazyThreadSafetyMode.ExecutionAndPublication);
        var retained = _retirementOperations.GetOrAdd(owned.ProviderGenerationId, operation);
        var operationTask = retained.Value;
        // Only the caller whose Lazy was stored attaches the observer, so the entry is removed
        // exactly once after the operation ends.
        if (ReferenceEquals(retained, operation))
        {
            _ = ObserveRetirementOperationAsync(owned.ProviderGenerationId, retained, operationTask);
        }

        // This caller may return before the shared operation ends, with a Deferred result that
        // carries a continuation task.
        return await AwaitRetirementOperationAsync(
                owned,
                operationTask,
                request,
                cancellationToken,
                recovery)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Does the retirement itself: optional preparation with retries, then stop, then dispose,
    /// turning timeouts and cancellation into deferred cleanup instead of errors.
    /// </summary>
    private async Task<ConnectorGenerationRetirementResult> ExecuteRetirementOperationAsync(
        LoadedConnectorPlugin owned,
        ConnectorStopRequest request,
        CancellationToken cancellationToken,
        ConnectorRetirementRecovery recovery)
    {
        // A generation that is no longer resident has nothing to stop, so tracking is cleared and
        // it counts as retired.
        if (!owned.IsResident)
        {
            CompleteTracking(owned);
            return ConnectorGenerationRetirementResult.Retired(owned);
        }

        // If an earlier retirement left deferred cleanup running, wait on it instead of stopping
        // the generation a second time.
        if (_deferredRetirementTasks.TryGetValue(
                owned.ProviderGenerationId,
                out var existingCleanup))
        {
            return await AwaitDeferredRetirementAsync(owned, existingCleanup, request, cancellationToken)
                .ConfigureAwait(false);
        }

        string? stopFailureType = null;
        // The preparation loop repeats while the generation stays resident, retrying after each
        // failure until preparation succeeds or a shutdown request arrives.
        if (_prepareRetirement is not null)
        {
            while (owned.IsResident)
            {
                // A recorded shutdown ends preparation at once and becomes the stop request, even
                // if preparation never succeeded.
                if (recovery.ShutdownRequest is { } retainedShutdown)
                {
                    request = retainedShutdown;
                    recovery.Clear();
                    break;
                }

                string? failureType = null;
                try
                {
                    // The delegate may return a changed stop request and receives
                    // ClearRetirementRecovery so it can clear the recorded failures itself.
                    request = await _prepareRetirement(owned, request, ClearRetirementRecovery)
                        .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failureType = GetSafeExceptionType(exception);
                }

                // No exception means preparation succeeded; earlier failure evidence is cleared
                // and logged as recovered.
                if (failureType is null)
                {
                    ClearRetirementRecovery();
                    break;
                }

                // Block records the failure and returns the wait before the next attempt; the
                // snapshot taken right after it provides the attempt count and next retry time for
                // the warning.
                var retry = recovery.Block(failureType, _timeProvider);
                var snapshot = recovery.Snapshot();
                _logger.Warning(
                    "Connector retirement blocked for {PackageId}/{InstanceId}, generation {ProviderGenerationId}; attempt={Attempt}, failure type={FailureType}, retry in {RetrySeconds}s",
                    _packageId,
                    owned.InstanceId,
                    owned.ProviderGenerationId,
                    snapshot!.FailedAttempts,
                    failureType,
                    snapshot.NextRetryAt is { } nextRetryAt
                        ? (nextRetryAt - _timeProvider.GetUtcNow()).TotalSeconds
                        : null);
                // The loop resumes only after the retry delay; Retrying then marks the record as
                // attempting again.
                await retry.ConfigureAwait(false);
                recovery.Retrying();
            }

            // The generation may have stopped being resident while preparation ran, in which case
            // there is nothing left to stop.
            if (!owned.IsResident)
            {
                CompleteTracking(owned);
                return ConnectorGenerationRetirementResult.Retired(owned);
            }

            // A shutdown that arrived during the final preparation attempt still overrides the
            // request that preparation returned.
            request = recovery.ShutdownRequest ?? request;
        }

        try
        {
            // With a preparation delegate the stop ignores the caller's token, so cancelling one
            // waiter cannot abort a stop that a long preparation already led up to.
            await owned.StopAsync(
                    request,
                    _prepareRetirement is null
                        ? cancellationToken
                        : CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (ConnectorPluginDrainTimeoutException exception)
        {
            // A drain timeout moves the generation into quarantine and keeps disposing it in the
            // background, reporting Deferred with the plugin's own retirement snapshot.
            var cleanup = StartDeferredCleanup(owned);
            return Deferred(
                owned,
                exception.Retirement,
                typeof(ConnectorPluginDrainTimeoutException).FullName,
                cleanup);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // On caller cancellation the stop is abandoned the same way as a drain timeout:
            // quarantine and background disposal.
            var cleanup = StartDeferredCleanup(owned);
            return Deferred(
                owned,
                owned.SnapshotRetirement(),
                typeof(OperationCanceledException).FullName,
                cleanup);
        }
        catch (Exception exception)
        {
            // Any other stop failure still goes on to disposal; its type is kept and reported only
            // if cleanup completes.
            stopFailureType = GetSafeExceptionType(exception);
        }

        // Disposal starts before the deadline wait so that, if it times out, the same task can be
        // handed to deferred cleanup.
        var cleanupTask = owned.DisposeAsync().AsTask();
        try
        {
            var cleanupResult = await AwaitCleanupAsync(
                    owned,
                    cleanupTask,
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
            // A completed cleanup after a failed stop is reported as Completed carrying the stop's
            // failure type instead of a clean retirement.
            return cleanupResult.Completed && stopFailureType is not null
                ? cleanupResult with { FailureType = stopFailureType }
                : cleanupResult;
        }
        catch
        {
            // If waiting on cleanup throws while the generation is still resident, it is held in
            // quarantine before the exception propagates.
            if (owned.IsResident)
            {
                _pluginHost.RetainQuarantinedGeneration(owned);
            }

            throw;
        }

        // Passed to the preparation delegate and also used after a successful preparation; it logs
        // only when Clear returns a record, so an empty record is cleared silently.
        void ClearRetirementRecovery()
        {
            var recovered = recovery.Clear();
            if (recovered is not null)
            {
                _logger.Information(
                    "Connector retirement evidence recovered for {PackageId}/{InstanceId}, generation {ProviderGenerationId}; failed attempts={FailedAttempts}",
                    _packageId,
                    owned.InstanceId,
                    owned.ProviderGenerationId,
                    recovered.FailedAttempts);
            }
        }
    }

    /// <summary>
    /// Waits for the shared operation or the first recorded preparation failure, whichever comes
    /// first, bounded by the caller's deadline and token; anything that takes too long becomes a
    /// Deferred result.
    /// </summary>
    private async ValueTask<ConnectorGenerationRetirementResult> AwaitRetirementOperationAsync(
        LoadedConnectorPlugin generation,
        Task<ConnectorGenerationRetirementResult> operation,
        ConnectorStopRequest request,
        CancellationToken cancellationToken,
        ConnectorRetirementRecovery recovery)
    {
        try
        {
            // FirstFailure lets a caller return early with a blocked-preparation result instead of
            // waiting through every retry delay.
            var completed = await Task.WhenAny(operation, recovery.FirstFailure.Task)
                .WaitAsync(GetRemainingTime(request.DrainDeadline), cancellationToken)
                .ConfigureAwait(false);
            var snapshot = recovery.Snapshot();
            // If the operation won, or the failure record has already been cleared, the
            // operation's own result is returned; the remaining time is recomputed for this second
            // wait.
            if (ReferenceEquals(completed, operation) || snapshot is null)
            {
                return await operation
                    .WaitAsync(GetRemainingTime(request.DrainDeadline), cancellationToken)
                    .ConfigureAwait(false);
            }

            // The continuation follows the shared operation through any chain of deferred results,
            // so the caller can still learn the final outcome.
            return Deferred(
                    generation,
                    generation.SnapshotRetirement(),
                    snapshot.FailureType,
                    FollowRetirementToCompletionAsync(operation))
                with
                {
                    // The plugin's blockers plus the fixed marker "retirement-preparation-blocked"
                    // tell a reader that preparation, not draining, is holding retirement back.
                    Blockers = DescribeBlockers(generation.SnapshotRetirement())
                        .Append("retirement-preparation-blocked")
                        .ToArray()
                };
        }
        catch (TimeoutException)
        {
            // A passed deadline turns this wait into a Deferred result; the shared operation keeps
            // running.
            return Deferred(
                generation,
                generation.SnapshotRetirement(),
                typeof(TimeoutException).FullName,
                FollowRetirementToCompletionAsync(operation));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Deferred(
                generation,
                generation.SnapshotRetirement(),
                typeof(OperationCanceledException).FullName,
                FollowRetirementToCompletionAsync(operation));
        }
    }

    /// <summary>
    /// Keeps awaiting nested DeferredCompletion tasks until a result is completed or has no further
    /// continuation, then returns that final result.
    /// </summary>
    private async Task<ConnectorGenerationRetirementResult> FollowRetirementToCompletionAsync(
        Task<ConnectorGenerationRetirementResult> operation)
    {
        var result = await operation.ConfigureAwait(false);
        while (!result.Completed && result.DeferredCompletion is not null)
        {
            result = await result.DeferredCompletion.ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Removes the shared operation entry once it settles; exceptions are swallowed here because
    /// each caller sees them through its own await.
    /// </summary>
    private async Task ObserveRetirementOperationAsync(
        string providerGenerationId,
        Lazy<Task<ConnectorGenerationRetirementResult>> operation,
        Task<ConnectorGenerationRetirementResult> operationTask)
    {
        try
        {
            await operationTask.ConfigureAwait(false);
        }
        catch
        {
            // Caller tokens can observe the same failure through BeginRetirementAsync.
        }
        finally
        {
            // Removal by key and value only deletes this exact Lazy, so a newer operation stored
            // under the same id is left in place.
            _retirementOperations.TryRemove(
                new KeyValuePair<string, Lazy<Task<ConnectorGenerationRetirementResult>>>(
                    providerGenerationId,
                    operation));
        }
    }

    /// <summary>
    /// Waits for disposal within the deadline; a timeout or cancellation hands the disposal to
    /// deferred cleanup, and a disposal error decides between quarantine and completion by whether
    /// the generation is still resident.
    /// </summary>
    private async ValueTask<ConnectorGenerationRetirementResult> AwaitCleanupAsync(
        LoadedConnectorPlugin generation,
        Task cleanupTask,
        ConnectorStopRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            await cleanupTask
                .WaitAsync(GetRemainingTime(request.DrainDeadline), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The same disposal task keeps running; TrackDeferredCleanup only watches it and
            // publishes the eventual result.
            var deferred = TrackDeferredCleanup(generation, cleanupTask);
            return Deferred(
                generation,
                generation.SnapshotRetirement(),
                typeof(TimeoutException).FullName,
                deferred);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var deferred = TrackDeferredCleanup(generation, cleanupTask);
            return Deferred(
                generation,
                generation.SnapshotRetirement(),
                typeof(OperationCanceledException).FullName,
                deferred);
        }
        catch (Exception exception)
        {
            // A disposal error with the generation still resident keeps it quarantined, and the
            // deferred task waits for the host to release it.
            if (generation.IsResident)
            {
                _pluginHost.RetainQuarantinedGeneration(generation);
                var deferred = TrackDeferredCleanup(
                    generation,
                    _pluginHost.WaitForQuarantinedGenerationReleaseAsync(generation));
                return Deferred(
                    generation,
                    generation.SnapshotRetirement(),
                    GetSafeExceptionType(exception),
                    deferred);
            }

            // A disposal error after the generation is already gone still counts as Completed,
            // with the error type attached.
            CompleteTracking(generation);
            return new ConnectorGenerationRetirementResult(
                generation.InstanceId,
                generation.ProviderGenerationId,
                ConnectorGenerationRetirementStatus.Completed,
                Array.Empty<string>(),
                GetSafeExceptionType(exception));
        }

        // Successful disposal releases every tracking entry and quarantine hold before reporting a
        // clean retirement.
        CompleteTracking(generation);
        return ConnectorGenerationRetirementResult.Retired(generation);
    }

    /// <summary>
    /// Waits for an earlier deferred cleanup within this caller's deadline; on timeout or
    /// cancellation it returns the same completion task inside a Deferred result.
    /// </summary>
    private async ValueTask<ConnectorGenerationRetirementResult> AwaitDeferredRetirementAsync(
        LoadedConnectorPlugin generation,
        Task<ConnectorGenerationRetirementResult> completion,
        ConnectorStopRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            return await completion
                .WaitAsync(GetRemainingTime(request.DrainDeadline), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return Deferred(
                generation,
                generation.SnapshotRetirement(),
                typeof(TimeoutException).FullName,
                completion);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Deferred(
                generation,
                generation.SnapshotRetirement(),
                typeof(OperationCanceledException).FullName,
                completion);
        }
    }

    /// <summary>
    /// Quarantines the generation before disposal begins, so the host keeps it held while disposal
    /// runs.
    /// </summary>
    private Task<ConnectorGenerationRetirementResult> StartDeferredCleanup(LoadedConnectorPlugin generation)
    {
        _pluginHost.RetainQuarantinedGeneration(generation);
        var cleanup = generation.DisposeAsync().AsTask();
        return TrackDeferredCleanup(generation, cleanup);
    }

    /// <summary>
    /// Publishes one completion task per generation id for background cleanup; if one already
    /// exists it is returned and the new cleanup task is not watched.
    /// </summary>
    private Task<ConnectorGenerationRetirementResult> TrackDeferredCleanup(
        LoadedConnectorPlugin generation,
        Task cleanupTask)
    {
        _pluginHost.RetainQuarantinedGeneration(generation);
        // Only one deferred completion may exist per id, so a second timeout reuses the first
        // cleanup's result.
        if (_deferredRetirementTasks.TryGetValue(
                generation.ProviderGenerationId,
                out var existing))
        {
            return existing;
        }

        var completionSource = new TaskCompletionSource<ConnectorGenerationRetirementResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // If another thread added an entry between the lookup and this add, that entry wins and is
        // returned.
        if (!_deferredRetirementTasks.TryAdd(
                generation.ProviderGenerationId,
                completionSource.Task))
        {
            return _deferredRetirementTasks[generation.ProviderGenerationId];
        }

        // The observer runs on its own; RunContinuationsAsynchronously keeps waiters'
        // continuations off the thread that completes the task.
        _ = ObserveDeferredCleanupAsync(generation, cleanupTask, completionSource);
        return completionSource.Task;
    }

    /// <summary>
    /// Turns the background cleanup's outcome into a retirement result, clears tracking once the
    /// generation is gone, then completes and removes the published task.
    /// </summary>
    private async Task ObserveDeferredCleanupAsync(
        LoadedConnectorPlugin generation,
        Task cleanupTask,
        TaskCompletionSource<ConnectorGenerationRetirementResult> completionSource)
    {
        ConnectorGenerationRetirementResult result;
        try
        {
            await cleanupTask.ConfigureAwait(false);
            result = ConnectorGenerationRetirementResult.Retired(generation);
        }
        catch (Exception exception)
        {
            var failureType = GetSafeExceptionType(exception);
            // A failed cleanup with the generation still resident waits for the host to release
            // it; otherwise the failure is reported as Completed with its type.
            result = generation.IsResident
                ? await AwaitQuarantinedCleanupRetryAsync(generation, failureType)
                    .ConfigureAwait(false)
                : new ConnectorGenerationRetirementResult(
                    generation.InstanceId,
                    generation.ProviderGenerationId,
                    ConnectorGenerationRetirementStatus.Completed,
                    Array.Empty<string>(),
                    failureType);
        }
        finally
        {
            // Tracking is cleared only once the generation is no longer resident; a resident
            // generation stays tracked and quarantined.
            if (!generation.IsResident)
            {
                CompleteTracking(generation);
            }
        }

        // The result is set before the entry is removed, so anyone who still finds the entry gets
        // a task that has already completed.
        completionSource.TrySetResult(result);
        _deferredRetirementTasks.TryRemove(
            new KeyValuePair<string, Task<ConnectorGenerationRetirementResult>>(
                generation.ProviderGenerationId,
                completionSource.Task));
    }

    /// <summary>
    /// Waits for the host to release a quarantined generation; a release yields Completed with the
    /// original cleanup failure type, and an error yields Failed with current blockers.
    /// </summary>
    private async Task<ConnectorGenerationRetirementResult> AwaitQuarantinedCleanupRetryAsync(
        LoadedConnectorPlugin generation,
        string failureType)
    {
        try
        {
            await _pluginHost.WaitForQuarantinedGenerationReleaseAsync(generation)
                .ConfigureAwait(false);
            return new ConnectorGenerationRetirementResult(
                generation.InstanceId,
                generation.ProviderGenerationId,
                ConnectorGenerationRetirementStatus.Completed,
                Array.Empty<string>(),
                failureType);
        }
        catch (Exception exception)
        {
            return new ConnectorGenerationRetirementResult(
                generation.InstanceId,
                generation.ProviderGenerationId,
                ConnectorGenerationRetirementStatus.Failed,
                DescribeBlockers(generation.SnapshotRetirement()),
                GetSafeExceptionType(exception));
        }
    }

    /// <summary>
    /// Removes every per-generation trace: recovery record, tracked generation and the host
    /// quarantine hold.
    /// </summary>
    private void CompleteTracking(LoadedConnectorPlugin generation)
    {
        _retirementRecovery.TryRemove(generation.ProviderGenerationId, out _);
        // Removal by key and value leaves the entry alone if another instance has taken this id.
        _generations.TryRemove(
            new KeyValuePair<string, LoadedConnectorPlugin>(generation.ProviderGenerationId, generation));
        _pluginHost.ReleaseQuarantinedGeneration(generation);
    }

    /// <summary>
    /// Activation requires the exact instance this runtime loaded; an equal id held by a different
    /// object is rejected.
    /// </summary>
    private LoadedConnectorPlugin RequireTrackedGeneration(IConnectorRuntimeGeneration generation)
    {
        var owned = RequirePluginGeneration(generation);
        if (!_generations.TryGetValue(owned.ProviderGenerationId, out var tracked)
            || !ReferenceEquals(owned, tracked))
        {
            throw new ArgumentException(
                "Connector generation is not owned by this plugin-family runtime.",
                nameof(generation));
        }

        return owned;
    }

    /// <summary>
    /// Unlike activation, retirement accepts a generation this runtime did not load, as long as its
    /// package id matches this family and no other object holds its id.
    /// </summary>
    private LoadedConnectorPlugin RequireRetirementGeneration(IConnectorRuntimeGeneration generation)
    {
        var owned = RequirePluginGeneration(generation);
        if (!string.Equals(
                owned.Identity.PackageId,
                _packageId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"Connector generation belongs to package family '{owned.Identity.PackageId}', not '{_packageId}'.",
                nameof(generation));
        }

        // An entry under this id that is a different instance would mean two live objects claim
        // one generation, so the call is refused.
        if (_generations.TryGetValue(owned.ProviderGenerationId, out var tracked)
            && !ReferenceEquals(owned, tracked))
        {
            throw new ArgumentException(
                $"A different connector generation already uses identity '{owned.ProviderGenerationId}'.",
                nameof(generation));
        }

        // Adopts the generation into tracking so CompleteTracking and the observers handle it like
        // a loaded one; TryAdd does nothing if it is already tracked.
        _generations.TryAdd(owned.ProviderGenerationId, owned);
        return owned;
    }

    /// <summary>
    /// Only host-loaded generations carry the state this runtime needs, so any other implementation
    /// of the interface is rejected.
    /// </summary>
    private static LoadedConnectorPlugin RequirePluginGeneration(IConnectorRuntimeGeneration generation)
    {
        return generation as LoadedConnectorPlugin
            ?? throw new ArgumentException(
                "Connector generation was not loaded by ConnectorPluginHost.",
                nameof(generation));
    }

    /// <summary>
    /// Builds a Deferred result with blockers from the given snapshot; the optional completion task
    /// lets callers wait for the final outcome.
    /// </summary>
    private static ConnectorGenerationRetirementResult Deferred(
        LoadedConnectorPlugin generation,
        ConnectorPluginRetirementSnapshot snapshot,
        string? failureType,
        Task<ConnectorGenerationRetirementResult>? completion = null)
    {
        return new ConnectorGenerationRetirementResult(
            generation.InstanceId,
            generation.ProviderGenerationId,
            ConnectorGenerationRetirementStatus.Deferred,
            DescribeBlockers(snapshot),
            failureType,
            completion);
    }

    /// <summary>
    /// Flattens the retirement snapshot into readable strings: capability blockers, SIPREC
    /// subscribers, then any active lifecycle operation; the list is never empty.
    /// </summary>
    private static IReadOnlyList<string> DescribeBlockers(ConnectorPluginRetirementSnapshot snapshot)
    {
        var blockers = snapshot.Capabilities.Blockers
            .Select(blocker => $"{blocker.Direction.ToString().ToLowerInvariant()}:{blocker.Name}@{blocker.Version}:leases={blocker.LeaseCount}")
            .Concat(snapshot.SipRecIngressSubscribers.Select(subscriber =>
                $"siprec:{subscriber.SubscriberId}:" +
                $"state={subscriber.GenerationState.ToString().ToLowerInvariant()}:" +
                $"queued={subscriber.QueuedMessageCount}:routes={subscriber.OwnedCallRouteCount}:" +
                $"callbacks={subscriber.InFlightCallbackCount}"))
            .ToList();
        if (!string.IsNullOrWhiteSpace(snapshot.ActiveLifecycleOperation))
        {
            blockers.Add($"lifecycle:{snapshot.ActiveLifecycleOperation}");
        }

        // If nothing specific is found, the fixed "host-drain-incomplete" marker is used so a
        // Deferred result still names a reason.
        if (blockers.Count == 0)
        {
            blockers.Add("host-drain-incomplete");
        }

        return blockers.AsReadOnly();
    }

    /// <summary>
    /// Connector lifecycle exceptions report their own ConnectorExceptionType; any other exception
    /// reports its full CLR type name, or the short name if that is null.
    /// </summary>
    private static string GetSafeExceptionType(Exception exception)
    {
        return exception is ConnectorPluginLifecycleException typed
            ? typed.ConnectorExceptionType
            : exception.GetType().FullName ?? exception.GetType().Name;
    }

    /// <summary>
    /// Measured against the system clock: a deadline 5 s ahead gives 5 s, and one that passed 2 s
    /// ago gives −2 s, which is clamped to zero.
    /// </summary>
    private static TimeSpan GetRemainingTime(DateTimeOffset deadline)
    {
        var remaining = deadline - DateTimeOffset.UtcNow;
        // A zero timeout makes WaitAsync throw TimeoutException at once unless the task has
        // already finished, which the callers turn into a Deferred result.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
