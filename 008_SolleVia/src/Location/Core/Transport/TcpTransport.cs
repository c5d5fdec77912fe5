/*
 * Receives bytes from a TCP server and feeds them to the base class through ProcessIncomingData,
 * reconnecting after failures when AutoReconnect is set. StartAsync reserves a run under _sync,
 * creating a fresh CancellationTokenSource and a start task, then RunAsync on a pool thread opens
 * the first connection, completes the start task and keeps reading in ReadAndReconnectAsync. Each
 * step of a run compares its runCts with _runCts, so a stopped or replaced run cannot publish a
 * connection, clear buffers or raise errors. StopAsync, CompleteRun and DisposeAsync each store a
 * shared task under the lock, so concurrent callers await one teardown, and StartAsync waits for a
 * pending stop or failure dispatch and then retries. Two AsyncLocal values mark code running
 * inside the run or the failure dispatch, so calls made from there do not await tasks that finish
 * only after they return.
 */
using System.Net.Sockets;
using SolleVia.Location.Core.Options;
using Microsoft.Extensions.Logging;

namespace SolleVia.Location.Core.Transport;

/// <summary>
/// Receives ESN frames from a TCP connection.
/// </summary>
public class TcpTransport : BaseLocationTransport
{
  /// <summary>
  /// Guards every mutable field below; it is held only for short state swaps and is never held
  /// across an await, an error event or a disposal.
  /// </summary>
  private readonly object _sync = new();
  private readonly TcpOptions _options;
  /// <summary>
  /// Opens one connection for a token; the public constructor passes null, so
  /// ConnectSystemClientAsync is used.
  /// </summary>
  private readonly Func<CancellationToken, Task<ITcpConnection>> _connectionFactory;
  /// <summary>
  /// Holds the run's CancellationTokenSource while code flows from RunAsync, letting StartAsync and
  /// StopAsync detect that they were called from inside that run.
  /// </summary>
  private readonly AsyncLocal<CancellationTokenSource?> _runTaskContext = new();
  /// <summary>
  /// Holds the failure task while a non-recoverable startup error is being raised, so StartAsync
  /// called from that error handler does not wait on its own dispatch.
  /// </summary>
  private readonly AsyncLocal<Task?> _startupFailureContextTask = new();
  private const int StopTimeoutSeconds = 5;

  /// <summary>
  /// The connection of the current run; only TryPublishConnection sets it, and it holds at most one
  /// at a time.
  /// </summary>
  private ITcpConnection? _connection;
  /// <summary>
  /// Identifies the current run; reference comparison with it is how stale work is detected.
  /// </summary>
  private CancellationTokenSource? _runCts;
  /// <summary>
  /// Pending startup shared with concurrent StartAsync callers; cleared once startup completes or
  /// the run ends.
  /// </summary>
  private Task? _startTask;
  private Task? _runTask;
  /// <summary>
  /// Set together with _stopping while a teardown is in progress; StartAsync and StopAsync await
  /// it.
  /// </summary>
  private Task? _stopTask;
  private Task? _disposeTask;
  private Task? _startupFailureTask;
  private bool _stopping;
  private bool _disposing;

  /// <inheritdoc />
  public override string TransportType => "tcp";

  /// <inheritdoc />
  protected override FramingStrategy FramingStrategy =>
    _options.FramingStrategy;

  /// <inheritdoc />
  protected override int MaxRecordBytes =>
    _options.MaxRecordBytes;

  /// <inheritdoc />
  protected override string EsnTerminatorPattern =>
    _options.EsnTerminatorPattern;

  /// <inheritdoc />
  protected override int IdleTimeoutMs =>
    _options.IdleTimeoutMs;

  /// <inheritdoc />
  protected override string SourceIdentifier =>
    $"{_options.Host}:{_options.Port}";

  /// <summary>
  /// Initializes a new instance of the <see cref="TcpTransport"/> class.
  /// </summary>
  /// <param name="options">TCP options.</param>
  /// <param name="logger">Logger.</param>
  public TcpTransport(TcpOptions options, ILogger<TcpTransport> logger)
    : this(options, logger, null)
  {
  }

  /// <summary>
  /// Lets a different connection factory be supplied in place of the TcpClient-based one.
  /// </summary>
  internal TcpTransport(
    TcpOptions options,
    ILogger<TcpTransport> logger,
    Func<CancellationToken, Task<ITcpConnection>>? connectionFactory)
    : base(logger)
  {
    _options = options ?? throw new ArgumentNullException(nameof(options));
    _connectionFactory = connectionFactory ?? ConnectSystemClientAsync;
  }

  /// <inheritdoc />
  public override async Task StartAsync(CancellationToken cancellationToken = default)
  {
    // Each pass re-reads state under the lock, because after waiting for a stop or a failure
    // dispatch the transport may be idle and need a fresh run.
    while (true)
    {
      Task? startTask;
      TaskCompletionSource? startCompletion = null;
      Task? stopping;
      Task? startupFailureTask;

      lock (_sync)
      {
        ObjectDisposedException.ThrowIf(IsDisposed || _disposing, this);
        // A failure dispatch is waited for unless this call comes from inside that same dispatch,
        // where waiting would never finish.
        startupFailureTask = _startupFailureTask != null &&
          !ReferenceEquals(_startupFailureContextTask.Value, _startupFailureTask)
            ? _startupFailureTask
            : null;
        stopping = startupFailureTask == null && _stopping ? _stopTask : null;

        // Another caller's startup is still pending, so this call joins it; a call from inside the
        // run itself skips this and returns below because IsRunning is already true.
        if (startupFailureTask == null && stopping == null &&
          _startTask != null &&
          !ReferenceEquals(_runTaskContext.Value, _runCts))
        {
          startTask = _startTask;
        }
        else if (startupFailureTask != null || stopping != null)
        {
          startTask = null;
        }
        else if (IsRunning)
        {
          Logger.LogDebug("TCP transport already running on {Host}:{Port}", _options.Host, _options.Port);
          return;
        }
        else
        {
          // All state is reserved before any work starts, so concurrent callers immediately see
          // IsRunning and the pending start task; CancellationToken.None ensures RunAsync always
          // runs and its finally always completes startCompletion.
          var runCts = new CancellationTokenSource();
          startCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
          startTask = startCompletion.Task;
          _runCts = runCts;
          _startTask = startTask;
          IsRunning = true;
          _runTask = Task.Run(
            () => RunAsync(runCts, startTask, startCompletion, cancellationToken),
            CancellationToken.None);
        }
      }

      if (startupFailureTask != null)
      {
        // After the dispatch ends, the loop runs again and may start a fresh run.
        await startupFailureTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        continue;
      }

      if (stopping != null)
      {
        await stopping.WaitAsync(cancellationToken).ConfigureAwait(false);
        continue;
      }

      if (startCompletion is null)
      {
        // A joined startup belongs to another caller, so this caller's token only bounds its own
        // wait.
        await startTask!.WaitAsync(cancellationToken).ConfigureAwait(false);
      }
      else
      {
        // The owner waits without its token because that token is already passed to RunAsync,
        // which cancels startCompletion itself.
        await startTask!.ConfigureAwait(false);
      }

      // Disposal may have begun during the wait, so success is not reported afterwards.
      lock (_sync)
      {
        ObjectDisposedException.ThrowIf(IsDisposed || _disposing, this);
      }

      return;
    }
  }

  private async Task RunAsync(
    CancellationTokenSource runCts,
    Task startTask,
    TaskCompletionSource startCompletion,
    CancellationToken startupToken)
  {
    // The previous value is restored in the finally block.
    var previousRun = _runTaskContext.Value;
    _runTaskContext.Value = runCts;
    var startupCompleted = false;
    CancellationToken? startupCancellation = null;
    Exception? startupFailure = null;

    try
    {
      ITcpConnection connection;

      try
      {
        connection = await OpenConnectionAsync(runCts, startupToken).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (startupToken.IsCancellationRequested)
      {
        // Cancelled by the caller's startup token: the finally block marks the start task
        // cancelled.
        startupCancellation = startupToken;
        return;
      }
      catch (OperationCanceledException) when (runCts.IsCancellationRequested)
      {
        // Cancelled by a stop: the start task completes normally in the finally block.
        return;
      }
      catch (Exception ex)
      {
        // A stale run exits silently, without logging or events.
        if (!IsCurrentRun(runCts))
        {
          return;
        }

        Logger.LogError(
          ex,
          "Failed to start TCP transport to {Host}:{Port}",
          _options.Host,
          _options.Port);

        // Without AutoReconnect the run ends here and a non-recoverable error is raised; no
        // startupFailure is recorded, so the start task still completes normally.
        if (!_options.AutoReconnect)
        {
          DispatchNonRecoverableStartupFailure(
            runCts,
            ex);
          return;
        }

        // With AutoReconnect, startup counts as done even without a connection, and the reader
        // begins in reconnect mode with a null connection.
        RaiseTransportError(
          ex,
          $"Failed to connect to {_options.Host}:{_options.Port}",
          isRecoverable: true,
          canDispatch: () => IsCurrentRun(runCts));

        // Checked again after the error is raised, because the caller may have cancelled or
        // stopped meanwhile.
        if (startupToken.IsCancellationRequested)
        {
          startupCancellation = startupToken;
          return;
        }

        if (!IsCurrentRun(runCts))
        {
          return;
        }

        CompleteStartup(runCts, startTask, startCompletion);
        startupCompleted = true;
        await ReadAndReconnectAsync(runCts, null).ConfigureAwait(false);
        return;
      }

      // Publishing fails if the run was stopped or already has a connection; nothing else owns
      // this one, so it is disposed here.
      if (!TryPublishConnection(runCts, connection))
      {
        DisposeConnection(connection);
        return;
      }

      // The published connection is left for CompleteRun in the finally block to dispose.
      if (startupToken.IsCancellationRequested)
      {
        startupCancellation = startupToken;
        return;
      }

      if (!IsCurrentRun(runCts))
      {
        return;
      }

      Logger.LogInformation(
        "TCP transport started, connected to {Host}:{Port}",
        _options.Host,
        _options.Port);

      // Startup completes before reading begins, so StartAsync returns while the read loop keeps
      // running.
      CompleteStartup(runCts, startTask, startCompletion);
      startupCompleted = true;
      await ReadAndReconnectAsync(runCts, connection).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      // An exception before startup completes faults the start task; after startup it is only
      // logged, and only for the current run.
      if (!startupCompleted)
      {
        startupFailure = ex;
        return;
      }

      if (IsCurrentRun(runCts))
      {
        Logger.LogError(
          ex,
          "TCP transport worker stopped unexpectedly for {Host}:{Port}",
          _options.Host,
          _options.Port);
      }
    }
    finally
    {
      // CompleteRun does nothing if StopAsync already took over this run.
      CompleteRun(runCts);
      ClearStartup(runCts, startTask);

      if (!startupCompleted)
      {
        if (startupCancellation.HasValue)
        {
          startCompletion.TrySetCanceled(startupCancellation.Value);
        }
        else if (startupFailure is not null)
        {
          startCompletion.TrySetException(startupFailure);
        }
        else
        {
          startCompletion.TrySetResult();
        }
      }

      _runTaskContext.Value = previousRun;
    }
  }

  /// <summary>
  /// One buffer is reused across reads and reconnects; only the bytes read are passed on, e.g. with
  /// ReceiveBufferSize 8192 a 300-byte read hands a 300-byte span to ProcessIncomingData.
  /// </summary>
  private async Task ReadAndReconnectAsync(
    CancellationTokenSource runCts,
    ITcpConnection? initialConnection)
  {
    var buffer = new byte[_options.ReceiveBufferSize];
    var connection = initialConnection;

    try
    {
      while (IsCurrentRun(runCts))
      {
        if (connection is null)
        {
          connection = await ReconnectAsync(runCts).ConfigureAwait(false);
          if (connection is null)
          {
            return;
          }
        }

        var activeConnection = connection;
        var connectionFailed = false;

        try
        {
          var bytesRead = await activeConnection.ReadAsync(buffer, runCts.Token)
            .ConfigureAwait(false);

          // Zero bytes means the server closed the connection; the error is recoverable only when
          // AutoReconnect is set.
          if (bytesRead == 0)
          {
            Logger.LogWarning("Server closed connection at {Host}:{Port}", _options.Host, _options.Port);
            RaiseTransportError(
              null,
              $"Server closed connection at {_options.Host}:{_options.Port}",
              isRecoverable: _options.AutoReconnect,
              () => IsCurrentConnection(runCts, activeConnection));
            connectionFailed = true;
          }
          else
          {
            var arrivedAt = DateTimeOffset.UtcNow;
            // The predicate lets the base class check, when it uses the data, that this connection
            // is still the published one for the current run.
            ProcessIncomingData(
              buffer.AsSpan(0, bytesRead),
              arrivedAt,
              () => IsCurrentConnection(runCts, activeConnection));
          }
        }
        catch (OperationCanceledException) when (runCts.IsCancellationRequested)
        {
          // A stop cancelled the read, so the loop exits without raising an error; the finally
          // block retires the connection.
          return;
        }
        catch (IOException ex) when (ex.InnerException is SocketException)
        {
          // If the connection was already retired or the run replaced, the loop exits without
          // reporting.
          if (!IsCurrentConnection(runCts, activeConnection))
          {
            return;
          }

          Logger.LogWarning(ex, "Socket error reading from {Host}:{Port}", _options.Host, _options.Port);
          RaiseTransportError(
            ex,
            $"Socket error reading from {_options.Host}:{_options.Port}",
            isRecoverable: _options.AutoReconnect,
            () => IsCurrentConnection(runCts, activeConnection));
          connectionFailed = true;
        }
        catch (Exception ex)
        {
          if (!IsCurrentConnection(runCts, activeConnection))
          {
            return;
          }

          Logger.LogError(ex, "Error reading from TCP connection {Host}:{Port}", _options.Host, _options.Port);
          RaiseTransportError(
            ex,
            "Error reading from TCP connection",
            isRecoverable: _options.AutoReconnect,
            () => IsCurrentConnection(runCts, activeConnection));
          connectionFailed = true;
        }

        if (!connectionFailed)
        {
          // A successful read goes straight to the next read.
          continue;
        }

        // The failed connection is unpublished and disposed; buffers are cleared only if the run
        // is still current.
        RetireConnection(runCts, activeConnection);
        connection = null;
        if (!_options.AutoReconnect)
        {
          return;
        }
      }
    }
    finally
    {
      // On any exit a connection still held is retired; RetireConnection unpublishes only a
      // matching reference, so it does not disturb state already cleared by a stop.
      if (connection is not null)
      {
        RetireConnection(runCts, connection);
      }
    }
  }

  /// <summary>
  /// ReconnectDelayMs is waited before every attempt, including the first; with 5000 ms and two
  /// failed attempts, the third attempt starts after about 15 s plus the connect times.
  /// </summary>
  private async Task<ITcpConnection?> ReconnectAsync(CancellationTokenSource runCts)
  {
    while (IsCurrentRun(runCts))
    {
      Logger.LogInformation(
        "Attempting to reconnect to {Host}:{Port} in {DelayMs}ms",
        _options.Host,
        _options.Port,
        _options.ReconnectDelayMs);

      try
      {
        await Task.Delay(_options.ReconnectDelayMs, runCts.Token).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (runCts.IsCancellationRequested)
      {
        return null;
      }

      ITcpConnection? candidate = null;
      try
      {
        // CancellationToken.None leaves only the run token and ConnectTimeoutMs to bound a
        // reconnect attempt.
        candidate = await OpenConnectionAsync(runCts, CancellationToken.None).ConfigureAwait(false);
        // If the run was stopped meanwhile the new connection is disposed, and null ends the read
        // loop.
        if (!TryPublishConnection(runCts, candidate))
        {
          DisposeConnection(candidate);
          return null;
        }

        Logger.LogInformation(
          "Successfully reconnected to {Host}:{Port}",
          _options.Host,
          _options.Port);

        return candidate;
      }
      catch (OperationCanceledException) when (runCts.IsCancellationRequested)
      {
        DisposeConnection(candidate);
        return null;
      }
      catch (Exception ex)
      {
        DisposeConnection(candidate);
        if (!IsCurrentRun(runCts))
        {
          return null;
        }

        Logger.LogWarning(ex, "Reconnection attempt failed for {Host}:{Port}", _options.Host, _options.Port);
        // Each failed attempt raises a recoverable error, and the loop tries again until it
        // succeeds or the run ends.
        RaiseTransportError(
          ex,
          $"Reconnection attempt failed for {_options.Host}:{_options.Port}",
          isRecoverable: true,
          canDispatch: () => IsCurrentRun(runCts));
      }
    }

    return null;
  }

  private async Task<ITcpConnection> OpenConnectionAsync(
    CancellationTokenSource runCts,
    CancellationToken operationToken)
  {
    // Cancels on stop, on the given token or after ConnectTimeoutMs; with 3000, a factory that
    // hangs is cancelled after 3 s, and RunAsync treats the resulting exception as an ordinary
    // connect failure when neither outer token fired.
    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(
      runCts.Token,
      operationToken);
    connectCts.CancelAfter(_options.ConnectTimeoutMs);

    ITcpConnection? candidate = null;
    try
    {
      candidate = await _connectionFactory(connectCts.Token).ConfigureAwait(false);
      // A factory that ignored the token and returned late still counts as cancelled, and the
      // catch disposes its connection.
      connectCts.Token.ThrowIfCancellationRequested();
      return candidate
        ?? throw new InvalidOperationException("TCP connection factory returned null");
    }
    catch
    {
      DisposeConnection(candidate);
      throw;
    }
  }

  private async Task<ITcpConnection> ConnectSystemClientAsync(
    CancellationToken cancellationToken)
  {
    var client = new TcpClient();
    try
    {
      await client.ConnectAsync(_options.Host, _options.Port, cancellationToken)
        .ConfigureAwait(false);
      // The receive buffer size is applied only after the connection succeeds.
      client.ReceiveBufferSize = _options.ReceiveBufferSize;
      return new SystemTcpConnection(client, client.GetStream());
    }
    catch
    {
      // The client is disposed on a failed connect so its socket is released.
      client.Dispose();
      throw;
    }
  }

  private bool TryPublishConnection(CancellationTokenSource runCts, ITcpConnection connection)
  {
    lock (_sync)
    {
      // Enforces a single published connection for each live run.
      if (!IsCurrentRunNoLock(runCts) || _connection != null)
      {
        return false;
      }

      _connection = connection;
      return true;
    }
  }

  private void RetireConnection(CancellationTokenSource runCts, ITcpConnection connection)
  {
    var clearBuffers = false;

    lock (_sync)
    {
      // Buffers are cleared only when this connection was still published and its run is still the
      // current one; the connection is disposed either way.
      if (ReferenceEquals(_connection, connection))
      {
        _connection = null;
        clearBuffers = ReferenceEquals(_runCts, runCts);
      }
    }

    if (clearBuffers)
    {
      ClearBuffers();
    }

    DisposeConnection(connection);
  }

  private void DisposeConnection(ITcpConnection? connection)
  {
    if (connection is null)
    {
      return;
    }

    // Disposal errors are logged rather than thrown, so teardown continues.
    try
    {
      connection.Dispose();
    }
    catch (Exception ex)
    {
      Logger.LogWarning(
        ex,
        "Error disposing TCP connection to {Host}:{Port}",
        _options.Host,
        _options.Port);
    }
  }

  private bool IsCurrentRun(CancellationTokenSource runCts)
  {
    lock (_sync)
    {
      return IsCurrentRunNoLock(runCts);
    }
  }

  private bool IsCurrentRunNoLock(CancellationTokenSource runCts)
  {
    // Callers must hold _sync; a run counts as current only while it is running, still referenced
    // by _runCts and not cancelled.
    return IsRunning &&
      ReferenceEquals(_runCts, runCts) &&
      !runCts.IsCancellationRequested;
  }

  private bool IsCurrentConnection(
    CancellationTokenSource runCts,
    ITcpConnection connection)
  {
    lock (_sync)
    {
      return IsCurrentRunNoLock(runCts) && ReferenceEquals(_connection, connection);
    }
  }

  private void CompleteStartup(
    CancellationTokenSource runCts,
    Task startTask,
    TaskCompletionSource startCompletion)
  {
    // _startTask is cleared before the task completes, so later StartAsync calls do not join a
    // startup that has finished.
    ClearStartup(runCts, startTask);
    startCompletion.TrySetResult();
  }

  private void ClearStartup(CancellationTokenSource runCts, Task startTask)
  {
    lock (_sync)
    {
      // Both references must match, so an older run cannot clear a newer run's startup.
      if (ReferenceEquals(_runCts, runCts) && ReferenceEquals(_startTask, startTask))
      {
        _startTask = null;
      }
    }
  }

  /// <summary>
  /// Tears the run down and raises a non-recoverable error while StartAsync callers wait on the
  /// published failure task.
  /// </summary>
  private void DispatchNonRecoverableStartupFailure(
    CancellationTokenSource runCts,
    Exception exception)
  {
    var completion = new TaskCompletionSource(
      TaskCreationOptions.RunContinuationsAsynchronously);
    var failureTask = completion.Task;

    lock (_sync)
    {
      if (!IsCurrentRunNoLock(runCts))
      {
        return;
      }

      // Published before teardown, so concurrent StartAsync calls wait until the error has been
      // raised instead of starting a new run.
      _startupFailureTask = failureTask;
    }

    Exception? dispatchFailure = null;
    try
    {
      // False when a stop or newer run has already replaced this run; then no error is raised.
      if (!CompleteRun(runCts))
      {
        return;
      }

      var previousContext = _startupFailureContextTask.Value;
      _startupFailureContextTask.Value = failureTask;
      try
      {
        RaiseTransportError(
          exception,
          $"Failed to connect to {_options.Host}:{_options.Port}",
          isRecoverable: false);
      }
      finally
      {
        _startupFailureContextTask.Value = previousContext;
      }
    }
    catch (Exception ex)
    {
      dispatchFailure = ex;
      // The rethrow reaches RunAsync's outer catch, where startup is incomplete, so the start task
      // faults with this exception.
      throw;
    }
    finally
    {
      lock (_sync)
      {
        // Cleared before completion so that waiting StartAsync calls loop and find no failure
        // pending.
        if (ReferenceEquals(_startupFailureTask, failureTask))
        {
          _startupFailureTask = null;
        }
      }

      if (dispatchFailure is null)
      {
        completion.TrySetResult();
      }
      else
      {
        completion.TrySetException(dispatchFailure);
      }
    }
  }

  /// <summary>
  /// Ends the run from inside the worker, reserving the same stop state as StopAsyncCore but
  /// tearing down synchronously; returns false if the run was already replaced.
  /// </summary>
  private bool CompleteRun(CancellationTokenSource runCts)
  {
    TaskCompletionSource? stopCompletion = null;
    Task? stopTask = null;
    ITcpConnection? connection = null;

    lock (_sync)
    {
      if (!ReferenceEquals(_runCts, runCts))
      {
        return false;
      }

      IsRunning = false;
      _stopping = true;
      connection = _connection;
      _runCts = null;
      _runTask = null;
      _startTask = null;
      // Concurrent StartAsync and StopAsync calls wait on this task until teardown finishes.
      stopCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      stopTask = stopCompletion.Task;
      _stopTask = stopTask;
    }

    Exception? closeFailure = null;
    try
    {
      // Disposal runs outside the lock because it may block or throw; any exception fails the stop
      // task.
      DisposeConnection(connection);
      ClearBuffers();
      runCts.Dispose();
    }
    catch (Exception ex)
    {
      closeFailure = ex;
    }
    finally
    {
      lock (_sync)
      {
        // State is reset only if no later stop has replaced this one.
        if (ReferenceEquals(_stopTask, stopTask))
        {
          _connection = null;
          _stopTask = null;
          _stopping = false;
        }
      }

      if (closeFailure is null)
      {
        stopCompletion!.TrySetResult();
      }
      else
      {
        stopCompletion!.TrySetException(closeFailure);
      }
    }

    return true;
  }

  /// <inheritdoc />
  public override Task StopAsync(CancellationToken cancellationToken = default)
  {
    return StopAsyncCore(cancellationToken);
  }

  private async Task StopAsyncCore(CancellationToken cancellationToken)
  {
    Task stopTask;
    TaskCompletionSource? stopCompletion = null;
    CancellationTokenSource? runCts = null;
    Task? runTask = null;
    ITcpConnection? connection = null;
    var calledFromRunTask = false;

    lock (_sync)
    {
      // Concurrent stops share one teardown task.
      if (_stopping)
      {
        stopTask = _stopTask!;
      }
      else if (!IsRunning)
      {
        Logger.LogDebug("TCP transport already stopped");
        return;
      }
      else
      {
        IsRunning = false;
        _stopping = true;
        runCts = _runCts;
        runTask = _runTask;
        connection = _connection;
        // True when StopAsync is called from within the run's own flow, where waiting for runTask
        // would mean waiting on itself.
        calledFromRunTask = ReferenceEquals(_runTaskContext.Value, runCts);
        _runCts = null;
        _runTask = null;
        _startTask = null;
        _connection = null;
        stopCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        stopTask = stopCompletion.Task;
        _stopTask = stopTask;
      }
    }

    if (stopCompletion is not null)
    {
      // Teardown runs on the thread pool and its outcome is forwarded to the reserved stop task.
      _ = CompleteReservedTaskAsync(
        Task.Run(
          () => CompleteStopAsync(runCts!, runTask, connection, stopTask, calledFromRunTask),
          CancellationToken.None),
        stopCompletion);

      try
      {
        // Cancellation wakes the reader; a failure here is logged, not thrown, so the caller still
        // waits for the stop.
        runCts!.Cancel();
      }
      catch (Exception ex)
      {
        Logger.LogWarning(
          ex,
          "Error cancelling TCP transport run for {Host}:{Port}",
          _options.Host,
          _options.Port);
      }
    }

    // The caller's token bounds only this wait; teardown continues regardless.
    await stopTask.WaitAsync(cancellationToken).ConfigureAwait(false);
  }

  private async Task CompleteStopAsync(
    CancellationTokenSource runCts,
    Task? runTask,
    ITcpConnection? connection,
    Task stopTask,
    bool calledFromRunTask)
  {
    try
    {
      DisposeConnection(connection);

      // The worker is given up to StopTimeoutSeconds to finish; a timeout is logged and teardown
      // continues.
      if (runTask is not null && !calledFromRunTask)
      {
        try
        {
          await runTask.WaitAsync(TimeSpan.FromSeconds(StopTimeoutSeconds))
            .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
          Logger.LogWarning(
            "TCP transport task did not complete within timeout for {Host}:{Port}",
            _options.Host,
            _options.Port);
        }
        catch (OperationCanceledException)
        {
        }
      }
    }
    finally
    {
      ClearBuffers();
      DisposeRunCancellationSource(runCts, runTask);

      lock (_sync)
      {
        if (ReferenceEquals(_stopTask, stopTask))
        {
          _stopTask = null;
          _stopping = false;
        }
      }
    }

    Logger.LogInformation(
      "TCP transport stopped for {Host}:{Port}",
      _options.Host,
      _options.Port);
  }

  private static void DisposeRunCancellationSource(
    CancellationTokenSource runCts,
    Task? runTask)
  {
    // A finished run's source is disposed at once; otherwise disposal is deferred until the worker
    // completes, since it still reads runCts.Token.
    if (runTask is null || runTask.IsCompleted)
    {
      runCts.Dispose();
      return;
    }

    _ = runTask.ContinueWith(
      static (_, state) => ((CancellationTokenSource)state!).Dispose(),
      runCts,
      CancellationToken.None,
      TaskContinuationOptions.ExecuteSynchronously,
      TaskScheduler.Default);
  }

  /// <inheritdoc />
  public override async ValueTask DisposeAsync()
  {
    Task disposeTask;
    TaskCompletionSource? disposeCompletion = null;

    lock (_sync)
    {
      // Concurrent calls share one dispose task.
      if (IsDisposed)
      {
        return;
      }

      if (_disposing)
      {
        disposeTask = _disposeTask!;
      }
      else
      {
        _disposing = true;
        disposeCompletion = new TaskCompletionSource(
          TaskCreationOptions.RunContinuationsAsynchronously);
        disposeTask = disposeCompletion.Task;
        _disposeTask = disposeTask;
      }
    }

    if (disposeCompletion is not null)
    {
      _ = CompleteReservedTaskAsync(
        Task.Run(CompleteDisposeAsync, CancellationToken.None),
        disposeCompletion);
    }

    await disposeTask.ConfigureAwait(false);
  }

  private async Task CompleteDisposeAsync()
  {
    try
    {
      // The transport is stopped first and only then marked disposed.
      await StopAsync().ConfigureAwait(false);

      lock (_sync)
      {
        IsDisposed = true;
      }
      GC.SuppressFinalize(this);
    }
    finally
    {
      // Reset even if the stop fails, so a later DisposeAsync tries again.
      lock (_sync)
      {
        _disposeTask = null;
        _disposing = false;
      }
    }
  }

  /// <summary>
  /// Copies an operation's result, cancellation token or exception onto a reserved completion, so
  /// every waiter sees the same outcome.
  /// </summary>
  private static async Task CompleteReservedTaskAsync(
    Task operation,
    TaskCompletionSource completion)
  {
    try
    {
      await operation.ConfigureAwait(false);
      completion.TrySetResult();
    }
    catch (OperationCanceledException ex)
    {
      completion.TrySetCanceled(ex.CancellationToken);
    }
    catch (Exception ex)
    {
      completion.TrySetException(ex);
    }
  }

  private sealed class SystemTcpConnection : ITcpConnection
  {
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private int _disposed;

    public SystemTcpConnection(TcpClient client, NetworkStream stream)
    {
      _client = client;
      _stream = stream;
    }

    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
      return _stream.ReadAsync(buffer, cancellationToken);
    }

    public void Dispose()
    {
      // Interlocked makes Dispose run once, even though the retire and stop paths may both dispose
      // the same connection.
      if (Interlocked.Exchange(ref _disposed, 1) != 0)
      {
        return;
      }

      _stream.Dispose();
      _client.Dispose();
    }
  }
}
