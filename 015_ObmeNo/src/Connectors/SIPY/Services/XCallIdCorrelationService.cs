/*
 * Matches inbound Axon PRR records to SIPY call sessions by XCallId, using a shared correlation
 * index keyed under one fixed scope. Records enter through OnRecordReceived, and sessions enter
 * through TryCorrelate or the session bridge lookup. CompleteSession swaps a session's entry for
 * retained completed context. When the index hands back a matched entry and record, ApplyRecord
 * runs after _gate is released; it takes the session's LifecycleLock before re-entering _gate, so
 * that lock order must be kept. A one-minute timer purges expired index entries until Dispose.
 */
#nullable enable
using System.Threading.Channels;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Runtime;
using ObmeNo.Connectors.SIPY.Models.AxonPrr;
using ObmeNo.Models.Realtime;
using Serilog;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Correlates inbound Axon PRR records to active SIPY calls using the XCallId field.
/// When a PRR arrives with an XCallId that matches a known SIPY call, the record is applied to that call's session.
/// If the call has not started yet, holds the PRR for a configurable window (default 300 seconds) waiting for future call setup.
/// Context of completed calls is retained for a configurable window so late PRRs can still be matched.
/// </summary>
public sealed class XCallIdCorrelationService : IDisposable
{
    /// <summary>Scope under which this connector's correlations are indexed.</summary>
    private const string CorrelationScope = "sipy-connector";

    private readonly ILogger _logger;
    private readonly IAssistSessionBridge _sessionBridge;
    /// <summary>
    /// Each entry under an XCallId either wraps a live session or holds completed context with an
    /// expiry; records with no call entry wait in the index's pending state.
    /// </summary>
    private readonly PrrCorrelationIndex<CorrelationEntry> _correlations;
    private readonly Timer _cleanupTimer;
    private readonly TimeSpan _completedCallRetention;
    /// <summary>
    /// Invoked from ApplyRecord only for records carrying at least one location; a null callback
    /// simply skips event publication.
    /// </summary>
    private readonly Action<PublishRecordRequest, PrrCallCorrelationContext>? _legacyLocationEvent;
    /// <summary>
    /// When false, sessions are never modified and BuildCompletedEventContext returns the completed
    /// context unchanged.
    /// </summary>
    private readonly bool _applyPrrCallMetadata;
    private readonly AxonPrrPositionIdentifierResolver _positionIdentifierResolver;
    private bool _disposed;

    internal int PendingCount => _correlations.PendingCount;

    internal bool ContainsPending(string correlationId)
        => _correlations.ContainsPending(CorrelationScope, correlationId);
    /// <summary>
    /// Guards _disposed and every index read or write in this class; ApplyRecord acquires it while
    /// already holding a session's LifecycleLock.
    /// </summary>
    private readonly object _gate = new();

    public XCallIdCorrelationService(
        ILogger logger,
        IAssistSessionBridge sessionBridge,
        Action<PublishRecordRequest, PrrCallCorrelationContext>? fireLocationEvent = null,
        bool applyPrrCallMetadata = false,
        int ttlSeconds = 300,
        int completedCallRetentionSeconds = 60,
        string? positionIdentifierSource = null,
        string? customPositionIdentifierPath = null)
    {
        _logger = logger.ForContext<XCallIdCorrelationService>();
        _sessionBridge = sessionBridge;
        _legacyLocationEvent = fireLocationEvent;
        _applyPrrCallMetadata = applyPrrCallMetadata;
        _positionIdentifierResolver = new AxonPrrPositionIdentifierResolver(
            _logger,
            positionIdentifierSource,
            customPositionIdentifierPath);

        // Both retention windows are clamped to at least one second, so a configured 0 or -5
        // becomes 1 second.
        _completedCallRetention = TimeSpan.FromSeconds(Math.Max(1, completedCallRetentionSeconds));
        _correlations = new PrrCorrelationIndex<CorrelationEntry>(
            new PrrCallCorrelationOptions
            {
                PendingRecordRetention = TimeSpan.FromSeconds(Math.Max(1, ttlSeconds)),
                CompletedCallRetention = _completedCallRetention
            });

        // First fires one minute after construction, then every minute, until Dispose stops it.
        _cleanupTimer = new Timer(
            _ => CleanupExpiredRecords(),
            null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Indexes an inbound Axon PRR record by its XCallId for later correlation with a SIPY call.
    /// If no call is currently registered for this XCallId, the record is held in pending state for the configured retention window
    /// waiting for a future TryCorrelate call.
    /// </summary>
    internal void OnRecordReceived(AxonPrrRecord record)
    {
        OnRecordReceivedCore(record);
    }

    private void OnRecordReceivedCore(AxonPrrRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        CorrelationEntry? activeCallToApply = null;
        AxonPrrRecord? activeCallRecord = null;
        CorrelationEntry? immediateCorrelation = null;
        AxonPrrRecord? immediateRecord = null;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // When the index has no entry for this XCallId but the bridge already knows the
            // session, the session is registered first; that registration can release an earlier
            // pending record, and the submit below then finds the new call entry.
            if (!_correlations.TryGet(CorrelationScope, record.XCallId, out _)
                && _sessionBridge.GetSessionByXCallId(record.XCallId) is { } preExistingSession)
            {
                var registration = RegisterActiveSessionCore(record.XCallId, preExistingSession);
                if (registration.Value is not null && registration.Record is not null)
                {
                    immediateCorrelation = registration.Value;
                    immediateRecord = registration.Record;
                }
            }

            // Completed means a call entry exists and the record should be applied now; Deferred
            // means it was held pending; CapacityExceeded drops it with a warning. Any other
            // disposition applies nothing.
            var result = _correlations.Submit(CorrelationScope, record.XCallId, record);

            if (result.Disposition == PrrCorrelationDisposition.Completed)
            {
                activeCallToApply = result.Value!;
                activeCallRecord = record;
            }
            else if (result.Disposition == PrrCorrelationDisposition.Deferred)
            {
                // A deferred record may belong to a session the bridge knows about; registering it
                // returns the record that was just held.
                if (_sessionBridge.GetSessionByXCallId(record.XCallId) is { } activeSession)
                {
                    var registration = RegisterActiveSessionCore(record.XCallId, activeSession);
                    activeCallToApply = registration.Value;
                    activeCallRecord = registration.Record;
                }
            }
            else if (result.Disposition == PrrCorrelationDisposition.CapacityExceeded)
            {
                _logger.Warning(
                    "[xcall-corr] PRR correlation rejected: {Reason} (XCallId={XCallId}, LocationCount={LocationCount}, " +
                    "PendingCount={PendingCount}, CallCount={CallCount})",
                    "capacity_exceeded",
                    record.XCallId,
                    record.Locations.Count,
                    _correlations.PendingCount,
                    _correlations.CallCount);
            }
        }

        // Both applications run outside _gate, with the earlier released record applied before the
        // newly submitted one.
        if (immediateCorrelation is not null && immediateRecord is not null)
        {
            ApplyRecord(immediateCorrelation, immediateRecord, "deferred");
        }

        if (activeCallToApply is not null && activeCallRecord is not null)
        {
            ApplyRecord(activeCallToApply, activeCallRecord, "shared-index");
        }
    }

    /// <summary>
    /// Attempts to correlate any held PRR with the given XCallId to the active call.
    /// On a match, the held record is applied to the session.
    /// </summary>
    public void TryCorrelate(string xCallId, SipyCallSession session)
    {
        // Blank XCallIds are never indexed, so there is nothing to correlate.
        if (string.IsNullOrWhiteSpace(xCallId))
        {
            return;
        }

        PrrCorrelationIndexResult<CorrelationEntry> result;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Registration returns any record that was pending for this XCallId.
            result = RegisterActiveSessionCore(xCallId, session);
        }

        if (result.Value is not null && result.Record is not null)
        {
            ApplyRecord(result.Value, result.Record, "deferred");
        }
    }

    /// <summary>Retains event validation context after a session leaves active correlation.</summary>
    public void CompleteSession(SipyCallSession session, DateTimeOffset completedAtUtc)
    {
        // A session without an XCallId was never indexed, so there is no context to retain.
        if (string.IsNullOrWhiteSpace(session.XCallId))
        {
            return;
        }

        PrrCorrelationIndexResult<CorrelationEntry> result;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // An entry from a different capture under the same XCallId is left in place rather
            // than overwritten by this older session's completion.
            if (_correlations.TryGet(CorrelationScope, session.XCallId, out var existing)
                && existing.Context.CaptureId != session.CaptureId)
            {
                return;
            }

            // Expiry is the completion time plus the retention window; with the 60-second default,
            // a call completed at time t is retained until t + 60s.
            var completed = CorrelationEntry.Completed(
                PrrCallCorrelationContext.FromSession(session, completedAtUtc),
                completedAtUtc + _completedCallRetention);
            result = _correlations.Register(
                CorrelationScope,
                session.XCallId,
                completed,
                completed.ExpiresAtUtc);
            if (result.Disposition == PrrCorrelationDisposition.CapacityExceeded)
            {
                LogRegistrationCapacityExceeded(session.XCallId);
            }
        }

        // A record that was pending when the call completed is applied against the completed
        // context.
        if (result.Value is not null && result.Record is not null)
        {
            ApplyRecord(result.Value, result.Record, "completed");
        }
    }

    private PrrCorrelationIndexResult<CorrelationEntry> RegisterActiveSessionCore(string xCallId, SipyCallSession session)
    {
        // Active entries carry no expiry.
        var value = CorrelationEntry.Active(session);
        // If this capture has already completed, its completed entry is kept, so a late
        // registration does not turn an ended call back into an active one.
        if (_correlations.TryGet(CorrelationScope, xCallId, out var current)
            && current.IsCompleted
            && current.Context.CaptureId == session.CaptureId)
        {
            value = current;
        }

        var result = _correlations.Register(CorrelationScope, xCallId, value, value.ExpiresAtUtc);
        if (result.Disposition == PrrCorrelationDisposition.CapacityExceeded)
        {
            LogRegistrationCapacityExceeded(xCallId);
        }

        return result;
    }

    private void LogRegistrationCapacityExceeded(string xCallId)
    {
        _logger.Warning(
            "[xcall-corr] PRR call registration rejected: {Reason} (XCallId={XCallId}, PendingCount={PendingCount}, CallCount={CallCount})",
            "capacity_exceeded",
            xCallId,
            _correlations.PendingCount,
            _correlations.CallCount);
    }

    /// <summary>
    /// Builds the event context in one of three ways: merging into retained completed context,
    /// rebuilding it for a session that ended after the lookup, or applying metadata to a live
    /// session.
    /// </summary>
    private void ApplyRecord(CorrelationEntry correlation, AxonPrrRecord record, string matchedBy)
    {
        var session = correlation.Session;
        PrrCallCorrelationContext eventContext;
        // A null session marks a completed entry.
        if (session is null)
        {
            eventContext = MergeCompletedEventContext(correlation, record);
        }
        else
        {
            // Holding LifecycleLock keeps SessionEnded from changing while metadata is applied or
            // the context is read.
            lock (session.LifecycleLock)
            {
                if (session.SessionEnded)
                {
                    // The session ended but the entry seen may still be the active one; prefer
                    // retained completed context for the same capture, otherwise build one from
                    // the session using the current time as completion time.
                    lock (_gate)
                    {
                        eventContext = _correlations.TryGet(CorrelationScope, record.XCallId, out var current)
                            && current.IsCompleted
                            && current.Context.CaptureId == session.CaptureId
                            ? MergeCompletedEventContext(current, record)
                            : BuildCompletedEventContext(
                                PrrCallCorrelationContext.FromSession(session, DateTimeOffset.UtcNow),
                                record);
                    }
                }
                else
                {
                    // Metadata goes onto the session only while it is live and the feature is
                    // enabled.
                    if (_applyPrrCallMetadata)
                    {
                        _sessionBridge.ApplyAxonAni(session, record.Ani);
                        _sessionBridge.ApplyExternalPositionMatch(
                            session,
                            _positionIdentifierResolver.Resolve(record, session.CallId),
                            "axon");
                    }

                    eventContext = PrrCallCorrelationContext.FromSession(session);
                }
            }
        }

        _logger.CallInformation(
            eventContext.CallId,
            "Correlated Axon PRR to call via {MatchedBy} match (RecordId={RecordId}, XCallId={XCallId}, Completed={Completed})",
            matchedBy,
            record.RecordId,
            eventContext.XCallId,
            eventContext.CompletedAtUtc.HasValue);

        // Fire location event outside the lock to perform SIPY <-> SolleVia JSON conversion and event queueing
        if (record.Locations.Count > 0)
        {
            // The record is converted to SIPY's request shape before being passed with the
            // context.
            _legacyLocationEvent?.Invoke(
                DenormalizeRecord(record),
                eventContext);
        }
    }

    /// <summary>
    /// The passed entry may be stale, so the current entry is re-read under _gate. If the service
    /// is disposed or the entry was replaced or reactivated, a context is built from the observed
    /// entry without storing it.
    /// </summary>
    private PrrCallCorrelationContext MergeCompletedEventContext(
        CorrelationEntry observed,
        AxonPrrRecord record)
    {
        lock (_gate)
        {
            if (_disposed
                || !_correlations.TryGet(CorrelationScope, observed.Context.XCallId, out var current)
                || !current.IsCompleted
                || current.Context.CaptureId != observed.Context.CaptureId)
            {
                return BuildCompletedEventContext(observed.Context, record);
            }

            var merged = BuildCompletedEventContext(current.Context, record);
            // Record value equality detects a merge that changed nothing, avoiding a needless
            // index write.
            if (merged == current.Context)
            {
                return current.Context;
            }

            var updated = current with { Context = merged };
            // The existing ExpiresAtUtc is reused, so merging a late record does not extend
            // retention.
            _correlations.Register(CorrelationScope, observed.Context.XCallId, updated, updated.ExpiresAtUtc);
            return updated.Context;
        }
    }

    private PrrCallCorrelationContext BuildCompletedEventContext(
        PrrCallCorrelationContext completedContext,
        AxonPrrRecord record)
    {
        if (!_applyPrrCallMetadata)
        {
            return completedContext;
        }

        // The first non-blank ANI wins; a record's ANI only fills an empty one.
        var ani = string.IsNullOrWhiteSpace(completedContext.Ani) ? record.Ani : completedContext.Ani;
        var positionIdentifier = completedContext.PositionIdentifier;
        var positionId = completedContext.PositionId;
        var hasAuthoritativePosition = completedContext.HasAuthoritativePosition;
        var currentIdentifier = _positionIdentifierResolver.Resolve(record, completedContext.CallId);
        var currentPosition = _sessionBridge.ResolveExternalPosition(
            currentIdentifier,
            "axon",
            completedContext.CallId);
        // An unauthoritative context adopts the resolved position. An authoritative one only gains
        // a missing identifier when the resolved position has the same id. For example, a context
        // with PositionId 7 and a blank identifier resolving to position 7 keeps 7 and takes the
        // new identifier, while resolving to position 9 changes nothing.
        if (currentPosition is not null)
        {
            if (!hasAuthoritativePosition)
            {
                positionId = currentPosition.Id;
                positionIdentifier = currentIdentifier;
                hasAuthoritativePosition = true;
            }
            else if (positionId == currentPosition.Id && string.IsNullOrWhiteSpace(positionIdentifier))
            {
                positionIdentifier = currentIdentifier;
            }
        }

        return completedContext with
        {
            Ani = ani,
            PositionIdentifier = positionIdentifier,
            PositionId = positionId,
            HasAuthoritativePosition = hasAuthoritativePosition
        };
    }

    /// <summary>
    /// Runs on the timer callback thread.
    /// </summary>
    private void CleanupExpiredRecords()
    {
        if (_disposed)
        {
            return;
        }

        // Returns how many entries were removed; zero stays silent.
        var expired = _correlations.CleanupExpired();
        if (expired > 0)
        {
            _logger.Warning("[xcall-corr] Expired {ExpiredCount} retained PRR correlation entries", expired);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag before clearing makes every later call return early; the timer is
            // disposed after the gate is released.
            _disposed = true;
            _correlations.Clear();
        }

        _cleanupTimer.Dispose();
    }

    /// <summary>
    /// Rebuilds the nested request from the flat record. CncId is written to both the report and
    /// the CPE user, and the ANI becomes the user's phone number.
    /// </summary>
    private static PublishRecordRequest DenormalizeRecord(AxonPrrRecord record)
    {
        return new PublishRecordRequest
        {
            FullRecord = new PrrFullRecord
            {
                Record = new PrrRecord
                {
                    RecordId = record.RecordId,
                    Report = new PrrReport { CncId = record.CncId },
                    ReportUpdates = new PrrReportUpdates
                    {
                        UserLocations = record.Locations.Select(ToSipyLocation).ToList()
                    }
                },
                CpeUser = new PrrCpeUser { UserName = record.CpeUserName, CncId = record.CncId },
                CpeStation = new PrrCpeStation { Name = record.CpeStationName },
                FullUser = new PrrFullUser
                {
                    User = new PrrUser { PhoneNumber = record.Ani }
                }
            }
        };
    }

    /// <summary>
    /// Address fills both FormattedAddress and Street. The timestamp becomes Unix milliseconds, and
    /// missing timestamps or coordinates stay null.
    /// </summary>
    private static PrrUserLocation ToSipyLocation(LocationRecord location)
    {
        return new PrrUserLocation
        {
            LocationTimestamp = location.SourceTimestamp?.ToUnixTimeMilliseconds(),
            RawAudit = location.RawData,
            CivicLocation = new PrrCivicLocation
            {
                Latitude = location.Coordinates?.Latitude,
                Longitude = location.Coordinates?.Longitude,
                FormattedAddress = location.Address,
                Street = location.Address,
                City = location.City,
                State = location.State,
                ZipCode = location.PostalCode
            }
        };
    }

    /// <summary>
    /// Holds either a live session with context taken at registration or completed context with an
    /// expiry; the index stores these values by XCallId.
    /// </summary>
    private sealed record CorrelationEntry(
        SipyCallSession? Session,
        PrrCallCorrelationContext Context,
        DateTimeOffset? ExpiresAtUtc)
    {
        /// <summary>
        /// Completion is defined solely by the absence of a session.
        /// </summary>
        public bool IsCompleted => Session is null;

        public static CorrelationEntry Active(SipyCallSession session)
            => new(session, PrrCallCorrelationContext.FromSession(session), null);

        public static CorrelationEntry Completed(PrrCallCorrelationContext context, DateTimeOffset expiresAtUtc)
            => new(null, context, expiresAtUtc);
    }
}
