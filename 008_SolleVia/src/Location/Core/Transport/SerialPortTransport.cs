/*
 * Reads bytes from a serial device through a replaceable connection and passes each pending chunk
 * to the base class's framing. It keeps the port alive across failures with a backoff reconnect
 * loop. Shared state is published under _sync. The current run's CancellationTokenSource
 * identifies one start/stop cycle, and _serialPort identifies the port whose events and reads
 * still count; handlers and background tasks check one or both before acting, so late callbacks
 * from an old run or port do nothing. Start, stop and dispose each publish a reserved task before
 * doing their work, so concurrent callers join it; StartAsync waits out a stop in progress, and a
 * stop waits for the reconnect loop before closing the port. Locks are taken in the order
 * _receiveSync or _portGate, then _readSync, then _sync.
 */
using SolleVia.Location.Core.Options;
using Microsoft.Extensions.Logging;

namespace SolleVia.Location.Core.Transport;

/// <summary>
/// Serial port implementation of <see cref="ILocationTransport"/>.
/// </summary>
public class SerialPortTransport : BaseLocationTransport
{
    /// <summary>
    /// Used only through ReconnectDelayCapMs, which takes the larger of this value and the
    /// configured delay, so the cap is never below 60 seconds.
    /// </summary>
    private const int MaxReconnectDelayMs = 60_000;
    /// <summary>
    /// The first failed reconnect is logged at once. Later warnings wait this many minutes,
    /// doubling each time up to MaxDiagnosticDelayMinutes, so the gaps run 5, 10, 20, 40, 60, 60
    /// minutes.
    /// </summary>
    private const int InitialDiagnosticDelayMinutes = 5;
    private const int MaxDiagnosticDelayMinutes = 60;

    private readonly SerialPortOptions _options;
    /// <summary>
    /// The factory and the port-name provider are injected so the transport can run against a
    /// connection other than System.IO.Ports; the public constructor supplies the real ones.
    /// </summary>
    private readonly Func<SerialPortOptions, ISerialPortConnection> _connectionFactory;
    private readonly Func<string[]> _availablePortsProvider;
    /// <summary>
    /// Async gate that OpenPortAsync and ClosePortAsync await, so an open and a close never
    /// overlap; it is taken before _readSync and _sync.
    /// </summary>
    private readonly SemaphoreSlim _portGate = new(1, 1);
    /// <summary>
    /// Guards the mutable fields below and IsRunning; it is held only briefly and never across an
    /// await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Serializes whole receive passes (read plus processing), so chunks reach ProcessIncomingData
    /// one at a time whether they come from port events or from drain tasks.
    /// </summary>
    private readonly object _receiveSync = new();
    /// <summary>
    /// Held while bytes are read and while a port is unpublished and released, so ClosePortAsync
    /// never releases a port in the middle of a Read.
    /// </summary>
    private readonly object _readSync = new();
    /// <summary>
    /// Carries the start task into the execution flow of CompleteStartAsync, including callbacks
    /// made from it, which lets StartAsync tell a nested call from an outside one.
    /// </summary>
    private readonly AsyncLocal<Task?> _startupContextTask = new();
    /// <summary>
    /// The published port. Events and reads are acted on only for this instance; it is null while
    /// closed and between reconnect attempts.
    /// </summary>
    private ISerialPortConnection? _serialPort;
    /// <summary>
    /// Identity of the current run, compared by reference to detect stale work and cancelled on
    /// stop.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Reserved tasks that concurrent callers join; each is cleared when its operation finishes.
    /// </summary>
    private Task? _startTask;
    private Task? _reconnectTask;
    private Task? _stopTask;
    private Task? _disposeTask;
    /// <summary>
    /// Set when a reconnect open succeeds and cleared by the first chunk read from that port, so
    /// its arrival is logged once.
    /// </summary>
    private bool _awaitingDataAfterReconnect;
    /// <summary>
    /// Port that failed while a reconnect loop was already running. The loop closes and retries it,
    /// or restarts itself, instead of a second loop being started.
    /// </summary>
    private ISerialPortConnection? _pendingReconnectPort;
    /// <summary>
    /// _stopping stays true from the stop reservation until CompleteStopAsync resets it, and
    /// StartAsync waits while it is set; _disposing blocks starts and reconnect requests until
    /// dispose finishes.
    /// </summary>
    private bool _stopping;
    private bool _disposing;

    /// <summary>Transport type identifier.</summary>
    public override string TransportType => "serial";

    /// <summary>Serial byte stream framing strategy.</summary>
    protected override FramingStrategy FramingStrategy => _options.FramingStrategy;

    /// <summary>Maximum record size before dropping the oversized device stream prefix.</summary>
    protected override int MaxRecordBytes => _options.MaxRecordBytes;

    /// <summary>Regex that delimits variable-length ESN records before expiration handling.</summary>
    protected override string EsnTerminatorPattern => _options.EsnTerminatorPattern;

    /// <summary>Pause after which the serial policy expires undelimited framer state.</summary>
    protected override int IdleTimeoutMs => _options.IdleTimeoutMs;

    /// <summary>Source identifier (port name).</summary>
    protected override string SourceIdentifier => _options.PortName;

    /// <summary>
    /// Example: ReconnectDelayMs 1000 gives a cap of 60000; ReconnectDelayMs 90000 gives 90000, so
    /// every attempt waits the configured delay.
    /// </summary>
    private int ReconnectDelayCapMs => Math.Max(
        _options.ReconnectDelayMs,
        MaxReconnectDelayMs);

    /// <summary>Creates a serial port transport with the system serial port implementation.</summary>
    public SerialPortTransport(SerialPortOptions options, ILogger<SerialPortTransport> logger)
        : this(
            options,
            logger,
            value => new SystemSerialPortConnection(value),
            System.IO.Ports.SerialPort.GetPortNames)
    {
    }

    internal SerialPortTransport(
        SerialPortOptions options,
        ILogger<SerialPortTransport> logger,
        Func<SerialPortOptions, ISerialPortConnection> connectionFactory,
        Func<string[]> availablePortsProvider)
        : base(logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));
        _availablePortsProvider = availablePortsProvider
            ?? throw new ArgumentNullException(nameof(availablePortsProvider));
    }

    /// <inheritdoc />
    public override async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // startTask ends up either as a task to join or as a newly reserved one; startCompletion
        // is non-null only when this call owns the new run.
        Task? startTask = null;
        CancellationTokenSource? runCts = null;
        TaskCompletionSource? startCompletion = null;
        // Loops because, after waiting for a stop, another caller may have started or stopped
        // again; state is re-read under the lock on each pass.
        while (true)
        {
            Task? stopToWait;
            lock (_sync)
            {
                // A dispose in progress also rejects starts, so a start cannot slip in after
                // CompleteDisposeAsync has stopped the transport.
                ObjectDisposedException.ThrowIf(
                    IsDisposed || _disposing,
                    this);

                // While a stop is still finishing, wait for it and then re-check, rather than
                // overlapping a new run with its cleanup.
                stopToWait = _stopping ? _stopTask : null;
                if (stopToWait is null)
                {
                    if (_startTask is not null &&
                        !ReferenceEquals(_startupContextTask.Value, _startTask))
                    {
                        // This transport's data callback can start the next
                        // reconnect cycle before this synchronous continuation
                        // returns.  A nested reconnect is the startup owner;
                        // concurrent external callers join instead.
                        startTask = _startTask;
                        break;
                    }

                    // Reached by a call from inside the start flow or after a start has completed;
                    // either way, an active run is left as it is.
                    if (IsRunning)
                    {
                        Logger.LogDebug(
                            "Serial port transport already active on {PortName}",
                            _options.PortName);
                        return;
                    }

                    // Disposes a source left over from an earlier run, such as one whose open
                    // failed without AutoReconnect and only cleared IsRunning.
                    _runCts?.Dispose();
                    runCts = new CancellationTokenSource();
                    _runCts = runCts;
                    // IsRunning is set before the port opens, so stop and the reconnect guards
                    // treat the run as live while it is opening.
                    IsRunning = true;
                    startCompletion = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    startTask = startCompletion.Task;
                    _startTask = startTask;
                    break;
                }
            }

            // The caller's token limits only this wait; the stop itself keeps going.
            await stopToWait.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // This call does not own the run, so it joins the existing start; a cancelled token
        // abandons only this wait.
        if (startCompletion is null)
        {
            await startTask.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // CompleteReservedTaskAsync moves the outcome of CompleteStartAsync onto the reserved
        // task. The discarded task never faults, because that helper catches every exception.
        _ = CompleteReservedTaskAsync(
            CompleteStartAsync(runCts!, startTask, cancellationToken),
            startCompletion);

        // The reserved task is intentionally published before port I/O
        // continues.  Stop and Dispose therefore have a coherent identity
        // to cancel while the first open is still in progress.
        await startTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the port for one run and turns failures into outcomes. Cancellation stops the run and
    /// propagates. Other open errors are logged with the available port names, then either handed
    /// to the reconnect loop or end the run by clearing IsRunning. These errors are reported
    /// through RaiseTransportError instead of being thrown, so StartAsync returns normally in that
    /// case.
    /// </summary>
    private async Task CompleteStartAsync(
        CancellationTokenSource runCts,
        Task startTask,
        CancellationToken cancellationToken)
    {
        Task? previousContextTask = _startupContextTask.Value;
        // Marks this flow so that a StartAsync issued from a data callback during the first drain
        // does not wait on the very task it is part of.
        _startupContextTask.Value = startTask;

        try
        {
            var opened = await OpenPortAsync(
                    runCts,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // A false result from the open, or a changed run, means a stop or dispose intervened,
            // so no start message is logged.
            if (!opened || !IsCurrentRun(runCts))
            {
                return;
            }

            Logger.LogInformation(
                "Serial port transport started on {PortName} at {BaudRate} baud",
                _options.PortName,
                _options.BaudRate);
        }
        catch (OperationCanceledException)
        {
            // Stops with CancellationToken.None so cleanup finishes even though the caller's token
            // is cancelled; expectedRun keeps this from stopping a newer run.
            await StopAsyncCore(
                    runCts,
                    null,
                    CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // A failure that arrives after cancellation was requested is treated as cancellation,
            // so the caller sees OperationCanceledException rather than the I/O error.
            if (cancellationToken.IsCancellationRequested)
            {
                await StopAsyncCore(
                        runCts,
                        null,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                throw new OperationCanceledException(cancellationToken);
            }

            // The run was replaced or stopped while the port was opening, so its error is no
            // longer reported.
            if (!IsCurrentRun(runCts))
            {
                return;
            }

            Logger.LogError(
                ex,
                "Configured serial port {PortName} could not be opened; available ports: {AvailablePorts}",
                _options.PortName,
                GetAvailablePorts());
            // The reconnect loop keeps IsRunning true and retries. Without AutoReconnect the run
            // ends here, but _runCts stays set until the next start or dispose disposes it.
            if (_options.AutoReconnect)
            {
                RequestReconnect(expectedRun: runCts);
            }
            else
            {
                lock (_sync)
                {
                    if (IsCurrentRunNoLock(runCts))
                    {
                        IsRunning = false;
                    }
                }
            }

            // The recoverable flag tells listeners whether a retry is under way.
            RaiseTransportError(
                ex,
                "Failed to open port " + _options.PortName,
                _options.AutoReconnect);
        }
        finally
        {
            _startupContextTask.Value = previousContextTask;
            // Clears _startTask only if it still holds this start's task, so later callers stop
            // joining a finished start.
            lock (_sync)
            {
                if (ReferenceEquals(_startTask, startTask))
                {
                    _startTask = null;
                }
            }
        }
    }

    /// <inheritdoc />
    public override Task StopAsync(CancellationToken cancellationToken = default)
        => StopAsyncCore(null, null, cancellationToken);

    /// <summary>
    /// Shared stop path. With null expectedRun and expectedPort it stops whatever is running;
    /// internal callers pass them so that a stop triggered by an old run or port does nothing once
    /// things have moved on. The first caller reserves _stopTask and owns the cleanup; later
    /// callers only await it.
    /// </summary>
    private async Task StopAsyncCore(
        CancellationTokenSource? expectedRun,
        ISerialPortConnection? expectedPort,
        CancellationToken cancellationToken)
    {
        Task? reconnectTask = null;
        Task stopTask;
        CancellationTokenSource? cleanupRunCts;
        TaskCompletionSource? completion = null;
        lock (_sync)
        {
            if (expectedRun is not null && !ReferenceEquals(_runCts, expectedRun))
            {
                return;
            }

            if (expectedPort is not null && !ReferenceEquals(_serialPort, expectedPort))
            {
                return;
            }

            // A stop is already reserved, so this call joins it without taking over the cleanup.
            if (_stopping)
            {
                stopTask = _stopTask!;
                cleanupRunCts = null;
            }
            else
            {
                if (!IsRunning)
                {
                    Logger.LogDebug("Serial port transport already stopped");
                    return;
                }

                // Clearing IsRunning first makes every IsCurrentPort and IsCurrentRun check fail,
                // so reads, error handlers and reconnect requests ignore the port from this point
                // on.
                IsRunning = false;
                _stopping = true;
                cleanupRunCts = _runCts;
                // The reconnect task is captured so cleanup can wait for it to exit before closing
                // the port.
                reconnectTask = _reconnectTask;
                completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                stopTask = completion.Task;
                _stopTask = stopTask;
            }
        }

        if (completion is not null)
        {
            CancellationTokenSource stoppedRun = cleanupRunCts!;

            // Cleanup runs on the thread pool, so a stop triggered from a serial event handler
            // does not run the close inline on that handler's thread.
            _ = CompleteReservedTaskAsync(
                Task.Run(() => CompleteStopAsync(stoppedRun, reconnectTask)),
                completion);
            try
            {
                // Cancelling after the cleanup is queued wakes the reconnect loop from its delay
                // or open, so CompleteStopAsync's wait on that loop can finish.
                stoppedRun.Cancel();
            }
            finally
            {
                stoppedRun.Dispose();
            }
        }

        // A cancelled caller releases only this await.  Shutdown already
        // owns the reserved task and will finish reconnect/port cleanup.
        await stopTask.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the reconnect loop, then closes this run's port, then resets every stop-related
    /// field under _sync even if the close throws, so a later StartAsync finds a clean state. A
    /// close exception still reaches the reserved stop task, and the stopped message is then not
    /// logged.
    /// </summary>
    private async Task CompleteStopAsync(
        CancellationTokenSource runCts,
        Task? reconnectTask)
    {
        try
        {
            if (reconnectTask is not null)
            {
                await reconnectTask.ConfigureAwait(false);
            }
        }
        finally
        {
            try
            {
                await ClosePortAsync(
                        CancellationToken.None,
                        expectedRun: runCts)
                    .ConfigureAwait(false);
            }
            finally
            {
                lock (_sync)
                {
                    // _runCts is cleared only if no newer run has replaced it.
                    if (ReferenceEquals(_runCts, runCts))
                    {
                        _runCts = null;
                    }

                    _reconnectTask = null;
                    _stopTask = null;
                    _awaitingDataAfterReconnect = false;
                    _pendingReconnectPort = null;
                    _stopping = false;
                }
            }
        }

        Logger.LogInformation("Serial port transport stopped on {PortName}", _options.PortName);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        Task disposeTask;
        TaskCompletionSource? completion = null;
        lock (_sync)
        {
            if (IsDisposed)
            {
                return;
            }

            // Concurrent disposers share one task; once IsDisposed is set, later calls return at
            // once.
            if (_disposing)
            {
                disposeTask = _disposeTask!;
            }
            else
            {
                _disposing = true;
                completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                disposeTask = completion.Task;
                _disposeTask = disposeTask;
            }
        }

        if (completion is not null)
        {
            _ = CompleteReservedTaskAsync(
                Task.Run(CompleteDisposeAsync),
                completion);
        }

        await disposeTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Stops through the public path, then marks the transport disposed. If the stop throws,
    /// IsDisposed stays false and the finally clears _disposing, so a later DisposeAsync runs the
    /// whole sequence again.
    /// </summary>
    private async Task CompleteDisposeAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
            lock (_sync)
            {
                // Normally already null after the stop; this disposes a source left by a start
                // that failed without AutoReconnect.
                _runCts?.Dispose();
                _runCts = null;
                IsDisposed = true;
            }

            GC.SuppressFinalize(this);
        }
        finally
        {
            lock (_sync)
            {
                _disposeTask = null;
                _disposing = false;
            }
        }
    }

    /// <summary>
    /// Moves the outcome of operation onto the reserved TaskCompletionSource: success, cancellation
    /// with the exception's token, or the fault. Because it catches everything, its fire-and-forget
    /// callers leave no unobserved exception.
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

    /// <summary>
    /// Creates a connection for runCts under _portGate and publishes it as _serialPort only if that
    /// run is still current. reconnectAttempt is null for the first open; when it is set, the open
    /// counts as a reconnect, which arms the first-data log and measures the outage from
    /// outageStartedAt. Returns false when the run changed, and throws when the open fails or the
    /// port closes right after opening.
    /// </summary>
    private async Task<bool> OpenPortAsync(
        CancellationTokenSource runCts,
        int? reconnectAttempt = null,
        DateTimeOffset? outageStartedAt = null,
        CancellationToken cancellationToken = default)
    {
        ISerialPortConnection? publishedPort = null;
        // The caller's token also applies to waiting for the gate.
        await _portGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                if (!IsCurrentRunNoLock(runCts))
                {
                    return false;
                }
            }

            var port = _connectionFactory(_options);
            // Handlers are attached before Open, but events raised before publication are dropped
            // by the IsCurrentPort check. Those bytes stay pending on the port and are read by the
            // explicit drain further down.
            port.DataReceived += OnSerialDataReceived;
            port.ErrorReceived += OnSerialErrorReceived;

            try
            {
                port.Open();
                // A cancellation seen after Open still releases the unpublished port through the
                // catch.
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsOpen(port))
                {
                    throw new IOException(
                        "Serial port " + _options.PortName + " closed while opening");
                }
            }
            catch
            {
                // Whatever Open or the checks throw, no half-open connection is left behind.
                ReleasePort(port, unpublished: true);
                throw;
            }

            lock (_sync)
            {
                if (IsCurrentRunNoLock(runCts))
                {
                    if (reconnectAttempt is { } attempt)
                    {
                        var now = DateTimeOffset.UtcNow;
                        // Without an outage start time the duration comes out as 0.
                        var outageDurationMs =
                            (now - (outageStartedAt ?? now)).TotalMilliseconds;
                        _awaitingDataAfterReconnect = true;
                        Logger.LogInformation(
                            "Serial port {PortName} reopened after {AttemptCount} attempt(s) and {OutageDurationMs}ms; data reception not yet observed",
                            _options.PortName,
                            attempt,
                            outageDurationMs);
                    }

                    _serialPort = port;
                    publishedPort = port;
                }
            }

            // The run ended during Open, so the port is released instead of published.
            if (publishedPort is null)
            {
                ReleasePort(port, unpublished: true);
            }
        }
        finally
        {
            _portGate.Release();
        }

        if (publishedPort is null)
        {
            return false;
        }

        // Drains bytes that arrived before publication. After a reconnect the drain is queued on
        // the thread pool; on the first start it runs inline inside the startup flow, so a
        // StartAsync made from a data callback sees the startup marker.
        if (reconnectAttempt is not null)
        {
            QueueBufferedDataDrain(publishedPort);
        }
        else
        {
            OnSerialDataReceived(publishedPort, EventArgs.Empty);
        }

        // The drain may have stopped the run or replaced the port, so that case is reported as not
        // opened.
        if (!IsCurrentRun(runCts) || !IsCurrentPort(publishedPort))
        {
            return false;
        }

        // A port that closed during the drain is closed and reported as a failed open, so the
        // caller retries or raises the error.
        if (!IsOpen(publishedPort))
        {
            await ClosePortAsync(
                    CancellationToken.None,
                    expectedPort: publishedPort,
                    expectedRun: runCts)
                .ConfigureAwait(false);
            throw new IOException(
                "Serial port " + _options.PortName + " closed while opening");
        }

        return true;
    }

    /// <summary>
    /// Unpublishes and releases the current port. expectedRun and expectedPort turn the call into a
    /// no-op when the run or port has changed. Taking _portGate and then _readSync means no open is
    /// in progress and no Read is running on the port being released.
    /// </summary>
    private async Task ClosePortAsync(
        CancellationToken cancellationToken,
        ISerialPortConnection? expectedPort = null,
        CancellationTokenSource? expectedRun = null)
    {
        await _portGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_readSync)
            {
                ISerialPortConnection? previous;
                lock (_sync)
                {
                    if (expectedRun is not null &&
                        !ReferenceEquals(_runCts, expectedRun))
                    {
                        return;
                    }

                    if (expectedPort is not null &&
                        !ReferenceEquals(_serialPort, expectedPort))
                    {
                        return;
                    }

                    previous = _serialPort;
                    _serialPort = null;
                }

                // ClearBuffers runs even when no port was published. It runs under _readSync, so
                // no read of the old port happens between unpublishing and clearing.
                ClearBuffers();

                if (previous is not null)
                {
                    ReleasePort(previous, unpublished: false);
                }
            }
        }
        finally
        {
            _portGate.Release();
        }
    }

    /// <summary>
    /// A throwing IsOpen is treated as closed.
    /// </summary>
    private static bool IsOpen(ISerialPortConnection port)
    {
        try
        {
            return port.IsOpen;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unsubscribes first, so events that the closing port still raises are not handled. Close and
    /// dispose failures are logged as warnings rather than thrown, so callers can finish their
    /// cleanup; unpublished only picks the message.
    /// </summary>
    private void ReleasePort(ISerialPortConnection port, bool unpublished)
    {
        port.DataReceived -= OnSerialDataReceived;
        port.ErrorReceived -= OnSerialErrorReceived;
        try
        {
            if (port.IsOpen)
            {
                port.Close();
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Error closing serial port {PortName}", _options.PortName);
        }

        try
        {
            port.Dispose();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                ex,
                unpublished
                    ? "Error disposing failed serial port candidate for {PortName}"
                    : "Error disposing serial port {PortName}",
                _options.PortName);
        }
    }

    /// <summary>
    /// Entry point for port events and for drains; stale ports are ignored before the receive lock
    /// is taken.
    /// </summary>
    private void OnSerialDataReceived(object? sender, EventArgs e)
    {
        if (sender is not ISerialPortConnection port || !IsCurrentPort(port))
        {
            return;
        }

        lock (_receiveSync)
        {
            ReadAndDispatch(port);
        }
    }

    /// <summary>
    /// Runs the drain on the thread pool so the reconnect loop need not wait for it; exceptions are
    /// logged here because nothing awaits this task.
    /// </summary>
    private void QueueBufferedDataDrain(ISerialPortConnection port)
    {
        _ = Task.Run(() =>
        {
            try
            {
                OnSerialDataReceived(port, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "Unexpected error draining buffered data from serial port {PortName}",
                    _options.PortName);
            }
        });
    }

    /// <summary>
    /// Reads one pending chunk and passes it to the base framing. The read happens under _readSync;
    /// processing happens after that lock is released, but still under the _receiveSync held by the
    /// caller. I/O, invalid-operation and timeout errors go to HandleReadFailure, while any other
    /// read error stops the run without reconnecting.
    /// </summary>
    private void ReadAndDispatch(ISerialPortConnection port)
    {
        // The timestamp is taken before the read, so a chunk's receive time is when its dispatch
        // began.
        var receivedAt = DateTimeOffset.UtcNow;
        var buffer = Array.Empty<byte>();
        var bytesRead = 0;
        Exception? readException = null;

        lock (_readSync)
        {
            try
            {
                // Re-checked under _readSync because ClosePortAsync may have unpublished the port
                // since the event fired.
                if (!IsCurrentPort(port))
                {
                    return;
                }

                // BytesToRead is only the pending field, not a cumulative
                // receive length.  Read that isolated chunk before invoking
                // the transport event so the next event is independently
                // isolated too.
                var available = port.BytesToRead;
                if (available <= 0)
                {
                    return;
                }

                buffer = new byte[available];
                // Read can return fewer bytes than were available, and only bytesRead are used
                // below. Example: with 64 pending and 40 read, a 40-byte span is processed.
                bytesRead = port.Read(buffer, 0, available);
            }
            catch (Exception ex)
            {
                readException = ex;
            }
        }

        if (readException is IOException or InvalidOperationException or TimeoutException)
        {
            HandleReadFailure(port, readException);
            return;
        }

        if (readException is not null)
        {
            // Returns silently when the port was no longer current, so a failure that is already
            // being handled is not reported twice.
            if (!StopAfterPortFailure(port))
            {
                return;
            }

            Logger.LogError(
                readException,
                "Unexpected error reading from serial port {PortName}",
                _options.PortName);
            RaiseTransportError(
                readException,
                "Unexpected error reading from serial port",
                false);
            return;
        }

        if (bytesRead <= 0)
        {
            return;
        }

        try
        {
            // Passed so processing can later check whether this port is still the live one; it
            // performs the same test as IsCurrentPort.
            var isCurrentPort = () =>
            {
                lock (_sync)
                {
                    return IsRunning && ReferenceEquals(_serialPort, port);
                }
            };
            ProcessIncomingData(
                buffer.AsSpan(0, bytesRead),
                receivedAt,
                isCurrentPort);
            // Only the first chunk after a reopen clears the flag, and only while the port is
            // still current, so the confirmation is logged once per reconnect.
            var firstAfterReconnect = false;
            lock (_sync)
            {
                if (IsRunning &&
                    ReferenceEquals(_serialPort, port) &&
                    _awaitingDataAfterReconnect)
                {
                    _awaitingDataAfterReconnect = false;
                    firstAfterReconnect = true;
                }
            }

            if (firstAfterReconnect)
            {
                Logger.LogInformation(
                    "Serial port {PortName} received first data after reopen ({ByteCount} bytes); transport data path confirmed",
                    _options.PortName,
                    bytesRead);
            }
        }
        catch (Exception ex)
        {
            // A processing error is reported as recoverable, and the port stays open.
            Logger.LogError(ex, "Error processing data received from serial port {PortName}", _options.PortName);
            RaiseTransportError(ex, "Error processing data received from serial port", true);
        }
    }

    /// <summary>
    /// Decides what a read failure means. A timeout with AutoReconnect off and the port still open
    /// is only reported. Otherwise the port is reconnected when AutoReconnect is on, or the run is
    /// stopped when it is off. Logging and the error event happen only when this call started that
    /// action, so repeated failures while a reconnect is under way stay quiet.
    /// </summary>
    private void HandleReadFailure(ISerialPortConnection port, Exception exception)
    {
        if (exception is TimeoutException && !_options.AutoReconnect && IsOpen(port))
        {
            if (!IsCurrentPort(port))
            {
                return;
            }

            Logger.LogWarning(
                exception,
                "Serial read timed out on {PortName}; the port remains open",
                _options.PortName);
            RaiseTransportError(
                exception,
                "Serial read timed out while the port remained open",
                true);
            return;
        }

        var recoverable = _options.AutoReconnect;
        var started = recoverable
            ? RequestReconnect(failedPort: port)
            : StopAfterPortFailure(port);
        if (!started)
        {
            return;
        }

        Logger.LogWarning(
            exception,
            "Serial I/O failure reading from {PortName}",
            _options.PortName);
        RaiseTransportError(
            exception,
            "Serial I/O failure while reading from serial port",
            recoverable);
    }

    /// <summary>
    /// A device error while the port is still open is reported as recoverable and changes nothing
    /// else. A closed port triggers a reconnect or a stop, and the report is skipped when another
    /// path has already acted.
    /// </summary>
    private void OnSerialErrorReceived(
        object? sender,
        SerialPortConnectionErrorEventArgs e)
    {
        if (sender is not ISerialPortConnection port || !IsCurrentPort(port))
        {
            return;
        }

        bool closed;
        try
        {
            // A throwing IsOpen counts as closed.
            closed = !port.IsOpen;
        }
        catch (Exception)
        {
            closed = true;
        }

        var recoverable = true;
        if (closed)
        {
            recoverable = _options.AutoReconnect;
            if (!(recoverable
                    ? RequestReconnect(failedPort: port)
                    : StopAfterPortFailure(port)))
            {
                return;
            }
        }

        Logger.LogWarning(
            "Serial port error on {PortName}: {ErrorType}",
            _options.PortName,
            e.EventType);
        RaiseTransportError(
            null,
            $"Serial port error: {e.EventType}",
            recoverable);
    }

    /// <summary>
    /// Stops the run when the failed port is still current, passing both run and port so the stop
    /// is dropped if either changed in the meantime. Returns true when that check passed, which
    /// callers use to decide whether to report the failure.
    /// </summary>
    private bool StopAfterPortFailure(ISerialPortConnection port)
    {
        CancellationTokenSource cleanupRunCts;
        lock (_sync)
        {
            if (!IsRunning || !ReferenceEquals(_serialPort, port) || _runCts is null)
            {
                return false;
            }

            cleanupRunCts = _runCts;
        }

        var stopTask = StopAsyncCore(
            cleanupRunCts,
            port,
            CancellationToken.None);
        // The stop usually finishes asynchronously, so ObserveFailureStopAsync logs any failure
        // because nothing else awaits it; an already successful task needs no observer.
        if (!stopTask.IsCompletedSuccessfully)
        {
            _ = ObserveFailureStopAsync(stopTask);
        }

        return true;
    }

    private async Task ObserveFailureStopAsync(Task stopTask)
    {
        try
        {
            await stopTask;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "Serial port {PortName} cleanup failed after an unrecoverable error",
                _options.PortName);
        }
    }

    /// <summary>
    /// IsRunning is part of the test, so once a stop begins every port counts as stale.
    /// </summary>
    private bool IsCurrentPort(ISerialPortConnection port)
    {
        lock (_sync)
        {
            return IsRunning && ReferenceEquals(_serialPort, port);
        }
    }

    private bool IsCurrentRun(CancellationTokenSource runCts)
    {
        lock (_sync)
        {
            return IsCurrentRunNoLock(runCts);
        }
    }

    /// <summary>
    /// The caller must hold _sync.
    /// </summary>
    private bool IsCurrentRunNoLock(CancellationTokenSource runCts)
        => IsRunning && ReferenceEquals(_runCts, runCts);

    /// <summary>
    /// Starts the reconnect loop for the current run. failedPort limits the request to failures of
    /// the live port, and expectedRun limits it to a given run. If a loop is already running, the
    /// port is recorded as pending and false is returned, so that loop handles it and the caller
    /// stays quiet. True means a new loop was started.
    /// </summary>
    private bool RequestReconnect(
        ISerialPortConnection? failedPort = null,
        CancellationTokenSource? expectedRun = null)
    {
        CancellationTokenSource runCts;
        CancellationToken cancellationToken;
        lock (_sync)
        {
            if (!IsRunning ||
                _disposing ||
                (failedPort is not null &&
                 !ReferenceEquals(_serialPort, failedPort)) ||
                _runCts is null ||
                (expectedRun is not null &&
                 !ReferenceEquals(_runCts, expectedRun)))
            {
                return false;
            }

            runCts = _runCts;
            if (_reconnectTask is { IsCompleted: false })
            {
                // Without a failedPort the current port is recorded; if that is null, nothing is
                // recorded.
                _pendingReconnectPort = failedPort ?? _serialPort;
                return false;
            }

            _pendingReconnectPort = null;
            cancellationToken = runCts.Token;
            // Runs on the thread pool with the run's token, so the cancel in StopAsyncCore ends
            // it; _reconnectTask lets a stop wait for it.
            _reconnectTask = Task.Run(
                () => ReconnectLoopAsync(runCts, cancellationToken));
            return true;
        }
    }

    /// <summary>
    /// Handles one outage. It closes the current port, then retries OpenPortAsync after growing
    /// delays until an open succeeds or the run is cancelled or changed. A success ends the loop
    /// unless a failure of the freshly opened port was recorded as pending in the meantime; in that
    /// case the port is closed and the loop keeps trying. Failures are retried without limit and
    /// are reported only at the diagnostic times.
    /// </summary>
    private async Task ReconnectLoopAsync(
        CancellationTokenSource runCts,
        CancellationToken cancellationToken)
    {
        CancellationToken restartToken;
        var outageStartedAt = DateTimeOffset.UtcNow;
        var nextDiagnosticAt = outageStartedAt;
        var diagnosticDelayMinutes = InitialDiagnosticDelayMinutes;
        var attempt = 0;
        try
        {
            await ClosePortAsync(cancellationToken, expectedRun: runCts);
            // The pending mark is cleared after the close, because failures recorded for the
            // closed port are now covered by this loop.
            lock (_sync)
            {
                if (!IsCurrentRunNoLock(runCts))
                {
                    return;
                }

                _pendingReconnectPort = null;
            }

            Logger.LogInformation(
                "Serial port {PortName} recovery started; retry delay backs off from {InitialDelayMs}ms to {MaxDelayMs}ms and continued diagnostics back off from {InitialDiagnosticMinutes} to {MaxDiagnosticMinutes} minutes",
                _options.PortName,
                _options.ReconnectDelayMs,
                ReconnectDelayCapMs,
                InitialDiagnosticDelayMinutes,
                MaxDiagnosticDelayMinutes);
            // Example with ReconnectDelayMs 1000: the waits are 1000, 2000, 4000, 8000, 16000 and
            // 32000, then 60000 for every later attempt.
            while (!cancellationToken.IsCancellationRequested)
            {
                attempt++;
                // Cancellation during the delay leaves the loop through the outer catch.
                await Task.Delay(
                    GetReconnectDelayMs(attempt),
                    cancellationToken);
                ISerialPortConnection? opened = null;

                try
                {
                    if (await OpenPortAsync(
                            runCts,
                            attempt,
                            outageStartedAt,
                            cancellationToken))
                    {
                        lock (_sync)
                        {
                            if (!IsCurrentRunNoLock(runCts))
                            {
                                return;
                            }

                            // No pending mark means the new port has not failed, so recovery is
                            // done. A mark for a different port is dropped and the loop also ends.
                            opened = _pendingReconnectPort;
                            if (opened is null)
                            {
                                return;
                            }

                            _pendingReconnectPort = null;
                            if (!ReferenceEquals(_serialPort, opened))
                            {
                                return;
                            }
                        }

                        // The new port already failed during its drain, so it is closed and
                        // retried within this loop.
                        await ClosePortAsync(
                            cancellationToken,
                            expectedRun: runCts);
                    }
                }
                catch (Exception ex) when (
                    ex is not OperationCanceledException ||
                    !cancellationToken.IsCancellationRequested)
                {
                    // The filter lets cancellation by this run's token end the loop; every other
                    // failure, including an OperationCanceledException from another token, is
                    // retried. Here a pending mark for a port that is no longer current is
                    // dropped.
                    lock (_sync)
                    {
                        if (ReferenceEquals(_runCts, runCts))
                        {
                            var stalePending = _pendingReconnectPort;
                            if (stalePending is not null &&
                                !ReferenceEquals(_serialPort, stalePending))
                            {
                                _pendingReconnectPort = null;
                            }
                        }
                    }

                    var now = DateTimeOffset.UtcNow;
                    // Failures between diagnostic times are retried without being logged or
                    // raised.
                    if (now >= nextDiagnosticAt)
                    {
                        // Reports the wait before the next attempt, not the one just taken.
                        var nextDelayMs = GetReconnectDelayMs(attempt + 1);
                        var outageDurationMs =
                            (now - outageStartedAt).TotalMilliseconds;
                        Logger.LogWarning(
                            "Serial port {PortName} reconnect attempt {AttemptCount} failed after {OutageDurationMs}ms ({ExceptionType}: {ErrorMessage}); available ports: {AvailablePorts}; next retry in {NextDelayMs}ms; next diagnostic in {NextDiagnosticMinutes} minute(s)",
                            _options.PortName,
                            attempt,
                            outageDurationMs,
                            ex.GetType().Name,
                            ex.Message,
                            GetAvailablePorts(),
                            nextDelayMs,
                            diagnosticDelayMinutes);
                        Logger.LogDebug(
                            ex,
                            "Serial port {PortName} reconnect failure details",
                            _options.PortName);
                        // Listeners receive at most one recoverable error per diagnostic time, not
                        // one per attempt.
                        QueueReconnectFailure(
                            runCts,
                            ex,
                            attempt,
                            outageDurationMs);

                        // The logged diagnostic minutes are the wait until the next warning; the
                        // doubling happens afterwards.
                        nextDiagnosticAt = now.AddMinutes(diagnosticDelayMinutes);
                        diagnosticDelayMinutes = Math.Min(
                            diagnosticDelayMinutes * 2,
                            MaxDiagnosticDelayMinutes);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Only the current run's loop touches shared state here; a stopped run's loop leaves
            // cleanup to CompleteStopAsync.
            lock (_sync)
            {
                if (ReferenceEquals(_runCts, runCts))
                {
                    _reconnectTask = null;
                    var restartPort = _pendingReconnectPort;
                    _pendingReconnectPort = null;
                    // A failure recorded after the loop's last check would otherwise be lost,
                    // because RequestReconnect returned false for it; a fresh loop takes it over.
                    if (IsRunning &&
                        !_disposing &&
                        restartPort is not null &&
                        ReferenceEquals(_serialPort, restartPort))
                    {
                        restartToken = runCts.Token;
                        _reconnectTask = Task.Run(
                            () => ReconnectLoopAsync(runCts, restartToken));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raises the error on the thread pool so listeners do not hold up the loop; the last argument
    /// gives RaiseTransportError a way to test whether the run is still current.
    /// </summary>
    private void QueueReconnectFailure(
        CancellationTokenSource runCts,
        Exception exception,
        int attempt,
        double outageDurationMs)
    {
        _ = Task.Run(() =>
        {
            try
            {
                RaiseTransportError(
                    exception,
                    $"Serial port {_options.PortName} reconnect attempt {attempt} failed after {outageDurationMs:F0}ms",
                    true,
                    () => IsCurrentRun(runCts));
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "Error dispatching reconnect failure for serial port {PortName}",
                    _options.PortName);
            }
        });
    }

    /// <summary>
    /// Example: with ReconnectDelayMs 500, attempt 1 waits 500 and attempt 3 waits 500 &lt;&lt; 2 =
    /// 2000.
    /// </summary>
    private int GetReconnectDelayMs(int attempt)
    {
        // The shift is doubling; min+cap distinguish growth from clamping.
        var exponent = Math.Min(attempt - 1, 30);
        return (int)Math.Min(
            (long)_options.ReconnectDelayMs << exponent,
            ReconnectDelayCapMs);
    }

    /// <summary>
    /// Lists the port names, for diagnostics only, sorted case-insensitively. It returns "(none)"
    /// for an empty list, and enumeration errors are logged at debug level so they never break the
    /// caller's logging.
    /// </summary>
    private string GetAvailablePorts()
    {
        try
        {
            var ports = _availablePortsProvider()
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return ports.Length == 0 ? "(none)" : string.Join(", ", ports);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(
                ex,
                "Unable to enumerate serial ports while diagnosing {PortName}",
                _options.PortName);
            return "(enumeration failed)";
        }
    }
}
