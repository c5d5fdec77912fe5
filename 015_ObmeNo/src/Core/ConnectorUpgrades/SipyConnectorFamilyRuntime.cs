/*
 * Runs the direct SIPY connector instances as one release-set family. Every candidate is
 * preflighted, checked to be a direct drain-capable SIPY package, loaded through the upgrade
 * loader and recorded as owned under its provider generation id. Only owned generations are
 * accepted back for activation, restore, drain, validation or retirement. Activation demands the
 * full set of enabled instances at one package version and then repoints each instance's current
 * generation. Bootstrap restores the known-good selection one call at a time and retires whatever
 * it loaded if any step fails. Completed retirement forgets the generation, either at once or when
 * its deferred completion finishes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using ObmeNo.Core.ConnectorPlugins;
using System;

namespace ObmeNo.Core.ConnectorUpgrades;

// Runs the direct SIPY connector as a release-set family. Candidates are loaded, activated and
// retired explicitly by this runtime.
internal sealed class SipyConnectorFamilyRuntime : IConnectorReleaseSetFamilyRuntime,
    IConnectorRetirementRecoverySource
{
    /// <summary>
    /// Compared case-insensitively with the manifest package id in RequireDirectPackage.
    /// </summary>
    internal const string PackageId = "sollevia.connector.sipy";

    // loader must carry a retirement preparation policy for owned calls.
    public SipyConnectorFamilyRuntime(
        ConnectorPluginFamilyUpgradeRuntime loader,
        ConnectorPluginHost host,
        Func<IReadOnlyList<string>> enabledInstanceIds,
        Func<ConnectorSelectedPackage, CancellationToken, ValueTask<SipyConnectorFamilyBootstrap>> captureBootstrap,
        Func<SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSet, IReadOnlyList<IConnectorRuntimeGeneration>, CancellationToken, ValueTask> newWorkProbe,
        Serilog.ILogger? logger = null,
        bool allowReleaseSetUpgrades = true,
        Func<IReadOnlyList<IConnectorRuntimeGeneration>, CancellationToken, ValueTask<IDisposable>>? prepareHostConsumers = null)
    {
        // The check runs at construction, so a loader without retirement preparation is refused
        // before any generation is loaded.
        if (!loader.HasRetirementPreparation)
            throw new ArgumentException("SIPY needs an owned-call retirement policy.", nameof(loader));
        _loader = loader;
        _host = host;
        _enabledInstanceIds = enabledInstanceIds;
        _captureBootstrap = captureBootstrap;
        _newWorkProbe = newWorkProbe;
        _logger = logger;
        _allowReleaseSetUpgrades = allowReleaseSetUpgrades;
        _prepareHostConsumers = prepareHostConsumers;
    }

    private readonly ConnectorPluginFamilyUpgradeRuntime _loader;
    private readonly ConnectorPluginHost _host;
    private readonly Func<IReadOnlyList<string>> _enabledInstanceIds;
    private readonly Func<ConnectorSelectedPackage, CancellationToken, ValueTask<SipyConnectorFamilyBootstrap>> _captureBootstrap;
    private readonly Func<SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSet, IReadOnlyList<IConnectorRuntimeGeneration>, CancellationToken, ValueTask> _newWorkProbe;
    private readonly Serilog.ILogger? _logger;
    private readonly bool _allowReleaseSetUpgrades;
    private readonly Func<IReadOnlyList<IConnectorRuntimeGeneration>, CancellationToken, ValueTask<IDisposable>>? _prepareHostConsumers;
    /// <summary>
    /// Guards both dictionaries; every lock body is synchronous, so the lock is never held across
    /// an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The active generation per instance id, compared case-insensitively, the same way the
    /// duplicate and family checks compare instance ids.
    /// </summary>
    private readonly Dictionary<string, LoadedConnectorPlugin> _current = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every generation this runtime loaded and has not yet forgotten, keyed ordinally by provider
    /// generation id; Add throws on a repeated id.
    /// </summary>
    private readonly Dictionary<string, LoadedConnectorPlugin> _owned = new(StringComparer.Ordinal);
    /// <summary>
    /// Single permit, so concurrent bootstraps run one at a time and a later one fails the
    /// already-bootstrapped check once an earlier one has activated instances.
    /// </summary>
    private readonly SemaphoreSlim _bootstrapGate = new(1, 1);

    public IConnectorRuntimeGeneration? GetCurrentGeneration(string instanceId)
    {
        // Null for an unknown instance or after Forget removed its generation.
        lock (_gate) return _current.GetValueOrDefault(instanceId);
    }

    public IReadOnlyList<ConnectorRetirementRecoverySnapshot> SnapshotRetirementRecovery() =>
        _loader.SnapshotRetirementRecovery();

    internal IReadOnlyList<IConnectorRuntimeGeneration> SnapshotOwnedGenerations()
    {
        // Copied to an array so callers can enumerate it outside the lock.
        lock (_gate) return _owned.Values.Cast<IConnectorRuntimeGeneration>().ToArray();
    }
    internal ValueTask RetryQuarantinedCleanupAsync() => _host.RetryQuarantinedActivationsAsync();
    internal Task AwaitQuarantinedCleanupAsync(TimeProvider clock) =>
        _host.AwaitQuarantinedActivationsAsync(clock);
    internal void BeginShutdown() => _host.BeginShutdown();

    public async ValueTask<IConnectorRuntimeGeneration> LoadCandidateAsync(ConnectorSelectedPackage selected, ConnectorFamilyUpgradeInstance instance, ConnectorPluginTargetInventory inventory, CancellationToken cancellationToken)
    {
        // With upgrades disabled, only the bootstrap path, which calls LoadOwnedCandidateAsync
        // directly, can load generations.
        if (!_allowReleaseSetUpgrades)
            throw new NotSupportedException("The SIPY lab composition restores verified selections only; a production new-work probe and dependent adapters are required before live upgrades.");
        return await LoadOwnedCandidateAsync(selected, instance, inventory, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<IConnectorRuntimeGeneration> LoadOwnedCandidateAsync(ConnectorSelectedPackage selected, ConnectorFamilyUpgradeInstance instance, ConnectorPluginTargetInventory inventory, CancellationToken cancellationToken)
    {
        var package = await _loader.PreflightCandidateAsync(selected, instance, inventory, cancellationToken).ConfigureAwait(false);
        // Verified before loading, so a non-direct package is refused before anything is loaded.
        RequireDirectPackage(package);
        var candidate = await _loader.LoadPreflightedCandidateAsync(package, instance, cancellationToken).ConfigureAwait(false);
        // The cast throws if the loader returned any other generation type.
        var plugin = (LoadedConnectorPlugin)candidate;
        lock (_gate) _owned.Add(plugin.ProviderGenerationId, plugin);
        return plugin;
    }

    public async ValueTask ActivateCandidatesAsync(IReadOnlyList<IConnectorRuntimeGeneration> candidates, CancellationToken cancellationToken)
    {
        // Ownership is checked before the family rule, so foreign generations fail with the
        // ownership message.
        var plugins = RequireOwned(candidates);
        RequireCompleteFamily(plugins);
        // Consumers own later dependency references, but only inside this order. The lease must not
        // outlive rebinding, otherwise a set containing both members could never retire the provider.
        using var consumerLease = _prepareHostConsumers is null
            ? null
            : await _prepareHostConsumers(candidates, cancellationToken).ConfigureAwait(false);
        // _current is updated only after the loader's activation returns, so a failed activation
        // leaves the previous mapping in place.
        await _loader.ActivateCandidatesAsync(plugins, cancellationToken).ConfigureAwait(false);
        // The replaced generation stays in _owned until it is retired and forgotten.
        lock (_gate) foreach (var plugin in plugins) _current[plugin.InstanceId] = plugin;
    }

    public ValueTask StopPreviousGenerationsAsync(IReadOnlyList<IConnectorRuntimeGeneration> generations, ConnectorStopRequest request, CancellationToken cancellationToken) =>
        ValueTask.FromException(new NotSupportedException("Direct SIPY requires side-by-side drain, not stop-then-start."));

    public async ValueTask RestorePreviousGenerationsAsync(IReadOnlyList<IConnectorRuntimeGeneration> generations, CancellationToken cancellationToken)
    {
        var plugins = RequireOwned(generations);
        RequireCompleteFamily(plugins);
        using var consumerLease = _prepareHostConsumers is null
            ? null
            : await _prepareHostConsumers(generations, cancellationToken).ConfigureAwait(false);
        // Restore activates through the host instead of the loader, otherwise following the same
        // checks, lease and map update as activation.
        await _host.ActivateCandidatesAsync(plugins, cancellationToken).ConfigureAwait(false);
        lock (_gate) foreach (var plugin in plugins) _current[plugin.InstanceId] = plugin;
    }

    public void BeginGenerationDrain(IConnectorRuntimeGeneration generation) =>
        _loader.BeginGenerationDrain(RequireOwned([generation])[0]);

    public async ValueTask<ConnectorGenerationRetirementResult> BeginRetirementAsync(IConnectorRuntimeGeneration generation, ConnectorStopRequest request, CancellationToken cancellationToken)
    {
        var plugin = RequireOwned([generation])[0];
        var retirement = await _loader.BeginRetirementAsync(plugin, request, cancellationToken).ConfigureAwait(false);
        // Three outcomes: completed forgets now; deferred returns a copy whose completion is
        // followed by ObserveRetirementAsync, which forgets later; otherwise the generation stays
        // owned and current.
        if (retirement.Completed) Forget(plugin);
        else if (retirement.DeferredCompletion is not null)
            return retirement with { DeferredCompletion = ObserveRetirementAsync(plugin, retirement) };
        return retirement;
    }

    public ValueTask ApplyRuntimeActionAsync(SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetRuntimeAction action, CancellationToken cancellationToken) =>
        ValueTask.FromException(new NotSupportedException("Unchanged SIPY dependent actions need an explicit production rebind adapter."));

    public ValueTask RollbackRuntimeActionAsync(SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetRuntimeAction action, CancellationToken cancellationToken) =>
        ValueTask.FromException(new NotSupportedException("Unchanged SIPY dependent actions need an explicit production rebind adapter."));

    public ValueTask ValidateNewWorkAsync(SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSet releaseSet, IReadOnlyList<IConnectorRuntimeGeneration> candidates, CancellationToken cancellationToken)
    {
        // The probe only runs for an owned, complete, single-version family and receives the
        // caller's original list.
        RequireCompleteFamily(RequireOwned(candidates));
        return _newWorkProbe(releaseSet, candidates, cancellationToken);
    }

    // The restored selection must be this exact closed family: every enabled SIPY instance at one
    // package version. Duplicate instances or a non-direct package fail preflight.
    public async ValueTask LoadCurrentKnownGoodAsync(ConnectorSelectedPackage selected, CancellationToken cancellationToken)
    {
        // If cancelled while waiting it throws before the try, so the finally never releases a
        // permit it did not take.
        await _bootstrapGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var generations = new List<IConnectorRuntimeGeneration>();
        IDisposable? consumerLease = null;
        try
        {
            // Bootstrap is only allowed while no instance has a current generation.
            lock (_gate)
                if (_current.Count != 0)
                    throw new InvalidOperationException("SIPY is already bootstrapped.");
            var bootstrap = await _captureBootstrap(selected, cancellationToken).ConfigureAwait(false);
            // Stored before the duplicate check so the finally disposes it on every path after
            // capture.
            consumerLease = bootstrap.ConfigurationLease;
            // For example instances "a" and "A" give one distinct id against a count of two, so
            // the bootstrap is rejected.
            if (bootstrap.Instances.Select(instance => instance.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != bootstrap.Instances.Count)
                throw new InvalidOperationException("SIPY bootstrap contains duplicate instances.");
            // The host selection takes its release set and configuration revision from the
            // captured inventory rather than the caller's selection.
            var hostSelection = selected with { ReleaseSetId = bootstrap.Inventory.ReleaseSetId, ConfigurationRevision = bootstrap.Inventory.ConfigurationRevision };
            // Every instance, disabled ones included, is preflighted before any load, so one bad
            // package fails the bootstrap before anything is loaded.
            foreach (var instance in bootstrap.Instances)
            {
                var package = await _loader.PreflightCandidateAsync(hostSelection, instance, bootstrap.Inventory, cancellationToken).ConfigureAwait(false);
                RequireDirectPackage(package);
            }
            // Each generation joins the list right after loading, so a failed start or health
            // check still gets it retired by the catch.
            foreach (var instance in bootstrap.Instances.Where(instance => instance.IsEnabled))
            {
                var generation = await LoadOwnedCandidateAsync(hostSelection, instance, bootstrap.Inventory, cancellationToken).ConfigureAwait(false);
                generations.Add(generation);
                await generation.StartAsync(cancellationToken).ConfigureAwait(false);
                var health = await generation.GetHealthAsync(cancellationToken).ConfigureAwait(false);
                if (health.Status != ConnectorHealthStatus.Healthy)
                    throw new InvalidOperationException("SIPY startup candidate is unhealthy.");
            }
            // Enforces that the loaded set matches the enabled instance ids at one package version
            // before anything becomes current.
            await ActivateCandidatesAsync(generations, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception activationFailure)
        {
            // Cleanup uses a host-shutdown reason, a deadline thirty seconds from now and an
            // uncancellable token, so the caller's cancellation cannot cut it short.
            await RetireBootstrapCandidatesAsync(generations, candidate => BeginRetirementAsync(candidate,
                new ConnectorStopRequest(ConnectorStopReason.HostShutdown, DateTimeOffset.UtcNow.AddSeconds(30)),
                CancellationToken.None),
                _logger ?? Serilog.Log.ForContext<SipyConnectorFamilyRuntime>()).ConfigureAwait(false);
            // Rethrows the original failure with its stack trace; cleanup problems are only
            // logged.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(activationFailure).Throw();
        }
        finally
        {
            consumerLease?.Dispose();
            _bootstrapGate.Release();
        }
    }
    internal static async ValueTask RetireBootstrapCandidatesAsync(
        IReadOnlyList<IConnectorRuntimeGeneration> candidates,
        Func<IConnectorRuntimeGeneration, ValueTask<ConnectorGenerationRetirementResult>> retire,
        Serilog.ILogger logger)
    {
        // Each candidate is retired independently; a failure is logged and the loop moves on to
        // the next one.
        foreach (var candidate in candidates)
        {
            try
            {
                var retirement = await retire(candidate).ConfigureAwait(false);
                if (!retirement.Completed)
                    logger.Warning("SIPY bootstrap cleanup remains incomplete for instance {InstanceId}, generation {ProviderGenerationId}; failure type={FailureType}",
                        candidate.InstanceId, candidate.ProviderGenerationId, retirement.FailureType);
            }
            catch (Exception cleanupFailure)
            {
                // Only the exception's type name is logged, not its message.
                logger.Error("SIPY bootstrap cleanup failed for instance {InstanceId}, generation {ProviderGenerationId}; exception type={FailureType}",
                    candidate.InstanceId, candidate.ProviderGenerationId, cleanupFailure.GetType().FullName);
            }
        }
    }
    private LoadedConnectorPlugin[] RequireOwned(IReadOnlyList<IConnectorRuntimeGeneration> generations)
    {
        // A generation passes only if it is a LoadedConnectorPlugin and the very same object is
        // registered under its id; an equal id on a different object is rejected, and the first
        // mismatch throws.
        lock (_gate) return generations.Select(generation =>
            generation as LoadedConnectorPlugin is { } plugin && _owned.TryGetValue(plugin.ProviderGenerationId, out var owned) && ReferenceEquals(plugin, owned)
                ? plugin
                : throw new InvalidOperationException("SIPY generation does not belong to this runtime.")).ToArray();
    }

    private void RequireCompleteFamily(IReadOnlyList<LoadedConnectorPlugin> plugins)
    {
        // Fails on duplicate ids, a set differing from the enabled ids, or mixed versions; enabled
        // {a, b} with a at 1.0 and b at 1.1 gives two versions and throws.
        var expected = _enabledInstanceIds();
        if (plugins.Select(plugin => plugin.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plugins.Count ||
            !plugins.Select(plugin => plugin.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expected) ||
            plugins.Select(plugin => plugin.Identity.PackageVersion).Distinct(StringComparer.Ordinal).Count() > 1)
            throw new InvalidOperationException("SIPY activation must include every enabled instance at one package version.");
    }

    private static void RequireDirectPackage(ConnectorPluginPackage package)
    {
        // All four must hold: package id, connector type "sipy", side-by-side drain strategy, and
        // runtime.mode exactly "direct" in the effective configuration.
        if (!string.Equals(package.Manifest.PackageId, PackageId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(package.Manifest.ConnectorType, "sipy", StringComparison.OrdinalIgnoreCase) ||
            package.Manifest.Upgrade.Strategy != ConnectorUpgradeStrategy.SideBySideDrain ||
            !package.EffectiveConfiguration.TryGetValue("runtime.mode", out var mode) || mode != "direct")
            throw new InvalidOperationException("The SIPY release-set adapter requires a direct, drain-capable SIPY package.");
    }

    // Follows a deferred retirement to its end and forgets the generation once retirement completes.
    private async Task<ConnectorGenerationRetirementResult> ObserveRetirementAsync(LoadedConnectorPlugin plugin, ConnectorGenerationRetirementResult retirement)
    {
        try
        {
            var current = retirement;
            // Loops because a deferred completion can itself return an incomplete result carrying
            // another deferral.
            while (!current.Completed && current.DeferredCompletion is { } deferred)
                current = await deferred.ConfigureAwait(false);
            // An incomplete final result is returned as is and the generation stays owned.
            if (current.Completed) Forget(plugin);
            return current;
        }
        catch (Exception failure)
        {
            // A failure becomes a result carrying the exception type and no deferral, so awaiting
            // callers get a result instead of an exception; the generation is not forgotten.
            return retirement with { FailureType = failure.GetType().FullName, DeferredCompletion = null };
        }
    }

    private void Forget(LoadedConnectorPlugin plugin)
    {
        lock (_gate)
        {
            _owned.Remove(plugin.ProviderGenerationId);
            // Removed from _current only while it is still that instance's current generation, so
            // retiring an old generation leaves a newer one mapped.
            if (ReferenceEquals(_current.GetValueOrDefault(plugin.InstanceId), plugin)) _current.Remove(plugin.InstanceId);
        }
    }
}
