using System.Collections.Concurrent;
using System.Net.WebSockets;
using SolleVia.Persist;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;
using Serilog;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Manages one realtime WebSocket per SIPY call (keyed by capture id), with a pre-connection
/// queue for media captured before the socket opens, drain tracking for call end and, when the
/// telephony buffer is on, persistence of every sent frame.
/// </summary>
public class SipyWebSocketManager : IWebSocketConnectionManager, IDisposable
{
    private const int PreConnectionQueueLimit = 10000;
    private static readonly TimeSpan LiveDrainTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long a call with the telephony buffer on may take to drain before it is forced.</summary>
    internal static TimeSpan RecoveryDrainTimeout { get; } = TimeSpan.FromSeconds(30);

    private readonly StartupArgs _startupArgs;
    private readonly TelemetryHelper _telemetryHelper;
    private readonly ConnectorMetricsContext _metricsContext;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, CallState> _callStates = new(StringComparer.Ordinal);
    private readonly Func<string, Task<CallOwnershipTakeoverResult>>? _requestTakeover;
    private volatile bool _disposed;

    public SipyWebSocketManager(
        ILogger logger,
        StartupArgs startupArgs,
        TelemetryHelper telemetryHelper,
        ConnectorMetricsContext metricsContext,
        RecoveryAudioBuffer? recoveryAudioBuffer = null,
        Func<string, Task<CallOwnershipTakeoverResult>>? requestTakeover = null)
    {
        _requestTakeover = requestTakeover;
        _startupArgs = startupArgs;
        _telemetryHelper = telemetryHelper;
        _metricsContext = metricsContext;
        _logger = logger.ForContext<SipyWebSocketManager>();
        RecoveryAudioBuffer = recoveryAudioBuffer;
    }

    /// <summary>Durable recovery audio buffer; null when the telephony buffer is off.</summary>
    internal RecoveryAudioBuffer? RecoveryAudioBuffer { get; }

    internal bool RecoveryEnabled => RecoveryAudioBuffer != null;

    private CallState GetOrCreateState(string captureId)
        => _callStates.GetOrAdd(captureId, static _ => new CallState());

    /// <summary>
    /// Pins the participant ids the call was registered with, so frames buffered before the socket
    /// opens carry the same ids as those sent after.
    /// </summary>
    internal void PinPreConnectionReplayIdentities(string captureId, string callId, string? callerParticipantId, string? callTakerParticipantId)
    {
        CallState state = GetOrCreateState(captureId);
        state.CallId = callId;
        state.CallerParticipantId = callerParticipantId;
        state.CallTakerParticipantId = callTakerParticipantId;
    }

    /// <summary>
    /// Marks the call as buffered: with the telephony buffer on, the router writes its frames to
    /// disk under the SolleVia call id, and this manager completes and ends that capture.
    /// </summary>
    internal void BeginBufferedCall(SipyCallSession session)
    {
        CallState state = GetOrCreateState(session.CaptureId);
        state.SolleViaCallId = session.SolleViaCallId;
        state.BufferBegun = RecoveryAudioBuffer != null;
    }

    /// <summary>Runs a capture step under the call's gate, so it never interleaves with retirement.</summary>
    internal void WithCaptureGate(SipyCallSession session, Action route)
    {
        CallState state = GetOrCreateState(session.CaptureId);
        lock (state.Gate)
        {
            if (state.Retired) return;
            route();
        }
    }

    /// <summary>Takes the call's state out of the manager; capture arriving later is not routed.</summary>
    internal object? CaptureStateForRetirement(SipyCallSession session)
    {
        if (!_callStates.TryRemove(session.CaptureId, out CallState? state)) return null;
        lock (state.Gate) state.Retired = true;
        return state;
    }

    public async Task<bool> WaitUntilOpenAsync(string captureId, TimeSpan timeout)
    {
        CallState state = GetOrCreateState(captureId);
        Task completed = await Task.WhenAny(state.OpenTcs.Task, Task.Delay(timeout)).ConfigureAwait(false);
        return ReferenceEquals(completed, state.OpenTcs.Task) && state.OpenTcs.Task.IsCompletedSuccessfully && state.OpenTcs.Task.Result;
    }

    public async Task<bool> WaitUntilDrainedAsync(string captureId, TimeSpan timeout)
    {
        CallState state = GetOrCreateState(captureId);
        Task completed = await Task.WhenAny(state.DrainedTcs.Task, Task.Delay(timeout)).ConfigureAwait(false);
        return ReferenceEquals(completed, state.DrainedTcs.Task) && state.DrainedTcs.Task.IsCompletedSuccessfully && state.DrainedTcs.Task.Result;
    }

    internal TimeSpan GetDrainTimeout(string captureId) => RecoveryEnabled ? RecoveryDrainTimeout : LiveDrainTimeout;

    /// <summary>True for the one caller that gets to end the call after its drain completed.</summary>
    internal bool TryBeginEndAfterDrain(string captureId)
    {
        if (!_callStates.TryGetValue(captureId, out CallState? state)) return true;
        return Interlocked.Exchange(ref state.EndAfterDrainBegun, 1) == 0;
    }

    public void NotifyCaptureComplete(string captureId, string? solleViaCallId)
    {
        CallState state = GetOrCreateState(captureId);
        state.CaptureComplete = true;
        if (RecoveryAudioBuffer != null && state.BufferBegun && !string.IsNullOrEmpty(solleViaCallId))
        {
            try { RecoveryAudioBuffer.CompleteCapture(solleViaCallId); }
            catch (Exception ex) { _logger.Warning(ex, "Unable to complete telephony capture for {CaptureId}", captureId); }
        }
        if (state.QueuedMessageCount == 0 && state.DrainedTcs.TrySetResult(true))
            _logger.Information("RTP drain complete for {CaptureId} - all messages sent", captureId);
    }

    public void NotifyMessageSent(string captureId)
    {
        if (!_callStates.TryGetValue(captureId, out CallState? state)) return;
        long remaining = state.DecrementQueuedCount();
        if (remaining < 0)
        {
            _logger.Warning("Queued message count went negative ({Count}) for {CaptureId}; resetting counter", remaining, captureId);
            state.ResetQueuedCount();
        }
        if (state.CaptureComplete && state.QueuedMessageCount == 0 && state.DrainedTcs.TrySetResult(true))
            _logger.Information("RTP drain complete for {CaptureId} - all messages sent", captureId);
    }

    public void NotifyConnectionQueueDrop(string connectionQueueOverflow, string captureId)
    {
        _logger.Warning("WebSocket queue dropped a message for {CaptureId} ({Reason})", captureId, connectionQueueOverflow);
    }

    public void NotifyConnectionError(string socketNotOpen)
    {
        RecordWebSocketError(socketNotOpen);
    }

    public void HandleFatalConnectionError(string reason, string captureId, WebSocketCloseStatus? closeStatus = null, string? closeDescription = null)
    {
        _logger.Error("WebSocket for {CaptureId} ended: {Reason} ({CloseStatus} {CloseDescription})", captureId, reason, closeStatus, closeDescription);
        RecordWebSocketError(reason);
        // With the telephony buffer on, a live call's dropped socket is taken over again and the
        // buffered frames replayed, then the live tail; otherwise the call drains as it ends.
        if (_requestTakeover != null && RecoveryAudioBuffer != null && !_disposed
            && _callStates.TryGetValue(captureId, out CallState? state) && state.BufferBegun && !state.CaptureComplete
            && !string.IsNullOrEmpty(state.SolleViaCallId) && state.Connection is { } dropped
            && Interlocked.CompareExchange(ref state.Connection, null, dropped) == dropped)
        {
            state.ReplayTask = RecoverAsync(captureId, state, dropped);
            return;
        }
        ForceCompleteDrain(captureId);
    }

    /// <summary>
    /// Asks the cloud to hand the call's ownership over again, opens a new socket and replays the
    /// call's buffered frames (disk, then memory) and then its live tail until the call ends.
    /// </summary>
    private async Task RecoverAsync(string captureId, CallState state, CallWebSocketConnection dropped)
    {
        string solleViaCallId = state.SolleViaCallId!;
        CallWebSocketConnection? connection = null;
        try
        {
            // Off the dropped socket's receive loop; its unsent queue is replayed from the buffer.
            await Task.Yield();
            dropped.ClearQueue();
            dropped.Dispose();
            state.ResetQueuedCount();
            CallOwnershipTakeoverResult takeover = await _requestTakeover!(solleViaCallId).ConfigureAwait(false);
            if (!takeover.IsSuccess)
            {
                _logger.Warning("Ownership takeover for {CaptureId} refused: {StatusCode} {Code}", captureId, (int)takeover.StatusCode, takeover.Code);
                ForceCompleteDrain(captureId);
                return;
            }

            // From here the buffer carries every admitted frame: those before the recovery boundary
            // as its prefix, the later ones as its tail.
            state.Replaying = true;
            RecoveryBufferStartResult start = RecoveryAudioBuffer!.BeginRecovery(solleViaCallId);
            state.PreConnectionQueue.Clear();
            state.ResetQueuedCount();
            if (start.Session is not { } session)
            {
                state.Replaying = false;
                _logger.Warning("Telephony buffer replay for {CaptureId} unavailable: {Status} {Reason}", captureId, start.Status, start.DegradedReason);
                ForceCompleteDrain(captureId);
                return;
            }

            await using (session.ConfigureAwait(false))
            {
                try
                {
                    connection = new CallWebSocketConnection(_logger, state.CallId ?? captureId, captureId, solleViaCallId, _startupArgs, this);
                    await connection.ConnectAsync().ConfigureAwait(false);
                    state.Connection = connection;
                    RecordWebSocketConnection();
                    _logger.Information("Replaying buffered audio for SIPY call {CaptureId} over a new WebSocket", captureId);
                    var pump = new SipyReplayBatchPump(role => state.Identities[role], connection.SendReplayBatchAsync);
                    await pump.RunAsync(session, connection.ClosedToken).ConfigureAwait(false);
                    _logger.Information("Telephony buffer replay complete for SIPY call {CaptureId}", captureId);
                }
                finally
                {
                    state.Replaying = false;
                    RecoveryAudioBuffer.ReleaseRecovery(solleViaCallId, session);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Telephony buffer replay for SIPY call {CaptureId} failed", captureId);
            ForceCompleteDrain(captureId);
        }
    }

    public void NotifySendDuration(double elapsedTotalMilliseconds, string name)
    {
    }

    public void NotifyWebSocketBatch(int processed, int payloadBytes)
    {
    }

    public async Task ConnectForCallAsync(SipyCallSession session)
    {
        if (_disposed) return;
        if (string.IsNullOrWhiteSpace(session.SolleViaCallId))
        {
            _logger.Debug("Deferring WebSocket connect for {CaptureId} - SolleVia call id not ready", session.CaptureId);
            return;
        }

        CallState state = GetOrCreateState(session.CaptureId);
        if (state.Connection != null) return;

        CallWebSocketConnection? connection = null;
        try
        {
            connection = new CallWebSocketConnection(_logger, session.CallId, session.CaptureId, session.SolleViaCallId, _startupArgs, this);
            if (Interlocked.CompareExchange(ref state.Connection, connection, null) != null)
            {
                await connection.DisconnectAsync().ConfigureAwait(false);
                return;
            }

            _logger.Information("Opening WebSocket connection for SIPY call {CaptureId} (SolleViaCallId={SolleViaCallId})",
                session.CaptureId, session.SolleViaCallId);
            await connection.ConnectAsync().ConfigureAwait(false);
            state.OpenTcs.TrySetResult(true);
            RecordWebSocketConnection();

            var recovery = RecoveryAudioBuffer;
            var solleViaCallId = session.SolleViaCallId;
            connection.StartReplayReadiness(
                () => Task.FromResult(recovery != null && recovery.IsReplayReady(solleViaCallId)),
                () => recovery != null,
                () => RecordWebSocketError("HeartbeatSendFailure"));

            int flushed = 0;
            while (state.PreConnectionQueue.TryDequeue(out MessageBase? buffered))
            {
                connection.Enqueue(buffered);
                flushed++;
            }
            if (flushed > 0)
                _logger.Information("Flushed {Count} buffered message(s) into WebSocket for {CaptureId}", flushed, session.CaptureId);
        }
        catch (Exception ex)
        {
            Interlocked.CompareExchange(ref state.Connection, null, connection);
            if (connection != null)
            {
                try
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                    RecordWebSocketDisconnection("ConnectFailure");
                }
                catch (Exception disconnectEx)
                {
                    _logger.Debug(disconnectEx, "Error during failed WebSocket connect cleanup for {CaptureId}", session.CaptureId);
                }
            }
            _logger.Error(ex, "Failed to connect WebSocket for SIPY call {CaptureId}", session.CaptureId);
        }
    }

    public void SendRtpPacket(SipyCallSession session, RTPMessage rtpMessage)
    {
        if (_disposed) return;
        CallState state = GetOrCreateState(session.CaptureId);
        if (state.Connection is { } connection && state.OpenTcs.Task.IsCompletedSuccessfully)
        {
            state.IncrementQueuedCount();
            connection.SendMessage(rtpMessage);
            return;
        }

        if (state.PreConnectionQueue.Count >= PreConnectionQueueLimit && state.PreConnectionQueue.TryDequeue(out _))
        {
            NotifyMessageSent(session.CaptureId);
            _logger.Warning("Dropped oldest pre-connection RTP message for {CaptureId} because queue reached limit ({Limit})",
                session.CaptureId, PreConnectionQueueLimit);
        }
        state.PreConnectionQueue.Enqueue(rtpMessage);
        state.IncrementQueuedCount();
        if (state.OpenTcs.Task.IsCompletedSuccessfully && state.Connection is { } openConnection)
        {
            // The connection opened and flushed while this frame was being buffered.
            while (state.PreConnectionQueue.TryDequeue(out MessageBase? pending))
                openConnection.Enqueue(pending);
        }
    }

    /// <summary>
    /// Sends a frame the router has already offered to the telephony buffer (the router writes
    /// admitted frames itself); every frame is sent live.
    /// </summary>
    internal void SendRtpPacketAndPersist(SipyCallSession session, RTPMessage rtpMessage, BufferedParticipantRole role, Func<bool> persistenceAdmitted)
    {
        CallState state = GetOrCreateState(session.CaptureId);
        state.Identities.TryAdd(role, (rtpMessage.ParticipantId, rtpMessage.DialogId));
        // While a replay runs, the frames the buffer admitted reach the socket as its live tail.
        if (state.Replaying && persistenceAdmitted()) return;
        SendRtpPacket(session, rtpMessage);
    }

    public void ForceCompleteDrain(string captureId)
    {
        if (!_callStates.TryGetValue(captureId, out CallState? state)) return;
        state.Connection?.ClearQueue();
        state.ResetQueuedCount();
        state.CaptureComplete = true;
        if (state.DrainedTcs.TrySetResult(true))
            _logger.Information("Forced drain completion for {CaptureId}", captureId);
    }

    public async Task DisconnectForCallAsync(SipyCallSession session, object? retiringState = null)
    {
        CallState? state = retiringState as CallState;
        if (state == null && !_callStates.TryRemove(session.CaptureId, out state))
        {
            _logger.Debug("No WebSocket state found during disconnect for {CaptureId}", session.CaptureId);
            return;
        }

        if (RecoveryAudioBuffer != null && state.BufferBegun && !string.IsNullOrEmpty(state.SolleViaCallId))
        {
            try { RecoveryAudioBuffer.EndCall(state.SolleViaCallId, "CALL_ENDED"); }
            catch (Exception ex) { _logger.Warning(ex, "Unable to end telephony buffer for {CaptureId}", session.CaptureId); }
        }

        // The ended call completes the replay's tail; its last frames go out before the socket closes.
        if (state.ReplayTask is { } replay)
            await Task.WhenAny(replay, Task.Delay(RecoveryDrainTimeout)).ConfigureAwait(false);

        if (state.Connection is { } connection)
        {
            try
            {
                await connection.DisconnectAsync().ConfigureAwait(false);
                RecordWebSocketDisconnection("NormalDisconnect");
                _logger.Information("WebSocket disconnected for SIPY call {CaptureId}", session.CaptureId);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error while disconnecting WebSocket for {CaptureId}", session.CaptureId);
            }
        }
    }

    private void RecordWebSocketConnection()
        => _telemetryHelper.RecordWebSocketConnection(_metricsContext.Name, _metricsContext.Type, _metricsContext.Version, _metricsContext.Tenant);

    private void RecordWebSocketDisconnection(string reason)
        => _telemetryHelper.RecordWebSocketDisconnection(_metricsContext.Name, _metricsContext.Type, _metricsContext.Version, _metricsContext.Tenant, reason);

    private void RecordWebSocketError(string reason)
        => _telemetryHelper.RecordWebSocketError(_metricsContext.Name, _metricsContext.Type, _metricsContext.Version, _metricsContext.Tenant, reason);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (KeyValuePair<string, CallState> entry in _callStates.ToArray())
        {
            try
            {
                entry.Value.Connection?.Dispose();
                entry.Value.OpenTcs.TrySetCanceled();
                entry.Value.DrainedTcs.TrySetCanceled();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error disposing WebSocket state for {CaptureId} during manager disposal", entry.Key);
            }
        }
        _callStates.Clear();
    }

    private sealed class CallState
    {
        private long _queuedMessageCount;
        public CallWebSocketConnection? Connection;
        public int EndAfterDrainBegun;
        public object Gate { get; } = new();
        public bool Retired { get; set; }
        public bool BufferBegun { get; set; }
        public string? CallId { get; set; }
        public string? SolleViaCallId { get; set; }
        public string? CallerParticipantId { get; set; }
        public string? CallTakerParticipantId { get; set; }
        public volatile bool CaptureComplete;
        public volatile bool Replaying;
        public Task? ReplayTask;
        public ConcurrentDictionary<BufferedParticipantRole, (string ParticipantId, string DialogId)> Identities { get; } = new();
        public ConcurrentQueue<MessageBase> PreConnectionQueue { get; } = new();
        public TaskCompletionSource<bool> OpenTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<bool> DrainedTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public long QueuedMessageCount => Interlocked.Read(ref _queuedMessageCount);
        public long IncrementQueuedCount() => Interlocked.Increment(ref _queuedMessageCount);
        public long DecrementQueuedCount() => Interlocked.Decrement(ref _queuedMessageCount);
        public void ResetQueuedCount() => Interlocked.Exchange(ref _queuedMessageCount, 0);
    }
}
