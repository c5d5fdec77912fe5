/*
 * Tracks application calls reported through per-credential routes and the call snapshots and
 * location records reported by sources. It matches application calls to source legs and pushes the
 * resulting CDR and location bodies to the platform through each route's send delegate. Connectors
 * enter through policies from RegisterRoute or CreatePolicy: UsesSourceCdr, BeginAsync and
 * BeginCompletionAsync observe calls, and the returned operation captures metadata, renames the
 * platform id and, when disposed, asks the owning source for delivery. Sources feed Submit and
 * SubmitLocation, then FlushAsync matches calls, builds per-route queues and delivers them outside
 * the lock. One monitor, _gate, guards routes, calls, sources and indexes, while each call's
 * semaphore allows one delivery per call at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.SipyLineTypes;
using SolleVia.PlatformClient;
using SolleVia.Vesta.Core;

namespace ObmeNo.Core;

/// <summary>
/// Holds all routes, sources and calls in memory. Every public entry point takes _gate before
/// touching shared state, and network sends happen only after the lock is released.
/// </summary>
internal sealed class SourceCdrAuthority
{
    /// <summary>
    /// Caps both the calls retained per route and the snapshots retained per source.
    /// </summary>
    private const int MaximumCalls = 2048;
    /// <summary>
    /// Caps indexed routes and also the number of suspended sources kept for continuity.
    /// </summary>
    private const int MaximumRoutes = 128;
    /// <summary>
    /// Shared lifetime for idle routes, calls, retained snapshots, suspended sources, pending
    /// locations and delivered-location markers.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(2);
    /// <summary>
    /// Once a call is completing, CDR delivery stays open this long; a timer started at completion
    /// then closes the window and cancels in-flight sends.
    /// </summary>
    internal static readonly TimeSpan CompletionDeliveryWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used by Json so connector metadata objects become JObjects with camel-case keys, which
    /// matches the keys CaptureMetadata looks up.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
    });
    /// <summary>
    /// Only these keys are copied from incoming metadata into a call's PlatformMetadata. For
    /// lineType, CaptureMetadata reads a callSource value instead when one is present.
    /// </summary>
    private static readonly string[] PlatformMetadataKeys =
    [
        "participants", "success", "failureReason", "transferredToCallId", "transferredFromCallId",
        "transferredFromReason", "connectorName", "lineType", "parkedBy", "parkedAt", "parkOutcome",
        "parkEndedAt", "unparkedBy", "unparkedAt", "parkDurationMs"
    ];
    /// <summary>
    /// Gets special handling in CaptureMetadata so a PENDING value cannot overwrite a settled
    /// outcome.
    /// </summary>
    private const string ParkOutcomeKey = "parkOutcome";
    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards every dictionary below plus the mutable fields of Route, Call and Source. Monitor
    /// locks are re-entrant, so nested calls that lock again on the same thread do not deadlock.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Indexed routes keyed by credential key. A route can drop out of this map while policies
    /// issued for it stay usable.
    /// </summary>
    private readonly Dictionary<string, Route> _routes;
    /// <summary>
    /// Weak map from each issued policy to its route, which lets FindRoute and RestorePolicies
    /// recover a route that is no longer indexed for as long as a policy for it is alive.
    /// </summary>
    private readonly ConditionalWeakTable<IConnectorCallCdrPolicy, Route> _policies;
    /// <summary>
    /// Active sources keyed by owner. A provider id may appear in at most one source's Providers.
    /// </summary>
    private readonly Dictionary<string, Source> _sources;
    /// <summary>
    /// Removed sources that had a continuity key, kept for Retention so ConfigureSource can resume
    /// them with their snapshots and locations.
    /// </summary>
    private readonly Dictionary<string, Source> _suspendedSources;
    /// <summary>
    /// Replaced as a whole by SetConfiguredProviders so it can be rolled back if restoring routes
    /// fails.
    /// </summary>
    private HashSet<string> _configuredProviders;

    /// <summary>
    /// The clock is injectable so retention, backoff and the completion window can be driven by a
    /// test time provider.
    /// </summary>
    public SourceCdrAuthority(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _gate = new object();
        _routes = new Dictionary<string, Route>(StringComparer.Ordinal);
        _policies = new ConditionalWeakTable<IConnectorCallCdrPolicy, Route>();
        _sources = new Dictionary<string, Source>(StringComparer.Ordinal);
        _suspendedSources = new Dictionary<string, Source>(StringComparer.Ordinal);
        _configuredProviders = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Converts a value to a JObject using the shared camel-case serializer. The lock on the
    /// serializer keeps callers from using it concurrently, since several run outside _gate.
    /// </summary>
    internal static Newtonsoft.Json.Linq.JObject Json(object value)
    {
        lock (Serializer) return Newtonsoft.Json.Linq.JObject.FromObject(value, Serializer);
    }

    /// <summary>
    /// Finds or creates the route for a credential and returns a new policy bound to it. An
    /// existing route keeps its original send delegate, a null generationId leaves the current
    /// generation in place, and IndexRoute may decline to index the route when capacity is full and
    /// nothing needs it. The returned policy still reaches the route through _policies in that
    /// case.
    /// </summary>
    public IConnectorCallCdrPolicy RegisterRoute(
        string credentialKey,
        string providerId,
        Func<string, string, Newtonsoft.Json.Linq.JObject, CancellationToken, Task> send,
        string? generationId = null)
    {
        lock (_gate)
        {
            // FindRoute also searches routes that are reachable only through live policies, so a
            // re-registration reuses the same call table.
            var route = FindRoute(credentialKey)
                ?? new Route(credentialKey, providerId, send);
            if (route.ProviderId != providerId)
                throw new InvalidOperationException("A CDR credential cannot belong to multiple providers.");
            if (generationId != null) route.GenerationId = generationId;
            route.LastSeen = _clock.GetUtcNow();
            IndexRoute(route);
            return CreatePolicy(route, generationId);
        }
    }

    /// <summary>
    /// Indexed routes win. The fallback scans every live policy entry and returns the first route
    /// with the same credential key.
    /// </summary>
    private Route? FindRoute(string credentialKey)
        => _routes.GetValueOrDefault(credentialKey) ?? _policies
            .Select(pair => pair.Value)
            .FirstOrDefault(route => route.CredentialKey == credentialKey);

    /// <summary>
    /// Adds a route to _routes if it is absent, first expiring idle calls and pruning routes that
    /// are both stale and unused. When the map holds MaximumRoutes entries, the least recently seen
    /// empty route is evicted. If no route is empty, a route that is required or whose provider is
    /// configured or selected by a source throws CdrTrackingCapacityException, and any other route
    /// is silently left unindexed.
    /// </summary>
    private void IndexRoute(Route route, bool required = false, ISet<string>? protectedProviders = null)
    {
        if (_routes.ContainsKey(route.CredentialKey)) return;
        // Expiring first lets Empty judge routes by their live calls only.
        foreach (var candidate in _routes.Values) Expire(candidate);

        // A route counts as empty when no call has users, legacy operations or authority, and its
        // provider is neither configured, protected for this restore, nor selected by any source.
        bool Empty(Route candidate)
            => candidate.Calls.Values.All(call => call.Users == 0 && call.InFlightLegacy == 0)
                && !candidate.Calls.Values.Any(call => call.Authoritative)
                && !_configuredProviders.Contains(candidate.ProviderId)
                && protectedProviders?.Contains(candidate.ProviderId) != true
                && !_sources.Values.Any(source => source.Providers.ContainsKey(candidate.ProviderId));
        // Removes routes unseen for longer than Retention that are also empty, and marks the
        // matching indexes of affected sources for rebuild.
        foreach (var stale in _routes
            .Where(pair => _clock.GetUtcNow() - pair.Value.LastSeen > Retention && Empty(pair.Value))
            .Select(pair => pair.Key).ToArray())
        {
            if (_routes.Remove(stale, out var removed)) InvalidateMatching(removed);
        }
        // At capacity, the least recently seen empty route makes room.
        if (_routes.Count >= MaximumRoutes)
        {
            var empty = _routes.Where(pair => Empty(pair.Value)).OrderBy(pair => pair.Value.LastSeen).FirstOrDefault();
            if (empty.Value == null)
            {
                // A route that some configuration or source depends on must not be dropped
                // silently, so the caller gets an exception instead.
                if (required || _configuredProviders.Contains(route.ProviderId)
                    || _sources.Values.Any(source => source.Providers.ContainsKey(route.ProviderId)))
                    throw new CdrTrackingCapacityException("The retained CDR route limit was reached.");

                return;
            }
            _routes.Remove(empty.Key);
            InvalidateMatching(empty.Value);
        }
        // Indexing the route invalidates the reference indexes of sources that select its
        // provider, so its calls take part in the next match.
        _routes.Add(route.CredentialKey, route);
        InvalidateMatching(route);
    }

    /// <summary>
    /// Re-indexes every route reachable through a live policy whose provider is in the set.
    /// Distinct is needed because several policies can share one route. required makes a full table
    /// throw rather than skip, and protectedProviders stops routes of these providers from being
    /// evicted to make room for one another.
    /// </summary>
    private void RestorePolicies(ISet<string> providerIds)
    {
        foreach (var route in _policies
            .Select(pair => pair.Value)
            .Distinct()
            .Where(route => providerIds.Contains(route.ProviderId)))
        {
            IndexRoute(route, required: true, protectedProviders: providerIds);
        }
    }

    /// <summary>
    /// Only affects indexed routes. Calls that already carry a generation keep it, and only calls
    /// without one adopt the new value.
    /// </summary>
    public void BindGeneration(string credentialKey, string generationId)
    {
        lock (_gate)
        {
            if (!_routes.TryGetValue(credentialKey, out var route)) return;
            route.GenerationId = generationId;
            foreach (var call in route.Calls.Values) call.GenerationId ??= generationId;
        }
    }

    public bool IsConfiguredProvider(string providerId)
    { lock (_gate) return _configuredProviders.Contains(providerId); }

    /// <summary>
    /// True only when the credential's route is indexed and its provider is either configured or
    /// selected by some source.
    /// </summary>
    public bool IsEnabled(string credentialKey)
    {
        lock (_gate)
        {
            return _routes.TryGetValue(credentialKey, out var route)
                && (_configuredProviders.Contains(route.ProviderId)
                    || _sources.Values.Any(source => source.Providers.ContainsKey(route.ProviderId)));
        }
    }

    /// <summary>
    /// Creates, updates or resumes the source for an owner. Capabilities are grouped by provider
    /// instance id before the lock is taken. Under the lock the provider, conflict and source-count
    /// checks run first, then routes for the selected providers are restored, and finally each call
    /// on those routes captures a delivery context from this source.
    /// </summary>
    public void ConfigureSource(
        string owner,
        IReadOnlyList<ILocationProviderCapability> providers,
        string? continuityKey = null,
        bool locationEnabled = true,
        Action? requestDelivery = null)
    {
        // Example: two capabilities with instance id p1 and one with p2 give two keys, p1 mapped
        // to an array of two entries and p2 to an array of one.
        var selected = providers.GroupBy(p => p.ProviderInstanceId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        lock (_gate)
        {
            if (selected.Count > 128)
                throw new InvalidOperationException("Too many SIPY providers selected for one Location CDR source.");
            // A provider may belong to only one owner's source at a time. Reconfiguring the same
            // owner is allowed.
            if (_sources.Any(pair => pair.Key != owner
                && pair.Value.Providers.Keys.Any(selected.ContainsKey)))
                throw new InvalidOperationException("A SIPY provider already has an authoritative Location CDR source.");
            if (!_sources.ContainsKey(owner) && _sources.Count >= 128)
                throw new InvalidOperationException("The active Location CDR source limit was reached.");
            // Can throw the capacity exception if a needed route cannot be indexed.
            RestorePolicies(selected.Keys.ToHashSet(StringComparer.Ordinal));
            if (_sources.TryGetValue(owner, out var current))
            {
                current.Providers = selected;
                // The provider set changed, so the reference index must be rebuilt before the next
                // match.
                current.ReferenceIndexValid = false;
            }
            else
            {
                ExpireSuspendedSources();
                // The suspended entry is removed from the map as soon as its key is found. It is
                // reused only when its provider keys equal the new selection under ordinal
                // sorting; otherwise a fresh source replaces it.
                if (continuityKey is not null && _suspendedSources.Remove(continuityKey, out var restored)
                    && restored.Providers.Keys.Order(StringComparer.Ordinal)
                        .SequenceEqual(selected.Keys.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                {
                    // A resumed source keeps its snapshots, pending locations and delivered
                    // markers. Calls that pointed at the old owner name are moved to the new one
                    // so delivery filters keep finding them.
                    var previousOwner = restored.Owner;
                    restored.Owner = owner;
                    restored.Providers = selected;
                    restored.ReferenceIndexValid = false;
                    _sources.Add(owner, restored);
                    foreach (var route in _routes.Values.Where(route => selected.ContainsKey(route.ProviderId)))
                    foreach (var call in route.Calls.Values)
                    {
                        if (call.DeliveryOwner == previousOwner) call.DeliveryOwner = owner;
                        if (call.Owner == previousOwner) call.Owner = owner;
                    }
                }
                else _sources.Add(owner, new Source(owner, selected) { ContinuityKey = continuityKey });
            }
            var source = _sources[owner];
            // Always overwritten, so passing null turns off delivery callbacks for this source.
            source.RequestDelivery = requestDelivery;
            // With location disabled, pending location records are dropped. Delivered markers are
            // kept.
            if (!locationEnabled) source.Locations.Clear();
            foreach (var route in _routes.Values.Where(route => selected.ContainsKey(route.ProviderId)))
                foreach (var call in route.Calls.Values) CaptureDeliveryContext(source, route, call);
        }
    }

    /// <summary>
    /// Drops suspended sources whose suspension is older than Retention.
    /// </summary>
    private void ExpireSuspendedSources()
    {
        foreach (var id in _suspendedSources.Where(pair => _clock.GetUtcNow() - pair.Value.SuspendedAt > Retention)
            .Select(pair => pair.Key).ToArray())
            _suspendedSources.Remove(id);
    }

    /// <summary>
    /// Removes an active source. Without a continuity key it is discarded. With one it is parked
    /// under that key, and if more than MaximumRoutes are parked the earliest suspended entries are
    /// evicted until the count is back at the cap.
    /// </summary>
    public void RemoveSource(string owner)
    {
        lock (_gate)
        {
            if (!_sources.Remove(owner, out var source)) return;
            source.RequestDelivery = null;
            if (source.ContinuityKey is null) return;
            ExpireSuspendedSources();
            source.SuspendedAt = _clock.GetUtcNow();
            _suspendedSources[source.ContinuityKey] = source;
            while (_suspendedSources.Count > MaximumRoutes)
                _suspendedSources.Remove(_suspendedSources.MinBy(pair => pair.Value.SuspendedAt).Key);
        }
    }

    /// <summary>
    /// Stores the latest snapshot per source call and rebuilds the leg index. Each stored snapshot
    /// gets a new source revision and a fresh RetainedSnapshot whose MatchEpoch is -1, so the next
    /// MatchCall recomputes its matches. An empty batch or an unknown owner changes nothing.
    /// </summary>
    public void Submit(string owner, IReadOnlyList<VestaCallSnapshot> snapshots)
    {
        if (snapshots.Count == 0) return;
        lock (_gate)
        {
            if (!_sources.TryGetValue(owner, out var source)) return;
            var now = _clock.GetUtcNow();
            foreach (var snapshot in snapshots)
            {
                // A snapshot absorbs other retained calls listed among its leg ids. Example:
                // retained A and B plus a snapshot for A with legs [A, B] leaves only the new A
                // entry.
                foreach (var id in source.Calls.Keys.Where(id => id != snapshot.SourceCallId
                    && snapshot.LegIds.Contains(id, StringComparer.Ordinal)).ToArray())
                    source.Calls.Remove(id);
                source.Calls[snapshot.SourceCallId] = new RetainedSnapshot(
                    snapshot, now, ++source.Revision);
            }
            // Retention pruning and the count cap run after the batch is applied, and the cap
            // evicts the least recently seen snapshots first.
            foreach (var id in source.Calls.Where(p => now - p.Value.LastSeen > Retention)
                .Select(p => p.Key).ToArray())
                source.Calls.Remove(id);
            while (source.Calls.Count > MaximumCalls)
            {
                source.Calls.Remove(source.Calls.MinBy(p => p.Value.LastSeen).Key);
            }
            RebuildSourceLegIndex(source);
        }
    }

    /// <summary>
    /// Queues one location record per event id. Events already pending or already delivered are
    /// ignored, so the first record for an event wins. The body is deep-cloned so later changes by
    /// the caller do not reach the stored copy, and a missing contentIdentity falls back to the
    /// event id.
    /// </summary>
    public void SubmitLocation(
        string owner,
        string eventId,
        string? sourceLegId,
        Newtonsoft.Json.Linq.JObject record,
        string? pani = null,
        string? contentIdentity = null)
    {
        lock (_gate)
        {
            if (!_sources.TryGetValue(owner, out var source)
                || source.DeliveredLocations.ContainsKey(eventId)
                || source.Locations.ContainsKey(eventId))
                return;
            // At 2048 pending records, the one received earliest is dropped to make room.
            if (source.Locations.Count >= 2048 && !source.Locations.ContainsKey(eventId))
                source.Locations.Remove(source.Locations.MinBy(p => p.Value.ReceivedAt).Key);
            source.Locations[eventId] = new PendingLocation(
                sourceLegId, (Newtonsoft.Json.Linq.JObject)record.DeepClone(), _clock.GetUtcNow(),
                pani, contentIdentity ?? eventId);
        }
    }

    /// <summary>
    /// Tries to take the call's delivery semaphore without waiting and returns true while still
    /// holding it, so the caller must release it. Delivery is refused while any non-source-owned
    /// operation is in flight, or before the platform has started the call and before completion
    /// has begun.
    /// </summary>
    private bool TryEnterDelivery(Call call, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!call.Gate.Wait(0)) return false;
        lock (_gate) if (call.InFlightLegacy == 0 && (call.PlatformStarted || call.CompletionTimestamp.HasValue))
            return true;
        call.Gate.Release();
        return false;
    }

    /// <summary>
    /// Delivers pending CDR updates and location records for one owner. Under the lock it prunes
    /// expired markers and locations, expires the routes of the source's providers, rematches, and
    /// snapshots one queue pair per route. Outside the lock it takes one call and one location from
    /// each route per pass, so routes alternate. A failure drops the rest of that route's queue of
    /// that kind, and the method throws once all queues are drained.
    /// </summary>
    public async Task FlushAsync(string owner, CancellationToken token)
    {
        DeliveryWork[] work;
        lock (_gate)
        {
            ExpireSuspendedSources();
            if (!_sources.TryGetValue(owner, out var source)) return;
            // Delivered event and content markers older than Retention are forgotten, so those
            // events could be accepted again afterwards.
            foreach (var key in source.DeliveredLocations.Where(
                pair => _clock.GetUtcNow() - pair.Value > Retention).Select(pair => pair.Key).ToArray())
                source.DeliveredLocations.Remove(key);
            foreach (var key in source.DeliveredLocationContent.Where(
                pair => _clock.GetUtcNow() - pair.Value > Retention).Select(pair => pair.Key).ToArray())
                source.DeliveredLocationContent.Remove(key);
            foreach (var key in source.Locations.Where(
                pair => _clock.GetUtcNow() - pair.Value.ReceivedAt > Retention).Select(pair => pair.Key).ToArray())
                source.Locations.Remove(key);
            var providerRoutes = _routes.Values.Where(route => source.Providers.ContainsKey(route.ProviderId)).ToArray();
            foreach (var route in providerRoutes) Expire(route);
            // Only calls owned by this owner that are dirty, matched to a source snapshot and
            // inside their delivery window are queued. Locations are paired with each call
            // LocationCandidates allows.
            work = providerRoutes.Select(route =>
            {
                Match(source, route);
                return new DeliveryWork(route,
                    new Queue<Call>(route.Calls.Values.Where(call =>
                        call.Owner == owner && call.Dirty
                        && call.Source is not null && CdrDeliveryOpen(call))),
                    new Queue<(string, PendingLocation, Call)>(source.Locations.SelectMany(
                        pair => LocationCandidates(source, route, pair.Value)
                            .Select(call => (pair.Key, pair.Value, call)))));
            }).ToArray();
        }
        var failed = false;
        while (work.Any(item => item.Calls.Count != 0 || item.Locations.Count != 0))
        {
            foreach (var item in work)
            {
                // DeliverCdrAsync returns true for items it skips as well as for items it sends,
                // so only real send failures stop a route's queue.
                if (item.Calls.TryDequeue(out var call)
                    && !await DeliverCdrAsync(owner, item.Route, call, token).ConfigureAwait(false))
                {
                    failed = true;
                    item.Calls.Clear();
                }
                if (item.Locations.TryDequeue(out var location)
                    && !await DeliverLocationAsync(owner, item.Route, location.Item1, location.Item2, location.Item3, token)
                        .ConfigureAwait(false))
                {
                    failed = true;
                    item.Locations.Clear();
                }
            }
        }
        // The exception tells the caller that work remains. Dirty flags and retry state keep the
        // failed items for a later flush.
        if (failed) throw new HttpRequestException("One or more authoritative CDR updates remain pending.");
    }

    /// <summary>
    /// Sends one call's CDR as a register POST followed by a cdr PATCH. It returns true when the
    /// item was sent or skipped and false when a send failed. The body's SHA-256 key detects
    /// payloads that were already delivered, and the revisions captured before sending show whether
    /// the call changed while the request was in flight.
    /// </summary>
    private async Task<bool> DeliverCdrAsync(string owner, Route route, Call call, CancellationToken token)
    {
        lock (_gate) Expire(route);
        // Another delivery already holds the call, or a legacy operation is running; treated as
        // nothing to do now.
        if (!TryEnterDelivery(call, token)) return true;
        var reschedule = false;
        try
        {
            Newtonsoft.Json.Linq.JObject body;
            string platformId;
            string payloadKey;
            long revision;
            long metadataRevision;
            long projectionRevision;
            long nativeRevision;
            bool terminal;
            CancellationToken deliveryToken;
            lock (_gate)
            {
                // State may have changed since FlushAsync queued the call, so the call is
                // rematched and every eligibility condition is checked again under the lock.
                if (!_sources.TryGetValue(owner, out var source)) return true;
                MatchCall(source, route, call);
                if (call.Owner != owner || !call.Dirty || call.Source is null || !CdrDeliveryOpen(call)) return true;
                body = BuildCdr(call);
                platformId = call.Id;
                // Identical to the last delivered body, so the dirty flag is cleared without
                // sending.
                if (call.DeliveredPayload == (payloadKey = PayloadKey(body)))
                {
                    call.Dirty = false;
                    call.Retry.Succeeded();
                    return true;
                }
                // Honors backoff. A payload different from the one that last failed resets the
                // backoff inside Ready.
                if (!call.Retry.Ready(_clock.GetUtcNow(), payloadKey)) return true;
                revision = call.Revision;
                metadataRevision = call.MetadataRevision;
                projectionRevision = call.ProjectionRevision;
                nativeRevision = call.NativeRevision;
                // terminal marks a complete snapshot with reliable times and an end, so a
                // successful send records the terminal CDR as delivered.
                terminal = call.Source is { Partial: false, AbsoluteTimeReliable: true, EndedAt: not null };
            }
            // A missing lease throws inside the try block, so it is counted as a failed attempt
            // with backoff.
            using var lease = AcquireLease(owner, route, call)
                ?? throw new InvalidOperationException("The source call's provider generation is unavailable.");
            // Shares the call's lifetime token, which CloseDeliveryWindow cancels when the
            // completion window ends.
            lock (_gate) deliveryToken = (call.DeliveryLifetime ??= new CancellationTokenSource()).Token;
            using var delivery = CancellationTokenSource.CreateLinkedTokenSource(token, deliveryToken);
            // The platform registration carries context captured when the source
            // admitted the call and is intentionally independent of mutable state.
            var register = new Newtonsoft.Json.Linq.JObject
            {
                ["callId"] = platformId,
                ["referenceCallId"] = call.ReferenceId,
                ["startTime"] = body["callStartedAt"]?.DeepClone()
            };
            if (body["callSource"]?.Type is not null and not Newtonsoft.Json.Linq.JTokenType.Null)
                register["callSource"] = body["callSource"]!.DeepClone();
            await route.Send("POST", "/u/agent/call/register", register, delivery.Token).ConfigureAwait(false);
            // Stops before the PATCH if cancellation arrived during the register call. The window
            // is checked again because it may have closed meanwhile.
            delivery.Token.ThrowIfCancellationRequested();
            lock (_gate) if (!CdrDeliveryOpen(call)) return true;
            await route.Send(
                    "PATCH",
                    "/u/agent/call/" + Uri.EscapeDataString(platformId) + "/cdr",
                    body,
                    delivery.Token)
                .ConfigureAwait(false);
            lock (_gate)
            {
                // A legacy operation disposal, a running legacy operation or an id rename since
                // sending means the delivered body no longer describes the call.
                var changed = call.NativeRevision != nativeRevision || call.InFlightLegacy != 0
                    || call.Id != platformId;
                // The dirty flag is cleared only when no source, metadata or projection revision
                // moved during the send either.
                if (!changed && call.Revision == revision && call.MetadataRevision == metadataRevision
                    && call.ProjectionRevision == projectionRevision)
                    call.Dirty = false;
                // After a change the stored payload is discarded so an identical-looking body is
                // still resent.
                call.DeliveredPayload = changed ? null : payloadKey;
                call.TerminalDelivered = !changed && terminal;
                // Changes caused by disposal or renaming ask the source for another flush once no
                // legacy operation is running.
                reschedule = changed && call.InFlightLegacy == 0;
                call.Retry.Succeeded();
                route.LastSeen = _clock.GetUtcNow();
            }
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (!CdrDeliveryOpen(call)) { return true; }
        catch (Exception error) { lock (_gate) call.Retry.Failed(_clock.GetUtcNow(), error); return false; }
        finally
        {
            call.Gate.Release();
            if (reschedule) RequestDelivery(call);
        }
    }

    /// <summary>
    /// Looks up the owning source's callback under the lock and invokes it outside, and only while
    /// the call has an owner and an open window. An exception from the callback is counted as a
    /// policy failure on the call's route.
    /// </summary>
    private void RequestDelivery(Call call)
    {
        Action? requestDelivery;
        lock (_gate)
            requestDelivery = call.Owner is not null && CdrDeliveryOpen(call)
                ? _sources.GetValueOrDefault(call.Owner)?.RequestDelivery
                : null;
        try { requestDelivery?.Invoke(); }
        catch { lock (_gate) { call.Route.PolicyFailures++; call.Route.LastPolicyFailure = _clock.GetUtcNow(); } }
    }

    /// <summary>
    /// Posts one pending location record for a call, returning true when it was sent or skipped.
    /// The record must still be pending as the same instance, and the call must still be its unique
    /// candidate. A blocked call completes the record without sending, while an unknown block state
    /// leaves it pending until metadata arrives.
    /// </summary>
    private async Task<bool> DeliverLocationAsync(
        string owner, Route route, string eventId, PendingLocation location, Call call, CancellationToken token)
    {
        lock (_gate) Expire(route);
        if (!TryEnterDelivery(call, token)) return true;
        try
        {
            Newtonsoft.Json.Linq.JObject body;
            (Route Route, string CallId, string? ContentIdentity) deliveryKey;
            lock (_gate)
            {
                if (!_sources.TryGetValue(owner, out var source)) return true;
                MatchCall(source, route, call);
                if (call.Owner != owner
                    || !LocationCandidates(source, route, location).Contains(call)
                    || !source.Locations.TryGetValue(eventId, out var current) || current != location)
                    return true;
                if (call.LocationBlocked == true)
                {
                    CompleteLocation(source, eventId);
                    return true;
                }
                if (!call.LocationBlocked.HasValue) return true;
                // Delivered content is tracked per route, platform call id and content identity,
                // so repeating the same content for another call is still delivered.
                deliveryKey = (route, call.Id, location.ContentIdentity);
                if (source.DeliveredLocationContent.ContainsKey(deliveryKey))
                {
                    CompleteLocation(source, eventId);
                    return true;
                }
                // The stored body stays untouched. Call identifiers are written into a clone for
                // each attempt.
                body = (Newtonsoft.Json.Linq.JObject)location.Body.DeepClone();
                body["callId"] = call.Id;
                body["referenceCallId"] = call.ReferenceId;
                if (!location.Retry.Ready(_clock.GetUtcNow(), PayloadKey(body))) return true;
            }
            using var lease = AcquireLease(owner, route, call)
                ?? throw new InvalidOperationException("The source call's provider generation is unavailable.");
            // Unlike CDR delivery this send is not linked to the call's lifetime token, so closing
            // the completion window does not cancel it.
            await route.Send("POST", "/u/agent/location/record", body, token).ConfigureAwait(false);
            lock (_gate)
                if (_sources.TryGetValue(owner, out var source)
                    && source.Locations.TryGetValue(eventId, out var current) && current == location)
                {
                    CompleteLocation(source, eventId);
                    // A source may legitimately repeat party-only content for a
                    // later call. Keep the same call/content fact idempotent
                    // without treating the lifetime event id as a content fact.
                    source.DeliveredLocationContent[deliveryKey] = _clock.GetUtcNow();
                    // The content-marker map is capped at 2048 entries, evicting the oldest
                    // delivery time first.
                    if (source.DeliveredLocationContent.Count > 2048)
                        source.DeliveredLocationContent.Remove(source.DeliveredLocationContent
                            .MinBy(pair => pair.Value).Key);
                }
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) { lock (_gate) location.Retry.Failed(_clock.GetUtcNow(), error); return false; }
        finally { call.Gate.Release(); }
    }

    /// <summary>
    /// Picks at most one matched call on this route for a location's leg. A leg missing from ByLeg
    /// gives no candidates. Calls whose Vesta reference equals the leg come first; if none do,
    /// calls whose reference id equals it; if neither, the single candidate when there is exactly
    /// one. Two calls at the same tier give an empty result. Example: matched X with dialog
    /// reference L1 and Y with reference L2, leg L1, gives X.
    /// </summary>
    private static IReadOnlyList<Call> LocationCandidates(
        Source source, Route route, PendingLocation location)
    {
        if (location.LegId is null || !source.ByLeg.TryGetValue(location.LegId, out var retained))
            return Array.Empty<Call>();
        var candidates = retained.Matches.Where(call => ReferenceEquals(call.Route, route)).ToArray();
        var referenced = candidates
            .Where(call => VestaReference(call) == location.LegId)
            .ToArray();
        if (referenced.Length > 0)
            return referenced.Length == 1 ? referenced : Array.Empty<Call>();
        var lifetime = candidates
            .Where(call => call.ReferenceId == location.LegId)
            .ToArray();
        return lifetime.Length == 1
            ? lifetime
            : (candidates.Length == 1 ? candidates : Array.Empty<Call>());
    }

    /// <summary>
    /// Moves an event from pending to delivered, recording the time. The delivered map keeps at
    /// most 2048 entries, dropping the earliest first.
    /// </summary>
    private void CompleteLocation(Source source, string eventId)
    {
        source.Locations.Remove(eventId);
        source.DeliveredLocations[eventId] = _clock.GetUtcNow();
        if (source.DeliveredLocations.Count > 2048)
            source.DeliveredLocations.Remove(source.DeliveredLocations.MinBy(pair => pair.Value).Key);
    }

    /// <summary>
    /// Rematches the owner's routes and reports four counts in order: authoritative calls with a
    /// reference but no source snapshot yet, open dirty calls plus deliverable pending locations,
    /// policy failures plus calls and locations with failed retries, and calls that missed their
    /// delivery window. An unknown owner reports four zeros.
    /// </summary>
    public SourceCdrHealth GetHealth(string owner)
    {
        lock (_gate)
        {
            if (!_sources.TryGetValue(owner, out var source)) return new SourceCdrHealth(0, 0, 0, 0);
            var routes = _routes.Values.Where(route => source.Providers.ContainsKey(route.ProviderId)).ToArray();
            foreach (var route in routes) Match(source, route);
            var calls = routes.SelectMany(route => route.Calls.Values).Where(call => call.Authoritative).ToArray();
            // A route's policy failure count resets once five minutes pass without a new failure.
            // A route that never failed has the minimum timestamp and therefore reads zero.
            foreach (var route in routes)
                if (_clock.GetUtcNow() - route.LastPolicyFailure >= TimeSpan.FromMinutes(5))
                    route.PolicyFailures = 0;
            // A location is counted only when a matched call of this owner could still take it:
            // not blocked, or block state unknown while the call is not completing, and
            // LocationCandidates must select that call.
            var locations = source.Locations.Values.Where(location => location.LegId != null
                && source.ByLeg.TryGetValue(location.LegId, out var retained)
                && retained.Matches.Any(call => call.Owner == owner
                    && (call.LocationBlocked == false
                        || (!call.LocationBlocked.HasValue && call.CompletionTimestamp is null))
                    && LocationCandidates(source, call.Route, location).Contains(call)))
                .ToArray();
            return new SourceCdrHealth(
                calls.Count(call => CdrDeliveryOpen(call) && call.ReferenceId != null
                    && call.Source is null),
                calls.Count(call => CdrDeliveryOpen(call) && call.Dirty) + locations.Length,
                routes.Sum(route => route.PolicyFailures)
                    + calls.Count(call => call.Retry.Failures != 0)
                    + locations.Count(location => location.Retry.Failures != 0),
                calls.Count(call => call.DeliveryWindowMissed));
        }
    }

    /// <summary>
    /// Swaps in the new configured provider set, then restores routes for those providers. If
    /// restoring throws, the previous set is put back before the exception propagates.
    /// </summary>
    public void SetConfiguredProviders(IEnumerable<string> providerIds)
    {
        lock (_gate)
        {
            var next = providerIds.ToHashSet(StringComparer.Ordinal);
            var previous = _configuredProviders;
            _configuredProviders = next;
            try { RestorePolicies(next); }
            catch
            {
                _configuredProviders = previous;
                throw;
            }
        }
    }

    /// <summary>
    /// An unknown credential gets the shared Generated policy, which is not tied to any route of
    /// this authority.
    /// </summary>
    public IConnectorCallCdrPolicy CreatePolicy(string credentialKey, string? generationId = null)
    { lock (_gate) return FindRoute(credentialKey) is { } route ? CreatePolicy(route, generationId) : ConnectorCallCdrPolicies.Generated; }

    /// <summary>
    /// Each call creates a distinct policy object. The weak table entry keeps the route reachable
    /// for as long as that policy is alive.
    /// </summary>
    private IConnectorCallCdrPolicy CreatePolicy(Route route, string? generationId)
    {
        var policy = new CallPolicy(this, route, generationId);
        _policies.Add(policy, route);
        return policy;
    }

    /// <summary>
    /// Returns the tracked call for an identity and refreshes it. Lookup is by current id and then
    /// by the originally requested id, which survives ConfirmPlatformIdentity renames. A new call
    /// at MaximumCalls evicts the least recently seen idle call, or throws when every call is in
    /// use. The reference id and generation are set once and not overwritten. The call is rematched
    /// against every source selecting this provider.
    /// </summary>
    private Call ObserveCall(
        Route route,
        ConnectorCdrCall identity,
        ConnectorCdrPlatformMetadata? metadata,
        string? generationId)
    {
        ExpireSuspendedSources();
        Expire(route);
        if (!route.Calls.TryGetValue(identity.PlatformCallId, out var call)
            && (call = route.Calls.Values.FirstOrDefault(
                c => c.RequestedId == identity.PlatformCallId)) is null)
        {
            if (route.Calls.Count >= MaximumCalls)
            {
                // Idle means no open operations and a free delivery semaphore.
                var removable = route.Calls.Where(pair => pair.Value.Users == 0 && pair.Value.Gate.CurrentCount == 1)
                    .OrderBy(pair => pair.Value.LastSeen).FirstOrDefault();
                if (removable.Value is null)
                    throw new CdrTrackingCapacityException("All retained CDR calls are in flight.");
                route.Calls.Remove(removable.Key);
                removable.Value.DisposeDelivery();
            }
            route.Calls[identity.PlatformCallId] = call = new Call(identity.PlatformCallId, route);
            InvalidateMatching(route);
        }
        route.LastSeen = call.LastSeen = _clock.GetUtcNow();
        // Because the call was just seen, this only lowers ExpiresAt from its empty-route MaxValue
        // to now plus Retention.
        if (call.LastSeen + Retention < route.ExpiresAt)
            route.ExpiresAt = call.LastSeen + Retention;
        if (call.ReferenceId is null && identity.ReferenceCallId != null)
        {
            call.ReferenceId = identity.ReferenceCallId;
            InvalidateMatching(route);
        }
        call.GenerationId ??= generationId ?? route.GenerationId;
        if (identity.Recording && !call.PlatformStarted)
        {
            call.PlatformStarted = true;
            // A call may not become completion-eligible after its retry policy
            // was already frozen under the provisional platform identity.
            InvalidateMatching(route);
        }
        if (metadata != null)
        {
            CaptureMetadata(call, Json(metadata));
        }
        foreach (var source in _sources.Values.Where(source => source.Providers.ContainsKey(route.ProviderId)))
        {
            CaptureDeliveryContext(source, route, call);
            MatchCall(source, route, call);
        }
        // Authority only accumulates, and only before completion starts: once a call is
        // completing, a newly configured provider does not make it source-owned.
        if (call.CompletionTimestamp is null)
            call.Authoritative |= _configuredProviders.Contains(route.ProviderId)
                || _sources.Values.Any(source => source.Providers.ContainsKey(route.ProviderId));
        return call;
    }

    /// <summary>
    /// Indexes the route and observes the call. On a capacity or JSON serialization failure it
    /// records a policy failure and returns a detached Call that is not stored in the route. Its
    /// authority comes from the provider's configuration, the sources, or an existing authoritative
    /// call with the same id, so connectors still receive a consistent answer.
    /// </summary>
    private Call ObserveApplicationCall(
        Route route, ConnectorCdrCall identity, ConnectorCdrPlatformMetadata? metadata, string? generationId)
    {
        try
        {
            IndexRoute(route);
            return ObserveCall(route, identity, metadata, generationId);
        }
        catch (Exception ex) when (ex is CdrTrackingCapacityException or JsonSerializationException)
        {
            route.PolicyFailures++;
            route.LastPolicyFailure = _clock.GetUtcNow();
            return new Call(identity.PlatformCallId, route)
            {
                ReferenceId = identity.ReferenceCallId,
                GenerationId = generationId ?? route.GenerationId,
                Authoritative = _configuredProviders.Contains(route.ProviderId)
                    || _sources.Values.Any(source => source.Providers.ContainsKey(route.ProviderId))
                    || route.Calls.Values.Any(call => (call.Id == identity.PlatformCallId || call.RequestedId == identity.PlatformCallId) && call.Authoritative)
            };
        }
    }

    /// <summary>
    /// Only a call registered under its current id on an indexed route is updated. Unknown
    /// credentials or ids are ignored.
    /// </summary>
    public void CapturePlatformMetadata(string credentialKey, string callId, Newtonsoft.Json.Linq.JObject metadata)
    {
        lock (_gate)
            if (_routes.TryGetValue(credentialKey, out var route) && route.Calls.TryGetValue(callId, out var call))
                CaptureMetadata(call, metadata);
    }

    private static bool IsPendingParkOutcome(Newtonsoft.Json.Linq.JToken? value)
        => string.Equals(value?.Value<string>(), "PENDING", StringComparison.Ordinal);

    /// <summary>
    /// Merges metadata into the call under fixed rules. A true locationBlocked stays true for good.
    /// lineType, or callSource when present, must be an object and is merged with the existing
    /// value through SipyLineTypePolicy.Merge. Once success is true, a false success and any
    /// failureReason are ignored. A PENDING park outcome cannot replace a non-PENDING string. Each
    /// real change bumps MetadataRevision and marks a matched call dirty.
    /// </summary>
    private static void CaptureMetadata(Call call, Newtonsoft.Json.Linq.JObject generated)
    {
        var blocked = generated.GetValue("locationBlocked", StringComparison.OrdinalIgnoreCase);
        if (blocked?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
            call.LocationBlocked = call.LocationBlocked == true || blocked.Value<bool>();
        foreach (var key in PlatformMetadataKeys)
        {
            // callSource takes precedence as the line-type value whenever the incoming object
            // carries it.
            var value = key == "lineType" && generated.TryGetValue("callSource", StringComparison.OrdinalIgnoreCase, out var source)
                ? source
                : generated.GetValue(key, StringComparison.OrdinalIgnoreCase);
            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null) continue;
            Newtonsoft.Json.Linq.JToken replacement = value;
            if (key == "lineType")
            {
                // A reported type changes what the platform may infer; an empty
                // observation is presence evidence and must not erase either leg.
                if (value is not Newtonsoft.Json.Linq.JObject) continue;
                // A value that cannot be converted, or a merge that yields nothing, leaves the
                // stored line type unchanged.
                try
                {
                    var existing = call.PlatformMetadata[key]?.ToObject<ConnectorCallLineType>();
                    if (SipyLineTypePolicy.Merge(existing, value.ToObject<ConnectorCallLineType>()) is not { } merged)
                        continue;
                    replacement = Json(merged);
                }
                catch (JsonException)
                {
                    continue;
                }
            }
            // Read on every pass, and success comes before failureReason in the key list, so input
            // with success true and a failureReason drops the reason in the same pass.
            var success = call.PlatformMetadata["success"]?.Value<bool>() == true;
            if (success && (key == "failureReason" || (key == "success" && !value.Value<bool>())))
                continue;
            if (key == ParkOutcomeKey && IsPendingParkOutcome(replacement)
                && call.PlatformMetadata[ParkOutcomeKey] is { Type: Newtonsoft.Json.Linq.JTokenType.String } current
                && !IsPendingParkOutcome(current))
                continue;
            // Equal values do not bump the revision, so repeated identical metadata does not
            // trigger a redelivery.
            if (Newtonsoft.Json.Linq.JToken.DeepEquals(call.PlatformMetadata[key], replacement)) continue;
            call.PlatformMetadata[key] = replacement.DeepClone();
            call.MetadataRevision++;
            if (call.Source != null) call.Dirty = true;
        }
        // Removes any failureReason stored before success became true.
        if (call.PlatformMetadata["success"]?.Value<bool>() == true)
            call.PlatformMetadata.Remove("failureReason");
    }

    /// <summary>
    /// Captures a delivery context once per call, from the source that selects the route's
    /// provider. Exactly one capability with the call's generation id must match; zero or several
    /// leave the call without a context until a later attempt.
    /// </summary>
    private static void CaptureDeliveryContext(Source source, Route route, Call call)
    {
        if (call.DeliveryContext != null || !source.Providers.TryGetValue(route.ProviderId, out var capabilities)) return;
        var matches = capabilities.Where(p => p.ProviderGenerationId == call.GenerationId).ToArray();
        if (matches.Length != 1) return;
        call.DeliveryContext = matches[0].DeliveryContext;
        call.DeliveryOwner = source.Owner;
    }

    /// <summary>
    /// Returns a lease only when the owner's source still selects the provider and captured the
    /// call's context. An InvalidOperationException from the context becomes null, which the
    /// callers turn into a failed delivery attempt.
    /// </summary>
    private ILocationProviderDeliveryLease? AcquireLease(string owner, Route route, Call call)
    {
        ILocationProviderDeliveryContext? context;
        lock (_gate)
        {
            if (!_sources.TryGetValue(owner, out var source)
                || !source.Providers.ContainsKey(route.ProviderId)) return null;
            CaptureDeliveryContext(source, route, call);
            context = call.DeliveryOwner == owner ? call.DeliveryContext : null;
        }
        try { return context?.AcquireLease(); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Marks the reference index of every source selecting this provider for rebuild. It does not
    /// rematch on its own.
    /// </summary>
    private void InvalidateMatching(Route route)
    {
        foreach (var source in _sources.Values.Where(source => source.Providers.ContainsKey(route.ProviderId)))
            source.ReferenceIndexValid = false;
    }

    /// <summary>
    /// Maps each leg id to the one retained snapshot containing it, and drops ids that appear in
    /// more than one. Example: A with legs [x, y] and B with legs [y, z] gives x to A and z to B,
    /// and y is absent. ExpiresAt becomes the earliest LastSeen plus Retention, or MaxValue when
    /// empty.
    /// </summary>
    private static void RebuildSourceLegIndex(Source source)
    {
        source.ByLeg = source.Calls.Values.SelectMany(retained => retained.Snapshot.LegIds
            .Select(id => (Id: id, Retained: retained))).GroupBy(item => item.Id, StringComparer.Ordinal)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single().Retained, StringComparer.Ordinal);
        source.ExpiresAt = source.Calls.Count == 0
            ? DateTimeOffset.MaxValue
            : source.Calls.Values.Min(retained => retained.LastSeen) + Retention;
    }

    /// <summary>
    /// Does nothing until the earliest snapshot's retention has passed, then prunes and rebuilds
    /// the leg index.
    /// </summary>
    private void ExpireSource(Source source)
    {
        var now = _clock.GetUtcNow();
        if (now <= source.ExpiresAt) return;
        foreach (var id in source.Calls.Where(pair => now - pair.Value.LastSeen > Retention)
            .Select(pair => pair.Key).ToArray())
            source.Calls.Remove(id);
        RebuildSourceLegIndex(source);
    }

    /// <summary>
    /// Rebuilds the reference-to-calls map over all routes of the selected providers when it is
    /// invalid or its earliest call may have expired. Each rebuild increments ReferenceEpoch, which
    /// makes every retained snapshot's cached Matches stale. The initial ReferenceExpiresAt of
    /// MinValue forces the first call to rebuild.
    /// </summary>
    private void EnsureReferenceIndex(Source source)
    {
        var now = _clock.GetUtcNow();
        if (now > source.ReferenceExpiresAt)
        {
            foreach (var stale in _routes.Values
                .Where(route => source.Providers.ContainsKey(route.ProviderId)))
                Expire(stale);
            source.ReferenceIndexValid = false;
        }
        if (source.ReferenceIndexValid) return;
        var calls = _routes.Values
            .Where(route => source.Providers.ContainsKey(route.ProviderId))
            .SelectMany(route => route.Calls.Values)
            .ToArray();
        // A normal call may legitimately own both provider/lifetime identities.
        // Keep every unique reference that denotes that exact retained call.
        source.ByReference = calls
            .SelectMany(call => VestaReferences(call).Select(r => (Reference: r, Call: call)))
            .GroupBy(item => item.Reference, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
                group => group.Select(item => item.Call).ToArray(), StringComparer.Ordinal);
        source.ReferenceExpiresAt = calls.Length == 0
            ? DateTimeOffset.MaxValue : calls.Min(call => call.LastSeen) + Retention;
        source.ReferenceIndexValid = true;
        source.ReferenceEpoch++;
    }

    /// <summary>
    /// Expiry and the index refresh run before matching, so every call on the route is compared
    /// against current snapshots.
    /// </summary>
    private void Match(Source source, Route route)
    {
        ExpireSource(source);
        EnsureReferenceIndex(source);
        foreach (var call in route.Calls.Values.ToArray()) MatchCall(source, route, call);
    }

    /// <summary>
    /// Decides whether one call is matched to a retained source snapshot and, if so, stores the
    /// projected snapshot on the call. Calls that are completing without authority are left as they
    /// are. Unmatched calls lose any snapshot this source gave them. Cached matches for a snapshot
    /// are recomputed only when the reference epoch has moved.
    /// </summary>
    private void MatchCall(Source source, Route route, Call call)
    {
        ExpireSource(source);
        if (call.CompletionTimestamp.HasValue && !call.Authoritative) return;

        // Reasons to unmatch: the provider is not selected, the call was replaced in the route,
        // there is an identity conflict, the call has no reference, or the reference is not a
        // unique leg.
        if (!source.Providers.ContainsKey(route.ProviderId)
            || route.Calls.GetValueOrDefault(call.Id) != call || call.IdentityConflict
            || VestaReference(call) is not { } key || !source.ByLeg.TryGetValue(key, out var retained))
        {
            ClearMatch(source, call);
            return;
        }
        EnsureReferenceIndex(source);
        // Expiry advances the provider-index epoch. A call replaced by the same
        // id cannot satisfy old match facts whose epoch happens to coincide.
        if (route.Calls.GetValueOrDefault(call.Id) != call)
        {
            ClearMatch(source, call);
            return;
        }
        if (retained.MatchEpoch != source.ReferenceEpoch)
        {
            retained.Matches.Clear();
            // Candidates are calls whose references name any leg of the snapshot. liveMatches
            // keeps the platform-started ones whose reference is a conversation leg, or any
            // started candidate when the snapshot has no legs.
            var candidates = retained.Snapshot.LegIds
                .SelectMany(leg => source.ByReference.GetValueOrDefault(leg)
                    ?? Array.Empty<Call>())
                .Distinct().ToArray();
            // Provider credentials route one physical connection. A live
            // Vesta leg must match exactly one retained application call.
            // Zero provides the documented CDR-only fallback. Multiple
            // registered calls are an integration conflict, not a race we
            // may win by registration order.
            var liveMatches = candidates.Where(candidate =>
                    candidate.PlatformStarted && (retained.Snapshot.Legs.Count == 0
                        || retained.Snapshot.Legs.Any(leg =>
                            leg.CallId == VestaReference(candidate) && leg.IsConversation)))
                .ToArray();
            // All three acceptance rules require every candidate to be on one route. Candidates
            // spread over routes leave Matches empty.
            var oneRoute = candidates.Select(candidate => candidate.Route).Distinct().Count() <= 1;
            if (oneRoute && liveMatches.Length == 1) retained.Matches.Add(liveMatches[0]);
            // Keep a blind route eligible without racing its application
            // registration. Once a second registered call overlaps the same
            // retained leg it becomes a conflict, not a write-ordering decision.
            else if (oneRoute && liveMatches.Length == 0 && candidates.Length == 1
                && (retained.Snapshot.Legs.Count == 0
                    || retained.Snapshot.Legs.Any(leg => leg.CallId == VestaReference(candidates[0])
                        && leg.IsConversation)))
                retained.Matches.Add(candidates[0]);
            // A multi-leg source call may be registered once under each of its
            // retained or provider-facing references. Accept that physical
            // identity even when there are several calls, but keep same-ref
            // conflicts ineligible.
            else if (oneRoute && liveMatches.Length > 1
                && liveMatches.Select(VestaReference).Distinct().Count() == liveMatches.Length
                && liveMatches.Select(candidate => candidate.Route).Distinct().Count() == 1
                && liveMatches.All(candidate =>
                    retained.Snapshot.Legs.Any(leg => leg.CallId == VestaReference(candidate)
                        && leg.IsConversation)))
                retained.Matches.UnionWith(liveMatches);
            // CallId is the session/conversation boundary. Ordinary PSTN,
            // parking, transfer and recording legs may share a reference and
            // remain one call.
            retained.MatchEpoch = source.ReferenceEpoch;
        }
        if (!retained.Matches.Contains(call))
        {
            ClearMatch(source, call);
            return;
        }
        // The earliest conversation leg by creation time, with ties broken by call id, is the
        // snapshot's reference leg. Without conversation legs the call's own reference is used.
        var referenceId = retained.Snapshot.Legs
            .Where(leg => leg.IsConversation)
            .OrderBy(leg => leg.CreatedAt ?? DateTimeOffset.MaxValue)
            .ThenBy(leg => leg.CallId, StringComparer.Ordinal)
            .FirstOrDefault()?.CallId ?? key;
        var projected = ProjectConversationLeg(retained.Snapshot, key, key == referenceId);
        // Unchanged projection, owner and revision mean nothing to redeliver.
        if (call.Source != null && call.Owner == source.Owner && call.Revision == retained.Revision
            && Equals(call.Source, projected)) return;
        call.Source = projected;
        call.ProjectionRevision++;
        call.Owner = source.Owner;
        call.Revision = retained.Revision;
        call.Authoritative = true;
        call.HadSourceEvidence = true;
        // Dirty only while the delivery window is open, so a projection after the window closes is
        // stored but not sent.
        call.Dirty = CdrDeliveryOpen(call);
    }

    /// <summary>
    /// Narrows a snapshot to one conversation leg's times. The earliest leg keeps the snapshot's
    /// arrival time, falling back to the leg's creation time, while later legs use their own
    /// creation time. Times are reliable only when evidence is complete, arrival is known and no
    /// later time precedes an earlier one. Example: arrival 0s, answer 5s, release 65s gives 5s
    /// ring, 60s talk, not partial and not abandoned.
    /// </summary>
    private static VestaCallSnapshot ProjectConversationLeg(
        VestaCallSnapshot source,
        string referenceId,
        bool firstRecording)
    {
        var projection = source.Legs.FirstOrDefault(
            leg => leg.CallId == referenceId && leg.IsConversation);
        // Without a matching conversation leg the snapshot is used unprojected.
        if (projection is null) return source;
        var arrivedAt = firstRecording
            ? source.ArrivedAt ?? projection.CreatedAt
            : projection.CreatedAt;
        var answeredAt = projection.AnsweredAt;
        var releasedAt = projection.EndedAt;
        // A missing answer or release makes the lifted comparison false, so absent times do not
        // count as out of order.
        var absoluteReliable = !source.EvidencePartial
            && arrivedAt.HasValue
            && !(answeredAt < arrivedAt)
            && !(releasedAt < answeredAt)
            && !(releasedAt < arrivedAt);
        var result = source with
        {
            ArrivedAt = arrivedAt,
            AnsweredAt = answeredAt,
            EndedAt = releasedAt,
            Position = projection.Position ?? source.Position,
            ArrivalToAnswer = arrivedAt.HasValue && answeredAt >= arrivedAt ? answeredAt - arrivedAt : null,
            AnswerToRelease = answeredAt.HasValue && releasedAt >= answeredAt ? releasedAt - answeredAt : null,
            Partial = !absoluteReliable || !releasedAt.HasValue,
            Abandoned = !source.Outbound && absoluteReliable && releasedAt.HasValue && !answeredAt.HasValue
        };
        return result;
    }

    /// <summary>
    /// Only the owning source clears a call's snapshot and dirty flag. Owner keeps its value.
    /// </summary>
    private static void ClearMatch(Source source, Call call)
    {
        if (call.Owner == source.Owner)
        {
            call.Source = null;
            call.Dirty = false;
        }
    }

    private sealed record DeliveryWork(
        Route Route,
        Queue<Call> Calls,
        Queue<(string EventId, PendingLocation Location, Call Call)> Locations);

    private sealed class CdrTrackingCapacityException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Uses monotonic timestamps from the clock. A call that is not completing is always open.
    /// </summary>
    private bool CdrDeliveryOpen(Call call)
        => call.CompletionTimestamp is not { } completed
            || _clock.GetElapsedTime(completed) < CompletionDeliveryWindow;

    /// <summary>
    /// Timer callback. A call counts as missed if it had source evidence but still had undelivered
    /// changes or no end time when the window closed. Cancelling the lifetime aborts in-flight
    /// sends. The token source may already have been disposed by eviction, which is ignored.
    /// </summary>
    private void CloseDeliveryWindow(Call call)
    {
        lock (_gate) call.DeliveryWindowMissed = call.HadSourceEvidence && (call.Dirty || call.Source?.EndedAt == null);
        try { call.DeliveryLifetime?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Builds the CDR body from a copy of the platform metadata plus the source snapshot.
    /// callStartedAt and callAnsweredAt need reliable times. End time, durations, call type and
    /// status are added only for non-partial snapshots. Status table: no end with answer gives
    /// CONNECTED, no end with arrival gives RINGING, end with answer gives COMPLETED, end
    /// unanswered and abandoned gives MISSED, and anything else omits status.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject BuildCdr(Call call)
    {
        var source = call.Source!;
        var body = (Newtonsoft.Json.Linq.JObject)call.PlatformMetadata.DeepClone();
        if (body["lineType"] is { Type: not Newtonsoft.Json.Linq.JTokenType.Null } lineType)
            body["callSource"] = lineType.DeepClone();
        body.Remove("lineType");
        // callId carries the reference id and solleViaCallId the platform id.
        body["callId"] = call.ReferenceId;
        body["solleViaCallId"] = call.Id;
        if (source.AbsoluteTimeReliable)
        {
            if (source.ArrivedAt is { } arrived) body["callStartedAt"] = arrived;
            if (source.AnsweredAt is { } answered) body["callAnsweredAt"] = answered;
        }
        if (!source.Partial)
        {
            if (source.AbsoluteTimeReliable && source.EndedAt is { } ended) body["callEndedAt"] = ended;
            if (source.ArrivalToAnswer is { } ring && ring >= TimeSpan.Zero)
                body["ringDurationMs"] = (long)ring.TotalMilliseconds;
            if (source.AnswerToRelease is { } talk && talk >= TimeSpan.Zero)
                body["callDurationMs"] = (long)talk.TotalMilliseconds;
            body["callType"] = source.Outbound ? "OUTGOING" : "INCOMING";
            var status = source.EndedAt is null
                ? source.AnsweredAt is not null ? "CONNECTED"
                    : source.ArrivedAt is not null ? "RINGING" : null
                : source.AnsweredAt is not null ? "COMPLETED"
                    : source.Abandoned ? "MISSED" : null;
            if (status is not null) body["callStatus"] = status;
        }
        return body;
    }

    /// <summary>
    /// Removes idle calls older than Retention and recomputes when the route next needs checking.
    /// The early return keeps repeated calls cheap until the earliest call could actually expire.
    /// </summary>
    private void Expire(Route route)
    {
        var now = _clock.GetUtcNow();
        if (now <= route.ExpiresAt) return;
        foreach (var stale in route.Calls.Where(p => p.Value.Users == 0 && p.Value.Gate.CurrentCount == 1 && now - p.Value.LastSeen > Retention)
            .Select(p => p.Key).ToArray())
        {
            if (route.Calls.Remove(stale, out var removed))
            {
                removed.DisposeDelivery();
                InvalidateMatching(route);
            }
        }
        route.ExpiresAt = route.Calls.Count == 0
            ? DateTimeOffset.MaxValue : route.Calls.Values.Min(call => call.LastSeen) + Retention;
    }

    /// <summary>
    /// Identifies a body by the SHA-256 hex of its compact JSON text. Property order counts, so the
    /// same values in another order give a different key.
    /// </summary>
    private static string PayloadKey(Newtonsoft.Json.Linq.JObject body)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None))));

    /// <summary>
    /// Ignores policies not created here, blank references and references equal to the call's own
    /// reference id.
    /// </summary>
    internal static void ObserveVestaDialog(IConnectorCallCdrPolicy policy, ConnectorCdrCall identity, string dialogReference)
    {
        if (policy is not CallPolicy callPolicy || string.IsNullOrWhiteSpace(dialogReference)
            || dialogReference == identity.ReferenceCallId)
            return;
        callPolicy.ObserveVestaDialog(identity, dialogReference);
    }

    /// <summary>
    /// The dialog reference takes precedence over the reference id when matching against source
    /// legs.
    /// </summary>
    private static string? VestaReference(Call call) => call.VestaDialogReference ?? call.ReferenceId;

    /// <summary>
    /// Yields the reference id and the dialog reference, skipping a duplicate, so ByReference can
    /// index a call under either.
    /// </summary>
    private static IEnumerable<string> VestaReferences(Call call)
    {
        if (call.ReferenceId != null) yield return call.ReferenceId;
        if (call.VestaDialogReference != null && call.VestaDialogReference != call.ReferenceId)
            yield return call.VestaDialogReference;
    }

    /// <summary>
    /// Policy handed to connectors, bound to one route and the generation it was created with.
    /// Every method takes the authority's lock.
    /// </summary>
    private sealed class CallPolicy(SourceCdrAuthority owner, Route route, string? generationId) : IConnectorCallCdrPolicy
    {
        public bool UsesSourceCdr(ConnectorCdrCall identity, ConnectorCdrPlatformMetadata? metadata = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(identity.PlatformCallId);
            // The identity's Recording flag is kept here, so this check can mark the call
            // platform-started.
            lock (owner._gate) return owner.ObserveApplicationCall(route, identity, metadata, generationId).Authoritative;
        }

        public ValueTask<IConnectorCallCdrOperation> BeginCompletionAsync(
            ConnectorCdrCall identity,
            ConnectorCdrPlatformMetadata? metadata = null,
            CancellationToken cancellationToken = default)
            => Begin(identity, metadata, cancellationToken, completing: true);

        public ValueTask<IConnectorCallCdrOperation> BeginAsync(
            ConnectorCdrCall identity,
            ConnectorCdrPlatformMetadata? metadata = null,
            CancellationToken cancellationToken = default)
            => Begin(identity, metadata, cancellationToken, completing: false);

        /// <summary>
        /// Observes the call with Recording cleared and registers a user. For completion, a
        /// source-owned result also needs the terminal CDR already delivered, an identity conflict,
        /// or a window that has already closed. Any non-source-owned result counts as an in-flight
        /// legacy operation, which blocks source delivery until disposal. The first completion
        /// stamps the timestamp, and for authoritative calls starts a one-shot timer that closes
        /// the window after five seconds.
        /// </summary>
        private ValueTask<IConnectorCallCdrOperation> Begin(
            ConnectorCdrCall identity,
            ConnectorCdrPlatformMetadata? metadata,
            CancellationToken cancellationToken,
            bool completing)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(identity.PlatformCallId);
            cancellationToken.ThrowIfCancellationRequested();
            lock (owner._gate)
            {
                var call = owner.ObserveApplicationCall(route, identity with { Recording = false }, metadata, generationId);
                call.Users++;
                var sourceOwned = call.Authoritative;
                if (completing)
                {
                    sourceOwned &= call.TerminalDelivered || call.IdentityConflict
                        || (call.CompletionTimestamp.HasValue && !owner.CdrDeliveryOpen(call));
                    if (!call.CompletionTimestamp.HasValue)
                    {
                        call.CompletionTimestamp = owner._clock.GetTimestamp();
                        if (call.Authoritative)
                        {
                            call.DeliveryLifetime ??= new CancellationTokenSource();
                            call.DeliveryTimer = owner._clock.CreateTimer(
                                state =>
                                {
                                    var (authority, target) = ((SourceCdrAuthority, Call))state!;
                                    authority.CloseDeliveryWindow(target);
                                },
                                (owner, call),
                                CompletionDeliveryWindow,
                                Timeout.InfiniteTimeSpan);
                        }
                    }
                }
                if (!sourceOwned) call.InFlightLegacy++;
                return ValueTask.FromResult<IConnectorCallCdrOperation>(
                    new CallOperation(owner, route, call, sourceOwned, identity.Recording));
            }
        }

        /// <summary>
        /// Attaches a dialog reference only to an authoritative, non-conflicting, not-completing
        /// call on an enabled route that has no source evidence yet and a matching generation and
        /// reference id. It then rebuilds matches for that call and requests delivery once the lock
        /// is released.
        /// </summary>
        public void ObserveVestaDialog(ConnectorCdrCall identity, string dialogReference)
        {
            Call call;
            lock (owner._gate)
            {
                if (!owner.IsEnabled(route.CredentialKey)) return;
                call = owner.ObserveApplicationCall(route, identity, null, generationId);
                if (!call.Authoritative || call.IdentityConflict || call.CompletionTimestamp.HasValue
                    || call.GenerationId != (generationId ?? route.GenerationId)
                    || call.ReferenceId != identity.ReferenceCallId
                    || call.VestaDialogReference == dialogReference
                    || call.HadSourceEvidence)
                    return;
                call.VestaDialogReference = dialogReference;
                call.DeliveredPayload = null;
                owner.InvalidateMatching(route);
                foreach (var source in owner._sources.Values.Where(source => source.Providers.ContainsKey(route.ProviderId)))
                    owner.MatchCall(source, route, call);
            }
            owner.RequestDelivery(call);
        }
    }

    /// <summary>
    /// Handle for one connector operation on a call. Disposing it releases the user count and, for
    /// legacy operations, the in-flight count, and may request delivery.
    /// </summary>
    private sealed class CallOperation(
        SourceCdrAuthority owner, Route route, Call call, bool sourceOwned, bool recording)
        : IConnectorCallCdrOperation, IDisposable, IHostCdrMetadataOperation
    {
        /// <summary>
        /// Set to 1 by the first Dispose. Every method checks it before touching the call.
        /// </summary>
        private int _disposed;

        public bool SourceOwned => sourceOwned;

        /// <summary>
        /// Sends an extra register request including the ANI number. The body is built under the
        /// lock and sent outside it, and a failure propagates to the caller without changing call
        /// state.
        /// </summary>
        public async ValueTask RegisterSourceIdentityAsync(string aniNumber, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (!call.Authoritative)
                throw new InvalidOperationException("No external CDR source owns this call.");
            Newtonsoft.Json.Linq.JObject register;
            lock (owner._gate)
            {
                register = new Newtonsoft.Json.Linq.JObject
                {
                    ["callId"] = call.Id,
                    ["referenceCallId"] = call.ReferenceId,
                    ["startTime"] = call.Source is { AbsoluteTimeReliable: true, ArrivedAt: { } arrived }
                        ? Newtonsoft.Json.Linq.JToken.FromObject(arrived)
                        : null,
                    ["aniNumber"] = aniNumber
                };
                if (call.PlatformMetadata["lineType"] is { Type: not Newtonsoft.Json.Linq.JTokenType.Null } lineType)
                    register["callSource"] = lineType.DeepClone();
            }
            await route.Send("POST", "/u/agent/call/register", register, cancellationToken).ConfigureAwait(false);
        }

        public void UpdatePlatformMetadata(ConnectorCdrPlatformMetadata metadata)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            lock (owner._gate) CaptureMetadata(call, Json(metadata));
        }

        public void CaptureHostMetadata(Newtonsoft.Json.Linq.JObject metadata)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            lock (owner._gate) CaptureMetadata(call, metadata);
        }

        /// <summary>
        /// Records success and switches the call to its confirmed platform id. When another tracked
        /// call already has that id, both are flagged as conflicts and unmatched, and a policy
        /// failure is counted. Otherwise the call is re-keyed under the new id, RequestedId keeps
        /// the old one for lookups, and delivered state is reset so the CDR is resent under the new
        /// id.
        /// </summary>
        public void ConfirmPlatformIdentity(string platformCallId)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (string.IsNullOrWhiteSpace(platformCallId)) return;
            lock (owner._gate)
            {
                CaptureMetadata(call, new Newtonsoft.Json.Linq.JObject { ["success"] = true });
                // Only operations started from a recording identity can mark the call
                // platform-started here, because Begin clears the flag.
                if (recording && !call.PlatformStarted)
                {
                    call.PlatformStarted = true;
                    owner.InvalidateMatching(route);
                }
                if (call.Id == platformCallId) return;
                if (route.Calls.TryGetValue(platformCallId, out var existing) && existing != call)
                {
                    call.IdentityConflict = existing.IdentityConflict = true;
                    call.Source = existing.Source = null;
                    call.Dirty = existing.Dirty = false;
                    route.PolicyFailures++;
                    route.LastPolicyFailure = owner._clock.GetUtcNow();
                    owner.InvalidateMatching(route);
                    return;
                }
                route.Calls.Remove(call.Id);
                call.Id = platformCallId;
                call.TerminalDelivered = false;
                call.DeliveredPayload = null;
                route.Calls[platformCallId] = call;
                owner.InvalidateMatching(route);
                if (call.Source != null) call.Dirty = true;
            }
        }

        /// <summary>
        /// Idempotent. For a legacy operation, bumping NativeRevision shows any in-flight source
        /// delivery that the call changed. When the last legacy operation ends on a matched
        /// authoritative call within its window, the call is marked dirty so source delivery
        /// resumes.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            var requestDelivery = false;
            lock (owner._gate)
            {
                if (!SourceOwned)
                {
                    call.NativeRevision++;
                    if (--call.InFlightLegacy == 0 && call.Authoritative && call.Source != null
                        && owner.CdrDeliveryOpen(call))
                    {
                        call.DeliveredPayload = null;
                        call.TerminalDelivered = false;
                        call.Dirty = true;
                    }
                }
                call.Users--;
                if (call.InFlightLegacy == 0 && call.Owner != null && owner.CdrDeliveryOpen(call))
                    requestDelivery = true;
            }
            if (requestDelivery) owner.RequestDelivery(call);
        }
    }

    /// <summary>
    /// Per-credential state. Send takes the HTTP method, path, JSON body and cancellation token.
    /// </summary>
    private sealed class Route(
        string credentialKey,
        string providerId,
        Func<string, string, Newtonsoft.Json.Linq.JObject, CancellationToken, Task> send)
    {
        public string CredentialKey { get; } = credentialKey;
        public string ProviderId { get; } = providerId;
        public Func<string, string, Newtonsoft.Json.Linq.JObject, CancellationToken, Task> Send { get; } = send;
        public Dictionary<string, Call> Calls { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Generation used for calls that were observed without one.
        /// </summary>
        public string? GenerationId;
        /// <summary>
        /// Counted on capacity failures, callback exceptions and identity conflicts, and reset by
        /// GetHealth after five minutes without a new failure.
        /// </summary>
        public int PolicyFailures;
        public DateTimeOffset LastPolicyFailure;
        public DateTimeOffset LastSeen;
        /// <summary>
        /// Earliest point at which Expire can find something to remove. MaxValue means the route
        /// has no calls.
        /// </summary>
        public DateTimeOffset ExpiresAt = DateTimeOffset.MaxValue;
    }

    private sealed class Call
    {
        /// <summary>
        /// Id and RequestedId start equal. Only Id changes, in ConfirmPlatformIdentity.
        /// </summary>
        public Call(string id, Route route) { Id = id; RequestedId = id; Route = route; Gate = new SemaphoreSlim(1, 1); Retry = new RetryState(); PlatformMetadata = new(); }
        public string Id { get; set; }
        public string RequestedId { get; }
        /// <summary>
        /// Open operations. A call with users is never evicted.
        /// </summary>
        public int Users;
        /// <summary>
        /// Operations running without source ownership. While above zero, source delivery for the
        /// call is skipped.
        /// </summary>
        public int InFlightLegacy;
        public bool TerminalDelivered;
        /// <summary>
        /// Incremented when a legacy operation is disposed, which lets DeliverCdrAsync notice that
        /// change.
        /// </summary>
        public long NativeRevision;
        public bool PlatformStarted;
        /// <summary>
        /// Monotonic timestamp from the clock, set on the first completion. It decides both the
        /// delivery window and whether authority can still grow.
        /// </summary>
        public long? CompletionTimestamp;
        public bool HadSourceEvidence;
        public bool DeliveryWindowMissed;
        public CancellationTokenSource? DeliveryLifetime;
        public ITimer? DeliveryTimer;
        public void DisposeDelivery()
        {
            DeliveryTimer?.Dispose();
            DeliveryLifetime?.Dispose();
        }
        public bool IdentityConflict;
        public Route Route { get; }
        public string? ReferenceId;
        public string? VestaDialogReference;
        public string? GenerationId;
        public string? DeliveryOwner;
        public ILocationProviderDeliveryContext? DeliveryContext;
        /// <summary>
        /// Single-slot semaphore allowing one delivery attempt per call at a time. A CurrentCount
        /// of 1 means it is free, which eviction requires.
        /// </summary>
        public SemaphoreSlim Gate { get; }
        public DateTimeOffset LastSeen;
        public bool Authoritative;
        /// <summary>
        /// Null until metadata reports it. Once true it stays true.
        /// </summary>
        public bool? LocationBlocked;
        public string? Owner;
        public VestaCallSnapshot? Source;
        /// <summary>
        /// Source revision of the snapshot last projected onto this call, compared after a send to
        /// detect updates that arrived meanwhile.
        /// </summary>
        public long Revision;
        public long MetadataRevision;
        public long ProjectionRevision;
        public RetryState Retry { get; }
        public bool Dirty;
        /// <summary>
        /// Payload key of the last successfully delivered CDR body.
        /// </summary>
        public string? DeliveredPayload;
        public Newtonsoft.Json.Linq.JObject PlatformMetadata { get; }
    }

    /// <summary>
    /// State for one owner: retained snapshots and their indexes, pending and delivered locations,
    /// and the callback that asks the owner to flush.
    /// </summary>
    private sealed class Source
    {
        public Source(string owner, Dictionary<string, ILocationProviderCapability[]> providers)
        { Owner = owner; Providers = providers; Calls = new(StringComparer.Ordinal);
            Locations = new(StringComparer.Ordinal); DeliveredLocations = new(StringComparer.Ordinal);
            DeliveredLocationContent = new();
            ByLeg = new(StringComparer.Ordinal); ExpiresAt = DateTimeOffset.MaxValue;
            // Starting the reference expiry at MinValue forces the first EnsureReferenceIndex to
            // build the index.
            ByReference = new(StringComparer.Ordinal); ReferenceExpiresAt = DateTimeOffset.MinValue; }
        public string Owner { get; set; }
        public Action? RequestDelivery;
        public string? ContinuityKey;
        public DateTimeOffset SuspendedAt;
        public Dictionary<string, ILocationProviderCapability[]> Providers;
        /// <summary>
        /// Snapshots keyed by source call id.
        /// </summary>
        public Dictionary<string, RetainedSnapshot> Calls { get; }
        public Dictionary<string, RetainedSnapshot> ByLeg;
        /// <summary>
        /// Incremented for every stored snapshot so each replacement has a distinct revision.
        /// </summary>
        public long Revision;
        public DateTimeOffset ExpiresAt;
        /// <summary>
        /// Reference id or dialog reference mapped to every call on the selected providers' routes
        /// that carries it.
        /// </summary>
        public Dictionary<string, Call[]> ByReference;
        public bool ReferenceIndexValid;
        /// <summary>
        /// Incremented on each index rebuild. A snapshot whose MatchEpoch differs recomputes its
        /// matches.
        /// </summary>
        public long ReferenceEpoch;
        public DateTimeOffset ReferenceExpiresAt;
        /// <summary>
        /// Pending location records keyed by event id.
        /// </summary>
        public Dictionary<string, PendingLocation> Locations { get; }
        public Dictionary<string, DateTimeOffset> DeliveredLocations { get; }
        /// <summary>
        /// Delivered call and content facts with their delivery time, used to skip a repeat of the
        /// same content for the same call.
        /// </summary>
        public Dictionary<(Route Route, string CallId, string? ContentIdentity), DateTimeOffset> DeliveredLocationContent { get; }
    }

    /// <summary>
    /// One pending location record. Its retry state is independent of the call's CDR retry state.
    /// </summary>
    private sealed class PendingLocation
    {
        public PendingLocation(string? legId, Newtonsoft.Json.Linq.JObject body, DateTimeOffset receivedAt,
            string? pani, string? contentIdentity)
        { LegId = legId; Body = body; ReceivedAt = receivedAt; Pani = pani; ContentIdentity = contentIdentity; Retry = new(); }
        public string? LegId;
        public Newtonsoft.Json.Linq.JObject Body { get; }
        public DateTimeOffset ReceivedAt { get; }
        public string? Pani { get; }
        public string? ContentIdentity { get; }
        public RetryState Retry { get; }
    }

    /// <summary>
    /// Backoff per payload. A new payload key resets failures. Waits start at 5s and double per
    /// failure up to 300s: 5, 10, 20, 40, 80, 160, then 300. Client-error HTTP statuses other than
    /// 408 and 429 block retries for that payload entirely. Errors without a status code are
    /// retried.
    /// </summary>
    private sealed class RetryState
    {
        private DateTimeOffset _next;
        private string? _payload;
        public int Failures { get; private set; }
        public bool Ready(DateTimeOffset now, string payload)
        {
            if (_payload != payload) { _payload = payload; Succeeded(); }
            return now >= _next;
        }
        public void Succeeded() { Failures = 0; _next = default; }
        public void Failed(DateTimeOffset now, Exception error)
        {
            Failures++;
            var status = (error as System.Net.Http.HttpRequestException)?.StatusCode;
            var permanent = status is >= System.Net.HttpStatusCode.BadRequest and < System.Net.HttpStatusCode.InternalServerError
                && status != System.Net.HttpStatusCode.RequestTimeout
                && status != System.Net.HttpStatusCode.TooManyRequests;
            // The exponent is capped at 6, so the raw delay peaks at 320s before the 300s cap
            // applies.
            _next = permanent ? DateTimeOffset.MaxValue : now.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(6, Failures - 1))));
        }
    }

    /// <summary>
    /// One retained source snapshot with its arrival time and revision. Matches caches the calls
    /// selected for it, valid while MatchEpoch equals the source's ReferenceEpoch.
    /// </summary>
    private sealed record RetainedSnapshot(VestaCallSnapshot Snapshot, DateTimeOffset LastSeen, long Revision)
    {
        /// <summary>
        /// -1 never equals an epoch, which starts at 0 and only grows, so the first MatchCall
        /// always computes the matches.
        /// </summary>
        public long MatchEpoch = -1;
        public HashSet<Call> Matches { get; } = [];
    }
}
