/*
 * Keeps the configuration of the packaged SIPY connector family fixed for the life of the process.
 * The first configuration pass reads the durable package selection, captures each SIPY connector
 * through the injected capture delegate, and stores redacted copies along with keyed fingerprints.
 * Every later pass rewrites the desired agent so the host keeps applying those stored SIPY
 * entries. Two single-permit semaphores serialize the work: one around host application, one held
 * by whoever is preparing, bootstrapping or upgrading. Waiters block on swapped
 * TaskCompletionSource signals. Once a change is detected, fresh admission closes by draining
 * current runtime generations, and only a restart applies the new configuration. AcquireAsync
 * checks a SIPY-only release set against live host state and keeps the configuration gate until
 * its lease is disposed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Autofac;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Serilog;
namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// One instance serves as the family owner, platform binding source, plugin configuration source
/// and release-set execution guard, so all four roles read the same stored state.
/// </summary>
internal sealed class SipyPackagedAgentOwner : IPackagedSipyAgentOwner, IConnectorPlatformBindingSource, IConnectorPluginInstanceConfigurationSource, IConnectorReleaseSetExecutionGuard
{
    private readonly ConnectorPackageSelectionStore _store;
    /// <summary>
    /// Turns one connector into its captured configuration and platform binding. It is called in
    /// order for each SIPY connector, on every prepare pass and on each upgrade acquisition.
    /// </summary>
    private readonly Func<ConnectorDto, CancellationToken, Task<SipyAgentInstance>> _capture;
    private readonly ILogger _logger;
    private readonly BuiltInLocationSipyRebind? _locationRebind;
    /// <summary>
    /// Stays null until an upgrade is released with deferred changes. From then on,
    /// ApplyFrozenFamily keeps these Location ids fixed using snapshots from the rebind adapter.
    /// </summary>
    private IReadOnlyList<int>? _restartLocationIds;
    /// <summary>
    /// Rebind lease held for the duration of an upgrade. PrepareHostConsumersAsync rebinds through
    /// it instead of taking a new one. It is disposed when the upgrade lease is released or when
    /// acquisition fails.
    /// </summary>
    private ILocationSipyRebindLease? _locationExecutionLease;
    /// <summary>
    /// Cloud fingerprint recorded at the last completed application. AcquireAsync and
    /// ValidateLabConfiguration reject a desired configuration that hashes differently.
    /// </summary>
    private string? _appliedFamilyFingerprint;
    /// <summary>
    /// Set by a failed host application or by invalid endpoints, and cleared only by
    /// ConfigurationApplicationCompleted. While set, it blocks bootstrap leases, upgrades and
    /// Location lifecycle.
    /// </summary>
    private bool _applicationFailed;
    /// <summary>
    /// Location connectors that PrepareHostConsumersAsync rebinds to SIPY providers at startup. The
    /// list is emptied once the bootstrap configuration is released.
    /// </summary>
    private IReadOnlyList<ConnectorDto> _bootstrapLocations = Array.Empty<ConnectorDto>();
    /// <summary>
    /// Location set captured when an upgrade is acquired. ApplyFrozenFamily serves exactly this set
    /// while the upgrade lease is held.
    /// </summary>
    private IReadOnlyList<ConnectorDto> _upgradeLocations = Array.Empty<ConnectorDto>();
    /// <summary>
    /// Location ids whose restart was held back, guarded by _upgradeGate. They are handed out only
    /// once CanApplyLocationLifecycle is true.
    /// </summary>
    private readonly HashSet<int> _deferredLocationRestarts = new();
    /// <summary>
    /// Released only through ReleaseConfigurationGate, so every release also wakes waiters blocked
    /// on _configurationChanged.
    /// </summary>
    private readonly SemaphoreSlim _configurationGate = new(1, 1);
    private readonly SemaphoreSlim _applicationGate = new(1, 1);
    /// <summary>
    /// Each signal swaps in a new source and completes the old one. A waiter reads the task before
    /// it checks state, so a signal sent between the check and the await still wakes it.
    /// Asynchronous continuations keep waiters from running on the signalling thread.
    /// </summary>
    private TaskCompletionSource _applicationChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource _configurationChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes on the first application with valid endpoints and faults if capture fails.
    /// Whichever happens first wins; later attempts are no-ops.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Random per instance, so fingerprints can only be compared against other fingerprints made by
    /// this same object.
    /// </summary>
    private readonly byte[] _fingerprintKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Guards _upgradeConfiguration, _deferredLocationRestarts and the lifecycle check, so they are
    /// read and written together.
    /// </summary>
    private readonly object _upgradeGate = new();
    /// <summary>
    /// Pairs the redacted connector with a fingerprint computed from the unredacted capture. A
    /// credential change is still detected even though the token is not stored.
    /// </summary>
    private sealed record FrozenInstance(ConnectorDto Connector, string Fingerprint);
    /// <summary>
    /// Written once, on the first successful capture. It is never replaced afterwards, so the
    /// family stays fixed until restart.
    /// </summary>
    private IReadOnlyList<FrozenInstance>? _instances;
    /// <summary>
    /// Redacted connectors together with their captured configuration and binding, served to
    /// GetConfigurationAsync and Bind. An upgrade replaces them with a fresh capture; a release
    /// sets them to null.
    /// </summary>
    private IReadOnlyList<SipyAgentInstance>? _bootstrapInstances;
    /// <summary>
    /// One-way flag: once the bootstrap configuration is cleared, it is never served again.
    /// </summary>
    private bool _bootstrapReleased;
    private bool _selectionRead;
    /// <summary>
    /// Set by InitializeLabSelectionAsync and never cleared, so every later
    /// PrepareConfigurationAsync call throws.
    /// </summary>
    private volatile bool _labBootstrapRestartRequired;
    private volatile bool _labBootstrapSelectionCommitted;
    /// <summary>
    /// A 0/1 flag exchanged atomically, so the blocking error is logged once no matter how many
    /// polls arrive.
    /// </summary>
    private int _labRestartPollReported;
    private volatile bool _ownsSipy;
    /// <summary>
    /// Once true, it stays true. Running checks, provider lists, bootstrap leases and upgrades all
    /// refuse from then on.
    /// </summary>
    private volatile bool _changeReported;
    private SipyConnectorFamilyRuntime? _runtime;
    /// <summary>
    /// A 0/1 flag so the deferral warning is logged once per freeze. Each upgrade acquisition
    /// resets it to 0.
    /// </summary>
    private int _dependentDeferralReported;
    private Func<IReadOnlyList<AvailableConnectorCapability>> _hostCapabilities = () => Array.Empty<AvailableConnectorCapability>();

    /// <summary>
    /// Exists only while an upgrade lease is held. It records the cloud fingerprint taken at
    /// acquisition and whether any prepare pass since then saw something different.
    /// </summary>
    private sealed class FrozenUpgradeConfiguration
    {
        public FrozenUpgradeConfiguration(string cloudFingerprint) => CloudFingerprint = cloudFingerprint;
        public string CloudFingerprint { get; }
        public bool HasDeferredChanges { get; set; }
    }

    private FrozenUpgradeConfiguration? _upgradeConfiguration;

    /// <summary>
    /// Random per instance. Release sets and plugin configuration requests must carry this value,
    /// so an inventory taken from another process run is rejected.
    /// </summary>
    internal string ConfigurationRevision { get; } = Guid.NewGuid().ToString("N");
    public bool OwnsSipy => _ownsSipy;
    internal bool LabBootstrapRestartRequired => _labBootstrapRestartRequired;
    internal bool LabBootstrapSelectionCommitted => _labBootstrapSelectionCommitted;
    public string? PackageVersion { get; private set; }

    public SipyPackagedAgentOwner(ConnectorPackageSelectionStore store, Func<ConnectorDto, CancellationToken, Task<SipyAgentInstance>> capture, ILogger logger, BuiltInLocationSipyRebind? locationRebind = null)
    { _store = store; _capture = capture; _logger = logger; _locationRebind = locationRebind; }

    /// <summary>
    /// The returned lease releases the application gate once on disposal; disposing it again does
    /// nothing.
    /// </summary>
    public async Task<IDisposable> AcquireConfigurationApplicationAsync(CancellationToken cancellationToken)
    {
        await _applicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new ApplicationLease(_applicationGate);
    }

    /// <summary>
    /// Records the fingerprint of what the host applied and clears the failure flag. Bootstrap
    /// Locations are refreshed only after capture and before bootstrap release.
    /// </summary>
    public void ConfigurationApplicationCompleted(AgentDto desired)
    {
        if (!OwnsSipy) { return; }
        _appliedFamilyFingerprint = CloudFamilyFingerprint(desired);
        _applicationFailed = false;
        if (!_bootstrapReleased && _bootstrapInstances is not null)
        { _bootstrapLocations = desired.Connectors.Where(BuiltInLocationSipyRebind.IsLocation).Select(Clone).ToArray(); }
    }

    /// <summary>
    /// Either passes desired through unchanged or returns a copy carrying the stored SIPY family.
    /// While an upgrade holds the configuration gate, it returns the upgrade projection without
    /// taking the gate.
    /// </summary>
    public async Task<AgentDto> PrepareConfigurationAsync(AgentDto desired, CancellationToken cancellationToken)
    {
        // After a lab selection has been initialized, every poll fails until the process restarts.
        if (_labBootstrapRestartRequired)
        {
            if (Interlocked.Exchange(ref _labRestartPollReported, 1) == 0)
            {
                _logger.Error("Connector configuration application is blocked after initial packaged SIPY selection. An agent restart is required to load or recover the durable selection; built-in fallback remains blocked.");
            }
            throw new InvalidOperationException("Initial packaged SIPY selection requires an agent restart; built-in fallback remains blocked.");
        }
        // Each turn does one of three things: takes the gate, returns the upgrade projection, or
        // waits for the next release signal and tries again.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The task is read before the gate is tried, so a release that lands before the await
            // still completes the task being awaited.
            var changed = Volatile.Read(ref _configurationChanged).Task;
            lock (_upgradeGate)
            {
                // Checking the gate and the upgrade state under the same lock stops an upgrade
                // from starting or ending between the two checks.
                if (_configurationGate.Wait(0)) { break; }
                if (TryProjectUpgradeConfigurationLocked(desired, out var applied)) { return applied; }
            }
            await changed.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
            // The selection is read at most once per process. If loading throws, _selectionRead
            // stays false, so the next pass retries. _ownsSipy stays true, so the catch block
            // still blocks fallback.
            if (!_selectionRead)
            {
                _ownsSipy = true;
                var selection = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
                // SingleOrDefault throws when the store holds more than one matching family. That
                // path faults _ready like any other capture failure.
                var family = selection.Packages.SingleOrDefault(family => string.Equals(family.PackageId, "sollevia.connector.sipy", StringComparison.OrdinalIgnoreCase));
                PackageVersion = family?.CurrentKnownGood.Version;
                _ownsSipy = family is not null;
                _selectionRead = true;
            }
            if (!OwnsSipy) { return desired; }
            // The bootstrap was released before any capture succeeded, so there is no stored
            // family to serve.
            if (_instances is null && _bootstrapReleased) { throw new InvalidOperationException("SIPY bootstrap was cancelled; restart is required."); }
            var configured = desired.Connectors.Where(IsSipy).ToArray();
            // Identities are checked before any capture call, so a duplicate id or name fails
            // without capturing anything.
            ValidateFamilyIdentities(configured);
            var captured = new List<SipyAgentInstance>();
            foreach (var connector in configured) { captured.Add(await _capture(connector, cancellationToken).ConfigureAwait(false)); }
            // On the first success, both the fingerprints and the redacted bootstrap copies are
            // taken from the same capture list.
            if (_instances is null)
            {
                _bootstrapLocations = desired.Connectors.Where(BuiltInLocationSipyRebind.IsLocation).Select(Clone).ToArray();
                Volatile.Write(ref _instances, captured.Select(item => new FrozenInstance(Redact(item.Connector), Fingerprint(item))).ToArray().AsReadOnly());
                Volatile.Write(ref _bootstrapInstances, captured.Select(item => item with { Connector = Redact(item.Connector) }).ToArray().AsReadOnly());
            }
            else if (!SameFamily(_instances, captured) && !_changeReported)
            {
                CloseFreshAdmission();
                _logger.Error("Packaged SIPY configuration changed; fresh admission is closed. Restart the agent to apply the complete family configuration; already owned work retains its original credential snapshot");
            }
            return ApplyFrozenFamily(desired);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _ready.TrySetException(new InvalidOperationException($"Packaged SIPY configuration capture failed ({exception.GetType().Name})."));
            _logger.Error("Packaged SIPY configuration capture failed; built-in fallback is blocked. Exception type={ExceptionType}", exception.GetType().FullName);
            // Before the first capture there is nothing stored, so desired passes through
            // unchanged.
            if (_instances is null) { return desired; }
            CloseFreshAdmission();
            return ApplyFrozenFamily(desired);
        }
        finally
        {
            // Runs on every exit, so waiters in this loop and in the upgrade paths are always
            // woken.
            ReleaseConfigurationGate();
        }
    }

    /// <summary>
    /// Must be called with _upgradeGate held. Restarts seen during the freeze are queued, and the
    /// deferred flag is sticky because of the |=. A comparison that throws counts as a change.
    /// Whenever an upgrade is active, the method returns true.
    /// </summary>
    private bool TryProjectUpgradeConfigurationLocked(AgentDto desired, out AgentDto applied)
    {
        var frozenUpgrade = _upgradeConfiguration;
        if (frozenUpgrade is null) { applied = null!; return false; }
        try
        {
            foreach (var deferredLocation in desired.Connectors.Where(BuiltInLocationSipyRebind.IsLocation))
            {
                if (string.Equals(deferredLocation.PendingCommand, "restart", StringComparison.OrdinalIgnoreCase))
                { _deferredLocationRestarts.Add(deferredLocation.Id); }
            }
            frozenUpgrade.HasDeferredChanges |=
                frozenUpgrade.CloudFingerprint != CloudFamilyFingerprint(desired) ||
                desired.Connectors.Any(IsUnsupportedDependent);
        }
        catch (Exception exception)
        {
            frozenUpgrade.HasDeferredChanges = true;
            _logger.Error("Deferred SIPY configuration comparison failed; restart will be required after upgrade. Exception type={ExceptionType}", exception.GetType().FullName);
        }
        applied = ApplyFrozenFamily(desired, deferDependentAdditions: true);
        return true;
    }

    /// <summary>
    /// Builds a new agent from desired but substitutes the stored SIPY entries. Example: stored
    /// SIPY {1,2}, desired holds SIPY 1,2,3, Location 7 and other 9, with no freeze. The result is
    /// 9, 7, then clones of 1 and 2; SIPY 3 is dropped. During an upgrade with stored Location 7,
    /// both 7 and a new Location 8 from the cloud are dropped, and the stored 7 is appended.
    /// </summary>
    private AgentDto ApplyFrozenFamily(AgentDto desired, bool deferDependentAdditions = false)
    {
        var frozen = Volatile.Read(ref _instances)!;
        // Outside an upgrade, the post-upgrade restart ids decide the Location set. With no rebind
        // adapter, that set resolves to empty rather than null.
        var locationIds = deferDependentAdditions ? null : _restartLocationIds;
        var frozenLocations = deferDependentAdditions ? _upgradeLocations : locationIds is null ? null : _locationRebind?.SnapshotConfigurations(locationIds) ?? Array.Empty<ConnectorDto>();
        // Whenever a Location set is frozen, new Location and Pelvirel entries from the cloud are
        // held back as well, so dependents never run against a family configuration newer than the
        // frozen one.
        var freezeDependents = deferDependentAdditions || frozenLocations is not null;
        var frozenIds = frozen.Select(item => item.Connector.Id).ToHashSet();
        // Ids of stored Locations are excluded from desired, so each one appears exactly once,
        // taken from the stored copy.
        if (frozenLocations is not null) { frozenIds.UnionWith(frozenLocations.Select(item => item.Id)); }
        if (freezeDependents && desired.Connectors.Any(IsUnsupportedDependent) && Interlocked.CompareExchange(ref _dependentDeferralReported, 1, 0) == 0)
        {
            _logger.Warning("Location/Pelvirel additions are deferred by the SIPY configuration freeze; an agent restart is required to apply them");
        }
        return new AgentDto
        {
            Name = desired.Name,
            Version = desired.Version,
            ProductVersion = desired.ProductVersion,
            Connectors = desired.Connectors
                .Where(item => !IsSipy(item) && !frozenIds.Contains(item.Id) && (!freezeDependents || (!IsUnsupportedDependent(item) && !BuiltInLocationSipyRebind.IsLocation(item))))
                .Concat(frozen.Select(item => Clone(item.Connector)))
                .Concat((frozenLocations ?? Array.Empty<ConnectorDto>()).Select(item =>
                {
                    // The pending command is cleared so a stored Location does not replay an old
                    // restart. The log level follows the cloud value when the id is present there.
                    var clone = Clone(item);
                    clone.PendingCommand = null;
                    clone.LogLevel = desired.Connectors.SingleOrDefault(current => current.Id == item.Id)?.LogLevel ?? clone.LogLevel;
                    return clone;
                })).ToList()
        };
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Location counts as unsupported only when there is no
    /// rebind adapter; PELVIREL_AUDIO always counts.
    /// </summary>
    private bool IsUnsupportedDependent(ConnectorDto connector) =>
        _locationRebind is null && BuiltInLocationSipyRebind.IsLocation(connector) || string.Equals(connector.Type, "PELVIREL_AUDIO", StringComparison.OrdinalIgnoreCase);

    private void SignalConfigurationChanged() =>
        Interlocked.Exchange(
            ref _configurationChanged,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
        ).TrySetResult();

    private void ReleaseConfigurationGate()
    {
        _configurationGate.Release();
        SignalConfigurationChanged();
    }

    /// <summary>
    /// Admission stays closed permanently. The current generation of every active stored instance
    /// starts draining; with no runtime attached, only the flags change.
    /// </summary>
    private void CloseFreshAdmission()
    {
        _changeReported = true;
        ClearBootstrapConfiguration();
        foreach (var instance in EnabledInstanceIds())
        {
            var current = _runtime?.GetCurrentGeneration(instance);
            if (current is not null) { _runtime!.BeginGenerationDrain(current); }
        }
    }

    /// <summary>
    /// Ignored before the first capture. Valid endpoints complete _ready but leave
    /// _applicationFailed as it was; only ConfigurationApplicationCompleted clears it.
    /// </summary>
    public void ConfigurationApplied(bool endpointsValid)
    {
        if (!OwnsSipy || _instances is null) { return; }
        if (!endpointsValid) { _applicationFailed = true; }
        if (endpointsValid) { _ready.TrySetResult(); }
        else
        {
            _logger.Warning("Packaged SIPY is waiting for a successful host configuration application; endpoint reconciliation failed");
        }
        SignalApplicationChanged();
    }

    public void ConfigurationApplicationFailed(string operation, string exceptionType)
    {
        if (!OwnsSipy) { return; }
        _applicationFailed = true;
        _logger.Warning("Packaged SIPY is waiting for host configuration retry; operation={Operation}, exception type={ExceptionType}", operation, exceptionType);
        SignalApplicationChanged();
    }

    private void SignalApplicationChanged() =>
        Interlocked.Exchange(
            ref _applicationChanged,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
        ).TrySetResult();
    /// <summary>
    /// True after bootstrap release while the runtime still owns a generation that is no longer the
    /// current one for its instance.
    /// </summary>
    public bool LocationConfigurationBlockedByRetirement => _bootstrapReleased && _runtime is not null && _runtime.SnapshotOwnedGenerations().Any(generation => !ReferenceEquals(_runtime.GetCurrentGeneration(generation.InstanceId), generation));

    /// <summary>
    /// The lock is re-entrant for the same thread, so TakeDeferredLocationRestarts can read this
    /// property while already holding the lock.
    /// </summary>
    public bool CanApplyLocationLifecycle
    {
        get
        {
            lock (_upgradeGate)
            {
                return _upgradeConfiguration is null && !_changeReported && _bootstrapReleased && !_applicationFailed &&
                   (_runtime is null || _runtime.SnapshotOwnedGenerations().All(generation => ReferenceEquals(_runtime.GetCurrentGeneration(generation.InstanceId), generation)));
            }
        }
    }

    /// <summary>
    /// When lifecycle cannot apply yet, the queued ids are kept for a later call instead of being
    /// dropped.
    /// </summary>
    public IReadOnlyList<int> TakeDeferredLocationRestarts()
    {
        lock (_upgradeGate)
        {
            if (!CanApplyLocationLifecycle) { return Array.Empty<int>(); }
            var ids = _deferredLocationRestarts.ToArray();
            _deferredLocationRestarts.Clear();
            return ids;
        }
    }

    public void DeferLocationRestart(int instanceId)
    {
        lock (_upgradeGate) { _deferredLocationRestarts.Add(instanceId); }
    }

    /// <summary>
    /// Throws the capture failure if _ready was faulted. Otherwise it returns clones of the
    /// redacted stored connectors.
    /// </summary>
    internal async Task<IReadOnlyList<ConnectorDto>> WaitForConfigurationAsync(CancellationToken token)
    {
        await _ready.Task.WaitAsync(token).ConfigureAwait(false);
        return (Volatile.Read(ref _instances) ?? Array.Empty<FrozenInstance>()).Select(item => Clone(item.Connector)).ToArray();
    }

    /// <summary>
    /// On success, the configuration gate stays held by the returned lease, while the application
    /// lease is released at the end of the using block. After a failed application, both gates are
    /// released, the method waits for the next application signal and tries again.
    /// </summary>
    internal async ValueTask<IDisposable> AcquireBootstrapConfigurationAsync(CancellationToken token)
    {
        while (true)
        {
            Task changed;
            // Keep the configuration gate across application.
            using (await AcquireConfigurationApplicationAsync(token).ConfigureAwait(false))
            {
                await _configurationGate.WaitAsync(token).ConfigureAwait(false);
                // Once a change has been reported or the bootstrap released, no bootstrap lease
                // can be issued again.
                if (_changeReported || _bootstrapInstances is null)
                {
                    ReleaseConfigurationGate();
                    throw new InvalidOperationException("SIPY bootstrap configuration is unavailable or changed; restart is required.");
                }
                if (!_applicationFailed) { return new ConfigurationLease(this); }
                changed = Volatile.Read(ref _applicationChanged).Task;
                // Release promptly and wait outside the gate.
                ReleaseConfigurationGate();
            }
            await changed.WaitAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The wait has no cancellation, so the release always completes once the gate becomes free.
    /// </summary>
    internal async Task ReleaseBootstrapConfigurationAsync()
    {
        await _configurationGate.WaitAsync().ConfigureAwait(false);
        try { ClearBootstrapConfiguration(); }
        finally { ReleaseConfigurationGate(); }
    }

    /// <summary>
    /// One-way: credentials held for plugin startup are dropped and the bootstrap Location list is
    /// emptied.
    /// </summary>
    private void ClearBootstrapConfiguration()
    {
        _bootstrapReleased = true;
        Interlocked.Exchange(ref _bootstrapInstances, null);
        _bootstrapLocations = Array.Empty<ConnectorDto>();
    }

    /// <summary>
    /// Only active stored instances are listed, each id formatted as an invariant-culture string.
    /// </summary>
    internal IReadOnlyList<string> EnabledInstanceIds() =>
        (Volatile.Read(ref _instances) ?? Array.Empty<FrozenInstance>()).Where(item => item.Connector.IsActive).Select(item => Id(item.Connector)).ToArray();

    /// <summary>
    /// The host capability delegate is replaced only when one is supplied; otherwise the empty
    /// default stays.
    /// </summary>
    internal void AttachRuntime(SipyConnectorFamilyRuntime runtime, Func<IReadOnlyList<AvailableConnectorCapability>>? hostCapabilities = null) { _runtime = runtime; if (hostCapabilities is not null) { _hostCapabilities = hostCapabilities; } }

    /// <summary>
    /// False once a change has been reported, even if the generation is still resident and
    /// accepting work.
    /// </summary>
    public bool IsRunning(int connectorId) =>
        _runtime?.GetCurrentGeneration(connectorId.ToString(CultureInfo.InvariantCulture)) is LoadedConnectorPlugin generation &&
        !_changeReported && generation.IsResident && generation.SnapshotRetirement().Capabilities.AcceptingAcquisitions;

    /// <summary>
    /// Returns null when no runtime is attached.
    /// </summary>
    public Task<int?> ReadActiveWorkAsync(int connectorId, TimeSpan timeout)
    {
        var runtime = _runtime;
        if (runtime is null) { return Task.FromResult<int?>(null); }
        var key = connectorId.ToString(CultureInfo.InvariantCulture);
        return ActiveWorkAsync(runtime.GetCurrentGeneration(key), runtime.SnapshotOwnedGenerations(), timeout);
    }

    /// <summary>
    /// Returns null when there is no current generation or when an older generation of the same
    /// instance is still owned. Otherwise it adds pending direct work from the first health read to
    /// active calls from the second. Example: "2" and "3" give 5. A missing or non-digit value
    /// gives null; NumberStyles.None also rejects signs and whitespace.
    /// </summary>
    internal static async Task<int?> ActiveWorkAsync(IConnectorRuntimeGeneration? current, IReadOnlyList<IConnectorRuntimeGeneration> owned, TimeSpan timeout)
    {
        if (current is null || owned.Any(generation => generation.InstanceId == current.InstanceId && !ReferenceEquals(generation, current))) { return null; }

        (ConnectorHealthSnapshot Earlier, ConnectorHealthSnapshot Later) snapshots;
        try
        {
            // The token cancels the reads. Disposal is chained to the observation, so the source
            // outlives a WaitAsync timeout.
            var cancellation = new CancellationTokenSource(timeout);
            var observation = ReadHealthTwiceAsync(current, cancellation.Token);
            _ = observation.ContinueWith(_ => cancellation.Dispose(), TaskScheduler.Default);
            snapshots = await observation.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception)
        { return null; }
        return DetailCount(snapshots.Earlier, "pendingDirectWorkCount") is { } pending &&
            DetailCount(snapshots.Later, "runtimeActiveCallCount") is { } active
            ? active + pending : null;
    }

    /// <summary>
    /// The two reads run one after the other on the same generation, never concurrently.
    /// </summary>
    private static async Task<(ConnectorHealthSnapshot Earlier, ConnectorHealthSnapshot Later)> ReadHealthTwiceAsync(IConnectorRuntimeGeneration generation, CancellationToken cancellationToken)
    {
        var earlier = await generation.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        var later = await generation.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        return (earlier, later);
    }

    private static int? DetailCount(ConnectorHealthSnapshot health, string key) =>
        health.Details.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : null;

    /// <summary>
    /// Returns null before bootstrap release or when the family is not owned, and an empty list
    /// after a change. Otherwise it lists resident, accepting generations with trimmed names.
    /// </summary>
    public IReadOnlyList<LocationSipyProviderGeneration>? GetLocationActivationProviders()
    {
        if (!OwnsSipy || !Volatile.Read(ref _bootstrapReleased)) { return null; }
        if (_changeReported) { return Array.Empty<LocationSipyProviderGeneration>(); }
        var providers = new List<LocationSipyProviderGeneration>();
        foreach (var item in Volatile.Read(ref _instances) ?? Array.Empty<FrozenInstance>())
        {
            if (_runtime?.GetCurrentGeneration(Id(item.Connector)) is LoadedConnectorPlugin generation &&
                generation.IsResident && generation.SnapshotRetirement().Capabilities.AcceptingAcquisitions)
            {
                providers.Add(new LocationSipyProviderGeneration(Id(item.Connector), item.Connector.Name.Trim(), generation.ProviderGenerationId));
            }
        }
        return providers;
    }

    /// <summary>
    /// The package id is compared ordinally and case-sensitively here, and the revision must match
    /// this instance. After bootstrap release or an upgrade release, every request throws.
    /// </summary>
    public ValueTask<IReadOnlyDictionary<string, string>> GetConfigurationAsync(string packageId, string instanceId, string revision, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!string.Equals(packageId, "sollevia.connector.sipy", StringComparison.Ordinal) || !string.Equals(revision, ConfigurationRevision, StringComparison.Ordinal))
        { throw new InvalidOperationException("No matching SIPY startup configuration exists."); }
        IReadOnlyDictionary<string, string>? configuration = (Volatile.Read(ref _bootstrapInstances) ?? Array.Empty<SipyAgentInstance>()).SingleOrDefault(item => Id(item.Connector) == instanceId)?.Configuration;
        if (configuration is null) { throw new InvalidOperationException("No matching SIPY startup instance exists."); }
        return ValueTask.FromResult(configuration);
    }

    /// <summary>
    /// Answers from the same bootstrap instances as GetConfigurationAsync and throws when none
    /// matches the id.
    /// </summary>
    public ConnectorPlatformBinding Bind(string connectorInstanceId, string providerGenerationId)
    {
        var instance = (Volatile.Read(ref _bootstrapInstances) ?? Array.Empty<SipyAgentInstance>()).SingleOrDefault(item => Id(item.Connector) == connectorInstanceId);
        return instance?.Binding ?? throw new InvalidOperationException("No host-authorized SIPY configuration exists for this instance."); }

    /// <summary>
    /// Validates the release set against live host state before freezing configuration. Artifacts,
    /// installed packages and bindings must all be SIPY, and there must be no runtime actions. On
    /// success, the returned lease holds the configuration gate until it is disposed.
    /// </summary>
    public async ValueTask<IConnectorReleaseSetExecutionLease> AcquireAsync(ConnectorReleaseSetUpgradeRequest request, CancellationToken cancellationToken)
    {
        var preparation = request.Preparation;
        var releaseSet = preparation.ReleaseSet;
        if (releaseSet.Artifacts.Any(item => !item.PackageId.Equals("sollevia.connector.sipy", StringComparison.OrdinalIgnoreCase)) ||
            releaseSet.RuntimeActions.Count != 0 ||
            preparation.CurrentAgent.InstalledPackages.Any(item => !item.PackageId.Equals("sollevia.connector.sipy", StringComparison.OrdinalIgnoreCase)) ||
            releaseSet.VersionBindings.Any(item => !item.ConsumerPackageId.Equals("sollevia.connector.sipy", StringComparison.OrdinalIgnoreCase)))
        { throw new NotSupportedException("This lab composition supports SIPY-only release sets; dependent family adapters must be installed before upgrading a bound consumer graph."); }
        // The host configuration is required because credentials are taken from a fresh host
        // capture, not from the request.
        var desired = request.AgentConfiguration ?? throw new InvalidOperationException("Live SIPY upgrades require fresh host agent configuration, not publisher-supplied credentials.");
        if (desired.Connectors.Any(IsUnsupportedDependent)) { throw new NotSupportedException("Live SIPY upgrades with configured Location/Pelvirel instances require their dependent family adapters, including disabled instances."); }
        // The application gate is held only until this method returns. The configuration gate is
        // what the lease keeps.
        using var application = await AcquireConfigurationApplicationAsync(cancellationToken).ConfigureAwait(false);
        await _configurationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The upgrade requires a released bootstrap, no prior change, no active upgrade, and
            // both revisions equal to this instance's ConfigurationRevision.
            if (!OwnsSipy || !_bootstrapReleased || _instances is null || _changeReported || _upgradeConfiguration is not null ||
                !releaseSet.ConfigurationRevision.Equals(ConfigurationRevision, StringComparison.Ordinal) ||
                !preparation.CurrentAgent.ConfigurationRevision.Equals(ConfigurationRevision, StringComparison.Ordinal))
            { throw new InvalidOperationException("SIPY ownership/configuration is not ready for this release set; capture a fresh inventory after supported startup."); }
            var cloudFingerprint = CloudFamilyFingerprint(desired);
            // A null applied fingerprint skips the comparison, but a recorded application failure
            // always refuses.
            if (_applicationFailed || (_appliedFamilyFingerprint is not null && _appliedFamilyFingerprint != cloudFingerprint))
            { throw new InvalidOperationException("SIPY/Location manager configuration changed; capture a fresh inventory before upgrading."); }
            var captured = new List<SipyAgentInstance>();
            // Recaptures from clones and compares against the stored fingerprints, so any
            // credential or variable change since startup is refused.
            foreach (var connector in desired.Connectors.Where(IsSipy)) { captured.Add(await _capture(Clone(connector), cancellationToken).ConfigureAwait(false)); }
            if (!SameFamily(_instances, captured)) { throw new InvalidOperationException("SIPY host configuration changed; restart and resolve a fresh release set."); }
            var expectedConsumers = BuiltInLocationSipyRebind.Describe(desired, this.PackageVersion);
            // Both sides are sorted by instance id, and SequenceEqual then relies on the element
            // type's equality.
            if (!expectedConsumers.OrderBy(item => item.InstanceId, StringComparer.OrdinalIgnoreCase).SequenceEqual(
                    preparation.CurrentAgent.HostConsumers.OrderBy(item => item.InstanceId, StringComparer.OrdinalIgnoreCase)))
            { throw new InvalidOperationException("The upgrade inventory must include every built-in Location instance, including disabled instances."); }
            _upgradeLocations = desired.Connectors.Where(BuiltInLocationSipyRebind.IsLocation).Select(Clone).ToArray();
            if (_locationRebind is not null)
            {
                // The rebind lease is taken before the capability checks; the catch block below
                // disposes it if a later check throws.
                _locationExecutionLease = await _locationRebind.AcquireAsync(_upgradeLocations, captured.Select(item => item.Connector).ToArray(), cancellationToken).ConfigureAwait(false);
            }
            var hostCapabilities = _hostCapabilities();
            // The live registry, the inventory's capabilities and the available capabilities must
            // form equal identity sets. AvailableCapabilityIdentity throws on any malformed entry.
            if (!hostCapabilities.Select(SipyPackagedAgentOwner.AvailableCapabilityIdentity).ToHashSet(StringComparer.Ordinal)
                    .SetEquals(preparation.CurrentAgent.HostCapabilities.Select(SipyPackagedAgentOwner.AvailableCapabilityIdentity)) ||
                !hostCapabilities.Select(SipyPackagedAgentOwner.AvailableCapabilityIdentity).ToHashSet(StringComparer.Ordinal)
                    .SetEquals(preparation.AvailableCapabilities.Select(SipyPackagedAgentOwner.AvailableCapabilityIdentity)))
            { throw new InvalidOperationException("Release-set host capabilities differ from the live host registry."); }
            var installed = preparation.CurrentAgent.InstalledPackages;
            // Exactly one installed package per captured instance, with ids distinct ignoring
            // case.
            if (installed.Count != captured.Count || installed.Select(item => item.ConnectorInstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != installed.Count)
            { throw new InvalidOperationException("The upgrade inventory must include every configured SIPY instance, including disabled instances."); }
            foreach (var instance in captured)
            {
                var package = installed.SingleOrDefault(item => item.ConnectorInstanceId.Equals(Id(instance.Connector), StringComparison.OrdinalIgnoreCase));
                // Each captured instance must match its package on enabled state and on the exact
                // configuration dictionary.
                if (package is null || package.IsEnabled != instance.Connector.IsActive || !ConfigurationsEqual(package.Configuration, instance.Configuration))
                { throw new InvalidOperationException("The upgrade inventory differs from the host-captured SIPY configuration."); }
            }
            // Fresh captures replace the bootstrap instances, so the candidate plugin reads the
            // current configuration.
            _bootstrapInstances = captured.Select(item => item with { Connector = Redact(item.Connector) }).ToArray().AsReadOnly();
            Volatile.Write(ref _dependentDeferralReported, 0);
            lock (_upgradeGate)
            {
                _upgradeConfiguration = new FrozenUpgradeConfiguration(cloudFingerprint);
            }
            // Wakes PrepareConfigurationAsync callers so they switch to the upgrade projection.
            SignalConfigurationChanged();
            return new UpgradeConfigurationLease(this, releaseSet.Root.ToVersion);
        }
        catch
        {
            _locationExecutionLease?.Dispose();
            _locationExecutionLease = null;
            _upgradeLocations = Array.Empty<ConnectorDto>();
            ReleaseConfigurationGate();
            throw;
        }
    }

    /// <summary>
    /// Counts must match. Key lookup uses the right dictionary's own comparer, and values are
    /// compared ordinally.
    /// </summary>
    private static bool ConfigurationsEqual(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right) =>
        left.Count == right.Count &&
        left.All(pair => right.TryGetValue(pair.Key, out var value) && string.Equals(pair.Value, value, StringComparison.Ordinal));

    /// <summary>
    /// ReleaseConfiguration only drops bootstrap credentials. Commit records the candidate version
    /// and then disposes. Dispose runs the release at most once.
    /// </summary>
    private sealed class UpgradeConfigurationLease : IConnectorReleaseSetExecutionLease
    {
        private SipyPackagedAgentOwner? _owner;
        private int _disposed;
        public UpgradeConfigurationLease(SipyPackagedAgentOwner owner, string candidateVersion) { _owner = owner; _candidateVersion = candidateVersion; }
        private readonly string _candidateVersion;
        public void ReleaseConfiguration() { _owner!.ClearBootstrapConfiguration(); }
        public void Commit() { _owner!.PackageVersion = _candidateVersion; Dispose(); }
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; } _owner!.ReleaseUpgradeConfiguration(); }
    }

    /// <summary>
    /// If the freeze saw any deferred change, the upgrade Location ids stay frozen for every later
    /// projection and admission closes. The finally block always ends the upgrade state and
    /// releases the gate.
    /// </summary>
    private void ReleaseUpgradeConfiguration()
    {
        ClearBootstrapConfiguration();
        lock (_upgradeGate)
        {
            try
            {
                if (_upgradeConfiguration?.HasDeferredChanges is true)
                {
                    _restartLocationIds = _upgradeLocations.Select(item => item.Id).ToArray();
                    if (!_changeReported)
                    {
                        // A successful upgrade must not silently start an unexpanded built-in credential snapshot.
                        CloseFreshAdmission();
                        _logger.Error("Packaged SIPY configuration changed during upgrade; fresh admission is closed. Restart the agent to apply the latest family/dependent configuration; already owned work retains its original credential snapshot");
                    }
                }
            }
            finally
            {
                _upgradeConfiguration = null;
                _locationExecutionLease?.Dispose();
                _locationExecutionLease = null;
                _upgradeLocations = Array.Empty<ConnectorDto>();
                ReleaseConfigurationGate();
            }
        }
    }

    /// <summary>
    /// Names are compared after trimming and ignoring case, so "Main" and " main " collide.
    /// </summary>
    internal static void ValidateFamilyIdentities(IReadOnlyList<ConnectorDto> configured)
    {
        if (configured.Select(item => item.Id).Distinct().Count() != configured.Count) { throw new InvalidOperationException("Packaged SIPY configuration has duplicate stable instance IDs."); }
        if (configured.Any(item => string.IsNullOrWhiteSpace(item.Name))) { throw new InvalidOperationException("Packaged SIPY configuration requires non-empty provider names."); }
        if (configured.Select(item => item.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != configured.Count)
        { throw new InvalidOperationException("Packaged SIPY configuration has ambiguous provider names."); }
    }

    /// <summary>
    /// Hashes SIPY entries, plus Location entries when a rebind adapter exists. Sorting by id and
    /// by variable key means cloud list order does not change the hash. Location pending commands
    /// are left out, so a restart request alone is not a change.
    /// </summary>
    private string CloudFamilyFingerprint(AgentDto desired) =>
        HashSnapshot(
            desired.Connectors
                .Where(item => IsSipy(item) || (_locationRebind is not null && BuiltInLocationSipyRebind.IsLocation(item)))
                .OrderBy(item => item.Id)
                .Select(item => new
                {
                    item.Id,
                    item.Name,
                    item.Type,
                    item.IsActive,
                    item.Token,
                    item.TenantId,
                    PendingCommand = BuiltInLocationSipyRebind.IsLocation(item) ? null : item.PendingCommand,
                    Variables = item.Variables.OrderBy(variable => variable.AttributeKey, StringComparer.Ordinal)
                        .Select(variable => new
                        {
                            variable.AttributeKey,
                            variable.Value,
                            variable.DefaultValue,
                            variable.Visibility,
                            variable.TypeName,
                            variable.Scope,
                            variable.IsSensitive
                        })
                })
        );

    /// <summary>
    /// During an upgrade, rebinds through the held lease and returns null, because the upgrade owns
    /// that lease. Otherwise it acquires a lease for the bootstrap Locations and returns it for the
    /// caller to dispose. It returns null when there are none.
    /// </summary>
    internal async ValueTask<IDisposable?> PrepareHostConsumersAsync(IReadOnlyList<IConnectorRuntimeGeneration> generations, CancellationToken token)
    {
        var configured = (_instances ?? Array.Empty<FrozenInstance>()).Select(item => item.Connector).ToArray();
        IReadOnlyList<LocationSipyProviderGeneration> providers = BuiltInLocationSipyRebind.Providers(generations, configured);
        var lifecycleLease = _locationExecutionLease;
        if (lifecycleLease is not null) { lifecycleLease.Rebind(providers); return null; }
        if (_bootstrapLocations.Count == 0) { return null; }
        if (_locationRebind is null) { throw new NotSupportedException("Built-in Location requires the host SIPY rebind adapter."); }
        var lease = await _locationRebind.AcquireAsync(_bootstrapLocations, configured, token).ConfigureAwait(false);
        // If rebinding throws, the new lease is disposed before rethrowing, so no half-bound lease
        // escapes.
        try { lease.Rebind(providers); return lease; }
        catch { lease.Dispose(); throw; }
    }

    /// <summary>
    /// Both lists must have the same count, and each stored id must match exactly one capture with
    /// an equal fingerprint. SingleOrDefault throws when a captured id repeats.
    /// </summary>
    private bool SameFamily(IReadOnlyList<FrozenInstance> left, IReadOnlyList<SipyAgentInstance> right) =>
        left.Count == right.Count && left.All(item =>
        {
            var matching = right.SingleOrDefault(other => other.Connector.Id == item.Connector.Id);
            return matching is not null && item.Fingerprint == Fingerprint(matching);
        });

    /// <summary>
    /// Covers the binding token, tenant and origin. Configuration keys are sorted ignoring case and
    /// uppercased, so keys differing only in case hash alike.
    /// </summary>
    private string Fingerprint(SipyAgentInstance item) =>
        HashSnapshot(new
        {
            item.Connector.Id,
            item.Connector.Name,
            item.Connector.IsActive,
            item.Binding.ConnectorToken,
            item.Binding.TenantId,
            Origin = item.Binding.PlatformOrigin.AbsoluteUri,
            Configuration = item.Configuration.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => new { Normalized = pair.Key.ToUpperInvariant(), pair.Value }),
            Value = item.Connector.Variables.OrderBy(variable => variable.AttributeKey, StringComparer.Ordinal).Select(variable => new { variable.AttributeKey, variable.Value })
        });

    /// <summary>
    /// Returns an HMAC-SHA256 as uppercase hex, then zeroes the serialized bytes on both the
    /// success and failure paths.
    /// </summary>
    private string HashSnapshot(object snapshot)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        try { return Convert.ToHexString(HMACSHA256.HashData(_fingerprintKey, bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Works on a clone: the token is emptied, and sensitive variables lose both value and default.
    /// </summary>
    private static ConnectorDto Redact(ConnectorDto source)
    {
        var clone = Clone(source);
        clone.Token = "";
        foreach (var variable in clone.Variables.Where(variable => variable.IsSensitive)) { variable.Value = null; variable.DefaultValue = null; }
        return clone;
    }

    internal static string Id(ConnectorDto connector) => connector.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws unless bootstrap was released cleanly, nothing failed or changed, and desired hashes
    /// to the last applied fingerprint.
    /// </summary>
    internal void ValidateLabConfiguration(AgentDto desired)
    {
        if (_labBootstrapRestartRequired || _applicationFailed || _changeReported || !_bootstrapReleased ||
            _appliedFamilyFingerprint is null || _appliedFamilyFingerprint != CloudFamilyFingerprint(desired))
        { throw new InvalidOperationException("Packaged configuration is stale or requires restart."); }
    }

    /// <summary>
    /// The flags are set before the store write, so even a failed write leaves this process blocked
    /// until restart.
    /// </summary>
    internal async Task InitializeLabSelectionAsync(ConnectorSelectedPackage selection, CancellationToken token)
    {
        if (_ownsSipy || _labBootstrapRestartRequired)
        {
            throw new InvalidOperationException("A packaged SIPY selection already exists or requires recovery.");
        }
        _labBootstrapRestartRequired = true;
        _ownsSipy = true;
        _changeReported = true;
        try
        {
            await _store.InitializeFamilyAsync("sollevia.connector.sipy", selection, token).ConfigureAwait(false);
            PackageVersion = selection.Version;
            _labBootstrapSelectionCommitted = true;
            _logger.Warning("Initial packaged SIPY selection committed. An agent restart is required before configuration polls can resume; built-in fallback remains blocked.");
        }
        catch (Exception exception)
        {
            _logger.Error("Initial packaged SIPY selection did not complete. An agent restart is required to recover the durable selection; built-in fallback remains blocked. Exception type={ExceptionType}", exception.GetType().FullName);
            throw;
        }
    }

    internal static bool IsSipy(ConnectorDto connector) => string.Equals(connector.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deep copy: option lists and array column lists are rebuilt, while visibility and option sets
    /// are copied through a JSON round trip.
    /// </summary>
    internal static ConnectorDto Clone(ConnectorDto source) => new()
    {
        Id = source.Id,
        Token = source.Token,
        TenantId = source.TenantId,
        TenantName = source.TenantName,
        Name = source.Name,
        Type = source.Type,
        LogLevel = source.LogLevel,
        CronExpression = source.CronExpression,
        Version = source.Version,
        IsActive = source.IsActive,
        PendingCommand = source.PendingCommand,
        Variables = source.Variables.Select(variable => new ConnectorVariable
        {
            Id = variable.Id,
            ConnectorId = variable.ConnectorId,
            Caption = variable.Caption,
            AttributeKey = variable.AttributeKey,
            Value = variable.Value,
            DefaultValue = variable.DefaultValue,
            Visibility = variable.Visibility is null ? null : JsonSerializer.Deserialize<ConnectorVariableVisibility>(JsonSerializer.Serialize(variable.Visibility)),
            TypeName = variable.TypeName,
            Options = variable.Options?.Select(option => new ObmeNo.Models.Realtime.SelectOption
            {
                Value = option.Value,
                Label = option.Label,
                Description = option.Description
            }).ToList(),
            OptionSets = variable.OptionSets is null ? null : JsonSerializer.Deserialize<List<ConnectorVariableOptionSet>>(JsonSerializer.Serialize(variable.OptionSets)),
            ArrayColumnOptions = variable.ArrayColumnOptions?.ToDictionary(pair => pair.Key, pair => pair.Value.ToList()),
            IsSensitive = variable.IsSensitive,
            Scope = variable.Scope,
            LastModifiedAt = variable.LastModifiedAt
        }).ToList()
    };
    /// <summary>
    /// Validates all three parts, then joins the uppercased name, the version as given and the
    /// uppercased provider with U+001F. Example: name x, version 1.2.0 and provider y give "X",
    /// "1.2.0" and "Y" joined by that separator.
    /// </summary>
    internal static string AvailableCapabilityIdentity(AvailableConnectorCapability item) =>
        item is not null && SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetSyntax.IsPackageId(item.Name) &&
            SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetSyntax.IsPackageId(item.ProviderPackageId) &&
            SolleVia.DataAgent.UpgradeGraph.ConnectorSemanticVersion.TryParse(item.Version, out _)
                ? $"{item.Name.ToUpperInvariant()}\u001F{item.Version}\u001F{item.ProviderPackageId.ToUpperInvariant()}"
                : throw new InvalidOperationException("Release-set host capability identity/version is invalid.");

    /// <summary>
    /// Disposing once drops the bootstrap configuration and releases the configuration gate held
    /// since AcquireBootstrapConfigurationAsync.
    /// </summary>
    private sealed class ConfigurationLease : IDisposable
    {
        private SipyPackagedAgentOwner? _owner;
        private int _disposed;
        public ConfigurationLease(SipyPackagedAgentOwner owner) => _owner = owner;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
            _owner!.ClearBootstrapConfiguration();
            _owner.ReleaseConfigurationGate();
        }
    }

    /// <summary>
    /// Releases the application gate at most once, however many times it is disposed.
    /// </summary>
    private sealed class ApplicationLease : IDisposable
    {
        private SemaphoreSlim? _gate;
        private int _disposed;

        public ApplicationLease(SemaphoreSlim gate) => _gate = gate;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _gate!.Release();
            }
        }
    }
}
