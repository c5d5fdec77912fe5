using System.IO;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace ObmeNo.Connectors.SIPREC;

/// <summary>
/// Long-lived WebSocket client connecting to Axon's authenticated PRR stream. The stream
/// pushes <see cref="PublishRecordRequest"/> JSON messages. The client reconnects with backoff
/// when the connection drops or an attempt fails, sets <c>Authorization: Bearer</c> from a
/// caller-supplied <see cref="System.Func{TResult}"/> (polled once per connection attempt so
/// token rotations are picked up), and closes on
/// <see cref="System.IAsyncDisposable.DisposeAsync"/>.
/// </summary>
/// <param name="logger">Logger; enriched with the AxonPrrWebSocketClient source context.</param>
/// <param name="streamUrl">The full stream URL.</param>
/// <param name="tokenAccessor">Called once per connection attempt; its return value is sent as <c>Authorization: Bearer &lt;token&gt;</c>. Required.</param>
/// <param name="logFullPayload">Diagnostics gate — when true, the raw received payload is logged. Default false.</param>
public sealed class AxonPrrWebSocketClient : IAsyncDisposable
{
    private const string AuthorizationHeaderName = "Authorization";

    /// <summary>
    /// Hard ceiling on a single <c>PublishRecord</c> message body (4 MiB). A WebSocket
    /// message may span many frames, so without this a misbehaving peer could stream an
    /// unbounded body into <see cref="MemoryStream"/>.
    /// </summary>
    private const int MaxPrrPayloadBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Upper bound on a single connection attempt (TCP + TLS + upgrade), so a hung attempt
    /// cannot hold up the run loop or <see cref="DisposeAsync"/>.
    /// </summary>
    private static readonly TimeSpan ConnectAttemptTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// <see cref="ClientWebSocketOptions.KeepAliveTimeout"/>: how long the client waits
    /// for a pong after its own keep-alive ping before it aborts a silently-dead
    /// connection, so the reconnect loop in <see cref="RunAsync"/> can recover.
    /// </summary>
    private static readonly TimeSpan KeepAliveTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Upper bound on waiting for the close handshake to complete, so a peer that never
    /// acknowledges cannot stall the client.
    /// </summary>
    private static readonly TimeSpan CloseHandshakeTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger _logger;
    private readonly string _streamUrl;
    private readonly Func<string> _tokenAccessor;
    private readonly bool _logFullPayload;

    /// <summary>
    /// Cancels on dispose, aborting the live socket and any pending receive. Disposed
    /// after the run loop has observed the cancellation and exited.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    private Task? _runTask;
    private volatile bool _disposed;

    /// <summary>
    /// Invoked on the receive-loop thread for each successfully deserialized
    /// <see cref="PublishRecordRequest"/>. Malformed messages are dropped (and logged) rather
    /// than surfaced. Subscriber exceptions are caught and logged so the channel survives a
    /// faulty consumer.
    /// </summary>
    public event Action<PublishRecordRequest>? OnRecordReceived;

    public AxonPrrWebSocketClient(
        ILogger logger,
        string streamUrl,
        Func<string> tokenAccessor,
        bool logFullPayload = false)
    {
        _logger = logger.ForContext<AxonPrrWebSocketClient>();
        _streamUrl = streamUrl;
        _tokenAccessor = tokenAccessor ?? throw new ArgumentNullException(nameof(tokenAccessor));
        _logFullPayload = logFullPayload;
    }

    /// <summary>
    /// Starts the background connect/receive loop on a thread-pool thread. Returns
    /// immediately.
    /// </summary>
    public void Start()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AxonPrrWebSocketClient));
        }

        if (_runTask is not null)
        {
            throw new InvalidOperationException("Axon PRR WebSocket client is already running. Stop it before starting again.");
        }

        CancellationToken disposeToken;
        try
        {
            // A dispose racing this Start can dispose the token source before it is
            // read; the client then simply does not start.
            disposeToken = _disposeCts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        _runTask = Task.Run(() => RunAsync(disposeToken));
    }

    private async Task RunAsync(CancellationToken disposeToken)
    {
        // This counts consecutive failures and resets to zero after each successful connect, so
        // backoff restarts at 1 s after a healthy connection.
        int attempt = 0;

        while (!disposeToken.IsCancellationRequested)
        {
            ClientWebSocket? socket = null;
            try
            {
                socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                socket.Options.KeepAliveTimeout = KeepAliveTimeout;
                // Poll the token accessor per attempt so rotated tokens are picked up on
                // reconnect rather than being captured for the life of the client.
                socket.Options.SetRequestHeader(AuthorizationHeaderName, "Bearer " + _tokenAccessor());

                // Link the dispose token to a timeout so a host that neither accepts nor
                // refuses the connection cannot hang the attempt.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(disposeToken);
                // The timeout covers only ConnectAsync. The receive loop below uses disposeToken
                // alone, so a connected idle stream is never cut short by this timeout.
                attemptCts.CancelAfter(ConnectAttemptTimeout);
                await socket.ConnectAsync(new Uri(_streamUrl), attemptCts.Token)
                    .ConfigureAwait(false);

                _logger.Information("Axon PRR WebSocket connected");
                // A connection that later drops or closes cleanly returns here with attempt still
                // at 0. The next delay is then ComputeBackoffDelay(-1), which is clamped to 1 s.
                attempt = 0;

                await ReceiveLoopAsync(socket, disposeToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (disposeToken.IsCancellationRequested)
            {
                // Expected on disposal.
                break;
            }
            catch (Exception ex)
            {
                // The connection attempt or the connection itself failed (connect refused,
                // DNS failure, 401, handshake error, TLS failure, …). Reconnect with backoff.
                attempt++;
                _logger.Warning(ex, "Axon PRR WebSocket attempt {Attempt} failed", attempt);
            }
            finally
            {
                try
                {
                    socket?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Error disposing Axon PRR WebSocket after an attempt");
                }
            }

            if (disposeToken.IsCancellationRequested)
            {
                break;
            }

            // Delays by failure count are: first failure 1 s, then 2, 4, 8, 16, and 30 s from the
            // sixth failure on.
            TimeSpan delay = ComputeBackoffDelay(attempt - 1);
            _logger.Debug("Backing off for {DelayMs}ms before the next Axon PRR WebSocket attempt", delay.TotalMilliseconds);
            try
            {
                await Task.Delay(delay, disposeToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Doubling-with-cap exponential backoff: 1000 ms × 2^attempt, capped at 30 000 ms.
    /// </summary>
    internal static TimeSpan ComputeBackoffDelay(int attempt)
    {
        // The clamp keeps the shift small and non-negative. For example, attempt 5 gives 32 000
        // ms, which is capped to 30 000, and a negative attempt gives 1000.
        int clampedAttempt = Math.Clamp(attempt, 0, 5);
        int millis = Math.Min(1000 * (1 << clampedAttempt), 30_000);
        return TimeSpan.FromMilliseconds(millis);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken disposeToken)
    {
        // A WebSocket message may span many fragments; buffer them until
        // EndOfMessage before dispatching.
        var buffer = new byte[8 * 1024];
        using var messageBuffer = new MemoryStream();

        while (socket.State == WebSocketState.Open && !disposeToken.IsCancellationRequested)
        {
            // Cancelling disposeToken aborts this pending receive. The resulting
            // OperationCanceledException reaches RunAsync's disposal catch.
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), disposeToken).ConfigureAwait(false);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                _logger.Information("Axon PRR WebSocket closed by remote (Status={Status})", result.CloseStatus);
                try
                {
                    // Acknowledge the remote close, bounded so a peer that never
                    // acknowledges cannot stall the reconnect loop.
                    using var closeCts = CancellationTokenSource.CreateLinkedTokenSource(disposeToken);
                    closeCts.CancelAfter(CloseHandshakeTimeout);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closeCts.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Error acknowledging remote-initiated close of the Axon PRR WebSocket");
                }
                return;
            }

            // Binary frames are ignored and never buffered, so they don't count toward the payload
            // limit.
            if (result.MessageType == WebSocketMessageType.Text)
            {
                messageBuffer.Write(buffer, 0, result.Count);

                // A peer could otherwise stream an unbounded body; close, reusing the
                // backoff/reconnect path like any other dropped socket.
                if (messageBuffer.Length > MaxPrrPayloadBytes)
                {
                    _logger.Warning("Axon PRR payload exceeded the {MaxBytes}-byte limit; closing the connection", MaxPrrPayloadBytes);
                    try
                    {
                        using var closeCts = CancellationTokenSource.CreateLinkedTokenSource(disposeToken);
                        closeCts.CancelAfter(CloseHandshakeTimeout);
                        await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Payload too large", closeCts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "Error closing the Axon PRR WebSocket after an oversized payload");
                    }
                    return;
                }

                if (result.EndOfMessage)
                {
                    // GetBuffer avoids a copy. The length bound matters because the underlying
                    // array can be larger than the written data. Resetting the length reuses the
                    // stream for the next message.
                    string json = Encoding.UTF8.GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length);
                    messageBuffer.SetLength(0);
                    DispatchRecord(json);
                }
            }
        }
    }

    private void DispatchRecord(string json)
    {
        // Logged only when full-payload logging is on.
        if (_logFullPayload)
        {
            _logger.Information("Axon PRR full payload: {Json}", json);
        }

        PublishRecordRequest? record;
        try
        {
            // Newtonsoft returns null for the JSON literal null or for empty input, which is why a
            // separate null check follows.
            record = JsonConvert.DeserializeObject<PublishRecordRequest>(json);
        }
        catch (JsonException ex)
        {
            _logger.Warning("Discarding a malformed Axon PRR payload ({ExceptionType})", ex.GetType().Name);
            return;
        }

        if (record is null)
        {
            _logger.Warning("Discarding a null-deserialized Axon PRR payload");
            return;
        }

        try
        {
            OnRecordReceived?.Invoke(record);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error in Axon PRR record subscriber");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Idempotent: a second dispose returns at once.
        if (_disposed)
        {
            return;
        }

        // The flag is set before cancelling, so a Start that runs afterwards throws rather than
        // launching a loop. A Start that races this can still read the token first.
        _disposed = true;

        try
        {
            await _disposeCts.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed.
        }

        if (_runTask is not null)
        {
            try
            {
                // Waiting for the run loop to exit before disposing _disposeCts keeps the loop
                // from touching a disposed token source.
                await _runTask;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Axon PRR WebSocket run loop faulted during disposal");
            }
        }

        _disposeCts.Dispose();
        _logger.Information("Axon PRR WebSocket client stopped");
    }
}
