/*
 * Matches i3 log events to call sessions obtained through the session bridge, and applies
 * call-state events as soon as a session can be found. Otherwise it buffers them per key until
 * TryCorrelate is called for the session. Call-state events are held in _pendingEvents, one per
 * event type per key. HELDresponse events are held in _pendingHelds and are handed to the location
 * callback rather than applied to a session. Every accepted call-state event is also kept in a
 * snapshot store, which replay and CallIdentifier promotion read back. A 60-second timer expires
 * old pending events, fires expired HELDresponses and prunes the snapshots.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ObmeNo.Connectors.SIPY.Models;
using Serilog;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Background service that correlates i3 XML log events with SIPREC calls.
/// Handles timing mismatches: i3 may send info before or after the INVITE arrives.
/// </summary>
public sealed class I3CorrelationService : IDisposable
{
    /// <summary>
    /// Pending call-state events, keyed case-insensitively by media label or call identifier. Each
    /// value is an immutable map from event type to its latest event, so every update swaps in a
    /// whole new bucket. CleanupExpiredEvents depends on this to detect changes by reference.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImmutableDictionary<string, I3LogEvent>> _pendingEvents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most one pending HELDresponse per key; a later one stored under the same key
    /// replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, I3LogEvent> _pendingHelds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger _logger;
    private readonly IAssistSessionBridge _sessionBridge;
    /// <summary>
    /// Optional callback; when it is null, HELDresponse events are dropped in
    /// InvokeFireLocationEvent.
    /// </summary>
    private readonly Action<I3LogEvent>? _fireLocationEvent;
    private readonly I3MetadataSnapshotStore _metadataSnapshots;
    /// <summary>
    /// Runs CleanupExpiredEvents on a thread-pool thread, so cleanup can overlap with the handler
    /// methods below.
    /// </summary>
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Age limit for pending events and snapshots, measured back from the current UTC time at each
    /// cleanup run.
    /// </summary>
    private readonly TimeSpan _ttl;
    /// <summary>
    /// Set once by Dispose; the entry points check it and return without doing anything after
    /// disposal.
    /// </summary>
    private bool _disposed;

    public I3CorrelationService(
        ILogger logger,
        IAssistSessionBridge sessionBridge,
        Action<I3LogEvent>? fireLocationEvent = null,
        int ttlSeconds = 300)
    {
        _logger = logger.ForContext<I3CorrelationService>();
        _sessionBridge = sessionBridge;
        _fireLocationEvent = fireLocationEvent;
        // The TTL is clamped to at least one second, so ttlSeconds of 0 or -5 both give a 1 s TTL.
        _ttl = TimeSpan.FromSeconds(Math.Max(1, ttlSeconds));
        _metadataSnapshots = new I3MetadataSnapshotStore();
        // The first cleanup runs 60 s after construction and then every 60 s, independent of the
        // TTL. With a 300 s TTL, an event therefore expires somewhere between 300 and 360 s old.
        _cleanupTimer = new Timer(_ => CleanupExpiredEvents(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Handles an incoming i3 log event. Attempts immediate correlation if SIPREC session exists,
    /// otherwise stores for deferred matching when the SIPREC call arrives.
    /// </summary>
    public void HandleI3Event(I3LogEvent evt) => HandleI3EventAndGetSessions(evt);

    /// <summary>
    /// Returns only the first of possibly several sibling sessions. It returns null when the event
    /// was buffered, ignored or rejected.
    /// </summary>
    internal SipyCallSession? HandleI3EventAndGetSession(I3LogEvent evt)
        => HandleI3EventAndGetSessions(evt).FirstOrDefault();

    /// <summary>
    /// Returns the sessions the event was applied to. The result is empty after disposal, for a
    /// missing call identifier, for HELDresponse, for an unsupported type, for an unmatched
    /// EndCall, and whenever the event ends up buffered.
    /// </summary>
    internal IReadOnlyList<SipyCallSession> HandleI3EventAndGetSessions(I3LogEvent evt)
    {
        if (_disposed) return [];
        // An empty call identifier is rejected here, which is why PickPendingKey and the snapshot
        // store can treat CallIdentifier as non-null later on.
        if (string.IsNullOrEmpty(evt.CallIdentifier)) return [];

        // HELDresponse is a location notification, not a call-state transition.
        // It is fired right away when a session exists, otherwise kept as a
        // pending HELD. See HandleHeldResponse.
        if (string.Equals(evt.EventType, "HELDresponse", StringComparison.OrdinalIgnoreCase))
        {
            HandleHeldResponse(evt);
            return [];
        }

        // These names are compared case-sensitively, unlike the HELDresponse check above, so an
        // EventType of "answer" falls to the default branch and is ignored.
        switch (evt.EventType)
        {
            case "StartCall":
            case "Answer":
            case "TransferCall":
            case "EndCall":
            case "Route":
            case "EndMedia":
            case "CDRtype1":
                break;
            default:
                _logger.Debug("[i3-corr] Ignoring {EventType} event for {CallId}", evt.EventType, evt.CallIdentifier);
                return [];
        }

        // The snapshot is recorded before matching, so the event is retained even when it is
        // applied immediately. Replay and promotion can then re-apply it to other sessions.
        _metadataSnapshots.Add(evt);
        _logger.Information(
            "[i3-corr] Received {EventType} for {CallId} (MediaLabel={MediaLabel}, Agent={Agent}, Workstation={Workstation})",
            evt.EventType, evt.CallIdentifier, evt.MediaLabel ?? "<none>", evt.Agent, evt.Workstation);

        // Fast path: if the SIPREC session already exists, apply to it directly
        // without touching _pendingEvents.
        var immediateMatches = TryFindSessions(evt);
        // A session was found and the event is not an ambiguous SIPREC Answer. Several SIPREC
        // sibling sessions may be listed here.
        if (immediateMatches.Count > 0)
        {
            foreach (var (session, matchedBy) in immediateMatches)
            {
                _logger.Information(
                    "[i3-corr] Immediate match for {CallId} via {MatchedBy} → session {SessionCallId}",
                    evt.CallIdentifier, matchedBy, session.CallId);
                // Goes through ApplyBucket, so a media-label match can promote a new
                // CallIdentifier onto the session just as on the deferred path.
                ApplyEventWithPromotion(session, evt, matchedBy);
            }

            return immediateMatches.Select(match => match.Session).ToArray();
        }

        // Fast path: i3 EndCall with no matching session — nothing to end, discard.
        if (evt.EventType == "EndCall")
        {
            // An unmatched EndCall is neither buffered nor applied, although it was already
            // recorded in the snapshot store above.
            _logger.Debug("[i3-corr] EndCall received with no active session for {CallId}", evt.CallIdentifier);
            return [];
        }

        // Slow path: no matching session exists yet — store pending.
        // Key by mediaLabel when available; otherwise fall back to CallIdentifier.
        var key = PickPendingKey(evt);
        var eventType = evt.EventType ?? string.Empty;
        // An Answer without a media label that was rejected by TryFindSessions as ambiguous also
        // reaches this point and is buffered.
        var isAnswer = string.Equals(eventType, "Answer", StringComparison.OrdinalIgnoreCase);

        // Log when a second, distinct participant answers a call that already has
        // a buffered Answer; the buffered call taker is kept.
        if (isAnswer
            && _pendingEvents.TryGetValue(key, out var existingBucket)
            && existingBucket.TryGetValue(eventType, out var existingAnswer)
            && IsDistinctParticipant(existingAnswer, evt))
        {
            // This is logging only; the actual keep-or-replace decision is made in the update
            // delegate below. The two tests differ: with a buffered WS1 and an incoming Answer
            // that has no workstation, the buffered Answer is kept but nothing is logged here.
            _logger.Debug(
                "[i3-corr] Additional participant answered {CallId} — keeping call taker "
                + "(Workstation={CallTaker}, Role={CallTakerRole}, Operator={CallTakerOperator}, Answered={CallTakerTs}), "
                + "ignoring joiner (Workstation={Joiner}, Role={JoinerRole}, Operator={JoinerOperator}, Answered={JoinerTs})",
                evt.CallIdentifier,
                existingAnswer.Workstation ?? "<none>",
                existingAnswer.AgentRole ?? "<none>",
                existingAnswer.OperatorId ?? "<none>",
                existingAnswer.Timestamp ?? "<none>",
                evt.Workstation ?? "<none>",
                evt.AgentRole ?? "<none>",
                evt.OperatorId ?? "<none>",
                evt.Timestamp ?? "<none>");
        }

        // A new key gets a fresh case-insensitive bucket. The update delegate only builds a new
        // immutable value, so ConcurrentDictionary re-running it under contention does not
        // duplicate any effect.
        _pendingEvents.AddOrUpdate(key,
            _ => ImmutableDictionary<string, I3LogEvent>.Empty
                .WithComparers(StringComparer.OrdinalIgnoreCase)
                .Add(eventType, evt),
            (_, existing) =>
        {
            if (isAnswer
                && existing.TryGetValue(eventType, out var buffered)
                && ShouldKeepBufferedAnswer(buffered, evt))
            {
                // Keeps the first call taker: with buffered WS1 and incoming WS2 the buffer is
                // unchanged, while an incoming Answer from WS1 again replaces it.
                return existing;
            }

            // For every other type, and for an Answer from the same workstation, the latest event
            // of that type overwrites the earlier one.
            return existing.SetItem(eventType, evt);
        });

        // Re-check for a matching session after storing: the session may have
        // been registered while this event was being stored.
        var reCheckMatches = TryFindSessions(evt);
        // The whole bucket is removed, including events buffered earlier under the same key, and
        // all of them are applied. If a concurrent TryCorrelate took the bucket first, TryRemove
        // fails and the method goes on to return an empty list.
        if (reCheckMatches.Count > 0
            && _pendingEvents.TryRemove(key, out var resolvedBucket))
        {
            _logger.Debug(
                "[i3-corr] {EventType} race resolved on re-check for {Key}",
                evt.EventType, key);
            foreach (var (matchedSession, _) in reCheckMatches)
            {
                // The same bucket is applied to each sibling session in turn.
                ApplyBucket(matchedSession, key, resolvedBucket);
            }

            return reCheckMatches.Select(match => match.Session).ToArray();
        }

        _logger.Debug(
            "[i3-corr] Stored pending {EventType} for {Key} (bucket size: {BucketCount})",
            evt.EventType, key, _pendingEvents.TryGetValue(key, out var b) ? b.Count : 0);

        return [];
    }

    /// <summary>
    /// Retained call-level i3 metadata for a recording, looked up by the
    /// recorded media id, the NENA call id and the i3 call identifier.
    /// </summary>
    internal IReadOnlyCollection<I3LogEvent> GetMetadataEvents(SipyCallContext context, string? i3CallIdentifier = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Reads retained events across the media id, NENA id and i3 id of the context, with
        // duplicates removed. Events carrying a media label are included.
        return _metadataSnapshots.GetEvents(
            context.RecordedMediaId,
            context.NenaCallId,
            i3CallIdentifier);
    }

    /// <summary>
    /// Re-applies retained call-level i3 events (those without a MediaLabel) to
    /// a session, directly and not through the pending buckets.
    /// </summary>
    internal void ReplayRetainedCallLevelEvents(SipyCallSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Replay reads only the snapshot store and leaves the pending buckets untouched, so it can
        // run before or after TryCorrelate.
        if (_disposed) return;

        foreach (var evt in GetRetainedCallLevelEvents(session))
            ApplyEventToSession(session, evt);
    }


    /// <summary>
    /// Events carrying a media label are left out because they belong to one specific leg. Because
    /// events are merged from up to four keys, several events of the same type can come back.
    /// Sorting by type order and then by timestamp makes the newest of a type the last one applied.
    /// Unparsable timestamps sort first.
    /// </summary>
    private IReadOnlyList<I3LogEvent> GetRetainedCallLevelEvents(SipyCallSession session)
    {
        return _metadataSnapshots.GetEvents(
                session.RecordedMediaId,
                session.NenaCallId,
                session.I3CallIdentifier)
            .Where(evt => string.IsNullOrWhiteSpace(evt.MediaLabel))
            .Where(evt => !IsAmbiguousDirectAnswer(session, evt))
            .OrderBy(EventApplyOrder)
            .ThenBy(EventTimestamp)
            .ToArray();
    }

    /// <summary>
    /// HELDresponse events are never written to the snapshot store, so replay and promotion cannot
    /// re-fire them.
    /// </summary>
    private void HandleHeldResponse(I3LogEvent evt)
    {
        // A HELDresponse with no XML body is dropped silently and is not buffered.
        if (evt.HeldResponseXml == null || string.IsNullOrEmpty(evt.CallIdentifier))
        {
            return;
        }

        // Immediate-fire path: the SIPREC session is already attached.
        var immediateSession = TryFindSession(evt).Session;
        if (immediateSession != null)
        {
            _logger.Debug("[i3-corr] Immediate HELDresponse fire for {CallId}", evt.CallIdentifier);
            InvokeFireLocationEvent(evt);
            return;
        }

        var key = PickPendingKey(evt);
        // Indexer assignment: a newer HELDresponse under the same key replaces the pending one.
        _pendingHelds[key] = evt;

        // Recheck session presence once more after storing (the INVITE may have
        // landed mid-store). If so, drain and fire.
        var resolvedSession = TryFindSession(evt).Session;
        // TryRemove makes sure only one thread fires the stored event when TryCorrelate is
        // draining the same key at the same time.
        if (resolvedSession != null && _pendingHelds.TryRemove(key, out var resolvedHeld))
        {
            _logger.Debug("[i3-corr] HELDresponse race resolved on re-check for {Key}", key);
            InvokeFireLocationEvent(resolvedHeld);
            return;
        }

        _logger.Information("[i3-corr] Stored pending HELDresponse for {Key} ({Count} pending)", key, _pendingHelds.Count);
    }

    /// <summary>
    /// Attempts to find and apply pending i3 events for a SipyCallSession, then
    /// fires any pending HELDresponse events for the same key once the call
    /// metadata has been applied.
    /// </summary>
    public void TryCorrelate(string key, SipyCallSession session, bool keyIsCallIdentifier = true)
    {
        // The key is usually the session's call identifier. Pass keyIsCallIdentifier false for
        // another key, such as a recorded media id, to skip both sweeps.
        if (_disposed || string.IsNullOrEmpty(key)) return;

        // First, the bucket stored under exactly this key is applied.
        if (_pendingEvents.TryRemove(key, out var media))
        {
            _logger.Information("[i3-corr] Deferred match for {Key} (bucket size: {Count})", key, media.Count);
            ApplyBucket(session, key, media);
        }

        // Sweep any bucket stored under another key (e.g. MediaLabel) whose
        // events carry this CallIdentifier.
        if (keyIsCallIdentifier)
        {
            // Next, buckets stored under media labels whose events carry this call identifier and
            // fit the session's recording leg are applied.
            SweepPendingEventsByCallIdentifier(session, key);
        }

        var deferredHeldResponses = new List<I3LogEvent>();
        // HELDresponses are drained only after all call metadata has been applied, so the location
        // callback sees a populated session.
        var pendingHeld = DrainPendingHeld(key);
        if (pendingHeld != null)
        {
            deferredHeldResponses.Add(pendingHeld);
        }

        if (keyIsCallIdentifier)
        {
            // Same sweep as for events, applied to HELDresponses stored under other keys.
            deferredHeldResponses.AddRange(DrainSweptPendingHeldsByCallIdentifier(session, key));
        }

        foreach (var held in deferredHeldResponses)
        {
            _logger.Information("[i3-corr] Deferred match for {Key} (EventType=HELDresponse)", held.CallIdentifier);
            InvokeFireLocationEvent(held);
        }
    }

    private I3LogEvent? DrainPendingHeld(string key)
    {
        return _pendingHelds.TryRemove(key, out var held) ? held : null;
    }

    /// <summary>
    /// The exact key is excluded because TryCorrelate has already handled it. Matching buckets are
    /// applied oldest first by their earliest parsable timestamp. Fields set by events applied
    /// later therefore end up holding the newer values.
    /// </summary>
    private void SweepPendingEventsByCallIdentifier(SipyCallSession session, string callId)
    {
        var matches = _pendingEvents
            .Where(kvp => !string.Equals(kvp.Key, callId, StringComparison.OrdinalIgnoreCase)
                && kvp.Value.Values.Any(e =>
                    string.Equals(e.CallIdentifier, callId, StringComparison.OrdinalIgnoreCase)
                    && MatchesRecordingLeg(session, e)))
            .OrderBy(kvp => EarliestTimestamp(kvp.Value))
            .ToList();

        foreach (var (key, _) in matches)
        {
            // The list is a snapshot taken before removal, so TryRemove skips any bucket that
            // another thread has taken in the meantime.
            if (_pendingEvents.TryRemove(key, out var sweptBucket))
            {
                _logger.Information(
                    "[i3-corr] Deferred match for {Key} via CallIdentifier sweep (bucket size: {Count})",
                    key, sweptBucket.Count);
                ApplyBucket(session, key, sweptBucket);
            }
        }
    }

    /// <summary>
    /// Matches are returned oldest first; unparsable timestamps sort last via MaxValue.
    /// </summary>
    private List<I3LogEvent> DrainSweptPendingHeldsByCallIdentifier(SipyCallSession session, string callId)
    {
        var matches = _pendingHelds
            .Where(kvp => !string.Equals(kvp.Key, callId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(kvp.Value.CallIdentifier, callId, StringComparison.OrdinalIgnoreCase)
                && MatchesRecordingLeg(session, kvp.Value))
            .OrderBy(kvp =>
                DateTimeOffset.TryParse(kvp.Value.Timestamp, out var timestamp)
                    ? timestamp
                    : DateTimeOffset.MaxValue)
            .ToList();

        var drained = new List<I3LogEvent>();
        foreach (var match in matches)
        {
            // Removing by key-value pair succeeds only if the stored event is still the same
            // instance. A newer HELDresponse written under that key meanwhile stays pending.
            if (((ICollection<KeyValuePair<string, I3LogEvent>>)_pendingHelds).Remove(match))
            {
                drained.Add(match.Value);
            }
        }

        return drained;
    }

    /// <summary>
    /// Timestamps of 10:05 and an unparsable value give 10:05; an empty bucket, or one with only
    /// unparsable timestamps, gives MaxValue and sorts last.
    /// </summary>
    private static DateTimeOffset EarliestTimestamp(IReadOnlyDictionary<string, I3LogEvent> bucket)
        => bucket.Values.Select(e =>
                DateTimeOffset.TryParse(e.Timestamp, out var t) ? t : DateTimeOffset.MaxValue)
            .DefaultIfEmpty(DateTimeOffset.MaxValue)
            .Min();

    private void ApplyBucket(
        SipyCallSession session,
        string key,
        ImmutableDictionary<string, I3LogEvent> bucket)
    {
        // When the bucket was matched via MediaLabel and carries a different
        // CallIdentifier, promote that CallIdentifier onto the session so later
        // CallIdentifier-keyed events still correlate.
        var matchedByMediaLabel = bucket.Values.Any(e
            => !string.IsNullOrEmpty(e.MediaLabel)
            && string.Equals(key, e.MediaLabel, StringComparison.OrdinalIgnoreCase));

        // This list is created only when promotion happens; the HELDresponses for the original key
        // are drained by TryCorrelate instead.
        List<I3LogEvent>? deferredHeldResponses = null;
        if (matchedByMediaLabel)
        {
            // Picks an event whose call identifier differs from the session's. Nothing is promoted
            // if every identifier already equals the session's.
            var promoted = bucket.Values.FirstOrDefault(e =>
                !string.IsNullOrEmpty(e.CallIdentifier)
                && !string.Equals(session.I3CallIdentifier, e.CallIdentifier, StringComparison.OrdinalIgnoreCase));
            if (promoted?.CallIdentifier is { } promotedCallId)
            {
                _logger.Information(
                    "[i3-corr] Promoting CallIdentifier {CallId} onto session (matched via mediaLabel)",
                    promotedCallId);
                // The session is updated before GetRetainedCallLevelEvents so that the snapshot
                // lookup includes the promoted identifier.
                session.I3CallIdentifier = promotedCallId;

                // Add the retained call-level events of the promoted call for
                // event types the bucket doesn't already hold.
                foreach (var evt in GetRetainedCallLevelEvents(session))
                {
                    var eventType = evt.EventType ?? string.Empty;
                    // The bucket's own events take precedence; retained events only fill in event
                    // types that are missing.
                    if (!bucket.ContainsKey(eventType))
                    {
                        // The local variable is rebound to a new immutable bucket; the instance
                        // passed in by the caller is left unchanged.
                        bucket = bucket.Add(eventType, evt);
                    }
                }

                // Fold in the pending bucket stored under the promoted CallIdentifier.
                if (_pendingEvents.TryRemove(promotedCallId, out var sweptBucket))
                {
                    // Events buffered under the promoted call identifier likewise only fill in
                    // missing types.
                    foreach (var sweptEvent in sweptBucket)
                    {
                        if (!bucket.ContainsKey(sweptEvent.Key))
                        {
                            bucket = bucket.Add(sweptEvent.Key, sweptEvent.Value);
                        }
                    }
                }

                // These HELDresponses are fired at the end of this method, after the merged bucket
                // has been applied.
                deferredHeldResponses = [];
                if (_pendingHelds.TryRemove(promotedCallId, out var promotedHeld))
                {
                    deferredHeldResponses.Add(promotedHeld);
                }

                // Also drain pending HELDs stored under other keys whose
                // CallIdentifier matches the promoted one.
                deferredHeldResponses.AddRange(
                    DrainSweptPendingHeldsByCallIdentifier(session, promotedCallId));
            }
        }

        // Events are applied in fixed lifecycle order regardless of arrival: for example, a
        // buffered EndCall and StartCall apply as StartCall first. Unknown types rank 100 and sort
        // last.
        foreach (var evt in bucket.Values.OrderBy(EventApplyOrder))
        {
            if (IsAmbiguousDirectAnswer(session, evt))
            {
                // An Answer without a media label on a SIPREC session is never applied, even after
                // it has been buffered and later matched.
                continue;
            }

            ApplyEventToSession(session, evt);
        }

        // This block runs only when a promotion happened.
        if (deferredHeldResponses is not null)
        {
            foreach (var held in deferredHeldResponses)
            {
                _logger.Information("[i3-corr] Deferred match for {Key} (EventType=HELDresponse)", held.CallIdentifier);
                InvokeFireLocationEvent(held);
            }
        }
    }

    /// <summary>
    /// Sort key for ApplyBucket and for replay; OrderBy is stable, so events of equal rank keep
    /// their enumeration order.
    /// </summary>
    private static int EventApplyOrder(I3LogEvent evt) => evt.EventType switch
    {
        "StartCall" => 0,
        "Route" => 1,
        "Answer" => 2,
        "TransferCall" => 3,
        "EndMedia" => 4,
        "EndCall" => 5,
        "CDRtype1" => 6,
        _ => 100
    };

    /// <summary>
    /// A timestamp that cannot be parsed becomes MinValue, so such events are applied first among
    /// events of the same type.
    /// </summary>
    private static DateTimeOffset EventTimestamp(I3LogEvent evt)
        => DateTimeOffset.TryParse(evt.Timestamp, out var timestamp)
            ? timestamp
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Lookup runs in this order: recorded media id by media label, then NENA call id, then i3 call
    /// identifier. Only the two call-identifier hits are filtered by MatchesRecordingLeg. When
    /// nothing is found, the MatchKind returned is meaningless.
    /// </summary>
    private (SipyCallSession? Session, MatchKind MatchedBy) TryFindSession(I3LogEvent evt)
    {
        if (!string.IsNullOrEmpty(evt.MediaLabel)
            && _sessionBridge.GetSessionByRecordedMediaId(evt.MediaLabel) is { } bySdp)
        {
            // A media-label hit is trusted without a leg check, because the label is itself the
            // recorded media id.
            return (bySdp, MatchKind.MediaLabel);
        }

        if (!string.IsNullOrEmpty(evt.CallIdentifier))
        {
            var byNena = _sessionBridge.GetSessionByNenaCallId(evt.CallIdentifier);
            if (byNena is not null && MatchesRecordingLeg(byNena, evt))
            {
                return (byNena, MatchKind.CallIdentifier);
            }

            var byI3 = _sessionBridge.GetSessionByI3CallIdentifier(evt.CallIdentifier);
            if (byI3 is not null && MatchesRecordingLeg(byI3, evt))
            {
                return (byI3, MatchKind.CallIdentifier);
            }
        }

        return (null, MatchKind.CallIdentifier);
    }

    /// <summary>
    /// Expands a match on a SIPREC session into every active SIPREC session sharing the call id,
    /// when the event names no specific leg.
    /// </summary>
    private IReadOnlyList<(SipyCallSession Session, MatchKind MatchedBy)> TryFindSessions(I3LogEvent evt)
    {
        var (session, matchedBy) = TryFindSession(evt);
        if (session is null)
        {
            return [];
        }

        // Returning empty makes the caller buffer an ambiguous Answer instead of applying it.
        if (IsAmbiguousDirectAnswer(session, evt))
        {
            return [];
        }

        // An event with a media label, or a match on a capture that is not SIPREC, applies only to
        // the one matched session.
        if (!string.IsNullOrWhiteSpace(evt.MediaLabel)
            || !session.CaptureId.StartsWith("siprec:", StringComparison.Ordinal))
        {
            return
            [
                (session, matchedBy),
            ];
        }

        // An event without a MediaLabel applies to every active SIPREC session
        // that carries the same call id.
        var callId = evt.CallIdentifier!;
        // The call identifier is non-empty here, because TryFindSession found the session through
        // it. Sessions are de-duplicated by CaptureId, so each leg is listed once.
        var sipreCSiblings = _sessionBridge.GetActiveSessions()
            .Where(session => session.CaptureId.StartsWith("siprec:", StringComparison.Ordinal)
                && (string.Equals(session.NenaCallId, callId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(session.I3CallIdentifier, callId, StringComparison.OrdinalIgnoreCase)))
            .DistinctBy(session => session.CaptureId)
            .Select(session => (session, MatchKind.CallIdentifier))
            .ToArray();
        if (sipreCSiblings.Length > 0)
        {
            return sipreCSiblings;
        }

        // Falls back to the matched session when the bridge lists no active SIPREC sibling, for
        // example when the session is not yet or no longer reported as active.
        return
        [
            (session, matchedBy),
        ];
    }

    /// <summary>
    /// Returns false only for a SIPREC session that has a recorded media id and an event whose
    /// different media label names another leg. For example, session media id "m1" and event label
    /// "m2" give false, while an event with no label gives true.
    /// </summary>
    private static bool MatchesRecordingLeg(SipyCallSession session, I3LogEvent evt)
    {
        return !session.CaptureId.StartsWith("siprec:", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(session.RecordedMediaId)
            || string.IsNullOrWhiteSpace(evt.MediaLabel)
            || string.Equals(session.RecordedMediaId, evt.MediaLabel, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAmbiguousDirectAnswer(SipyCallSession session, I3LogEvent evt)
    {
        // An Answer without a MediaLabel cannot tell which SIPREC leg it belongs to.
        return session.CaptureId.StartsWith("siprec:", StringComparison.Ordinal)
            && string.Equals(evt.EventType, "Answer", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(evt.MediaLabel);
    }

    /// <summary>
    /// A non-empty media label wins as the key; otherwise the call identifier is used, which
    /// callers have already checked is non-empty.
    /// </summary>
    private static string PickPendingKey(I3LogEvent evt)
    {
        return string.IsNullOrEmpty(evt.MediaLabel)
            ? evt.CallIdentifier!
            : evt.MediaLabel;
    }

    /// <summary>
    /// True when the buffered Answer carries a Workstation that differs from the
    /// incoming one; the buffered call taker's Answer is then kept.
    /// </summary>
    private static bool ShouldKeepBufferedAnswer(I3LogEvent buffered, I3LogEvent incoming)
    {
        // Only the buffered workstation must be set: buffered WS1 against incoming WS2 or an empty
        // value keeps WS1. An empty buffered workstation always lets the new Answer replace it.
        return !string.IsNullOrEmpty(buffered.Workstation)
            && !string.Equals(buffered.Workstation, incoming.Workstation, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when both i3 events identify different endpoints (both carry a
    /// Workstation and the values disagree).
    /// </summary>
    private static bool IsDistinctParticipant(I3LogEvent a, I3LogEvent b)
    {
        // Both workstations must be set and must differ; unlike ShouldKeepBufferedAnswer, an empty
        // incoming workstation gives false.
        return !string.IsNullOrEmpty(a.Workstation)
            && !string.IsNullOrEmpty(b.Workstation)
            && !string.Equals(a.Workstation, b.Workstation, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyEventWithPromotion(
        SipyCallSession session,
        I3LogEvent evt,
        MatchKind matchedBy)
    {
        // Synthesize a single-event bucket that mirrors the immediate-match flow,
        // then delegate to ApplyBucket so auto-promotion (CallIdentifier re-key)
        // stays consistent with the deferred path.
        var bucket = ImmutableDictionary<string, I3LogEvent>.Empty
            .WithComparers(StringComparer.OrdinalIgnoreCase)
            .Add(evt.EventType ?? string.Empty, evt);
        // With a media-label match, the key equals the label, so ApplyBucket treats it as matched
        // by media label and may promote. With a call-identifier key, that happens only if the
        // event's label equals its call id.
        var key = matchedBy == MatchKind.MediaLabel
            ? (evt.MediaLabel ?? string.Empty)
            : (evt.CallIdentifier ?? string.Empty);
        ApplyBucket(session, key, bucket);
    }

    private void ApplyEventToSession(SipyCallSession session, I3LogEvent evt)
    {
        // Dispatch is case-sensitive, and types without a case, including HELDresponse, are
        // silently ignored.
        switch (evt.EventType)
        {
            case "StartCall":
                _sessionBridge.ApplyI3StartCallData(session, evt);
                break;
            case "Answer":
                _sessionBridge.ApplyI3AnswerData(session, evt);
                break;
            case "TransferCall":
                _sessionBridge.ApplyI3TransferMetadata(session, evt);
                break;
            case "EndCall":
                _sessionBridge.ApplyI3EndCallData(session, evt);
                break;
            case "Route":
                _sessionBridge.ApplyI3RouteData(session, evt);
                break;
            case "EndMedia":
                _sessionBridge.ApplyI3EndMediaData(session, evt);
                break;
            case "CDRtype1":
                _sessionBridge.ApplyI3CdrData(session, evt);
                break;
        }
    }

    /// <summary>
    /// Exceptions from the callback are logged and swallowed, so a failure cannot stop the drain
    /// loops or the timer callback.
    /// </summary>
    private void InvokeFireLocationEvent(I3LogEvent evt)
    {
        if (_fireLocationEvent == null)
        {
            return;
        }

        try
        {
            _fireLocationEvent(evt);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[i3-corr] Error firing location event for {CallId}", evt.CallIdentifier);
        }
    }

    /// <summary>
    /// Event age comes from the event's own Timestamp, not from when it was stored. An event whose
    /// timestamp cannot be parsed therefore never expires from the pending maps until Dispose.
    /// </summary>
    private void CleanupExpiredEvents()
    {
        if (_disposed) return;

        // DateTimeOffset comparisons use the UTC instant, so a timestamp with any offset compares
        // correctly against this cutoff.
        var cutoff = DateTimeOffset.UtcNow - _ttl;
        var removed = 0;
        var firedHelds = 0;

        // Enumerating a ConcurrentDictionary while it is being modified does not throw, but
        // entries added during the loop may or may not be visited.
        foreach (var kvp in _pendingEvents)
        {
            var originalBucket = kvp.Value;
            var bucketToPrune = originalBucket;

            foreach (var eventKvp in originalBucket)
            {
                if (DateTimeOffset.TryParse(eventKvp.Value.Timestamp, out var timestamp) && timestamp < cutoff)
                {
                    bucketToPrune = bucketToPrune.Remove(eventKvp.Key);
                    _logger.Warning(
                        "[i3-corr] i3 {EventType} event expired without SIPREC match - CallId={CallId}, MediaLabel={MediaLabel}, Agent={Agent}, Workstation={Workstation}, Tenant={Tenant}.",
                        eventKvp.Value.EventType,
                        eventKvp.Value.CallIdentifier,
                        eventKvp.Value.MediaLabel ?? "<none>",
                        eventKvp.Value.Agent,
                        eventKvp.Value.Workstation,
                        eventKvp.Value.TenantGroup);
                    removed++;
                }
            }

            // ImmutableDictionary.Remove returns a new instance only when a key was actually
            // removed, so a reference comparison shows whether anything expired.
            if (!ReferenceEquals(bucketToPrune, originalBucket))
            {
                // Both the conditional remove and TryUpdate succeed only if the bucket is still
                // the original. A bucket changed concurrently is left as it is and pruned on a
                // later run.
                if (bucketToPrune.IsEmpty)
                {
                    ((ICollection<KeyValuePair<string, ImmutableDictionary<string, I3LogEvent>>>)_pendingEvents).Remove(
                        new KeyValuePair<string, ImmutableDictionary<string, I3LogEvent>>(kvp.Key, originalBucket));
                }
                else
                {
                    _pendingEvents.TryUpdate(kvp.Key, bucketToPrune, originalBucket);
                }
            }
        }

        foreach (var kvp in _pendingHelds)
        {
            // Expired HELDresponses are fired rather than dropped, so the location still reaches
            // the callback without a session.
            if (DateTimeOffset.TryParse(kvp.Value.Timestamp, out var timestamp) && timestamp < cutoff)
            {
                if (_pendingHelds.TryRemove(kvp.Key, out var expiredHeld))
                {
                    _logger.Warning(
                        "[i3-corr] HELDresponse expired without SIPREC match - CallId={CallId}. Firing now for ANI-based orphan fallback.",
                        expiredHeld.CallIdentifier);
                    InvokeFireLocationEvent(expiredHeld);
                    firedHelds++;
                }
            }
        }

        // Snapshot keys expire by the time of their last addition, not by event timestamps, so
        // each new event for a key extends its life.
        var snapshotsRemoved = _metadataSnapshots.RemoveExpired(cutoff);
        if (snapshotsRemoved > 0)
        {
            _logger.Debug(
                "[i3-corr] Expired {ExpiredSnapshotCount} i3 metadata snapshot key(s) after {TtlSeconds}s.",
                snapshotsRemoved,
                _ttl.TotalSeconds);
        }

        if (removed > 0 || firedHelds > 0)
        {
            _logger.Warning(
                "[i3-corr] Expired without SIPREC match: {DroppedCallStateEvents} call-state event(s) dropped, {FiredOrphanHelds} HELDresponse(s) fired via orphan fallback. ({PendingEvents} call-state, {PendingHelds} HELDresponse still pending)",
                removed, firedHelds, _pendingEvents.Count, _pendingHelds.Count);
        }
    }

    /// <summary>
    /// Repeated calls do nothing. A cleanup callback that is already running checks _disposed only
    /// on entry.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _cleanupTimer.Dispose();
        _pendingEvents.Clear();
        _pendingHelds.Clear();
        _metadataSnapshots.Clear();
    }

    private enum MatchKind
    {
        CallIdentifier,
        MediaLabel,
    }

    /// <summary>
    /// Retains accepted call-state events per call identifier and per media label, independently of
    /// whether they were applied or buffered.
    /// </summary>
    private sealed class I3MetadataSnapshotStore
    {
        private readonly ConcurrentDictionary<string, I3MetadataBucket> _buckets = new(StringComparer.OrdinalIgnoreCase);

        public void Add(I3LogEvent evt)
        {
            // Each event is stored under its call identifier and, when present and different,
            // under its media label as well, so lookups by either key find it.
            Add(evt.CallIdentifier, evt);
            if (!string.IsNullOrWhiteSpace(evt.MediaLabel)
                && !string.Equals(evt.MediaLabel, evt.CallIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                Add(evt.MediaLabel, evt);
            }
        }

        /// <summary>
        /// Merges up to four buckets: the three given ids, plus the call identifier of an event
        /// found under the media id. For example, media id "m1" holding an event for call "c9" also
        /// pulls in the "c9" bucket.
        /// </summary>
        public IReadOnlyCollection<I3LogEvent> GetEvents(
            string? recordedMediaId,
            string? nenaCallId,
            string? i3CallIdentifier)
        {
            var candidateKeys = new[]
                {
                    recordedMediaId,
                    nenaCallId,
                    i3CallIdentifier,
                    !string.IsNullOrWhiteSpace(recordedMediaId)
                        && _buckets.TryGetValue(recordedMediaId, out var mediaBucket)
                        ? mediaBucket.Events
                            .FirstOrDefault(evt => !string.IsNullOrWhiteSpace(evt.CallIdentifier))
                            ?.CallIdentifier
                        : null,
                }
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Events are de-duplicated by identity across buckets, and the first key in candidate
            // order wins.
            var events = new Dictionary<string, I3LogEvent>(StringComparer.Ordinal);

            foreach (var key in candidateKeys)
            {
                if (!_buckets.TryGetValue(key!, out var bucket))
                {
                    continue;
                }

                foreach (var evt in bucket.Events)
                {
                    events.TryAdd(GetEventIdentity(evt), evt);
                }
            }

            return events.Values.ToArray();
        }

        /// <summary>
        /// Each removal is conditional on the bucket still being the instance that was read, so a
        /// bucket refreshed by a concurrent Add survives. Returns the number of keys removed.
        /// </summary>
        public int RemoveExpired(DateTimeOffset cutoff)
        {
            var removed = 0;
            foreach (var kvp in _buckets)
            {
                var key = kvp.Key;
                var bucket = kvp.Value;
                if (bucket.LastUpdatedUtc >= cutoff)
                {
                    continue;
                }

                if (((ICollection<KeyValuePair<string, I3MetadataBucket>>)_buckets).Remove(
                        new KeyValuePair<string, I3MetadataBucket>(key, bucket)))
                {
                    removed++;
                }
            }

            return removed;
        }

        public void Clear() => _buckets.Clear();

        private void Add(string? key, I3LogEvent evt)
        {
            _buckets.AddOrUpdate(
                key!,
                _ => I3MetadataBucket.Create(evt),
                (_, existing) => existing.Add(evt));
        }

        /// <summary>
        /// Identity is the raw XML when present; otherwise it is type, call id, media label and
        /// timestamp joined with '|'.
        /// </summary>
        private static string GetEventIdentity(I3LogEvent evt)
        {
            if (!string.IsNullOrWhiteSpace(evt.RawXml))
            {
                return evt.RawXml;
            }

            return string.Join(
                '|',
                evt.EventType,
                evt.CallIdentifier,
                evt.MediaLabel,
                evt.Timestamp);
        }

        /// <summary>
        /// Immutable bucket holding one event per type plus the UTC ticks of its creation or last
        /// Add.
        /// </summary>
        private sealed class I3MetadataBucket
        {
            private readonly ImmutableDictionary<string, I3LogEvent> _events;
            private readonly long _lastUpdatedUtcTicks;

            private I3MetadataBucket(ImmutableDictionary<string, I3LogEvent> events, long lastUpdatedUtcTicks)
            {
                _events = events;
                _lastUpdatedUtcTicks = lastUpdatedUtcTicks;
            }

            public DateTimeOffset LastUpdatedUtc => new(_lastUpdatedUtcTicks, TimeSpan.Zero);

            /// <summary>
            /// Returns a new array on each call.
            /// </summary>
            public IReadOnlyCollection<I3LogEvent> Events => _events.Values.ToArray();

            public static I3MetadataBucket Create(I3LogEvent evt)
            {
                var events = ImmutableDictionary<string, I3LogEvent>.Empty
                    .WithComparers(StringComparer.OrdinalIgnoreCase)
                    .Add(evt.EventType ?? string.Empty, evt);
                return new I3MetadataBucket(events, DateTime.UtcNow.Ticks);
            }

            public I3MetadataBucket Add(I3LogEvent evt)
            {
                var eventType = evt.EventType ?? string.Empty;
                // Applies the same keep-the-first-call-taker rule as the pending buckets.
                var events = string.Equals(eventType, "Answer", StringComparison.OrdinalIgnoreCase)
                    && _events.TryGetValue(eventType, out var buffered)
                    && ShouldKeepBufferedAnswer(buffered, evt)
                        ? _events
                        : _events.SetItem(eventType, evt);

                // The update time is refreshed even when the buffered Answer is kept unchanged.
                return new I3MetadataBucket(events, DateTime.UtcNow.Ticks);
            }
        }
    }
}
