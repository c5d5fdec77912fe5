/*
 * Routes SIPREC bridge messages (open, update, media frame, end) for each call to an
 * `ISipyCallSink`. Per-call state lives in a concurrent dictionary keyed by route and call id.
 * Each call's one-slot semaphore lets only one message for that call reach the sink at a time. A
 * shared lifecycle lock guards the admission flags, the pending-open counter, the bounded
 * completed-call history and the stored open failures. An open must create a sink handle before
 * updates, media or an end are sent; ended calls move into a FIFO history so late lifecycle
 * replays can be classified as duplicate or stale. Disposal stops admission, closes calls that
 * still have a handle with a reserved shutdown sequence, and clears all history.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Runtime;

/// <summary>Owns bounded per-call state and enforces single-writer serialization.</summary>
public sealed class SipyCallRuntime : IAsyncDisposable
{
    /// <summary>
    /// Maximum number of ended calls remembered for replay classification; once full, the oldest
    /// entry is evicted first.
    /// </summary>
    private const int DefaultCompletedCallCapacity = 100_000;
    /// <summary>
    /// Limits pending opens plus opens whose sink outcome is unknown; at the limit, new calls are
    /// answered with Draining.
    /// </summary>
    private const int DefaultIndeterminateOpenCapacity = 10_000;
    /// <summary>
    /// Number of media idempotency keys each call remembers for duplicate detection.
    /// </summary>
    private const int DefaultMediaFrameCapacityPerCall = 2_048;
    /// <summary>
    /// Updates may use neither reserved value, and caller end events may use this one but not the
    /// next, so a shutdown end always has the highest possible sequence.
    /// </summary>
    private const long CallerTerminalLifecycleSequence = long.MaxValue - 1;
    private const long ShutdownLifecycleSequence = long.MaxValue;
    private readonly ISipyCallSink _sink;
    private readonly TimeProvider _timeProvider;
    private readonly int _completedCallCapacity;
    private readonly int _indeterminateOpenCapacity;
    private readonly int _mediaFrameCapacityPerCall;
    /// <summary>
    /// Live state, including opens still in progress; entries leave on completion, on a failed
    /// open, or during disposal.
    /// </summary>
    private readonly ConcurrentDictionary<SipyCallKey, CallState> _calls = new();
    /// <summary>
    /// Maps each ended call to its final accepted lifecycle sequence, which `MissingOrDisposed`
    /// compares late events against.
    /// </summary>
    private readonly Dictionary<SipyCallKey, long> _completedCalls = [];
    /// <summary>
    /// Completion order of the keys in `_completedCalls`, used for FIFO eviction; both collections
    /// change together under the lifecycle lock.
    /// </summary>
    private readonly Queue<SipyCallKey> _completedCallOrder = [];
    /// <summary>
    /// Opens that failed after entering the sink; later opens for the same key rethrow the stored
    /// failure. Entries stay until disposal and count against `_indeterminateOpenCapacity`.
    /// </summary>
    private readonly Dictionary<SipyCallKey, ExceptionDispatchInfo> _indeterminateOpens = [];
    /// <summary>
    /// Guards the collections, counters and flags above; no code holds it across an await.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Makes concurrent `DisposeAsync` calls run one after another.
    /// </summary>
    private readonly SemaphoreSlim _disposeGate = new(1, 1);
    /// <summary>
    /// Count of opens that created state and have not yet succeeded or failed.
    /// </summary>
    private int _pendingOpenCount;
    private bool _acceptingNewCalls = true;
    private bool _disposed;

    /// <summary>Initializes a runtime with conservative finite deduplication capacity.</summary>
    public SipyCallRuntime(ISipyCallSink sink, TimeProvider? timeProvider = null)
        : this(sink, timeProvider, DefaultCompletedCallCapacity)
    {
    }

    /// <summary>
    /// Tuning constructor; every capacity must be at least 1 or an `ArgumentOutOfRangeException` is
    /// thrown.
    /// </summary>
    internal SipyCallRuntime(
        ISipyCallSink sink,
        TimeProvider? timeProvider,
        int completedCallCapacity,
        int indeterminateOpenCapacity = DefaultIndeterminateOpenCapacity,
        int mediaFrameCapacityPerCall = DefaultMediaFrameCapacityPerCall)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentOutOfRangeException.ThrowIfLessThan(completedCallCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(indeterminateOpenCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(mediaFrameCapacityPerCall, 1);
        _sink = sink;
        // The clock is read only to timestamp the end events created during shutdown.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _completedCallCapacity = completedCallCapacity;
        _indeterminateOpenCapacity = indeterminateOpenCapacity;
        _mediaFrameCapacityPerCall = mediaFrameCapacityPerCall;
    }

    /// <summary>Gets the current number of retained per-call state records.</summary>
    public int ActiveCallCount => _calls.Count;

    /// <summary>Stops accepting new calls before shutdown.</summary>
    public void BeginDrain()
    {
        // Calls that already exist keep processing; only new opens are refused with Draining.
        // Throws if the runtime is already disposed.
        lock (_lifecycleLock)
        {
            ThrowIfDisposed();
            _acceptingNewCalls = false;
        }
    }

    /// <summary>Gets a point-in-time liveness and active-call state snapshot.</summary>
    public SipyRuntimeStatus GetStatus()
    {
        lock (_lifecycleLock)
        {
            // Ready only while accepting, not disposed and under open capacity. `ToStatus` reads a
            // volatile snapshot, so no call gate is taken. Ordinal sorting by route, then call id,
            // gives stable output.
            return new SipyRuntimeStatus(
                _acceptingNewCalls
                && !_disposed
                && HasIndeterminateOpenCapacityCore(),
                [.. _calls
                    .Select(static pair => pair.Value.ToStatus())
                    .OrderBy(static status => status.Call.RouteId, StringComparer.Ordinal)
                    .ThenBy(static status => status.Call.CallId, StringComparer.Ordinal)]);
        }
    }

    /// <summary>
    /// Processes one typed bridge event in sequence order for its single-tenant call.
    /// </summary>
    public ValueTask<SipyProcessingResult> ProcessAsync(
        SipyTenantRoute route,
        SipRecBridgeMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(message);
        // Early disposal check; each handler checks again under the lock, because disposal can
        // begin in between.
        lock (_lifecycleLock)
        {
            ThrowIfDisposed();
        }

        // Dispatches on the message's runtime type; any other subtype throws.
        return message switch
        {
            SipRecCallOpened opened => ProcessOpenAsync(route, opened, cancellationToken),
            SipRecCallUpdated updated => ProcessUpdateAsync(route, updated, cancellationToken),
            SipRecMediaFrame media => ProcessMediaAsync(route, media, cancellationToken),
            SipRecCallEnded ended => ProcessEndAsync(route, ended, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(message), message.GetType().FullName,
                "Unsupported SIPY bridge message type.")
        };
    }

    /// <summary>Ends owned active calls and mints fresh shutdown lifecycle facts.</summary>
    public async ValueTask DisposeAsync()
    {
        // A second call waits here and then either returns early or retries closes that failed on
        // the first pass.
        await _disposeGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _disposeGate.Release();
        }
    }

    private async Task DisposeCoreAsync()
    {
        KeyValuePair<SipyCallKey, CallState>[] calls;
        lock (_lifecycleLock)
        {
            // Returns early only when nothing remains. Calls whose close failed stay in `_calls`,
            // so a later `DisposeAsync` attempts them again.
            if (_disposed && _calls.IsEmpty)
            {
                return;
            }

            _acceptingNewCalls = false;
            _disposed = true;
            // Copies the entries so removals made during the loop do not affect iteration.
            calls = [.. _calls];
        }

        List<Exception>? failures = null;
        foreach (KeyValuePair<SipyCallKey, CallState> pair in calls)
        {
            CallState call = pair.Value;
            // Waits without cancellation for any in-flight message on this call to finish before
            // closing it.
            await call.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // A call with no handle or an already ended call has nothing to close in the sink,
                // so it is only dropped.
                if (call.Handle is null || call.Ended)
                {
                    _calls.TryRemoveValue(pair.Key, call);
                    continue;
                }

                // Built from the last accepted snapshot with the reserved shutdown sequence and
                // the current time from the provider.
                var shutdownEnded = new SipRecCallEnded(
                    call.Snapshot,
                    ShutdownLifecycleSequence,
                    _timeProvider.GetUtcNow(),
                    SipRecCallEndReason.ConnectorShutdown);
                await _sink.CloseAsync(call.Route, call.Handle, shutdownEnded,
                    CancellationToken.None).ConfigureAwait(false);
                call.LastLifecycleSequence = shutdownEnded.Sequence;
                call.Ended = true;
                call.UpdateStatus();
                // Removed only after a successful close; on failure the entry stays for a retried
                // disposal.
                _calls.TryRemoveValue(pair.Key, call);
            }
            catch (Exception exception)
            {
                // Failures are collected so one failing close does not stop the remaining calls
                // from closing.
                failures ??= [];
                failures.Add(exception);
            }
            finally
            {
                call.Gate.Release();
            }
        }

        lock (_lifecycleLock)
        {
            // Clears history and counters; any later processing throws `ObjectDisposedException`
            // regardless.
            _completedCalls.Clear();
            _completedCallOrder.Clear();
            _indeterminateOpens.Clear();
            _pendingOpenCount = 0;
        }

        if (failures is not null)
        {
            // Thrown only after every call has been attempted and the history has been cleared.
            throw new AggregateException(
                "One or more SIPY calls failed to close during runtime disposal.", failures);
        }
    }

    private async ValueTask<SipyProcessingResult> ProcessOpenAsync(
        SipyTenantRoute route,
        SipRecCallOpened opened,
        CancellationToken cancellationToken)
    {
        var key = SipyCallKey.Create(route, opened.Call.CallId);
        // Separates failures before the sink was called (retryable, state removed) from failures
        // after it (outcome unknown, failure kept).
        var enteredSink = false;
        CallState call;
        bool ownsState;
        lock (_lifecycleLock)
        {
            ThrowIfDisposed();
            // A key that already completed is reported as Duplicate without comparing sequences.
            if (_completedCalls.ContainsKey(key))
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.Duplicate);
            }

            // Rethrows the stored exception with its original stack trace.
            if (_indeterminateOpens.TryGetValue(key, out ExceptionDispatchInfo? storedFailure))
            {
                storedFailure.Throw();
            }

            // Another open for this key is running or has finished; this caller waits on its gate
            // and then observes the result.
            if (_calls.TryGetValue(key, out CallState? existing))
            {
                call = existing;
                ownsState = false;
            }
            else
            {
                // Worked example with capacity 10,000: 9,998 stored failures plus 2 pending opens
                // equals 10,000, which is not below the limit, so the result is Draining and no
                // state is created.
                if (!_acceptingNewCalls || !HasIndeterminateOpenCapacityCore())
                {
                    return new SipyProcessingResult(key, SipyProcessingDisposition.Draining);
                }

                call = new CallState(key, _mediaFrameCapacityPerCall);
                if (!_calls.TryAdd(key, call))
                {
                    throw new InvalidOperationException("Unable to reserve SIPY call state.");
                }

                ownsState = true;
                // Reserves a pending slot, released by exactly one of `ReleaseOpenReservation`,
                // `RemoveRetryableOpen` or `PreserveIndeterminateOpen`.
                _pendingOpenCount++;
                // Takes the new, uncontended gate before leaving the lock, so a second open that
                // finds this entry under the same lock waits until this open finishes.
                call.Gate.Wait();
            }
        }

        if (!ownsState)
        {
            // Only a non-owner waits here, and it can be cancelled; the owner already holds the
            // gate.
            await call.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
            if (ownsState)
            {
                // If the owner is cancelled here, the general catch runs with `enteredSink` false,
                // and the state is removed so the open can be retried.
                cancellationToken.ThrowIfCancellationRequested();
            }

            lock (_lifecycleLock)
            {
                ThrowIfDisposed();
            }

            // A waiting caller rethrows the failure that the owning open recorded.
            call.OpenFailure?.Throw();
            // An earlier open already produced a handle, so this replay is a Duplicate.
            if (call.Handle is not null)
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.Duplicate);
            }

            call.Route = route;
            call.Snapshot = opened.Call;
            // Set before the await, so any exception from this point on is treated as an
            // indeterminate sink outcome.
            enteredSink = true;
            call.Handle = await _sink.OpenAsync(route, opened, cancellationToken).ConfigureAwait(false);
            call.LastLifecycleSequence = opened.Sequence;
            call.UpdateStatus();
            // The pending slot is released only on success; a failure releases it in a catch
            // block.
            ReleaseOpenReservation();
            return new SipyProcessingResult(key, SipyProcessingDisposition.Processed);
        }
        catch (SipyRetryableCallOpenException failure)
        {
            // Rethrows the inner failure rather than the wrapper. The owner removes the state
            // whether or not the sink was entered, so a later open for this key starts over.
            ExceptionDispatchInfo dispatch = ExceptionDispatchInfo.Capture(failure.Failure);
            call.OpenFailure ??= dispatch;
            if (ownsState)
            {
                RemoveRetryableOpen(key, call);
            }
            dispatch.Throw();
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is recorded for waiting callers. The owner keeps it permanently if
            // the sink was entered; otherwise the state is removed for a retry.
            call.OpenFailure ??= ExceptionDispatchInfo.Capture(exception);
            if (ownsState)
            {
                if (enteredSink)
                {
                    PreserveIndeterminateOpen(key, call);
                }
                else
                {
                    RemoveRetryableOpen(key, call);
                }
            }
            throw;
        }
        finally
        {
            call.Gate.Release();
        }
    }

    private async ValueTask<SipyProcessingResult> ProcessUpdateAsync(
        SipyTenantRoute route,
        SipRecCallUpdated updated,
        CancellationToken cancellationToken)
    {
        // Reserved sequences are rejected before any lookup.
        ThrowIfReservedUpdateSequence(updated);
        var key = SipyCallKey.Create(route, updated.Call.CallId);
        if (!_calls.TryGetValue(key, out CallState? call))
        {
            // The sequence is passed so that an update for a completed call can come back as
            // Duplicate or Stale instead of MissingCall.
            return MissingOrDisposed(key, updated.Sequence);
        }

        await call.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // No handle means the open has not finished or has failed; an ended call accepts no
            // further updates.
            if (call.Handle is null || call.Ended)
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.MissingCall);
            }

            // Worked example: with 5 already accepted, sequence 5 is Duplicate, 3 is Stale, and 7
            // is sent on. Gaps in the sequence are allowed.
            if (ClassifyLifecycleReplay(updated.Sequence, call.LastLifecycleSequence) is { } disposition)
            {
                return new SipyProcessingResult(key, disposition);
            }

            // Snapshot and sequence advance only after the sink succeeds, so a failed update can
            // be replayed with the same sequence.
            await _sink.UpdateAsync(route, call.Handle, updated, cancellationToken).ConfigureAwait(false);
            call.Snapshot = updated.Call;
            call.LastLifecycleSequence = updated.Sequence;
            call.UpdateStatus();
            return new SipyProcessingResult(key, SipyProcessingDisposition.Processed);
        }
        finally
        {
            call.Gate.Release();
        }
    }

    private async ValueTask<SipyProcessingResult> ProcessMediaAsync(
        SipyTenantRoute route,
        SipRecMediaFrame media,
        CancellationToken cancellationToken)
    {
        // Media frames have no lifecycle sequence; they are deduplicated by their idempotency key
        // instead.
        var key = SipyCallKey.Create(route, media.CallId);
        if (!_calls.TryGetValue(key, out CallState? call))
        {
            // Without a sequence, a frame for a completed call always returns MissingCall unless
            // the runtime is disposed.
            return MissingOrDisposed(key);
        }

        await call.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (call.Handle is null || call.Ended)
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.MissingCall);
            }

            SipRecMediaFrameKey mediaKey = media.IdempotencyKey;
            // Duplicates are detected only within the per-call window; a key evicted from it is
            // written to the sink again.
            if (call.HasAcceptedMediaFrame(mediaKey))
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.Duplicate);
            }

            await _sink.WriteMediaAsync(route, call.Handle, media, cancellationToken).ConfigureAwait(false);
            // The key is recorded only after the sink write succeeds, so a failed frame can be
            // retried.
            call.RecordAcceptedMediaFrame(mediaKey);
            call.LastMediaAt = media.OccurredAt;
            call.UpdateStatus();
            return new SipyProcessingResult(key, SipyProcessingDisposition.Processed);
        }
        finally
        {
            call.Gate.Release();
        }
    }

    private async ValueTask<SipyProcessingResult> ProcessEndAsync(
        SipyTenantRoute route,
        SipRecCallEnded ended,
        CancellationToken cancellationToken)
    {
        // Callers may end a call with `long.MaxValue - 1` but never with the shutdown sequence.
        ThrowIfReservedEndSequence(ended);
        var key = SipyCallKey.Create(route, ended.Call.CallId);
        if (!_calls.TryGetValue(key, out CallState? call))
        {
            return MissingOrDisposed(key, ended.Sequence);
        }

        await call.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Unlike updates, an ended call is not rejected here, so replays can be classified
            // first: an equal sequence is Duplicate, a lower one Stale, and a higher one falls
            // through to the next check.
            if (call.Handle is null)
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.MissingCall);
            }

            if (ClassifyLifecycleReplay(ended.Sequence, call.LastLifecycleSequence) is { } disposition)
            {
                return new SipyProcessingResult(key, disposition);
            }

            if (call.Ended)
            {
                return new SipyProcessingResult(key, SipyProcessingDisposition.Duplicate);
            }

            // On success the call moves into the completed history and leaves the live state.
            await _sink.CloseAsync(route, call.Handle, ended, cancellationToken).ConfigureAwait(false);
            call.Snapshot = ended.Call;
            call.LastLifecycleSequence = ended.Sequence;
            call.Ended = true;
            CompleteCall(key, call);
            return new SipyProcessingResult(key, SipyProcessingDisposition.Processed);
        }
        finally
        {
            call.Gate.Release();
        }
    }

    /// <summary>
    /// `sequence` is null for media, which skips replay classification.
    /// </summary>
    private SipyProcessingResult MissingOrDisposed(SipyCallKey key, long? sequence = null)
    {
        lock (_lifecycleLock)
        {
            ThrowIfDisposed();
            // Worked example: a call completed at sequence 9; a late end or update with sequence 9
            // is Duplicate, 4 is Stale, and 12 falls through to MissingCall.
            if (sequence is { } current && _completedCalls.TryGetValue(key, out long completed))
            {
                if (ClassifyLifecycleReplay(current, completed) is { } disposition)
                {
                    return new SipyProcessingResult(key, disposition);
                }
            }
        }

        return new SipyProcessingResult(key, SipyProcessingDisposition.MissingCall);
    }

    private void CompleteCall(SipyCallKey key, CallState call)
    {
        lock (_lifecycleLock)
        {
            // Records the call only if the live entry is still this exact instance.
            if (!_calls.TryGetValue(key, out CallState? active) || !ReferenceEquals(active, call))
            {
                return;
            }

            // Worked example with capacity 2: after A and B complete, completing C evicts A, so
            // later events for A are answered with MissingCall.
            if (_completedCalls.Count >= _completedCallCapacity)
            {
                SipyCallKey evicted = _completedCallOrder.Dequeue();
                _completedCalls.Remove(evicted);
            }

            _completedCalls.Add(key, call.LastLifecycleSequence);
            _completedCallOrder.Enqueue(key);
            _calls.TryRemoveValue(key, call);
        }
    }

    /// <summary>
    /// Counts both stored failures and opens in flight against the single limit.
    /// </summary>
    private bool HasIndeterminateOpenCapacityCore() =>
        _indeterminateOpens.Count + _pendingOpenCount < _indeterminateOpenCapacity;

    /// <summary>
    /// Success path: the state stays live and only the reservation is released.
    /// </summary>
    private void ReleaseOpenReservation()
    {
        lock (_lifecycleLock)
        {
            _pendingOpenCount--;
        }
    }

    /// <summary>
    /// Drops the state entirely so a later open can create it again from scratch.
    /// </summary>
    private void RemoveRetryableOpen(SipyCallKey key, CallState call)
    {
        lock (_lifecycleLock)
        {
            _pendingOpenCount--;
            _calls.TryRemoveValue(key, call);
        }
    }

    private void PreserveIndeterminateOpen(SipyCallKey key, CallState call)
    {
        lock (_lifecycleLock)
        {
            _pendingOpenCount--;
            // `OpenFailure` is always set by the catch block before this call.
            _indeterminateOpens.Add(key, call.OpenFailure!);
            _calls.TryRemoveValue(key, call);
        }
    }

    /// <summary>
    /// Returns null when the sequence is newer than the accepted one and should be processed.
    /// </summary>
    private static SipyProcessingDisposition? ClassifyLifecycleReplay(long sequence, long acceptedSequence)
    {
        if (sequence == acceptedSequence)
        {
            return SipyProcessingDisposition.Duplicate;
        }

        return sequence < acceptedSequence ? SipyProcessingDisposition.Stale : null;
    }

    private static void ThrowIfReservedUpdateSequence(SipRecCallUpdated updated)
    {
        // `>=` rejects both reserved values, because the shutdown value is the only one above the
        // caller terminal value.
        if (updated.Sequence >= CallerTerminalLifecycleSequence)
        {
            throw new ArgumentOutOfRangeException(nameof(updated), updated.Sequence,
                $"CallUpdated sequences {CallerTerminalLifecycleSequence} and "
                + $"{ShutdownLifecycleSequence} are reserved for terminal events.");
        }
    }

    private static void ThrowIfReservedEndSequence(SipRecCallEnded ended)
    {
        if (ended.Sequence == ShutdownLifecycleSequence)
        {
            throw new ArgumentOutOfRangeException(nameof(ended), ended.Sequence,
                $"CallEnded sequence {ShutdownLifecycleSequence} is reserved for runtime shutdown.");
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Mutable fields change only while `Gate` is held; `GetStatus` reads only the volatile status
    /// snapshot.
    /// </summary>
    private sealed class CallState
    {
        private readonly int _mediaFrameCapacity;
        private readonly HashSet<SipRecMediaFrameKey> _acceptedMediaFrames = [];
        private readonly Queue<SipRecMediaFrameKey> _acceptedMediaFrameOrder = [];

        public CallState(SipyCallKey key, int mediaFrameCapacity)
        {
            Key = key;
            _mediaFrameCapacity = mediaFrameCapacity;
            // A call starts with sequence 0 and no media time until its open succeeds.
            _status = new SipyActiveCallStatus(key, 0, null);
        }
        private SipyActiveCallStatus _status;

        public SipyCallKey Key { get; }
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public SipyTenantRoute? Route { get; set; }
        public SipRecCallSnapshot? Snapshot { get; set; }
        public SipySinkCall? Handle { get; set; }
        public long LastLifecycleSequence { get; set; }
        public DateTimeOffset? LastMediaAt { get; set; }
        public bool Ended { get; set; }
        public ExceptionDispatchInfo? OpenFailure { get; set; }

        public bool HasAcceptedMediaFrame(SipRecMediaFrameKey key) => _acceptedMediaFrames.Contains(key);

        public void RecordAcceptedMediaFrame(SipRecMediaFrameKey key)
        {
            // A repeated key returns before enqueuing, which keeps the queue and the set the same
            // size.
            if (!_acceptedMediaFrames.Add(key))
            {
                return;
            }

            _acceptedMediaFrameOrder.Enqueue(key);
            // Worked example with capacity 2,048: recording the 2,049th distinct key dequeues the
            // oldest key and removes it from the set.
            while (_acceptedMediaFrames.Count > _mediaFrameCapacity)
            {
                SipRecMediaFrameKey evicted = _acceptedMediaFrameOrder.Dequeue();
                _acceptedMediaFrames.Remove(evicted);
            }
        }

        public void UpdateStatus()
        {
            // The whole record is replaced by a volatile write, so a reader without the gate never
            // sees a partly updated status.
            Volatile.Write(ref _status, new SipyActiveCallStatus(Key, LastLifecycleSequence, LastMediaAt));
        }

        public SipyActiveCallStatus ToStatus() => Volatile.Read(ref _status);
    }
}
