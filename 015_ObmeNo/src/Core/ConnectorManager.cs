/*
 * Keeps the agent's running connectors in step with each agent configuration the host receives.
 * UpdateConnectors may let a packaged SIPY owner rewrite that configuration, reconciles i3
 * endpoints, stores the result as the applied configuration, ensures the system Quartz jobs, and
 * then has ConfigureConnectorsCore create, update, restart or remove each connector. Service
 * connectors live in _serviceConnectors keyed by name, with their DI scopes in _connectorScopes;
 * scheduled connectors become Quartz jobs. A one-minute timer started by Initialize recreates
 * missing service connectors, runs Location recovery and queues forced-sync retries through the
 * info channel. Heartbeats, health and live media activity are derived from the applied
 * configuration plus the start and stop tracking tables.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using SolleVia.DataAgent.UpdaterPipe;
using ObmeNo.Configuration;
using ObmeNo.Connectors;
using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using ObmeNo.Connectors.Location;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.PELVIREL;
using ObmeNo.Core.AgentUpdater;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Core.Connections;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Logging;
using ObmeNo.Core.Monitoring;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Core;

/// <summary>
/// One registry serves both ICadWriteConnectorDirectory and IUpdaterConnectorStateSource, so CAD
/// write lookups and updater heartbeats read the same connector instances and the same applied
/// configuration.
/// </summary>
public class ConnectorManager : ICadWriteConnectorDirectory, IUpdaterConnectorStateSource
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DataAgentConfiguration _dataAgentConfiguration;
    private readonly MonitoringConfiguration _monitoringConfiguration;
    private readonly StartupArgs _startupArgs;
    private readonly AgentNameEnricher _agentNameEnricher;
    private readonly IScheduler _scheduler;
    private readonly System.Threading.Channels.Channel<InfoRequest> _infoChannel;
    private readonly ILogger _logger;
    /// <summary>
    /// Live service connectors keyed by connector Name with ordinal comparison. One instance can be
    /// moved to a new key by MoveServiceConnectorRegistration. Lookup helpers and the move take a
    /// lock on this dictionary object, so those readers never see a move half done.
    /// </summary>
    private readonly ConcurrentDictionary<string, IConnector> _serviceConnectors = new();
    /// <summary>
    /// DI scope created for each service connector, under the same name key as _serviceConnectors.
    /// It is disposed when the connector is removed or when StopAllConnectors runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, IServiceScope> _connectorScopes = new();
    /// <summary>
    /// Used as a concurrent set of connector names whose variable-change restart is in progress.
    /// The byte value is ignored. TryAdd both tests for and claims the restart slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _connectorsRestarting = new();
    /// <summary>
    /// Guards _configurationRetryAttempts and _nextConfigurationRetryAt so that the timer path and
    /// the clearing path cannot interleave their backoff updates.
    /// </summary>
    private readonly object _configurationRetryGate = new();
    /// <summary>
    /// Completed by the first UpdateConnectors call that gets past i3 reconciliation. It runs
    /// continuations asynchronously, so waiters do not resume inline inside the thread that is
    /// applying the configuration.
    /// </summary>
    private readonly TaskCompletionSource _configurationReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by Initialize. Until then it is the default token, which never cancels.
    /// </summary>
    private CancellationToken _cancellationToken;
    private bool _initialized;
    private Timer? _connectorHealthMonitor;
    /// <summary>
    /// The configuration actually applied, after Location preservation, owner preparation and SIPY
    /// fallback. It is not the raw desired one. An update with no connectors replaces it only when
    /// nothing has been stored yet.
    /// </summary>
    private AgentDto? _lastAgentConfiguration;
    /// <summary>
    /// True while an update that has connectors is being applied. Heartbeats return null and the
    /// health timer skips its work while it is set.
    /// </summary>
    private volatile bool _reconfiguring;
    /// <summary>
    /// Always replaced as a whole immutable value, so readers see either the old or the new status
    /// and never a mix. The initial value means no recovery needed, no error and no affected
    /// connectors.
    /// </summary>
    private volatile I3EndpointReconciliationStatus _i3EndpointStatus =
        new(false, null, Array.Empty<int>());
    /// <summary>
    /// Synthetic not-running heartbeats for SIPY_AUDIO connectors rejected by the last failed i3
    /// reconciliation. They override live rows in heartbeats and health.
    /// </summary>
    private volatile ConnectorHeartbeat[] _i3RejectedConnectorStates = Array.Empty<ConnectorHeartbeat>();
    /// <summary>
    /// Both the first delay and the period of the health timer: 60000 ms, or one minute.
    /// </summary>
    private const int ConnectorHealthCheckIntervalMs = 60000;
    /// <summary>
    /// Only ever set to true in this class. After any SIPY or Location entry has been active or
    /// carried a command, CanInitializeLabSipy stays false.
    /// </summary>
    private volatile bool _labFamilyWasActivated;
    /// <summary>
    /// 0 or 1, claimed with Interlocked.CompareExchange so that at most one
    /// RecoverLocationLifecycleAsync pass runs at a time.
    /// </summary>
    private int _locationRecoveryRunning;
    /// <summary>
    /// Set to 1 by StopAllConnectors and not reset in this class. It halts the timer work, retries
    /// and Location recovery for good.
    /// </summary>
    private int _stoppingConnectors;
    /// <summary>
    /// Count of forced-sync retries queued since the last clean application. It drives the backoff
    /// in QueueConfigurationRetryIfDue.
    /// </summary>
    private int _configurationRetryAttempts;
    /// <summary>
    /// 0 or 1. Set whenever an application fails or stays partial; cleared only by
    /// ClearConfigurationRetry.
    /// </summary>
    private int _configurationRetryRequired;
    /// <summary>
    /// Earliest time of the next forced sync. The default value lies in the past, so the first
    /// retry is due at once.
    /// </summary>
    private DateTimeOffset _nextConfigurationRetryAt;

    // Agent configuration can still stop the built-in Location owner without
    // selecting its replacement. Preserve the latest fully-applied Location
    // desired state until the package capability later becomes usable.
    private int _locationConfigurationDeferred;

    /// <summary>
    /// Builds the configuration reported to the packaged owner. SIPY entries come from the raw
    /// desired agent and all others from what was actually applied. For example, desired has SIPY
    /// A' and Location L', while applied has the old SIPY A from i3 fallback and the preserved L;
    /// the owner is told A' plus L, so it sees the SIPY state it was asked for.
    /// </summary>
    private static AgentDto AppliedConfigurationForOwner(AgentDto desired, AgentDto applied)
    {
        return new AgentDto
        {
            Name = desired.Name,
            Version = desired.Version,
            ProductVersion = desired.ProductVersion,
            Connectors = desired.Connectors
                .Where(SipyPackagedAgentOwner.IsSipy)
                .Concat(applied.Connectors.Where(item => !SipyPackagedAgentOwner.IsSipy(item)))
                .ToList()
        };
    }

    /// <summary>
    /// Applies only when the owner owns SIPY, Location configuration is blocked by retirement, and
    /// a previous configuration exists; otherwise desired is returned unchanged and preserved stays
    /// false. When it applies, preserved is true even if nothing differs, and the previous Location
    /// entries replace the requested ones.
    /// </summary>
    private AgentDto PreserveLocationConfigurationDuringRetirement(AgentDto desired, out bool preserved)
    {
        preserved = false;
        if (_packagedSipyOwner?.OwnsSipy != true
            || !_packagedSipyOwner.LocationConfigurationBlockedByRetirement
            || _lastAgentConfiguration is null)
        {
            return desired;
        }

        preserved = true;
        var previous = _lastAgentConfiguration.Connectors
            .Where(BuiltInLocationSipyRebind.IsLocation).ToArray();
        var requested = desired.Connectors
            .Where(BuiltInLocationSipyRebind.IsLocation).ToArray();
        // Marks Location as deferred when the requested Location set differs from the previous
        // one: a different count, a previous Id with no requested match, or a changed Name, Type,
        // IsActive, Token, TenantId or variable. For example, previous [L1] and requested [L1 with
        // a new Token] sets the flag.
        if (previous.Length != requested.Length || previous.Any(old =>
        {
            var requestedConnector = requested.SingleOrDefault(item => item.Id == old.Id);
            return requestedConnector is null
                || old.Name != requestedConnector.Name
                || old.Type != requestedConnector.Type
                || old.IsActive != requestedConnector.IsActive
                || old.Token != requestedConnector.Token
                || old.TenantId != requestedConnector.TenantId
                || HasVariableChanges(old, requestedConnector);
        }))
        {
            // The flag remains set until an update that preserves nothing succeeds. Meanwhile
            // QueueConfigurationRetryIfDue keeps forcing syncs once the owner reports
            // CanApplyLocationLifecycle.
            Volatile.Write(ref _locationConfigurationDeferred, 1);
        }

        // Retained Ids are all previous Location Ids. Any desired entry sharing one of these Ids
        // is dropped, even if it is no longer a Location entry, so one Id never appears twice.
        var retained = previous.Select(item => item.Id).ToHashSet();
        return new AgentDto
        {
            Name = desired.Name,
            Version = desired.Version,
            ProductVersion = desired.ProductVersion,
            Connectors = desired.Connectors
                .Where(item => !BuiltInLocationSipyRebind.IsLocation(item) && !retained.Contains(item.Id))
                .Concat(previous.Select(item =>
                {
                    // The clone keeps the old configuration but takes this round's PendingCommand
                    // and LogLevel, so restart commands and log level changes still flow. If the
                    // Id is no longer requested, PendingCommand becomes null and the old LogLevel
                    // stays.
                    var clone = SipyPackagedAgentOwner.Clone(item);
                    var requestedConnector = desired.Connectors.SingleOrDefault(connector => connector.Id == item.Id);
                    clone.PendingCommand = requestedConnector?.PendingCommand;
                    clone.LogLevel = requestedConnector?.LogLevel ?? clone.LogLevel;
                    return clone;
                })).ToList()
        };
    }

    /// <summary>
    /// Runs on each health timer tick. It acts only for a packaged SIPY owner, outside
    /// reconfiguration and shutdown, and when either a retry is required or a deferred Location
    /// change can now be applied. It then writes one forced-sync InfoRequest once the backoff time
    /// has passed.
    /// </summary>
    internal void QueueConfigurationRetryIfDue()
    {
        if (_packagedSipyOwner?.OwnsSipy != true
            || _reconfiguring
            || Volatile.Read(ref _stoppingConnectors) != 0
            || (Volatile.Read(ref _configurationRetryRequired) == 0
                && (Volatile.Read(ref _locationConfigurationDeferred) == 0
                    || !_packagedSipyOwner.CanApplyLocationLifecycle)))
        {
            return;
        }

        lock (_configurationRetryGate)
        {
            var now = (_timeProvider ?? TimeProvider.System).GetUtcNow();
            // A failed TryWrite counts no attempt and does not move the retry time, so the next
            // tick tries again.
            if (now < _nextConfigurationRetryAt || !_infoChannel.Writer.TryWrite(new InfoRequest { ForceSync = true }))
            {
                return;
            }

            // Saturating increment: the counter stops at int.MaxValue instead of wrapping to a
            // negative value.
            _configurationRetryAttempts = Math.Min(_configurationRetryAttempts, int.MaxValue - 1) + 1;
            // Backoff in minutes is 2 to the power (attempt - 1), with the exponent capped at 4
            // and the result capped at 15. Attempts 1, 2, 3, 4 and 5 give 1, 2, 4, 8 and 15
            // minutes (16 capped), and every later attempt waits 15.
            var delay = TimeSpan.FromMinutes(Math.Min(1 << Math.Min(_configurationRetryAttempts - 1, 4), 15));
            _nextConfigurationRetryAt = now + delay;
            // From the fifth consecutive attempt on, the log is raised to Error so that a
            // configuration stuck unapplied stands out.
            if (_configurationRetryAttempts >= 5)
            {
                _logger.Error(
                    "Host configuration remains unapplied; forced sync attempt={Attempt}, next retry={NextRetryAt}. Check i3 endpoint status and configuration application logs",
                    _configurationRetryAttempts,
                    _nextConfigurationRetryAt);
            }
            else
            {
                _logger.Warning(
                    "Retrying host configuration application; forced sync attempt={Attempt}, next retry={NextRetryAt}",
                    _configurationRetryAttempts, _nextConfigurationRetryAt);
            }
        }
    }
    private readonly CloudLogLevelRouter _cloudLogLevelRouter;
    private readonly RollingMemorySink? _rollingMemorySink;
    private readonly Capabilities.I3EndpointRegistry? _i3EndpointRegistry;
    private readonly IPackagedSipyAgentOwner? _packagedSipyOwner;
    /// <summary>
    /// When null, time is read from TimeProvider.System. Tests can inject a clock for backoff and
    /// timestamps.
    /// </summary>
    private readonly TimeProvider? _timeProvider;

    /// <summary>
    /// Only stores the dependencies. Without an i3 registry, reconciliation is a no-op. Without a
    /// packaged owner, every owner branch is skipped and SIPY connectors are managed locally.
    /// </summary>
    public ConnectorManager(
        IServiceScopeFactory scopeFactory,
        DataAgentConfiguration dataAgentConfiguration,
        MonitoringConfiguration monitoringConfiguration,
        StartupArgs startupArgs,
        AgentNameEnricher agentNameEnricher,
        IScheduler scheduler,
        System.Threading.Channels.Channel<InfoRequest> infoChannel,
        CloudLogLevelRouter cloudLogLevelRouter,
        RollingMemorySink? rollingMemorySink = null,
        I3EndpointRegistry? i3EndpointRegistry = null,
        IPackagedSipyAgentOwner? packagedSipyOwner = null,
        TimeProvider? timeProvider = null)
    {
        _scopeFactory = scopeFactory;
        _dataAgentConfiguration = dataAgentConfiguration;
        _monitoringConfiguration = monitoringConfiguration;
        _startupArgs = startupArgs;
        _agentNameEnricher = agentNameEnricher;
        _scheduler = scheduler;
        _infoChannel = infoChannel;
        _cloudLogLevelRouter = cloudLogLevelRouter;
        _rollingMemorySink = rollingMemorySink;
        _i3EndpointRegistry = i3EndpointRegistry;
        _packagedSipyOwner = packagedSipyOwner;
        _timeProvider = timeProvider;
        _logger = Log.ForContext<ConnectorManager>();
    }

    /// <summary>
    /// Builds the manager with a fresh CloudLogLevelRouter and no memory sink, i3 registry,
    /// packaged owner or custom clock.
    /// </summary>
    public ConnectorManager(
        IServiceScopeFactory scopeFactory,
        DataAgentConfiguration dataAgentConfiguration,
        MonitoringConfiguration monitoringConfiguration,
        StartupArgs startupArgs,
        AgentNameEnricher agentNameEnricher,
        IScheduler scheduler,
        System.Threading.Channels.Channel<InfoRequest> infoChannel) : this(
            scopeFactory,
            dataAgentConfiguration,
            monitoringConfiguration,
            startupArgs,
            agentNameEnricher,
            scheduler,
            infoChannel,
            new CloudLogLevelRouter())
    {
    }

    public bool IsReconfiguring => _reconfiguring;
    internal string? LastI3ReconciliationError => _i3EndpointStatus.Error;

    /// <summary>Returns the current immutable i3 endpoint reconciliation status.</summary>
    public I3EndpointReconciliationStatus GetI3EndpointStatus() => _i3EndpointStatus;

    /// <summary>Notifies host-owned i3 auxiliary services when service connector lifecycle changes.</summary>
    internal event Action? ServiceConnectorsChanged;

    /// <summary>
    /// The token is replaced on every call, but the health timer is created only once. Its first
    /// tick comes one minute after the first call.
    /// </summary>
    public void Initialize(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        if (!_initialized)
        {
            // Start connector health monitoring every minute
            _connectorHealthMonitor = new Timer(
                CheckMissingConnectors,
                null,
                ConnectorHealthCheckIntervalMs,
                ConnectorHealthCheckIntervalMs);

            _logger.Information("Service connector monitoring started");
            _initialized = true;
        }
    }

    /// <summary>
    /// Returns the applied configuration described on _lastAgentConfiguration, or null before the
    /// first update.
    /// </summary>
    public AgentDto? GetCurrentConfiguration()
    {
        return _lastAgentConfiguration;
    }

    /// <summary>
    /// Lab SIPY may start only if the SIPY/Location family was never activated, no retry is
    /// pending, i3 reconciliation has no error, and shutdown has not begun.
    /// </summary>
    internal bool CanInitializeLabSipy =>
        !_labFamilyWasActivated
        && Volatile.Read(ref _configurationRetryRequired) == 0
        && _i3EndpointStatus.Error is null
        && Volatile.Read(ref _stoppingConnectors) == 0;

    /// <summary>
    /// Completes after the first update passes i3 reconciliation, even if connector application
    /// later fails. The token cancels only this wait.
    /// </summary>
    public Task WaitForConfigurationAsync(CancellationToken cancellationToken) =>
        _configurationReady.Task.WaitAsync(cancellationToken);

    public async Task UpdateConnectors(AgentDto agent)
    {
        // Sets the monotonic Lab flag when any SIPY or Location entry is active or carries a
        // pending command, before any step that can fail.
        if (agent.Connectors.Any(item =>
            (SipyPackagedAgentOwner.IsSipy(item)
                || BuiltInLocationSipyRebind.IsLocation(item))
            && (item.IsActive || !string.IsNullOrEmpty(item.PendingCommand))))
        {
            // The owner retains this monotonic flag so temporary version or
            // bootstrap failures cannot re-enable the bundled Lab engine.
            _labFamilyWasActivated = true;
        }

        // An update with an empty connector list is handled as a heartbeat-only update. No
        // reconfiguring flag, owner lease, i3 work or connector changes take place.
        var hasConnectors = agent.Connectors.Count > 0;
        // An empty update during a pending retry proves nothing about the failed configuration. It
        // must not clear the retry, so it is routed to the retry branch at the end.
        var ignoredWhileRetrying = !hasConnectors
            && Volatile.Read(ref _configurationRetryRequired) != 0;
        var appliedAgent = agent;
        var locationConfigurationPreserved = false;
        IDisposable? application = null;

        if (hasConnectors)
        {
            // Set before the owner lease is awaited, so heartbeats return null for the whole
            // application rather than reporting a half-applied state.
            _reconfiguring = true;
        }

        try
        {
            if (hasConnectors && _packagedSipyOwner is not null)
            {
                // Owner lease held until the finally block disposes it.
                // RecoverLocationLifecycleAsync acquires the same lease through the same call.
                application = await _packagedSipyOwner.AcquireConfigurationApplicationAsync(_cancellationToken);
            }

            if (hasConnectors)
            {
                // Location entries are frozen first, so the owner's PrepareConfigurationAsync
                // below sees the preserved Location set.
                appliedAgent = PreserveLocationConfigurationDuringRetirement(
                    agent,
                    out locationConfigurationPreserved);
            }

            if (hasConnectors && _packagedSipyOwner is not null)
            {
                // The owner may return a rewritten configuration. Every later step, including i3
                // reconciliation, uses its result.
                appliedAgent = await _packagedSipyOwner.PrepareConfigurationAsync(
                    appliedAgent,
                    _cancellationToken);
            }

            if (hasConnectors)
            {
                // Configurations of the SIPY connectors running now, captured before
                // reconciliation. They are the fallback when reconciliation fails and the rollback
                // set for rejected states.
                var previousSipy = _serviceConnectors.Values
                    .OfType<SipyServiceConnector>()
                    .Select(connector => connector.Configuration)
                    .OfType<ConnectorDto>()
                    .ToArray();
                // While an earlier rollback left RecoveryRequired set, reconciliation is not
                // attempted. The stored error remains, so the SIPY fallback below keeps applying.
                if (!_i3EndpointStatus.RecoveryRequired)
                {
                    try
                    {
                        await ReconcileI3EndpointsAsync(appliedAgent.Connectors);
                        _i3EndpointStatus = new I3EndpointReconciliationStatus(false, null, Array.Empty<int>());
                        _i3RejectedConnectorStates = Array.Empty<ConnectorHeartbeat>();
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException
                        && _cancellationToken.IsCancellationRequested))
                    {
                        var recoveryRequired = ex is I3EndpointHandoffRollbackException;
                        // A rollback failure names exactly the connectors it touched. Any other
                        // failure marks every SIPY_AUDIO entry in the raw agent as affected.
                        var affectedConnectorIds = recoveryRequired
                            ? ((I3EndpointHandoffRollbackException)ex).AffectedConnectorIds
                            : agent.Connectors
                                .Where(connector => string.Equals(connector.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase))
                                .Select(connector => connector.Id).ToArray();
                        // Only the two i3 exception types pass their message through. Others are
                        // reduced to their type name, for example "i3 endpoint reconciliation
                        // failed (IOException)."
                        var error = ex is I3EndpointConfigurationException
                            || ex is I3EndpointHandoffRollbackException
                                ? ex.Message
                                : $"i3 endpoint reconciliation failed ({ex.GetType().Name}).";
                        _i3EndpointStatus = new I3EndpointReconciliationStatus(
                            recoveryRequired,
                            error,
                            affectedConnectorIds);
                        _logger.Error(
                            "{I3EndpointError} Unrelated connector changes will continue; the SIPY configuration update is deferred. Recovery required: {RecoveryRequired}",
                            error,
                            recoveryRequired);
                    }
                }

                if (_i3EndpointStatus.Error is not null)
                {
                    // Desired SIPY_AUDIO entries, plus the previous SIPY configurations when
                    // recovery is required, deduplicated by Id with the desired entry kept.
                    // Without recovery, connectors already running are not rejected. Example: A
                    // (Id 1) runs and desired holds A' (Id 1) and B (Id 2); a plain error rejects
                    // only B, while recovery rejects A' and B.
                    var rejectedConnectors = agent.Connectors
                        .Where(connector => string.Equals(
                            connector.Type,
                            "SIPY_AUDIO",
                            StringComparison.OrdinalIgnoreCase))
                        .Concat(_i3EndpointStatus.RecoveryRequired ? previousSipy : Array.Empty<ConnectorDto>())
                        .GroupBy(connector => connector.Id)
                        .Select(group => group.First())
                        .Where(connector => _i3EndpointStatus.RecoveryRequired
                            || previousSipy.All(previous => previous.Id != connector.Id))
                        .ToArray();
                    // Reported with Running false and the version the heartbeat would show, so the
                    // updater sees these connectors as not running instead of missing.
                    _i3RejectedConnectorStates = rejectedConnectors
                        .Select(connector => new ConnectorHeartbeat
                        {
                            Id = connector.Id,
                            Active = connector.IsActive,
                            Running = false,
                            Version = GetReportedConnectorVersion(connector)
                        })
                        .ToArray();
                    // Keeps every non-SIPY_AUDIO change but swaps the SIPY_AUDIO entries for the
                    // configurations already running. Existing SIPY connectors keep their old
                    // settings, and new ones are not created.
                    appliedAgent = new AgentDto
                    {
                        Name = agent.Name,
                        Version = agent.Version,
                        ProductVersion = agent.ProductVersion,
                        Connectors = appliedAgent.Connectors
                            .Where(connector => !string.Equals(
                                connector.Type,
                                "SIPY_AUDIO",
                                StringComparison.OrdinalIgnoreCase))
                            .Concat(previousSipy)
                            .ToList()
                    };
                }
            }

            // An empty update keeps the last real configuration, so heartbeats and the health
            // timer still cover its connectors.
            if (hasConnectors || _lastAgentConfiguration is null)
            {
                _lastAgentConfiguration = appliedAgent;
            }

            if (hasConnectors)
            {
                // The CDR policy sees the same connector set that is stored and applied, including
                // the SIPY fallback.
                ApplyCdrPolicy(appliedAgent.Connectors);
            }

            // Release the synchronous startup gate only after i3 reconciliation has either
            // succeeded or explicitly deferred its SIPY dependencies to the retry cycle.
            _configurationReady.TrySetResult();

            // A blank name leaves the log enricher's current agent name in place.
            if (!string.IsNullOrWhiteSpace(agent.Name))
            {
                _agentNameEnricher.SetAgentName(agent.Name);
            }

            _logger.Information("Agent Info for {AgentName} with {ConnectorCount} connectors configured",
                agent.Name, agent.Connectors.Count);

            // Create or verify system jobs first; an agent with no connectors keeps its info
            // heartbeat too, so connectors added to it later reach it.
            await ConfigureSystemJobs();

            if (hasConnectors)
            {
                // Then process connectors
                var applicationSucceeded = await ConfigureConnectorsCore(appliedAgent, _i3EndpointStatus.Error is not null);
                if (!applicationSucceeded)
                {
                    // A partial application returns before the owner's completion and applied
                    // callbacks. The finally block still releases the lease and clears
                    // _reconfiguring.
                    RequireConfigurationRetry();
                    return;
                }
            }
            if (hasConnectors)
            {
                // Runs only for updates that have connectors, with the combined configuration
                // built by AppliedConfigurationForOwner.
                _packagedSipyOwner?.ConfigurationApplicationCompleted(AppliedConfigurationForOwner(agent, appliedAgent));
            }

            // Runs for empty updates too. It tells the owner whether i3 reconciliation ended
            // without error.
            _packagedSipyOwner?.ConfigurationApplied(_i3EndpointStatus.Error is null);

            // Counts as fully applied only with no i3 error and not an ignored empty update. The
            // Location deferral is cleared only when this round preserved nothing.
            // RecordConfigurationApplied keeps the first such time.
            if (_i3EndpointStatus.Error is null && !ignoredWhileRetrying)
            {
                ClearConfigurationRetry();
                if (!locationConfigurationPreserved)
                {
                    Volatile.Write(ref _locationConfigurationDeferred, 0);
                }

                RecordConfigurationApplied();
            }
            else
            {
                RequireConfigurationRetry();
            }
        }
        catch (Exception exception)
        {
            // Any failure requires a retry, tells the owner the exception type, and rethrows to
            // the caller.
            RequireConfigurationRetry();
            _packagedSipyOwner?.ConfigurationApplicationFailed(
                "manager configuration application",
                exception.GetType().FullName ?? exception.GetType().Name);
            throw;
        }
        finally
        {
            // The lease is released first. For updates with connectors, reconfiguration then ends
            // and a plain (non-forced) InfoRequest is queued so fresh state is reported. A full
            // channel drops that request without error.
            application?.Dispose();
            if (hasConnectors)
            {
                _reconfiguring = false;
                _infoChannel.Writer.TryWrite(new InfoRequest());
            }
        }
    }

    /// <summary>
    /// Sets only the flag. The backoff counters are left alone, so repeated failures keep growing
    /// the delay.
    /// </summary>
    private void RequireConfigurationRetry()
    {
        Volatile.Write(ref _configurationRetryRequired, 1);
    }

    /// <summary>
    /// Resets the flag and the backoff under the retry gate, so the next failure starts again from
    /// a one-minute retry due at once.
    /// </summary>
    private void ClearConfigurationRetry()
    {
        lock (_configurationRetryGate)
        {
            Volatile.Write(ref _configurationRetryRequired, 0);
            _configurationRetryAttempts = 0;
            _nextConfigurationRetryAt = default;
        }
    }

    /// <summary>
    /// Uses a short-lived scope for each call. If no SipyCallCdrPolicyFactory is registered,
    /// nothing is applied. The connectors are copied to an array before the call.
    /// </summary>
    private void ApplyCdrPolicy(IEnumerable<ConnectorDto> connectors)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var factory = scope.ServiceProvider.GetService<SipyCallCdrPolicyFactory>();
        factory?.ApplyConfiguration(connectors.ToArray());
    }

    /// <summary>
    /// A new coordinator is created for each call, so no handoff state survives between
    /// reconciliations.
    /// </summary>
    private Task ReconcileI3EndpointsAsync(IReadOnlyCollection<ConnectorDto> desiredConnectors)
    {
        return _i3EndpointRegistry is null
            ? Task.CompletedTask
            : new I3EndpointHandoffCoordinator(this, _i3EndpointRegistry)
                .ReconcileAsync(desiredConnectors);
    }

    /// <summary>
    /// Reads and changes the manager's private registry and tracking directly. It orders the stop,
    /// registry reconcile and start of SIPY connectors whose i3 listener must move.
    /// </summary>
    private sealed class I3EndpointHandoffCoordinator
    {
        private readonly ConnectorManager _manager;
        private readonly I3EndpointRegistry _registry;

        public I3EndpointHandoffCoordinator(ConnectorManager manager, I3EndpointRegistry registry)
        {
            _manager = manager;
            _registry = registry;
        }

        /// <summary>
        /// Collects handoffs in three passes: active SIPY connectors renamed or switching
        /// ownership, host-owned connectors whose endpoint changes or disappears, and legacy
        /// connectors sharing a socket with a new host-owned endpoint. With none, it only
        /// reconciles the registry. Otherwise it stops them, reconciles, starts the desired ones,
        /// re-keys renamed ones, and rolls everything back on failure.
        /// </summary>
        public async Task ReconcileAsync(IReadOnlyCollection<ConnectorDto> desiredConnectors)
        {
            // The registry matters if any desired or running SIPY connector uses host ownership,
            // or if the registry still holds endpoints to release.
            var hostRegistryRelevant = desiredConnectors.Any(_registry.UsesHostOwnership)
                || _manager._serviceConnectors.Values.OfType<SipyServiceConnector>()
                    .Any(connector => connector.Configuration is { } active && _registry.UsesHostOwnership(active))
                || _registry.Snapshot().Count > 0;
            // A rename: an active desired SIPY_AUDIO entry whose Id is registered under a
            // different key. It needs a handoff even when the registry is not involved.
            var nameConflict = desiredConnectors.Any(desired =>
                string.Equals(desired.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase)
                && desired.IsActive
                && !string.IsNullOrWhiteSpace(desired.Name)
                && _manager._serviceConnectors.Any(pair =>
                    pair.Value is SipyServiceConnector active
                    && active.Configuration?.Id == desired.Id
                    && !string.Equals(pair.Key, desired.Name, StringComparison.Ordinal)));
            if (!hostRegistryRelevant && !nameConflict)
            {
                return;
            }

            // The validated desired endpoints become the target for pass two and pass three. When
            // the registry is not relevant, the list is empty and passes two and three add
            // nothing.
            var configuration = hostRegistryRelevant
                ? _registry.ValidateConfiguration(desiredConnectors)
                : Array.Empty<I3EndpointConfiguration>();
            var handoffs = new List<(SipyServiceConnector Connector, ConnectorDto Previous, ConnectorDto? Desired, string Name)>();
            foreach (var desired in desiredConnectors.Where(connector =>
                         string.Equals(connector.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(connector.Name)
                         && connector.IsActive))
            {
                var registered = _manager._serviceConnectors.Where(pair =>
                    pair.Value is SipyServiceConnector active
                    && active.Configuration?.Id == desired.Id).ToArray();
                // One Id under two keys makes the handoff ambiguous. The exception reaches
                // UpdateConnectors as a plain error, not a rollback.
                if (registered.Length > 1)
                {
                    throw new InvalidOperationException(
                        $"SIPY connector ID {desired.Id} is registered more than once during an i3 endpoint update.");
                }
                // Rejects a desired name already held by another instance, or held at all when
                // this Id has no registration.
                if (_manager._serviceConnectors.TryGetValue(desired.Name, out var nameOwner)
                    && (registered.Length == 0 || !ReferenceEquals(nameOwner, registered[0].Value)))
                {
                    throw new InvalidOperationException(
                        $"SIPY connector name '{desired.Name}' is already registered to a different instance during an i3 endpoint update.");
                }
                // A SIPY connector not yet registered needs no handoff. ConfigureConnectorsCore
                // creates it later.
                if (registered.Length == 0 || registered[0].Value is not SipyServiceConnector connector)
                {
                    continue;
                }
                var previous = connector.Configuration;
                // An inactive previous connector holds no listener, so there is nothing to vacate.
                if (previous is null || !previous.IsActive)
                {
                    continue;
                }
                var ownershipChanged = _registry.UsesHostOwnership(previous)
                    != _registry.UsesHostOwnership(desired);
                var wasRenamed = !string.Equals(registered[0].Key, desired.Name, StringComparison.Ordinal);
                if (!ownershipChanged && !wasRenamed)
                {
                    continue;
                }
                _manager._logger.Information(
                    "SIPY connector {ConnectorName} requires an i3 listener handoff (ownership changed: {OwnershipChanged}, renamed: {Renamed})",
                    desired.Name,
                    ownershipChanged,
                    wasRenamed);
                // Name is the current registry key. It differs from Desired.Name for a rename.
                handoffs.Add((connector, previous, desired, registered[0].Key));
            }

            foreach (var (name, connector) in _manager._serviceConnectors)
            {
                // Pass two covers only active, host-owned SIPY connectors not already scheduled
                // for a handoff.
                if (connector is not SipyServiceConnector sipyConnector
                    || sipyConnector.Configuration is not { IsActive: true } previous
                    || !_registry.UsesHostOwnership(previous)
                    || handoffs.Any(handoff => ReferenceEquals(handoff.Connector, sipyConnector)))
                {
                    continue;
                }

                var previousEndpoint = _registry.ValidateConfiguration([previous]).Single();
                // Finds the same provider instance in the target list, only if it stays enabled
                // and host-owned.
                var updatedEndpoint = configuration.SingleOrDefault(endpoint =>
                    endpoint.ProviderInstanceId == previousEndpoint.ProviderInstanceId
                    && endpoint.ConnectorEnabled
                    && endpoint.HostOwned);
                // The listener is unchanged when address and path match case-insensitively and
                // port and TLS match exactly. Then the connector keeps running.
                if (updatedEndpoint is { }
                    && string.Equals(previousEndpoint.ListenAddress, updatedEndpoint.ListenAddress, StringComparison.OrdinalIgnoreCase)
                    && previousEndpoint.Port == updatedEndpoint.Port
                    && previousEndpoint.UseTls == updatedEndpoint.UseTls
                    && string.Equals(previousEndpoint.Path, updatedEndpoint.Path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Desired may be null when the connector was removed or deactivated. It is then
                // stopped but not restarted here, and later cleanup or deactivation handles it.
                var desired = desiredConnectors.SingleOrDefault(item =>
                    string.Equals(item.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase)
                    && item.Id == previous.Id
                    && item.IsActive);
                _manager._logger.Information(
                    "SIPY connector {ConnectorName} is vacating its host-owned i3 endpoint before reconciliation",
                    name);
                handoffs.Add((sipyConnector, previous, desired, name));
            }

            // Pass three runs only if the target has enabled host-owned endpoints, because only
            // those can collide with a legacy socket.
            var handoffSockets = configuration.Where(endpoint => endpoint.HostOwned && endpoint.ConnectorEnabled).ToArray();
            foreach (var (name, connector) in _manager._serviceConnectors)
            {
                if (handoffSockets.Length == 0)
                {
                    break;
                }
                if (connector is not SipyServiceConnector sipyConnector
                    || sipyConnector.Configuration is not { IsActive: true } previous
                    || _registry.UsesHostOwnership(previous)
                    || handoffs.Any(handoff => ReferenceEquals(handoff.Connector, sipyConnector)))
                {
                    continue;
                }

                // A legacy connector may have no endpoint, hence SingleOrDefault. Only a socket
                // conflict with a new host-owned endpoint forces it to vacate.
                var previousEndpoint = _registry.ValidateConfiguration([previous]).SingleOrDefault();
                if (previousEndpoint is { }
                    && handoffSockets.Any(endpoint => I3EndpointRegistry.ConflictsOnSocket(previousEndpoint, endpoint)))
                {
                    var desired = desiredConnectors.SingleOrDefault(item =>
                        string.Equals(item.Type, "SIPY_AUDIO", StringComparison.OrdinalIgnoreCase)
                        && item.Id == previous.Id
                        && item.IsActive);
                    _manager._logger.Information(
                        "SIPY connector {ConnectorName} is vacating its legacy i3 socket before host endpoint reconciliation",
                        name);
                    handoffs.Add((sipyConnector, previous, desired, name));
                }
            }

            if (handoffs.Count == 0)
            {
                if (hostRegistryRelevant)
                {
                    await _registry.ReconcileAsync(desiredConnectors, _manager._cancellationToken);
                }
                return;
            }

            // All current SIPY configurations, kept so the registry and CDR policy can be restored
            // on rollback.
            var previousConnectors = _manager._serviceConnectors.Values
                .OfType<SipyServiceConnector>()
                .Select(connector => connector.Configuration)
                .OfType<ConnectorDto>()
                .ToArray();
            var stopped = new List<(SipyServiceConnector Connector, ConnectorDto Previous)>();
            var renamed = new List<(SipyServiceConnector Connector, string PreviousName, string DesiredName)>();
            try
            {
                // Each connector is added to stopped before its stop is awaited, so one that fails
                // midway is still rolled back. All stops finish before the registry reconciles,
                // which frees the sockets first.
                foreach (var handoff in handoffs)
                {
                    stopped.Add((handoff.Connector, handoff.Previous));
                    await _manager.StopTrackedAsync(handoff.Connector);
                }
                if (hostRegistryRelevant)
                {
                    await _registry.ReconcileAsync(desiredConnectors, _manager._cancellationToken);
                }
                _manager.ApplyCdrPolicy(desiredConnectors);
                foreach (var handoff in handoffs.Where(item => item.Desired is not null))
                {
                    // Configuration is updated before start. A desired entry with an i3 endpoint
                    // must report IsI3EndpointReady after start, or the whole handoff fails.
                    handoff.Connector.UpdateConfiguration(handoff.Desired!);
                    await _manager.StartTrackedAsync(handoff.Connector);
                    if (_registry.ValidateConfiguration([handoff.Desired!]).Count > 0
                        && !handoff.Connector.IsI3EndpointReady)
                    {
                        throw new InvalidOperationException(
                            $"SIPY connector '{handoff.Desired!.Name}' did not start its selected i3 endpoint.");
                    }
                }
                // Registry keys move only after every start succeeded, so a failed start leaves
                // the names as they were.
                foreach (var handoff in handoffs.Where(item =>
                    item.Desired is not null
                    && !string.Equals(item.Name, item.Desired.Name, StringComparison.Ordinal)))
                {
                    MoveServiceConnectorRegistration(handoff.Name, handoff.Desired!.Name, handoff.Connector);
                    renamed.Add((handoff.Connector, handoff.Name, handoff.Desired.Name));
                }
                _manager.NotifyServiceConnectorsChanged();
            }
            catch (Exception handoffFailure)
            {
                // Rollback undoes renames newest first, stops and restores previous
                // configurations, reconciles the registry with CancellationToken.None so shutdown
                // cannot abort it, restores the CDR policy, and restarts only if the policy was
                // restored. Any rollback failure becomes an I3EndpointHandoffRollbackException,
                // which sets RecoveryRequired; otherwise the original failure is rethrown.
                var rollbackFailures = new List<Exception>();
                foreach (var handoff in renamed.AsEnumerable().Reverse())
                {
                    try
                    {
                        MoveServiceConnectorRegistration(handoff.DesiredName, handoff.PreviousName, handoff.Connector);
                    }
                    catch (Exception exception) { rollbackFailures.Add(exception); }
                }
                foreach (var handoff in stopped)
                {
                    // Stops again because some connectors were already started with the desired
                    // configuration. The previous configuration is restored even if this stop
                    // throws.
                    try { await _manager.StopTrackedAsync(handoff.Connector); }
                    catch (Exception exception) { rollbackFailures.Add(exception); }
                    handoff.Connector.UpdateConfiguration(handoff.Previous);
                }
                try
                {
                    if (hostRegistryRelevant)
                    {
                        await _registry.ReconcileAsync(previousConnectors, CancellationToken.None);
                    }
                }
                catch (Exception exception) { rollbackFailures.Add(exception); }
                var policyRestored = false;
                try
                {
                    // Non-SIPY desired entries with the previous SIPY entries give the policy that
                    // matched the connectors before the handoff.
                    _manager.ApplyCdrPolicy(
                        desiredConnectors.Where(item => !SipyPackagedAgentOwner.IsSipy(item))
                            .Concat(previousConnectors));
                    policyRestored = true;
                }
                catch (Exception exception) { rollbackFailures.Add(exception); }
                // Restarts are skipped entirely when the policy could not be restored, so no
                // connector runs under a mismatched policy. In that case the rollback is reported
                // as incomplete.
                foreach (var handoff in stopped.Where(_ => policyRestored))
                {
                    try
                    {
                        await _manager.StartTrackedAsync(handoff.Connector);
                        _manager.NotifyServiceConnectorsChanged();
                    }
                    catch (Exception exception) { rollbackFailures.Add(exception); }
                }
                if (rollbackFailures.Count > 0)
                {
                    var affectedConnectorIds = handoffs.Select(item => item.Previous.Id).Distinct().ToArray();
                    throw new I3EndpointHandoffRollbackException(
                        affectedConnectorIds,
                        $"i3 endpoint handoff failed ({handoffFailure.GetType().Name}) and rollback was incomplete " +
                        $"({string.Join(", ", rollbackFailures.Select(item => item.GetType().Name).Distinct())}).");
                }
                throw;
            }
        }

        /// <summary>
        /// Runs under the registry lock that the lookup helpers also take. It adds the new keys
        /// first and removes the old ones second, and each failing step undoes the earlier ones
        /// before throwing. A move from A to B goes: add B, add scope B, remove A, remove scope A.
        /// </summary>
        private void MoveServiceConnectorRegistration(
            string previousName,
            string desiredName,
            SipyServiceConnector connector)
        {
            lock (_manager._serviceConnectors)
            {
                // The old key must still map to this exact instance, and the new key must be free.
                if (!_manager._serviceConnectors.TryGetValue(previousName, out var currentOwner)
                    || !ReferenceEquals(currentOwner, connector)
                    || _manager._serviceConnectors.ContainsKey(desiredName))
                {
                    throw new InvalidOperationException(
                        $"SIPY connector '{previousName}' cannot be registered as '{desiredName}'.");
                }
                var hasScope = _manager._connectorScopes.TryGetValue(previousName, out var scope);
                if (hasScope && _manager._connectorScopes.ContainsKey(desiredName))
                {
                    throw new InvalidOperationException(
                        $"SIPY connector scope for '{desiredName}' is already registered.");
                }
                if (!_manager._serviceConnectors.TryAdd(desiredName, connector))
                {
                    throw new InvalidOperationException(
                        $"SIPY connector '{desiredName}' was registered during its i3 handoff.");
                }
                if (hasScope && !_manager._connectorScopes.TryAdd(desiredName, scope!))
                {
                    _manager._serviceConnectors.TryRemove(new KeyValuePair<string, IConnector>(desiredName, connector));
                    throw new InvalidOperationException(
                        $"SIPY connector scope for '{desiredName}' was registered during its i3 handoff.");
                }

                // Removal matches key and value, so a different instance that took the old name is
                // never removed.
                if (!_manager._serviceConnectors.TryRemove(new KeyValuePair<string, IConnector>(previousName, connector)))
                {
                    _manager._serviceConnectors.TryRemove(new KeyValuePair<string, IConnector>(desiredName, connector));
                    if (hasScope)
                    {
                        _manager._connectorScopes.TryRemove(new KeyValuePair<string, IServiceScope>(
                            desiredName,
                            scope!));
                    }
                    throw new InvalidOperationException(
                        $"SIPY connector '{previousName}' changed during its i3 handoff.");
                }
                if (hasScope && !_manager._connectorScopes.TryRemove(
                    new KeyValuePair<string, IServiceScope>(previousName, scope!)))
                {
                    // Undo order restores the old name before dropping the new one, so the
                    // connector stays registered under some key throughout.
                    _manager._serviceConnectors.TryAdd(previousName, connector);
                    _manager._serviceConnectors.TryRemove(new KeyValuePair<string, IConnector>(desiredName, connector));
                    _manager._connectorScopes.TryRemove(new KeyValuePair<string, IServiceScope>(
                        desiredName,
                        scope!));
                    throw new InvalidOperationException(
                        $"SIPY connector scope for '{previousName}' changed during its i3 handoff.");
                }
            }
        }
    }

    /// <summary>
    /// Idempotent: only when the Info job is missing are the 10-second Info job and the daily
    /// DatabaseCleanup job created. So cleanup is created only together with Info. Both ignore
    /// misfires, so missed runs are skipped rather than replayed.
    /// </summary>
    private async Task ConfigureSystemJobs()
    {
        // Configure INFO job
        var infoJobInterval = 10;
        var infoJobKey = new JobKey("Info", "Agent");
        
        if (!await _scheduler.CheckExists(infoJobKey, _cancellationToken))
        {
            _logger.Information("Creating info job with {InfoJobInterval}s interval", infoJobInterval);
            
            var infoTrigger = TriggerBuilder
                .Create()
                .WithIdentity("Info Trigger", "Agent")
                .StartNow()
                .WithSimpleSchedule(x => x
                    .WithIntervalInSeconds(infoJobInterval)
                    .RepeatForever()
                    .WithMisfireHandlingInstructionIgnoreMisfires())
                .Build();

            var infoJob = JobBuilder
                .Create<InfoJob>()
                .WithIdentity(infoJobKey)
                .Build();

            await _scheduler.ScheduleJob(infoJob, infoTrigger, _cancellationToken);

            // Configure Database Cleanup job
            var cleanupJobKey = new JobKey("DatabaseCleanup", "Agent");

            var cleanupTrigger = TriggerBuilder
                .Create()
                .WithIdentity("DatabaseCleanup Trigger", "Agent")
                .StartNow()
                .WithSimpleSchedule(x => x
                    .WithInterval(TimeSpan.FromDays(1))
                    .RepeatForever()
                    .WithMisfireHandlingInstructionIgnoreMisfires())
                .StartNow()
                .Build();

            var cleanupJob = JobBuilder
                .Create<DatabaseCleanupJob>()
                .WithIdentity(cleanupJobKey)
                .Build();

            await _scheduler.ScheduleJob(cleanupJob, cleanupTrigger, _cancellationToken);
        }
    }

    /// <summary>
    /// Same as ConfigureConnectorsCore with SIPY updates allowed, without its success result.
    /// </summary>
    private Task ConfigureConnectors(AgentDto agent)
    {
        return ConfigureConnectorsCore(agent, false);
    }

    /// <summary>
    /// Walks the configuration in order and collects the names to keep. At the end,
    /// CleanupRemovedConnectors stops and disposes every registered service connector whose name
    /// was not kept. The result is false if any existing connector rejected its new configuration.
    /// </summary>
    private async Task<bool> ConfigureConnectorsCore(
        AgentDto agent,
        bool skipSipyUpdates)
    {
        // Non-SIPY variable changes still need an authorized updater retry, and
        // recoverable SIPY capability refreshes remain deferred.
        var applicationSucceeded = true;
        var connectorTypesDictionary = ReflectionUtils.GetConnectorTypesDictionary();
        // An entry of unknown type, or a packaged-owner SIPY entry, is not added here. A local
        // connector still registered under such a name is therefore removed.
        var activeConnectorNames = new HashSet<string>();

        foreach (var connector in agent.Connectors)
        {
            if (string.IsNullOrEmpty(connector.Name))
            {
                Log.Warning("Cannot process a connector with no name");
                continue;
            }
            
            // Under an i3 error, SIPY_AUDIO names are kept so the running connectors survive
            // cleanup, but their configuration is not touched.
            if (skipSipyUpdates
                && string.Equals(
                    connector.Type,
                    "SIPY_AUDIO",
                    StringComparison.OrdinalIgnoreCase))
            {
                activeConnectorNames.Add(connector.Name);
                continue;
            }
            // The packaged owner runs these SIPY connectors itself, so no local instance is
            // created or kept.
            if (_packagedSipyOwner?.OwnsSipy == true && SipyPackagedAgentOwner.IsSipy(connector))
            {
                continue;
            }

            if (connectorTypesDictionary.TryGetValue(connector.Type, out var connectorType))
            {
                activeConnectorNames.Add(connector.Name);

                if (typeof(IServiceConnector).IsAssignableFrom(connectorType))
                {
                    if (_serviceConnectors.TryGetValue(connector.Name, out var existingConnector)
                        && existingConnector is IServiceConnector existingServiceConnector)
                    {
                        // The log level is updated first, so it changes even when the update below
                        // fails.
                        UpdateConnectorLogLevel(connector);

                        // wasActive comes from the configuration the connector holds now, before
                        // UpdateConfiguration replaces it.
                        var wasActive = existingServiceConnector.Configuration?.IsActive ?? false;
                        var variablesChanged = HasVariableChanges(existingServiceConnector.Configuration, connector, _logger, connector.Name);

                        // Skip variable-change restart if a restart for this connector is already queued/in-progress
                        if (variablesChanged && connector.IsActive && _connectorsRestarting.ContainsKey(connector.Name))
                        {
                            _logger.Information("Skipping variable change for {ConnectorName} - restart already in progress, will retry next cycle", connector.Name);
                        }
                        else
                        {
                            try
                            {
                                // Preserve a running Prime capture if only compatible
                                // VESTA settings changed.
                                if (variablesChanged && wasActive && connector.IsActive
                                    && existingServiceConnector is LocationServiceConnector location
                                    && location.TryApplyVestaConfiguration(connector))
                                {
                                    variablesChanged = false;
                                    _logger.Information("Applied compatible VESTA settings for {ConnectorName} without interrupting capture", connector.Name);
                                }
                                else
                                {
                                    existingServiceConnector.UpdateConfiguration(connector);
                                }
                            }
                            catch (Exception updateException)
                            {
                                // The failure is recorded and the rest of this connector's
                                // handling is skipped. Its name stays kept, so it keeps running
                                // with the old configuration until a retry.
                                applicationSucceeded = false;
                                _logger.Warning(
                                    "Connector configuration deferred for {ConnectorName}; exception type={ExceptionType}",
                                    connector.Name,
                                    updateException.GetType().FullName);
                                _packagedSipyOwner?.ConfigurationApplicationFailed(
                                    "connector.UpdateConfiguration",
                                    updateException.GetType().FullName ?? updateException.GetType().Name);
                                continue;
                            }
                        }
                        _logger.Information("Connector {ConnectorName} state: wasActive={WasActive}, isActive={IsActive}, variablesChanged={VariablesChanged}",
                            connector.Name, wasActive, connector.IsActive, variablesChanged);

                        // Inactive to active starts; active to inactive stops; a still-active
                        // connector with changed variables restarts. Only one of these runs.
                        if (!wasActive && connector.IsActive)
                        {
                            _logger.Information("Connector {ConnectorName} activated, starting", connector.Name);
                            try
                            {
                                await StartTrackedAsync(existingServiceConnector);
                                NotifyServiceConnectorsChanged();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Failed to start connector {ConnectorName}", connector.Name);
                            }
                        }
                        else if (wasActive && !connector.IsActive)
                        {
                            _logger.Information("Connector {ConnectorName} deactivated, stopping", connector.Name);
                            // For SIPY, listeners are notified before the stop begins; other types
                            // are not notified on deactivation.
                            if (existingConnector is SipyServiceConnector)
                            {
                                NotifyServiceConnectorsChanged();
                            }
                            try
                            {
                                await StopTrackedAsync(existingServiceConnector);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Failed to stop connector {ConnectorName}", connector.Name);
                            }
                        }
                        else if (variablesChanged && connector.IsActive && _connectorsRestarting.TryAdd(connector.Name, 0))
                        {
                            _logger.Information("Variable values changed for {ConnectorName}, restarting connector", connector.Name);
                            try
                            {
                                try
                                {
                                    await StopTrackedAsync(existingServiceConnector);
                                }
                                catch (Exception stopEx)
                                {
                                    _logger.Error(stopEx, "Error stopping connector {ConnectorName} during variable change restart", connector.Name);
                                }
                                try
                                {
                                    await StartTrackedAsync(existingServiceConnector);
                                    NotifyServiceConnectorsChanged();
                                }
                                catch (Exception startEx)
                                {
                                    _logger.Error(startEx, "Failed to start connector {ConnectorName} after variable change", connector.Name);
                                }
                            }
                            finally
                            {
                                _connectorsRestarting.TryRemove(connector.Name, out _);
                            }
                        }
                        
                        // Handle pending commands
                        if (!string.IsNullOrEmpty(connector.PendingCommand))
                        {
                            // A Location restart the owner cannot apply yet is queued with the
                            // owner. RecoverLocationLifecycleAsync later takes it and performs the
                            // restart.
                            if (existingServiceConnector is LocationServiceConnector
                                && _packagedSipyOwner?.OwnsSipy == true
                                && !_packagedSipyOwner.CanApplyLocationLifecycle
                                && string.Equals(connector.PendingCommand, "restart", StringComparison.OrdinalIgnoreCase))
                            {
                                _packagedSipyOwner.DeferLocationRestart(connector.Id);
                                continue;
                            }
                            // The command runs on each update that carries it. The configuration
                            // is not changed here.
                            await HandlePendingCommand(existingServiceConnector, connector);
                        }
                    }
                    else
                    {
                        _logger.Information("Creating new connector {ConnectorName} with new scope", connector.Name);
                        // The scope is not disposed here. ConfigureServiceConnector stores it in
                        // _connectorScopes, and removal disposes it.
                        var scope = _scopeFactory.CreateScope();
                        await ConfigureServiceConnector(connector, connectorType, scope);
                    }
                }
                else 
                {
                    // Create a scope for the scheduled connector configuration
                    using var scope = _scopeFactory.CreateScope();
                    // The scope only supplies the job data factory and telemetry, so it is
                    // disposed once the job is scheduled.
                    await ConfigureScheduledConnector(connector, connectorType, scope);
                }
            }
            else
            {
                // Logged and not kept, so any existing connector of this name is removed by
                // cleanup.
                _logger.Error("Invalid connector type {ConnectorType} for {ConnectorName}", connector.Type, connector.Name);
            }
        }
        
        await CleanupRemovedConnectors(activeConnectorNames);
        return applicationSucceeded;
    }

    /// <summary>
    /// Compares two connector configurations by their variables. A null old configuration counts as
    /// unchanged. For LOCATION, a switch between having and not having a SIPY selection counts as
    /// changed. Otherwise it compares the variable count, then each old key and value.
    /// </summary>
    private static bool HasVariableChanges(
        ConnectorDto? oldConfig,
        ConnectorDto newConfig,
        ILogger? logger = null,
        string? connectorName = null)
    {
        if (oldConfig == null)
        {
            logger?.Information("HasVariableChanges({ConnectorName}): oldConfig is null, returning false", connectorName);
            return false;
        }

        // Only the presence of a selection is compared here. A changed selection list in the same
        // format is detected through the variables below.
        if (string.Equals(newConfig.Type, "LOCATION", StringComparison.OrdinalIgnoreCase)
            && (LocationSipySelection.ReadIds(oldConfig) is null) != (LocationSipySelection.ReadIds(newConfig) is null))
        {
            logger?.Information(
                "HasVariableChanges({ConnectorName}): SIPY selection format changed",
                connectorName);
            return true;
        }

        var oldVariables = oldConfig.Variables?.ToDictionary(v => v.AttributeKey, v => v.Value)
            ?? new Dictionary<string, string?>();
        var newVariables = newConfig.Variables?.ToDictionary(v => v.AttributeKey, v => v.Value)
            ?? new Dictionary<string, string?>();
        
        // The key loop below only walks the old variables, so the count check is what catches a
        // key added on its own.
        if (oldVariables.Count != newVariables.Count)
        {
            logger?.Information("HasVariableChanges({ConnectorName}): variable count changed {OldCount} -> {NewCount}",
                connectorName, oldVariables.Count, newVariables.Count);
            return true;
        }

        // Build ConnectorVariable lookup by AttributeKey for IsSensitive/Scope checks
        var newVariableDetails = newConfig.Variables?.ToDictionary(v => v.AttributeKey)
            ?? new Dictionary<string, ConnectorVariable>();

        // Example: old {a: "1", b: "2"} against new {a: "1", b: "3"} returns true at b. Old {a:
        // "1"} against new {b: "1"} has equal counts, but a is missing, so the result is true. A
        // missing key is not logged, but it still counts.
        foreach (var (key, oldValue) in oldVariables)
        {
            // Check that the variable exists in new config and has the same value
            if (!newVariables.TryGetValue(key, out var newValue) || oldValue != newValue)
            {
                // Check if the changed variable is sensitive or credential-type and suppress value logging
                if (newVariableDetails.TryGetValue(key, out var changedVariable))
                {
                    // Sensitive or credential variables are logged by key only, so their values
                    // never reach the log.
                    if (changedVariable.IsSensitive
                        || changedVariable.Scope == VariableScope.Credential)
                    {
                        logger?.Information("HasVariableChanges({ConnectorName}): variable {Key} changed",
                            connectorName, key);
                    }
                    else
                    {
                        logger?.Information("HasVariableChanges({ConnectorName}): variable {Key} changed from [{OldValue}] to [{NewValue}]",
                            connectorName, key, oldValue ?? "(null)", newValue ?? "(null)");
                    }
                }
                return true;
            }
        }
        
        logger?.Debug("HasVariableChanges({ConnectorName}): no changes detected across {Count} variables", connectorName, oldVariables.Count);
        return false;
    }

    /// <summary>
    /// The command is matched case-insensitively. Only "restart" is known, and it is ignored for
    /// inactive connectors. Any other command is logged as unknown and has no effect.
    /// </summary>
    private async Task HandlePendingCommand(IServiceConnector serviceConnector, ConnectorDto connector)
    {
        _logger.Information("Processing pending command '{Command}' for connector {ConnectorName}", 
            connector.PendingCommand, connector.Name);

        // Map command names to methods - extensible design
        // Add new commands by adding cases to this switch
        var command = connector.PendingCommand?.ToLowerInvariant();

        switch (command)
        {
            case "restart":
                if (connector.IsActive)
                {
                    try
                    {
                        // The stop and start are tracked, so health reports the restart as in
                        // progress and records a failed start.
                        await StopTrackedAsync(serviceConnector);
                        await StartTrackedAsync(serviceConnector);
                        NotifyServiceConnectorsChanged();
                        _logger.Information("Successfully restarted connector {ConnectorName} via pending command", connector.Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to restart connector {ConnectorName} via pending command", connector.Name);
                    }
                }
                else
                {
                    _logger.Warning("Ignoring restart command for inactive connector {ConnectorName}", connector.Name);
                }
                break;

            default:
                _logger.Warning("Unknown pending command '{Command}' for connector {ConnectorName}",
                    connector.PendingCommand, connector.Name);
                break;
        }
    }

    /// <summary>
    /// Returns the first registered SIPY connector. With several registered, which one comes first
    /// is not defined, because dictionary enumeration order is unspecified.
    /// </summary>
    public bool TryGetSipyConnector(out SipyServiceConnector connector)
    {
        lock (_serviceConnectors)
        {
            connector = _serviceConnectors.Values.OfType<SipyServiceConnector>().FirstOrDefault();
            return connector is not null;
        }
    }

    public IReadOnlyList<SipyServiceConnector> GetAllSipyConnectors()
    {
        lock (_serviceConnectors)
        {
            return _serviceConnectors.Values.OfType<SipyServiceConnector>().ToList();
        }
    }

    /// <summary>
    /// Matches the connector's own configured name case-insensitively, not the registry key. The
    /// two can differ briefly during a rename.
    /// </summary>
    public SipyServiceConnector? GetSipyConnectorByName(string name)
    {
        lock (_serviceConnectors)
        {
            return _serviceConnectors.Values.OfType<SipyServiceConnector>()
                .FirstOrDefault(c => string.Equals(c.Configuration?.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Searches every registered connector that can serve on-demand records and has the given
    /// configured Id.
    /// </summary>
    public IOnDemandRecordSource? GetOnDemandSource(int connectorId)
    {
        lock (_serviceConnectors)
        {
            return _serviceConnectors.Values.OfType<IOnDemandRecordSource>()
                .FirstOrDefault(connector => connector is IConnector active
                    && active.Configuration?.Id == connectorId);
        }
    }

    /// <summary>
    /// Looks up the active CAD write capability among the registered connectors for the configured
    /// entry with this Id. HasVariableChanges, without logging, decides whether the running
    /// connector matches that entry.
    /// </summary>
    ICadIncidentWriteCapability? ICadWriteConnectorDirectory.FindActive(int connectorId) =>
        CadWriteConnectors.FindActive(
            _serviceConnectors.Values,
            CadWriteConnectors.Configured(_lastAgentConfiguration, connectorId),
            (applied, configured) => HasVariableChanges(applied, configured));

    /// <summary>
    /// Answers from the applied configuration and the known connector types, not from the live
    /// registry.
    /// </summary>
    bool ICadWriteConnectorDirectory.IsConfigured(int connectorId) =>
        CadWriteConnectors.IsConfigured(
            _lastAgentConfiguration,
            connectorId,
            ReflectionUtils.GetConnectorTypesDictionary());

    public LocationServiceConnector? GetLocationConnectorByName(string name)
    {
        lock (_serviceConnectors)
        {
            return _serviceConnectors.Values.OfType<LocationServiceConnector>()
                .FirstOrDefault(c => string.Equals(c.Configuration?.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Reads without the registry lock. SingleOrDefault expects at most one Location connector per
    /// Id.
    /// </summary>
    internal LocationServiceConnector? GetLocationConnectorById(int id)
    {
        return _serviceConnectors.Values.OfType<LocationServiceConnector>()
            .SingleOrDefault(connector => connector.Configuration?.Id == id);
    }

    /// <summary>
    /// Creates one service connector. It registers log routing, builds the connector logger,
    /// publishes SLA tier and mode telemetry, resolves the connector from the scope, applies its
    /// configuration, registers it and starts it if active. Any exception is logged and recorded as
    /// a setup failure for health reporting, and is not rethrown.
    /// </summary>
    private async Task ConfigureServiceConnector(ConnectorDto connector, Type connectorType, IServiceScope scope)
    {
        // A stale failure from an earlier attempt is cleared, so health shows the result of this
        // attempt.
        ClearSetupFailure(connector.Id);

        try
        {
            // Resolve this connector's effective log levels before resolving
            // CustomLogger, which creates its connector-named file sink. The
            // configured level is a hierarchy cap; Debug and above still writes.
            var logRouting = _cloudLogLevelRouter.RegisterServiceConnector(connector);
            _logger.Information(
                "Created cloud log routing for connector {ConnectorName} with cloud level {LogLevel}",
                connector.Name,
                logRouting.CloudLevelSwitch.MinimumLevel);

            // Resolve and configure logging FIRST so all subsequent logging uses connector-specific logger
            var packetCounterEnricher = scope.ServiceProvider.GetRequiredService<PacketCounterEnricher>();
            // The "dataagent_mode" variable is matched case-insensitively. If it is absent, the
            // mode is "PRODUCTION".
            var pipelineMode = connector.Variables?
                .FirstOrDefault(v => string.Equals(v.AttributeKey, "dataagent_mode", StringComparison.OrdinalIgnoreCase))?
                .Value ?? "PRODUCTION";

            var connectorLogger = connectorType.CreateConnectorLogger(
                _dataAgentConfiguration,
                _monitoringConfiguration,
                _startupArgs,
                _agentNameEnricher,
                _rollingMemorySink,
                packetCounterEnricher,
                logRouting.EmissionLevelSwitch,
                logRouting.CloudLevelSwitch,
                connector.TenantName,
                connector.Name,
                connector.Version,
                pipelineMode);

            // Publish the effective SLA tier for the connector. It stays 0 (Unconfigured)
            // when the value can't be parsed or is not a valid tier.
            var storedSlaMinutes = connector.Variables?
                .FirstOrDefault(v => string.Equals(v.AttributeKey, "dataagent_sla_minutes", StringComparison.OrdinalIgnoreCase))?
                .Value;
            // Only whole numbers that are in ValidSlaTiers are published. A non-numeric value
            // becomes 0 silently; a number outside the tiers becomes 0 with a warning.
            var parsedMinutes = 0;
            if (int.TryParse(storedSlaMinutes, out var parsedInt))
            {
                if (GlobalConnectorVariables.ValidSlaTiers.Contains(parsedInt))
                {
                    parsedMinutes = parsedInt;
                }
                else
                {
                    _logger.Warning(
                        "Connector {ConnectorName} has dataagent_sla_minutes={StoredSla} which is not a valid SLA tier; reporting as Unconfigured (0). Update the connector to a defined tier.",
                        connector.Name, parsedInt);
                }
            }
            var telemetryHelper = scope.ServiceProvider.GetService<TelemetryHelper>();
            var normalizedTenantName = TelemetryHelper.NormalizeTenantName(connector.TenantName);
            telemetryHelper?.UpdateConnectorSlaMinutes(connector.Name, normalizedTenantName, parsedMinutes);
            telemetryHelper?.UpdateConnectorMode(connector.Name, normalizedTenantName, pipelineMode);

            var customLogger = scope.ServiceProvider.GetRequiredService<CustomLogger>();
            // Set before the connector is resolved from the same scope, which holds this
            // CustomLogger.
            customLogger.Logger = connectorLogger;

            _logger.Information("Configuring service connector {ConnectorName} of type {ConnectorType}", connector.Name, connector.Type);
            
            // A null or non-service result from the container is recorded as
            // "instantiation_failed", and nothing is registered.
            if (scope.ServiceProvider.GetService(connectorType) is not IServiceConnector serviceConnector)
            {
                _logger.Error("Could not instantiate service connector");
                RecordSetupFailure(connector.Id, "instantiation_failed");
                return;
            }

            serviceConnector.UpdateConfiguration(connector);
            
            // A duplicate name throws into the catch below, which records a setup failure. The
            // connector already registered under that name is left in place.
            if (!_serviceConnectors.TryAdd(connector.Name, serviceConnector))
            {
                throw new InvalidOperationException(
                    $"Service connector '{connector.Name}' is already registered.");
            }
            // Remembers the type the instance was created for. ServiceConnectorHealth reports a
            // mismatch if the configured type under this name later changes.
            _createdForType.AddOrUpdate(serviceConnector, connector.Type);
            SubscribeToGenerationChanges(serviceConnector);
            NotifyServiceConnectorsChanged();
            
            // Track the scope for this connector
            if (!_connectorScopes.TryAdd(connector.Name, scope))
            {
                _logger.Warning("Scope already tracked for connector {ConnectorName}", connector.Name);
            }
            
            if (connector.IsActive)
            {
                // A start failure is logged inside the helper and not rethrown, so the connector
                // stays registered and can be restarted by later updates.
                await StartServiceConnectorWithErrorHandling(serviceConnector, connector.Name);
            }
            else
            {
                _logger.Information("Connector {ConnectorName} is inactive at cold-start; configured but not started", connector.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error configuring service connector {ConnectorName}", connector.Name);
            RecordSetupFailure(connector.Id, ex);
        }
    }

    /// <summary>
    /// Reads the effective level before UpdateConnector replaces it, so a change is logged only
    /// when the level actually moves.
    /// </summary>
    private void UpdateConnectorLogLevel(ConnectorDto connector)
    {
        var oldLevel = _cloudLogLevelRouter.GetEffectiveLevel(connector.Id, connector.LogLevel);
        var newLevel = _cloudLogLevelRouter.UpdateConnector(connector);
        if (oldLevel != newLevel)
        {
            _logger.Information(
                "Updated cloud log level for connector {ConnectorName} from {OldLevel} to {NewLevel}; local files remain Debug-and-above",
                connector.Name,
                oldLevel,
                newLevel);
        }
    }

    /// <summary>
    /// Recreates the Quartz job on every call: an existing job and trigger are deleted, an inactive
    /// connector stops there, and an active one gets fresh job data, a cron trigger and an
    /// immediate run. Failures, such as an invalid cron expression, are recorded as setup failures.
    /// </summary>
    private async Task ConfigureScheduledConnector(ConnectorDto connector, Type connectorType, IServiceScope scope)
    {
        _logger.Debug("Configuring Scheduled Connector: {ConnectorName}", connector.Name);
        ClearSetupFailure(connector.Id);
        
        try
        {
            // Keys come from type and Id, so renaming the connector keeps the same job. For
            // example, type "X" with Id 7 gives job "X:7" and trigger "X:7-scheduled".
            var connectorJobKey = new JobKey($"{connector.Type}:{connector.Id}", "Connectors");
            var triggerKey = new TriggerKey($"{connector.Type}:{connector.Id}-scheduled", "Connectors");

            // Every create or definition refresh replaces an existing schedule.
            var connectorJobExists = await _scheduler.CheckExists(connectorJobKey, _cancellationToken);
            _logger.Verbose("ConnectorJobKey: {connectorJobKey}", connectorJobKey);
            _logger.Verbose("ConnectorJobKey exists: {connectorJobExists}", connectorJobExists);

            if (connectorJobExists)
            {
                await _scheduler.DeleteJob(connectorJobKey, _cancellationToken);
                await _scheduler.UnscheduleJob(triggerKey, _cancellationToken);
            }

            if (!connector.IsActive)
            {
                if (connectorJobExists)
                {
                    _logger.Information(
                        "Connector {ConnectorName} deactivated; removed from Quartz scheduler",
                        connector.Name);
                    return;
                }

                _logger.Debug("Connector {ConnectorName} is inactive; skipping schedule", connector.Name);
                return;
            }

            _logger.Debug("Creating scheduler job for {ConnectorName} - {ConnectorType}",
                connector.Name, connector.Type);
            var jobDataFactory = scope.ServiceProvider.GetRequiredService<ConnectorJobDataFactory>();
            var jobData = await jobDataFactory.GetJobData(connector);
            jobData.Put("ConnectorName", connector.Name);
            // Job data holds the effective cloud log level as text, as chosen by the router for
            // this connector.
            jobData.Put("ConnectorLogLevel", _cloudLogLevelRouter.GetEffectiveLevel(connector.Id, connector.LogLevel).ToString());
            // Forward TenantName so connector jobs can tag their log messages with the tenant.
            jobData.Put("TenantName", connector.TenantName);
            jobData.Put("ConnectorVersion", connector.Version);
            // Forward the pipeline mode explicitly so connector jobs can read it from job data.
            var pipelineMode = connector.Variables?
                .FirstOrDefault(v => string.Equals(v.AttributeKey, "dataagent_mode", StringComparison.OrdinalIgnoreCase))?
                .Value ?? "PRODUCTION";
            jobData.Put("dataagent_mode", pipelineMode);

            // Publish the effective SLA tier from the connector's resolved Variables.
            var storedSlaMinutesScheduled = connector.Variables?
                .FirstOrDefault(v => string.Equals(v.AttributeKey, "dataagent_sla_minutes", StringComparison.OrdinalIgnoreCase))?
                .Value;
            var parsedMinutesScheduled = 0;
            if (int.TryParse(storedSlaMinutesScheduled, out var parsedIntScheduled))
            {
                if (GlobalConnectorVariables.ValidSlaTiers.Contains(parsedIntScheduled))
                {
                    parsedMinutesScheduled = parsedIntScheduled;
                }
                else
                {
                    _logger.Warning(
                        "Connector {ConnectorName} has dataagent_sla_minutes={StoredSla} which is not a valid SLA tier; reporting as Unconfigured (0). Update the connector to a defined tier.",
                        connector.Name, parsedIntScheduled);
                }
            }

            var telemetryHelperScheduled = scope.ServiceProvider.GetService<TelemetryHelper>();
            // The raw tenant name is used here, or empty when missing. The service connector path
            // normalizes it first.
            telemetryHelperScheduled?.UpdateConnectorSlaMinutes(
                connector.Name, connector.TenantName ?? string.Empty, parsedMinutesScheduled);
            telemetryHelperScheduled?.UpdateConnectorMode(
                connector.Name, connector.TenantName ?? string.Empty, pipelineMode);

            var jobDetail = JobBuilder
                .Create(connectorType)
                .WithIdentity(connectorJobKey)
                .UsingJobData(jobData)
                .Build();

            var trigger = TriggerBuilder
                .Create()
                .WithIdentity(triggerKey)
                .WithCronSchedule(connector.CronExpression, x =>
                {
                    x.WithMisfireHandlingInstructionIgnoreMisfires();
                })
                .StartNow()
                .Build();

            _logger.Verbose("Scheduling job and trigger for {ConnectorName}", connector.Name);
            await _scheduler.ScheduleJob(jobDetail, trigger, _cancellationToken);
            
            // Trigger the job for vendor connectors 
            if (connector.IsActive)
            {
                _logger.Verbose("Triggering job {ConnectorJobKey} for connector {ConnectorName}", connectorJobKey, connector.Name);
                // Runs the job once right away, in addition to its cron schedule.
                await _scheduler.TriggerJob(connectorJobKey, _cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error configuring scheduled connector {ConnectorName}", connector.Name);
            RecordSetupFailure(connector.Id, ex);
        }
    }

    /// <summary>
    /// Removes every registered service connector whose name was not kept. Stop tracking begins
    /// before removal, so health and activity see a stop in progress as soon as the connector
    /// leaves the registry. Removal matches key and value, so a replacement registered meanwhile is
    /// not touched. The stop failure mark is cleared only after a successful dispose.
    /// </summary>
    private async Task CleanupRemovedConnectors(HashSet<string> activeConnectorNames)
    {
        // Stop service connectors that are no longer active
        var connectorsToRemove = _serviceConnectors.Keys.Where(connectorName => !activeConnectorNames.Contains(connectorName)).ToList();
        foreach (var connectorName in connectorsToRemove)
        {
            if (_serviceConnectors.TryGetValue(connectorName, out var connector) &&
                connector is IServiceConnector serviceConnector)
            {
                BeginTrackedStop(serviceConnector);
                if (!_serviceConnectors.TryRemove(new(connectorName, connector)))
                {
                    // Another path removed or replaced the entry first, so the stop tracking begun
                    // here is undone and the connector is left alone.
                    EndTrackedStop(serviceConnector);
                    continue;
                }
                NotifyServiceConnectorsChanged();
                _logger.Information("Stopping removed connector {ConnectorName}", connectorName);
                try
                {
                    await FinishTrackedStopAsync(serviceConnector);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error stopping removed connector {ConnectorName}", connectorName);
                }
                finally
                {
                    // Unsubscribing in finally keeps a connector whose stop failed from still
                    // raising change notifications.
                    UnsubscribeFromGenerationChanges(serviceConnector);
                }

                try
                {
                    await serviceConnector.DisposeAsync();
                    ClearFailedStop(serviceConnector);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing removed connector {ConnectorName}", connectorName);
                }
                
                // Dispose the scope for this connector
                if (_connectorScopes.TryRemove(connectorName, out var scope))
                {
                    try
                    {
                        _logger.Information("Disposing scope for removed connector {ConnectorName}", connectorName);
                        scope.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error disposing scope for removed connector {ConnectorName}", connectorName);
                    }
                }
            }
        }
    }

    private async Task StartServiceConnectorWithErrorHandling(IServiceConnector serviceConnector, string connectorName)
    {
        try
        {
            await StartTrackedAsync(serviceConnector);
            NotifyServiceConnectorsChanged();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Service connector {ConnectorName} failed to start. This will not affect other connectors or the agent.", connectorName);
        }
    }

    /// <summary>
    /// Each handler runs separately, so one that throws is logged and the others still run.
    /// </summary>
    private void NotifyServiceConnectorsChanged()
    {
        var handlers = ServiceConnectorsChanged;
        if (handlers is null)
        {
            return;
        }
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action)handler).Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reconciling service connector generation subscriptions");
            }
        }
    }

    /// <summary>
    /// Only SIPY connectors raise capability generation changes. They are forwarded as the same
    /// notification as registry changes.
    /// </summary>
    private void SubscribeToGenerationChanges(IServiceConnector connector)
    {
        if (connector is SipyServiceConnector sipyConnector)
        {
            sipyConnector.LocationCapabilityGenerationChanged += NotifyServiceConnectorsChanged;
        }
    }

    private void UnsubscribeFromGenerationChanges(IServiceConnector connector)
    {
        if (connector is SipyServiceConnector sipyConnector)
        {
            sipyConnector.LocationCapabilityGenerationChanged -= NotifyServiceConnectorsChanged;
        }
    }

    /// <summary>
    /// Shutdown path. It sets the stopping flag for good and halts the timer, then stops,
    /// unsubscribes and disposes each connector and disposes every scope. Connectors stay in the
    /// registry, and these stops are not tracked.
    /// </summary>
    public async Task StopAllConnectors()
    {
        Volatile.Write(ref _stoppingConnectors, 1);
        // -1 for both arguments is Timeout.Infinite, which disables further ticks without
        // disposing the timer.
        _connectorHealthMonitor?.Change(-1, -1);
        foreach (var connector in _serviceConnectors.Values)
        {
            try
            {
                if (connector is IServiceConnector serviceConnector)
                {
                    try
                    {
                        // Dispose still runs after a stop failure only if unsubscribe succeeds; a
                        // stop exception skips DisposeAsync and is logged by the outer catch.
                        await serviceConnector.Stop();
                    }
                    finally
                    {
                        UnsubscribeFromGenerationChanges(serviceConnector);
                    }
                    await serviceConnector.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error stopping service connector {connector}", connector.GetType().Name);
            }
        }
        
        // Dispose all tracked connector scopes
        foreach (var connectorName in _connectorScopes.Keys.ToList())
        {
            try
            {
                if (_connectorScopes.TryRemove(connectorName, out var scope))
                {
                    scope.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing connector scope for {ConnectorName}", connectorName);
            }
        }
    }
    
    /// <summary>
    /// Writes every Quartz job, its description and the state of each of its triggers to the debug
    /// log.
    /// </summary>
    private async Task CheckJobs()
    {
        foreach (var jobGroup in await _scheduler.GetJobGroupNames(_cancellationToken))
        {
            foreach (var jobKey in await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(jobGroup), _cancellationToken))
            {
                var job = await _scheduler.GetJobDetail(jobKey, _cancellationToken);
                _logger.Debug($"Job found! Key: {jobKey}, Description: {job?.Description}");
            
                var triggers = await _scheduler.GetTriggersOfJob(jobKey, _cancellationToken);
                foreach (var trigger in triggers)
                {
                    _logger.Debug($"Trigger found! Key: {trigger.Key}, State: {await _scheduler.GetTriggerState(trigger.Key, _cancellationToken)}");
                }
            }
        }
    }
    
    /// <summary>
    /// Returns null while reconfiguring, so the caller can tell "not known yet" from "nothing
    /// running", and an empty list before the first configuration. Service connectors use the live
    /// check; scheduled ones count as running when active. Rejected i3 states then replace any row
    /// with the same Id or are added.
    /// </summary>
    public List<ConnectorHeartbeat>? GetRunningConnectorStates()
    {
        if (_reconfiguring)
            return null;

        var states = new List<ConnectorHeartbeat>();

        if (_lastAgentConfiguration == null)
            return states;

        foreach (var connector in _lastAgentConfiguration.Connectors)
        {
            bool running;

            if (IsServiceConnectorType(connector.Type))
            {
                running = IsServiceConnectorRunning(connector);
            }
            else
            {
                running = connector.IsActive;
            }

            states.Add(new ConnectorHeartbeat
            {
                Id = connector.Id,
                Active = connector.IsActive,
                Running = running,
                Version = GetReportedConnectorVersion(connector)
            });
        }

        // Preserve the rejected state even when the updater removes a provider instance as invalid.
        foreach (var rejected in _i3RejectedConnectorStates)
        {
            states.RemoveAll(state => state.Id == rejected.Id);
            states.Add(rejected);
        }

        return states;
    }

    /// <summary>
    /// Location, Pelvirel, Central Square and packaged SIPY override the simple check in that order,
    /// so the packaged owner's view wins for SIPY rows.
    /// </summary>
    private bool IsServiceConnectorRunning(ConnectorDto connector)
    {
        // Prefer the live connector state over the agent configuration flag.
        var isRunning = connector.IsActive && _serviceConnectors.ContainsKey(connector.Name);

        // A registered Location connector counts as running only if it reports IsRunning, not
        // merely because it is present.
        if (_serviceConnectors.TryGetValue(connector.Name, out var existingConnector) && 
            existingConnector is LocationServiceConnector locationConnector)
        {
            isRunning = connector.IsActive && locationConnector.IsRunning;
        }

        // A Pelvirel capture failure means the connector is not running.
        if (existingConnector is PelvirelServiceConnector pelvirelConnector && pelvirelConnector.HasCaptureFailure)
        {
            isRunning = false;
        }

        // A latched Central Square worker fault means the connector is not running.
        if (existingConnector is CentralSquareEnterpriseConnector centralSquareConnector
            && centralSquareConnector.HasWorkerFault)
        {
            isRunning = false;
        }

        // Checked last, so for packaged SIPY the owner's process state overrides every earlier
        // result.
        if (_packagedSipyOwner?.OwnsSipy == true && SipyPackagedAgentOwner.IsSipy(connector))
        {
            isRunning = connector.IsActive && _packagedSipyOwner.IsRunning(connector.Id);
        }

        return isRunning;
    }

    /// <summary>
    /// Packaged SIPY rows report the owner's package version; all other rows report their
    /// configured version.
    /// </summary>
    private string? GetReportedConnectorVersion(ConnectorDto connector)
    {
        if (_packagedSipyOwner?.OwnsSipy != true || !SipyPackagedAgentOwner.IsSipy(connector))
        {
            return connector.Version;
        }
        return _packagedSipyOwner.PackageVersion;
    }

    /// <summary>
    /// Timer callback on a thread-pool thread. Everything is caught, because an exception here
    /// would otherwise escape the timer thread. It skips during reconfiguration, cancellation and
    /// shutdown.
    /// </summary>
    private void CheckMissingConnectors(object? state)
    {
        try
        {
            if (_reconfiguring || _cancellationToken.IsCancellationRequested || Volatile.Read(ref _stoppingConnectors) != 0)
            {
                return;
            }

            if (_lastAgentConfiguration == null)
            {
                _logger.Debug("No agent configuration available for connector health check");
                return;
            }

            var activeConnectors = _lastAgentConfiguration.Connectors
                .Where(c => c.IsActive && IsServiceConnectorType(c.Type))
                .ToList();

            // Started without being awaited. The task is kept in LocationRecoveryCompletion, and
            // the method itself returns at once if a pass is already running.
            LocationRecoveryCompletion = RecoverLocationLifecycleAsync();
            QueueConfigurationRetryIfDue();

            _logger.Debug("Checking {Count} active service connectors", activeConnectors.Count);
            
            foreach (var expectedConnector in activeConnectors)
            {
                // The owner owns both the process and its restart policy, so the connector is not
                // recreated here.
                if (_packagedSipyOwner?.OwnsSipy == true && SipyPackagedAgentOwner.IsSipy(expectedConnector))
                {
                    // The updater owns both the process and its restart policy, so the
                    // connector is not recreated locally.
                    continue;
                }
                if (_i3EndpointStatus.RecoveryRequired
                    && string.Equals(
                        expectedConnector.Type,
                        "SIPY_AUDIO",
                        StringComparison.OrdinalIgnoreCase)
                    && _i3EndpointStatus.AffectedConnectorIds.Contains(expectedConnector.Id))
                {
                    // i3 endpoint recovery is pending for this connector, so do not
                    // recreate it here.
                    continue;
                }
                // A connector missing from the registry, including one whose setup failed, is
                // recreated on a background task on each tick until it registers.
                if (!_serviceConnectors.ContainsKey(expectedConnector.Name))
                {
                    _logger.Warning("Active service connector {ConnectorName} is missing. Recreating it.", expectedConnector.Name);
                    _ = Task.Run(() => RecreateServiceConnector(expectedConnector));
                }
                else
                {
                    _logger.Verbose("Service connector {ConnectorName} is present", expectedConnector.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during connector health check");
        }
    }

    /// <summary>
    /// True only for a known type that implements IServiceConnector. Unknown types count as
    /// scheduled in callers that only test this.
    /// </summary>
    private bool IsServiceConnectorType(string connectorType)
    {
        var connectorTypesDictionary = ReflectionUtils.GetConnectorTypesDictionary();
        return connectorTypesDictionary.TryGetValue(connectorType, out var type) && 
               typeof(IServiceConnector).IsAssignableFrom(type);
    }

    /// <summary>
    /// Builds the connector in a fresh scope. All failures are logged here, because the caller does
    /// not await this task.
    /// </summary>
    private async Task RecreateServiceConnector(ConnectorDto connectorConfig)
    {
        try
        {
            _logger.Information("Recreating missing service connector {ConnectorName}", connectorConfig.Name);
            
            var connectorTypesDictionary = ReflectionUtils.GetConnectorTypesDictionary();
            if (!connectorTypesDictionary.TryGetValue(connectorConfig.Type, out var connectorType))
            {
                _logger.Error("Cannot recreate connector {ConnectorName} - unknown type {ConnectorType}", 
                    connectorConfig.Name, connectorConfig.Type);
                return;
            }
            
            var scope = _scopeFactory.CreateScope();
            await ConfigureServiceConnector(connectorConfig, connectorType, scope);
            _logger.Information("Successfully recreated service connector {ConnectorName}", connectorConfig.Name);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to recreate service connector {ConnectorName}", connectorConfig.Name);
        }
    }

    /// <summary>
    /// Stops and releases only the health timer. Connectors are released by StopAllConnectors.
    /// </summary>
    public void Dispose()
    {
        _connectorHealthMonitor?.Change(Timeout.Infinite, Timeout.Infinite);
        _connectorHealthMonitor?.Dispose();
        _connectorHealthMonitor = null;
    }

    /// <summary>
    /// The task of the latest recovery pass started by the health timer. A pass that finds another
    /// already running completes at once.
    /// </summary>
    internal Task LocationRecoveryCompletion { get; private set; } = Task.CompletedTask;

    /// <summary>Retries Prime initialization and any lifecycle transition deferred while i3 management was unavailable.</summary>
    internal async Task RecoverLocationLifecycleAsync()
    {
        // The checks are repeated after the lease is acquired, because reconfiguration or shutdown
        // may begin while waiting for it.
        if (_packagedSipyOwner?.OwnsSipy != true || _reconfiguring
            || Volatile.Read(ref _stoppingConnectors) != 0
            || Interlocked.CompareExchange(ref _locationRecoveryRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            using var application = await _packagedSipyOwner.AcquireConfigurationApplicationAsync(_cancellationToken);
            if (_reconfiguring
                || Volatile.Read(ref _stoppingConnectors) != 0
                || !_packagedSipyOwner.CanApplyLocationLifecycle
                || _lastAgentConfiguration is null)
            {
                return;
            }

            // Deferred restarts are taken from the owner. Any that fail below are handed back, so
            // they are retried on a later tick.
            var restarts = _packagedSipyOwner.TakeDeferredLocationRestarts().ToHashSet();
            foreach (var expected in _lastAgentConfiguration.Connectors.Where(item =>
                         item.IsActive && BuiltInLocationSipyRebind.IsLocation(item)))
            {
                // The registered instance must match both name and Id, so a renamed or replaced
                // connector is skipped rather than restarted by mistake.
                if (!_serviceConnectors.TryGetValue(expected.Name, out var value)
                    || value is not LocationServiceConnector location
                    || location.Configuration?.Id != expected.Id)
                {
                    continue;
                }

                if (_cancellationToken.IsCancellationRequested || Volatile.Read(ref _stoppingConnectors) != 0)
                {
                    return;
                }
                try
                {
                    // A deferred restart stops the connector, applies a clone of the expected
                    // configuration and starts it with tracking. Otherwise only a provider start
                    // the connector asks to retry is attempted.
                    if (restarts.Contains(expected.Id))
                    {
                        await location.Stop();
                        location.UpdateConfiguration(SipyPackagedAgentOwner.Clone(expected));
                        await StartTrackedAsync(location);
                    }
                    else if (location.ShouldRetryProviderStart)
                    {
                        await location.RetryProviderStartAsync(expected, _cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    if (restarts.Contains(expected.Id))
                    {
                        _packagedSipyOwner.DeferLocationRestart(expected.Id);
                    }
                    _logger.Warning(
                        "Location lifecycle retry failed for {ConnectorId}; exception type={ExceptionType}",
                        expected.Id,
                        ex.GetType().FullName);
                }
            }
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.Warning(
                "Location recovery cycle deferred; exception type={ExceptionType}",
                ex.GetType().FullName);
        }
        finally
        {
            // Released in finally, so a failed pass never blocks the next one.
            Volatile.Write(ref _locationRecoveryRunning, 0);
        }
    }

    /// <summary>
    /// UTC ticks of the first fully applied configuration. 0 means not yet; it is read and written
    /// with Interlocked so 64-bit reads are atomic.
    /// </summary>
    private long _configurationAppliedUtcTicks;

    /// <summary>UTC time of the first fully successful host configuration application.</summary>
    public DateTimeOffset? ConfigurationAppliedAt
    {
        get
        {
            var ticks = Interlocked.Read(ref _configurationAppliedUtcTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    private DateTimeOffset UtcNow => (_timeProvider ?? TimeProvider.System).GetUtcNow();

    /// <summary>Records a complete configuration boundary that no longer needs a retry.</summary>
    private void RecordConfigurationApplied()
    {
        // Compare-exchange against 0 keeps the first time. Later successful applications leave it
        // unchanged.
        Interlocked.CompareExchange(ref _configurationAppliedUtcTicks, UtcNow.UtcTicks, 0);
    }

    /// <summary>
    /// Last start attempt for each connector instance. The weak table lets an entry disappear with
    /// its connector instead of keeping it alive.
    /// </summary>
    private readonly ConditionalWeakTable<IServiceConnector, ConnectorStartRecord> _startRecords = new();

    private readonly ConditionalWeakTable<IServiceConnector, string> _createdForType = new();
    /// <summary>
    /// Count of overlapping stops for each instance, compared by reference. The lock on this
    /// dictionary also guards _stopFailed.
    /// </summary>
    private readonly Dictionary<IServiceConnector, int> _stopping = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<IServiceConnector> _stopFailed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Setup failures keyed by connector Id, because a failed setup leaves no instance to key by.
    /// </summary>
    private readonly ConcurrentDictionary<int, ConnectorStartRecord> _setupFailures = new();

    private void ClearSetupFailure(int connectorId) => _setupFailures.TryRemove(connectorId, out _);

    private void RecordSetupFailure(int connectorId, Exception exception) =>
        RecordSetupFailure(connectorId, exception.GetType().FullName);

    private void RecordSetupFailure(int connectorId, string failureType) =>
        _setupFailures[connectorId] = new ConnectorStartRecord("failed", failureType, UtcNow);

    /// <summary>
    /// Records starting, then started or failed with the exception type, and rethrows a failure. A
    /// previous stop failure is cleared unless the connector reports a start outcome other than
    /// Started.
    /// </summary>
    private async Task StartTrackedAsync(IServiceConnector connector)
    {
        _startRecords.AddOrUpdate(connector, new(("starting"), null, UtcNow));
        try { await connector.Start(); }
        catch (Exception exception)
        {
            _startRecords.AddOrUpdate(
                connector,
                new(("failed"), exception.GetType().FullName, UtcNow));
            throw;
        }
        _startRecords.AddOrUpdate(connector, new(("started"), null, UtcNow));
        var outcome = (connector as IReportsStartOutcome)?.LatestStartOutcome;
        if (outcome is null || outcome.State == StartOutcomeState.Started)
        {
            ClearFailedStop(connector);
        }
    }

    private async Task StopTrackedAsync(IServiceConnector connector)
    {
        BeginTrackedStop(connector);
        await FinishTrackedStopAsync(connector);
    }

    /// <summary>
    /// Incremented rather than set, so overlapping stops of one instance each keep it marked until
    /// the last ends.
    /// </summary>
    private void BeginTrackedStop(IServiceConnector connector)
    {
        lock (_stopping)
        {
            _stopping[connector] = _stopping.GetValueOrDefault(connector) + 1;
        }
    }

    /// <summary>
    /// A successful stop clears the failure mark, and a failed one sets it. The counter is
    /// decremented in every case.
    /// </summary>
    private async Task FinishTrackedStopAsync(IServiceConnector connector)
    {
        try
        {
            await connector.Stop();
            ClearFailedStop(connector);
        }
        catch
        {
            lock (_stopping)
            {
                _stopFailed.Add(connector);
            }
            throw;
        }
        finally
        {
            EndTrackedStop(connector);
        }
    }

    private void ClearFailedStop(IServiceConnector connector)
    {
        lock (_stopping)
        {
            _stopFailed.Remove(connector);
        }
    }

    private enum TrackedStop
    {
        None,
        InProgress,
        Failed
    }

    /// <summary>
    /// A stop in progress outranks a recorded stop failure.
    /// </summary>
    private TrackedStop TrackedStopState(IServiceConnector connector)
    {
        lock (_stopping)
        {
            if (_stopping.ContainsKey(connector))
            {
                return TrackedStop.InProgress;
            }
            return _stopFailed.Contains(connector) ? TrackedStop.Failed : TrackedStop.None;
        }
    }

    private bool IsStopTracked(IConnector connector) =>
        connector is IServiceConnector serviceConnector && TrackedStopState(serviceConnector) != TrackedStop.None;

    /// <summary>
    /// Example: two overlapping stops take the count 0 → 2. The first to end leaves 1, and the
    /// second removes the entry.
    /// </summary>
    private void EndTrackedStop(IServiceConnector connector)
    {
        lock (_stopping)
        {
            if (--_stopping[connector] == 0)
            {
                _stopping.Remove(connector);
            }
        }
    }

    /// <summary>
    /// Reports one health row for each configured connector. Inactive ones are "inactive"; unknown
    /// types are "failed"; scheduled ones show a setup failure or "scheduled". For service
    /// connectors, i3 rejection comes first, then the packaged owner's view, then live state.
    /// Rejected connectors that are not in the configuration are appended after.
    /// </summary>
    public IReadOnlyList<ConnectorHealth> GetConnectorHealth()
    {
        var configuration = _lastAgentConfiguration;
        if (configuration is null)
        {
            return Array.Empty<ConnectorHealth>();
        }

        var i3Rejections = _i3RejectedConnectorStates.Select(state => state.Id).ToHashSet();
        var types = ReflectionUtils.GetConnectorTypesDictionary();
        var result = new List<ConnectorHealth>(configuration.Connectors.Count);
        foreach (var connector in configuration.Connectors)
        {
            if (!connector.IsActive)
            {
                result.Add(new ConnectorHealth(
                    connector.Id,
                    connector.Type,
                    false,
                    "inactive",
                    null,
                    null));
                continue;
            }
            if (!types.ContainsKey(connector.Type))
            {
                result.Add(new ConnectorHealth(
                    connector.Id,
                    connector.Type,
                    true,
                    "failed",
                    "unknown_connector_type",
                    null));
                continue;
            }

            if (!IsServiceConnectorType(connector.Type))
            {
                var setup = ((IReadOnlyDictionary<int, ConnectorStartRecord>)_setupFailures)
                    .TryGetValue(connector.Id, out var setupRecord);
                result.Add(setup && setupRecord is not null
                    ? new ConnectorHealth(
                        connector.Id,
                        connector.Type,
                        true,
                        setupRecord!.State,
                        setupRecord.FailureType,
                        setupRecord.At)
                    : new ConnectorHealth(
                        connector.Id,
                        connector.Type,
                        true,
                        ("scheduled"),
                        null,
                        null));
                continue;
            }

            // An i3 rejection is reported before the owner's view or the live state, so the
            // rejection cannot be hidden by an old instance that is still running.
            if (i3Rejections.Contains(connector.Id))
            {
                result.Add(new ConnectorHealth(
                    connector.Id,
                    connector.Type,
                    true,
                    ("failed"),
                    "I3EndpointRejected",
                    null));
            }
            else if (_packagedSipyOwner?.OwnsSipy == true
                && SipyPackagedAgentOwner.IsSipy(connector))
            {
                result.Add(new ConnectorHealth(
                    connector.Id,
                    connector.Type,
                    true,
                    _packagedSipyOwner.IsRunning(connector.Id) ? "started" : "not_running",
                    null,
                    null));
            }
            else
            {
                result.Add(ServiceConnectorHealth(connector));
            }
        }

        // Preserve diagnostics for a rejected provider even when the updater treats
        // the structurally invalid row as an omitted desired instance.
        foreach (var rejected in _i3RejectedConnectorStates.Where(state =>
            configuration.Connectors.All(connector => connector.Id != state.Id)))
        {
            // A rejected connector that is missing from the configuration stays visible, as failed
            // if it was active or inactive otherwise.
            result.Add(rejected.Active
                ? new ConnectorHealth(
                    rejected.Id,
                    "SIPY_AUDIO",
                    true,
                    ("failed"),
                    "I3EndpointRejected",
                    null)
                : new ConnectorHealth(rejected.Id, "SIPY_AUDIO", false, "inactive", null, null));
        }

        return result;
    }

    /// <summary>
    /// Checks in order: a connector that is not registered shows its setup failure or
    /// "not_started"; then a type mismatch, a stop in progress and a failed stop. After that the
    /// start outcome decides, with the CentralSquareEnterpriseConnector type mapped separately and
    /// any other "started" connector checked against the live running state.
    /// </summary>
    private ConnectorHealth ServiceConnectorHealth(ConnectorDto connector)
    {
        if (!(_serviceConnectors.TryGetValue(connector.Name, out var connectorValue)
            && connectorValue is IServiceConnector serviceConnector))
        {
            return ((IReadOnlyDictionary<int, ConnectorStartRecord>)_setupFailures)
                    .TryGetValue(connector.Id, out var setupFailure)
                   && setupFailure is not null
                ? new ConnectorHealth(
                    connector.Id,
                    connector.Type,
                    true,
                    setupFailure.State,
                    setupFailure.FailureType,
                    setupFailure.At)
                : new ConnectorHealth(
                    connector.Id,
                    connector.Type,
                    true,
                    ("not_started"),
                    null,
                    null);
        }

        // Triggers when the configured type under this name differs from the type the instance was
        // created for, compared case-insensitively.
        if (_createdForType.TryGetValue(serviceConnector, out var createdAsType)
            && !String.Equals(createdAsType, connector.Type, StringComparison.OrdinalIgnoreCase))
        {
            return new ConnectorHealth(
                connector.Id,
                connector.Type,
                true,
                ("failed"),
                "connector_type_mismatch",
                null);
        }
        var tracked = TrackedStopState(serviceConnector);
        if (tracked == TrackedStop.InProgress)
        {
            return new ConnectorHealth(
                connector.Id,
                connector.Type,
                true,
                ("not_running"),
                null,
                null);
        }
        if (tracked == TrackedStop.Failed)
        {
            return new ConnectorHealth(
                connector.Id,
                connector.Type,
                true,
                ("failed"),
                "stop_failed",
                null);
        }
        _startRecords.TryGetValue(serviceConnector, out var startRecord);
        var outcome = LatestStartOutcome(serviceConnector, startRecord);
        if (outcome is null)
        {
            return new ConnectorHealth(
                connector.Id,
                connector.Type,
                true,
                ("not_started"),
                null,
                null);
        }

        if (outcome.State == "started"
            && serviceConnector is ObmeNo.Connectors.CAD.CentralSquareEnterprise.CentralSquareEnterpriseConnector centralSquare)
        {
            return CentralSquareHealth(connector, centralSquare, outcome);
        }

        // A connector whose start succeeded but is no longer running, such as a Location connector
        // with IsRunning false, is reported as "not_running" with the original time.
        var state = outcome.State == "started" && !IsServiceConnectorRunning(connector)
            ? ("not_running")
            : outcome.State;
        return new ConnectorHealth(
            connector.Id,
            connector.Type,
            true,
            state,
            outcome.FailureType,
            outcome.At);
    }

    /// <summary>
    /// Translates the Central Square worker's latched state into connector health so the
    /// fleet dashboard reports "failed" instead of "not_running" for a permanent fault.
    /// </summary>
    private static ConnectorHealth CentralSquareHealth(
        ConnectorDto connector,
        ObmeNo.Connectors.CAD.CentralSquareEnterprise.CentralSquareEnterpriseConnector centralSquare,
        ConnectorStartRecord outcome)
    {
        string state;
        string? failureType;
        // A latched worker fault is "failed", with the failure type taken from the worker state.
        // Otherwise Stopped maps to "not_running", Ready to "started", and any other state to
        // "starting".
        if (centralSquare.HasWorkerFault)
        {
            failureType = centralSquare.State switch
            {
                ObmeNo.Connectors.CAD.CentralSquareEnterprise.CstWorkerState.LoginFailed =>
                    "worker_login_failed",
                ObmeNo.Connectors.CAD.CentralSquareEnterprise.CstWorkerState.ConfigurationError =>
                    "worker_configuration_error",
                _ => "worker_fault"
            };
            state = "failed";
        }
        else
        {
            (state, failureType) = centralSquare.State switch
            {
                // The worker is stopped while the connector is still active: report Stopped, not OK.
                ObmeNo.Connectors.CAD.CentralSquareEnterprise.CstWorkerState.Stopped
                    => ("not_running", (string?)null),
                ObmeNo.Connectors.CAD.CentralSquareEnterprise.CstWorkerState.Ready
                    => ("started", null),
                _ => ("starting", null)
            };
        }

        return new ConnectorHealth(
            connector.Id,
            connector.Type,
            true,
            state,
            failureType,
            outcome.At);
    }

    /// <summary>
    /// Prefers the connector's own start outcome. The tracked record is used when the connector
    /// reports none, or reports NotStarted after a tracked start failed, so a real failure is not
    /// masked. Started and Failed map directly; any other state becomes "starting".
    /// </summary>
    private static ConnectorStartRecord? LatestStartOutcome(
        IServiceConnector connector,
        ConnectorStartRecord? record)
    {
        var outcome = (connector as IReportsStartOutcome)?.LatestStartOutcome;
        if (outcome is null
            || (outcome.State == StartOutcomeState.NotStarted && record?.State == "failed"))
        {
            return record;
        }

        return outcome.State switch
        {
            StartOutcomeState.Started => new ConnectorStartRecord(
                ("started"),
                null,
                outcome.At),
            StartOutcomeState.Failed => new ConnectorStartRecord(
                ("failed"),
                outcome.FailureReason,
                outcome.At),
            _ => new ConnectorStartRecord(
                ("starting"),
                null,
                outcome.At)
        };
    }

    /// <summary>
    /// State is one of the lowercase labels used in health rows. At is when that state was
    /// recorded.
    /// </summary>
    private sealed record ConnectorStartRecord(
        string State,
        string? FailureType,
        DateTimeOffset At);

    /// <summary>
    /// Sums live media activity by family over registered and stop-tracked connectors. A stopping
    /// connector counts as a measured zero; a read failure counts as unmeasured. For packaged SIPY,
    /// each active connector is read from the owner, waiting about one second, and an unfinished
    /// read counts as unmeasured under "sipy".
    /// </summary>
    public AgentActivity GetLiveMediaActivity()
    {
        var families = new Dictionary<string, FamilyTotals>(StringComparer.Ordinal);
        var connectors = _serviceConnectors.Values.ToArray();
        HashSet<IConnector> tracked;
        // The stop-tracked set is copied under the lock, so the loop below works on a fixed
        // snapshot.
        lock (_stopping)
        {
            tracked = new HashSet<IConnector>(
                _stopping.Keys.Concat(_stopFailed),
                ReferenceEqualityComparer.Instance);
        }
        // Connectors that have already left the registry but are still stopping are included. The
        // reference comparer keeps any instance from being counted twice.
        foreach (var connector in connectors.Concat(tracked).Distinct<IConnector>(ReferenceEqualityComparer.Instance))
        {
            if (connector is not ILiveMediaActivitySource source)
            {
                continue;
            }

            if (tracked.Contains(connector))
            {
                // Activity under a stopping label is stale: a record the worker admits
                // after draining is relabeled as the next worker generation, and Stop()
                // disposes pjsua so its channels never close. Report measured-zero while
                // the transition completes and clears normally on the next measurement.
                Totals(families, source.MediaFamily).Add(new LiveMediaActivity(0));

                continue;
            }

            LiveMediaActivity activity;
            try
            {
                activity = source.GetLiveMediaActivity();
            }
            catch (Exception ex)
            {
                // A defect in one connector must not discard measurable activity from the rest.
                _logger.Warning(
                    "Live media activity could not be read for {ConnectorName}; exception type={ExceptionType}",
                    connector.Configuration?.Name,
                    ex.GetType().FullName);
                activity = new LiveMediaActivity(null);
            }

            // An active external connector must positively report an empty media gap. Legacy
            // or inactive connectors may still omit the count because they are not asserted idle.
            if (IsStopTracked(connector))
            {
                activity = new LiveMediaActivity(null);
            }
            // Inactive connectors are included only if they report sessions, so an idle inactive
            // connector does not inflate the connector count.
            if (connector.Configuration?.IsActive == true || activity.ActiveSessions != 0)
            {
                Totals(families, source.MediaFamily).Add(activity);
            }
        }
        if (_packagedSipyOwner?.OwnsSipy == true)
        {
            var packagedReadTasks = (_lastAgentConfiguration?.Connectors ?? new System.Collections.Generic.List<ConnectorDto>())
                .Where(connector => connector.IsActive && SipyPackagedAgentOwner.IsSipy(connector))
                .Select(connector => ReadPackagedActiveWorkAsync(_packagedSipyOwner, connector.Id))
                .ToArray();
            // Waits at most PackagedActivityTimeout for all reads together. Failed reads surface
            // as an AggregateException that is ignored, and each task's own state is checked
            // below.
            try { Task.WaitAll(packagedReadTasks, PackagedActivityTimeout); }
            catch (AggregateException) { }
            foreach (var packagedReadTask in packagedReadTasks)
            {
                Totals(families, "sipy").Add(new LiveMediaActivity(
                    packagedReadTask.IsCompletedSuccessfully
                        ? packagedReadTask.Result
                        : null));
            }
        }
        return AgentActivities.Summarize(families.Select(pair => new MediaFamilyActivity(
            pair.Key, pair.Value.Connectors, pair.Value.Sessions, pair.Value.LastMediaAt)));
    }

    /// <summary>
    /// A synchronous throw from the owner becomes a null result, so one bad read does not stop the
    /// others from being started.
    /// </summary>
    private static Task<int?> ReadPackagedActiveWorkAsync(
        IPackagedSipyAgentOwner owner,
        int connectorId)
    {
        try
        {
            return owner.ReadActiveWorkAsync(connectorId, PackagedActivityTimeout);
        }
        catch (Exception)
        {
            return Task.FromResult<int?>(null);
        }
    }

    /// <summary>
    /// Gets or creates the totals for a family, so the first Add for a new family needs no separate
    /// setup.
    /// </summary>
    private static FamilyTotals Totals(Dictionary<string, FamilyTotals> families, string family)
    {
        if (!families.TryGetValue(family, out var totals))
        {
            totals = new FamilyTotals();
            families[family] = totals;
        }
        return totals;
    }

    /// <summary>
    /// One second, used both as each owner read's timeout and as the overall wait for all of them.
    /// </summary>
    private static readonly TimeSpan PackagedActivityTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Accumulates one family. Each Add counts a connector. Any unmeasured reading makes Sessions
    /// null for the whole family, and LastMediaAt keeps the latest time seen. Example: readings 2,
    /// 3 and unmeasured give 3 connectors and null sessions.
    /// </summary>
    private sealed class FamilyTotals
    {
        private bool _unmeasured;
        private int _sessions;

        public int Connectors { get; private set; }
        public int? Sessions => _unmeasured ? null : _sessions;
        public DateTimeOffset? LastMediaAt { get; private set; }

        public void Add(LiveMediaActivity activity)
        {
            Connectors++;
            if (activity.ActiveSessions is { } sessions)
            {
                _sessions += sessions;
            }
            else
            {
                _unmeasured = true;
            }
            if (activity.LastMediaAt is { } at && (LastMediaAt is null || at > LastMediaAt))
            {
                LastMediaAt = at;
            }
        }
    }
}
