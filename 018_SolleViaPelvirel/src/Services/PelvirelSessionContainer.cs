using System.Collections.Concurrent;
using SolleVia.Pelvirel.Buffers;
using SolleVia.Pelvirel.Models;
using Microsoft.Extensions.Logging;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Manages Pelvirel SIP sessions with composite identifier support.
/// Coordinates between Pelvirel session IDs and standard SIP call IDs.
/// Provides efficient lookup by either identifier type.
/// </summary>
public class PelvirelSessionContainer
{
    // Primary storage: SipCallId → Session (unique key since Call-ID must be unique per RFC 3261)
    private readonly ConcurrentDictionary<string, PelvirelSIPSession> _sessions = new();

    // Secondary index: SipToLrdiId → SipCallId (for fast lookup when Pelvirel header is known)
    private readonly ConcurrentDictionary<string, string> _sipToLrdiIdIndex = new();

    // Positional index: PositionId → SipCallId (constant per physical dispatcher position)
    private readonly ConcurrentDictionary<string, string> _positionIdIndex = new();

    // Lock for thread-safe updates to both indices
    private readonly object _updateLock = new();

    // Optional durable store for session hydration across restarts.
    // Null means unconfigured — a NullPelvirelSessionStore is substituted in the constructor.
    // Store failures are caught and logged; the container does not propagate a store
    // exception from its own code paths.
    private readonly ILogger _logger;
    private readonly IPelvirelSessionStore _store;

    public PelvirelSessionContainer(
        ILogger logger,
        IPelvirelSessionStore? store = null,
        Func<SolleVia.Pelvirel.Buffers.CircularRtpBuffer>? bufferFactory = null,
        TimeSpan? sessionTimeout = null)
    {
        _logger = logger;
        _store = store ?? NullPelvirelSessionStore.Instance;

        // Hydration needs a buffer for each restored session. Without a factory the container
        // starts empty even if the store holds sessions, but the store is still used for later
        // writes and removals.
        if (bufferFactory == null)
        {
            _logger.LogInformation("bufferFactory is NULL — skipping session hydration");
            return;
        }

        try
        {
            // A throw here or partway through the loop leaves any sessions already hydrated in
            // place. The catch below logs the failure as if startup were empty, but it does not
            // clear them.
            var persistedSessions = _store.LoadAll();
            _logger.LogInformation("Session store returned {Count} persisted session(s)", persistedSessions.Count);

            var now = DateTime.UtcNow;
            foreach (var persisted in persistedSessions)
            {
                var session = new PelvirelSIPSession
                {
                    SipCallId = persisted.SipCallId,
                    SipToLrdiId = persisted.SipToLrdiId,
                    PositionId = persisted.PositionId,
                    FromEndpoint = persisted.FromEndpoint,
                    ToEndpoint = persisted.ToEndpoint,
                    RtpBuffer = bufferFactory(),
                    ActiveCall = null
                };
                session.SessionStarted = persisted.SessionStarted;
                // Anchor the idle clock on real call activity so a dispatcher with an
                // active-but-quiet call isn't killed at hydration. Prefer the persisted
                // last-activity timestamp; when the session is still within idle timeout
                // the clock restarts at `now`, otherwise the persisted timestamp is kept
                // so the next cleanup cycle removes it.
                var persistedLast = persisted.LastActiveCallUpdate != default ? persisted.LastActiveCallUpdate : persisted.SessionStarted;
                // A persisted record with neither timestamp set would look infinitely old, so it
                // is treated as active at startup rather than removed at once.
                if (persistedLast == default) persistedLast = now;
                // Example with a 30-minute timeout: a session last active 40 minutes before
                // startup keeps its old timestamp and is removed on the next cleanup run. One last
                // active 10 minutes before gets the current time instead. With no timeout given,
                // every hydrated session restarts its idle clock at the current time.
                if (sessionTimeout.HasValue && (now - persistedLast) >= sessionTimeout.Value)
                {
                    // Already past idle timeout before shutdown — let cleanup reclaim it next cycle.
                    session.LastActiveCallUpdate = persistedLast;
                }
                else
                {
                    session.LastActiveCallUpdate = now;
                }

                // Indexer assignment lets a later record with a duplicate SipCallId overwrite an
                // earlier one. Index entries are written after the session, so a lookup never
                // resolves to a call ID that is not yet stored.
                _sessions[persisted.SipCallId] = session;

                // Blank IDs are never indexed, matching the checks in TryAddSipToLrdiIdIndex and
                // TryAddPositionIdIndex.
                if (!string.IsNullOrWhiteSpace(persisted.SipToLrdiId))
                    _sipToLrdiIdIndex[persisted.SipToLrdiId] = persisted.SipCallId;

                if (!string.IsNullOrWhiteSpace(persisted.PositionId))
                    _positionIdIndex[persisted.PositionId] = persisted.SipCallId;

                _logger.LogInformation(
                    "Hydrated session - CallId: {CallId}, PositionId: {PositionId}, SipToLrdiId: {SipToLrdiId}, SessionStarted: {SessionStarted}",
                    persisted.SipCallId, persisted.PositionId ?? "null", persisted.SipToLrdiId ?? "null", persisted.SessionStarted);
            }

            if (!_sessions.IsEmpty)
            {
                _logger.LogInformation(
                    "Hydrated {Count} Pelvirel SIP session(s) from persistent store on startup",
                    _sessions.Count);
            }
        }
        catch (Exception ex)
        {
            // An exception here means the store itself is broken (corruption, I/O error).
            // Startup continues — the container starts with zero sessions.
            _logger.LogError(ex,
                "Failed to hydrate sessions from store — starting with empty container. In-memory tracking unaffected");
        }
    }

    public int Count => _sessions.Count;

    /// <summary>
    /// Remove an index entry only if it still points to the expected call ID
    /// </summary>
    private static void RemoveIndexEntryIfMatches(
        ConcurrentDictionary<string, string> index,
        string key,
        string expectedCallId)
    {
        // Uses the key-and-value overload of TryRemove, so the entry goes only if the key still
        // maps to expectedCallId. If a newer session has taken over the same header or position
        // ID, its index entry is left in place.
        _ = index.TryRemove(new KeyValuePair<string, string>(key, expectedCallId));
    }

    /// <summary>
    /// Get or create a new session by callId (Call-ID header).
    /// </summary>
    public PelvirelSIPSession GetOrAdd(string callId, Func<string, PelvirelSIPSession> factory) 
        => _sessions.GetOrAdd(callId, factory);

    /// <summary>
    /// Remove a session by reference
    /// </summary>
    public bool TryRemove(PelvirelSIPSession session)
    {
        // A null session or a session without a call ID cannot be keyed, so it is reported as not
        // removed.
        if (session?.SipCallId == null) return false;
        return TryRemoveByCallId(session.SipCallId);
    }

    /// <summary>
    /// Remove a session by callId (Call-ID header).
    /// </summary>
    public bool TryRemoveByCallId(string callId)
    {
        bool removed;
        // The primary removal and both index cleanups happen under one lock, so the index methods,
        // which check membership under the same lock, never see a session that is half removed.
        lock (_updateLock)
        {
            if (!_sessions.TryRemove(callId, out var session))
                return false;

            // Remove indices if they still point to this session (may have been replaced by new session with same identifiers)
            if (session.SipToLrdiId != null)
                RemoveIndexEntryIfMatches(_sipToLrdiIdIndex, session.SipToLrdiId, callId);

            if (session.PositionId != null)
                RemoveIndexEntryIfMatches(_positionIdIndex, session.PositionId, callId);

            _logger.LogDebug(
                "Removed session from container - CallId: {CallId}, SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}",
                callId, session.SipToLrdiId ?? "null", session.PositionId ?? "null");

            removed = true;
        }

        // Store removal — outside lock; failures are caught and logged, persistence is best-effort.
        try
        {
            // Runs even though the session was found in memory. Store I/O is kept outside the lock
            // so a slow store does not block other index updates.
            _store.Remove(callId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove session from store — in-memory tracking unaffected. CallId: {CallId}", callId);
        }

        return removed;
    }

    /// <summary>
    /// Persist the session to the store (no-op when IPelvirelSessionStore is NullPelvirelSessionStore).
    /// The container owns all store interactions.
    /// </summary>
    public void Persist(PelvirelSIPSession session)
    {
        if (session == null) { _logger.LogError("Persist called with a null session — nothing to persist"); return; }

        try
        {
            var persisted = ToPersisted(session);
            _store.Upsert(persisted);
        }
        catch (Exception ex)
        {
            // Never let a store write failure propagate out of Persist.
            _logger.LogError(ex,
                "Failed to persist session to store — in-memory tracking unaffected. CallId: {CallId}",
                session.SipCallId);
        }
    }

    private static PelvirelPersistedSession ToPersisted(PelvirelSIPSession session)
    {
        return new PelvirelPersistedSession
        {
            SipCallId = session.SipCallId,
            SipToLrdiId = session.SipToLrdiId,
            PositionId = session.PositionId,
            FromEndpoint = session.FromEndpoint,
            ToEndpoint = session.ToEndpoint,
            SessionStarted = session.SessionStarted,
            LastActiveCallUpdate = session.LastActiveCallUpdate,
        };
    }

    /// <summary>
    /// Get session by SIP Call-ID (Primary lookup).
    /// </summary>
    public PelvirelSIPSession? GetByCallId(string callId) 
        => _sessions.TryGetValue(callId, out var s) ? s : null;

    /// <summary>
    /// Get session by SipToLrdiId (header lookup)
    /// </summary>
    public PelvirelSIPSession? GetBySipToLrdiId(string sipToLrdiId)
    {
        if (_sipToLrdiIdIndex.TryGetValue(sipToLrdiId, out var callId))
        {
            // The index can briefly point at a call ID whose session is gone. In that case the
            // lookup returns null.
            _sessions.TryGetValue(callId, out var session);
            return session;
        }
        return null;
    }

    /// <summary>
    /// Get session by PositionId (positional lookup).
    /// </summary>
    public PelvirelSIPSession? GetByPositionId(string positionId) 
        => _positionIdIndex.TryGetValue(positionId, out var callId) 
            && _sessions.TryGetValue(callId, out var session) ? session : null;

    /// <summary>
    /// Add SipToLrdiId index if session is in container
    /// </summary>
    public bool TryAddSipToLrdiIdIndex(string sipToLrdiId, PelvirelSIPSession session)
    {
        if (string.IsNullOrWhiteSpace(sipToLrdiId) || session?.SipCallId == null)
            return false;

        lock (_updateLock)
        {
            // Reference equality rejects a stale session object whose call ID is now held by a
            // different instance, so an index is never attached to a replaced session.
            if (!_sessions.TryGetValue(session.SipCallId, out var existing) || !ReferenceEquals(session, existing))
            {
                _logger.LogWarning("Cannot add SipToLrdiId index - session not found in container: {CallId}", session.SipCallId);
                return false;
            }

            // Check for collision before overwriting (last-write-wins)
            if (_sipToLrdiIdIndex.TryGetValue(sipToLrdiId, out var existingCallId))
            {
                if (existingCallId != session.SipCallId)
                {
                    _logger.LogWarning("SipToLrdiId '{SipToLrdiId}' already maps to CallId '{ExistingCallId}', overwriting with '{NewCallId}' (last-write-wins)",
                        sipToLrdiId, existingCallId, session.SipCallId);
                }
            }

            _sipToLrdiIdIndex[sipToLrdiId] = session.SipCallId;
            _logger.LogDebug("Added SipToLrdiId index: {SipToLrdiId} → {CallId}", sipToLrdiId, session.SipCallId);
            return true;
        }
    }

    /// <summary>
    /// Update SipToLrdiId index if session is in container
    /// </summary>
    public bool TryUpdateSipToLrdiId(PelvirelSIPSession session, string? oldSipToLrdiId, string newSipToLrdiId)
    {
        if (string.IsNullOrWhiteSpace(newSipToLrdiId) || session?.SipCallId == null)
            return false;

        lock (_updateLock)
        {
            if (!_sessions.TryGetValue(session.SipCallId, out var existing) || !ReferenceEquals(session, existing))
            {
                _logger.LogWarning("Cannot update SipToLrdiId - session not found in container: {CallId}", session.SipCallId);
                return false;
            }

            if (oldSipToLrdiId != null)
            {
                // Removed without checking ownership, so if another session had since claimed
                // oldSipToLrdiId, that mapping is dropped too.
                _sipToLrdiIdIndex.TryRemove(oldSipToLrdiId, out _);
                _logger.LogDebug("Removed old SipToLrdiId index: {OldSipToLrdiId}", oldSipToLrdiId);
            }

            // Set inside the lock so the session's own field and the index change together with
            // respect to other container updates.
            session.SipToLrdiId = newSipToLrdiId;

            // Check for collision before overwriting (last-write-wins)
            if (_sipToLrdiIdIndex.TryGetValue(newSipToLrdiId, out var existingCallId))
            {
                if (existingCallId != session.SipCallId)
                {
                    _logger.LogWarning("SipToLrdiId '{SipToLrdiId}' already maps to CallId '{ExistingCallId}', overwriting with '{NewCallId}' (last-write-wins)",
                        newSipToLrdiId, existingCallId, session.SipCallId);
                }
            }

            _sipToLrdiIdIndex[newSipToLrdiId] = session.SipCallId;
            _logger.LogDebug("Updated SipToLrdiId: {OldSipToLrdiId} → {NewSipToLrdiId} for CallId: {CallId}",
                oldSipToLrdiId ?? "null", newSipToLrdiId, session.SipCallId);
            return true;
        }
    }

    /// <summary>
    /// Add PositionId index if session is in container.
    /// If the dispatcher re-registers their softphone with a new Call-ID for the same PositionId,
    /// the old session is evicted (container only) so positional lookups resolve to the new session.
    /// Durable store cleanup for the evicted session happens after container lock is released.
    /// </summary>
    public bool TryAddPositionIdIndex(string positionId, PelvirelSIPSession session)
    {
        if (string.IsNullOrWhiteSpace(positionId) || session?.SipCallId == null)
            return false;

        PelvirelSIPSession? evictedSession = null;

        lock (_updateLock)
        {
            if (!_sessions.TryGetValue(session.SipCallId, out var existing) || !ReferenceEquals(session, existing))
            {
                _logger.LogWarning("Cannot add PositionId index - session not found in container: {CallId}", session.SipCallId);
                return false;
            }

            // Evict any previous session that owned this PositionId.
            // This happens when a dispatcher restarts their softphone and re-registers
            // with a new Call-ID while sharing the same PositionId.
            if (_positionIdIndex.TryGetValue(positionId, out var existingCallId) && existingCallId != session.SipCallId)
            {
                _logger.LogInformation(
                    "Replacing PositionId index: {PositionId} (old CallId: {OldCallId} → new CallId: {NewCallId}) — evicting superseded session",
                    positionId, existingCallId, session.SipCallId);

                // The evicted session is taken out of the container directly instead of through
                // TryRemoveByCallId. That avoids re-entering the lock and keeps store I/O outside
                // it. Its PositionId entry is not cleared here because it is overwritten just
                // below.
                if (_sessions.TryRemove(existingCallId, out evictedSession))
                {
                    // Remove the evicted session's SipToLrdiId index too, since it also pointed to that session
                    if (evictedSession.SipToLrdiId != null)
                        RemoveIndexEntryIfMatches(_sipToLrdiIdIndex, evictedSession.SipToLrdiId, existingCallId);
                }
            }
            else
            {
                _logger.LogDebug("Added PositionId index: {PositionId} → {CallId}", positionId, session.SipCallId);
            }

            // Written after the eviction so positional lookups move straight from the old call to
            // the new one.
            _positionIdIndex[positionId] = session.SipCallId;
        }

        // Store cleanup for evicted session — outside lock; failures are caught and logged.
        // The container's own lock already provides atomicity for the container state itself.
        if (evictedSession != null)
        {
            try
            {
                // Runs only when the eviction actually removed a session. If another thread
                // removed it first, TryRemove returned false and evictedSession stays null.
                _store.Remove(evictedSession.SipCallId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove superseded session from store — in-memory tracking unaffected. CallId: {CallId}", evictedSession.SipCallId);
            }
        }

        return true;
    }

    /// <summary>
    /// Get all sessions in container
    /// </summary>
    public IEnumerable<PelvirelSIPSession> GetAllSessions() => _sessions.Values;

    /// <summary>
    /// Return sessions updated within the specified number of seconds.
    /// Computed in-memory using DateTime(UTC) comparison — no string parsing required.
    /// </summary>
    /// <param name="withinSeconds">Only return sessions updated within this many seconds.</param>
    /// <returns>Sessions updated within the specified time window.</returns>
    public IEnumerable<PelvirelSIPSession> GetRecentSessions(int withinSeconds)
    {
        // A negative withinSeconds moves the cutoff into the future, so only sessions stamped
        // ahead of the current time would match.
        var cutoff = DateTime.UtcNow.AddSeconds(-withinSeconds);
        return from session in _sessions.Values
               where session.LastActiveCallUpdate >= cutoff
               select session;
    }

    /// <summary>
    /// Get stale sessions (unused for a specified duration).
    /// </summary>
    public IEnumerable<PelvirelSIPSession> GetStaleSessionsOlderThan(TimeSpan age)
    {
        // The query runs lazily each time it is enumerated, so the cutoff is fixed when this
        // method is called, not when the results are read.
        var cutoff = DateTime.UtcNow - age;
        return from session in _sessions.Values
               where session.LastActiveCallUpdate < cutoff
               select session;
    }

    /// <summary>
    /// Clean up stale sessions
    /// </summary>
    public int RemoveStaleSessionsOlderThan(TimeSpan age)
    {
        // Materialized first so removals do not happen while the dictionary query is still being
        // enumerated. A session whose activity changed after this snapshot is still removed.
        var staleSessions = GetStaleSessionsOlderThan(age).ToList();
        var removedCount = 0;
        foreach (var session in staleSessions)
        {
            // Returns false when another thread already removed the session, so the count includes
            // only removals done by this call.
            if (TryRemove(session))
            {
                removedCount++;
                _logger.LogDebug(
                    "Removed stale session - CallId: {CallId}, Age: {Age}, SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}",
                    session.SipCallId, DateTime.UtcNow - session.LastActiveCallUpdate, session.SipToLrdiId ?? "null", session.PositionId ?? "null");
            }
        }
        return removedCount;
    }
}
