/*
 * Accepts inbound TCP connections and turns each one into a ClientSession that reads its socket
 * and feeds the bytes to the inherited framing pipeline. Records and errors from every session are
 * raised again on the server's own DataReceived and TransportError events. StartAsync binds the
 * listener and starts a background accept loop. A client is admitted only while the lock-guarded
 * session list is below MaxConcurrentClients. When a session's read loop ends it raises Closed,
 * which removes the session and disposes it in the background; StopAsync instead cancels
 * accepting, drains the list and stops and disposes each session still listed.
 */
using System.Net;
using System.Net.Sockets;
using SolleVia.Location.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SolleVia.Location.Core.Transport;

/// <summary>
/// TCP server transport that listens for inbound connections.
/// Each accepted connection is delegated to a <see cref="ClientSession"/> that runs
/// <see cref="BaseLocationTransport"/>'s framing pipeline on its own stream.
/// </summary>
public class TcpServerTransport : ILocationTransport, IAsyncDisposable
{
    private readonly TcpServerOptions _options;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Guards every access to _sessions, because the accept loop, Closed handlers raised from
    /// session read loops, StopAsync and ActiveClientCount can all run on different threads.
    /// </summary>
    private readonly object _sessionsLock = new();
    private readonly List<ClientSession> _sessions = new();

    /// <summary>
    /// Set by a successful StartAsync and reset to null after a failed bind and at the end of
    /// StopAsync, so BoundPort reads 0 whenever no listener is live.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _acceptCts;
    private Task? _acceptTask;
    private bool _isDisposed;

    /// <summary>The transport identifier.</summary>
    public string TransportType => "tcp-server";

    /// <summary>True if the listener is bound and accepting connections.</summary>
    public bool IsRunning { get; private set; }

    /// <inheritdoc/>
    public event EventHandler<LocationDataReceivedEventArgs>? DataReceived;

    /// <inheritdoc/>
    public event EventHandler<TransportErrorEventArgs>? TransportError;

    /// <summary>The port the listener is actually bound to. Useful when configured with port 0 (ephemeral).</summary>
    public int BoundPort =>
        (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

    /// <summary>Current number of active client sessions.</summary>
    public int ActiveClientCount
    {
        // The count is read under the lock, but it can already be stale when the caller uses it,
        // since sessions are added and removed concurrently.
        get
        {
            lock (_sessionsLock)
            {
                return _sessions.Count;
            }
        }
    }

    /// <summary>Initializes a new TCP server transport.</summary>
    public TcpServerTransport(
        TcpServerOptions options,
        ILogger<TcpServerTransport> logger,
        ILoggerFactory? loggerFactory = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without a factory, session loggers come from NullLoggerFactory, so sessions log nothing
        // while the server still logs through its own logger.
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Starting after dispose throws, while a second start during a run only logs and returns.
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        if (IsRunning)
        {
            _logger.LogDebug(
                "TCP server transport already running on {Address}:{Port}",
                _options.ListenAddress, BoundPort);
            return Task.CompletedTask;
        }

        if (!IPAddress.TryParse(_options.ListenAddress, out var address))
        {
            _logger.LogError("Invalid ListenAddress '{Address}' for TCP server transport",
                _options.ListenAddress);
            RaiseTransportError(null, $"Invalid ListenAddress: {_options.ListenAddress ?? "(null)"}", isRecoverable: false);
            return Task.CompletedTask;
        }

        try
        {
            // Port 0 lets the OS choose a port, which BoundPort then reports; bind failures such
            // as a port already in use are likewise reported through TransportError rather than
            // thrown.
            _listener = new TcpListener(address, _options.ListenPort);
            _listener.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start TCP listener on {Address}:{Port}",
                _options.ListenAddress, _options.ListenPort);
            RaiseTransportError(ex,
                $"Failed to bind {_options.ListenAddress}:{_options.ListenPort}",
                isRecoverable: false);
            _listener = null;
            return Task.CompletedTask;
        }

        // IsRunning must be true before any session can close, because OnSessionClosed ignores
        // closes while it is false; the accept task is not awaited, so StartAsync returns as soon
        // as the listener is bound.
        _acceptCts = new CancellationTokenSource();
        IsRunning = true;
        _acceptTask = AcceptLoopAsync(_acceptCts.Token);

        _logger.LogInformation(
            "TCP server transport listening on {Address}:{Port} (max clients: {MaxClients})",
            _options.ListenAddress, BoundPort, _options.MaxConcurrentClients);

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Also a no-op after a failed start, because IsRunning was never set.
        if (!IsRunning)
        {
            return;
        }

        // Cleared first so that Closed events raised by sessions being stopped below are ignored
        // by OnSessionClosed, leaving removal and disposal to this method alone.
        IsRunning = false;

        // Cancelling before stopping the listener ensures that, whatever exception the pending
        // accept ends with, the loop's condition sees cancellation and exits instead of accepting
        // again.
        _acceptCts?.Cancel();
        try
        {
            _listener?.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping TCP listener");
        }

        if (_acceptTask != null)
        {
            try
            {
                // Waits at most 5 seconds; a timeout or a cancelled caller token is only logged or
                // swallowed, and the sessions are still drained afterwards.
                await _acceptTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Accept loop did not complete within timeout");
            }
            catch (OperationCanceledException)
            {
                // expected
            }
        }

        // Taking a snapshot and clearing the list under the lock lets sessions be awaited outside
        // it, and any late Closed handler finds nothing to remove.
        ClientSession[] toStop;
        lock (_sessionsLock)
        {
            toStop = _sessions.ToArray();
            _sessions.Clear();
        }

        // Each session is stopped and then disposed in its own try, so one failure is logged and
        // the remaining sessions are still shut down.
        foreach (var session in toStop)
        {
            try
            {
                await session.StopAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error stopping client session {Source}", session.RemoteEndpoint);
            }
            try
            {
                await session.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing client session {Source}", session.RemoteEndpoint);
            }
        }

        // With IsRunning false and the object not disposed, StartAsync can bind a fresh listener
        // after this.
        _listener = null;
        _logger.LogInformation("TCP server transport stopped");
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // _isDisposed is set only after StopAsync completes, using the default token.
        await StopAsync();

        _acceptCts?.Dispose();

        _isDisposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs until the token is cancelled; any other accept failure is reported as recoverable and
    /// the loop immediately tries again.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error accepting TCP connection");
                RaiseTransportError(ex, "Error accepting TCP connection", isRecoverable: true);
                continue;
            }

            // Session work is not awaited here, so a slow client never holds up the next accept.
            HandleAcceptedClient(client, cancellationToken);
        }
    }

    /// <summary>
    /// parentToken is the accept token, to which each session links its read token, so cancelling
    /// _acceptCts in StopAsync also cancels every session's read.
    /// </summary>
    private void HandleAcceptedClient(TcpClient client, CancellationToken parentToken)
    {
        // The endpoint is read before any rejection, while the socket is still open.
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        var sessionLogger = _loggerFactory.CreateLogger<ClientSession>();
        var session = new ClientSession(client, _options, sessionLogger);

        bool rejected;
        lock (_sessionsLock)
        {
            // With MaxConcurrentClients 2 and two sessions listed, a third client is closed at
            // once and a recoverable error is raised; a limit of 0 or less refuses every client.
            if (_sessions.Count >= _options.MaxConcurrentClients)
            {
                rejected = true;
            }
            else
            {
                _sessions.Add(session);
                rejected = false;
            }
        }

        // Rejection is handled outside the lock so that closing the socket, logging and event
        // handlers do not run while holding it.
        if (rejected)
        {
            _logger.LogWarning(
                "Refusing TCP client {Remote}: max concurrent clients ({Max}) reached",
                remote, _options.MaxConcurrentClients);
            try
            {
                client.Close();
            }
            catch
            {
                // best-effort
            }
            RaiseTransportError(null,
                $"Refused client {remote}: max concurrent clients ({_options.MaxConcurrentClients}) reached",
                isRecoverable: true);
            return;
        }

        // Handlers are attached before StartAsync because a failed stream setup inside StartAsync
        // raises Closed synchronously.
        session.DataReceived += OnSessionDataReceived;
        session.TransportError += OnSessionTransportError;
        session.Closed += OnSessionClosed;

        _logger.LogInformation(
            "Accepted TCP client {Remote} (active: {Active}/{Max})",
            remote, ActiveClientCount, _options.MaxConcurrentClients);

        // fire-and-forget: each session runs its own receive loop until closed
        session.StartAsync(parentToken);
    }

    private void OnSessionDataReceived(object? sender, LocationDataReceivedEventArgs e)
    {
        // The sender passed on is the server, not the session that produced the record.
        DataReceived?.Invoke(this, e);
    }

    private void OnSessionTransportError(object? sender, TransportErrorEventArgs e)
    {
        TransportError?.Invoke(this, e);
    }

    private void OnSessionClosed(object? sender, EventArgs e)
    {
        // Only ClientSession senders are handled.
        if (sender is not ClientSession session)
        {
            return;
        }

        // If the whole transport is shutting down, StopAsync already drained the list.
        // Avoid double-disposing in that case.
        if (!IsRunning)
        {
            return;
        }

        lock (_sessionsLock)
        {
            _sessions.Remove(session);
        }

        // Detaching the handlers stops the session from holding references to the server's
        // handlers after it leaves the list.
        session.DataReceived -= OnSessionDataReceived;
        session.TransportError -= OnSessionTransportError;
        session.Closed -= OnSessionClosed;

        _logger.LogInformation(
            "TCP client {Remote} disconnected (active: {Active}/{Max})",
            session.RemoteEndpoint, ActiveClientCount, _options.MaxConcurrentClients);

        // fire-and-forget dispose (OnSessionClosed isn't async)
        _ = Task.Run(async () =>
        {
            // Closed is raised from the session's read loop, and DisposeAsync awaits that same
            // read task through StopAsync; running it on the pool lets the handler return so the
            // read task can finish rather than waiting on itself until the 5-second timeout.
            try
            {
                await session.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing closed session {Remote}", session.RemoteEndpoint);
            }
        });
    }

    private void RaiseTransportError(Exception? exception, string message, bool isRecoverable)
    {
        // OccurredAt is stamped in UTC at the moment the event is raised.
        TransportError?.Invoke(this, new TransportErrorEventArgs
        {
            Exception = exception,
            Message = message,
            OccurredAt = DateTimeOffset.UtcNow,
            IsRecoverable = isRecoverable
        });
    }

    /// <summary>
    /// One accepted connection, whose options are mapped onto the base class's framing hooks and
    /// whose read loop feeds ProcessIncomingData.
    /// </summary>
    private sealed class ClientSession : BaseLocationTransport
    {
        private readonly TcpClient _client;
        private readonly TcpServerOptions _options;
        private NetworkStream? _stream;
        private CancellationTokenSource? _readCts;
        private Task? _readTask;

        public ClientSession(TcpClient client, TcpServerOptions options, ILogger<ClientSession> logger)
            : base(logger)
        {
            _client = client;
            _options = options;
            // The endpoint is captured once, so it remains available for logging after the socket
            // is closed.
            RemoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        }

        public string RemoteEndpoint { get; }

        public override string TransportType => "tcp-server-client";

        protected override FramingStrategy FramingStrategy => _options.FramingStrategy;

        protected override int MaxRecordBytes => _options.MaxRecordBytes;

        protected override string EsnTerminatorPattern => _options.EsnTerminatorPattern;

        protected override int IdleTimeoutMs => _options.ClientIdleTimeoutMs;

        protected override string SourceIdentifier => RemoteEndpoint;

        /// <summary>Fires when the client socket closes and the session has finished its receive loop.</summary>
        public event EventHandler? Closed;

        /// <summary>
        /// A failed stream setup closes the socket and raises Closed while IsRunning is still
        /// false, so the server removes the session and a later DisposeAsync skips StopAsync.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);

            if (IsRunning)
            {
                return Task.CompletedTask;
            }

            try
            {
                // The same ReceiveBufferSize also sizes the read buffer in ReadLoopAsync; if
                // setting it throws, the failure lands in the catch below.
                _client.ReceiveBufferSize = _options.ReceiveBufferSize;
                _stream = _client.GetStream();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to initialize stream for client {Remote}", RemoteEndpoint);
                RaiseTransportError(ex, $"Failed to initialize stream for {RemoteEndpoint}", isRecoverable: false);
                CloseSocket();
                Closed?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            }

            // The read token is cancelled either by the server's accept token or by this session's
            // own StopAsync.
            _readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            IsRunning = true;
            _readTask = ReadLoopAsync(_readCts.Token);

            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // IsRunning stays true after the read loop ends by itself, so a stop after a remote
            // disconnect still closes the socket.
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            _readCts?.Cancel();

            if (_readTask != null)
            {
                try
                {
                    // A timeout is swallowed, and the socket is closed either way.
                    await _readTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
                }
                catch (TimeoutException)
                {
                    // best effort
                }
                catch (OperationCanceledException)
                {
                    // expected
                }
            }

            CloseSocket();
        }

        public override async ValueTask DisposeAsync()
        {
            if (IsDisposed)
            {
                return;
            }

            // IsDisposed is set before awaiting, so a second concurrent dispose returns at once
            // and StartAsync refuses to run.
            IsDisposed = true;
            await StopAsync();
            ClearBuffers();
            _readCts?.Dispose();
            GC.SuppressFinalize(this);
        }

        private async Task ReadLoopAsync(CancellationToken cancellationToken)
        {
            // The buffer is allocated once and reused, so the span passed on is valid only until
            // the next read overwrites it.
            var buffer = new byte[_options.ReceiveBufferSize];

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int bytesRead;
                    // Cancellation, socket-level IO failures and a disposed stream end the session
                    // quietly; any other exception leaves the loop through the outer catch and is
                    // reported as a recoverable error.
                    try
                    {
                        bytesRead = await _stream!.ReadAsync(buffer, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (IOException ex) when (ex.InnerException is SocketException)
                    {
                        // Remote closed, abrupt shutdown, etc. Treat as a normal session end.
                        Logger.LogDebug(ex, "Client {Remote} read socket error (likely disconnect)", RemoteEndpoint);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    if (bytesRead == 0)
                    {
                        // Remote closed the connection gracefully.
                        break;
                    }

                    // Each chunk is stamped with the time it was received, not the time it was
                    // parsed.
                    ProcessIncomingData(buffer.AsSpan(0, bytesRead), DateTimeOffset.UtcNow);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected error reading from client {Remote}", RemoteEndpoint);
                RaiseTransportError(ex, $"Unexpected read error from {RemoteEndpoint}", isRecoverable: true);
            }
            finally
            {
                // Raised on every exit path, including cancellation, disconnect and error, because
                // Closed is how the server learns the session ended.
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called from both StopAsync and a failed StartAsync; each close is guarded separately,
        /// and nulling _stream makes a repeat call skip the stream.
        /// </summary>
        private void CloseSocket()
        {
            try
            {
                _stream?.Close();
            }
            catch
            {
                // best-effort
            }
            try
            {
                _client.Close();
            }
            catch
            {
                // best-effort
            }
            _stream = null;
        }
    }
}
