/*
 * Connects each listening socket to the endpoint map and routes incoming i3 events to a consumer
 * generation, while tracking which generation owns each call. A listener built by
 * StartBindingAsync raises events through ListenerBinding.Forward into RouteFromBinding.
 * RouteFromBinding finds the endpoint for the socket and path under _gate, checks the admitted
 * mapping id and any retired owners, then hands off to Route. Route picks or reuses a
 * CallOwnership, calls the consumer handler outside the lock, and writes the outcome back under
 * the lock. Retired owners from earlier reconciles keep rejecting events for moved calls until
 * their entries expire or a new StartCall is accepted.
 */
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.SIPY.Services;
using Serilog;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Listener bindings, call-ownership bookkeeping, and bundle scope routing
/// for <see cref="I3EndpointRegistry"/>.
/// </summary>
public sealed partial class I3EndpointRegistry
{
    /// <summary>
    /// Identity of one listening socket. Record struct equality compares all three fields, so the
    /// same address and port with a different TLS mode is a different key.
    /// </summary>
    private readonly record struct SocketKey(string ListenAddress, int Port, bool UseTls);

    /// <summary>
    /// Pairs a started listener with its socket key. Forward is the handler attached to the
    /// listener's EventReceived, and DisposeBindingAsync detaches it.
    /// </summary>
    private sealed class ListenerBinding
    {
        public ListenerBinding(SocketKey key, II3EndpointListener listener)
        {
            Key = key;
            Listener = listener;
        }

        public SocketKey Key { get; }

        public II3EndpointListener Listener { get; }

        /// <summary>
        /// Assigned in StartBindingAsync before Forward is subscribed; Forward dereferences it
        /// without a null check.
        /// </summary>
        public Func<SocketKey, string?, string?, I3LogEvent, bool>? Route { get; set; }

        /// <summary>
        /// Prepends the binding's own key, so the routing callback knows which socket the event
        /// arrived on.
        /// </summary>
        public bool Forward(string path, string? admittedMapping, I3LogEvent evt) =>
            Route!(Key, path, admittedMapping, evt);
    }
    private static bool SocketBindingsConflict(SocketKey left, SocketKey right) =>
        left.Port == right.Port && AddressesOverlap(left.ListenAddress, right.ListenAddress);

    private static SocketKey ToSocketKey(I3EndpointConfiguration configuration) =>
        new(configuration.ListenAddress, configuration.Port, configuration.UseTls);

    /// <summary>
    /// A configured path of "/" matches every request path. Any other path is compared
    /// case-insensitively after trailing slashes are removed from the request, so "/a" matches
    /// "/A/" but not "/a/b".
    /// </summary>
    private static bool PathMatches(string configured, string? actual) =>
        configured == "/"
        || string.Equals(configured, NormalizeRequestPath(actual), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty and "/" all collapse to "/", and "/x//" becomes "/x".
    /// </summary>
    private static string NormalizeRequestPath(string? path) =>
        string.IsNullOrEmpty(path) || path == "/" ? "/" : path.TrimEnd('/');

    /// <summary>
    /// Events that can finish a call. RecordDelivery marks an ownership Completed only after one of
    /// these has been accepted.
    /// </summary>
    private static bool IsTerminal(string eventType) =>
        string.Equals(eventType, "EndCall", StringComparison.OrdinalIgnoreCase)
        || string.Equals(eventType, "CDRtype1", StringComparison.OrdinalIgnoreCase);

    private static bool IsCallStart(string eventType) =>
        string.Equals(eventType, "StartCall", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes one information entry per event, but only when the endpoint's LogEvents setting is
    /// on. Event type and call key are passed through I3EventLogSummary instead of being logged
    /// raw.
    /// </summary>
    private void LogRoutedEvent(
        I3EndpointConfiguration configuration,
        I3LogEvent evt,
        string providerGenerationId,
        bool accepted)
    {
        if (!configuration.LogEvents)
        {
            return;
        }

        _logger.Information(
            "[i3] Routed event: ProviderInstanceId={ProviderInstanceId}; GenerationId={ProviderGenerationId}; Event={EventType}; CallKey={CallKey}; Accepted={Accepted}",
            configuration.ProviderInstanceId,
            providerGenerationId,
            I3EventLogSummary.EventType(evt.EventType),
            I3EventLogSummary.CallKey(evt.CallIdentifier),
            accepted);
    }

    /// <summary>
    /// Drops ownership entries that are completed, are not waiting on a replacement StartCall, and
    /// have been idle for at least the endpoint's CorrelationRetention. With a 300 s retention, a
    /// completed call last seen at t is removed by the first call where now is t+300 s or later.
    /// Called with _gate held.
    /// </summary>
    private static void RemoveExpiredCallOwnersLocked(EndpointState endpoint, DateTimeOffset now)
    {
        var expired = endpoint.CallOwners
            .Where(pair => pair.Value.CanExpire
                && now - pair.Value.LastSeenAt >= endpoint.Configuration.CorrelationRetention)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var callId in expired)
        {
            endpoint.CallOwners.Remove(callId);
        }
    }

    /// <summary>
    /// Sums call entries on both live and retired endpoints, so retired calls still use up
    /// _maxTrackedCallEntries. Calls carried into a replacement endpoint also sit in a retired
    /// group and are counted twice.
    /// </summary>
    private int TrackedCallEntryCountLocked() =>
        _endpoints.Values.Sum(endpoint => endpoint.CallOwners.Count)
        + _retiredEndpointOwners.Sum(endpoint => endpoint.CallOwners.Count);

    /// <summary>
    /// Returns true when the event belongs to a call still owned by a retired endpoint on a
    /// conflicting socket with a matching path, so it must not reach the current mapping. A
    /// StartCall for a completed retired call is allowed through and marks the owner
    /// PendingReplacementStart. Any other event for a retired call is rejected, including a
    /// StartCall while the old call is unfinished.
    /// </summary>
    private bool RejectRetiredCallLocked(
        SocketKey key,
        string? path,
        I3LogEvent evt,
        DateTimeOffset now)
    {
        // Retired owners are swept from this path at most once a minute.
        // SweepExpiredRetiredOwnersLocked sets the next sweep time.
        if (now >= _nextRetiredOwnerSweepAt)
        {
            SweepExpiredRetiredOwnersLocked(now);
        }

        // An event with a blank id cannot match a retired owner, so it passes this check; Route
        // then rejects it for having no call id.
        var callKey = string.IsNullOrWhiteSpace(evt.CallIdentifier)
            ? null
            : evt.CallIdentifier.Trim();
        if (callKey is null)
        {
            return false;
        }

        CallOwnership? ownership = null;
        foreach (var retired in _retiredEndpointOwners)
        {
            if (!SocketBindingsConflict(ToSocketKey(retired.Configuration), key)
                || !PathMatches(retired.Configuration.Path, path)
                || !retired.CallOwners.TryGetValue(callKey, out var candidate))
            {
                continue;
            }

            // The first match is kept, but any owner that is not Completed replaces it, so an
            // unfinished retired call takes precedence over a finished one.
            ownership ??= candidate;
            if (!candidate.Completed)
            {
                ownership = candidate;
            }
        }

        if (ownership is not null)
        {
            var replacementStart = ownership.Completed && IsCallStart(evt.EventType);
            if (!replacementStart)
            {
                // A completed owner already waiting on its replacement start is only kept alive.
                // RejectDelivery would record a failed fingerprint and clear Completed.
                if (ownership.PendingReplacementStart && ownership.Completed)
                {
                    ownership.LastSeenAt = now;
                }
                else
                {
                    ownership.RejectDelivery(evt, now);
                }

                _logger.Warning(
                    "Rejected i3 event {EventType} for call {CallKey}; its previous connector-instance endpoint was retired",
                    I3EventLogSummary.EventType(evt.EventType),
                    I3EventLogSummary.CallKey(callKey));
                return true;
            }
        }

        // Reached for a StartCall on a completed retired call. The flag stops the entry from
        // expiring while the replacement start is delivered.
        if (ownership is not null && IsCallStart(evt.EventType))
        {
            ownership.PendingReplacementStart = true;
            ownership.LastSeenAt = now;
        }

        return false;
    }

    /// <summary>
    /// Applies the same expiry rule as RemoveExpiredCallOwnersLocked to every retired group, using
    /// that group's own CorrelationRetention. Groups left with no calls are dropped entirely.
    /// </summary>
    private void SweepExpiredRetiredOwnersLocked(DateTimeOffset now)
    {
        foreach (var retired in _retiredEndpointOwners)
        {
            var expired = retired.CallOwners
                .Where(pair => pair.Value.CanExpire
                    && now - pair.Value.LastSeenAt >= retired.Configuration.CorrelationRetention)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var callId in expired)
            {
                retired.CallOwners.Remove(callId);
            }
        }

        _retiredEndpointOwners.RemoveAll(retired => retired.CallOwners.Count == 0);
        // Schedules the next sweep from RejectRetiredCallLocked one minute from now.
        _nextRetiredOwnerSweepAt = now.AddMinutes(1);
    }

    /// <summary>
    /// Once a replacement StartCall has been accepted on the current endpoint, the call no longer
    /// belongs to any retired endpoint on a conflicting socket with a matching path. Those entries
    /// are removed, and groups left empty are discarded.
    /// </summary>
    private void RemoveRetiredCallOwnersLocked(SocketKey key, string? path, string callId)
    {
        foreach (var retired in _retiredEndpointOwners.Where(retired =>
                     SocketBindingsConflict(ToSocketKey(retired.Configuration), key)
                     && PathMatches(retired.Configuration.Path, path)))
        {
            retired.CallOwners.Remove(callId);
        }

        _retiredEndpointOwners.RemoveAll(retired => retired.CallOwners.Count == 0);
    }

    /// <summary>
    /// Detaches Forward before disposing the listener, so the listener stops raising into routing
    /// as it shuts down.
    /// </summary>
    private static async ValueTask DisposeBindingAsync(ListenerBinding binding)
    {
        binding.Listener.EventReceived -= binding.Forward;
        await binding.Listener.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Creates and starts a listener for one socket. The bundle-scope resolver and route callback
    /// are wired before StartAsync, so the listener never runs without them. If start fails or is
    /// cancelled, the binding is disposed and the exception rethrown, so the caller never gets a
    /// half-started listener.
    /// </summary>
    private async Task<ListenerBinding> StartBindingAsync(SocketKey key, CancellationToken cancellationToken)
    {
        var listener = _listenerFactory.Create();
        listener.ResolveBundleScope = path => ResolveBundleScope(key, path);
        var binding = new ListenerBinding(key, listener)
        {
            Route = (socket, path, mapping, evt) => RouteFromBinding(socket, path, mapping, evt)
        };
        listener.EventReceived += binding.Forward;
        try
        {
            await listener.StartAsync(key.ListenAddress, key.Port, key.UseTls, cancellationToken).ConfigureAwait(false);
            return binding;
        }
        catch
        {
            await DisposeBindingAsync(binding).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns the MappingId of the endpoint whose exact socket key and path match, or null when
    /// none does. ValidateConfigurations rejects configurations in which two host-owned endpoints
    /// could match the same socket and path.
    /// </summary>
    private string? ResolveBundleScope(SocketKey key, string? path)
    {
        lock (_gate)
        {
            return _endpoints.Values.SingleOrDefault(item =>
                ToSocketKey(item.Configuration) == key && PathMatches(item.Configuration.Path, path))?.MappingId;
        }
    }

    /// <summary>
    /// Entry point for events from a listener. The endpoint is found by exact socket and path, and
    /// the mapping id the listener admitted must equal that endpoint's MappingId. An event admitted
    /// under a mapping that a reconcile has since replaced is therefore dropped.
    /// </summary>
    private bool RouteFromBinding(
        SocketKey key,
        string? path,
        string? admittedMapping,
        I3LogEvent evt)
    {
        EndpointState? endpoint;
        lock (_gate)
        {
            endpoint = _endpoints.Values.SingleOrDefault(item =>
                ToSocketKey(item.Configuration) == key && PathMatches(item.Configuration.Path, path));
            // The retired-owner check runs only when the admitted mapping matches. Mismatches are
            // dropped further down without logging.
            if (endpoint is not null
                && admittedMapping is not null
                && string.Equals(endpoint.MappingId, admittedMapping, StringComparison.Ordinal)
                && RejectRetiredCallLocked(key, path, evt, _timeProvider.GetUtcNow()))
            {
                return false;
            }
        }

        // Logged as an error because the socket is bound but no endpoint maps this path.
        if (endpoint is null)
        {
            _logger.Error(
                "Rejected i3 event on {ListenAddress}:{Port}{Path}: no connector-instance endpoint mapping exists",
                key.ListenAddress,
                key.Port,
                path);
            return false;
        }

        if (admittedMapping is null || !string.Equals(endpoint.MappingId, admittedMapping, StringComparison.Ordinal))
        {
            return false;
        }

        // Route repeats the mapping and retired checks under a new lock acquisition, because a
        // reconcile can run between the two.
        return Route(endpoint, evt, key, path, admittedMapping);
    }

    /// <summary>
    /// Chooses the consumer for an event and records the call's ownership. Under _gate it rechecks
    /// the mapping and retired owners for listener-routed calls, confirms the endpoint is still
    /// current, then reuses the call's owning generation, starts a replacement owner, or assigns a
    /// new call. The handler runs outside the lock, and the finally block records the result back
    /// under the lock. Returns the handler's result, or false on any rejection or exception.
    /// </summary>
    private bool Route(
        EndpointState endpoint,
        I3LogEvent evt,
        SocketKey? key = null,
        string? path = null,
        string? admittedMapping = null)
    {
        Consumer? consumer;
        CallOwnership? replacementStart = null;
        var normalizedCallId = string.IsNullOrWhiteSpace(evt.CallIdentifier)
            ? null
            : evt.CallIdentifier.Trim();
        // Ids longer than 256 characters after trimming are refused before any state is touched; a
        // 300-character id is rejected here.
        if (normalizedCallId is not null && normalizedCallId.Length > 256)
        {
            _logger.Warning(
                "Rejected i3 event with an oversized call identifier for provider {ProviderInstanceId}",
                endpoint.Configuration.ProviderInstanceId);
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            // Only listener-routed calls carry a key. RouteForTest passes none and skips these
            // checks.
            if (key is { } routeKey
                && (admittedMapping is null
                    || !string.Equals(endpoint.MappingId, admittedMapping, StringComparison.Ordinal)
                    || RejectRetiredCallLocked(routeKey, path, evt, now)))
            {
                return false;
            }

            // A reconcile may have replaced the endpoint object since the lookup. Only the
            // instance currently held in _endpoints may take ownership.
            if (!_endpoints.TryGetValue(endpoint.Configuration.ProviderInstanceId, out var currentEndpoint)
                || !ReferenceEquals(currentEndpoint, endpoint))
            {
                return false; // Reconciled to another stable socket while an accepted adapter forwarded it.
            }

            // Expired entries for this endpoint are pruned on every routed event, before the call
            // lookup.
            RemoveExpiredCallOwnersLocked(endpoint, now);

            // Checked after the pruning pass, so an event without a call id still triggers pruning
            // but is never delivered.
            if (normalizedCallId is null)
            {
                _logger.Warning(
                    "Rejected i3 event {EventType} for provider {ProviderInstanceId}; the event has no call identifier",
                    I3EventLogSummary.EventType(evt.EventType),
                    endpoint.Configuration.ProviderInstanceId);
                return false;
            }

            if (endpoint.CallOwners.TryGetValue(normalizedCallId, out var ownership))
            {
                ownership.LastSeenAt = now;
                // A StartCall that reuses a completed call id begins a replacement owner.
                // PendingReplacementStart holds back the call's other events until the start is
                // accepted, and ReplacementStartInFlight lets only one such start be delivered at
                // a time.
                if (ownership.Completed && IsCallStart(evt.EventType))
                {
                    ownership.PendingReplacementStart = true;
                    if (ownership.ReplacementStartInFlight)
                    {
                        return false;
                    }

                    // A consumer qualifies when it is Active and the admission gate, if one is
                    // set, accepts it. Candidates are tried from highest Order (latest registered)
                    // down, taking the first whose TryEnter succeeds, which skips consumers that
                    // are disposing.
                    consumer = endpoint.Consumers.Values
                        .Where(consumer =>
                            consumer.State == ConnectorGenerationState.Active
                            && (Volatile.Read(ref _admissionGate)?.AcceptsFreshWork(
                                consumer.ProviderGenerationId) ?? true))
                        .OrderByDescending(consumer => consumer.Order)
                        .FirstOrDefault(consumer => consumer.TryEnter());
                    if (consumer is null)
                    {
                        return false;
                    }

                    ownership.ReplacementStartInFlight = true;
                    replacementStart = ownership;
                }
                else if (ownership.PendingReplacementStart)
                {
                    // While a replacement start is pending, every other event for the call is
                    // refused.
                    _logger.Warning(
                        "Rejected i3 event {EventType} for call {CallKey}; its replacement StartCall has not been accepted",
                        I3EventLogSummary.EventType(evt.EventType),
                        I3EventLogSummary.CallKey(normalizedCallId));
                    return false;
                }
                else if (ownership.Retired || !endpoint.Consumers.TryGetValue(
                             ownership.ProviderGenerationId,
                             out consumer)
                         || !consumer.TryEnter())
                {
                    // The owner is retired, its generation is unregistered, or that generation is
                    // disposing. The event is recorded as a failed delivery, which clears
                    // Completed and keeps the entry from expiring.
                    ownership.RejectDelivery(evt, now);
                    _logger.Warning(
                        "Rejected late i3 event {EventType} for call {CallKey} on provider {ProviderInstanceId}; owning generation {ProviderGenerationId} is no longer available",
                        I3EventLogSummary.EventType(evt.EventType),
                        I3EventLogSummary.CallKey(normalizedCallId),
                        endpoint.Configuration.ProviderInstanceId,
                        ownership.ProviderGenerationId);
                    return false;
                }
            }
            else
            {
                // At capacity, expired entries on all live and retired endpoints are pruned before
                // the new call is refused.
                if (TrackedCallEntryCountLocked() >= _maxTrackedCallEntries)
                {
                    foreach (var trackedEndpoint in _endpoints.Values)
                    {
                        RemoveExpiredCallOwnersLocked(trackedEndpoint, now);
                    }

                    SweepExpiredRetiredOwnersLocked(now);
                }

                // Still full after pruning, so the new call is refused. Calls that already have an
                // owner keep flowing.
                if (TrackedCallEntryCountLocked() >= _maxTrackedCallEntries)
                {
                    _logger.Error(
                        "Rejected new i3 call for provider {ProviderInstanceId}; call ownership capacity {Capacity} is full",
                        endpoint.Configuration.ProviderInstanceId,
                        _maxTrackedCallEntries);
                    return false;
                }

                // Same selection rule as for a replacement start: Active, admitted by the gate,
                // highest Order first, first TryEnter that succeeds.
                consumer = endpoint.Consumers.Values
                    .Where(consumer =>
                        consumer.State == ConnectorGenerationState.Active
                        && (Volatile.Read(ref _admissionGate)?.AcceptsFreshWork(consumer.ProviderGenerationId) ?? true))
                    .OrderByDescending(consumer => consumer.Order)
                    .FirstOrDefault(consumer => consumer.TryEnter());
                if (consumer is null)
                {
                    _logger.Warning(
                        "Rejected unowned i3 event {EventType} for provider {ProviderInstanceId}; no active generation is accepting new work",
                        I3EventLogSummary.EventType(evt.EventType),
                        endpoint.Configuration.ProviderInstanceId);
                    return false;
                }

                if (normalizedCallId is not null)
                {
                    // Binds the new call to the chosen generation. Later events for this id go to
                    // that generation even after a newer generation activates.
                    endpoint.CallOwners[normalizedCallId] = new(consumer.ProviderGenerationId, now);
                }
            }
        }

        var accepted = false;
        try
        {
            // CurrentCallbackConsumer marks the handler's async flow, so a registration refuses to
            // be disposed from inside its own callback. The previous value is restored afterwards.
            var previousConsumer = CurrentCallbackConsumer.Value;
            CurrentCallbackConsumer.Value = consumer;
            try
            {
                // The handler runs without _gate held.
                accepted = consumer.Handler(evt);
            }
            finally
            {
                CurrentCallbackConsumer.Value = previousConsumer;
            }

            LogRoutedEvent(endpoint.Configuration, evt, consumer.ProviderGenerationId, accepted);
            return accepted;
        }
        catch (Exception exception)
        {
            LogRoutedEvent(endpoint.Configuration, evt, consumer.ProviderGenerationId, accepted: false);
            _logger.Error(
                exception,
                "i3 generation callback failed for provider {ProviderInstanceId}, generation {ProviderGenerationId}. Exception type: {ExceptionType}",
                endpoint.Configuration.ProviderInstanceId,
                consumer.ProviderGenerationId,
                exception.GetType().FullName);
            return false;
        }
        finally
        {
            // Exit pairs with the successful TryEnter above. It completes Drained when a disposing
            // consumer has no events left in flight.
            consumer.Exit();
            if (normalizedCallId is not null)
            {
                lock (_gate)
                {
                    // For a replacement start, the in-flight flag is cleared whatever the outcome.
                    // If the start was accepted and the same ownership object is still registered,
                    // it is swapped for a fresh owner bound to the new generation, which has
                    // Completed and PendingReplacementStart false. A rejected start leaves
                    // PendingReplacementStart set.
                    if (replacementStart is not null)
                    {
                        replacementStart.ReplacementStartInFlight = false;
                        if (accepted
                            && endpoint.CallOwners.TryGetValue(normalizedCallId, out var pendingOwnership)
                            && ReferenceEquals(pendingOwnership, replacementStart))
                        {
                            endpoint.CallOwners[normalizedCallId] = new(
                                consumer.ProviderGenerationId,
                                _timeProvider.GetUtcNow());
                        }
                    }
                    else if (endpoint.CallOwners.TryGetValue(normalizedCallId, out var ownership)
                             && string.Equals(
                                 ownership.ProviderGenerationId,
                                 consumer.ProviderGenerationId,
                                 StringComparison.Ordinal))
                    {
                        // The result is recorded only if the owner still names this consumer's
                        // generation; an owner replaced in the meantime is left alone.
                        ownership.RecordDelivery(evt, accepted, _timeProvider.GetUtcNow());
                    }

                    // An accepted StartCall on the still-current endpoint removes this call from
                    // retired endpoints on a conflicting socket with a matching path, which ends
                    // their rejection of its events.
                    if (accepted && key is { } acceptedKey
                        && IsCallStart(evt.EventType)
                        && _endpoints.TryGetValue(
                            endpoint.Configuration.ProviderInstanceId,
                            out var currentEndpoint)
                        && ReferenceEquals(currentEndpoint, endpoint))
                    {
                        RemoveRetiredCallOwnersLocked(acceptedKey, path, normalizedCallId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Changes a registered consumer's state under _gate. If the registry is disposed, or the
    /// consumer is no longer the registered instance, a request for Draining is still applied to
    /// the consumer object and returns quietly. Any other state throws ObjectDisposedException in
    /// that case.
    /// </summary>
    private void SetGenerationState(
        string providerInstanceId,
        Consumer consumer,
        ConnectorGenerationState state)
    {
        lock (_gate)
        {
            if (_disposed
                || !_endpoints.TryGetValue(providerInstanceId, out var endpoint)
                || !endpoint.Consumers.TryGetValue(consumer.ProviderGenerationId, out var current)
                || !ReferenceEquals(current, consumer))
            {
                if (state == ConnectorGenerationState.Draining)
                {
                    // Cleanup can race provisioning failure; an uncommitted registration is already gone.
                    consumer.State = ConnectorGenerationState.Draining;
                    return;
                }

                throw new ObjectDisposedException(nameof(I3EndpointConsumerRegistration));
            }

            consumer.State = state;
            _logger.Information(
                "Changed i3 consumer {ProviderGenerationId} for provider {ProviderInstanceId} to {GenerationState}",
                consumer.ProviderGenerationId,
                providerInstanceId,
                state);
        }
    }
}
