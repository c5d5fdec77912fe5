using System.Text.Json;
using ObmeNo.Models.Data;
using SolleVia.Pelvirel.Services;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// SQLite (via EF Core) implementation of <see cref="IPelvirelSessionStore"/>,
/// keyed by (ConnectorId, <see cref="PelvirelPersistedSession.SipCallId"/>)
/// with the session stored as JSON so the SDK's
/// <see cref="PelvirelPersistedSession"/> contract stays the single source of
/// truth for schema.
/// </summary>
public class SqlitePelvirelSessionStore : IPelvirelSessionStore
{
  private readonly Func<AppDBContext> _dbContextFactory;
  private readonly int _connectorId;
  private readonly ILogger _logger;

  public SqlitePelvirelSessionStore(Func<AppDBContext> dbContextFactory, int connectorId, ILogger logger)
  {
    _dbContextFactory = dbContextFactory;
    _connectorId = connectorId;
    _logger = logger;
  }

  /// <inheritdoc />
  /// <remarks>
  /// When multiple rows share the same <c>PositionId</c>, only the most recent
  /// row (highest <c>Id</c>) is kept.  Older rows are skipped and deleted.
  /// </remarks>
  public IReadOnlyList<PelvirelPersistedSession> LoadAll()
  {
    try
    {
      using var context = _dbContextFactory();

      // Ordering newest first is what makes the first row seen per PositionId the one kept;
      // reversing it would keep the oldest session and delete the newest.
      var raw = context.PelvirelSipSessionStates
          .AsNoTracking()
          .Where(r => r.ConnectorId == _connectorId)
          .OrderByDescending(r => r.Id) // newest Id first — select highest Id per PositionId
          .ToList();

      _logger.Information(
          "Loading Pelvirel SIP sessions from store - ConnectorId: {ConnectorId}, RowCount: {RowCount}",
          _connectorId,
          raw.Count);

      var sessions = new List<PelvirelPersistedSession>(raw.Count);
      var seenPositions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var supersededIds = new List<int>();

      // Each row is handled in its own try, so a row that fails to deserialize is skipped but
      // stays in the table, since only rows reaching supersededIds are deleted.
      foreach (var row in raw)
      {
        try
        {
          var session = JsonSerializer.Deserialize<PelvirelPersistedSession>(row.Json);
          // A row whose JSON is the literal null yields a null session; it is logged but neither
          // returned nor scheduled for deletion.
          if (session != null)
          {
            // The leading NUL character keeps this key from colliding with any real PositionId, so
            // all sessions without a position share one bucket and only the newest is kept.
            const string nullPositionBucket = "\u0000__no_position__"; // sentinel — never a real humanPositionId

            if (!string.IsNullOrWhiteSpace(session.PositionId))
            {
              // Layer 2 filter: skip rows that are not confirmed on the CAD.
              var callStatus = session.LastKnownCallStatus ?? string.Empty;
              // Provisional sessions are dropped before the position check, so a provisional
              // newest row does not claim its position and the next older confirmed row for that
              // position is restored instead.
              var isPending = string.Equals(callStatus, PelvirelCallStatusPolicy.Provisional, StringComparison.OrdinalIgnoreCase);

              if (isPending)
              {
                _logger.Information(
                    "Skipping pending/provisional session from persisted bootstrap - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}, PositionId: {PositionId}, LastKnownCallStatus: {LastKnownCallStatus}",
                    _connectorId,
                    session.SipCallId,
                    session.PositionId,
                    callStatus);

                // Evict stale provisional rows so they don't accumulate.
                supersededIds.Add(row.Id);
                continue;
              }

              // HashSet.Add returns false on a duplicate; the comparison ignores case, so
              // "position:A" and "POSITION:A" count as the same position.
              if (!seenPositions.Add(session.PositionId))
              {
                // A newer row for the same PositionId was already included — skip
                // this older one (selected rows are ordered highest Id = newest first).
                _logger.Warning(
                    "Skipping stale persisted session for PositionId {PositionId} - SipCallId: {SipCallId} (superseded by newer session)",
                    session.PositionId,
                    session.SipCallId);

                // Schedule the stale row for deletion so it doesn't accumulate.
                supersededIds.Add(row.Id);
                continue;
              }
            }
            else
            {
              // PositionId is absent — cannot apply Layer 1 (persist-scoping),
              // so fall back to Layer 2 status gate only.
              var callStatus = session.LastKnownCallStatus ?? string.Empty;
              if (string.Equals(callStatus, PelvirelCallStatusPolicy.Provisional, StringComparison.OrdinalIgnoreCase))
              {
                _logger.Information(
                    "Skipping provisional session (no PositionId — cannot scope by position) - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}, LastKnownCallStatus: {LastKnownCallStatus}",
                    _connectorId,
                    session.SipCallId,
                    callStatus);
                supersededIds.Add(row.Id);
                continue;
              }

              // A newer row without a PositionId was already included — the
              // current row is older, so skip it and schedule it for deletion.
              if (!seenPositions.Add(nullPositionBucket))
              {
                _logger.Information(
                    "Skipping older persisted session with null PositionId - ConnectorId: {ConnectorId}, SipCallId: {SipCallId} (superseded by newer session)",
                    _connectorId,
                    session.SipCallId);

                supersededIds.Add(row.Id);

                continue;
              }
            }

            sessions.Add(session);

            _logger.Information(
                "Loaded persisted session - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}, PositionId: {PositionId}, SessionStarted: {SessionStarted}",
                _connectorId,
                session.SipCallId,
                session.PositionId ?? "null",
                session.SessionStarted);
          }
          else
          {
            _logger.Warning(
                "Deserialized null session from store - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}",
                _connectorId,
                row.SipCallId);
          }
        }
        catch (Exception ex)
        {
          // One corrupt row must never abort the rest of restoration.  Log and
          // skip rather than letting the exception propagate out of LoadAll().
          _logger.Warning(
              ex,
              "Skipping undeserializable PelvirelSipSessionState row - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}",
              _connectorId,
              row.SipCallId);
        }
      }

      // Clean up stale rows inline (best-effort — failure doesn't break the load).
      if (supersededIds.Count > 0)
      {
        // Deletion reuses the same context after the no-tracking read; a failure here is logged
        // and the sessions already collected are still returned, leaving the rows to be retried on
        // the next load.
        try
        {
          var toDelete = context.PelvirelSipSessionStates
              .Where(r => supersededIds.Contains(r.Id))
              .ToList();
          context.PelvirelSipSessionStates.RemoveRange(toDelete);
          context.SaveChanges();

          _logger.Information(
              "Deleted {Count} superseded Pelvirel SIP session row(s) during load - ConnectorId: {ConnectorId}",
              toDelete.Count,
              _connectorId);
        }
        catch (Exception ex)
        {
          _logger.Warning(
              ex,
              "Failed to delete superseded Pelvirel SIP session row(s) - ConnectorId: {ConnectorId} (will retry on next load)",
              _connectorId);
        }
      }

      return sessions;
    }
    catch (Exception ex)
    {
      _logger.Error(ex, "Failed to load Pelvirel SIP sessions from store - ConnectorId: {ConnectorId}", _connectorId);
      // Any failure opening the database or querying returns an empty list rather than throwing,
      // so startup proceeds with nothing restored.
      return Array.Empty<PelvirelPersistedSession>();
    }
  }

  /// <inheritdoc />
  public void Upsert(PelvirelPersistedSession session)
  {
    try
    {
      // Serialized before opening the context so a serialization failure never touches the
      // database.
      var json = JsonSerializer.Serialize(session);

      using var context = _dbContextFactory();

      var existing = context.PelvirelSipSessionStates
          .FirstOrDefault(r => r.ConnectorId == _connectorId && r.SipCallId == session.SipCallId);

      // Rows are matched on ConnectorId plus SipCallId; an existing row keeps its Id, so updating
      // it does not make it count as newer in LoadAll.
      if (existing != null)
      {
        existing.Json = json;
        existing.PositionId = session.PositionId;
        existing.CallStatus = session.LastKnownCallStatus;
      }
      else
      {
        // A physical console re-registering gets a fresh SolleVia SipCallId
        // (materializer call id = lastFragment(position:A:Console-XXXX))
        // while the PositionId (humanPositionId = position:A) is stable.
        // Without eviction the old row stays in the DB and is restored on
        // the next service restart, triggering a spurious CallStart(provisional)
        // with the stale call id before the new one can confirm.
        if (!string.IsNullOrWhiteSpace(session.PositionId))
        {
          // Other rows for this position are removed in the same SaveChanges as the insert, so the
          // table never briefly holds two sessions for one position after a successful save.
          var staleRows = context.PelvirelSipSessionStates
              .Where(r => r.ConnectorId == _connectorId
                  && r.PositionId == session.PositionId
                  && r.SipCallId != session.SipCallId)
              .ToList();

          if (staleRows.Count > 0)
          {
            context.PelvirelSipSessionStates.RemoveRange(staleRows);
            _logger.Information(
                "Evicted {Count} stale session(s) for PositionId {PositionId} - replaced by SipCallId {SipCallId}",
                staleRows.Count,
                session.PositionId,
                session.SipCallId);
          }
        }

        context.PelvirelSipSessionStates.Add(new PelvirelSipSessionState
        {
          ConnectorId = _connectorId,
          SipCallId = session.SipCallId,
          PositionId = session.PositionId,
          CallStatus = session.LastKnownCallStatus,
          Json = json,
        });
      }

      // Any exception, including a save conflict, is logged and swallowed, so callers cannot tell
      // whether the session was persisted.
      context.SaveChanges();
    }
    catch (Exception ex)
    {
      _logger.Error(
          ex,
          "Failed to upsert Pelvirel SIP session - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}",
          _connectorId,
          session.SipCallId);
    }
  }

  /// <inheritdoc />
  public void Remove(string sipCallId)
  {
    try
    {
      using var context = _dbContextFactory();

      var existing = context.PelvirelSipSessionStates
          .FirstOrDefault(r => r.ConnectorId == _connectorId && r.SipCallId == sipCallId);

      // Removing an unknown or already removed SipCallId is a no-op logged at Debug level, so
      // Remove can be called repeatedly.
      if (existing != null)
      {
        context.PelvirelSipSessionStates.Remove(existing);
        context.SaveChanges();

        _logger.Information(
            "Removed Pelvirel SIP session from store - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}",
            _connectorId,
            sipCallId);
      }
      else
      {
        _logger.Debug(
            "No Pelvirel SIP session row to remove - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}",
            _connectorId,
            sipCallId);
      }
    }
    catch (Exception ex)
    {
      _logger.Error(
          ex,
          "Failed to remove Pelvirel SIP session - ConnectorId: {ConnectorId}, SipCallId: {SipCallId}",
          _connectorId,
          sipCallId);
    }
  }
}
