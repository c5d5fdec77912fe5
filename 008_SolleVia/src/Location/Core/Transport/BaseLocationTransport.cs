/*
 * Turns raw byte chunks from a concrete transport into framed location records and raises them,
 * along with transport errors, to subscribers. It also lets a reset wait for callbacks that are
 * already running. Subclasses pass each read to ProcessIncomingData, which takes the dispatch lock
 * and then the buffer lock, runs one framing routine over the shared record buffer, and raises the
 * collected records after the buffer lock is released. Every raise goes through DispatchIfCurrent,
 * which checks a session guard and registers a reservation under the lifecycle lock.
 * InvalidateAndClearBuffers bumps the lifecycle generation and snapshots the active reservations
 * under that same lock, so each dispatch is either refused or captured in the drain that
 * ClearBuffers or a DispatchDrain waits on. Idle-timeout framing instead emits from a timer
 * callback, one subscriber at a time.
 */
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SolleVia.Location.Core.Options;

namespace SolleVia.Location.Core.Transport;

/// <summary>
/// Base implementation for location transports with framing support.
/// </summary>
public abstract class BaseLocationTransport : ILocationTransport
{
    /// <summary>
    /// Identity token for one running dispatch; Parent links it to the dispatch that was current in
    /// the same async flow when it began, so nested raises form a chain that the callback check and
    /// drain waits walk.
    /// </summary>
    internal sealed class DispatchReservation
    {
        public DispatchReservation(DispatchReservation? parent) => Parent = parent;

        public DispatchReservation? Parent { get; }
    }

    /// <summary>
    /// Snapshot of the reservations active at one invalidation; it is waited on until each of them
    /// leaves the active set, and dispatches started later are never part of it.
    /// </summary>
    protected sealed class DispatchDrain
    {
        private readonly HashSet<DispatchReservation> _reservations;
        private readonly BaseLocationTransport _owner;

        internal IReadOnlySet<DispatchReservation> Reservations => _reservations;

        internal DispatchDrain(BaseLocationTransport owner, IEnumerable<DispatchReservation> reservations)
        {
            _owner = owner;
            // Copied so later additions to the live active set do not join this drain.
            _reservations = new HashSet<DispatchReservation>(reservations);
        }

        /// <summary>
        /// Completes once every dispatch captured in this drain has finished. The wait runs off the
        /// caller's thread; the execution context flows, so a drain awaited from inside one of its
        /// own callbacks does not wait on itself.
        /// </summary>
        public Task WaitForCompletionAsync()
        {
            lock (_owner._dispatchLifecycleLock)
            {
                // Fast path: when no captured reservation is still running outside the caller's
                // own dispatch chain, no thread-pool task is started.
                if (!_owner.HasPendingInvalidatedDispatchNoLock(this))
                {
                    return Task.CompletedTask;
                }
            }

            return Task.Run(() => _owner.WaitForInvalidatedDispatches(this));
        }
    }

    private const byte Stx = 0x02;
    private const byte Etx = 0x03;
    private const byte Cr = 0x0D;
    private const byte Lf = 0x0A;
    /// <summary>
    /// Both text markers are three ASCII bytes, which also bounds how many lookahead bytes STX/ETX
    /// framing holds back.
    /// </summary>
    private const int TextMarkerLength = 3;
    private static readonly byte[] TextStx = [.. "[2]"u8];
    private static readonly byte[] TextEtx = [.. "[3]"u8];
    /// <summary>
    /// _buffer holds the record being assembled under every strategy; _pendingBytes is used only by
    /// STX/ETX framing, as lookahead for a marker split across reads.
    /// </summary>
    private readonly List<byte> _buffer = new();
    private readonly List<byte> _pendingBytes = new();
    /// <summary>
    /// Lock order is _dispatchLock, then _bufferLock; _dispatchLifecycleLock is taken briefly
    /// inside either and is also the monitor that drain waits block on.
    /// </summary>
    private readonly object _bufferLock = new();
    private readonly object _dispatchLock = new();
    private readonly object _dispatchLifecycleLock = new();
    /// <summary>
    /// Reservations whose callbacks are currently running; entries are added and removed only by
    /// DispatchIfCurrent.
    /// </summary>
    private readonly HashSet<DispatchReservation> _activeDispatches = new();
    /// <summary>
    /// The reservation current in this async flow; it flows into tasks a callback starts, so it can
    /// outlive the dispatch that set it.
    /// </summary>
    private readonly AsyncLocal<DispatchReservation?> _dispatchContext = new();
    /// <summary>
    /// True between a start marker and its matching end marker; STX/ETX framing drops bytes seen
    /// while this is false.
    /// </summary>
    private bool _inRecord;
    private Timer? _idleTimer;
    /// <summary>
    /// Token of the newest idle timer; a callback from a replaced timer carries an older token and
    /// does nothing.
    /// </summary>
    private IdleTimerGeneration? _idleTimerGeneration;
    /// <summary>
    /// Guard from the read that last fed the idle buffer, applied when the timer emits.
    /// </summary>
    private Func<bool>? _idleDispatchGuard;
    private DateTimeOffset _lastDataReceivedAt;
    /// <summary>
    /// Bumped by each invalidation; the two-argument ProcessIncomingData captures it so data read
    /// before a reset is ignored afterwards.
    /// </summary>
    private long _lifecycleGeneration;
    private sealed class IdleTimerGeneration;

    /// <summary>
    /// Logger instance.
    /// </summary>
    protected readonly ILogger Logger;

    /// <summary>
    /// Gets the framing strategy used by this transport.
    /// </summary>
    protected abstract FramingStrategy FramingStrategy { get; }

    /// <summary>
    /// Gets the idle timeout in milliseconds (used for IdleTimeout framing strategy).
    /// </summary>
    protected abstract int IdleTimeoutMs { get; }

    /// <summary>
    /// Maximum bytes accepted before the current record is rejected.
    /// </summary>
    protected virtual int MaxRecordBytes => 1_048_576;

    /// <summary>
    /// Regular expression used by <see cref="FramingStrategy.EsnTerminated"/>.
    /// </summary>
    protected virtual string EsnTerminatorPattern => @"^\s*ESN\s+\S+\s*$";

    /// <summary>
    /// Built lazily from EsnTerminatorPattern and dropped on each clear, so an override is read
    /// again after a reset.
    /// </summary>
    private Regex? _esnTerminator;
    /// <summary>
    /// Index in _buffer where the current unterminated line starts; 0 means the next complete line
    /// is the first line of a record.
    /// </summary>
    private int _esnLineStart;

    /// <summary>
    /// Gets the source identifier for data received from this transport.
    /// </summary>
    protected abstract string SourceIdentifier { get; }
    

    protected bool IsDisposed;
    public bool IsRunning { get; protected set; }
    
    public abstract string TransportType { get; }
    public abstract Task StartAsync(CancellationToken cancellationToken = default);
    public abstract Task StopAsync(CancellationToken cancellationToken = default);
    public abstract ValueTask DisposeAsync();
    /// <summary>
    /// Event raised when data is received from this transport.
    /// </summary>
    public event EventHandler<LocationDataReceivedEventArgs>? DataReceived;

    /// <summary>
    /// Event raised when an error occurs.
    /// </summary>
    public event EventHandler<TransportErrorEventArgs>? TransportError;

    /// <summary>
    /// Gets whether a record is buffered and awaiting a terminator.
    /// </summary>
    protected bool HasBufferedData
    {
        get
        {
            lock (_bufferLock)
            {
                // STX/ETX lookahead also counts as buffered, so a held '[' byte keeps this true
                // even when no record is open.
                return _buffer.Count > 0 || _pendingBytes.Count > 0;
            }
        }
    }

    /// <summary>
    /// Gets whether the current execution context is inside an active application callback dispatch.
    /// </summary>
    protected bool IsDispatchingApplicationCallback
    {
        get
        {
            lock (_dispatchLifecycleLock)
            {
                // A flow can keep a reservation that has already finished; it counts only while
                // that reservation or one of its parents is still active.
                for (DispatchReservation? current = _dispatchContext.Value; current is not null; current = current.Parent)
                {
                    if (_activeDispatches.Contains(current))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the BaseLocationTransport class.
    /// </summary>
    protected BaseLocationTransport(ILogger logger)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Processes incoming data based on framing strategy and raises DataReceived events.
    /// </summary>
    /// <param name="data">Raw data read from the transport.</param>
    /// <param name="receivedAt">Timestamp when the data was received.</param>
    protected void ProcessIncomingData(ReadOnlySpan<byte> data, DateTimeOffset receivedAt)
    {
        // Captured before the lock is taken, so a reset that lands while this call waits for the
        // dispatch lock makes the guard fail and the chunk is discarded.
        long lifecycleGeneration = Volatile.Read(ref _lifecycleGeneration);
        ProcessIncomingData(
            data,
            receivedAt,
            () => !IsDisposed && lifecycleGeneration == Volatile.Read(ref _lifecycleGeneration));
    }

    /// <summary>
    /// Processes incoming data based on framing strategy and raises DataReceived events.
    /// </summary>
    /// <param name="data">Raw data read from the transport.</param>
    /// <param name="receivedAt">Timestamp when the data was received.</param>
    /// <param name="canProcess">Optional callback used to ignore stale captured-session data.</param>
    protected void ProcessIncomingData(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, Func<bool>? canProcess)
    {
        // Serializes parsing and raising across reads and the idle timer, so one chunk's records
        // are all raised before another chunk is parsed.
        lock (_dispatchLock)
        {
            ProcessIncomingDataCore(data, receivedAt, canProcess);
        }
    }

    private void ProcessIncomingDataCore(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, Func<bool>? canProcess)
    {
        // Records are collected under the buffer lock and raised only after it is released, so
        // callbacks never run with parser state locked.
        List<LocationDataReceivedEventArgs> records = new();
        bool unknownFraming = false;
        Exception? framingError = null;
        lock (_bufferLock)
        {
            // A stale session stops here, before anything is logged or parsed.
            if (canProcess is not null && !canProcess())
            {
                return;
            }

            RawDataLogging.Log(Logger, data, SourceIdentifier, FramingStrategy);
            try
            {
                switch (FramingStrategy)
                {
                    case FramingStrategy.StxEtx:
                        ProcessStxEtxFraming(data, receivedAt, records);
                        break;

                    case FramingStrategy.EsnTerminated:
                        ProcessEsnFraming(data, receivedAt, records);
                        break;

                    case FramingStrategy.LineBased:
                        ProcessLineBasedFraming(data, receivedAt, records);
                        break;

                    case FramingStrategy.None:
                        ProcessNoFraming(data, receivedAt, records);
                        break;

                    case FramingStrategy.IdleTimeout:
                        ProcessIdleTimeoutFraming(data, receivedAt, canProcess);
                        break;

                    default:
                        Logger.LogError("Unknown framing strategy: {FramingStrategy}. Data will be dropped.", FramingStrategy);
                        unknownFraming = true;
                        break;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or RegexMatchTimeoutException or ArgumentException)
            {
                // Overflow, a regex timeout and a bad pattern all discard the partial record and
                // lookahead; records completed earlier in the same chunk stay in the list and are
                // raised before the error.
                framingError = ex;
                _buffer.Clear();
                _pendingBytes.Clear();
                _esnLineStart = 0;
                _inRecord = false;
            }
        }

        if (unknownFraming)
        {
            DispatchIfCurrent(canProcess, () =>
                RaiseTransportError(
                    null,
                    $"Unknown framing strategy: {FramingStrategy}",
                    isRecoverable: false));
        }

        // These records go to the event as a whole, not per subscriber: a subscriber exception
        // leaves this method, and the remaining records and any framing error of this chunk are
        // not raised.
        foreach (LocationDataReceivedEventArgs record in records)
        {
            // A false result means the session was invalidated, so the rest of the chunk,
            // including its framing error, is dropped.
            if (!DispatchIfCurrent(canProcess, () => DataReceived?.Invoke(this, record)))
            {
                return;
            }
        }

        if (framingError is not null)
        {
            // An ArgumentException, such as one thrown for an invalid terminator pattern, is
            // reported as not recoverable; overflow and regex timeouts are reported as
            // recoverable.
            DispatchIfCurrent(canProcess, () =>
                RaiseTransportError(
                    framingError,
                    framingError.Message,
                    isRecoverable: framingError is not ArgumentException));
        }
    }

    /// <summary>
    /// Clears all internal buffers and resets parser state.
    /// </summary>
    protected void ClearBuffers()
    {
        // Blocks the calling thread until every callback captured at the reset has returned,
        // except those in the caller's own dispatch chain.
        DispatchDrain dispatchDrain = InvalidateAndClearBuffers();
        WaitForInvalidatedDispatches(dispatchDrain);
    }

    /// <summary>
    /// Invalidates captured data sessions and atomically drains and clears parser state.
    /// </summary>
    protected DispatchDrain InvalidateAndClearBuffers()
    {
        DispatchDrain dispatchDrain;
        lock (_dispatchLifecycleLock)
        {
            // The increment and snapshot share the lifecycle lock with DispatchIfCurrent's guard
            // check, so no dispatch can pass the old guard and still escape the snapshot.
            Interlocked.Increment(ref _lifecycleGeneration);
            dispatchDrain = new DispatchDrain(this, _activeDispatches);
        }

        lock (_bufferLock)
        {
            // Disposing the timer does not stop a callback that has already started; clearing the
            // generation token makes such a callback return without emitting.
            _idleTimer?.Dispose();
            _idleTimer = null;
            _idleTimerGeneration = null;
            _idleDispatchGuard = null;
            _buffer.Clear();
            _pendingBytes.Clear();
            _inRecord = false;
            _esnLineStart = 0;
            _esnTerminator = null;
        }

        // Callers that cannot block can await the returned drain instead of calling
        // WaitForInvalidatedDispatches.
        return dispatchDrain;
    }

    /// <summary>
    /// Waits until every invalidated captured-data session has drained. Callers must not hold transport locks.
    /// </summary>
    protected void WaitForInvalidatedDispatches(DispatchDrain dispatchDrain)
    {
        ArgumentNullException.ThrowIfNull(dispatchDrain);

        lock (_dispatchLifecycleLock)
        {
            // Reservations in the caller's own chain are skipped, so a callback that resets the
            // transport does not wait on itself.
            while (HasPendingInvalidatedDispatchNoLock(dispatchDrain))
            {
                // Woken by the PulseAll in DispatchIfCurrent each time any dispatch finishes; the
                // condition is rechecked after every wake.
                Monitor.Wait(_dispatchLifecycleLock);
            }
        }
    }

    /// <summary>
    /// Raises the TransportError event.
    /// </summary>
    protected void RaiseTransportError(Exception? exception, string message, bool isRecoverable)
    {
        // Raised without a guard or reservation, so handler exceptions reach the caller.
        TransportError?.Invoke(this, new TransportErrorEventArgs
        {
            Exception = exception,
            Message = message,
            OccurredAt = DateTimeOffset.UtcNow,
            IsRecoverable = isRecoverable
        });
    }

    /// <summary>
    /// Raises a transport error only while a captured data session is still current.
    /// </summary>
    protected void RaiseTransportError(Exception? exception, string message, bool isRecoverable, Func<bool>? canDispatch)
    {
        // The dispatch lock orders this error with the record dispatches from reads and the idle
        // timer.
        lock (_dispatchLock)
        {
            DispatchIfCurrent(canDispatch, () => RaiseTransportError(exception, message, isRecoverable));
        }
    }

    /// <summary>
    /// Invokes every current data subscriber. A guard is checked immediately before each consumer.
    /// </summary>
    protected void DispatchRecord(LocationDataReceivedEventArgs record, Func<bool>? guard = null)
    {
        DispatchRecordToSubscribers(record, DataReceived, guard);
    }

    /// <summary>
    /// Invokes a data subscriber list that has already been captured under the descriptor lock.
    /// </summary>
    protected void DispatchRecordToSubscribers(LocationDataReceivedEventArgs record, EventHandler<LocationDataReceivedEventArgs>? subscribers, Func<bool>? guard = null)
    {
        // The invocation list is a snapshot, so handlers added or removed during dispatch do not
        // change this pass.
        Delegate[]? handlers = subscribers?.GetInvocationList();
        if (handlers is null)
        {
            return;
        }

        foreach (Delegate invocation in handlers)
        {
            EventHandler<LocationDataReceivedEventArgs> handler = (EventHandler<LocationDataReceivedEventArgs>)invocation;
            // Each handler runs in its own reservation, and the guard is rechecked before it, so
            // an invalidation between two subscribers stops the rest.
            if (!DispatchIfCurrent(guard, () =>
            {
                try
                {
                    handler(this, record);
                }
                catch (Exception ex)
                {
                    // The failure is reported under the same guard; the next subscriber still runs
                    // while the session is current.
                    ReportConsumerFailure(ex, record.SourceIdentifier, guard);
                }
            }))
            {
                return;
            }
        }
    }

    private void ReportConsumerFailure(Exception exception, string source, Func<bool>? guard)
    {
        // The failure is logged even when there are no error subscribers; those present are called
        // one by one, each with its own reservation and guard check.
        Logger.LogError(exception, "Transport data consumer failed for {Source}", source);
        Delegate[]? handlers = TransportError?.GetInvocationList();
        if (handlers is null)
        {
            return;
        }

        // One args instance is shared by every error handler.
        TransportErrorEventArgs error = new()
        {
            Exception = exception,
            Message = $"Transport data consumer failed for {source}",
            OccurredAt = DateTimeOffset.UtcNow,
            IsRecoverable = true
        };
        foreach (Delegate invocation in handlers)
        {
            EventHandler<TransportErrorEventArgs> handler = (EventHandler<TransportErrorEventArgs>)invocation;
            if (!DispatchIfCurrent(guard, () =>
            {
                try
                {
                    handler(this, error);
                }
                catch (Exception errorConsumerException)
                {
                    // An exception from an error handler is only logged, so it cannot escape into
                    // the data dispatch that called this method.
                    Logger.LogError(errorConsumerException, "Transport error consumer failed for {Source}", source);
                }
            }))
            {
                return;
            }
        }
    }

    private void ProcessEsnFraming(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, List<LocationDataReceivedEventArgs> records)
    {
        // The 100 ms match timeout surfaces as RegexMatchTimeoutException, which resets the parser
        // in the caller.
        _esnTerminator ??= new Regex(
            EsnTerminatorPattern,
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

        foreach (byte currentByte in data)
        {
            AppendByte(currentByte);
            if (currentByte != Lf)
            {
                continue;
            }

            // Decodes only the line that just ended, from its start index to the LF, with CR and
            // LF trimmed. Example: after "POS 1" plus CR LF, the line is "POS 1" and _esnLineStart
            // becomes 7; then "ESN 42" plus CR LF matches, and all 15 bytes are emitted as one
            // record, terminator line included.
            string line = Encoding.ASCII.GetString(_buffer.Skip(_esnLineStart).ToArray()).TrimEnd('\r', '\n');
            // Blank lines before a record's first line are discarded; blank lines inside a record
            // are kept as ordinary lines.
            if (_esnLineStart == 0 && string.IsNullOrWhiteSpace(line))
            {
                _buffer.Clear();
                continue;
            }

            if (_esnTerminator.IsMatch(line))
            {
                EmitRecord(receivedAt, records);
                _esnLineStart = 0;
            }
            else
            {
                _esnLineStart = _buffer.Count;
            }
        }
    }

    /// <summary>
    /// Converts byte-oriented STX/ETX transports into complete records.
    /// </summary>
    private void ProcessStxEtxFraming(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, List<LocationDataReceivedEventArgs> records)
    {
        // Re-entrant, since the caller already holds _bufferLock.
        lock (_bufferLock)
        {
            foreach (byte currentByte in data)
            {
                // Every byte passes through the lookahead list; the inner loop consumes from its
                // front until it must wait for more bytes.
                _pendingBytes.Add(currentByte);

                while (_pendingBytes.Count > 0)
                {
                    // A binary STX discards any unfinished record and starts a new one that
                    // includes the STX byte.
                    if (_pendingBytes[0] == Stx)
                    {
                        StartNewRecord();
                        AppendByte(_pendingBytes[0]);
                        _pendingBytes.RemoveAt(0);
                        continue;
                    }

                    // An ETX outside a record is not a terminator; it falls through and is dropped
                    // below.
                    if (_pendingBytes[0] == Etx && _inRecord)
                    {
                        AppendByte(_pendingBytes[0]);
                        _pendingBytes.RemoveAt(0);
                        EmitRecord(receivedAt, records);
                        continue;
                    }

                    // Text markers are tested only once three bytes are held. Example: "[2]ABC[3]"
                    // yields one record with both markers kept.
                    if (_pendingBytes.Count >= TextMarkerLength && MatchesMarker(_pendingBytes, TextStx))
                    {
                        StartNewRecord();
                        AppendByte(_pendingBytes[0]);
                        AppendByte(_pendingBytes[1]);
                        AppendByte(_pendingBytes[2]);
                        _pendingBytes.RemoveRange(0, TextMarkerLength);
                        continue;
                    }

                    if (_pendingBytes.Count >= TextMarkerLength && MatchesMarker(_pendingBytes, TextEtx) && _inRecord)
                    {
                        AppendByte(_pendingBytes[0]);
                        AppendByte(_pendingBytes[1]);
                        AppendByte(_pendingBytes[2]);
                        _pendingBytes.RemoveRange(0, TextMarkerLength);
                        EmitRecord(receivedAt, records);
                        continue;
                    }

                    // A '[' with fewer than three bytes behind it stays pending, while three
                    // non-marker bytes let it be consumed as data. Example: "[3" at the end of one
                    // read waits, and "]" from the next read completes the end marker.
                    if (_pendingBytes[0] == TextStx[0] && _pendingBytes.Count < TextMarkerLength)
                    {
                        // Wait for more bytes to decide whether this is a text marker.
                        break;
                    }

                    // Ordinary bytes are kept only inside a record.
                    if (_inRecord)
                    {
                        AppendByte(_pendingBytes[0]);
                    }

                    _pendingBytes.RemoveAt(0);
                }
            }
        }
    }

    private void ProcessLineBasedFraming(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, List<LocationDataReceivedEventArgs> records)
    {
        lock (_bufferLock)
        {
            foreach (byte currentByte in data)
            {
                // LF ends the line; a trailing CR is removed, and an empty line produces no
                // record.
                if (currentByte == Lf)
                {
                    if (_buffer.Count > 0 && _buffer[^1] == Cr)
                    {
                        _buffer.RemoveAt(_buffer.Count - 1);
                    }

                    if (_buffer.Count > 0)
                    {
                        EmitRecord(receivedAt, records);
                    }

                    continue;
                }

                // A CR is held tentatively, so a following LF makes it part of a CRLF ending.
                if (currentByte == Cr)
                {
                    AppendByte(currentByte);
                }
                else
                {
                    // A held CR followed by any byte other than CR or LF ends the line on its own.
                    // Example: "AB", CR, "CD", LF yields the records "AB" and "CD".
                    if (_buffer.Count > 0 && _buffer[^1] == Cr)
                    {
                        _buffer.RemoveAt(_buffer.Count - 1);
                        if (_buffer.Count > 0)
                        {
                            EmitRecord(receivedAt, records);
                        }
                    }

                    AppendByte(currentByte);
                }
            }
        }
    }

    /// <summary>
    /// Handles transports with no framing - each read creates a separate record.
    /// </summary>
    private void ProcessNoFraming(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, List<LocationDataReceivedEventArgs> records)
    {
        // Empty reads produce no record.
        if (data.Length == 0)
            return;

        // Same limit as AppendByte: a chunk of exactly MaxRecordBytes bytes is accepted.
        if (data.Length > MaxRecordBytes)
            throw new InvalidDataException($"Record buffer exceeded {MaxRecordBytes} bytes");

        byte[] rawData = data.ToArray();
        LocationDataReceivedEventArgs record = new()
        {
            RawData = rawData,
            ReceivedAt = receivedAt,
            SourceIdentifier = SourceIdentifier
        };
        
        Logger.LogDebug("Received raw data ({ByteCount} bytes) from {Source}", rawData.Length, SourceIdentifier);
        records.Add(record);
    }

    /// <summary>
    /// Handles transports with idle timeout framing - accumulates data until timeout expires.
    /// </summary>
    private void ProcessIdleTimeoutFraming(ReadOnlySpan<byte> data, DateTimeOffset receivedAt, Func<bool>? dispatchGuard)
    {
        // Re-enters the _bufferLock the caller already holds.
        lock (_bufferLock)
        {
            // Accumulate the data
            foreach (byte currentByte in data)
            {
                AppendByte(currentByte);
            }

            // The emitted record carries the time of the last chunk, not the first.
            _lastDataReceivedAt = receivedAt;
            // Only the newest read's guard is kept, so a reset that invalidates it stops the whole
            // buffered record.
            _idleDispatchGuard = dispatchGuard;

            // Reset the idle timer
            _idleTimer?.Dispose();
            // A fresh token on each reset makes callbacks of earlier timers no-ops even if they
            // already fired; the period of Timeout.Infinite makes the timer one-shot.
            IdleTimerGeneration generation = new();
            _idleTimerGeneration = generation;
            _idleTimer = new Timer(OnIdleTimerElapsed, generation, IdleTimeoutMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Called when idle timeout expires - emits the accumulated record.
    /// </summary>
    private void OnIdleTimerElapsed(object? state)
    {
        // IsDisposed is read here without a lock; the default guard checks it again before
        // dispatch.
        if (state is not IdleTimerGeneration generation || IsDisposed)
        {
            return;
        }

        // Waits behind any read in progress, so a timer emission never interleaves with the
        // parsing or raising of a chunk.
        lock (_dispatchLock)
        {
            Func<bool>? dispatchGuard;
            LocationDataReceivedEventArgs args;
            lock (_bufferLock)
            {
                if (!ReferenceEquals(_idleTimerGeneration, generation) || _buffer.Count == 0)
                {
                    return;
                }

                dispatchGuard = _idleDispatchGuard;
            }

            // Rechecked because InvalidateAndClearBuffers takes only _bufferLock, not the dispatch
            // lock, and can run between the two sections; a changed guard identity also aborts.
            lock (_bufferLock)
            {
                if (!ReferenceEquals(_idleTimerGeneration, generation) ||
                    _buffer.Count == 0 ||
                    !ReferenceEquals(_idleDispatchGuard, dispatchGuard))
                {
                    return;
                }

                args = TakeIdleRecordNoLock();
            }

            // Dispatched per subscriber, so consumer exceptions are reported instead of reaching
            // the timer thread.
            DispatchRecord(args, dispatchGuard);
        }
    }

    private bool DispatchIfCurrent(Func<bool>? dispatchGuard, Action dispatch)
    {
        // The new reservation hangs under whatever dispatch is current in this flow, so nested
        // raises form a chain.
        DispatchReservation? parent = _dispatchContext.Value;
        DispatchReservation reservation = new(parent);
        lock (_dispatchLifecycleLock)
        {
            // The guard runs while the lifecycle lock is held; on a false result nothing is
            // raised, and callers stop dispatching.
            if (dispatchGuard is not null && !dispatchGuard())
            {
                return false;
            }

            _activeDispatches.Add(reservation);
        }

        // Set before the callback so that code it runs, and tasks it starts, see this reservation
        // as current.
        _dispatchContext.Value = reservation;
        try
        {
            dispatch();
            return true;
        }
        finally
        {
            // Restored and removed even when the callback throws; PulseAll wakes every drain
            // waiter to recheck.
            _dispatchContext.Value = parent;
            lock (_dispatchLifecycleLock)
            {
                _activeDispatches.Remove(reservation);
                Monitor.PulseAll(_dispatchLifecycleLock);
            }
        }
    }

    private bool HasPendingInvalidatedDispatchNoLock(DispatchDrain dispatchDrain)
    {
        foreach (DispatchReservation reservation in dispatchDrain.Reservations)
        {
            // A reservation counts as pending only while it is still active and not in the
            // caller's own chain.
            if (_activeDispatches.Contains(reservation) && !IsCurrentDispatchNoLock(reservation))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsCurrentDispatchNoLock(DispatchReservation candidate)
    {
        for (DispatchReservation? current = _dispatchContext.Value; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, candidate))
            {
                return true;
            }
        }

        return false;
    }

    // Caller must hold both locks: dispatch first, buffer second.
    private LocationDataReceivedEventArgs TakeIdleRecordNoLock()
    {
        // Copies and clears the buffer and drops the stored guard, so a later callback finds
        // nothing to emit.
        byte[] rawData = _buffer.ToArray();
        LocationDataReceivedEventArgs args = new LocationDataReceivedEventArgs
        {
            RawData = rawData,
            ReceivedAt = _lastDataReceivedAt,
            SourceIdentifier = SourceIdentifier
        };

        Logger.LogDebug("Received complete record via idle timeout ({ByteCount} bytes) from {Source}", rawData.Length, SourceIdentifier);
        _buffer.Clear();
        _idleDispatchGuard = null;
        return args;
    }

    /// <summary>
    /// Appends a byte to the buffer.
    /// </summary>
    private void AppendByte(byte value)
    {
        // The check runs before the add, so a record may reach exactly MaxRecordBytes; the next
        // byte throws, and the caller discards the partial record.
        if (_buffer.Count >= MaxRecordBytes)
        {
            throw new InvalidDataException($"Record buffer exceeded {MaxRecordBytes} bytes");
        }

        _buffer.Add(value);
    }

    private void StartNewRecord()
    {
        // Any unfinished record is discarded without being emitted.
        _buffer.Clear();
        _inRecord = true;
    }

    private static bool MatchesMarker(List<byte> bytes, byte[] marker)
    {
        // Only the first marker.Length bytes of the list are compared; later bytes are ignored.
        if (bytes.Count < marker.Length)
        {
            return false;
        }

        for (int i = 0; i < marker.Length; i++)
        {
            if (bytes[i] != marker[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Emits a complete record from the buffer.
    /// </summary>
    private void EmitRecord(DateTimeOffset receivedAt, List<LocationDataReceivedEventArgs> records)
    {
        // An empty buffer emits nothing, so repeated terminators produce no empty records.
        if (_buffer.Count == 0)
        {
            return;
        }

        byte[] rawData = _buffer.ToArray();
        LocationDataReceivedEventArgs record = new()
        {
            RawData = rawData,
            ReceivedAt = receivedAt,
            SourceIdentifier = SourceIdentifier
        };

        Logger.LogDebug("Received complete record ({ByteCount} bytes) from {Source}", rawData.Length, SourceIdentifier);

        _buffer.Clear();
        // Also closes an STX/ETX record; the other strategies do not read this flag.
        _inRecord = false;
        records.Add(record);
    }
}
