using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObmeNo.Models.Realtime;
using Serilog;
using SIPSorcery.SIP;

namespace ObmeNo.Connectors.RealtimeAudio.Services
{
    /// <summary>
    /// Service responsible for call cleanup operations including inactive call detection and resource management
    /// </summary>
    public class CallCleanupService : IDisposable
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, CallSession> _sessions;
        private readonly ConcurrentDictionary<string, string> _dialogToSessionMap;
        /// <summary>
        /// All four dictionaries are shared with the caller; removing entries here changes the
        /// state the caller sees.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _callLocks;
        private readonly ConcurrentDictionary<string, (SIPMessageTypesEnum type, int cseq, SIPMethodsEnum method, string toTag)> _lastProcessedCSeq;
        /// <summary>
        /// The handler ends the call; the bool passed is false from the cleanup loop.
        /// </summary>
        private readonly Func<CallSession, bool, Task<bool>> _endCallHandler;
        
        private Timer? _inactivityTimer;
        private bool _disableCleanup;
        /// <summary>
        /// These flags are plain fields written and read from timer threads without locking.
        /// </summary>
        private bool _disposed;

        // Configuration constants
        private const int InactivityCheckInterval = 10; // seconds
        /// <summary>
        /// Ending or cancelled calls get 5 seconds after their last activity, and all other calls
        /// 30 seconds, so a call quiet for 31 seconds is swept on the next 10-second tick.
        /// </summary>
        private const int InactivityThreshold = 30; // seconds
        private const int TerminalStateGracePeriodSeconds = 5;

        public CallCleanupService(
            ILogger logger,
            ConcurrentDictionary<string, CallSession> sessions,
            ConcurrentDictionary<string, string> dialogToSessionMap,
            ConcurrentDictionary<string, SemaphoreSlim> callLocks,
            ConcurrentDictionary<string, (SIPMessageTypesEnum type, int cseq, SIPMethodsEnum method, string toTag)> lastProcessedCSeq,
            Func<CallSession, bool, Task<bool>> endCallHandler)
        {
            _logger = logger.ForContext<CallCleanupService>();
            _sessions = sessions;
            _dialogToSessionMap = dialogToSessionMap;
            _callLocks = callLocks;
            _lastProcessedCSeq = lastProcessedCSeq;
            _endCallHandler = endCallHandler;
        }

        /// <summary>
        /// Initializes the cleanup service with configuration
        /// </summary>
        /// <param name="disableCleanup">Whether cleanup should be disabled</param>
        public void Initialize(bool disableCleanup)
        {
            _disableCleanup = disableCleanup;
            
            if (!_disableCleanup)
            {
                InitializeInactivityTimer();
                _logger.Information("Initialized call cleanup service with {IntervalSeconds}s interval", InactivityCheckInterval);
            }
            else
            {
                _logger.Information("Call cleanup service initialized but cleanup is disabled");
            }
        }

        /// <summary>
        /// Performs cleanup of inactive calls and orphaned resources
        /// </summary>
        /// <returns>True if cleanup completed successfully</returns>
        public async Task<bool> CleanupInactiveCalls()
        {
            // After Dispose or with cleanup disabled, nothing is cleaned and false is returned.
            if (_disableCleanup || _disposed)
            {
                return false;
            }

            try
            {
                // Clean up orphaned locks first
                CleanupOrphanedLocks();

                // Clean up inactive call sessions
                return await CleanupInactiveCallSessions();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during inactive call cleanup");
                return false;
            }
        }

        /// <summary>
        /// Cleans up locks for calls that no longer exist
        /// </summary>
        public void CleanupOrphanedLocks()
        {
            // Locks run first, so a lock whose session was removed is disposed before the session
            // sweep starts.
            var orphanedLocks = _callLocks.Keys
                .Where(callId => !_sessions.ContainsKey(callId))
                .ToList();

            foreach (var callId in orphanedLocks)
            {
                _logger.Verbose("CallId: {CallId} - Cleaning up orphaned lock", callId);
                // Disposing a semaphore that another thread is waiting on or holds can throw
                // there; the error here is only logged.
                RemoveCallLock(callId);
            }

            if (orphanedLocks.Any())
            {
                _logger.Debug("Cleaned up {Count} orphaned locks", orphanedLocks.Count);
            }
        }

        /// <summary>
        /// Removes and disposes a call lock for the specified call ID
        /// </summary>
        /// <param name="callId">The call ID for which to remove the lock</param>
        public void RemoveCallLock(string callId)
        {
            if (_callLocks.TryRemove(callId, out var lockObj))
            {
                try
                {
                    // The lock is already out of the map before disposal, so a failure to dispose
                    // still leaves it removed.
                    lockObj.Dispose();
                    _logger.Debug("CallId: {CallId} - Disposed and removed call lock", callId);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "CallId: {CallId} - Error disposing call lock", callId);
                }
            }
        }

        /// <summary>
        /// Cleans up all resources associated with a call
        /// </summary>
        /// <param name="callId">The call ID to clean up</param>
        public void CleanupCallResources(string callId)
        {
            // Clean up dialog mappings
            var dialogsToRemove = _dialogToSessionMap
                .Where(kvp => kvp.Value == callId)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var dialogId in dialogsToRemove)
            {
                _dialogToSessionMap.TryRemove(dialogId, out _);
                _logger.Debug("CallId: {CallId} - Removed dialog mapping for {DialogId}", callId, dialogId);
            }

            // Clean up CSeq tracking
            _lastProcessedCSeq.TryRemove(callId, out _);

            // Clean up call locks
            RemoveCallLock(callId);

            _logger.Debug("CallId: {CallId} - Cleaned up all associated resources", callId);
        }

        #region Private Methods

        /// <summary>
        /// Initializes the inactivity check timer
        /// </summary>
        private void InitializeInactivityTimer()
        {
            // The first check fires 10 seconds after Initialize, then every 10 seconds; ticks can
            // overlap when one sweep runs longer than the interval.
            _inactivityTimer = new Timer(
                _ => CleanupInactiveCallsSafe(),
                null,
                TimeSpan.FromSeconds(InactivityCheckInterval),
                TimeSpan.FromSeconds(InactivityCheckInterval));
        }

        /// <summary>
        /// Safe wrapper for timer callback to prevent exceptions from crashing the timer
        /// </summary>
        private async void CleanupInactiveCallsSafe()
        {
            try
            {
                await CleanupInactiveCalls();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to cleanup inactive calls safely");
            }
        }

        /// <summary>
        /// Cleans up inactive call sessions
        /// </summary>
        /// <returns>True if cleanup completed successfully</returns>
        private async Task<bool> CleanupInactiveCallSessions()
        {
            var now = DateTime.UtcNow;
            var inactiveCalls = _sessions
                .Where(kvp =>
                {
                    var session = kvp.Value;
                    // FromBinary of the raw Ticks drops the Kind of LastActivity, so the
                    // comparison with UtcNow assumes LastActivity holds UTC.
                    DateTime lastActivity = DateTime.FromBinary(session.LastActivity.Ticks);
                    
                    // Check for sessions that should be cleaned up
                    return session.State switch
                    {
                        // If call is ending/cancelled, give it a short grace period for final SIP messages
                        CallSession.CallState.Ending or CallSession.CallState.Cancelled => 
                            (now - lastActivity).TotalSeconds > TerminalStateGracePeriodSeconds,
                        
                        // For other states, use the inactivity threshold
                        _ => (now - lastActivity).TotalSeconds > InactivityThreshold
                    };
                })
                .Select(kvp => kvp.Key)
                .ToList();
                
            if (!inactiveCalls.Any())
            {
                return true;
            }
            
            _logger.Debug("Found {Count} inactive calls to cleanup", inactiveCalls.Count);
            
            foreach (var callId in inactiveCalls)
            {
                // The session can be removed between the scan and this lookup; in that case only
                // the resource cleanup below runs.
                if (_sessions.TryGetValue(callId, out var session))
                {
                    var cleanupReason = session.State switch
                    {
                        CallSession.CallState.Ending => "marked for ending",
                        CallSession.CallState.Cancelled => "cancelled",
                        _ => "inactive"
                    };
                    
                    _logger.Information("CallId {CallId} - Cleanup loop ending - Reason: {Reason}", 
                        session.CallId, cleanupReason);
                    
                    try
                    {
                        // Perform the actual cleanup with lock (use the passed method)
                        await _endCallHandler(session, false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "CallId: {CallId} - Error during cleanup end call", callId);
                    }
                }
                
                // Clean up associated resources
                CleanupCallResources(callId);
            }

            return true;
        }

        #endregion

        #region Monitoring and Statistics

        /// <summary>
        /// Gets cleanup statistics for monitoring
        /// </summary>
        /// <returns>Statistics about active resources</returns>
        public CallCleanupStats GetCleanupStats()
        {
            return new CallCleanupStats
            {
                ActiveSessions = _sessions.Count,
                DialogMappings = _dialogToSessionMap.Count,
                CallLocks = _callLocks.Count,
                ProcessedCSeqEntries = _lastProcessedCSeq.Count,
                CleanupEnabled = !_disableCleanup
            };
        }

        #endregion

        #region Dispose Pattern

        public void Dispose()
        {
            // Only the timer is released; the shared dictionaries stay owned by the caller.
            if (_disposed) return;
            
            _logger.Information("Disposing CallCleanupService");
            
            // Dispose the inactivity timer
            _inactivityTimer?.Dispose();
            
            _disposed = true;
        }

        #endregion
    }

    /// <summary>
    /// Statistics about cleanup resources
    /// </summary>
    public class CallCleanupStats
    {
        public int ActiveSessions { get; set; }
        public int DialogMappings { get; set; }
        public int CallLocks { get; set; }
        public int ProcessedCSeqEntries { get; set; }
        public bool CleanupEnabled { get; set; }
    }
}
