using System.Collections.Concurrent;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Models.Location;

namespace ObmeNo.Connectors.Location;

/// <summary>One PRR location waiting for delivery, with the provider context it arrived on.</summary>
internal sealed record PrrLocationQueueItem(
    PrrLocationQueueKey Key,
    LocationRecordRequest Request,
    ILocationProviderDeliveryContext DeliveryContext,
    DateTimeOffset EnqueuedAt);

/// <summary>
/// Delivers PRR locations one call at a time, in arrival order. A retryable failure is tried
/// again after the retry interval; a location expires once its call ended more than the completed
/// retention ago, or when the call never ends within the orphaned retention.
/// </summary>
internal sealed class PrrLocationDeliveryQueue : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly Func<PrrLocationQueueItem, CancellationToken, Task<PrrLocationDeliveryOutcome>> _push;
    private readonly TimeSpan _completedRetention;
    private readonly TimeSpan _orphanedRetention;
    private readonly TimeSpan _retryInterval;
    private readonly object _gate = new();
    private readonly Dictionary<PrrLocationQueueKey, CallQueue> _calls = new();
    private readonly ConcurrentDictionary<Task, byte> _workers = new();
    private readonly CancellationTokenSource _stopping = new();
    private bool _disposed;

    public PrrLocationDeliveryQueue(
        ILogger logger,
        Func<PrrLocationQueueItem, CancellationToken, Task<PrrLocationDeliveryOutcome>> push,
        TimeSpan completedRetention,
        TimeSpan orphanedRetention,
        TimeSpan retryInterval)
    {
        _logger = logger;
        _push = push;
        _completedRetention = completedRetention;
        _orphanedRetention = orphanedRetention;
        _retryInterval = retryInterval;
    }

    /// <summary>
    /// Queues a location for its call. A timestamp already queued for the call is ignored, as is
    /// a location for a call whose completed retention has passed. Returns whether it was queued.
    /// </summary>
    public bool Enqueue(PrrLocationQueueKey key, LocationRecordRequest request, ILocationProviderDeliveryContext deliveryContext)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            if (_disposed) return false;
            if (_calls.TryGetValue(key, out var call) && IsCompletedExpired(call, now))
            {
                _logger.Debug("[SipyPrr] Dropping location for call {CaptureId}; the call ended more than {Retention} ago", key.CaptureId, _completedRetention);
                return false;
            }

            Prune(now);
            if (!_calls.TryGetValue(key, out call))
            {
                call = new CallQueue();
                _calls.Add(key, call);
            }

            if (!call.Seen.Add(request.Timestamp)) return false;
            call.LastActivity = now;
            call.Pending.Enqueue(new PrrLocationQueueItem(key, request, deliveryContext, now));
            if (!call.WorkerRunning)
            {
                call.WorkerRunning = true;
                var worker = Task.Run(() => RunAsync(key, call, _stopping.Token));
                _workers.TryAdd(worker, 0);
                _ = worker.ContinueWith(done => _workers.TryRemove(done, out _), CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            return true;
        }
    }

    /// <summary>Starts the completed retention of a call; a call not seen yet is tracked from now on.</summary>
    public void MarkCompleted(PrrLocationQueueKey key, DateTimeOffset completedAtUtc)
    {
        lock (_gate)
        {
            if (_disposed) return;
            if (!_calls.TryGetValue(key, out var call))
            {
                call = new CallQueue { LastActivity = DateTimeOffset.UtcNow };
                _calls.Add(key, call);
            }

            call.CompletedAt ??= completedAtUtc;
        }
    }

    private async Task RunAsync(PrrLocationQueueKey key, CallQueue call, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            PrrLocationQueueItem item;
            lock (_gate)
            {
                if (call.Pending.Count == 0)
                {
                    call.WorkerRunning = false;
                    return;
                }

                item = call.Pending.Peek();
                if (IsExpired(call, item, DateTimeOffset.UtcNow))
                {
                    call.Pending.Dequeue();
                    _logger.Warning("[SipyPrr] PRR location for call {CaptureId} expired before delivery", key.CaptureId);
                    continue;
                }
            }

            PrrLocationDeliveryOutcome outcome;
            try
            {
                outcome = await _push(item, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[SipyPrr] PRR location delivery failed for call {CaptureId}", key.CaptureId);
                outcome = PrrLocationDeliveryOutcome.RetryableFailure;
            }

            if (outcome == PrrLocationDeliveryOutcome.RetryableFailure)
            {
                try
                {
                    await Task.Delay(_retryInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                continue;
            }

            if (outcome == PrrLocationDeliveryOutcome.PermanentFailure)
            {
                _logger.Warning("[SipyPrr] PRR location for call {CaptureId} was refused permanently", key.CaptureId);
            }

            lock (_gate)
            {
                call.Pending.Dequeue();
                call.LastActivity = DateTimeOffset.UtcNow;
            }
        }
    }

    private bool IsCompletedExpired(CallQueue call, DateTimeOffset now) =>
        call.CompletedAt is { } completedAt && now - completedAt > _completedRetention;

    private bool IsExpired(CallQueue call, PrrLocationQueueItem item, DateTimeOffset now) =>
        IsCompletedExpired(call, now) || (call.CompletedAt is null && now - item.EnqueuedAt > _orphanedRetention);

    /// <summary>Forgets idle calls once the orphaned retention has passed since they ended or last changed; runs under the gate.</summary>
    private void Prune(DateTimeOffset now)
    {
        foreach (var (key, call) in _calls.ToArray())
        {
            if (!call.WorkerRunning
                && call.Pending.Count == 0
                && now - (call.CompletedAt ?? call.LastActivity) > _orphanedRetention)
            {
                _calls.Remove(key);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }

        _stopping.Cancel();
        await Task.WhenAll(_workers.Keys.ToArray()).ConfigureAwait(false);
        lock (_gate)
        {
            _calls.Clear();
        }
        _stopping.Dispose();
    }

    private sealed class CallQueue
    {
        public Queue<PrrLocationQueueItem> Pending { get; } = new();
        public HashSet<DateTimeOffset> Seen { get; } = new();
        public DateTimeOffset? CompletedAt { get; set; }
        public DateTimeOffset LastActivity { get; set; }
        public bool WorkerRunning { get; set; }
    }
}
