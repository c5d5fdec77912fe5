/*
 * Keeps a per-call cache of immutable route snapshots and uses it to send each direct SIPREC RTP
 * frame to a two-track caller or call-taker route on an RTP router. RegisterOrUpdate builds a
 * snapshot from a session and its call context. Each stream's role comes from stream metadata,
 * then participant metadata, then a fallback that keeps a previous role or balances the counts;
 * routes are also indexed by advertised endpoint. Route finds the call, then the stream by id or
 * endpoint, and picks a descriptor by the frame's own role. The bridge's CallEnded event removes a
 * call's snapshot and its warning keys, and Dispose unsubscribes and clears everything.
 */
using SolleVia.Sipy.Core.SIP;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed class DirectSipRecMediaRouter : IDirectSipRecMediaRouter, IDisposable
{
    /// <summary>
    /// Upper bound on the warning key set; once it is reached the whole set is cleared, so a
    /// warning already logged can be logged again after the reset.
    /// </summary>
    internal const int DropLogRetentionLimit = 10000;

    private readonly Serilog.ILogger _logger;
    private readonly IAssistSessionBridge _sessionBridge;
    private readonly IDirectSipRecRtpRouter _rtpRouter;
    /// <summary>
    /// Keyed by call id; each value is replaced whole and never changed in place, so Route reads a
    /// consistent snapshot without locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, DirectCallRouteSnapshot> _calls = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a concurrent set (the byte value is unused). Keys start with orphan-call,
    /// orphan-stream or unsupported-role, and OnSessionEnded matches on those prefixes.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _dropLogged = new(StringComparer.Ordinal);
    private long _routeCachePublicationCount;
    /// <summary>
    /// 0 while live and 1 after Dispose; an int so Interlocked.Exchange can flip it exactly once.
    /// </summary>
    private int _disposed;

    internal int CachedCallCount => _calls.Count;

    internal int DropLogEntryCount => _dropLogged.Count;

    internal long RouteCachePublicationCount => Interlocked.Read(ref _routeCachePublicationCount);

    public DirectSipRecMediaRouter(
        Serilog.ILogger logger,
        IAssistSessionBridge sessionBridge,
        IDirectSipRecRtpRouter rtpRouter)
    {
        _logger = logger.ForContext<DirectSipRecMediaRouter>();
        _sessionBridge = sessionBridge;
        _rtpRouter = rtpRouter;
        _sessionBridge.CallEnded += OnSessionEnded;
    }

    public void RegisterOrUpdate(SipyCallSession session, SipyCallContext callContext)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(callContext);

        // Registration is ignored after disposal, or when session and context carry different
        // capture ids, so a snapshot never pairs one capture's session with another's streams.
        if (Volatile.Read(in _disposed) != 0 ||
            !string.Equals(session.CaptureId, callContext.CaptureId, StringComparison.Ordinal))
        {
            return;
        }

        // AddOrUpdate installs an immutable snapshot; concurrent duplicate
        // INVITEs and in-dialog updates never merge partial route maps.
        _calls.AddOrUpdate(callContext.CallId,
            _ => CreateSnapshot(session, callContext, previous: null),
            (_, previous) => CreateSnapshot(session, callContext, previous));

        // Counted for every registration that passes the guard, whether it added a new call or
        // replaced an existing snapshot.
        Interlocked.Increment(ref _routeCachePublicationCount);
    }

    public void Route(SipRecMediaFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        if (Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        // The key holds only the call id, so an unregistered or already-ended call produces one
        // warning no matter how many frames arrive.
        if (!_calls.TryGetValue(frame.CallId, out var snapshot))
        {
            LogDropOnce($"orphan-call:{frame.CallId}", frame.CallId,
                "Dropping direct SIPREC RTP for unknown or ended call (StreamId={StreamId})",
                frame.StreamId);
            return;
        }

        if (!TryResolveRoute(snapshot, frame, out var streamRoutes))
        {
            // The capture id in the key lets OnSessionEnded clear these entries by prefix when the
            // call ends.
            LogDropOnce($"orphan-stream:{snapshot.CaptureId}:{frame.StreamId}", frame.CallId,
                "Dropping direct SIPREC RTP for unregistered stream (StreamId={StreamId}, Source={Source}, Destination={Destination})",
                frame.StreamId, frame.SourceEndpoint, frame.DestinationEndpoint);
            return;
        }

        // Null for both Unknown and unsupported roles; only an unsupported one warns, and either
        // way Select then uses the stream's registered role.
        var frameRole = MapRole(frame.ParticipantRole);
        if (frame.ParticipantRole != SipRecParticipantRole.Unknown && frameRole is null)
        {
            LogUnsupportedRoleOnce(
                snapshot.CaptureId,
                streamRoutes.RegisteredStreamId,
                frame.CallId,
                frame.ParticipantRole,
                "media frame");
        }

        _rtpRouter.RouteDirectMediaFrame(streamRoutes.Select(frameRole), frame);
    }

    /// <summary>
    /// A stream id match always wins. Otherwise the frame's source and destination endpoints are
    /// looked up among the advertised aliases: if only one resolves, or both resolve to the same
    /// route, that route is used; if they resolve to different streams the frame is rejected.
    /// Example: source matches stream A and destination has no alias gives A; source A and
    /// destination B gives false.
    /// </summary>
    private static bool TryResolveRoute(
        DirectCallRouteSnapshot snapshot,
        SipRecMediaFrame frame,
        out DirectSipRecStreamRoutes route)
    {
        if (snapshot.RoutesByStreamId.TryGetValue(frame.StreamId, out route!))
        {
            return true;
        }

        snapshot.RoutesByEndpoint.TryGetValue(
            new MediaEndpointKey(frame.SourceEndpoint.IpAddress, frame.SourceEndpoint.Port),
            out var sourceRoute);
        snapshot.RoutesByEndpoint.TryGetValue(
            new MediaEndpointKey(frame.DestinationEndpoint.IpAddress, frame.DestinationEndpoint.Port),
            out var destinationRoute);

        if (sourceRoute is not null && destinationRoute is not null &&
            !ReferenceEquals(sourceRoute, destinationRoute))
        {
            route = null!;
            return false;
        }

        route = sourceRoute ?? destinationRoute!;
        return route is not null;
    }

    /// <summary>
    /// Works in two passes. Streams with an explicit role are recorded and counted first, and the
    /// rest are deferred, so an unknown stream never takes its role before all explicit ones are
    /// known. Each deferred stream then keeps the role it had under the same stream id in the
    /// previous snapshot, or else gets a fallback. ToDictionary and explicitRoles.Add throw on a
    /// duplicate participant id or stream id.
    /// </summary>
    private DirectCallRouteSnapshot CreateSnapshot(
        SipyCallSession session,
        SipyCallContext callContext,
        DirectCallRouteSnapshot? previous)
    {
        var participantContexts = callContext
            .Participants
            .ToDictionary(static participant => participant.SourceParticipantId, StringComparer.Ordinal);

        var explicitRoles = new Dictionary<string, ParticipantRole>(StringComparer.Ordinal);
        var unknownStreams = new List<SipyCallMediaStreamContext>();
        var explicitCallerCount = 0;
        var explicitCallTakerCount = 0;
        foreach (var stream in callContext.MediaStreams)
        {
            var role = ResolveExplicitRole(callContext, participantContexts, stream);
            if (role is null)
            {
                unknownStreams.Add(stream);
                continue;
            }

            explicitRoles.Add(stream.StreamId, role.Value);
            IncrementRoleCount(role.Value, ref explicitCallerCount, ref explicitCallTakerCount);
        }

        // Fixed before the loop so it counts explicit streams only, while the caller and
        // call-taker counts keep rising as fallbacks are assigned. Example: one explicit Caller
        // and two unknown streams; the first unknown sees 1/0 and gets CallTaker, the second sees
        // 1/1 and gets Caller.
        var explicitCount = explicitRoles.Count;
        foreach (var stream in unknownStreams)
        {
            ParticipantRole? previousRole = null;
            if (previous?.RoutesByStreamId.TryGetValue(stream.StreamId, out var previousRoute) == true)
            {
                previousRole = previousRoute.Role;
            }

            var fallbackRole = ChooseFallbackRole(
                previousRole,
                explicitCallerCount,
                explicitCallTakerCount,
                unknownStreamCount: unknownStreams.Count,
                explicitStreamCount: explicitCount);
            explicitRoles.Add(stream.StreamId, fallbackRole);
            IncrementRoleCount(fallbackRole, ref explicitCallerCount, ref explicitCallTakerCount);
        }

        var routesByStream = new Dictionary<string, DirectSipRecStreamRoutes>(
            callContext.MediaStreams.Count,
            StringComparer.Ordinal);
        foreach (var stream in callContext.MediaStreams)
        {
            // A participant can own more than one RTP stream. Preserve that
            // adapter/session relationship rather than treating the two
            // participant-stream indexes as interchangeable identifiers.
            routesByStream.Add(
                stream.StreamId,
                new DirectSipRecStreamRoutes(
                    session,
                    stream.StreamId,
                    stream.ParticipantId,
                    explicitRoles[stream.StreamId]));
        }

        // Frozen once per snapshot because Route only reads these maps, once for every frame.
        var frozenRoutesByStream = routesByStream.ToFrozenDictionary(StringComparer.Ordinal);
        var frozenRoutesByEndpoint = BuildEndpointAliases(callContext.MediaStreams, frozenRoutesByStream);
        return new DirectCallRouteSnapshot(callContext.CaptureId, frozenRoutesByStream, frozenRoutesByEndpoint);
    }

    /// <summary>
    /// The stream's own role wins. Participant metadata is consulted only when that role does not
    /// map and the stream names a known participant. Null means neither source gave Caller or
    /// CallTaker, which sends the stream to the fallback pass. An unsupported value from either
    /// source is logged once.
    /// </summary>
    private ParticipantRole? ResolveExplicitRole(
        SipyCallContext callContext,
        IReadOnlyDictionary<string, SipyCallParticipantContext> participants,
        SipyCallMediaStreamContext stream)
    {
        var streamRole = MapRole(stream.ParticipantRole);
        if (!stream.ParticipantRole.Equals(SipRecParticipantRole.Unknown) && streamRole is null)
        {
            LogUnsupportedRoleOnce(
                callContext.CaptureId,
                stream.StreamId,
                callContext.CallId,
                stream.ParticipantRole,
                "registered stream");
        }

        if (streamRole is not null || string.IsNullOrWhiteSpace(stream.ParticipantId) ||
            !participants.TryGetValue(stream.ParticipantId, out var participant))
        {
            return streamRole;
        }

        var participantRole = MapRole(participant.Role);
        if (!participant.Role.Equals(SipyCallParticipantRole.Unknown) && participantRole is null)
        {
            LogUnsupportedRoleOnce(
                callContext.CaptureId,
                stream.StreamId,
                callContext.CallId,
                participant.Role,
                "participant metadata");
        }

        return participantRole ?? streamRole;
    }

    /// <summary>
    /// Maps each advertised IP and port to its stream's route. An endpoint advertised by two
    /// different streams is removed and recorded as ambiguous, so no later stream can claim it
    /// again. Example: streams A and B both advertise endpoint X, so X gets no alias; a third
    /// stream advertising X is also skipped. The same stream repeating an endpoint is harmless.
    /// </summary>
    private static FrozenDictionary<MediaEndpointKey, DirectSipRecStreamRoutes> BuildEndpointAliases(
        IReadOnlyList<SipyCallMediaStreamContext> streams,
        IReadOnlyDictionary<string, DirectSipRecStreamRoutes> routesByStreamId)
    {
        var aliases = new Dictionary<MediaEndpointKey, DirectSipRecStreamRoutes>();
        var ambiguous = new HashSet<MediaEndpointKey>();

        foreach (var stream in streams)
        {
            var route = routesByStreamId[stream.StreamId];
            foreach (var endpoint in stream.AdvertisedEndpoints)
            {
                var key = new MediaEndpointKey(endpoint.IpAddress, endpoint.Port);
                if (ambiguous.Contains(key))
                {
                    continue;
                }

                if (aliases.TryGetValue(key, out var existing) && !ReferenceEquals(existing, route))
                {
                    aliases.Remove(key);
                    ambiguous.Add(key);
                    continue;
                }

                aliases[key] = route;
            }
        }

        return aliases.ToFrozenDictionary();
    }

    private static ParticipantRole ChooseFallbackRole(
        ParticipantRole? previousRole,
        int callerCount,
        int callTakerCount,
        int unknownStreamCount,
        int explicitStreamCount)
    {
        // A role kept from the previous snapshot wins, so a re-INVITE does not move an existing
        // stream to the other track.
        if (previousRole is not null)
        {
            return previousRole.Value;
        }

        // A lone, genuinely unknown v1.7.1 Unknown->Caller stream is the
        // compatibility shape. It must not outvote explicit roles: otherwise
        // an explicit CallTaker before its Caller (or the inverse) permanently
        // lands in the wrong two-track pipe.
        if (unknownStreamCount == 1 && explicitStreamCount == 0)
        {
            return ParticipantRole.Caller;
        }

        // Otherwise the unknown stream takes the role with fewer streams so far, keeping the two
        // tracks balanced.
        if (callerCount < callTakerCount)
        {
            return ParticipantRole.Caller;
        }

        if (callTakerCount < callerCount)
        {
            return ParticipantRole.CallTaker;
        }

        // Reached only on a tie; previousRole is null here, so the result is Caller.
        return previousRole ?? ParticipantRole.Caller;
    }

    /// <summary>
    /// Anything other than Caller counts as CallTaker; the only values passed in are the two that
    /// MapRole produces.
    /// </summary>
    private static void IncrementRoleCount(ParticipantRole role, ref int callerCount, ref int callTakerCount)
    {
        if (role == ParticipantRole.Caller)
        {
            callerCount++;
        }
        else
        {
            callTakerCount++;
        }
    }
    /// <summary>
    /// Unknown and every unsupported value both map to null; callers tell them apart by testing the
    /// input for Unknown themselves.
    /// </summary>
    private static ParticipantRole? MapRole(SipRecParticipantRole role) => role switch
    {
        SipRecParticipantRole.Caller => ParticipantRole.Caller,
        SipRecParticipantRole.CallTaker => ParticipantRole.CallTaker,
        _ => null
    };

    private static ParticipantRole? MapRole(SipyCallParticipantRole role) => role switch
    {
        SipyCallParticipantRole.Caller => ParticipantRole.Caller,
        SipyCallParticipantRole.CallTaker => ParticipantRole.CallTaker,
        _ => null
    };

    /// <summary>
    /// Removes the snapshot under ReferenceCallId, then drops that call's warning keys.
    /// ConcurrentDictionary.Keys returns a copy, so removing entries inside the loop is allowed.
    /// </summary>
    private void OnSessionEnded(object? sender, SipyCallLifecycleEventArgs eventArgs)
    {
        _calls.TryRemove(eventArgs.ReferenceCallId, out _);
        foreach (var key in _dropLogged.Keys)
        {
            if (IsDropEntryForCall(key, eventArgs.CaptureId, eventArgs.ReferenceCallId))
            {
                _dropLogged.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// An orphan-call key must match the call id exactly. Stream and role keys match by capture-id
    /// prefix, and the trailing colon stops one capture id matching another that merely starts with
    /// it.
    /// </summary>
    private static bool IsDropEntryForCall(string key, string captureId, string callId)
    {
        return key.Equals($"orphan-call:{callId}", StringComparison.Ordinal)
            || key.StartsWith($"orphan-stream:{captureId}:", StringComparison.Ordinal)
            || key.StartsWith($"unsupported-role:{captureId}:", StringComparison.Ordinal);
    }

    private void LogUnsupportedRoleOnce(
        string captureId,
        string streamId,
        string callId,
        object unsupportedRole,
        string source)
    {
        // The role is part of the key, so each distinct unsupported value on one stream warns
        // once.
        var key = $"unsupported-role:{captureId}:{streamId}:{unsupportedRole}";
        if (TryMarkDiagnosticLogged(key))
        {
            _logger.CallWarning(callId,
                "Direct SIPREC {RoleSource} role {UnsupportedRole} is not supported by the two-track SIPY route; treating it as unknown and using a stable compatibility role (StreamId={StreamId})",
                source, unsupportedRole, streamId);
        }
    }

    private void LogDropOnce(string key, string callId, string messageTemplate, params object?[] propertyValues)
    {
        if (TryMarkDiagnosticLogged(key))
        {
            _logger.CallWarning(callId, messageTemplate, propertyValues);
        }
    }

    /// <summary>
    /// True only for the first caller to add the key since the last reset, which is what limits
    /// each warning to once.
    /// </summary>
    private bool TryMarkDiagnosticLogged(string key)
    {
        // The hard reset keeps the diagnostic key set bounded.
        if (_dropLogged.Count >= DropLogRetentionLimit)
        {
            _dropLogged.Clear();
        }

        return _dropLogged.TryAdd(key, 0);
    }

    public void Dispose()
    {
        // Makes Dispose idempotent: only the first call unsubscribes and clears; later calls
        // return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _sessionBridge.CallEnded -= OnSessionEnded;
        _calls.Clear();
        _dropLogged.Clear();
    }

    /// <summary>
    /// A record struct with value equality, so an IP string and port pair compares by content as a
    /// dictionary key.
    /// </summary>
    private readonly record struct MediaEndpointKey(string IpAddress, ushort Port);

    /// <summary>
    /// Builds three descriptors per stream up front, so Select allocates nothing per frame; the
    /// descriptor for the stream's own role is shared as the default.
    /// </summary>
    private sealed class DirectSipRecStreamRoutes
    {
        private readonly DirectSipRecRouteDescriptor _defaultRoute;
        private readonly DirectSipRecRouteDescriptor _callerRoute;
        private readonly DirectSipRecRouteDescriptor _callTakerRoute;

        public DirectSipRecStreamRoutes(
            SipyCallSession session,
            string registeredStreamId,
            string participantId,
            ParticipantRole role)
        {
            _defaultRoute = new DirectSipRecRouteDescriptor(session, registeredStreamId, participantId, role);
            _callerRoute = role == ParticipantRole.Caller
                ? _defaultRoute
                : new DirectSipRecRouteDescriptor(session, registeredStreamId, participantId, ParticipantRole.Caller);
            _callTakerRoute = role == ParticipantRole.CallTaker
                ? _defaultRoute
                : new DirectSipRecRouteDescriptor(session, registeredStreamId, participantId, ParticipantRole.CallTaker);
        }

        public string RegisteredStreamId => _defaultRoute.RegisteredStreamId;

        public ParticipantRole Role => _defaultRoute.Role;

        /// <summary>
        /// A known frame role overrides the registered role; null (unknown or unsupported) falls
        /// back to the registered one.
        /// </summary>
        public DirectSipRecRouteDescriptor Select(ParticipantRole? frameRole)
        {
            return frameRole switch
            {
                ParticipantRole.Caller => _callerRoute,
                ParticipantRole.CallTaker => _callTakerRoute,
                _ => _defaultRoute
            };
        }
    }

    /// <summary>
    /// The immutable unit stored per call: both lookup maps plus the capture id used in warning
    /// keys.
    /// </summary>
    private sealed record DirectCallRouteSnapshot(
        string CaptureId,
        FrozenDictionary<string, DirectSipRecStreamRoutes> RoutesByStreamId,
        FrozenDictionary<MediaEndpointKey, DirectSipRecStreamRoutes> RoutesByEndpoint);
}
