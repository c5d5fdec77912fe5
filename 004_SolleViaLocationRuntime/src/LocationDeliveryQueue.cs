using System.Collections.Concurrent;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Runtime;

/// <summary>
/// Serially delivers accepted locations independently for each call.
/// </summary>
public sealed class LocationDeliveryQueue : IAsyncDisposable {
    private readonly ILocationDeliveryTarget _defaultTarget;
    private readonly LocationDeliveryQueueOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _deliverySlots;
    private readonly object _callGate = new();
    private readonly ConcurrentDictionary<DeliveryKey, CallQueue> _calls = [];
    private readonly ConcurrentDictionary<Task, DeliveryKey> _workers = [];
    private readonly CancellationTokenSource _stopping = new();
    private int _disposed;

    /// <summary>
    /// Initializes a per-call serial delivery queue.
    /// </summary>
    /// <param name="deliverAsync">Delivery delegate.</param>
    /// <param name="options">Queue limits and backoff settings.</param>
    /// <param name="timeProvider">Time provider for tests and deterministic retention handling.</param>
    public LocationDeliveryQueue(Func<LocationCallContext, LocationRecord, CancellationToken, ValueTask<LocationDeliveryOutcome>> deliverAsync,
        LocationDeliveryQueueOptions? options = null, TimeProvider? timeProvider = null) {
        ArgumentNullException.ThrowIfNull(deliverAsync);

        _defaultTarget = new DelegateDeliveryTarget(deliverAsync);
        _options = options ?? new();
        _options.Validate();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _deliverySlots = new(_options.MaximumConcurrentDeliveries, _options.MaximumConcurrentDeliveries);
    }

    /// <summary>
    /// Raised when an enqueued location reaches a terminal non-success outcome.
    /// </summary>
    public event Action<LocationDeliveryFailure>? DeliveryFailed;

    /// <summary>
    /// Gets the number of tracked calls.
    /// </summary>
    public int CallCount => _calls.Count;

    /// <summary>
    /// Attempts to accept locations for one call without waiting for delivery.
    /// </summary>
    /// <param name="call">The call receiving the locations.</param>
    /// <param name="locations">Locations accepted by the runtime or lifecycle end marker.</param>
    /// <param name="acceptedCount">Receives the number of newly accepted locations.</param>
    /// <param name="duplicateCount">Receives the number of duplicate timestamps ignored for this call.</param>
    /// <returns><see langword="true"/> when accepted or tracked; <see langword="false"/> when the bounded queue cannot accept the call.</returns>
    public bool TryEnqueue(LocationCallContext call, IReadOnlyCollection<LocationRecord> locations, out int acceptedCount, out int duplicateCount) => TryEnqueue(call, locations, null, out acceptedCount, out duplicateCount);

    /// <summary>
    /// Attempts to accept locations for one call without waiting for delivery.
    /// </summary>
    /// <param name="call">The call receiving the locations.</param>
    /// <param name="locations">Locations accepted by the runtime or lifecycle end marker.</param>
    /// <param name="acceptedCount">Receives the number of newly accepted locations.</param>
    /// <param name="duplicateCount">Receives the number of duplicate timestamps ignored for this call.</param>
    /// <param name="staleCount">Receives locations already covered by the same call's durable sequence.</param>
    /// <returns><see langword="true"/> when accepted or tracked; <see langword="false"/> when the bounded queue cannot accept the call.</returns>
    public bool TryEnqueue(LocationCallContext call, IReadOnlyCollection<LocationRecord> locations,
        out int acceptedCount, out int duplicateCount, out int staleCount) => TryEnqueue(call, locations, null, out acceptedCount, out duplicateCount, out staleCount);

    /// <summary>
    /// Attempts to accept locations and atomically resolve a per-call delivery target before a new worker starts.
    /// </summary>
    /// <param name="call">The call receiving the locations.</param>
    /// <param name="locations">Locations accepted by the runtime or lifecycle end marker.</param>
    /// <param name="targetFactory">
    /// Creates the delivery target for a new per-call queue. Existing active calls keep their original target.
    /// </param>
    /// <param name="acceptedCount">Receives the number of newly accepted locations.</param>
    /// <param name="duplicateCount">Receives the number of duplicate timestamps ignored for this call.</param>
    /// <returns><see langword="true"/> when accepted or tracked; <see langword="false"/> when the bounded queue cannot accept the call.</returns>
    public bool TryEnqueue(LocationCallContext call, IReadOnlyCollection<LocationRecord> locations,
        Func<ILocationDeliveryTarget>? targetFactory, out int acceptedCount, out int duplicateCount) => TryEnqueue(
            call, locations, targetFactory, out acceptedCount, out duplicateCount, out _);

    /// <summary>
    /// Attempts to accept locations and atomically resolve a per-call delivery target before a new worker starts.
    /// </summary>
    /// <param name="call">The call receiving the locations.</param>
    /// <param name="locations">Locations accepted by the runtime or lifecycle end marker.</param>
    /// <param name="targetFactory">Creates the delivery target for a new per-call queue.</param>
    /// <param name="acceptedCount">Receives the number of newly accepted locations.</param>
    /// <param name="duplicateCount">Receives the number of duplicate timestamps ignored for this call.</param>
    /// <param name="staleCount">Receives locations already covered by the same call's durable sequence.</param>
    /// <returns><see langword="true"/> when accepted or tracked; <see langword="false"/> when the bounded queue cannot accept the call.</returns>
    public bool TryEnqueue(LocationCallContext call, IReadOnlyCollection<LocationRecord> locations,
        Func<ILocationDeliveryTarget>? targetFactory, out int acceptedCount, out int duplicateCount, out int staleCount)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(locations);

        // An empty batch counts as success with no change. Any non-empty batch after disposal is
        // refused.
        if (locations.Count == 0 || Volatile.Read(ref _disposed) != 0) {
            acceptedCount = 0;
            duplicateCount = 0;
            staleCount = 0;
            return locations.Count == 0;
        }

        DeliveryKey key = DeliveryKey.Create(call);
        CallQueue queue;
        bool startWorker;
        bool reservedCapacity = false;

        lock (_callGate) {
            // This is checked again under the gate because disposal sets the flag while holding
            // this same lock.
            if (_disposed != 0) {
                acceptedCount = 0;
                duplicateCount = 0;
                staleCount = 0;
                return false;
            }

            while (true) {
                // The loop repeats after removing an expired queue, so that queue is never reused
                // and a fresh one takes its place.
                if (!_calls.TryGetValue(key, out queue!)) {
                    // A new call is refused when the tracked-call limit is reached. Calls that are
                    // already tracked are still accepted.
                    if (_calls.Count >= _options.MaximumCalls) {
                        acceptedCount = 0;
                        duplicateCount = 0;
                        staleCount = 0;
                        return false;
                    }

                    queue = _calls.GetOrAdd(key, _ => new CallQueue());
                    reservedCapacity = true;
                }

                // An expired queue with no running worker is replaced here rather than left for
                // cleanup, so its old handled marks and target do not affect a new batch.
                if (!queue.ShouldReplaceBeforeEnqueue(_timeProvider.GetUtcNow())) {
                    break;
                }

                // This removes the entry only if it still maps to this instance, so a queue that
                // has already been replaced is never removed.
                if (_calls.TryRemove(new KeyValuePair<DeliveryKey, CallQueue>(key, queue))) {
                    queue.Dispose();
                }
            }

            // Completion is applied before enqueueing so that the newly accepted items pick up the
            // completed-call deadline rules.
            if (call.CompletedAtUtc is { } completedAtUtc) {
                queue.MarkCompleted(completedAtUtc + _options.CompletedCallRetention,
                    _timeProvider.GetUtcNow() + _options.AcceptedLocationRetention);
            }

            try {
                if (!queue.TryEnqueue(call, locations, _options.MaximumLocationsPerCall, _timeProvider.GetUtcNow(),
                        _options.ActiveCallRetention, _options.AcceptedLocationRetention, targetFactory, _defaultTarget,
                    out acceptedCount, out duplicateCount, out staleCount, out startWorker)) {
                    // A queue created for this call is rolled back when it takes nothing, so a
                    // refused or failing call does not use up a call slot.
                    if (reservedCapacity && _calls.TryRemove(new KeyValuePair<DeliveryKey, CallQueue>(key, queue))) {
                        queue.Dispose();
                    }

                    return false;
                }
            } catch {
                if (reservedCapacity && _calls.TryRemove(new KeyValuePair<DeliveryKey, CallQueue>(key, queue))) {
                    queue.Dispose();
                }

                throw;
            }

            // A new queue that only received duplicates or stale items holds no work and is
            // dropped.
            if (reservedCapacity && acceptedCount == 0 && !startWorker && _calls.TryRemove(new KeyValuePair<DeliveryKey, CallQueue>(key, queue))) {
                queue.Dispose();
            }

            if (startWorker) {
                StartWorker(key, queue);
            }
        }

        return true;
    }

    /// <summary>
    /// Marks a call as completed by lifecycle end marker and schedules per-call state cleanup.
    /// </summary>
    /// <param name="call">The accepted call route being closed.</param>
    /// <param name="completedAtUtc">Gateway event timestamp that started the retention interval.</param>
    public void MarkCompleted(LocationCallContext call, DateTimeOffset completedAtUtc) {
        ArgumentNullException.ThrowIfNull(call);
        DeliveryKey key = DeliveryKey.Create(call);

        lock (_callGate) {
            if (_disposed != 0) {
                return;
            }

            if (!_calls.TryGetValue(key, out CallQueue? queue)) {
                // An unknown call is not tracked when capacity is full, so its completion is
                // ignored.
                if (_calls.Count >= _options.MaximumCalls) {
                    return;
                }

                queue = _calls.GetOrAdd(key, _ => new CallQueue());
            }

            queue.MarkCompleted(completedAtUtc + _options.CompletedCallRetention,
                _timeProvider.GetUtcNow() + _options.AcceptedLocationRetention);
        }
    }

    /// <summary>
    /// Gets whether all accepted work for a call has completed.
    /// </summary>
    public bool IsIdle(LocationCallContext call) {
        ArgumentNullException.ThrowIfNull(call);
        // A call with no queue counts as idle.
        return !_calls.TryGetValue(DeliveryKey.Create(call), out CallQueue? queue) || queue.IsIdle;
    }

    /// <summary>
    /// Removes expired idle call queues.
    /// </summary>
    /// <returns>The number of call queues removed.</returns>
    public int CleanupExpired() {
        int removed = 0;
        DateTimeOffset now = _timeProvider.GetUtcNow();

        lock (_callGate) {
            foreach ((DeliveryKey key, CallQueue queue) in _calls) {
                if (queue.IsExpired(now) && _calls.TryRemove(new KeyValuePair<DeliveryKey, CallQueue>(key, queue))) {
                    queue.Dispose();
                    removed++;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Quiesces and removes all call queues for one delivered-backend route.
    /// </summary>
    public async ValueTask RemoveRouteAsync(LocationRoute route, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(route);

        Task[] workers;
        lock (_callGate) {
            // This takes a snapshot before removing entries so the enumeration does not race with
            // its own removals.
            foreach ((DeliveryKey key, CallQueue queue) in _calls
                .Where(pair => pair.Key.Route == route)
                .ToArray()) {
                if (_calls.TryRemove(new KeyValuePair<DeliveryKey, CallQueue>(key, queue))) {
                    // Marking the queue removed cancels its worker through the removal token. The
                    // worker disposes the queue on exit, or the queue disposes itself here if no
                    // worker is running.
                    queue.MarkRemoved();
                }
            }

            workers = _workers
                .Where(pair => pair.Value.Route == route)
                .Select(pair => pair.Key)
                .ToArray();
        }

        // Cancellation only stops the wait; the workers keep shutting down.
        await Task.WhenAll(workers).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private void StartWorker(DeliveryKey key, CallQueue queue) {
        lock (_callGate) {
            if (_disposed != 0) {
                return;
            }

            // The worker yields at once, so it is registered here before its body runs. It is
            // still registered under the gate, which disposal takes before reading the workers.
            Task worker = ProcessAsync(key, queue, _stopping.Token);
            _ = _workers.TryAdd(worker, key);
            // The continuation removes the finished task so the worker map holds only live tasks.
            _ = worker.ContinueWith(completed => _workers.TryRemove(completed, out _), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task ProcessAsync(DeliveryKey key, CallQueue queue, CancellationToken cancellationToken) {
        using CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, queue.RemovalToken);
        cancellationToken = linkedCancellation.Token;
        // The yield moves the loop off the caller, which still holds the call gate and the call's
        // lock context.
        await Task.Yield();

        try {
            while (!cancellationToken.IsCancellationRequested) {
                bool taken = queue.TryTake(_timeProvider.GetUtcNow(), out PendingItem item, out PendingItem[] expired, out ILocationDeliveryTarget? expiredTarget);

                try {
                    foreach (PendingItem expiredItem in expired) {
                        ReportFailure(expiredItem, LocationDeliveryOutcome.Expired, 0);
                    }
                } finally {
                    expiredTarget?.Dispose();
                }

                if (!taken) {
                    break;
                }

                LocationDeliveryOutcome outcome = LocationDeliveryOutcome.RetryableFailure;
                int attempts = 0;
                while (attempts < _options.MaximumAttempts && !cancellationToken.IsCancellationRequested) {
                    // The deadline is checked both before and after waiting for a slot, because
                    // the wait may outlast the deadline.
                    if (queue.IsPastDeliveryDeadline(item, _timeProvider.GetUtcNow())) {
                        outcome = LocationDeliveryOutcome.Expired;
                        break;
                    }

                    try {
                        // Serial per call; global limit controls concurrent calls.
                        await _deliverySlots.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try {
                            if (queue.IsPastDeliveryDeadline(item, _timeProvider.GetUtcNow())) {
                                outcome = LocationDeliveryOutcome.Expired;
                                break;
                            }

                            attempts++;
                            outcome = await item.Target.PublishAsync(item.Call, item.Location, cancellationToken).ConfigureAwait(false);
                        } finally {
                            _deliverySlots.Release();
                        }
                    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                        return;
                    } catch {
                        outcome = LocationDeliveryOutcome.RetryableFailure;
                    }

                    // Any outcome other than a retryable failure ends the attempts, so a
                    // non-retryable failure is reported without retrying.
                    if (outcome != LocationDeliveryOutcome.RetryableFailure) {
                        break;
                    }

                    // No delay follows the last attempt.
                    if (attempts < _options.MaximumAttempts) {
                        if (queue.IsPastDeliveryDeadline(item, _timeProvider.GetUtcNow())) {
                            outcome = LocationDeliveryOutcome.Expired;
                            break;
                        }

                        await Task.Delay(CalculateDelay(attempts), _timeProvider, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Exhausted retries are reported as a retryable failure, with the number of
                // attempts made.
                if (outcome != LocationDeliveryOutcome.Published) {
                    ReportFailure(item, outcome, attempts);
                }

                // Always make progress even if the call is done.
                queue.MarkHandled(item.Timestamp);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Expected on disposal or explicit route removal.
        } finally {
            // A removed queue is disposed by its worker only after the worker has stopped using
            // the target.
            if (queue.IsRemoved) {
                queue.ReleaseWorker();
                queue.Dispose();
            } else if (cancellationToken.IsCancellationRequested) {
                queue.ReleaseWorker();
            } else if (queue.ReleaseWorkerAndHasPending()) {
                StartWorker(key, queue);
            }
        }
    }

    private void ReportFailure(PendingItem item, LocationDeliveryOutcome outcome, int attempts) {
        try {
            DeliveryFailed?.Invoke(new(item.Call, item.Location, outcome, attempts));
        } catch {
            // Observers are best effort and intentionally do not affect ordered delivery.
        }
    }

    private TimeSpan CalculateDelay(int attempts) {
        // The delay doubles per attempt and the exponent is capped at 10 to avoid overflow. For
        // example, with a 100 ms initial delay the delays are 100, 200, 400 ms and so on, up to
        // the maximum.
        double multiplier = Math.Pow(2.0, Math.Min(attempts - 1, 10));
        return TimeSpan.FromMilliseconds(Math.Min(_options.InitialRetryDelay.TotalMilliseconds * multiplier,
            _options.MaximumRetryDelay.TotalMilliseconds));
    }

    /// <summary>
    /// Cancels workers and disposes tracked resources without waiting for pending upstream delivery.
    /// </summary>
    public async ValueTask DisposeAsync() {
        lock (_callGate) {
            if (_disposed != 0) {
                return;
            }

            // The flag is set under the gate, so no new call or worker can appear after this
            // point.
            Volatile.Write(ref _disposed, 1);
        }

        await _stopping.CancelAsync().ConfigureAwait(false);
        try {
            // The snapshot of workers is taken after the flag is set, and the start-worker path
            // checks the same flag under the gate, so every worker that ran is awaited.
            await Task.WhenAll(_workers.Keys).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            // Worker cancellation observed during shutdown.
        }

        lock (_callGate) {
            foreach (CallQueue queue in _calls.Values) {
                queue.Dispose();
            }

            _calls.Clear();
        }

        _deliverySlots.Dispose();
        _stopping.Dispose();
    }

    /// <summary>
    /// Calls are keyed by route plus both identifiers, so the same identifiers on different routes
    /// queue separately.
    /// </summary>
    private readonly record struct DeliveryKey(LocationRoute Route, string CorrelationId, string ReferenceCallId) {
        public static DeliveryKey Create(LocationCallContext call) => new(call.Route, call.CorrelationId, call.ReferenceCallId);
    }

    private sealed class CallQueue : IDisposable {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _removal = new();
        private readonly SortedDictionary<long, PendingItem> _pending = [];
        private bool _workerRunning;
        private bool _completed;
        private bool _removed;
        private bool _disposed;
        private DateTimeOffset? _expiresAtUtc;
        private ILocationDeliveryTarget? _target;
        private long? _lastHandledTimestamp;
        private long? _inFlightTimestamp;

        public CancellationToken RemovalToken => _removal.Token;

        public bool IsRemoved {
            get {
                lock (_gate) {
                    return _removed;
                }
            }
        }

        public void MarkRemoved() {
            lock (_gate) {
                if (_removed) {
                    return;
                }

                _removed = true;
                _pending.Clear();
                _removal.Cancel();
                if (!_workerRunning) {
                    DisposeCore();
                }
            }
        }

        public bool IsIdle {
            get {
                lock (_gate) {
                    return !_workerRunning && _pending.Count == 0;
                }
            }
        }

        public bool ShouldReplaceBeforeEnqueue(DateTimeOffset now) {
            lock (_gate) {
                // The queue is replaced only if it has no running worker, because a running worker
                // still holds a reference to it.
                return !_workerRunning && _expiresAtUtc is { } expiresAtUtc && expiresAtUtc <= now;
            }
        }

        public bool TryEnqueue(LocationCallContext call, IReadOnlyCollection<LocationRecord> locations, int maximumLocations,
            DateTimeOffset now, TimeSpan activeCallRetention, TimeSpan acceptedLocationRetention,
            Func<ILocationDeliveryTarget>? targetFactory, ILocationDeliveryTarget defaultTarget,
            out int acceptedCount, out int duplicateCount, out int staleCount, out bool startWorker) {
            lock (_gate) {
                (long Timestamp, LocationRecord Location, int Count)[] groups = locations
                    .Where(location => location.SourceTimestamp is not null)
                    .GroupBy(static location => location.SourceTimestamp!.Value.UtcTicks)
                    .Select(static group => (group.Key, group.First(), group.Count()))
                    .ToArray();
                // Timestamps are UTC ticks; a null bound compares false, so nothing counts as
                // stale until one item has been handled or taken. A timestamp equal to the last
                // handled or in-flight one is neither stale nor accepted, so it is counted as a
                // duplicate.
                staleCount = groups.Where(group => group.Timestamp < _lastHandledTimestamp ||
                    group.Timestamp < _inFlightTimestamp).Sum(group => group.Count);

                (long Timestamp, LocationRecord Location, int Count)[] accepted = groups.Where(group =>
                    (_lastHandledTimestamp is null || group.Timestamp > _lastHandledTimestamp) &&
                    (_inFlightTimestamp is null || group.Timestamp > _inFlightTimestamp) && !_pending.ContainsKey(group.Timestamp)).ToArray();
                acceptedCount = accepted.Length;
                // Duplicates are whatever is neither accepted nor stale: repeats inside the batch,
                // timestamps already pending, and timestamps equal to the last handled or
                // in-flight one. For example, 5 locations over 3 distinct timestamps with 1 stale
                // and 1 already pending give 1 accepted, 1 stale and 3 duplicates.
                duplicateCount = groups.Sum(group => group.Count) - acceptedCount - staleCount;
                // The limit is all or nothing: if the batch would push the pending count over the
                // maximum, nothing from it is added and the caller sees false. The duplicate and
                // stale counts are still reported.
                if (_pending.Count + accepted.Length > maximumLocations) {
                    acceptedCount = 0;
                    startWorker = false;
                    return false;
                }

                if (accepted.Length > 0) {
                    // The target is resolved only once per queue lifetime; later factories are
                    // ignored until the target is released after the queue drains.
                    _target ??= targetFactory?.Invoke() ?? defaultTarget;

                    foreach ((long timestamp, LocationRecord location, _) in accepted) {
                        _pending.Add(timestamp, new(call, location, timestamp, now + acceptedLocationRetention));
                    }

                    if (!_completed) {
                        _expiresAtUtc = now + activeCallRetention;
                    }
                }

                // Only one worker may run per call. The flag is set under the same lock that adds
                // items, so a concurrent enqueue cannot start a second worker.
                startWorker = !_workerRunning && _pending.Count > 0;
                _workerRunning |= startWorker;
                return true;
            }
        }

        public bool TryTake(DateTimeOffset now, out PendingItem item, out PendingItem[] expired, out ILocationDeliveryTarget? expiredTarget) {
            lock (_gate) {
                expired = [];
                expiredTarget = null;
                if (_removed) {
                    item = default;
                    return false;
                }

                List<PendingItem> expiredItems = [];
                // Pending items are kept in timestamp order, so expired items are removed from the
                // front and the rest stay in order. Their timestamps advance the handled mark so
                // late copies of them count as stale.
                while (_pending.Count > 0 && IsPastDeliveryDeadlineCore(_pending.First().Value, now)) {
                    KeyValuePair<long, PendingItem> expiredPair = _pending.First();
                    expiredItems.Add(expiredPair.Value);
                    _ = _pending.Remove(expiredPair.Key);
                    _lastHandledTimestamp = _lastHandledTimestamp is null ? expiredPair.Key : Math.Max(_lastHandledTimestamp.Value, expiredPair.Key);
                }

                expired = expiredItems.ToArray();

                // When nothing deliverable is left, the target is handed out to be disposed
                // outside this lock rather than disposed here.
                if (_pending.Count == 0) {
                    expiredTarget = _target;
                    _target = null;
                    item = default;
                    return false;
                }

                KeyValuePair<long, PendingItem> first = _pending.First();
                // The in-flight timestamp stops an enqueue from accepting an older or equal
                // timestamp while this item is being delivered.
                _inFlightTimestamp = first.Value.Timestamp;
                item = first.Value with {
                    Target = _target!
                };
                return true;
            }
        }

        public void MarkHandled(long timestamp) {
            lock (_gate) {
                _ = _pending.Remove(timestamp);
                _inFlightTimestamp = null;
                _lastHandledTimestamp = _lastHandledTimestamp is null ? timestamp : Math.Max(_lastHandledTimestamp.Value, timestamp);
                // An item with a timestamp at or below the handled mark could only have been added
                // before the mark moved, so it is dropped to keep delivery strictly increasing.
                foreach (long value in _pending.Keys.Where(value => value <= _lastHandledTimestamp).ToArray()) {
                    _ = _pending.Remove(value);
                }

                // Release the delivery target once nothing is pending.
                if (_pending.Count == 0) {
                    DisposeTarget();
                }
            }
        }

        public void MarkCompleted(DateTimeOffset expiresAtUtc, DateTimeOffset deliveryDeadlineUtc) {
            lock (_gate) {
                _completed = true;
                _expiresAtUtc = expiresAtUtc;
                foreach (long timestamp in _pending.Keys.ToArray()) {
                    PendingItem item = _pending[timestamp];
                    // Completion may only push a delivery deadline later, never earlier.
                    if (item.ExpiresAtUtc < deliveryDeadlineUtc) {
                        _pending[timestamp] = item with {
                            ExpiresAtUtc = deliveryDeadlineUtc
                        };
                    }
                }
            }
        }

        /// <summary>
        /// The queue is removable only when no worker is running, nothing is pending, and its
        /// retention time has passed.
        /// </summary>
        public bool IsExpired(DateTimeOffset now) {
            lock (_gate) {
                return !_workerRunning && _pending.Count == 0 && _expiresAtUtc is { } expiresAtUtc && expiresAtUtc <= now;
            }
        }

        public bool IsPastDeliveryDeadline(PendingItem item, DateTimeOffset now) {
            lock (_gate) {
                // The pending copy is preferred because completion may have extended its deadline
                // after the worker took its own copy.
                return IsPastDeliveryDeadlineCore(_pending.TryGetValue(item.Timestamp, out PendingItem pending) ? pending : item, now);
            }
        }

        private bool IsPastDeliveryDeadlineCore(PendingItem item, DateTimeOffset now) =>
            _completed ? item.ExpiresAtUtc <= now : _expiresAtUtc is { } deadline && deadline <= now;

        public bool ReleaseWorkerAndHasPending() {
            lock (_gate) {
                _workerRunning = false;
                // The flag is cleared and then set again under one lock. If an enqueue raced with
                // the worker ending and its items are still pending, a new worker starts instead
                // of those items being stranded.
                if (_removed || _pending.Count == 0) {
                    return false;
                }

                _workerRunning = true;
                return true;
            }
        }

        public void ReleaseWorker() {
            lock (_gate) {
                _workerRunning = false;
            }
        }

        public void Dispose() {
            lock (_gate) {
                DisposeCore();
            }
        }

        /// <summary>
        /// This runs under the queue lock or from MarkRemoved, which is also under it. The flag
        /// makes repeated disposal a no-op.
        /// </summary>
        private void DisposeCore() {
            if (_disposed) {
                return;
            }

            _disposed = true;
            _pending.Clear();
            try {
                DisposeTarget();
            } finally {
                _removal.Dispose();
            }
        }

        private void DisposeTarget() {
            ILocationDeliveryTarget? target = _target;
            _target = null;
            target?.Dispose();
        }
    }

    private readonly record struct PendingItem(LocationCallContext Call, LocationRecord Location, long Timestamp, DateTimeOffset ExpiresAtUtc,
        ILocationDeliveryTarget? Target = null);

    private sealed class DelegateDeliveryTarget(
        Func<LocationCallContext, LocationRecord, CancellationToken, ValueTask<LocationDeliveryOutcome>> deliverAsync) : ILocationDeliveryTarget {
        public ValueTask<LocationDeliveryOutcome> PublishAsync(LocationCallContext call, LocationRecord location,
            CancellationToken cancellationToken) => deliverAsync(call, location, cancellationToken);

        /// <summary>
        /// The delegate target owns nothing, so disposing it does nothing.
        /// </summary>
        public void Dispose() {
        }
    }
}
