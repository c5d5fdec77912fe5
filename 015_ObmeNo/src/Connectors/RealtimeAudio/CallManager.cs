/*
 * CallManager keeps one registry of live call sessions keyed by call ID, a map from dialog call
 * IDs to session IDs, per-call semaphores and last-processed CSeq entries, and builds helper
 * services that share those same dictionaries. Most public methods forward to those services,
 * while ending a call runs here: the lifecycle service ends it, the session is removed and
 * disposed, then per-call resources are cleaned up under that call's semaphore. Initialize must
 * run before InitiateCall does any work. Static counters record how many managers were created and
 * how many are still undisposed. DisposeAsync tears down sessions, collections, services and
 * semaphores in that order.
 */
using System.Collections.Concurrent;
using ObmeNo.Connectors.RealtimeAudio.Services;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using SIPSorcery.SIP;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio;

/// <summary>
/// Orchestrator for call management operations - slimmed down version
/// </summary>
public class CallManager : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Taken from the shared counter inside the constructor's lock, so parallel constructions never
    /// get the same ID; it is stamped on every log entry through the logger context.
    /// </summary>
    private readonly int _instanceId;
    /// <summary>
    /// Shared by all instances and only ever incremented, so it counts managers created;
    /// _activeInstances goes up here and down on disposal, e.g. three created and one disposed
    /// gives 3 total and 2 active.
    /// </summary>
    private static int _instanceCounter = 0;
    private static int _activeInstances = 0;
    /// <summary>
    /// Guards both static counters in the constructor, GetInstanceStats and DisposeAsync.
    /// </summary>
    private static readonly object _counterLock = new object();

    // Core collections
    private readonly ConcurrentDictionary<string, CallSession> _sessions = new();
    /// <summary>
    /// Filled by AssociateDialogWithSession so TryGetCall can resolve a dialog call ID to its
    /// owning session.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _dialogToSessionMap = new();
    /// <summary>
    /// Also handed to the cleanup service; EndCallInternal removes and disposes a call's semaphore
    /// once that call's resources are cleaned up.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _callLocks = new();
    /// <summary>
    /// Handed to the cleanup service as well; this class itself only clears it on disposal.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SIPMessageTypesEnum requestOrResponse, int cseq, SIPMethodsEnum sipMethod, string prackId)> _lastProcessedCSeq = new();

    // Services
    private readonly ILogger _logger;
    private readonly SdpProcessor _sdpProcessor;
    /// <summary>
    /// Receives the live _sessions dictionary, so correlation sees sessions as they are added and
    /// removed.
    /// </summary>
    private readonly B2BUACorrelationService _b2BUACorrelationService;
    private readonly PositionManager _positionManager;
    /// <summary>
    /// The lifecycle service gets a delegate rather than a collection, so every call re-reads
    /// ActiveCalls.
    /// </summary>
    private readonly CallLifecycleService _callLifecycleService;
    /// <summary>
    /// Receives all four shared collections plus EndCallInternal, so calls it ends go through the
    /// same ending path as EndCall.
    /// </summary>
    private readonly CallCleanupService _callCleanupService;

    /// <summary>
    /// Set once by Initialize and never reset.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// Set only after DisposeAsync finishes without throwing; UpdatePositions and DisposeAsync
    /// check it.
    /// </summary>
    private bool _disposed = false;
    /// <summary>
    /// Serialises only the removal of a session from _sessions in EndCallInternal.
    /// </summary>
    private readonly Lock _lockCleanup = new();

    public CallManager(
        ILogger logger, 
        AppConnectService appConnectService,
        TelemetryHelper telemetryHelper,
        SdpProcessor sdpProcessor)
    {
        lock (_counterLock)
        {
            _instanceCounter++;
            _activeInstances++;
            _instanceId = _instanceCounter;
        }
        
        // Every message from this instance and its services carries the instance ID.
        _logger = logger.ForContext<CallManager>().ForContext("CallManagerInstanceId", _instanceId);
        _sdpProcessor = sdpProcessor;
        
        // Initialize services
        _b2BUACorrelationService = new B2BUACorrelationService(_logger, _sessions);
        _positionManager = new PositionManager(_logger);
        _callLifecycleService = new CallLifecycleService(_logger, appConnectService, telemetryHelper,
            () => ActiveCalls);
        _callCleanupService = new CallCleanupService(_logger, _sessions, _dialogToSessionMap,
            _callLocks, _lastProcessedCSeq, EndCallInternal);

        _logger.Information("CallManager instance created - InstanceId: {InstanceId}, Active instances: {ActiveInstances}, Total instances created: {TotalInstances}",
            _instanceId, _activeInstances, _instanceCounter);
    }

    #region Initialization

    /// <summary>
    /// A second call only logs a warning, so the connector and disableCleanup passed later are
    /// ignored.
    /// </summary>
    public void Initialize(ConnectorDto connector, bool disableCleanup)
    {
        if (_initialized)
        {
            _logger.Warning("CallManager already initialized");
            return;
        }

        _callLifecycleService.Initialize(connector);
        _callCleanupService.Initialize(disableCleanup);
        _initialized = true;

        _logger.Information("CallManager initialized for connector {ConnectorName}", connector.Name);
    }

    #endregion

    #region Call Management

    public IEnumerable<CallSession> ActiveCalls => _sessions.Values;

    /// <summary>
    /// Lookup order is session ID first, then dialog map; e.g. with dialog "d1" mapped to "s1",
    /// TryGetCall("d1") misses _sessions, finds "s1" in the map and returns that session.
    /// </summary>
    public bool TryGetCall(string callId, out CallSession callSession)
    {
        // First try direct lookup (SessionCallId)
        if (_sessions.TryGetValue(callId, out callSession))
            return true;

        // Then try dialog mapping (DialogCallId -> SessionCallId)
        if (_dialogToSessionMap.TryGetValue(callId, out var sessionCallId) &&
            _sessions.TryGetValue(sessionCallId, out callSession))
            return true;
            
        _logger.Verbose("CallId: {CallId} - Call session not found", callId);
        
        // A mapping that points at a session already removed also ends here with a null result.
        callSession = null;
        return false;
    }

    public void AssociateDialogWithSession(string dialogCallId, string sessionCallId)
    {
        // The indexer overwrites, so re-associating a dialog points it at the latest session.
        _dialogToSessionMap[dialogCallId] = sessionCallId;
        _logger.Debug("Associated dialog {DialogCallId} with session {SessionCallId}", dialogCallId, sessionCallId);
    }

    public bool TryAddCall(string callId, CallSession callSession)
    {
        // TryAdd refuses a duplicate key and leaves the existing session in place.
        if (_sessions.TryAdd(callId, callSession))
        {
            _logger.Information("CallId: {CallId} - Added new call session", callId);
            return true;
        }
        _logger.Warning("CallId: {CallId} - Failed to add call session, already exists", callId);
        return false;
    }

    #endregion

    #region Call Lifecycle Operations

    public async Task InitiateCall(CallSession callSession)
    {
        if (!_initialized)
        {
            _logger.Warning("CallManager not initialized");
            return;
        }

        await _callLifecycleService.InitiateCall(callSession);
    }

    public void HandleCallRing(CallSession callSession)
    {
        _callLifecycleService.HandleCallRing(callSession);
    }

    /// <summary>
    /// Looks up only by session call ID; a dialog call ID is not resolved through the map here.
    /// </summary>
    public void BeginEndCall(string callId)
    {
        if (!_sessions.TryGetValue(callId, out var callSession))
        {
            _logger.Error("CallId: {CallId} - Could not get call session for end call", callId);
            return;
        }

        _callLifecycleService.BeginEndCall(callId, callSession);
    }

    /// <summary>
    /// hasLock tells the ending path that the caller already holds this call's semaphore.
    /// </summary>
    public async Task<bool> EndCall(CallSession callSession, bool hasLock = false)
    {
        return await EndCallInternal(callSession, hasLock);
    }

    /// <summary>
    /// Steps run in a fixed order: lifecycle end, session removal and disposal, then lock-guarded
    /// resource cleanup and semaphore removal.
    /// </summary>
    private async Task<bool> EndCallInternal(CallSession callSession, bool hasLock = false)
    {
        try
        {
            // 1. Delegate main ending logic to lifecycle service
            var endSuccess = await _callLifecycleService.EndCall(callSession, hasLock);
            
            // A failed lifecycle end is logged but the session is still removed and cleaned up.
            if (!endSuccess)
            {
                _logger.Warning("CallId: {CallId} - Lifecycle service failed to end call", callSession.CallId);
                // Continue with cleanup anyway
            }
            
            // 2. Remove call session from tracking
            bool removed;
            CallSession removedSession;
            lock (_lockCleanup)
            {
                removed = _sessions.TryRemove(callSession.CallId, out removedSession);
            }

            // Only the caller whose TryRemove succeeded disposes the session, so concurrent enders
            // do not dispose it twice.
            if (removed && removedSession != null)
            {
                // Properly dispose the removed session
                try
                {
                    await removedSession.DisposeAsync();
                    _logger.Debug("CallId: {CallId} - Disposed call session", callSession.CallId);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "CallId: {CallId} - Error disposing call session", callSession.CallId);
                }
            }
            
            // 3. Clean up call-specific lock
            if (_callLocks.TryGetValue(callSession.CallId, out var lockObj))
            {
                var lockAcquired = false;
                
                try
                {
                    // When the caller already holds the semaphore, waiting again is skipped.
                    if (!hasLock)
                    {
                        // On a five-second timeout the method returns false with the session
                        // already removed and disposed, but its semaphore and call resources still
                        // in place.
                        lockAcquired = await lockObj.WaitAsync(TimeSpan.FromSeconds(5));
                        if (!lockAcquired)
                        {
                            _logger.Warning("CallId: {CallId} - Could not acquire lock during cleanup", callSession.CallId);
                            return false;
                        }
                    }
                    
                    _callCleanupService.CleanupCallResources(callSession.CallId);
                    
                    // Releases only a hold taken here; a hold owned by a caller that passed
                    // hasLock stays with that caller.
                    if (lockAcquired)
                        lockObj.Release();
                        
                    // Only the thread whose TryRemove succeeds disposes the semaphore.
                    if (_callLocks.TryRemove(callSession.CallId, out _))
                        lockObj.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "CallId: {CallId} - Error during lock cleanup", callSession.CallId);
                    
                    // Release can hit a semaphore already disposed by another path; that exception
                    // is swallowed.
                    if (lockAcquired)
                    {
                        try { lockObj.Release(); }
                        catch (ObjectDisposedException) { /* Expected during cleanup */ }
                    }
                    return false;
                }
            }
            
            _logger.Debug("CallId: {CallId} - Successfully ended and cleaned up", callSession.CallId);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this handler and propagates to the caller.
            _logger.Error(ex, "CallId: {CallId} - Error during call cleanup", callSession.CallId);
            return false;
        }
    }

    #endregion

    #region SDP Processing

    public void UpdateCallSessionUsingSDP(CallSession callSession, string sdpBody, SIPMessageBase sipMessage)
    {
        _sdpProcessor.ProcessSdp(callSession, sdpBody, sipMessage);
    }

    #endregion

    #region Position Management

    public List<Position> GetPositions()
    {
        return _positionManager.GetPositions();
    }

    /// <summary>
    /// Among the position methods, only updating refuses to run after disposal.
    /// </summary>
    public void UpdatePositions(List<Position> positions)
    {
        if (_disposed)
        {
            _logger.Warning("CallManager is disposed, cannot update positions.");
            return;
        }
        _positionManager.UpdatePositions(positions);
    }

    public Position GetPosition(string identifier)
    {
        return _positionManager.GetPosition(identifier);
    }

    public bool TryGetPosition(string identifier, out Position position)
    {
        return _positionManager.TryGetPosition(identifier, out position);
    }

    #endregion

    #region B2BUA Correlation

    /// <summary>
    /// Tries to match an incoming B2BUA leg INVITE to a session already held in _sessions.
    /// </summary>
    public bool TryCorrelateB2BUALeg(SIPRequest b2BUALegInvite, out CallSession existingCallSession)
    {
        return _b2BUACorrelationService.TryCorrelateB2BUALeg(b2BUALegInvite, out existingCallSession);
    }

    public void RegisterB2BUACorrelationKey(CallSession firstLegSession)
    {
        _b2BUACorrelationService.RegisterB2BUACorrelationKey(firstLegSession);
    }

    #endregion

    #region Cleanup Operations

    /// <summary>
    /// The cleanup service ends stale calls through the EndCallInternal delegate it was given.
    /// </summary>
    public async Task<bool> CleanupInactiveCalls()
    {
        return await _callCleanupService.CleanupInactiveCalls();
    }

    public void CleanupOrphanedLocks()
    {
        _callCleanupService.CleanupOrphanedLocks();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Writes the session state, each participant with its RTP sources, and each dialog, all at
    /// Debug level.
    /// </summary>
    private void LogCallSessionState(CallSession callSession)
    {
        // Add detailed logging of the session state
        _logger.Debug("CallId: {CallId} - Current session state:", callSession.CallId);
        _logger.Debug("  State: {State}", callSession.State);
        _logger.Debug("  Participants: {Count}", callSession.GetParticipants().Count);
        foreach (var p in callSession.GetParticipants())
        {
            _logger.Debug("    Participant {Id}: Role={Role}, SIPUri={SIPUri}, RtpSources={Count}", 
                p.Id, p.Role, p.SIPUri, p.RtpSources.Count);
            foreach (var rtp in p.RtpSources)
            {
                _logger.Debug("      RtpSource: {Ip}:{Port} (Dialog={DialogId}, Codec={Codec})",
                    rtp.Ip, rtp.Port, rtp.DialogId, rtp.Codec);
            }
        }
        _logger.Debug("  Dialogs: {Count}", callSession.GetDialogs().Count);
        foreach (var d in callSession.GetDialogs())
        {
            _logger.Debug("    Dialog {Id}: {FromParticipantId} -> {ToParticipantId} (Active={IsActive})",
                d.Id, d.FromParticipantId, d.ToParticipantId, d.IsActive);
        }
    }

    #endregion

    #region Diagnostics

    /// <summary>
    /// Gets comprehensive diagnostic information about the CallManager state
    /// </summary>
    public CallManagerDiagnostics GetDiagnostics()
    {
        // Each count is read separately, so under concurrent changes the figures may come from
        // slightly different moments.
        return new CallManagerDiagnostics
        {
            ActiveSessions = _sessions.Count,
            DialogMappings = _dialogToSessionMap.Count,
            CallLocks = _callLocks.Count,
            ProcessedCSeqEntries = _lastProcessedCSeq.Count,
            Positions = _positionManager.Count,
            B2BUACorrelations = _b2BUACorrelationService.GetActiveCorrelationCount(),
            CleanupStats = _callCleanupService.GetCleanupStats(),
            IsInitialized = _initialized,
            InstanceId = _instanceId,
            ActiveInstances = _activeInstances,
            TotalInstancesCreated = _instanceCounter
        };
    }
    
    /// <summary>
    /// Gets static instance tracking information
    /// </summary>
    public static (int activeInstances, int totalInstancesCreated) GetInstanceStats()
    {
        // Reads both counters under the same lock so the pair is consistent.
        lock (_counterLock)
        {
            return (_activeInstances, _instanceCounter);
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Blocks the calling thread until the asynchronous disposal completes and rethrows its
    /// exceptions.
    /// </summary>
    public void Dispose()
    {
        // Synchronous dispose - delegate to DisposeAsync
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        _logger.Information("Disposing CallManager");
        // A repeat call after a completed disposal only logs a warning.
        if (_disposed)
        {
            _logger.Warning("CallManager already disposed");
            return;
        }

        try
        {
            // Dispose all call sessions and wait for completion
            var sessionDisposalTasks = new List<Task>();
            // ToList takes a copy so the loop is not iterating the dictionary it later clears.
            foreach (var session in _sessions.Values.ToList())
            {
                try
                {
                    // Async disposals are collected and awaited together; synchronous ones run
                    // inline.
                    if (session is IAsyncDisposable asyncDisposable)
                    {
                        sessionDisposalTasks.Add(asyncDisposable.DisposeAsync().AsTask());
                    }
                    else
                    {
                        session.Dispose();
                    }
                    _logger.Debug("Disposed call session for CallId: {CallId}", session.CallId);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing call session for CallId: {CallId}", session.CallId);
                }
            }
            
            // Wait for all disposal tasks
            if (sessionDisposalTasks.Count > 0)
            {
                // If any session disposal faults, WhenAll throws, the outer handler rethrows, and
                // _disposed stays false.
                await Task.WhenAll(sessionDisposalTasks).ConfigureAwait(false);
            }
            
            // Clear all collections
            _sessions.Clear();
            _dialogToSessionMap.Clear();
            _lastProcessedCSeq.Clear();
            
            // Dispose services
            _callCleanupService.Dispose();
            // Services are disposed before the call semaphores, which the cleanup service also
            // holds.
            _positionManager.Dispose();
            
            // Dispose call locks
            foreach (var lockObj in _callLocks.Values)
            {
                try
                {
                    lockObj.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing call lock");
                }
            }
            // Cleared after disposing each semaphore so no entry survives with a live handle.
            _callLocks.Clear();
            
            _disposed = true;
            
            // Update instance counter
            lock (_counterLock)
            {
                // Decremented only on a disposal that got this far, so a failed disposal leaves
                // the instance counted as active.
                _activeInstances--;
            }
            
            _logger.Information("CallManager disposed successfully - InstanceId: {InstanceId}, Active instances: {ActiveInstances}, Total instances ever created: {TotalInstances}",
                _instanceId, _activeInstances, _instanceCounter);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during CallManager disposal");
            throw;
        }
        
        // Reached only when disposal did not throw.
        GC.SuppressFinalize(this);
    }

    #endregion
}

/// <summary>
/// Snapshot of the CallManager state returned by <see cref="CallManager.GetDiagnostics"/>
/// </summary>
public class CallManagerDiagnostics
{
    public int ActiveSessions { get; set; }
    public int DialogMappings { get; set; }
    public int CallLocks { get; set; }
    public int ProcessedCSeqEntries { get; set; }
    public int Positions { get; set; }
    public int B2BUACorrelations { get; set; }
    /// <summary>
    /// Filled from the cleanup service at snapshot time; the type allows null.
    /// </summary>
    public CallCleanupStats? CleanupStats { get; set; }
    public bool IsInitialized { get; set; }
    public int InstanceId { get; set; }
    /// <summary>
    /// Copied from the shared static counter, so it covers all instances, not just this one.
    /// </summary>
    public int ActiveInstances { get; set; }
    public int TotalInstancesCreated { get; set; }
}
