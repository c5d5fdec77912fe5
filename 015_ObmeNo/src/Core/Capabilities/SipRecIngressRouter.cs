/*
 * Routes SIPREC call events, media frames and PRR records from publishers into bounded
 * per-subscription queues, grouped by provider instance and provider generation. PublishAsync
 * alternates between taking _gate to pick the next subscriber whose tenant routing filter is still
 * unanswered and running that filter outside the lock; once every filter has answered, it resolves
 * targets and enqueues in a single lock hold. Call routes bind a call key to the subscriber
 * targets that own it. A correlated PRR can reserve a pending route that a later CallOpened with
 * the same tenant and XCallId adopts, and each Subscription accepts or rejects such reservations.
 * Pending, ended and target-less routes are queued as tombstones and evicted oldest first when the
 * route table is full, and their correlations are remembered as retired; in-flight filter and
 * overload callbacks are counted per subscriber so unsubscribe and DisposeAsync can wait for them.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.SipRec;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Fans sealed SIPREC ingress messages out to matching subscribers and tracks
/// which subscribers own each call route.
/// </summary>
internal sealed class SipRecIngressRouter : ISipRecIngressRouter, IConnectorIngressGenerationControl, IConnectorIngressAdmissionGateConsumer
{
  /// <summary>
  /// Registered subscribers keyed by the id handed out in Subscribe. Additions and removals happen
  /// under _gate, and RemoveSubscriberLocked takes an entry out of this map before completing its
  /// queue.
  /// </summary>
  private readonly ConcurrentDictionary<long, Subscriber> _subscribers = new();
  /// <summary>
  /// Route table keyed by the real call id for opened calls, or by a synthetic "pending-prr:" key
  /// for PRR reservations. Its size is held to _callRouteCapacity by evicting tombstoned routes.
  /// </summary>
  private readonly Dictionary<string, CallRoute> _callRoutes = new(StringComparer.Ordinal);
  /// <summary>
  /// Maps each route's fixed Identity to its current key and route. A pending route keeps its
  /// Identity when it is re-keyed under the real call id, so identities handed to subscribers still
  /// resolve after the call opens.
  /// </summary>
  private readonly Dictionary<string, (string CallId, CallRoute Route)> _routeIdentities = new(StringComparer.Ordinal);
  private readonly int _callRouteCapacity;
  /// <summary>
  /// Keyed by the router's private PRR copy, holding for each accepting subscription the route
  /// identity that copy was routed on. Entries go away with the record, so no explicit cleanup is
  /// needed per record.
  /// </summary>
  private readonly ConditionalWeakTable<SipRecPrrRecord, Dictionary<long, DeliveredPrrRoute>> _prrDeliveries = new();
  /// <summary>
  /// Correlation to route key. Calls use (TenantId, XCallId) and PRRs use (CncId, CorrelationId ??
  /// RecordId), so a PRR and a call meet when those pairs are equal under the case-insensitive
  /// comparer.
  /// </summary>
  private readonly Dictionary<CorrelationKey, string> _correlationRoutes = new(CorrelationKeyComparer.Instance);
  /// <summary>
  /// Keys of evictable routes, oldest first. CallRoute.TombstoneNode points at the route's node so
  /// detaching it needs no search.
  /// </summary>
  private readonly LinkedList<string> _tombstoneOrder = new();
  /// <summary>
  /// Correlations whose route was evicted, with their FIFO order in the list below. A PRR for a
  /// retired correlation is dropped instead of creating a new reservation; the set is capped at
  /// _callRouteCapacity entries.
  /// </summary>
  private readonly Dictionary<CorrelationKey, LinkedListNode<CorrelationKey>> _retiredCorrelations = new(CorrelationKeyComparer.Instance);
  private readonly LinkedList<CorrelationKey> _retiredCorrelationOrder = new();
  /// <summary>
  /// Count of filter and overload callbacks running outside the lock for each subscriber. An entry
  /// exists only while its count is above zero and can outlive the subscriber's removal from
  /// _subscribers.
  /// </summary>
  private readonly Dictionary<Subscriber, CallbackActivity> _callbackActivities = new();
  /// <summary>
  /// Router-wide generation placement. BeginGenerationDrainLocked removes an id from the active set
  /// before adding it to the draining set, and ActivateGenerations refuses draining ids, so an id
  /// is in at most one of the two sets.
  /// </summary>
  private readonly HashSet<string> _activeGenerations = new(StringComparer.Ordinal);
  private readonly HashSet<string> _drainingGenerations = new(StringComparer.Ordinal);
  private readonly object _gate = new();
  /// <summary>
  /// Time each generation last had a media frame queued, read by the idle-close check. The entry is
  /// dropped when the generation's last subscriber is removed or the generation is completed.
  /// </summary>
  private readonly Dictionary<string, DateTimeOffset> _lastAcceptedMedia = new(StringComparer.Ordinal);
  private readonly TimeProvider _timeProvider;
  private long _nextSubscriptionId;
  /// <summary>
  /// Nonzero once disposed; read with Volatile for fast checks outside the lock and checked again
  /// under _gate.
  /// </summary>
  private int _disposed;
  private Task? _disposeTask;
  private IConnectorIngressAdmissionGate? _admissionGate;

  /// <summary>
  /// The first gate wins the CompareExchange; passing the same instance again does nothing, while a
  /// different instance throws. The gate is never cleared, and AcceptsFreshWork consults it for
  /// every fresh-work decision.
  /// </summary>
  void IConnectorIngressAdmissionGateConsumer.SetAdmissionGate(IConnectorIngressAdmissionGate gate)
  {
    ArgumentNullException.ThrowIfNull(gate);
    var existing = Interlocked.CompareExchange(ref _admissionGate, gate, null);
    if (existing is not null && !ReferenceEquals(existing, gate))
    {
      throw new InvalidOperationException("SIPREC ingress already has a different admission gate.");
    }
  }

  public SipRecIngressRouter() : this(100000, null)
  {
  }

  /// <summary>
  /// The capacity bounds both the route table and the retired-correlation set; the time provider
  /// only stamps accepted media frames. The parameterless constructor uses 100000 and the system
  /// clock.
  /// </summary>
  internal SipRecIngressRouter(int callRouteCapacity, TimeProvider? timeProvider = null)
  {
    ArgumentOutOfRangeException.ThrowIfLessThan(callRouteCapacity, 1);
    _callRouteCapacity = callRouteCapacity;
    _timeProvider = timeProvider ?? TimeProvider.System;
  }

  /// <summary>
  /// Counts live routes that include a media feed of this generation (pending reservations count
  /// too, since their targets include the generation's media feed), sums the queue depth of its
  /// subscribers, and returns the last media time, which is default when none was recorded.
  /// </summary>
  internal SipRecGenerationWorkSnapshot SnapshotGenerationWork(string generationId)
  {
    lock (_gate)
    {
      var descriptors = _subscribers.Values
        .Where(subscriber => subscriber.ProviderGenerationId == generationId)
        .ToArray();
      return new SipRecGenerationWorkSnapshot(
        _callRoutes.Values.Count(route => !route.Ended && route.Targets.Any(target =>
          target.Subscriber.ProviderGenerationId == generationId &&
          target.Subscriber.SubscriptionKind == SipRecIngressSubscriptionKind.Media)),
        descriptors.Sum(feed => feed.Snapshot(inFlightCallbacks: 0).QueuedMessageCount),
        _lastAcceptedMedia.GetValueOrDefault(generationId));
    }
  }

  /// <summary>
  /// Refuses when a media frame was accepted after idleBefore; a generation with no recorded media
  /// counts as idle. Otherwise every feed of the generation is soft-completed, which also marks the
  /// generation draining. The nested lock taken by CompleteAfterQueuedMessages is re-entrant on
  /// this thread.
  /// </summary>
  internal bool TryCloseGenerationAfterMediaIdle(string generationId, DateTimeOffset idleBefore)
  {
    lock (_gate)
    {
      if (_lastAcceptedMedia.TryGetValue(generationId, out var lastMedia) && lastMedia > idleBefore)
      {
        return false;
      }
      // The subscriber map is copied to an array before the loop so completion work does not
      // enumerate the live collection.
      foreach (var (subscriberId, subscriber) in _subscribers.ToArray())
      {
        if (subscriber.ProviderGenerationId == generationId)
        {
          CompleteAfterQueuedMessages(subscriberId);
        }
      }
      return true;
    }
  }

  internal SipRecIngressRouterSnapshot SnapshotDiagnostics()
  {
    lock (_gate)
    {
      // Subscribers already removed but still running a callback are included so in-flight work
      // stays visible.
      var subscribers = new HashSet<Subscriber>(_subscribers.Values);
      subscribers.UnionWith(_callbackActivities.Keys);
      var descriptors = subscribers
        .Select(subscriber =>
        {
          return subscriber.Snapshot(
            _callbackActivities.TryGetValue(subscriber, out var activity) ? activity.Count : 0);
        })
        .OrderBy(item => item.ProviderInstanceId, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.ProviderGenerationId, StringComparer.Ordinal)
        .ThenBy(item => item.SubscriptionKind)
        .ToArray();
      return new SipRecIngressRouterSnapshot(
        descriptors,
        _callRoutes.Count,
        _correlationRoutes.Count,
        _retiredCorrelations.Count);
    }
  }

  /// <summary>
  /// Validates the options, builds a bounded queue and registers the feed as one of its
  /// generation's feeds. Each generation may hold one feed of each subscription kind.
  /// </summary>
  public ISipRecIngressSubscription Subscribe(SipRecIngressSubscriptionOptions options)
  {
    ArgumentNullException.ThrowIfNull(options);
    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    ArgumentException.ThrowIfNullOrWhiteSpace(options.SubscriberId);
    ArgumentException.ThrowIfNullOrWhiteSpace(options.ProviderInstanceId);
    ArgumentException.ThrowIfNullOrWhiteSpace(options.ProviderGenerationId);
    ArgumentNullException.ThrowIfNull(options.TenantRoutingFilter);
    ArgumentOutOfRangeException.ThrowIfLessThan(options.Capacity, 1);
    if (!Enum.IsDefined(options.GenerationState))
      throw new ArgumentOutOfRangeException(nameof(options.GenerationState));
    if (!Enum.IsDefined(options.SubscriptionKind))
      throw new ArgumentOutOfRangeException(nameof(options.SubscriptionKind));

    // Writes use TryWrite, so a full queue reports failure instead of waiting. Disabling
    // synchronous continuations keeps the reader's code from running inline while the publisher
    // holds the router and subscriber locks.
    var channel = Channel.CreateBounded<QueuedMessage>(new BoundedChannelOptions(options.Capacity)
    {
      AllowSynchronousContinuations = false,
      FullMode = BoundedChannelFullMode.Wait,
      SingleReader = false,
      SingleWriter = false
    });
    var subscriber = new Subscriber(channel, options);
    // The id is taken before the lock. Ids are never reused, which is what lets closures and
    // callback lookups keep referring to this exact registration.
    var subscriptionId = Interlocked.Increment(ref _nextSubscriptionId);
    lock (_gate)
    {
      ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
      // Siblings are feeds with the same provider instance (compared ignoring case) and the same
      // generation id (compared exactly).
      var generationBindings = _subscribers.Values
        .Where(candidate => SameGeneration(candidate, subscriber))
        .ToArray();
      if (generationBindings.Any(candidate => candidate.SubscriptionKind == subscriber.SubscriptionKind))
      {
        throw new InvalidOperationException("A generation may register each ingress feed only once.");
      }
      // All feeds of a generation share the first feed's order, and a new generation gets its own
      // id, so a later generation of a provider has a larger order. For example, generation g1
      // registered as id 3 and g2 as id 7 give orders 3 and 7, and SelectGenerationTargets prefers
      // g2.
      subscriber.GenerationOrder = generationBindings.FirstOrDefault()?.GenerationOrder ?? subscriptionId;
      var existing = generationBindings.FirstOrDefault();
      if (existing is not null)
      {
        // A second feed inherits the sibling's current state, so the state in the options only
        // applies to a generation's first feed.
        subscriber.SetGenerationState(existing.GenerationState);
      }
      // Router-wide drain or activation overrides both the state in the options and a sibling's
      // state. A draining generation always starts Draining.
      if (_drainingGenerations.Contains(subscriber.ProviderGenerationId))
      {
        subscriber.SetGenerationState(ConnectorGenerationState.Draining);
      }
      else if (_activeGenerations.Contains(subscriber.ProviderGenerationId))
      {
        subscriber.SetGenerationState(ConnectorGenerationState.Active);
      }
      if (!_subscribers.TryAdd(subscriptionId, subscriber))
      {
        throw new InvalidOperationException("Unable to register the SIPREC ingress subscriber.");
      }
    }
    // Each closure is bound to this subscription id, so calls after removal find no subscriber and
    // return false, null or nothing. The Subscriber object itself is passed for callback waits
    // because callback activity is keyed by object and can outlive the id entry.
    return new Subscription(subscriber,
      callId => ReleaseCallRoute(subscriptionId, callId),
      record => MarkPendingPrrDelivered(subscriptionId, record),
      record => AcceptPendingPrr(subscriptionId, record),
      record => RejectPendingPrr(subscriptionId, record),
      callId => GetOwnedCallRoute(subscriptionId, callId),
      record => GetDeliveredPrrRoute(subscriptionId, record),
      routeId => IsCallRouteRetained(subscriptionId, routeId),
      state => SetGenerationState(subscriptionId, state),
      () => CompleteAfterQueuedMessages(subscriptionId),
      () => WaitForOverloadCallbacks(subscriber),
      () => RemoveSubscriber(subscriptionId, subscriber));
  }

  void IConnectorIngressGenerationControl.ActivateGeneration(string providerGenerationId)
      => ActivateGenerations([providerGenerationId]);

  void IConnectorIngressGenerationControl.ActivateGenerations(
      IReadOnlyCollection<string> providerGenerationIds) => ActivateGenerations(providerGenerationIds);

  /// <summary>
  /// Activation is all or nothing. For example, with g1 already active, activating [g1, g2] throws,
  /// activating [g1] returns without change, and activating [g2, g3] marks both active; duplicate
  /// or blank ids, or any draining id, throw.
  /// </summary>
  private void ActivateGenerations(IReadOnlyCollection<string> providerGenerationIds)
  {
    ArgumentNullException.ThrowIfNull(providerGenerationIds);
    if (providerGenerationIds.Count == 0)
      return;
    var generations = providerGenerationIds.ToArray();
    if (generations.Any(string.IsNullOrWhiteSpace) ||
        generations.Distinct(StringComparer.Ordinal).Count() != generations.Length)
    {
      throw new ArgumentException(
          "SIPREC ingress activation requires unique, non-empty generation IDs.",
          nameof(providerGenerationIds));
    }
    lock (_gate)
    {
      var draining = generations.FirstOrDefault(_drainingGenerations.Contains);
      if (draining is not null)
      {
        throw new InvalidOperationException(
            $"SIPREC ingress generation '{draining}' is draining and cannot be reactivated.");
      }
      var active = generations.Count(_activeGenerations.Contains);
      if (active != 0 && active != generations.Length)
      {
        throw new InvalidOperationException(
            "SIPREC ingress candidate generations cannot be activated from a partially active batch.");
      }
      if (active == generations.Length)
        return; // Re-applying current placement is idempotent.
      foreach (var generation in generations)
        _activeGenerations.Add(generation);
      // Feeds already registered switch to Active here; feeds registered later pick the state up
      // from _activeGenerations in Subscribe.
      foreach (var subscriber in _subscribers.Values.Where(candidate => generations.Contains(
                   candidate.ProviderGenerationId, StringComparer.Ordinal)))
      {
        subscriber.SetGenerationState(ConnectorGenerationState.Active);
      }
    }
  }

  void IConnectorIngressGenerationControl.BeginGenerationDrain(string providerGenerationId)
  {
    // Works for ids with no feeds yet as well: the id is recorded as draining, so feeds registered
    // later start in the Draining state.
    ArgumentException.ThrowIfNullOrWhiteSpace(providerGenerationId);
    lock (_gate)
    {
      BeginGenerationDrainLocked(providerGenerationId);
    }
  }

  void IConnectorIngressGenerationControl.CompleteGeneration(string providerGenerationId)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(providerGenerationId);
    lock (_gate)
    {
      // A generation can only be forgotten once every feed has unsubscribed. Removing it from both
      // sets lets the same id be activated again later.
      if (_subscribers.Values.Any(candidate => string.Equals(
          candidate.ProviderGenerationId, providerGenerationId, StringComparison.Ordinal)))
      {
        throw new InvalidOperationException(
            $"SIPREC ingress generation '{providerGenerationId}' still owns subscriptions.");
      }
      _activeGenerations.Remove(providerGenerationId);
      _drainingGenerations.Remove(providerGenerationId);
      _lastAcceptedMedia.Remove(providerGenerationId);
    }
  }

  /// <summary>
  /// Completes synchronously and returns a finished ValueTask. The lock is released between filter
  /// evaluations, so the final step re-checks cancellation, disposal and routes against current
  /// state before resolving targets.
  /// </summary>
  public ValueTask<SipRecIngressPublishResult> PublishAsync(
      SipRecIngressMessage message,
      CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(message);
    // Only the known sealed message types are routed.
    if (message is not (SipRecCallOpened or SipRecCallUpdated or
        SipRecCallEnded or SipRecMediaFrame or SipRecPrrRecord))
    {
      throw new ArgumentException(
          "Only the sealed shared ingress message types are supported.", nameof(message));
    }
    cancellationToken.ThrowIfCancellationRequested();
    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    if (message is SipRecPrrRecord providedPrr)
    {
      // Route a private copy so delivery tracking never keys on the caller's instance.
      message = providedPrr with { };
    }
    // Overload callbacks are collected under the lock and invoked in the finally block after it is
    // released. Each lease then releases its activity count even if a later step throws.
    List<OverloadCallbackLease>? overloadCallbacks = null;
    Dictionary<Subscriber, bool>? filterMatches = null;
    try
    {
      while (true)
      {
        RoutingFilterLease? nextFilter;
        lock (_gate)
        {
          cancellationToken.ThrowIfCancellationRequested();
          ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
          // Returns null once no candidate with an unanswered filter remains; only then are
          // targets resolved.
          nextFilter = AcquireNextRoutingFilterLocked(message, filterMatches);
          if (nextFilter is null)
          {
            // Target resolution mutates routes (attach, re-key, end, reserve capacity), so it runs
            // once per publish, after all filters have answered.
            var targets = ResolveTargets(message, filterMatches,
                out var routeCreated,
                out var routeCapacityExceeded,
                out var rejectionReason,
                out var prrReservationKey);
            List<string>? overflowed = null;
            List<Subscriber>? acceptedPrrOwners = null;
            foreach (var subscriberTarget in targets)
            {
              var subscriber = subscriberTarget.Subscriber;
              // Route targets can include both feed kinds of a generation: media feeds take call
              // events and frames, PRR feeds take only PRR records, and a quiescing feed takes
              // nothing.
              if (!subscriber.Accepts(message.Kind))
                continue;
              // A null result means the message was queued, replaced a queued PRR with the same
              // key, or was dropped because the feed is already completed.
              var overload = subscriber.TryPublish(message, out var superseded);
              if (superseded is not null)
              {
                // A later PRR replaced a queued snapshot with the same key;
                // forget the replaced record's pending reservation.
                var supersededCorrelation = superseded.CorrelationId ?? superseded.RecordId;
                if (supersededCorrelation is not null &&
                    _correlationRoutes.TryGetValue(
                        new CorrelationKey(superseded.CncId, supersededCorrelation),
                        out var supersededCallId) &&
                    _callRoutes.TryGetValue(supersededCallId, out var supersededRoute) &&
                    supersededRoute.AwaitingOpen)
                {
                  supersededRoute.ForgetPendingPrrRecord(subscriberTarget.Id, superseded);
                }
              }
              // Feeds whose TryPublish reported no overload are collected in overflowed, and the
              // result counts and lists them.
              if (overload is null)
              {
                (overflowed ??= []).Add(subscriber.SubscriberId);
                // Only queued media frames refresh the generation's idle timestamp.
                if (message is SipRecMediaFrame)
                  _lastAcceptedMedia[subscriber.ProviderGenerationId] = _timeProvider.GetUtcNow();
                // PRR feeds that took the record decide below whether a reservation or a delivery
                // record is kept.
                if (message is SipRecPrrRecord && subscriber.SubscriptionKind == SipRecIngressSubscriptionKind.Prr)
                  (acceptedPrrOwners ??= []).Add(subscriber);
                continue;
              }
              if (subscriber.OverloadCallback is { } callback)
              {
                // The activity count is raised before the lock is released, so RemoveSubscriber
                // and DisposeAsync wait for this callback.
                AcquireCallbackLocked(subscriber, overload: true);
                (overloadCallbacks ??= []).Add(
                    new OverloadCallbackLease(this, subscriber, callback, overload));
              }
              if (overload.IsTerminal)
              {
                // A terminal overload drains the whole generation and removes this feed,
                // completing its queue with an exception the reader observes.
                // ReleaseCallRouteLocked swaps in new Targets arrays, so the array enumerated here
                // is not changed under the loop.
                BeginGenerationDrainLocked(subscriber.ProviderGenerationId);
                RemoveSubscriberLocked(subscriberTarget.Id,
                    new SipRecIngressSubscriberOverloadedException(overload));
              }
            }
            // Set only when no route exists for the correlation, it is not retired, and a slot or
            // evictable tombstone was available during this same lock hold.
            if (prrReservationKey is { } correlationId)
            {
              if (acceptedPrrOwners is { Count: > 0 })
              {
                // The room seen by ResolveTargets under this lock hold is turned into a real slot
                // here, evicting the oldest evictable tombstone if needed.
                EnsureRouteCapacityLocked();
                // Reserve a pending route for the generations whose PRR feed
                // accepted the record until the call opens.
                var pendingTargets = targets.Where(target =>
                    acceptedPrrOwners.Any(owner => SameGeneration(target.Subscriber, owner))).ToArray();
                var pendingRoute = new CallRoute(pendingTargets, correlationId)
                {
                  AwaitingOpen = true
                };
                // Only the accepting PRR feeds get the record remembered; media feeds hold no PRR
                // reservation.
                foreach (var pendingTarget in pendingTargets.Where(target =>
                    acceptedPrrOwners.Contains(target.Subscriber)))
                {
                  pendingRoute.RememberPendingPrrRecord(pendingTarget.Id, (SipRecPrrRecord)message);
                }
                // AttachRouteLocked tombstones the route at once because it is awaiting open, so
                // an unclaimed reservation is the first candidate for eviction.
                AttachRouteLocked($"pending-prr:{Guid.NewGuid():N}", pendingRoute);
              }
            }
            else if (message is SipRecPrrRecord prr && acceptedPrrOwners is { Count: > 0 })
            {
              var correlation = prr.CorrelationId ?? prr.RecordId;
              if (correlation is not null &&
                  _correlationRoutes.TryGetValue(
                      new CorrelationKey(prr.CncId, correlation),
                      out var pendingCallId) &&
                  _callRoutes.TryGetValue(pendingCallId, out var pendingRoute) &&
                  pendingRoute.AwaitingOpen)
              {
                // Owners not yet routed to the pending call keep their own
                // generation's targets provisionally until they accept.
                foreach (var pendingOwner in targets.Where(target =>
                    acceptedPrrOwners.Contains(target.Subscriber)))
                {
                  // An owner already among the route's targets gets a plain reservation. An owner
                  // reached through the rejected-provider path stores its generation's targets
                  // instead; they join the route only when AcceptPendingPrr succeeds.
                  var provisionalTargets = pendingRoute.Targets.Any(target => target.Id == pendingOwner.Id)
                      ? null
                      : targets.Where(target =>
                          SameGeneration(target.Subscriber, pendingOwner.Subscriber)).ToArray();
                  pendingRoute.RememberPendingPrrRecord(
                      pendingOwner.Id, prr, provisionalTargets);
                }
              }
            }
            // Records, for each accepting owner, the identity of the route the correlation maps
            // to, pending or open. Delivered stays false until the reader yields the record, and
            // GetDeliveredPrrRoute requires it.
            if (message is SipRecPrrRecord deliveredPrr && acceptedPrrOwners is { Count: > 0 })
            {
              var deliveredCorrelation = deliveredPrr.CorrelationId ?? deliveredPrr.RecordId;
              if (deliveredCorrelation is not null &&
                  _correlationRoutes.TryGetValue(
                      new CorrelationKey(deliveredPrr.CncId, deliveredCorrelation),
                      out var routeId) &&
                  _callRoutes.TryGetValue(routeId, out var prrRoute))
              {
                // Remember which route each accepting owner received this record on.
                var deliveries = _prrDeliveries.GetOrCreateValue(deliveredPrr);
                foreach (var owner in targets.Where(target =>
                    acceptedPrrOwners is not null &&
                    acceptedPrrOwners.Contains(target.Subscriber)))
                {
                  deliveries[owner.Id] = new DeliveredPrrRoute(prrRoute.Identity);
                }
              }
            }
            // The booleans and rejection reason come from ResolveTargets; a message that found no
            // targets returns zero counts without error.
            return ValueTask.FromResult(new SipRecIngressPublishResult(
                overflowed?.Count ?? 0,
                overflowed?.AsReadOnly() ?? (IReadOnlyList<string>)[],
                routeCreated,
                routeCapacityExceeded,
                rejectionReason));
          }
        }

        // The filter runs outside the lock, and the lease releases its callback count when it
        // finishes. A false or failed answer is still stored, so that candidate is not picked
        // again.
        filterMatches ??= [];
        filterMatches[nextFilter.Subscriber] = nextFilter.Evaluate();
      }
    }
    finally
    {
      if (overloadCallbacks is not null)
      {
        foreach (var callback in overloadCallbacks)
          callback.Invoke();
      }
    }
  }

  /// <summary>
  /// Idempotent: later calls return the same task. Every feed is completed without error and every
  /// table is cleared, and the task completes once callbacks still running for any subscriber have
  /// released.
  /// </summary>
  public ValueTask DisposeAsync()
  {
    lock (_gate)
    {
      if (_disposeTask is not null)
      {
        return new ValueTask(_disposeTask);
      }
      Volatile.Write(ref _disposed, 1);
      foreach (var subscriptionId in _subscribers.Keys.ToArray())
      {
        RemoveSubscriberLocked(subscriptionId);
      }
      _callRoutes.Clear();
      _routeIdentities.Clear();
      _prrDeliveries.Clear();
      _correlationRoutes.Clear();
      _tombstoneOrder.Clear();
      _retiredCorrelations.Clear();
      _retiredCorrelationOrder.Clear();
      _activeGenerations.Clear();
      _drainingGenerations.Clear();
      _lastAcceptedMedia.Clear();
      _disposeTask = Task.WhenAll(_callbackActivities.Values.Select(activity => activity.Drained.Task));
      return new ValueTask(_disposeTask);
    }
  }

  /// <summary>
  /// Only CallOpened and PRR messages use tenant filters; every other kind returns null at once and
  /// is routed by its existing call route. At most one candidate is leased per call, so
  /// PublishAsync evaluates filters one at a time.
  /// </summary>
  private RoutingFilterLease? AcquireNextRoutingFilterLocked(
      SipRecIngressMessage message,
      IReadOnlyDictionary<Subscriber, bool>? filterMatches)
  {
    SipRecTenantRouting? routing;
    CallRoute? pendingCall = null;
    IEnumerable<Subscriber> candidates;
    if (message is SipRecCallOpened opened)
    {
      routing = opened.Call.TenantRouting;
      var correlation = GetCorrelationKey(opened.Call);
      // A duplicate call id skips filtering; ResolveTargets then reports CallAlreadyOwned.
      if (_callRoutes.ContainsKey(opened.Call.CallId))
        return null;
      if (correlation is { } callCorrelation &&
          _correlationRoutes.TryGetValue(callCorrelation, out var existingCallId) &&
          _callRoutes.TryGetValue(existingCallId, out var pending))
      {
        // For a pending reservation the candidates are its targets that are still the same
        // registered object, plus fresh-work feeds of provider instances that rejected it. For an
        // open correlated route, fresh work is only offered when CanFreshCallTakeOver allows it;
        // otherwise no filter runs.
        pendingCall = pending.AwaitingOpen ? pending : null;
        candidates = pending.AwaitingOpen
            ? pending.Targets
                .Where(target => _subscribers.TryGetValue(target.Id, out var current) &&
                                 ReferenceEquals(current, target.Subscriber))
                .Select(target => target.Subscriber)
                .Concat(_subscribers.Values.Where(candidate =>
                    AcceptsFreshWork(candidate) &&
                    pending.RejectedProviderInstances.Contains(candidate.ProviderInstanceId)))
            : CanFreshCallTakeOver(pending) ? _subscribers.Values.Where(AcceptsFreshWork) : [];
      }
      else
      {
        candidates = _subscribers.Values.Where(AcceptsFreshWork);
      }
    }
    else if (message is SipRecPrrRecord prr)
    {
      routing = prr.TenantRouting;
      IReadOnlySet<string>? rejectedProviders = null;
      var correlation = prr.CorrelationId ?? prr.RecordId;
      if (correlation is not null)
      {
        var key = new CorrelationKey(prr.CncId, correlation);
        if (_correlationRoutes.TryGetValue(key, out var routedId))
        {
          // A PRR for an open route, or for a correlation whose route is gone from the table,
          // needs no filter because it follows the existing targets.
          if (!_callRoutes.TryGetValue(routedId, out var awaiting) || !awaiting.AwaitingOpen)
            return null;
          // For a pending reservation only PRR feeds of provider instances that rejected it are
          // asked, so an empty rejected set means no candidates.
          rejectedProviders = awaiting.RejectedProviderInstances;
        }
        else if (_retiredCorrelations.ContainsKey(key))
        {
          // A retired correlation skips filtering; ResolveTargets drops the record.
          return null;
        }
      }
      candidates = _subscribers.Values.Where(subscriber =>
          AcceptsFreshWork(subscriber) &&
          subscriber.SubscriptionKind == SipRecIngressSubscriptionKind.Prr &&
          (rejectedProviders is null || rejectedProviders.Contains(subscriber.ProviderInstanceId)));
    }
    else
    {
      return null;
    }

    Subscriber? subscriber = null;
    Func<SipRecTenantRouting, bool>? routingFilter = null;
    foreach (var candidate in candidates)
    {
      if (filterMatches?.ContainsKey(candidate) == true)
        continue;
      // A subscriber with no filter has completed or is quiescing. It is skipped and counts as
      // unmatched, so candidates after it are still evaluated.
      if (candidate.RoutingFilter is { } candidateFilter)
      {
        subscriber = candidate;
        routingFilter = candidateFilter;
        break;
      }
    }
    if (subscriber is null || routingFilter is null)
      return null;

    // Raising the activity count before the lock is released keeps unsubscribe and dispose waiting
    // until the filter returns.
    AcquireCallbackLocked(subscriber);
    // When the subscriber is already a target of the pending call, Evaluate skips the fresh-work
    // check, so a draining generation still decides on a call it reserved.
    return new RoutingFilterLease(this, subscriber, routingFilter, routing, pendingCall?.Targets.Any(
        target => ReferenceEquals(target.Subscriber, subscriber)) == true);
  }

  /// <summary>
  /// Fresh work needs the feed to be Active and, when an admission gate is set, the gate's consent
  /// for its generation; without a gate only the state counts.
  /// </summary>
  private bool AcceptsFreshWork(Subscriber subscriber)
  {
    if (!subscriber.IsActive)
      return false;
    return Volatile.Read(ref _admissionGate)?.AcceptsFreshWork(subscriber.ProviderGenerationId) ?? true;
  }

  /// <summary>
  /// Succeeds while the table is below capacity, otherwise by evicting one tombstone. For example,
  /// with capacity 2, two routes and one evictable tombstone, that route is removed and true is
  /// returned.
  /// </summary>
  private bool EnsureRouteCapacityLocked()
      => _callRoutes.Count < _callRouteCapacity
          || TryEvictOldestTombstoneLocked();

  /// <summary>
  /// A subscriber whose filter was never evaluated counts as unmatched.
  /// </summary>
  private static bool FilterMatched(
      Subscriber subscriber,
      IReadOnlyDictionary<Subscriber, bool>? matches)
      => matches is not null
          && matches.TryGetValue(subscriber, out var matched)
          && matched;

  /// <summary>
  /// Decides who receives the message and updates the route table to match; the out values feed the
  /// publish result and the PRR reservation step.
  /// </summary>
  private SubscriberTarget[] ResolveTargets(
      SipRecIngressMessage message,
      IReadOnlyDictionary<Subscriber, bool>? filterMatches,
      out bool routeCreated,
      out bool routeCapacityExceeded,
      out SipRecIngressPublishRejectionReason rejectionReason,
      out CorrelationKey? pendingPrrReservation)
  {
    routeCreated = false;
    routeCapacityExceeded = false;
    rejectionReason = SipRecIngressPublishRejectionReason.None;
    pendingPrrReservation = null;
    if (message is SipRecCallOpened opened)
    {
      // Call ids are unique keys; a second open for a live id is refused.
      if (_callRoutes.ContainsKey(opened.Call.CallId))
      {
        rejectionReason = SipRecIngressPublishRejectionReason.CallAlreadyOwned;
        return [];
      }
      var correlation = GetCorrelationKey(opened.Call);
      CallRoute route;
      if (correlation is { } correlated &&
          _correlationRoutes.TryGetValue(correlated, out var existingId) &&
          _callRoutes.TryGetValue(existingId, out var pending))
      {
        if (!pending.AwaitingOpen)
        {
          // A correlated route that ended or has no media targets can be superseded. The new route
          // remaps the correlation in AttachRouteLocked, and the old route stays until evicted.
          if (CanFreshCallTakeOver(pending))
          {
            if (!EnsureRouteCapacityLocked())
            {
              routeCapacityExceeded = true;
              return [];
            }
            route = new CallRoute(SelectGenerationTargets(filterMatches), correlation);
          }
          else
          {
            rejectionReason = SipRecIngressPublishRejectionReason.CorrelationAlreadyOwned;
            return [];
          }
        }
        else
        {
          // The reservation is detached from its synthetic key and re-attached under the real call
          // id as the same object, so its Identity survives.
          DetachRouteLocked(existingId, pending);
          // Keep pending owners that are still registered and whose filter
          // matched this call, plus fresh targets from providers that rejected
          // the pending record.
          pending.Targets = pending.Targets
              .Where(target => _subscribers.ContainsKey(target.Id) &&
                               FilterMatched(target.Subscriber, filterMatches))
              .Concat(SelectGenerationTargets(filterMatches)
                          .Where(target => pending.RejectedProviderInstances.Contains(
                              target.Subscriber.ProviderInstanceId)))
              .ToArray();
          // After open, PRR accept and reject only act on routes awaiting open, so the reservation
          // bookkeeping is cleared.
          pending.AwaitingOpen = false;
          pending.ClearPendingPrrRecords();
          route = pending;
        }
      }
      else
      {
        if (!EnsureRouteCapacityLocked())
        {
          routeCapacityExceeded = true;
          return [];
        }
        route = new CallRoute(SelectGenerationTargets(filterMatches), correlation);
      }
      // StartedAt and LastSequence identify the call instance and order later updates and the end
      // event.
      route.StartedAt = opened.Call.StartedAt;
      route.LastSequence = opened.Sequence;
      AttachRouteLocked(opened.Call.CallId, route);
      routeCreated = true;
      // For an adopted reservation whose owners all dropped out, this can be empty; the route is
      // then tombstoned.
      return route.Targets;
    }

    if (message is SipRecPrrRecord prr)
    {
      var correlation = prr.CorrelationId ?? prr.RecordId;
      if (correlation is null)
        return SelectGenerationTargets(filterMatches, forPrr: true);
      var key = new CorrelationKey(prr.CncId, correlation);
      if (_correlationRoutes.TryGetValue(key, out var callId) &&
          _callRoutes.TryGetValue(callId, out var routedCall))
      {
        // An open route delivers to its owners. A pending route also reaches PRR feeds of
        // instances that rejected it, so a later generation can claim it.
        return !routedCall.AwaitingOpen || routedCall.RejectedProviderInstances.Count == 0
            ? routedCall.Targets
            : routedCall.Targets.Concat(SelectGenerationTargets(filterMatches, forPrr: true)
                .Where(target => routedCall.RejectedProviderInstances.Contains(
                    target.Subscriber.ProviderInstanceId))).ToArray();
      }
      if (_retiredCorrelations.ContainsKey(key))
      {
        return [];
      }
      var targets = SelectGenerationTargets(filterMatches, forPrr: true);
      if (targets.Length == 0)
        return [];
      // Capacity is only checked here; a slot is taken later, and only if some PRR feed actually
      // accepts the record.
      if (_callRoutes.Count >= _callRouteCapacity && !HasEvictableTombstoneLocked())
      {
        routeCapacityExceeded = true;
        return [];
      }
      pendingPrrReservation = key;
      return targets;
    }

    // Updates, end events and media frames need an opened route; pending reservations and unknown
    // calls get nothing.
    var callMessageId = GetCallId(message);
    if (callMessageId is null ||
        !_callRoutes.TryGetValue(callMessageId, out var callRoute) ||
        callRoute.AwaitingOpen)
      return [];

    // Call events must match the route's StartedAt and carry a strictly larger sequence. For
    // example, with LastSequence 5, sequence 5 is dropped and sequence 6 is delivered and stored;
    // CallEnded marks the route ended but is itself still delivered.
    if (message is SipRecCallEvent ended)
    {
      if (callRoute.StartedAt != ended.Call.StartedAt ||
          callRoute.Ended ||
          ended.Sequence <= callRoute.LastSequence)
      {
        // Events from another call instance, after the end, or with a stale
        // sequence are dropped.
        return [];
      }
      callRoute.LastSequence = ended.Sequence;
      if (message is SipRecCallEnded)
        CompleteCallLocked(callMessageId);
    }
    else if (callRoute.Ended)
    {
      return [];
    }
    return callRoute.Targets;
  }

  /// <summary>
  /// Picks one winner generation per provider instance: among fresh-work feeds of the requested
  /// kind whose filter matched, the one with the highest GenerationOrder. Media routing then takes
  /// every matching feed of that generation, and PRR routing takes all of its feeds regardless of
  /// filter. For example, instance A with g1 (order 3) and g2 (order 7) both matching routes to g2.
  /// </summary>
  private SubscriberTarget[] SelectGenerationTargets(
      IReadOnlyDictionary<Subscriber, bool>? filterMatches,
      bool forPrr = false)
  {
    var winners = _subscribers
        .Where(pair => AcceptsFreshWork(pair.Value) &&
                      (forPrr
                          ? pair.Value.SubscriptionKind == SipRecIngressSubscriptionKind.Prr
                          : pair.Value.SubscriptionKind == SipRecIngressSubscriptionKind.Media) &&
                       FilterMatched(pair.Value, filterMatches))
        .GroupBy(pair => pair.Value.ProviderInstanceId, StringComparer.OrdinalIgnoreCase)
        .Select(group => group.MaxBy(pair => pair.Value.GenerationOrder))
        .ToArray();
    return winners
        .SelectMany(winner => _subscribers
            .Where(pair => SameGeneration(pair.Value, winner.Value) &&
                           (forPrr || FilterMatched(pair.Value, filterMatches)))
            .Select(pair => new SubscriberTarget(pair.Key, pair.Value)))
        .ToArray();
  }

  private static bool SameGeneration(Subscriber first, Subscriber second)
      => string.Equals(first.ProviderInstanceId, second.ProviderInstanceId,
             StringComparison.OrdinalIgnoreCase) &&
         string.Equals(first.ProviderGenerationId, second.ProviderGenerationId, StringComparison.Ordinal);

  /// <summary>
  /// A correlated call can be taken over when it ended or only PRR feeds are left on it.
  /// </summary>
  private static bool CanFreshCallTakeOver(CallRoute route)
      => route.Ended || route.Targets.All(target =>
          target.Subscriber.SubscriptionKind != SipRecIngressSubscriptionKind.Media);

  /// <summary>
  /// Calls correlate only when both XCallId and tenant id are present.
  /// </summary>
  private static CorrelationKey? GetCorrelationKey(SipRecCallSnapshot call)
      => call.XCallId is null || call.TenantRouting.TenantId is null
          ? null
          : new CorrelationKey(call.TenantRouting.TenantId, call.XCallId);

  /// <summary>
  /// Callers check the key first, since Dictionary.Add throws on duplicates. Attaching un-retires
  /// the correlation and points it at this key, replacing any earlier mapping. Pending, ended or
  /// target-less routes are tombstoned immediately.
  /// </summary>
  private void AttachRouteLocked(string callId, CallRoute route)
  {
    _callRoutes.Add(callId, route);
    _routeIdentities.Add(route.Identity, (callId, route));
    if (route.Correlation is { } routeCorrelation)
    {
      ForgetRetiredCorrelationLocked(routeCorrelation);
      _correlationRoutes[routeCorrelation] = callId;
    }
    foreach (var subscriber in route.Targets.Select(target => target.Subscriber))
      subscriber.AddCallRoute(callId);
    if (route.AwaitingOpen || route.Ended || route.Targets.Length == 0)
      route.TombstoneNode = _tombstoneOrder.AddLast(callId);
  }

  /// <summary>
  /// Reports whether the correlation still pointed at this key. After a takeover it points at the
  /// newer route, and evicting the old one must not retire it.
  /// </summary>
  private bool DetachRouteLocked(string callId, CallRoute route)
  {
    _callRoutes.Remove(callId);
    _routeIdentities.Remove(route.Identity);
    var removedCorrelation = false;
    if (route.Correlation is { } correlation &&
        _correlationRoutes.TryGetValue(correlation, out var mapped) &&
        string.Equals(mapped, callId, StringComparison.Ordinal))
    {
      _correlationRoutes.Remove(correlation);
      removedCorrelation = true;
    }
    foreach (var subscriber in route.Targets.Select(target => target.Subscriber))
      subscriber.RemoveCallRoute(callId);
    if (route.TombstoneNode is { } tombstone)
    {
      _tombstoneOrder.Remove(tombstone);
      route.TombstoneNode = null;
    }
    return removedCorrelation;
  }

  private void CompleteCallLocked(string callId)
  {
    if (!_callRoutes.TryGetValue(callId, out var route))
      return;
    // An ended route stays in the table so late events are rejected, and remains evictable from
    // the tombstone list.
    route.Ended = true;
    route.TombstoneNode ??= _tombstoneOrder.AddLast(callId);
  }

  /// <summary>
  /// Applies a state to every feed of the generation. Only subscriber states change; the
  /// router-wide active and draining sets are not updated here. Draining an already removed
  /// subscription does nothing, while other states on a removed subscription throw.
  /// </summary>
  private void SetGenerationState(long subscriberId, ConnectorGenerationState state)
  {
    if (!Enum.IsDefined(state))
      throw new ArgumentOutOfRangeException(nameof(state));
    lock (_gate)
    {
      if (!_subscribers.TryGetValue(subscriberId, out var subscriber))
      {
        // Disabling a subscription that was already removed is a no-op.
        if (state == ConnectorGenerationState.Draining)
          return;
        throw new ObjectDisposedException(nameof(ISipRecIngressSubscription));
      }
      if (state == ConnectorGenerationState.Active &&
          _drainingGenerations.Contains(subscriber.ProviderGenerationId))
      {
        throw new InvalidOperationException(
            $"SIPREC ingress generation '{subscriber.ProviderGenerationId}' is draining and cannot be reactivated.");
      }
      // The state applies to every feed of the same generation.
      foreach (var generationPeer in _subscribers.Values.Where(candidate => SameGeneration(candidate, subscriber)))
        generationPeer.SetGenerationState(state);
    }
  }

  /// <summary>
  /// Stops fresh tenant fan-out for a superseded generation while its live SIP
  /// feeds continue to finish already-routed calls until they close or unbind.
  /// A new scheduler generation must use a distinct ProviderGenerationId.
  /// </summary>
  private void BeginGenerationDrainLocked(string providerGenerationId)
  {
    // Removing from the active set before adding to the draining set keeps the two sets disjoint.
    _activeGenerations.Remove(providerGenerationId);
    _drainingGenerations.Add(providerGenerationId);
    foreach (var subscriber in _subscribers.Values.Where(subscriber =>
        string.Equals(subscriber.ProviderGenerationId, providerGenerationId, StringComparison.Ordinal)))
    {
      subscriber.SetGenerationState(ConnectorGenerationState.Draining);
    }
  }

  /// <summary>
  /// Soft-completes a feed and marks its whole generation draining. Routes the feed owns or holds
  /// reservations on list it as a graceful owner, which keeps those routes off the eviction path
  /// and keeps OwnsRouteLocked true until the feed is removed or releases the route.
  /// </summary>
  private void CompleteAfterQueuedMessages(long subscriberId)
  {
    lock (_gate)
    {
      if (!_subscribers.TryGetValue(subscriberId, out var subscriber))
        return;
      BeginGenerationDrainLocked(subscriber.ProviderGenerationId);
      // Keep ownership of routes this subscriber still serves until its
      // queued messages have drained.
      foreach (var route in _callRoutes.Values)
      {
        if (OwnsRouteLocked(subscriberId, route) ||
            route.HasPendingPrrRecords(subscriberId))
        {
          route.GracefulDrainOwners.Add(subscriberId);
        }
      }
      subscriber.CompleteAfterQueuedMessages();
    }
  }

  /// <summary>
  /// The returned task completes when filter and overload callbacks still running for this
  /// subscriber finish, so a disposer can await their end.
  /// </summary>
  private ValueTask RemoveSubscriber(long subscriberId, Subscriber subscriber)
  {
    lock (_gate)
    {
      RemoveSubscriberLocked(subscriberId);
      return _callbackActivities.TryGetValue(subscriber, out var activity)
          ? new ValueTask(activity.Drained.Task)
          : ValueTask.CompletedTask;
    }
  }

  /// <summary>
  /// The first overload of a batch creates a fresh OverloadsDrained source; asynchronous
  /// continuations keep awaiters from running inline while _gate is held during TrySetResult.
  /// </summary>
  private void AcquireCallbackLocked(Subscriber subscriber, bool overload = false)
  {
    if (!_callbackActivities.TryGetValue(subscriber, out var activity))
    {
      activity = new CallbackActivity();
      _callbackActivities.Add(subscriber, activity);
    }
    activity.Count++;
    if (overload)
    {
      activity.OverloadCount++;
      if (activity.OverloadCount == 1)
      {
        activity.OverloadsDrained = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
      }
    }
  }

  private ValueTask WaitForOverloadCallbacks(Subscriber subscriber)
  {
    lock (_gate)
    {
      return _callbackActivities.TryGetValue(subscriber, out var activity) &&
             activity.OverloadCount > 0
          ? new ValueTask(activity.OverloadsDrained.Task)
          : ValueTask.CompletedTask;
    }
  }

  /// <summary>
  /// Every release pairs with an earlier acquire, so the entry exists. When the count reaches zero
  /// the entry is removed and Drained is signalled; the next acquire creates a new activity with a
  /// new task.
  /// </summary>
  private void ReleaseCallback(Subscriber subscriber, bool overload = false)
  {
    lock (_gate)
    {
      var activity = _callbackActivities[subscriber];
      if (overload && --activity.OverloadCount == 0)
        activity.OverloadsDrained.TrySetResult();
      if (--activity.Count == 0)
      {
        _callbackActivities.Remove(subscriber);
        activity.Drained.TrySetResult();
      }
    }
  }

  /// <summary>
  /// Idempotent. The feed's queue is completed with the error, its routes are released, and its
  /// graceful-drain and provisional PRR ownership are removed from every route. The media timestamp
  /// is dropped once no feed with that generation id remains.
  /// </summary>
  private void RemoveSubscriberLocked(long subscriberId, Exception? error = null)
  {
    if (!_subscribers.TryRemove(subscriberId, out var subscriber))
      return;
    subscriber.Complete(error);
    if (!_subscribers.Values.Any(other => other.ProviderGenerationId == subscriber.ProviderGenerationId))
      _lastAcceptedMedia.Remove(subscriber.ProviderGenerationId);
    foreach (var callId in subscriber.GetCallRoutes())
      ReleaseCallRouteLocked(subscriberId, callId);
    foreach (var route in _callRoutes.Values)
    {
      route.GracefulDrainOwners.Remove(subscriberId);
      route.ClearProvisionalPrrOwner(subscriberId);
    }
  }

  private bool ReleaseCallRoute(long subscriberId, string callId)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(callId);
    lock (_gate)
    {
      return ReleaseCallRouteLocked(subscriberId, callId);
    }
  }

  /// <summary>
  /// Only a delivered reservation of this PRR feed on a route still awaiting open can be rejected.
  /// Provisional owners just lose their reservation. Once a committed owner has no reservation left
  /// and has never accepted, its whole generation leaves the targets and its provider instance is
  /// marked as rejected, making the reservation visible to that instance's later generations.
  /// </summary>
  private bool RejectPendingPrr(long subscriberId, SipRecPrrRecord record)
  {
    ArgumentNullException.ThrowIfNull(record);
    var correlation = record.CorrelationId ?? record.RecordId;
    if (correlation is null)
      return false;
    lock (_gate)
    {
      var key = new CorrelationKey(record.CncId, correlation);
      if (!_correlationRoutes.TryGetValue(key, out var callId) ||
          !_callRoutes.TryGetValue(callId, out var route) ||
          !route.AwaitingOpen ||
          !route.IsPendingPrrRecord(subscriberId, record) ||
          !_subscribers.TryGetValue(subscriberId, out var subscriber) ||
          subscriber.SubscriptionKind != SipRecIngressSubscriptionKind.Prr ||
          (!route.Targets.Any(target => target.Id == subscriberId) &&
           !route.HasProvisionalPrrOwner(subscriberId)))
      {
        return false;
      }
      var wasProvisional = route.HasProvisionalPrrOwner(subscriberId);
      // The reservation is dropped before the checks that follow, so a false result from them
      // still consumes it.
      route.ForgetPendingPrrRecord(subscriberId, record);
      if (wasProvisional)
      {
        // A provisional owner only drops its reservation; it was never routed
        // to the call.
        if (!route.HasPendingPrrRecords(subscriberId))
          route.ClearProvisionalPrrOwner(subscriberId);
        return true;
      }
      if (route.HasAcceptedPrrOwner(subscriberId))
        return false;

      // Once no reservation remains, detach the rejecting generation; a later
      // generation of the same provider may claim the call.
      if (route.HasPendingPrrRecords(subscriberId))
        return false;
      var removedTargets = route.Targets
          .Where(target => SameGeneration(target.Subscriber, subscriber))
          .ToArray();
      route.Targets = route.Targets.Except(removedTargets).ToArray();
      foreach (var target in removedTargets)
      {
        route.ForgetPendingPrrRecords(target.Id);
        target.Subscriber.RemoveCallRoute(callId);
      }
      route.RejectedProviderInstances.Add(subscriber.ProviderInstanceId);
      return true;
    }
  }

  /// <summary>
  /// A provisional owner joins with the targets it stored, keeping only those still registered as
  /// the same object and not already present; the join fails when the owner itself is gone, or when
  /// media feeds were stored but none remain. A committed owner must already be a target. Success
  /// marks the owner accepted, which stops a later reject from detaching its generation.
  /// </summary>
  private bool AcceptPendingPrr(
      long subscriberId,
      SipRecPrrRecord record)
  {
    ArgumentNullException.ThrowIfNull(record);
    var correlation = record.CorrelationId ?? record.RecordId;
    if (correlation is null)
      return false;
    lock (_gate)
    {
      if (!_correlationRoutes.TryGetValue(new CorrelationKey(record.CncId, correlation), out var callId) ||
          !_callRoutes.TryGetValue(callId, out var route) ||
          !route.AwaitingOpen ||
          !route.IsPendingPrrRecord(subscriberId, record) ||
          !_subscribers.TryGetValue(subscriberId, out var subscriber) ||
          subscriber.SubscriptionKind != SipRecIngressSubscriptionKind.Prr)
      {
        return false;
      }

      if (route.GetProvisionalPrrTargets(subscriberId) is { } admittedTargets)
      {
        var newTargets = admittedTargets
            .Where(target => _subscribers.TryGetValue(target.Id, out var current) &&
                             ReferenceEquals(current, target.Subscriber) &&
                             route.Targets.All(existing => existing.Id != target.Id))
            .ToArray();
        if (!newTargets.Any(target => target.Id == subscriberId) ||
            (admittedTargets.Any(target => target.Subscriber.SubscriptionKind ==
                                      SipRecIngressSubscriptionKind.Media) &&
             !newTargets.Any(target => target.Subscriber.SubscriptionKind ==
                                  SipRecIngressSubscriptionKind.Media)))
        {
          return false;
        }
        foreach (var target in newTargets)
          target.Subscriber.AddCallRoute(callId);
        route.Targets = [.. route.Targets, .. newTargets];
        route.ClearProvisionalPrrOwner(subscriberId);
        route.RejectedProviderInstances.Remove(subscriber.ProviderInstanceId);
      }
      else if (!route.Targets.Any(target => target.Id == subscriberId))
      {
        return false;
      }
      route.ForgetPendingPrrRecord(subscriberId, record);
      route.MarkPrrOwnerAccepted(subscriberId);
      return true;
    }
  }

  /// <summary>
  /// Called as the reader yields a PRR. Accept, reject and GetDeliveredPrrRoute all need this mark,
  /// so they only act on records the consumer has seen.
  /// </summary>
  private void MarkPendingPrrDelivered(long subscriberId, SipRecPrrRecord record)
  {
    var correlation = record.CorrelationId ?? record.RecordId;
    if (correlation is null)
      return;
    lock (_gate)
    {
      // Mark delivery both for the routed record and for the pending reservation.
      if (_prrDeliveries.TryGetValue(record, out var deliveries) &&
          deliveries.TryGetValue(subscriberId, out var delivery))
      {
        delivery.Delivered = true;
      }
      var key = new CorrelationKey(record.CncId, correlation);
      if (_correlationRoutes.TryGetValue(key, out var callId) &&
          _callRoutes.TryGetValue(callId, out var route) &&
          route.AwaitingOpen)
      {
        route.MarkPendingPrrDelivered(subscriberId, record);
      }
    }
  }

  private SipRecOwnedCallRoute? GetOwnedCallRoute(long subscriberId, string callId)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(callId);
    lock (_gate)
    {
      // While the route is still pending, only its identity is returned and the call id is null.
      return _callRoutes.TryGetValue(callId, out var route) && OwnsRouteLocked(subscriberId, route)
          ? new SipRecOwnedCallRoute(route.Identity, route.AwaitingOpen ? null : callId)
          : null;
    }
  }

  private SipRecOwnedCallRoute? GetDeliveredPrrRoute(long subscriberId, SipRecPrrRecord record)
  {
    ArgumentNullException.ThrowIfNull(record);
    lock (_gate)
    {
      // Resolves through the identity map, so a record delivered on a reservation still finds the
      // route after it is re-keyed under the real call id, which is then returned.
      return _prrDeliveries.TryGetValue(record, out var deliveries) &&
             deliveries.TryGetValue(subscriberId, out var delivery) &&
             delivery.Delivered &&
             _routeIdentities.TryGetValue(delivery.RouteId, out var identity) &&
             OwnsRouteLocked(subscriberId, identity.Route)
          ? new SipRecOwnedCallRoute(delivery.RouteId,
              identity.Route.AwaitingOpen ? null : identity.CallId)
          : null;
    }
  }

  private bool IsCallRouteRetained(long subscriberId, string routeId)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(routeId);
    lock (_gate)
    {
      return _routeIdentities.TryGetValue(routeId, out var identity) &&
             OwnsRouteLocked(subscriberId, identity.Route);
    }
  }

  /// <summary>
  /// Ownership needs a live registration and either a target slot or graceful-drain membership on
  /// the route.
  /// </summary>
  private bool OwnsRouteLocked(long subscriberId, CallRoute route)
      => _subscribers.ContainsKey(subscriberId) &&
         (route.GracefulDrainOwners.Contains(subscriberId) ||
          route.Targets.Any(target => target.Id == subscriberId));

  /// <summary>
  /// Graceful-drain membership is dropped even when the feed is not a target, in which case the
  /// result is false. Targets is replaced by a new array instead of being edited, and a route left
  /// with only PRR feeds or none is tombstoned. For example, targets {M, P} with M released leaves
  /// {P}, so the route becomes evictable.
  /// </summary>
  private bool ReleaseCallRouteLocked(long subscriberId, string callId)
  {
    if (!_callRoutes.TryGetValue(callId, out var route))
      return false;
    route.GracefulDrainOwners.Remove(subscriberId);
    var index = Array.FindIndex(route.Targets, target => target.Id == subscriberId);
    if (index < 0)
      return false;
    route.Targets[index].Subscriber.RemoveCallRoute(callId);
    route.ForgetPendingPrrRecords(subscriberId);
    var remaining = route.Targets.Where((_, candidateIndex) => candidateIndex != index).ToArray();
    var tombstone = route.TombstoneNode;
    if (remaining.All(target => target.Subscriber.SubscriptionKind == SipRecIngressSubscriptionKind.Prr) &&
        tombstone is null)
    {
      tombstone = _tombstoneOrder.AddLast(callId);
    }
    route.Targets = remaining;
    route.TombstoneNode = tombstone;
    return true;
  }

  private bool TryEvictOldestTombstoneLocked()
  {
    // Routes with graceful-drain owners are skipped; at most one route is evicted per call.
    for (var node = _tombstoneOrder.First; node is not null; node = node.Next)
    {
      if (_callRoutes[node.Value].GracefulDrainOwners.Count > 0)
        continue;
      return RemoveCallRouteLocked(node.Value);
    }
    return false;
  }

  private bool HasEvictableTombstoneLocked()
      => _tombstoneOrder.Any(callId => _callRoutes[callId].GracefulDrainOwners.Count == 0);

  private bool RemoveCallRouteLocked(string callId)
  {
    if (!_callRoutes.TryGetValue(callId, out var route))
      return false;
    // Only a correlation this route still owned is retired.
    var removedCorrelation = DetachRouteLocked(callId, route);
    if (removedCorrelation && route.Correlation is { } correlation)
      MarkRetiredCorrelationLocked(correlation);
    return true;
  }

  private void MarkRetiredCorrelationLocked(CorrelationKey correlationId)
  {
    // Re-retiring moves the key to the newest position. The set is trimmed from the oldest end;
    // with capacity 2, retiring a, b, then c removes a.
    ForgetRetiredCorrelationLocked(correlationId);
    var node = _retiredCorrelationOrder.AddLast(correlationId);
    _retiredCorrelations.Add(correlationId, node);
    while (_retiredCorrelations.Count > _callRouteCapacity &&
           _retiredCorrelationOrder.First is { } oldest)
    {
      _retiredCorrelationOrder.RemoveFirst();
      _retiredCorrelations.Remove(oldest.Value);
    }
  }

  private void ForgetRetiredCorrelationLocked(CorrelationKey correlationId)
  {
    if (_retiredCorrelations.Remove(correlationId, out var node))
      _retiredCorrelationOrder.Remove(node);
  }

  /// <summary>
  /// PRR records carry no call id and get null.
  /// </summary>
  private static string? GetCallId(SipRecIngressMessage message) => message switch
  {
    SipRecCallEvent e => e.Call.CallId,
    SipRecMediaFrame m => m.CallId,
    _ => null
  };

  private readonly record struct SubscriberTarget(long Id, Subscriber Subscriber);

  /// <summary>
  /// Holds one subscription's bounded queue and live callbacks. The channel stores either a message
  /// or a PRR key; PRR bodies live in _pendingPrr, so a newer record with the same key replaces the
  /// queued body without taking another slot.
  /// </summary>
  private sealed class Subscriber
  {
    private readonly Channel<QueuedMessage> _channel;
    /// <summary>
    /// Guards this feed's queue state separately from the router's _gate.
    /// </summary>
    private readonly object _gate;
    private readonly SipRecIngressSubscriptionOptions _identity;
    private readonly HashSet<string> _callRoutes = new(StringComparer.Ordinal);
    private readonly Dictionary<CorrelationKey, SipRecPrrRecord> _pendingPrr = new(CorrelationKeyComparer.Instance);
    private readonly int _mediaCapacity;
    private Func<SipRecTenantRouting, bool>? _routingFilter;
    private Action<SipRecIngressSubscriberOverload>? _overloadCallback;
    private long _nextAnonymousPrrKey;
    private int _generationState;
    private int _queuedCount;
    private bool _completed;
    private bool _quiescing;

    public Subscriber(
        Channel<QueuedMessage> channel,
        SipRecIngressSubscriptionOptions options)
    {
      _channel = channel;
      _gate = new object();
      // Keep identity independent from live filter/callback lifecycle state.
      _identity = options with
      {
        TenantRoutingFilter = static _ => false,
        OnOverload = null
      };
      _routingFilter = options.TenantRoutingFilter;
      _overloadCallback = options.OnOverload;
      // Reserves a tenth of capacity, at least 1 and at most 10000, for non-media messages. For
      // example, capacity 100 allows 90 media frames and capacity 200000 allows 190000.
      _mediaCapacity = options.Capacity - Math.Max(1, Math.Min(10000, options.Capacity / 10));
      _generationState = (int)options.GenerationState;
    }

    public string SubscriberId => _identity.SubscriberId;
    public string ProviderInstanceId => _identity.ProviderInstanceId;
    public string ProviderGenerationId => _identity.ProviderGenerationId;
    public SipRecIngressSubscriptionKind SubscriptionKind => _identity.SubscriptionKind;
    public long GenerationOrder { get; set; }
    public Action<SipRecIngressSubscriberOverload>? OverloadCallback => _overloadCallback;
    public Func<SipRecTenantRouting, bool>? RoutingFilter => _routingFilter;
    public ConnectorGenerationState GenerationState
        => (ConnectorGenerationState)Volatile.Read(ref _generationState);
    public bool IsActive => GenerationState == ConnectorGenerationState.Active;

    public bool Accepts(SipRecIngressMessageKind kind)
    {
      // A quiescing feed accepts nothing, so publishing skips it while its reader drains.
      return !Volatile.Read(ref _quiescing) && SubscriptionKind switch
      {
        SipRecIngressSubscriptionKind.Media => kind is SipRecIngressMessageKind.CallOpened or
            SipRecIngressMessageKind.CallUpdated or SipRecIngressMessageKind.CallEnded or
            SipRecIngressMessageKind.MediaFrame,
        SipRecIngressSubscriptionKind.Prr => kind == SipRecIngressMessageKind.PrrRecord,
        _ => false
      };
    }

    public void SetGenerationState(ConnectorGenerationState state)
        => Volatile.Write(ref _generationState, (int)state);

    public void AddCallRoute(string callId) => _callRoutes.Add(callId);

    public void RemoveCallRoute(string callId) => _callRoutes.Remove(callId);

    public string[] GetCallRoutes() => [.. _callRoutes];

    public SipRecIngressSubscriberSnapshot Snapshot(int inFlightCallbacks)
    {
      lock (_gate)
      {
        return new SipRecIngressSubscriberSnapshot(
            SubscriberId,
            ProviderInstanceId,
            ProviderGenerationId,
            GenerationState,
            SubscriptionKind,
            _queuedCount,
            _callRoutes.Count,
            inFlightCallbacks);
      }
    }

    /// <summary>
    /// Returns null when the message was queued, a queued PRR was replaced, or the feed is already
    /// completed. Media frames are counted against the shared _queuedCount; with capacity 100, the
    /// 91st queued item refuses media frames while call events can still use the remaining 10
    /// slots.
    /// </summary>
    public SipRecIngressSubscriberOverload? TryPublish(
        SipRecIngressMessage message,
        out SipRecPrrRecord? supersededPrr)
    {
      supersededPrr = null;
      lock (_gate)
      {
        if (_completed)
          return null;
        if (message.Kind == SipRecIngressMessageKind.MediaFrame)
        {
          if (_queuedCount >= _mediaCapacity ||
              !_channel.Writer.TryWrite(new QueuedMessage(message, null)))
          {
            return CreateOverload(SipRecIngressSubscriberOverloadReason.MediaCapacityReserved, message.Kind);
          }
          _queuedCount++;
          return null;
        }
        if (message is SipRecPrrRecord prr)
        {
          // Records with the same key replace each other while queued; the replaced body is
          // returned so the router can drop its reservation.
          var key = ResolvePrrKey(prr);
          if (_pendingPrr.ContainsKey(key))
          {
            supersededPrr = _pendingPrr[key];
            _pendingPrr[key] = prr;
            return null;
          }
          _pendingPrr.Add(key, prr);
          // TryWrite fails when the queue is full or the writer is completed; removing the key
          // keeps no orphaned body behind.
          if (!_channel.Writer.TryWrite(new QueuedMessage(null, key)))
          {
            _pendingPrr.Remove(key);
            return CreateOverload(SipRecIngressSubscriberOverloadReason.PrrQueueFull, message.Kind);
          }
          _queuedCount++;
          return null;
        }
        if (_channel.Writer.TryWrite(new QueuedMessage(message, null)))
        {
          _queuedCount++;
          return null;
        }
        return CreateOverload(SipRecIngressSubscriberOverloadReason.Full, message.Kind);
      }
    }

    /// <summary>
    /// Returns null for a completed feed or a PRR key whose body is gone, and the reader skips
    /// those entries. The count is clamped so it cannot go below zero.
    /// </summary>
    private SipRecIngressMessage? TakeMessage(QueuedMessage queued)
    {
      lock (_gate)
      {
        if (_completed)
          return null;
        SipRecIngressMessage message;
        if (queued.PrrKey is { } key)
        {
          if (!_pendingPrr.Remove(key, out var prr))
            return null;
          message = prr;
        }
        else
        {
          message = queued.Message!;
        }
        _queuedCount = Math.Max(0, _queuedCount - 1);
        return message;
      }
    }

    /// <summary>
    /// Clears live delegates and pending bodies, completes the writer with the error, and discards
    /// whatever is still queued, so the reader ends at once, throwing when an error was given.
    /// </summary>
    public void Complete(Exception? error)
    {
      lock (_gate)
      {
        _completed = true;
        _routingFilter = null;
        _overloadCallback = null;
        _pendingPrr.Clear();
        _channel.Writer.TryComplete(error);
        while (_channel.Reader.TryRead(out _)) { }
        _queuedCount = 0;
      }
    }

    /// <summary>
    /// Stops accepting new messages while letting the reader drain what is
    /// already queued.
    /// </summary>
    public void CompleteAfterQueuedMessages()
    {
      // No-op once completed or quiescing. Completing the writer makes later TryWrite calls fail
      // while already queued items can still be read.
      lock (_gate)
      {
        if (_completed || _quiescing)
          return;
        _quiescing = true;
        _routingFilter = null;
        _overloadCallback = null;
        _channel.Writer.TryComplete(null);
      }
    }

    /// <summary>
    /// Unwraps queued entries into messages, skipping entries TakeMessage no longer resolves.
    /// </summary>
    public async IAsyncEnumerable<SipRecIngressMessage> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
      await foreach (var queued in _channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
      {
        var message = TakeMessage(queued);
        if (message is null)
          continue;
        yield return message;
      }
    }

    private CorrelationKey ResolvePrrKey(SipRecPrrRecord record)
    {
      // RecordId takes precedence over CorrelationId, and the prefixes keep the two key spaces
      // apart. Records with neither get a counter value, so they never replace one another.
      var tenantId = record.CncId;
      string discriminator;
      if (record.RecordId is { } recordId)
        discriminator = "record:" + recordId;
      else if (record.CorrelationId is { } correlationId)
        discriminator = "call:" + correlationId;
      else
        discriminator = $"anonymous:{Interlocked.Increment(ref _nextAnonymousPrrKey)}";
      return new CorrelationKey(tenantId, discriminator);
    }

    private SipRecIngressSubscriberOverload CreateOverload(
        SipRecIngressSubscriberOverloadReason reason,
        SipRecIngressMessageKind kind)
    {
      return new SipRecIngressSubscriberOverload(
          SubscriberId,
          ProviderInstanceId,
          ProviderGenerationId,
          reason,
          kind,
          _queuedCount,
          _identity.Capacity);
    }
  }

  /// <summary>
  /// One-shot lease on a subscriber's filter, holding one callback activity count until Evaluate
  /// runs.
  /// </summary>
  private sealed class RoutingFilterLease
  {
    private readonly SipRecIngressRouter _router;
    private readonly SipRecTenantRouting? _routing;
    private readonly bool _ownedPendingCall;
    private Func<SipRecTenantRouting, bool>? _callback;

    public RoutingFilterLease(
        SipRecIngressRouter router,
        Subscriber subscriber,
        Func<SipRecTenantRouting, bool> callback,
        SipRecTenantRouting? routing,
        bool ownedPendingCall)
    {
      _router = router;
      _routing = routing;
      _ownedPendingCall = ownedPendingCall;
      _callback = callback;
      Subscriber = subscriber;
    }

    public Subscriber Subscriber { get; }

    public bool Evaluate()
    {
      try
      {
        // Outside an owned pending call, a feed that stopped accepting fresh work by the time of
        // evaluation counts as unmatched.
        if (!_ownedPendingCall && !_router.AcceptsFreshWork(Subscriber))
          return false;
        return _callback?.Invoke(_routing!) == true;
      }
      catch
      {
        // A throwing filter counts as no match. The finally block drops the delegate and releases
        // the activity count.
        return false;
      }
      finally
      {
        _callback = null;
        _router.ReleaseCallback(Subscriber);
      }
    }
  }

  /// <summary>
  /// One-shot lease on an overload callback, holding one callback and one overload count until
  /// Invoke runs.
  /// </summary>
  private sealed class OverloadCallbackLease
  {
    private readonly SipRecIngressRouter _router;
    private readonly Subscriber _subscriber;
    private readonly SipRecIngressSubscriberOverload _overload;
    private Action<SipRecIngressSubscriberOverload>? _callback;

    public OverloadCallbackLease(
        SipRecIngressRouter router,
        Subscriber subscriber,
        Action<SipRecIngressSubscriberOverload> callback,
        SipRecIngressSubscriberOverload overload)
    {
      _router = router;
      _subscriber = subscriber;
      _overload = overload;
      _callback = callback;
    }

    public void Invoke()
    {
      try
      {
        // Exceptions from the callback are swallowed so the remaining callbacks in PublishAsync's
        // finally block still run.
        _callback?.Invoke(_overload);
      }
      catch
      {
      }
      finally
      {
        _callback = null;
        _router.ReleaseCallback(_subscriber, overload: true);
      }
    }
  }

  /// <summary>
  /// Pairs a tenant value with a call or record discriminator; PRR keys fill it with CncId and a
  /// prefixed discriminator.
  /// </summary>
  private readonly record struct CorrelationKey(string TenantId, string CallId);

  private sealed class CorrelationKeyComparer : IEqualityComparer<CorrelationKey>
  {
    public static CorrelationKeyComparer Instance { get; } = new();
    /// <summary>
    /// Both parts compare ignoring case, and GetHashCode hashes them the same way.
    /// </summary>
    public bool Equals(CorrelationKey x, CorrelationKey y)
        => string.Equals(x.TenantId, y.TenantId, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(x.CallId, y.CallId, StringComparison.OrdinalIgnoreCase);
    public int GetHashCode(CorrelationKey obj)
    {
      return HashCode.Combine(
          StringComparer.OrdinalIgnoreCase.GetHashCode(obj.TenantId),
          StringComparer.OrdinalIgnoreCase.GetHashCode(obj.CallId));
    }
  }

  /// <summary>
  /// One call's ownership: its targets, correlation, tombstone position and pending-PRR
  /// bookkeeping.
  /// </summary>
  private sealed class CallRoute(SubscriberTarget[] targets, CorrelationKey? correlation)
  {
    /// <summary>
    /// Weak references to reserved PRR records for each owner, the targets provisional owners add
    /// on accept, and owners that already accepted.
    /// </summary>
    private readonly Dictionary<long, List<PendingPrrRecord>> _pendingPrrRecords = [];
    private readonly Dictionary<long, SubscriberTarget[]> _provisionalPrrTargets = [];
    private readonly HashSet<long> _acceptedPrrOwners = [];
    /// <summary>
    /// Random and fixed for the object's lifetime, so it survives re-keying from a pending key to a
    /// call id.
    /// </summary>
    public string Identity { get; } = Guid.NewGuid().ToString("N");
    public SubscriberTarget[] Targets { get; set; } = targets;
    public CorrelationKey? Correlation { get; } = correlation;
    public LinkedListNode<string>? TombstoneNode { get; set; }
    public bool AwaitingOpen { get; set; }
    public HashSet<long> GracefulDrainOwners { get; } = [];

    /// <summary>
    /// Remembers a PRR reserved for an owner of this pending route, optionally
    /// with the targets that owner adds to the route when it accepts.
    /// </summary>
    public void RememberPendingPrrRecord(
        long subscriberId,
        SipRecPrrRecord record,
        SubscriberTarget[]? provisionalTargets = null)
    {
      // Collected records are pruned before adding. A later provisional target set replaces the
      // earlier one for that owner.
      if (!_pendingPrrRecords.TryGetValue(subscriberId, out var records))
        _pendingPrrRecords.Add(subscriberId, records = []);
      records.RemoveAll(pending => !pending.IsAlive);
      records.Add(new PendingPrrRecord(record));
      if (provisionalTargets is not null)
        _provisionalPrrTargets[subscriberId] = provisionalTargets;
    }

    public void MarkPendingPrrDelivered(long subscriberId, SipRecPrrRecord record)
    {
      if (_pendingPrrRecords.TryGetValue(subscriberId, out var records))
      {
        // Marks only the entry that references this exact record object.
        records.FirstOrDefault(pending => pending.Matches(record))?.MarkDelivered();
      }
    }

    /// <summary>
    /// Only delivered reservations count, so a feed cannot accept or reject a record its reader has
    /// not yielded.
    /// </summary>
    public bool IsPendingPrrRecord(long subscriberId, SipRecPrrRecord record)
        => _pendingPrrRecords.TryGetValue(subscriberId, out var records) &&
           records.Any(pending => pending.Delivered && pending.Matches(record));

    public bool HasPendingPrrRecords(long subscriberId)
        => _pendingPrrRecords.TryGetValue(subscriberId, out var records) &&
           records.Any(pending => pending.IsAlive);

    public void ForgetPendingPrrRecord(long subscriberId, SipRecPrrRecord record)
    {
      if (!_pendingPrrRecords.TryGetValue(subscriberId, out var records))
        return;
      // Also prunes collected records, and drops the owner's entry once it is empty.
      records.RemoveAll(pending => !pending.IsAlive || pending.Matches(record));
      if (records.Count == 0)
        _pendingPrrRecords.Remove(subscriberId);
    }

    /// <summary>
    /// Removes every PRR trace of an owner, including its accepted mark.
    /// </summary>
    public void ForgetPendingPrrRecords(long subscriberId)
    {
      _pendingPrrRecords.Remove(subscriberId);
      _provisionalPrrTargets.Remove(subscriberId);
      _acceptedPrrOwners.Remove(subscriberId);
    }

    public bool HasProvisionalPrrOwner(long subscriberId)
        => _provisionalPrrTargets.ContainsKey(subscriberId);

    public SubscriberTarget[]? GetProvisionalPrrTargets(long subscriberId)
        => _provisionalPrrTargets.GetValueOrDefault(subscriberId);

    /// <summary>
    /// Also removes the owner's remaining reservations.
    /// </summary>
    public void ClearProvisionalPrrOwner(long subscriberId)
    {
      _provisionalPrrTargets.Remove(subscriberId);
      _pendingPrrRecords.Remove(subscriberId);
    }

    public void MarkPrrOwnerAccepted(long subscriberId) => _acceptedPrrOwners.Add(subscriberId);
    public bool HasAcceptedPrrOwner(long subscriberId) => _acceptedPrrOwners.Contains(subscriberId);

    public void ClearPendingPrrRecords()
    {
      _pendingPrrRecords.Clear();
      _provisionalPrrTargets.Clear();
      _acceptedPrrOwners.Clear();
    }

    private sealed class PendingPrrRecord(SipRecPrrRecord record)
    {
      /// <summary>
      /// The reservation vanishes when the record is collected; matching is by reference, not by
      /// value.
      /// </summary>
      private readonly WeakReference<SipRecPrrRecord> _reference = new(record);
      public bool Delivered { get; private set; }
      public bool IsAlive => _reference.TryGetTarget(out _);
      public bool Matches(SipRecPrrRecord candidate)
          => _reference.TryGetTarget(out var record) && ReferenceEquals(record, candidate);
      public void MarkDelivered() => Delivered = true;
    }
    public HashSet<string> RejectedProviderInstances { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Ended { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public long LastSequence { get; set; }
  }

  private sealed class CallbackActivity
  {
    public int Count { get; set; }
    public int OverloadCount { get; set; }
    /// <summary>
    /// Created on the first overload of a batch; WaitForOverloadCallbacks reads it only while
    /// OverloadCount is above zero.
    /// </summary>
    public TaskCompletionSource OverloadsDrained { get; set; } = null!;
    public TaskCompletionSource Drained { get; } = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
  }

  /// <summary>
  /// Delivered stays false until the reader yields the record.
  /// </summary>
  private sealed class DeliveredPrrRoute(string routeId)
  {
    public string RouteId { get; } = routeId;
    public bool Delivered { get; set; }
  }

  /// <summary>
  /// Exactly one field is set: a message, or the key of a PRR body held in the subscriber's pending
  /// map.
  /// </summary>
  private readonly record struct QueuedMessage(SipRecIngressMessage? Message, CorrelationKey? PrrKey);

  /// <summary>
  /// Public handle for one registration that forwards to closures bound to its subscription id.
  /// After disposal _unsubscribe is null, and calls routed to the removed id find nothing.
  /// </summary>
  private sealed class Subscription(
      Subscriber subscriber,
      Func<string, bool> releaseCallRoute,
      Action<SipRecPrrRecord> markPendingPrrDelivered,
      Func<SipRecPrrRecord, bool> acceptPendingPrr,
      Func<SipRecPrrRecord, bool> rejectPendingPrr,
      Func<string, SipRecOwnedCallRoute?> getOwnedCallRoute,
      Func<SipRecPrrRecord, SipRecOwnedCallRoute?> getDeliveredPrrRoute,
      Func<string, bool> isCallRouteRetained,
      Action<ConnectorGenerationState> setGenerationState,
      Action completeAfterQueuedMessages,
      Func<ValueTask> waitForOverloadCallbacks,
      Func<ValueTask> unsubscribe) : ISipRecIngressCallOwnershipSubscription, ISipRecPrrReservationSubscription,
      ISipRecIngressDrainableSubscription, ISipRecIngressSubscription
  {
    private readonly object _disposeGate = new();
    private Subscriber _subscriber = subscriber;
    private Func<string, bool> _releaseCallRoute = releaseCallRoute;
    private Action<SipRecPrrRecord> _markPendingPrrDelivered = markPendingPrrDelivered;
    private Func<SipRecPrrRecord, bool> _acceptPendingPrr = acceptPendingPrr;
    private Func<SipRecPrrRecord, bool> _rejectPendingPrr = rejectPendingPrr;
    private Func<string, SipRecOwnedCallRoute?> _getOwnedCallRoute = getOwnedCallRoute;
    private Func<SipRecPrrRecord, SipRecOwnedCallRoute?> _getDeliveredPrrRoute = getDeliveredPrrRoute;
    private Func<string, bool> _isCallRouteRetained = isCallRouteRetained;
    private Action<ConnectorGenerationState> _setGenerationState = setGenerationState;
    private Action _completeAfterQueuedMessages = completeAfterQueuedMessages;
    private Func<ValueTask> _waitForOverloadCallbacks = waitForOverloadCallbacks;
    private Func<ValueTask>? _unsubscribe = unsubscribe;
    private Task? _disposeTask;
    private int _readerStarted;
    public string ProviderInstanceId => _subscriber.ProviderInstanceId;
    public string ProviderGenerationId => _subscriber.ProviderGenerationId;
    public ConnectorGenerationState GenerationState => _subscriber.GenerationState;

    public void SetGenerationState(ConnectorGenerationState state)
    {
      // After disposal, Draining is ignored and any other state throws.
      if (state == ConnectorGenerationState.Draining && Volatile.Read(ref _unsubscribe) is null)
        return;
      ObjectDisposedException.ThrowIf(Volatile.Read(ref _unsubscribe) is null, this);
      _setGenerationState(state);
    }
    public bool ReleaseCallRoute(string callId) => _releaseCallRoute(callId);
    public bool AcceptPendingPrr(SipRecPrrRecord record) => _acceptPendingPrr(record);
    public bool RejectPendingPrr(SipRecPrrRecord record) => _rejectPendingPrr(record);
    public SipRecOwnedCallRoute? GetOwnedCallRoute(string callId) => _getOwnedCallRoute(callId);
    public SipRecOwnedCallRoute? GetDeliveredPrrRoute(SipRecPrrRecord record)
        => _getDeliveredPrrRoute(record);
    public bool IsCallRouteRetained(string routeId) => _isCallRouteRetained(routeId);
    public void CompleteAfterQueuedMessages() => _completeAfterQueuedMessages();

    /// <summary>
    /// Streams queued messages to the single reader and releases the
    /// subscription when reading ends.
    /// </summary>
    public async IAsyncEnumerable<SipRecIngressMessage> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
      // A second ReadAllAsync call throws, even after the first reader has finished.
      if (Interlocked.Exchange(ref _readerStarted, 1) != 0)
      {
        throw new InvalidOperationException(
            "An ingress subscription supports exactly one reader.");
      }
      try
      {
        await foreach (var subscriberMessage in _subscriber.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
          if (subscriberMessage is SipRecPrrRecord prr)
            _markPendingPrrDelivered(prr);
          if (subscriberMessage is SipRecCallEnded)
          {
            // Let pending overload callbacks for this subscriber finish before
            // handing out the end of the call.
            await _waitForOverloadCallbacks().ConfigureAwait(false);
          }
          yield return subscriberMessage;
        }
      }
      finally
      {
        // However reading ends, whether by completion, cancellation or the consumer stopping, the
        // subscription is removed and awaited.
        await DisposeAsync().ConfigureAwait(false);
      }
    }

    public ValueTask DisposeAsync()
    {
      lock (_disposeGate)
      {
        // Exchange hands the unsubscribe delegate out once, and the lock makes concurrent callers
        // share the same task.
        _disposeTask ??= Interlocked.Exchange(ref _unsubscribe, null)?.Invoke().AsTask()
                         ?? Task.CompletedTask;
        return new ValueTask(_disposeTask);
      }
    }
  }
}
