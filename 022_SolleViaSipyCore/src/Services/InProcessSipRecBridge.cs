/*
 * Routes SIPREC call records and media frames to in-process subscribers, each reading from its own
 * bounded channel. A call-opened message fixes the call's route to the subscribers whose tenant
 * filter matches at that moment, and later events and frames for that call reach only those
 * subscribers. One lock, _publishGate, serialises routing, enqueueing and route changes, so every
 * subscriber sees records in publish order. A full media lane drops the frame and reports it,
 * while a full queue for any other record ends that subscriber's channel with
 * SipRecBridgeSubscriberOverloadedException. Routes with no targets become tombstones, and the
 * oldest tombstone is evicted when the route table is at capacity.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// The subscriber was invalidated by an explicit, structured SIPREC bridge overload outcome.
/// </summary>
/// <param name="Overload">The structured overload outcome that invalidated the subscriber.</param>
public sealed class SipRecBridgeSubscriberOverloadedException(SipRecBridgeSubscriberOverload Overload)
    : InvalidOperationException($"SIPREC bridge subscriber {Overload.SubscriberId} was invalidated by {Overload.Reason}.")
{
    /// <summary>Gets the structured overload outcome that invalidated the subscriber.</summary>
    public SipRecBridgeSubscriberOverload Overload { get; } = Overload;
}

/// <summary>
/// Routes normalized SIPREC lifecycle and media-frame records to in-process subscribers.
/// </summary>
/// <remarks>
/// This is an ordered single-host upper-layer composition, not a scalable fan-out infrastructure.
/// Calls must be independent and routes must remain stable for a call lifetime. Media never receives
/// leg, stream, packet sequence, method, URI, header-name, or RTP fanout dimensions.
/// </remarks>
public sealed class InProcessSipRecBridge : IInProcessSipRecBridge, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on entries in _callRoutes, counting tombstoned routes as well as routes that
    /// still have targets.
    /// </summary>
    private readonly int _callRouteCapacity;
    /// <summary>
    /// Raised with Interlocked.Increment, so the first subscriber gets id 1 and each later one gets
    /// the next number.
    /// </summary>
    private long _nextSubscriberId;
    /// <summary>
    /// 0 while live and 1 once disposed; it is read with Volatile.Read and set only by the
    /// Interlocked.Exchange in DisposeAsync.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Initializes an in-process bridge with the default global per-call route capacity.
    /// </summary>
    public InProcessSipRecBridge()
        : this(100_000)
    {
    }

    /// <summary>
    /// Initializes an in-process bridge with an evidence-derived global per-call route capacity.
    /// </summary>
    /// <param name="callRouteCapacity">The maximum number of simultaneously routed calls retained by the bridge.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="callRouteCapacity"/> is less than one.</exception>
    public InProcessSipRecBridge(int callRouteCapacity)
    {
        // A capacity of 0 would allow no route at all, so the smallest accepted value is 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(callRouteCapacity, 1, nameof(callRouteCapacity));
        _callRouteCapacity = callRouteCapacity;
    }

    /// <summary>
    /// Concurrent so Subscribe can register without taking _publishGate; all removals happen under
    /// that lock.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Subscriber> _subscribers = new();
    /// <summary>
    /// Maps a call id to its route, compared ordinally; it is read and written only while
    /// _publishGate is held.
    /// </summary>
    private readonly Dictionary<string, CallRoute> _callRoutes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds call ids of routes with no targets, oldest first, so eviction can find the oldest
    /// tombstone in constant time.
    /// </summary>
    private readonly LinkedList<string> _tombstoneOrder = new();
    private readonly object _publishGate = new();

    /// <inheritdoc />
    public SipRecBridgeSubscription Subscribe(SipRecBridgeSubscriptionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        if (string.IsNullOrWhiteSpace(options.SubscriberId))
        {
            throw new ArgumentException("Subscriber identity must be provided.", nameof(options.SubscriberId));
        }

        ArgumentNullException.ThrowIfNull(options.TenantRoutingFilter);

        if (options.Capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Capacity), "Subscriber capacity must be greater than zero.");
        }

        // The bridge writes only with TryWrite, so a full channel rejects the write at once and
        // the Wait mode never blocks a publisher.
        var channel = Channel.CreateBounded<SipRecBridgeMessage>(
            new BoundedChannelOptions(options.Capacity)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
            });

        var subscriber = new Subscriber(channel, options);
        var id = Interlocked.Increment(ref _nextSubscriberId);

        if (!_subscribers.TryAdd(id, subscriber))
        {
            channel.Writer.TryComplete();
            throw new InvalidOperationException("Unable to register SIPREC bridge subscriber.");
        }

        // Closes the TOCTTOU seam between the disposed check above and registration: if the bridge
        // disposed while TryAdd ran, tear this subscriber back down with a terminal failure instead
        // of returning a subscription that the (already-completed) dispose path would never reach.
        if (Volatile.Read(ref _disposed) != 0)
        {
            RemoveSubscriber(id);
            throw new ObjectDisposedException(nameof(InProcessSipRecBridge));
        }

        // The subscription gets the reader, an unsubscribe action, a per-call release action bound
        // to this subscriber's id, and a read callback that keeps the subscriber's queue counters
        // in step.
        return new SipRecBridgeSubscription(
            channel.Reader,
            () => RemoveSubscriber(id),
            callId => ReleaseCallRoute(id, callId),
            subscriber.OnMessageRead);
    }

    /// <inheritdoc />
    public ValueTask<SipRecBridgePublishResult> PublishAsync(
        SipRecBridgeMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Overloads are collected here so their callbacks can run after the lock is released.
        List<(Subscriber Subscriber, SipRecBridgeSubscriberOverload Overload)>? overloaded = null;
        var routeCreated = false;
        var routeCapacityExceeded = false;
        var deliveredTo = 0;
        IReadOnlyList<string> routedSubscriberIds = [];
        // Holding the lock across routing, every write and route removal keeps each message atomic
        // with respect to other publishes, releases and disposal.
        lock (_publishGate)
        {
            // Checked again under the lock because DisposeAsync may have completed between the
            // first check and lock entry.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

            var targets = ResolveTargets(message, out routeCreated, out routeCapacityExceeded);
            // For messages other than a newly created open, this stays the resolved target count,
            // which also counts targets whose write was rejected.
            deliveredTo = targets.Length;

            foreach (var (subscriberId, subscriber) in targets)
            {
                var overload = subscriber.TryPublish(message);
                if (overload is null)
                {
                    continue;
                }

                overloaded ??= [];
                overloaded.Add((subscriber, overload));
                if (overload.IsTerminal)
                {
                    // The lock is re-entrant, so this removal can run here. Releasing the
                    // subscriber's call routes replaces route records with new arrays, leaving the
                    // targets array being iterated unchanged.
                    RemoveSubscriber(subscriberId, new SipRecBridgeSubscriberOverloadedException(overload));
                }
            }

            // For a new route the result reflects targets that survived this delivery; an open
            // matching 3 subscribers, one of which hits a terminal overload, reports 2 and their
            // ids.
            if (routeCreated &&
                message is SipRecCallOpened opened &&
                _callRoutes.TryGetValue(opened.Call.CallId, out var route))
            {
                deliveredTo = route.Targets.Length;
                if (route.Targets.Length > 0)
                {
                    routedSubscriberIds = Array.AsReadOnly(route.Targets.Select(target => target.Subscriber.SubscriberId).ToArray());
                }
            }

            // The route is dropped only after delivery, so the ended record still reaches every
            // target before the call id is forgotten.
            if (message is SipRecCallEnded ended)
            {
                RemoveCallRoute(ended.Call.CallId);
            }
        }

        // Overload callbacks run outside _publishGate, so a slow callback does not hold up other
        // publishers.
        if (overloaded is not null)
        {
            foreach (var (subscriber, overload) in overloaded)
            {
                subscriber.ReportOverload(overload);
            }
        }

        // The work is synchronous, so a completed ValueTask is returned; the token is checked only
        // on entry.
        return ValueTask.FromResult(new SipRecBridgePublishResult(
            deliveredTo,
            routedSubscriberIds,
            RouteCreated: routeCreated,
            RouteCapacityExceeded: routeCapacityExceeded));
    }

    /// <summary>
    /// Must be called with _publishGate held; it may add a route and register the call id on each
    /// target.
    /// </summary>
    private SubscriberTarget[] ResolveTargets(SipRecBridgeMessage message, out bool routeCreated, out bool routeCapacityExceeded)
    {
        routeCreated = false;
        routeCapacityExceeded = false;
        if (message is SipRecCallOpened opened)
        {
            if (_callRoutes.TryGetValue(opened.Call.CallId, out var existingRoute))
            {
                // Replayed/duplicate opens preserve the first immutable route.
                return existingRoute.Targets;
            }

            // Only tombstones can be evicted. With capacity 2 and routes A (with targets) and B
            // (tombstone), opening C evicts B; if both A and B have targets, C is refused and gets
            // no targets.
            if (_callRoutes.Count >= _callRouteCapacity && !TryEvictOldestTombstone())
            {
                routeCapacityExceeded = true;
                return [];
            }

            // Matching runs against a snapshot of current subscribers, and subscribers added later
            // never join this call's route.
            var targets = _subscribers
                .Where(subscriber => subscriber.Value.Matches(opened.Call.TenantRouting))
                .Select(subscriber => new SubscriberTarget(subscriber.Key, subscriber.Value))
                .ToArray();

            // A route with no match still takes a slot, so later events for the call resolve to
            // nothing, and it goes to the back of the eviction order.
            var tombstoneNode = targets.Length == 0 ? _tombstoneOrder.AddLast(opened.Call.CallId) : null;
            _callRoutes.Add(opened.Call.CallId, new CallRoute(targets, tombstoneNode));
            foreach (var (_, subscriber) in targets)
            {
                subscriber.AddCallRoute(opened.Call.CallId);
            }

            routeCreated = true;
            return targets;
        }

        // Messages of any other type, or with no call id, resolve to no targets.
        var callId = message switch
        {
            SipRecCallEvent { Call.CallId: var id } => id,
            SipRecMediaFrame { CallId: var id } => id,
            _ => null,
        };

        return callId is not null && _callRoutes.TryGetValue(callId, out var route)
            ? route.Targets
            : [];
    }

    /// <summary>
    /// Succeeds only when a tombstone exists; RemoveCallRoute also unlinks its node from
    /// _tombstoneOrder.
    /// </summary>
    private bool TryEvictOldestTombstone()
    {
        var oldest = _tombstoneOrder.First;
        return oldest is not null && RemoveCallRoute(oldest.Value);
    }

    /// <summary>
    /// Drops one subscriber from one call's route; returns false if the call has no route or the
    /// subscriber is not among its targets.
    /// </summary>
    private bool ReleaseCallRoute(long subscriberId, string callId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(callId);

        lock (_publishGate)
        {
            if (!_callRoutes.TryGetValue(callId, out var route))
            {
                return false;
            }

            var targetIndex = Array.FindIndex(route.Targets, target => target.Id == subscriberId);
            if (targetIndex < 0)
            {
                return false;
            }

            var target = route.Targets[targetIndex];
            target.Subscriber.RemoveCallRoute(callId);
            // Builds a new array instead of editing in place; for targets [a, b, c] and index 1,
            // it copies [a] and then [c] into the two slots.
            var targets = route.Targets.Length == 1
                ? []
                : new SubscriberTarget[route.Targets.Length - 1];
            if (targetIndex > 0)
            {
                Array.Copy(route.Targets, 0, targets, 0, targetIndex);
            }

            if (targetIndex < route.Targets.Length - 1)
            {
                Array.Copy(route.Targets, targetIndex + 1, targets, targetIndex, route.Targets.Length - targetIndex - 1);
            }

            var tombstoneNode = route.TombstoneNode;
            // The route becomes a tombstone once its last target leaves, and becomes a candidate
            // for eviction.
            if (targets.Length == 0 && tombstoneNode is null)
            {
                tombstoneNode = _tombstoneOrder.AddLast(callId);
            }

            // The route record is replaced as a whole, so arrays already handed out stay
            // unchanged.
            _callRoutes[callId] = new CallRoute(targets, tombstoneNode);
            return true;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Only the first call gets past this exchange; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        lock (_publishGate)
        {
            // Iterates a copy because RemoveSubscriber removes entries from _subscribers.
            foreach (var subscriber in _subscribers.ToArray())
            {
                RemoveSubscriber(subscriber.Key);
            }

            // Remaining routes and tombstones are cleared outright, since every subscriber has
            // already released its own routes.
            _callRoutes.Clear();
            _tombstoneOrder.Clear();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Completes the subscriber's channel, with completionError as the fault or normally when null,
    /// and releases it from every call route. A second call for the same id does nothing.
    /// </summary>
    private ValueTask RemoveSubscriber(long subscriberId, Exception? completionError = null)
    {
        lock (_publishGate)
        {
            if (_subscribers.TryRemove(subscriberId, out var subscriber))
            {
                subscriber.Complete(completionError);
                RemoveSubscriberFromRoutes(subscriberId, subscriber);
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Removes a whole route, unregisters the call id from each target and unlinks any tombstone
    /// node; the caller holds _publishGate.
    /// </summary>
    private bool RemoveCallRoute(string callId)
    {
        if (!_callRoutes.Remove(callId, out var route))
        {
            return false;
        }

        foreach (var (_, subscriber) in route.Targets)
        {
            subscriber.RemoveCallRoute(callId);
        }

        if (route.TombstoneNode is not null)
        {
            _tombstoneOrder.Remove(route.TombstoneNode);
        }

        return true;
    }

    private void RemoveSubscriberFromRoutes(long subscriberId, Subscriber subscriber)
    {
        // Iterates a copy, because ReleaseCallRoute removes entries from the set.
        foreach (var callId in subscriber.GetCallRoutes())
        {
            ReleaseCallRoute(subscriberId, callId);
        }
    }

    private readonly record struct SubscriberTarget(long Id, Subscriber Subscriber);

    /// <summary>
    /// Immutable per call; changes replace the record, and TombstoneNode is set only while Targets
    /// is empty.
    /// </summary>
    private sealed record CallRoute(SubscriberTarget[] Targets, LinkedListNode<string>? TombstoneNode);

    /// <summary>
    /// Tracks one subscriber's queue use and the calls it is routed to; _gate guards the counters
    /// and completion, and every shown caller of the route set holds _publishGate.
    /// </summary>
    private sealed class Subscriber(Channel<SipRecBridgeMessage> channel, SipRecBridgeSubscriptionOptions options)
    {
        private readonly object _gate = new();
        private readonly HashSet<string> _callRoutes = new(StringComparer.Ordinal);
        /// <summary>
        /// One slot is held back for lifecycle records; capacity 5 allows 4 queued frames, while
        /// capacity 1 allows 1 frame with no reserve.
        /// </summary>
        private readonly int _mediaCapacity = options.Capacity == 1 ? 1 : options.Capacity - 1;
        private int _queuedCount;
        private int _queuedMedia;
        private bool _completed;

        public string SubscriberId => options.SubscriberId;

        public void AddCallRoute(string callId) => _callRoutes.Add(callId);
        public void RemoveCallRoute(string callId) => _callRoutes.Remove(callId);
        public string[] GetCallRoutes() => _callRoutes.ToArray();

        public SipRecBridgeSubscriberOverload? TryPublish(SipRecBridgeMessage message)
        {
            lock (_gate)
            {
                // After completion, writes are ignored without an overload, so a finished stream
                // is not reported as full.
                if (_completed)
                {
                    return null;
                }

                if (message.Kind == SipRecBridgeMessageKind.MediaFrame)
                {
                    // Either limit rejects the frame. This outcome is not terminal, so only this
                    // frame is lost and the subscriber stays registered.
                    if (_queuedMedia >= _mediaCapacity || !channel.Writer.TryWrite(message))
                    {
                        return CreateOverload(SipRecBridgeSubscriberOverloadReason.MediaQueueFull, message.Kind);
                    }

                    _queuedMedia++;
                    _queuedCount++;
                    return null;
                }

                if (channel.Writer.TryWrite(message))
                {
                    _queuedCount++;
                    return null;
                }

                // A rejected lifecycle record breaks the ordered stream, so its reason makes the
                // outcome terminal.
                return CreateOverload(SipRecBridgeSubscriberOverloadReason.LifecycleQueueFull, message.Kind);
            }
        }

        public bool Matches(SipRecTenantRouting routing)
        {
            try
            {
                return options.TenantRoutingFilter(routing);
            }
            catch
            {
                // A filter that throws counts as no match, so it cannot break routing for other
                // subscribers.
                return false;
            }
        }

        public void OnMessageRead(SipRecBridgeMessage message)
        {
            lock (_gate)
            {
                // Counters are clamped at zero, so extra read notifications cannot drive them
                // negative.
                _queuedCount = Math.Max(0, _queuedCount - 1);
                if (message.Kind == SipRecBridgeMessageKind.MediaFrame)
                {
                    _queuedMedia = Math.Max(0, _queuedMedia - 1);
                }
            }
        }

        public void ReportOverload(SipRecBridgeSubscriberOverload overload)
        {
            try
            {
                options.OnOverload?.Invoke(overload);
            }
            catch
            {
                // Observability callback faults must not corrupt or crash the ordered data plane.
            }
        }

        /// <summary>
        /// Marking completion under _gate stops a TryPublish running in parallel from writing to,
        /// or reporting overload on, a completed channel.
        /// </summary>
        public void Complete(Exception? completionError)
        {
            lock (_gate)
            {
                _completed = true;
                channel.Writer.TryComplete(completionError);
            }
        }

        /// <summary>
        /// QueueDepth records the subscriber's own count at the moment of rejection, not the
        /// channel's count.
        /// </summary>
        private SipRecBridgeSubscriberOverload CreateOverload(
            SipRecBridgeSubscriberOverloadReason reason,
            SipRecBridgeMessageKind messageKind)
            => new(options.SubscriberId, reason, messageKind, _queuedCount, options.Capacity);
    }
}

/// <summary>
/// A typed overflow cause for an independently bounded SIPREC subscriber outcome.
/// </summary>
public enum SipRecBridgeSubscriberOverloadReason
{
    /// <summary>The exact subscriber's bounded media lane cannot accept another frame while preserving lifecycle reserve.</summary>
    MediaQueueFull,

    /// <summary>The exact subscriber's final reserved capacity is required by an ordered lifecycle record.</summary>
    LifecycleQueueFull,
}

/// <summary>
/// A structured, subscriber-local overload outcome that can be surfaced without label-cardinality fanout.
/// </summary>
/// <param name="SubscriberId">The validated per-subscriber metric label or diagnostic identity.</param>
/// <param name="Reason">The typed overload cause.</param>
/// <param name="MessageKind">The message kind rejected for the subscriber.</param>
/// <param name="QueueDepth">The subscriber-local enqueued record count at the overload decision.</param>
/// <param name="Capacity">The configured subscriber-local bounded record capacity.</param>
public sealed record SipRecBridgeSubscriberOverload(
    string SubscriberId,
    SipRecBridgeSubscriberOverloadReason Reason,
    SipRecBridgeMessageKind MessageKind,
    int QueueDepth,
    int Capacity)
{
    /// <summary>Gets whether the overload invalidated the subscriber stream rather than only dropping newest media.</summary>
    public bool IsTerminal => Reason == SipRecBridgeSubscriberOverloadReason.LifecycleQueueFull;
}
