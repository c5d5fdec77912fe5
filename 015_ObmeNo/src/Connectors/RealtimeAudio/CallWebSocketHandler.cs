using System.Collections.Concurrent;
using System.Net.WebSockets;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio;

/// <summary>
/// Owns the WebSocket connection of one realtime call: SIP and RTP messages sent before the
/// connection is open are buffered and flushed once it opens; frames still queued when the call
/// ends are sent before the connection closes, as PelvirelWebSocketManager drains them.
/// </summary>
public class CallWebSocketHandler : IWebSocketConnectionManager, IAsyncDisposable
{
    private const int PreConnectionQueueLimit = 10000;
    private readonly ILogger _logger;
    private readonly StartupArgs _startupArgs;
    private readonly ConcurrentQueue<MessageBase> _preConnectionQueue = new();
    private readonly object _connectLock = new();
    private readonly TaskCompletionSource<bool> _drainedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _queuedMessageCount;
    private CallSession? _callSession;
    private CallWebSocketConnection? _connection;
    private volatile bool _disposed;

    public CallWebSocketHandler(ILogger logger, StartupArgs startupArgs)
    {
        _logger = logger.ForContext<CallWebSocketHandler>();
        _startupArgs = startupArgs;
    }

    public void Initialize(CallSession callSession)
    {
        _callSession = callSession;
    }

    public async Task ConnectWebSocket()
    {
        if (_disposed || _callSession == null || string.IsNullOrWhiteSpace(_callSession.AssistCallId))
        {
            _logger.Warning("CallId: {CallId} - WebSocket not connected: no AssistCallId yet", _callSession?.CallId);
            return;
        }

        CallWebSocketConnection connection;
        lock (_connectLock)
        {
            if (_connection != null)
            {
                return;
            }

            connection = new CallWebSocketConnection(_logger, _callSession.CallId, _callSession.CallId,
                _callSession.AssistCallId, _startupArgs, this);
        }

        try
        {
            await connection.ConnectAsync().ConfigureAwait(false);
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        lock (_connectLock)
        {
            _connection = connection;
            // Buffered messages go out first, in the order they were sent.
            while (_preConnectionQueue.TryDequeue(out var buffered))
            {
                Interlocked.Increment(ref _queuedMessageCount);
                connection.Enqueue(buffered);
            }
        }

        _logger.Information("CallId: {CallId} - WebSocket connected for AssistCallId {AssistCallId}",
            _callSession.CallId, _callSession.AssistCallId);
    }

    public Task SendToWebSocket(MessageBase message)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        lock (_connectLock)
        {
            if (_connection != null)
            {
                // Counted here and uncounted by NotifyMessageSent, which the connection calls once
                // per frame, sent or dropped.
                Interlocked.Increment(ref _queuedMessageCount);
                _connection.SendMessage(message);
                return Task.CompletedTask;
            }

            // The oldest buffered message is dropped once the cap is reached.
            if (_preConnectionQueue.Count >= PreConnectionQueueLimit)
            {
                _preConnectionQueue.TryDequeue(out _);
            }

            _preConnectionQueue.Enqueue(message);
        }

        return Task.CompletedTask;
    }

    public void NotifyMessageSent(string callId)
    {
        if (Interlocked.Decrement(ref _queuedMessageCount) <= 0 && _disposed)
        {
            _drainedTcs.TrySetResult(true);
        }
    }

    public void NotifyConnectionQueueDrop(string connectionQueueOverflow, string captureId)
    {
        _logger.Warning("CallId: {CallId} - WebSocket message dropped ({Reason})", captureId, connectionQueueOverflow);
    }

    public void NotifyConnectionError(string socketNotOpen)
    {
        _logger.Warning("CallId: {CallId} - WebSocket error: {Reason}", _callSession?.CallId, socketNotOpen);
    }

    public void HandleFatalConnectionError(string reason, string captureId, WebSocketCloseStatus? closeStatus = null, string? closeDescription = null)
    {
        _logger.Error("CallId: {CallId} - WebSocket closed: {Reason} {CloseStatus} {CloseDescription}", captureId, reason, closeStatus, closeDescription);
    }

    public void NotifySendDuration(double elapsedTotalMilliseconds, string name)
    {
    }

    public void NotifyWebSocketBatch(int processed, int payloadBytes)
    {
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CallWebSocketConnection? connection;
        lock (_connectLock)
        {
            connection = _connection;
            _connection = null;
        }

        _preConnectionQueue.Clear();
        if (connection != null)
        {
            try
            {
                // Queued frames (the call's BYE last) go out first; after 10 s it closes anyway.
                if (Interlocked.Read(ref _queuedMessageCount) > 0
                    && await Task.WhenAny(_drainedTcs.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != _drainedTcs.Task)
                {
                    _logger.Warning("CallId: {CallId} - Drain timeout; closing WebSocket anyway", _callSession?.CallId);
                }

                await connection.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "CallId: {CallId} - Error while disconnecting WebSocket", _callSession?.CallId);
            }
            connection.Dispose();
        }
    }
}
