/*
 * Streams RTP messages for Pelvirel calls over one WebSocket connection per MaxCT GUID, keeping
 * per-call state in a concurrent dictionary that most public methods create on first touch.
 * ConnectForCallAsync opens the connection once the session has an AssistCallId, completes the
 * open signal and flushes messages buffered before the socket was ready. SendRtpPacket sends
 * directly when the connection is open and otherwise buffers up to a fixed limit. Each sent or
 * buffered message raises a per-call counter that NotifyMessageSent lowers; the drained signal
 * completes once capture is marked complete and the counter reaches zero. DisconnectForCallAsync
 * removes a call's state, and Dispose cancels every pending wait.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Connectors.PELVIREL.Models;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;
using Serilog;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// Manages WebSocket connections for Pelvirel calls,
/// ensuring each MaxCT-GUID receives its own connection and outbound queue.
/// </summary>
public class PelvirelWebSocketManager : IWebSocketConnectionManager, IDisposable
{
    /// <summary>
    /// Cap on messages held per call while no open connection exists; once reached, the oldest is
    /// dropped so the 10000 newest survive.
    /// </summary>
    private const int PreConnectionQueueLimit = 10000;
    private readonly StartupArgs _startupArgs;
    private readonly TelemetryHelper _telemetryHelper;
    private readonly ConnectorMetricsContext _metricsContext;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by MaxCT GUID with ordinal comparison; entries are removed only by
    /// DisconnectForCallAsync or Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, CallState> _callStates;
    /// <summary>
    /// Volatile so that ConnectForCallAsync and SendRtpPacket on other threads see the flag once
    /// Dispose sets it.
    /// </summary>
    private volatile bool _disposed;

    public PelvirelWebSocketManager(
        ILogger logger,
        StartupArgs startupArgs,
        TelemetryHelper telemetryHelper,
        ConnectorMetricsContext metricsContext,
        RecoveryAudioBuffer? recoveryAudioBuffer = null)
    {
        _startupArgs = startupArgs;
        _telemetryHelper = telemetryHelper;
        _metricsContext = metricsContext;
        _logger = logger.ForContext<PelvirelWebSocketManager>();
        RecoveryAudioBuffer = recoveryAudioBuffer;
        _callStates = new ConcurrentDictionary<string, CallState>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Durable recovery audio buffer. <c>null</c> when durability is disabled.
    /// </summary>
    internal RecoveryAudioBuffer? RecoveryAudioBuffer { get; }

    private CallState GetOrCreateState(string maxCtGuid)
    {
        // GetOrAdd keeps a single CallState per GUID, so a waiter that arrives before the connect
        // call observes the same OpenTcs that the connect later completes.
        return _callStates.GetOrAdd(maxCtGuid, static _ => new CallState());
    }

    public async Task<bool> WaitUntilOpenAsync(string maxCtGuid, TimeSpan timeout)
    {
        CallState state = GetOrCreateState(maxCtGuid);
        // Returns true only if OpenTcs finishes with true before the timeout; an elapsed timeout
        // yields false, and the delay task is simply abandoned.
        Task completed = await Task.WhenAny(state.OpenTcs.Task, Task.Delay(timeout));
        return ReferenceEquals(completed, state.OpenTcs.Task) && state.OpenTcs.Task.Result;
    }

    public async Task<bool> WaitUntilDrainedAsync(string maxCtGuid, TimeSpan timeout)
    {
        CallState state = GetOrCreateState(maxCtGuid);
        Task completed = await Task.WhenAny(state.DrainedTcs.Task, Task.Delay(timeout));
        return ReferenceEquals(completed, state.DrainedTcs.Task) && state.DrainedTcs.Task.Result;
    }

    public void NotifyCaptureComplete(string maxCtGuid)
    {
        CallState state = GetOrCreateState(maxCtGuid);
        // Drained needs both CaptureComplete and a zero counter, so whichever of this method and
        // NotifyMessageSent runs last completes it; TrySetResult keeps the log to a single line.
        state.CaptureComplete = true;
        
        // If all messages were already sent before capture completed, signal drained now
        if (state != null && state.CaptureComplete && state.QueuedMessageCount == 0 && state.DrainedTcs.TrySetResult(true))
        {
            _logger.Information("RTP drain complete for {MaxCtGuid} - all messages sent", maxCtGuid);
        }
    }

    public void NotifyMessageSent(string maxCtGuid)
    {
        if (!_callStates.TryGetValue(maxCtGuid, out CallState? state))
        {
            return;
        }

        // Each call lowers the counter by one: three queued messages give 2, 1, 0, and the zero
        // case can complete the drain below.
        long remaining = state.DecrementQueuedCount();
        if (remaining < 0)
        {
            _logger.Warning("Queued message count went negative ({Count}) for {MaxCtGuid}; resetting counter", remaining, maxCtGuid);
            state.ResetQueuedCount();
        }

        // Log drain progress every 2000 messages
        if (remaining > 0 && remaining % 2000 == 0)
        {
            _logger.Debug("Drain progress for {MaxCtGuid}: {Count} messages remaining", maxCtGuid, remaining);
        }

        // Re-reads QueuedMessageCount instead of using remaining, so a counter just reset from a
        // negative value also counts as drained.
        if (state != null && state.CaptureComplete && state.QueuedMessageCount == 0 && state.DrainedTcs.TrySetResult(true))
        {
            _logger.Information("RTP drain complete for {MaxCtGuid} - all messages sent", maxCtGuid);
        }
    }

    public void NotifyConnectionQueueDrop(string connectionQueueOverflow, string captureId)
    {
    }

    public void NotifyConnectionError(string socketNotOpen)
    {
    }

    public void HandleFatalConnectionError(string reason, string captureId, WebSocketCloseStatus? closeStatus = null, string? closeDescription = null)
    {
    }

    public void NotifySendDuration(double elapsedTotalMilliseconds, string name)
    {
    }

    public void NotifyWebSocketBatch(int processed, int payloadBytes)
    {
    }

    public async Task ConnectForCallAsync(PelvirelLrdiSession session)
    {
        if (_disposed)
        {
            _logger.Debug("Ignoring WebSocket connect request for {MaxCtGuid} because manager is disposed", session.MaxCtGuid);
            return;
        }

        if (string.IsNullOrWhiteSpace(session.AssistCallId))
        {
            _logger.Debug("Deferring WebSocket connect for {MaxCtGuid} - AssistCallId not ready", session.MaxCtGuid);
            return;
        }

        // State may already exist from earlier waits or buffered frames, whose queue is flushed
        // below.
        CallState state = GetOrCreateState(session.MaxCtGuid);
        // Cheap early exit; a concurrent connect that passes this check is resolved by the
        // compare-exchange below.
        if (state.Connection != null)
        {
            _logger.Debug("WebSocket connection already established for {MaxCtGuid}; skipping connect", session.MaxCtGuid);
            return;
        }

        CallWebSocketConnection? connection = null;
        try
        {
            // A new random client id per connection attempt.
            string clientId = $"{Guid.NewGuid()}@pelvirel.sip";
            connection = new CallWebSocketConnection(
                _logger,
                clientId,
                session.MaxCtGuid,
                session.AssistCallId,
                _startupArgs,
                this);

            // Publishes the connection only if the slot is still empty; the losing caller
            // disconnects its own instance and leaves the winner alone.
            CallWebSocketConnection? existing = Interlocked.CompareExchange(ref state.GetConnectionRef(), connection, null);
            if (existing != null)
            {
                _logger.Warning("WebSocket connection already present for {MaxCtGuid} while establishing new one; closing duplicate instance", session.MaxCtGuid);
                await connection.DisconnectAsync().ConfigureAwait(false);
                return;
            }

            _logger.Information(
                "Opening WebSocket connection for Pelvirel call {MaxCtGuid} (AssistCallId={AssistCallId})",
                session.MaxCtGuid,
                session.AssistCallId);

            await connection.ConnectAsync().ConfigureAwait(false);
            // Open is signaled before flushing, so later SendRtpPacket calls send directly; frames
            // buffered during the flush window are caught by the re-check in SendRtpPacket.
            state.OpenTcs.TrySetResult(true);
            RecordWebSocketConnection();

            // Flush any payloads captured before the WebSocket was ready.
            int flushed = 0;
            // Flushed messages were counted when buffered, so the counter is not raised again
            // here.
            while (state.PreConnectionQueue.TryDequeue(out MessageBase? buffered))
            {
                connection.Enqueue(buffered);
                flushed++;
            }

            if (flushed > 0)
            {
                _logger.Information(
                    "Flushed {Count} buffered message(s) into active WebSocket connection for {MaxCtGuid}",
                    flushed,
                    session.MaxCtGuid);
            }
            else
            {
                _logger.Debug(
                    "WebSocket connection opened for {MaxCtGuid} with no buffered messages",
                    session.MaxCtGuid);
            }
        }
        catch (Exception ex)
        {
            // Clears the slot only if it still holds this attempt's connection, which lets a later
            // ConnectForCallAsync retry; OpenTcs stays incomplete, so WaitUntilOpenAsync returns
            // false after its timeout.
            if (ReferenceEquals(state.Connection, connection))
            {
                Interlocked.CompareExchange(ref state.GetConnectionRef(), null, connection);
            }

            if (connection != null)
            {
                try
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                    RecordWebSocketDisconnection("ConnectFailure");
                }
                catch (Exception disconnectEx)
                {
                    _logger.Debug(disconnectEx, "Error during failed WebSocket connect cleanup for {MaxCtGuid}", session.MaxCtGuid);
                }
            }

            _logger.Error(ex, "Failed to connect WebSocket for Pelvirel call {MaxCtGuid}", session.MaxCtGuid);
        }
    }

    public void SendRtpPacket(PelvirelLrdiSession session, RTPMessage rtpMessage)
    {
        if (_disposed)
        {
            return;
        }

        CallState state = GetOrCreateState(session.MaxCtGuid);
        // The direct path requires both a published connection and a successful open; a connection
        // published but still connecting does not qualify, so its frames are buffered.
        if (state.Connection is { } connection && state.OpenTcs.Task.IsCompletedSuccessfully)
        {
            // The counter covers sent-but-unconfirmed messages as well as buffered ones;
            // NotifyMessageSent brings it back down.
            long queued = state.IncrementQueuedCount();

            if (!state.FirstRtpSent)
            {
                state.FirstRtpSent = true;
                _logger.Debug(
                    "Delivering first RTP message over active WebSocket connection for {MaxCtGuid}",
                    session.MaxCtGuid);
            }
            else if (queued % 50 == 0)
            {
                _logger.Debug(
                    "Queued {Count} RTP messages pending send over active WebSocket connection for {MaxCtGuid}",
                    queued,
                    session.MaxCtGuid);
            }

            connection.SendMessage(rtpMessage);
            return;
        }

        // Enforce buffer cap: drop the oldest buffered frame rather than growing unboundedly
        if (state.PreConnectionQueue.Count >= PreConnectionQueueLimit &&
            state.PreConnectionQueue.TryDequeue(out _))
        {
            NotifyMessageSent(session.MaxCtGuid); // Decrement the count for the dropped message
            _logger.Warning(
                "Dropped oldest pre-connection RTP message for {MaxCtGuid} because queue reached limit ({Limit})",
                session.MaxCtGuid,
                PreConnectionQueueLimit);
        }

        state.PreConnectionQueue.Enqueue(rtpMessage);
        long bufferedCount = state.IncrementQueuedCount();
        // Handles a connect that completed and flushed between the open check above and this
        // enqueue, moving any leftover frames into the connection without counting them again.
        if (state.OpenTcs.Task.IsCompletedSuccessfully && state.Connection is { } openConnection)
        {
            // The connection opened and flushed while this frame was being buffered.
            while (state.PreConnectionQueue.TryDequeue(out MessageBase? pending))
            {
                openConnection.Enqueue(pending);
            }
        }

        // bufferedCount is the whole per-call counter, not the queue length, so this first-message
        // line fires only when the counter goes from 0 to 1.
        if (bufferedCount == 1)
        {
            _logger.Debug(
                "WebSocket not yet open for {MaxCtGuid}; queued first RTP message",
                session.MaxCtGuid);
        }
        else if (bufferedCount % 100 == 0)
        {
            _logger.Verbose(
                "Queued {Count} RTP messages awaiting WebSocket connection for {MaxCtGuid}",
                bufferedCount,
                session.MaxCtGuid);
        }
    }

    /// <summary>
    /// Force-complete any pending drain operations. Clears all queued messages and resets the counter.
    /// </summary>
    public void ForceCompleteDrain(string maxCtGuid)
    {
        // Unknown GUIDs are ignored here; no state is created for them.
        if (!_callStates.TryGetValue(maxCtGuid, out CallState? state))
        {
            return;
        }

        // If the connection has a queue, clear it
        if (state.Connection is { } connection)
        {
            connection.ClearQueue();
        }

        // Reset counter and mark drain as complete
        state.ResetQueuedCount();
        state.CaptureComplete = true;

        if (state.QueuedMessageCount == 0 && state.DrainedTcs.TrySetResult(true))
        {
            _logger.Information("Forced drain completion for {MaxCtGuid}", maxCtGuid);
        }
    }

    /// <summary>
    /// Check whether any messages are buffered or queued for the specified call.
    /// </summary>
    public bool HasBufferedMessages(string maxCtGuid)
    {
        // False for an unknown GUID; true if either the counter is positive or the pre-connection
        // queue still holds frames.
        return _callStates.TryGetValue(maxCtGuid, out CallState? state) &&
               (state.QueuedMessageCount > 0 || !state.PreConnectionQueue.IsEmpty);
    }

    public async Task DisconnectForCallAsync(PelvirelLrdiSession session)
    {
        // Removing first means only one of several concurrent disconnects for the same GUID closes
        // the connection; a later call for that GUID starts from a fresh CallState.
        if (!_callStates.TryRemove(session.MaxCtGuid, out CallState? state))
        {
            _logger.Debug("No WebSocket state found during disconnect for {MaxCtGuid}", session.MaxCtGuid);
            return;
        }

        CallWebSocketConnection? connection = state.Connection;
        if (connection != null)
        {
            try
            {
                await connection.DisconnectAsync().ConfigureAwait(false);
                RecordWebSocketDisconnection("NormalDisconnect");
                _logger.Information("WebSocket disconnected for Pelvirel call {MaxCtGuid}", session.MaxCtGuid);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error while disconnecting WebSocket for {MaxCtGuid}", session.MaxCtGuid);
            }
        }
        else
        {
            _logger.Debug("WebSocket already null during disconnect for {MaxCtGuid}", session.MaxCtGuid);
        }
    }

    private void RecordWebSocketConnection()
    {
        // Tags the connection metric with the connector's name, type, version and tenant from the
        // metrics context.
        _telemetryHelper.RecordWebSocketConnection(_metricsContext.Name, _metricsContext.Type, _metricsContext.Version, _metricsContext.Tenant);
    }

    private void RecordWebSocketDisconnection(string reason)
    {
        _telemetryHelper.RecordWebSocketDisconnection(_metricsContext.Name, _metricsContext.Type, _metricsContext.Version, _metricsContext.Tenant, reason);
    }

    private void RecordWebSocketError(string reason)
    {
        _telemetryHelper.RecordWebSocketError(_metricsContext.Name, _metricsContext.Type, _metricsContext.Version, _metricsContext.Tenant, reason);
    }

    public void Dispose()
    {
        // Repeated calls return at once, so teardown runs only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _logger.Information("Disposing PelvirelWebSocketManager with {Count} active calls", _callStates.Count);

        // Iterates a snapshot so entries added or removed concurrently do not disturb the loop.
        foreach (KeyValuePair<string, CallState> entry in _callStates.ToArray())
        {
            try
            {
                entry.Value.Connection?.Dispose();
                // Canceling both signals releases any pending WaitUntilOpenAsync or
                // WaitUntilDrainedAsync waiter rather than leaving it to its timeout.
                entry.Value.OpenTcs.TrySetCanceled();
                entry.Value.DrainedTcs.TrySetCanceled();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error disposing WebSocket state for {MaxCtGuid} during manager disposal", entry.Key);
            }
        }

        _callStates.Clear();
    }
}
