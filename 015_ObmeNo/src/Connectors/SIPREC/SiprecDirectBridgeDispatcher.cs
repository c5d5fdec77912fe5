/*
 * Accepts SIPREC ingress messages from any number of threads into one bounded channel, and a
 * single background worker sends them one at a time to the ingress router. Media frames never
 * block: each needs a slot from a semaphore sized below the channel capacity, which keeps channel
 * room for lifecycle events. When no slot is free, the frame is dropped, counted, and reported in
 * a rate-limited warning. A lifecycle event is either written once without waiting, or the caller
 * blocks until the worker reports whether the publish succeeded. Dispose completes the writer and
 * waits for the queue to drain, then cancels and waits again. Items still queued are failed and
 * their slots returned.
 */
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using Serilog;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading.Channels;

namespace ObmeNo.Connectors.SIPREC;

internal sealed class SiprecDirectBridgeDispatcher : IDisposable
{
    internal const int DefaultCapacity = 100_000;
    /// <summary>
    /// Queue depth is sampled once per 8192 enqueues, so the per-item cost is one increment and one
    /// mask test.
    /// </summary>
    private const long QueueDepthSampleMask = 8191;
    private static readonly TimeSpan DropLogInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SlowLogInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Timing is taken in a finally block, so failed and cancelled publishes can also count as
    /// slow.
    /// </summary>
    private static readonly TimeSpan SlowPublishThreshold = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DefaultDisposeDrainTimeout = TimeSpan.FromSeconds(5);

    private readonly ISipRecIngressRouter _bridge;
    private readonly ILogger _logger;
    private readonly SiprecDirectBridgeMetricsContext _metricsContext;
    private readonly Channel<DispatchItem> _queue;
    private readonly SemaphoreSlim _mediaSlots;
    private readonly TimeSpan _disposeDrainTimeout;
    private readonly CancellationTokenSource _cts = new();
    private readonly CancellationToken _cancellationToken;
    private readonly Task _worker;
    private long _enqueued;
    private long _droppedMediaFrames;
    private long _publishFailures;
    private long _slowPublishes;
    /// <summary>
    /// These hold Environment.TickCount64 deadlines. They start at zero, so the first drop and the
    /// first slow publish are always logged.
    /// </summary>
    private long _nextDropLogAllowedTicks;
    private long _nextSlowLogAllowedTicks;
    /// <summary>
    /// Set from 0 to 1 only by Dispose. Producers read it to refuse new work.
    /// </summary>
    private int _disposed;

    internal SiprecDirectBridgeDispatcher(
        ISipRecIngressRouter bridge,
        ILogger logger,
        SiprecDirectBridgeMetricsContext metricsContext = default,
        int capacity = DefaultCapacity,
        TimeSpan? disposeDrainTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(logger);
        // The minimum of 2 leaves at least one media slot and one reserved lifecycle slot: with
        // capacity 2, the reserve is 1 and the media capacity is 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        // A lifted comparison with null is false, so a null timeout passes here and takes the
        // default below.
        if (disposeDrainTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(disposeDrainTimeout));

        _bridge = bridge;
        _logger = logger.ForContext<SiprecDirectBridgeDispatcher>();
        _metricsContext = metricsContext == default ? SiprecDirectBridgeMetricsContext.Unknown : metricsContext;
        _disposeDrainTimeout = disposeDrainTimeout ?? DefaultDisposeDrainTimeout;
        // The reserve is a tenth of the capacity, clamped to 1..10,000. For example, 100,000 gives
        // 10,000 reserved and 90,000 media slots, 50 gives 5 and 45, and 200,000 gives 10,000 and
        // 190,000.
        var mediaReserve = Math.Max(1, Math.Min(10_000, capacity / 10));
        var mediaCapacity = Math.Max(1, capacity - mediaReserve);
        _mediaSlots = new SemaphoreSlim(mediaCapacity, mediaCapacity);
        // With Wait mode, TryWrite returns false when the channel is full, while WriteAsync waits
        // for room. SingleReader matches the one worker task.
        _queue = Channel.CreateBounded<DispatchItem>(new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        // The token is captured before the worker starts, because DispatchAsync and producers read
        // it without touching _cts again.
        _cancellationToken = _cts.Token;
        _worker = Task.Run(DispatchAsync);
    }

    internal int QueueDepth => _queue.Reader.Count;

    internal long DroppedMediaFrames => Interlocked.Read(ref _droppedMediaFrames);

    internal long PublishFailures => Interlocked.Read(ref _publishFailures);

    internal long SlowPublishes => Interlocked.Read(ref _slowPublishes);

    internal bool IsStopped => _worker.IsCompleted;

    internal bool TryPublishMedia(SipRecMediaFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        bool acquired;
        try
        {
            // Wait(0) never blocks. It throws ObjectDisposedException once Dispose has released
            // the semaphore after a clean drain.
            acquired = _mediaSlots.Wait(0);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        if (!acquired)
        {
            RecordDroppedMedia("media_capacity");
            return false;
        }

        var item = new DispatchItem(frame, null, IsMedia: true);
        // TryWrite can still fail while holding a slot, either when lifecycle events fill the
        // reserved space or when the writer has been completed.
        if (_queue.Writer.TryWrite(item))
        {
            RecordEnqueued();
            return true;
        }

        // The frame never entered the queue, so its slot is returned. After disposal, the refusal
        // is not counted as a drop.
        ReleaseMediaSlot();
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        RecordDroppedMedia("queue_full");
        return false;
    }

    /// <summary>
    /// Lets callers record drops they detect themselves under the same counter, metric, and log
    /// throttle.
    /// </summary>
    internal void RecordMediaDrop(string reason) =>
        RecordDroppedMedia(reason);

    internal bool PublishLifecycle(SipRecCallEvent message, bool waitForDelivery = true)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        // Asynchronous continuations keep the worker's TrySetResult from running a waiter's
        // continuation inline on the worker thread.
        var completion = waitForDelivery
            ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;
        var item = new DispatchItem(message, completion, IsMedia: false);
        try
        {
            if (!waitForDelivery)
            {
                // Fire-and-forget path: a full or completed channel fails at once, and the failure
                // is counted as a publish failure.
                if (_queue.Writer.TryWrite(item))
                {
                    RecordEnqueued();
                    return true;
                }

                RecordLifecycleEnqueueFailure(
                    message,
                    Volatile.Read(ref _disposed) != 0 ? "dispatcher_stopped" : "queue_full");
                return false;
            }

            // Blocks the calling thread until there is room. It is interrupted only by Dispose's
            // cancellation, or it throws ChannelClosedException when the writer was completed
            // after the disposed check.
            _queue.Writer.WriteAsync(item, _cancellationToken).AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
            RecordEnqueued();
            // The caller then blocks until the worker sets the completion. It is true when
            // PublishAsync returned, whatever the routing result, and false when it threw, was
            // cancelled, or the item was discarded at shutdown.
            return completion?.Task.ConfigureAwait(false).GetAwaiter().GetResult() ?? true;
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException)
        {
            _logger.Warning(
                ex,
                "SIPREC direct bridge dispatcher stopped before publishing {MessageKind} for CallId {CallId}",
                message.Kind,
                GetCallId(message));
            return false;
        }
    }

    private void RecordLifecycleEnqueueFailure(SipRecCallEvent message, string reason)
    {
        Interlocked.Increment(ref _publishFailures);
        SiprecDirectBridgeMetrics.RecordPublishFailure(_metricsContext, message.Kind);
        _logger.Warning(
            "SIPREC direct bridge dispatcher could not enqueue {MessageKind} for CallId {CallId}; reason {FailureReason}, queue depth {QueueDepth}",
            message.Kind,
            GetCallId(message),
            reason,
            QueueDepth);
    }

    private void RecordEnqueued()
    {
        var enqueued = Interlocked.Increment(ref _enqueued);
        // Subtraction binds tighter than &, so depth is recorded on enqueue counts 1, 8193, 16385,
        // and so on.
        if ((enqueued - 1 & QueueDepthSampleMask) == 0)
            SiprecDirectBridgeMetrics.RecordQueueDepth(_metricsContext, QueueDepth);
    }

    private void RecordDroppedMedia(string reason)
    {
        // The counter and the metric are updated on every drop. Only the log line below is
        // throttled.
        var dropped = Interlocked.Increment(ref _droppedMediaFrames);
        SiprecDirectBridgeMetrics.RecordMediaDropped(_metricsContext, reason);
        var now = Environment.TickCount64;
        var allowed = Interlocked.Read(ref _nextDropLogAllowedTicks);
        if (now < allowed)
            return;

        var nextAllowed = now + (long)DropLogInterval.TotalMilliseconds;
        // When several threads pass the deadline together, only the one that wins the
        // compare-exchange logs. The others return.
        if (Interlocked.CompareExchange(ref _nextDropLogAllowedTicks, nextAllowed, allowed) != allowed)
            return;

        _logger.Warning(
            "SIPREC direct bridge dispatcher dropped media; reason {DropReason}, {DroppedCount} total frame(s) dropped, queue depth {QueueDepth}",
            reason,
            dropped,
            QueueDepth);
    }

    private async Task DispatchAsync()
    {
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(_cancellationToken).ConfigureAwait(false))
            {
                // The slot is freed on dequeue, not after publishing, so media slots bound queued
                // frames and not the one being published.
                if (item.IsMedia)
                    ReleaseMediaSlot();

                var started = Stopwatch.GetTimestamp();
                try
                {
                    // The result is examined only for SipRecCallOpened messages. The first
                    // matching case wins: cache capacity exceeded, then route created, then
                    // correlation already owned.
                    var result = await _bridge.PublishAsync(item.Message, _cancellationToken).ConfigureAwait(false);
                    item.Completion?.TrySetResult(true);
                    SiprecDirectBridgeMetrics.RecordPublished(_metricsContext, item.Message.Kind);
                    if (item.Message is SipRecCallOpened opened && result.RouteCapacityExceeded)
                    {
                        _logger.Warning(
                            "Direct SIPREC call {CallId} was not routed because the active call-route cache reached capacity",
                            opened.Call.CallId);
                    }
                    else if (item.Message is SipRecCallOpened createdRoute && result.RouteCreated)
                    {
                        SiprecDirectBridgeMetrics.RecordRoutingDecision(
                            _metricsContext,
                            result.TargetSubscriberCount);
                        if (result.TargetSubscriberCount == 0)
                        {
                            _logger.Debug(
                                "Direct SIPREC call {CallId} has no matching SIPY subscribers; lifecycle and RTP will not be routed",
                                createdRoute.Call.CallId);
                        }
                        else
                        {
                            _logger.Verbose(
                                "Direct SIPREC call {CallId} routed to {SubscriberCount} SIPY subscriber(s): {@SubscriberIds}",
                                createdRoute.Call.CallId,
                                result.TargetSubscriberCount,
                                result.TargetSubscriberIds);
                        }
                    }
                    else if (item.Message is SipRecCallOpened colliding
                        && result.RejectionReason == SipRecIngressPublishRejectionReason.CorrelationAlreadyOwned)
                    {
                        _logger.Error(
                            "Direct SIPREC call {CallId} was rejected because X-Call-ID {XCallId} for TenantId {TenantId} is owned by another live SIP call",
                            colliding.Call.CallId,
                            colliding.Call.XCallId,
                            colliding.Call.TenantRouting.TenantId);
                    }
                }
                catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
                {
                    item.Completion?.TrySetResult(false);
                    break;
                }
                catch (Exception ex)
                {
                    // A publish failure is counted, logged, and reported to any waiter. The worker
                    // then moves on to the next item.
                    Interlocked.Increment(ref _publishFailures);
                    item.Completion?.TrySetResult(false);
                    SiprecDirectBridgeMetrics.RecordPublishFailure(_metricsContext, item.Message.Kind);
                    _logger.Warning(
                        ex,
                        "SIPREC direct bridge dispatcher failed to publish {MessageKind} for CallId {CallId}",
                        item.Message.Kind,
                        GetCallId(item.Message));
                }
                finally
                {
                    // Runs even on the break above, so an interrupted publish is still timed.
                    var elapsed = Stopwatch.GetElapsedTime(started);
                    SiprecDirectBridgeMetrics.RecordPublishDuration(_metricsContext, item.Message.Kind, elapsed);
                    if (elapsed >= SlowPublishThreshold)
                    {
                        Interlocked.Increment(ref _slowPublishes);
                        LogSlowPublish(item.Message, elapsed);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Reached after a normal drain or a cancellation. Each leftover item returns its media
            // slot and fails its waiter, and media frames are counted as dropped.
            while (_queue.Reader.TryRead(out var item))
            {
                if (item.IsMedia)
                    ReleaseMediaSlot();
                item.Completion?.TrySetResult(false);
                if (item.Message.Kind == SipRecIngressMessageKind.MediaFrame)
                    RecordDroppedMedia("dispatcher_stopped");
            }
        }
    }

    private void LogSlowPublish(SipRecIngressMessage message, TimeSpan elapsed)
    {
        var now = Environment.TickCount64;
        // Uses the same deadline and compare-exchange throttle as RecordDroppedMedia, so at most
        // one slow-publish warning is written per interval.
        var allowed = Interlocked.Read(ref _nextSlowLogAllowedTicks);
        if (now < allowed)
            return;

        var nextAllowed = now + (long)SlowLogInterval.TotalMilliseconds;
        if (Interlocked.CompareExchange(ref _nextSlowLogAllowedTicks, nextAllowed, allowed) != allowed)
            return;

        _logger.Warning(
            "SIPREC direct bridge publish of {MessageKind} for CallId {CallId} took {ElapsedMs:F0} ms; a subscriber may be applying backpressure",
            message.Kind,
            GetCallId(message),
            elapsed.TotalMilliseconds);
    }

    private void ReleaseMediaSlot()
    {
        try
        {
            // Only disposal after a completed drain is tolerated. Any other
            // ObjectDisposedException propagates.
            _mediaSlots.Release();
        }
        catch (ObjectDisposedException) when (Volatile.Read(ref _disposed) != 0)
        {
        }
    }

    private static string GetCallId(SipRecIngressMessage message) =>
        message switch
        {
            SipRecCallEvent evt => evt.Call.CallId,
            SipRecMediaFrame frame => frame.CallId,
            _ => "unknown"
        };

    public void Dispose()
    {
        // Only the first call proceeds. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Completing the writer lets the worker finish the queued items and leave ReadAllAsync
        // normally, and it makes later writes fail.
        _queue.Writer.TryComplete();
        var drained = false;
        try
        {
            // Task.Wait rethrows a faulted or cancelled worker as an AggregateException, handled
            // below.
            drained = _worker.Wait(_disposeDrainTimeout);
            if (!drained)
            {
                _logger.Warning(
                    "SIPREC direct bridge dispatcher did not drain within {TimeoutSeconds}s; canceling {QueueDepth} queued item(s)",
                    _disposeDrainTimeout.TotalSeconds,
                    QueueDepth);
                // Cancellation interrupts ReadAllAsync and a PublishAsync that honours the token.
                // The worker's finally then fails the leftover items.
                _cts.Cancel();
                drained = _worker.Wait(_disposeDrainTimeout);
                if (!drained)
                    _logger.Error("SIPREC direct bridge dispatcher worker did not stop after cancellation");
            }
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(inner => inner is OperationCanceledException))
        {
            drained = true;
        }
        catch (AggregateException ex)
        {
            _logger.Error(ex, "SIPREC direct bridge dispatcher worker faulted while stopping");
            drained = true;
        }
        finally
        {
            // The semaphore is disposed only when the worker has stopped. A worker that may still
            // be running releases slots and would otherwise hit a disposed semaphore.
            if (drained)
                _mediaSlots.Dispose();

            _cts.Dispose();
        }
    }

    /// <summary>
    /// IsMedia marks items that hold a media slot. Completion is null for media and for lifecycle
    /// events sent without waiting.
    /// </summary>
    private sealed record DispatchItem(
        SipRecIngressMessage Message,
        TaskCompletionSource<bool>? Completion,
        bool IsMedia);
}
