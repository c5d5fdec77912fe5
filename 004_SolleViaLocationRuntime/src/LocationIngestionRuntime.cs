/*
 * Accepts phone-record (PRR) and API location submissions, ties each one to a registered call
 * through the correlation store, and passes accepted locations to a delivery queue that publishes
 * them through the sink. Every public mutating entry point takes one gate lock, so correlation and
 * queue state change together. Counters use Interlocked so GetStatus can read them without the
 * lock. A PRR that arrives before its call is held by the store. Registering the call, or the
 * one-minute cleanup pass, enqueues it later and acknowledges it only once the queue accepts it.
 * Disposal stops the timer before draining the queue.
 */
using System.Threading;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Runtime;

/// <summary>Ingests route-scoped API or Axon PRR locations, correlates them to a call, and publishes them durably.</summary>
public sealed class LocationIngestionRuntime : IAsyncDisposable
{
    /// <summary>
    /// Holds registered calls and PRRs awaiting their call; it is mutated only while _ingestionGate
    /// is held.
    /// </summary>
    private readonly PrrCallCorrelationStore _correlations;
    private readonly LocationDeliveryQueue _deliveries;
    private readonly ITimer _cleanupTimer;
    /// <summary>
    /// Serializes registration, submission, completion, route removal and cleanup, so correlation
    /// and delivery state are never updated halfway by two callers.
    /// </summary>
    private readonly object _ingestionGate = new();
    /// <summary>
    /// Health counters are updated with Interlocked because the publish callback and the
    /// DeliveryFailed handler also write them, outside the gate.
    /// </summary>
    private long _received;
    private long _correlated;
    private long _published;
    private long _deduplicated;
    private long _stale;
    private long _rejected;
    private long _expired;
    private long _failed;

    /// <summary>Creates correlation and delivery bounds that can safely hold every pending call's buffered locations.</summary>
    public LocationIngestionRuntime(
        ILocationRecordSink sink,
        PrrCallCorrelationOptions? correlationOptions = null,
        LocationDeliveryQueueOptions? deliveryOptions = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var correlation = correlationOptions ?? new PrrCallCorrelationOptions();
        var delivery = deliveryOptions ?? new LocationDeliveryQueueOptions();
        correlation.Validate();
        delivery.Validate();
        // Buffered PRR locations for one call are enqueued later as one batch, so the pending
        // limit must fit the delivery limit; for example, a pending limit of 200 with a delivery
        // limit of 100 throws here.
        if (correlation.MaximumPendingLocationsPerCall > delivery.MaximumLocationsPerCall)
            throw new ArgumentException(
                "MaximumPendingLocationsPerCall cannot exceed delivery MaximumLocationsPerCall.",
                nameof(correlationOptions));

        _correlations = new PrrCallCorrelationStore(correlation, timeProvider);
        // Only a Published outcome is counted; every outcome is returned to the queue unchanged.
        _deliveries = new LocationDeliveryQueue(async (call, location, cancellationToken) =>
        {
            var outcome = await sink.PublishAsync(call, location, cancellationToken)
                .ConfigureAwait(false);
            if (outcome == LocationDeliveryOutcome.Published)
                Interlocked.Increment(ref _published);
            return outcome;
        }, delivery, timeProvider);
        _deliveries.DeliveryFailed += _ => Interlocked.Increment(ref _failed);
        var timeSource = timeProvider ?? TimeProvider.System;
        // The callback receives the runtime as its state and goes through CleanupExpired, so timer
        // passes take the same gate as callers. The first pass runs after one minute, then once
        // per minute.
        _cleanupTimer = timeSource.CreateTimer(
            static state => ((LocationIngestionRuntime)state!).CleanupExpired(),
            this,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(1));
    }

    /// <summary>Registers a cross-platform IPA call so route-scoped PRRs can be correlated.</summary>
    public LocationIngestionResult RegisterCall(LocationCallContext call)
    {
        lock (_ingestionGate)
            return RegisterCallCore(call);
    }

    private LocationIngestionResult RegisterCallCore(LocationCallContext call)
    {
        // Registration may hand back a PRR that arrived before this call; its Record is then
        // non-null.
        var correlation = _correlations.RegisterCall(call);
        if (correlation.Disposition == PrrCorrelationDisposition.CapacityExceeded)
        {
            Interlocked.Increment(ref _rejected);
            return new LocationIngestionResult(LocationIngestionDisposition.CapacityExceeded);
        }

        if (correlation.Record is null)
            return new LocationIngestionResult(
                LocationIngestionDisposition.Accepted,
                CallRegistered: true);

        // A PRR is acknowledged unless the queue rejected it for capacity. A rejected record stays
        // pending, and the cleanup pass retries it. An empty record is acknowledged too, because
        // it yields NoUsableLocations.
        var enqueueResult = EnqueuePrr(correlation.Call, correlation.Record);
        if (enqueueResult.Disposition != LocationIngestionDisposition.CapacityExceeded)
            _correlations.AcknowledgePending(correlation.Call, correlation.Record);
        // The call is reported as registered even when enqueueing its early PRR failed.
        return enqueueResult with { CallRegistered = true };
    }

    /// <summary>Marks a call completed and drains its accepted location work before retention expiry.</summary>
    public bool CompleteCall(LocationCallContext call, DateTimeOffset completedAtUtc)
    {
        lock (_ingestionGate)
        {
            // The completion time is stamped on a copy of the call, so the store and the queue
            // receive the same completed context.
            var completedCall = call with { CompletedAtUtc = completedAtUtc };
            var completed = _correlations.CompleteCall(completedCall, completedAtUtc);
            // The queue is told to drain only when the store actually completed the call.
            if (completed)
                _deliveries.MarkCompleted(completedCall, completedAtUtc);
            return completed;
        }
    }

    /// <summary>Submits an Axon phone-record PRR and routes its locations by observation timestamp when correlated.</summary>
    public LocationIngestionResult SubmitPrr(LocationRoute route, AxonPrrRecord record)
    {
        lock (_ingestionGate)
            return SubmitPrrCore(route, record);
    }

    private LocationIngestionResult SubmitPrrCore(LocationRoute route, AxonPrrRecord record)
    {
        // Every PRR counts as received, including ones later rejected or left pending.
        Interlocked.Increment(ref _received);
        var correlation = _correlations.Submit(route, record);
        // A pending result reports the record's location count even though nothing is queued yet.
        // Any disposition other than Pending, Correlated and RouteMismatch is reported as capacity
        // exceeded.
        return correlation.Disposition switch
        {
            PrrCorrelationDisposition.Pending => new LocationIngestionResult(
                LocationIngestionDisposition.PendingCall,
                LocationCount: record.Locations.Count),
            PrrCorrelationDisposition.Correlated =>
                EnqueuePrr(correlation.Call!, record),
            PrrCorrelationDisposition.RouteMismatch =>
                Reject(LocationIngestionDisposition.RouteMismatch),
            _ => Reject(LocationIngestionDisposition.CapacityExceeded)
        };
    }

    /// <summary>Submits and immediately publishes a route-scoped location using its owning call's retention and ordering.</summary>
    public LocationIngestionResult SubmitApi(
        LocationRoute route,
        string correlationId,
        SolleVia.Location.Core.Models.LocationRecord location)
    {
        lock (_ingestionGate)
            return SubmitApiCore(route, correlationId, location);
    }

    private LocationIngestionResult SubmitApiCore(
        LocationRoute route,
        string correlationId,
        SolleVia.Location.Core.Models.LocationRecord location)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);
        ArgumentNullException.ThrowIfNull(location);
        Interlocked.Increment(ref _received);
        // An unknown route and correlation id pair is rejected before the location itself is
        // checked.
        if (!_correlations.TryResolve(route, correlationId, out var call))
        {
            Interlocked.Increment(ref _rejected);
            return new LocationIngestionResult(LocationIngestionDisposition.UnknownCall);
        }
        // A location without a source timestamp is counted as rejected and reported as
        // NoUsableLocations.
        if (location.SourceTimestamp is null)
        {
            Interlocked.Increment(ref _rejected);
            return new LocationIngestionResult(LocationIngestionDisposition.NoUsableLocations);
        }

        Interlocked.Increment(ref _correlated);
        // The single location is enqueued as a one-element batch. Results map as follows: queued >
        // 0 gives Accepted, otherwise any stale drop gives Stale, otherwise Duplicate. For
        // example, queued 0 with deduplicated 1 gives Duplicate.
        if (!_deliveries.TryEnqueue(
                call,
                [location],
                out var queued,
                out var deduplicated,
                out var droppedStale))
        {
            return Reject(LocationIngestionDisposition.CapacityExceeded);
        }

        Interlocked.Add(ref _deduplicated, deduplicated);
        Interlocked.Add(ref _stale, droppedStale);
        return new LocationIngestionResult(
            queued > 0
                ? LocationIngestionDisposition.Accepted
                : droppedStale > 0
                    ? LocationIngestionDisposition.Stale
                    : LocationIngestionDisposition.Duplicate,
            queued);
    }

    /// <summary>Removes a disabled route's call state and queues, including work already in progress.</summary>
    public async ValueTask RemoveRouteAsync(LocationRoute route, CancellationToken cancellationToken = default)
    {
        // Queue removal starts inside the lock, together with store removal, but is awaited
        // outside it, because a lock cannot span an await.
        ValueTask deliveryRemoval;
        lock (_ingestionGate)
        {
            _correlations.RemoveRoute(route);
            deliveryRemoval = _deliveries.RemoveRouteAsync(route, cancellationToken);
        }

        await deliveryRemoval.ConfigureAwait(false);
    }

    /// <summary>Evicts expired pending PRRs and completed/idle call state that has lost all references.</summary>
    public void CleanupExpired()
    {
        lock (_ingestionGate)
            CleanupExpiredCore();
    }

    private void CleanupExpiredCore()
    {
        // Expirations from the store and from the queue are summed into one counter.
        var expired = _correlations.CleanupExpired() + _deliveries.CleanupExpired();
        if (expired > 0)
            Interlocked.Add(ref _expired, expired);

        // Retries correlated PRRs still pending, such as those a capacity rejection left behind. A
        // record that fails again stays pending for the next pass, without touching the rejected
        // counter.
        foreach (var (call, record) in _correlations.GetCorrelatedPending())
        {
            if (record.Locations.Count == 0)
            {
                _correlations.AcknowledgePending(call, record);
                continue;
            }

            // The PRR's Ani fills in only when the call has none, matching EnqueuePrr.
            var deliveryCall = call with { Ani = call.Ani ?? record.Ani };
            if (!_deliveries.TryEnqueue(
                    deliveryCall,
                    record.Locations,
                    out _,
                    out var deduplicated,
                    out var droppedStale))
            {
                continue;
            }

            Interlocked.Add(ref _deduplicated, deduplicated);
            Interlocked.Add(ref _stale, droppedStale);
            _correlations.AcknowledgePending(call, record);
        }
    }

    /// <summary>Returns counters suitable for exposing through health endpoints.</summary>
    public LocationIngestionStatus GetStatus() => new(
        Interlocked.Read(ref _received),
        Interlocked.Read(ref _correlated),
        Interlocked.Read(ref _published),
        Interlocked.Read(ref _deduplicated),
        Interlocked.Read(ref _rejected),
        Interlocked.Read(ref _expired),
        Interlocked.Read(ref _failed),
        _correlations.PendingCount,
        _correlations.CallCount,
        _deliveries.CallCount,
        Interlocked.Read(ref _stale));

    private LocationIngestionResult EnqueuePrr(LocationCallContext call, AxonPrrRecord record)
    {
        // An empty record returns early and touches no counter, so it is neither correlated nor
        // rejected.
        if (record.Locations.Count == 0)
            return new LocationIngestionResult(LocationIngestionDisposition.NoUsableLocations);
        var enrichedCall = call with { Ani = call.Ani ?? record.Ani };
        // The correlated counter is incremented before enqueueing, so a capacity rejection counts
        // as both correlated and rejected.
        Interlocked.Increment(ref _correlated);
        if (!_deliveries.TryEnqueue(
                enrichedCall,
                record.Locations,
                out var queued,
                out var deduplicated,
                out var droppedStale))
        {
            return Reject(LocationIngestionDisposition.CapacityExceeded);
        }

        Interlocked.Add(ref _deduplicated, deduplicated);
        Interlocked.Add(ref _stale, droppedStale);
        return new LocationIngestionResult(
            queued > 0
                ? LocationIngestionDisposition.Accepted
                : droppedStale > 0
                    ? LocationIngestionDisposition.Stale
                    : LocationIngestionDisposition.Duplicate,
            queued);
    }

    /// <summary>
    /// A shared helper so that every rejected result also increments the rejected counter.
    /// </summary>
    private LocationIngestionResult Reject(LocationIngestionDisposition disposition)
    {
        Interlocked.Increment(ref _rejected);
        return new LocationIngestionResult(disposition);
    }

    /// <summary>Stops cleanup and completes the queue, waiting for buffered deliveries.</summary>
    public async ValueTask DisposeAsync()
    {
        // The timer is disposed first, so no cleanup pass can enqueue work while the queue is
        // draining.
        await _cleanupTimer.DisposeAsync().ConfigureAwait(false);
        await _deliveries.DisposeAsync().ConfigureAwait(false);
    }
}
