/*
 * Pairs SIP capture observations with CSTA recording-call data when both share a normalized source
 * and destination device pair and the SIP capture time falls inside the CSTA call's skew window.
 * Each side waits in a pending dictionary plus a per-pair index, and every observation reruns
 * TryCorrelate for its pair. If no edge fits, things stay pending; if more than one fits, every
 * overlapping candidate is retired and the pair is suppressed; if exactly one fits, a settlement
 * delay starts and the edge later becomes an active match. Retired ids and ambiguous pairs go into
 * expiring tombstones, and all state sits behind one lock.
 */
using System.Collections.Concurrent;
using SolleVia.OpenScape.Csta;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>
/// Every method that reads or changes the dictionaries takes _gate first, so the private helpers
/// below assume the lock is already held and must only be called from inside it.
/// </summary>
internal sealed class OpenScapeCstaCallCorrelator
{
    /// <summary>
    /// Upper bound on how far a SIP capture time may sit from a CSTA call's recorder-link time; the
    /// constructor lowers it to the correlation window when the window is shorter.
    /// </summary>
    private static readonly TimeSpan MaximumCaptureSkew = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cap on the default settlement delay. With a 10 s window the default is min(2 s, 5 s) = 2 s;
    /// with a 3 s window it is min(2 s, 1.5 s) = 1.5 s.
    /// </summary>
    private static readonly TimeSpan MinimumAmbiguityGrace = TimeSpan.FromSeconds(2);

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Lifetime of a pending candidate from its last refresh, of every provider and capture
    /// tombstone, and the shortest span for which an ambiguous pair stays suppressed.
    /// </summary>
    private readonly TimeSpan _window;
    private readonly TimeSpan _maximumCaptureSkew;
    /// <summary>
    /// Time a unique SIP-CSTA edge must stay unique before TryCorrelate commits it, giving a
    /// competing candidate the chance to arrive and turn the pair ambiguous.
    /// </summary>
    private readonly TimeSpan _settlementDelay;
    private readonly TimeSpan _activeMatchTtl;
    private readonly TimeSpan _cleanupInterval;
    /// <summary>
    /// One limit reused separately for pending SIP entries, pending CSTA entries, active matches
    /// and each of the three tombstone dictionaries.
    /// </summary>
    private readonly int _maximumPendingPerSide;
    private readonly OpenScapeCstaDeviceNormalizer _normalizer;
    /// <summary>
    /// Guards every collection and field below; TaskCompletionSource results are also set while
    /// holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Pending SIP candidates keyed by capture id; _sipByPair must hold the same ids under each
    /// entry's pair, so both are changed together through AddIndex, RemoveSip and RemoveIndex.
    /// </summary>
    private readonly Dictionary<string, SipEntry> _pendingSip = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending CSTA candidates keyed by provider call id, mirrored by _cstaByPair in the same way.
    /// </summary>
    private readonly Dictionary<string, CstaEntry> _pendingCsta = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-pair sets of pending ids. A pair key is removed as soon as its set empties, so "key
    /// present" means at least one pending candidate on that side.
    /// </summary>
    private readonly Dictionary<DevicePair, HashSet<string>> _sipByPair = [];
    private readonly Dictionary<DevicePair, HashSet<string>> _cstaByPair = [];
    /// <summary>
    /// The three match dictionaries hold the same MatchEntry objects. They are added together in
    /// TryCorrelate and removed together in ReleaseMatch, and the pair index lets only one active
    /// match exist per device pair.
    /// </summary>
    private readonly Dictionary<string, MatchEntry> _matchesByCapture = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MatchEntry> _matchesByProvider = new(StringComparer.Ordinal);
    private readonly Dictionary<DevicePair, MatchEntry> _matchesByPair = [];
    /// <summary>
    /// At most one in-progress settlement per pair, naming the single SIP capture and CSTA provider
    /// call that currently form the unique edge.
    /// </summary>
    private readonly Dictionary<DevicePair, EdgeSettlement> _settlementByPair = [];
    /// <summary>
    /// Each tombstone kind is a dictionary holding the current expiry per key plus a priority queue
    /// ordered by expiry ticks; the queue may hold stale entries, which the Trim methods skip by
    /// comparing against the dictionary value.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _providerTombstones = new(StringComparer.Ordinal);
    private readonly PriorityQueue<ProviderTombstone, long> _providerTombstoneOrder = new();
    private readonly Dictionary<string, DateTimeOffset> _captureTombstones = new(StringComparer.Ordinal);
    private readonly PriorityQueue<CaptureTombstone, long> _captureTombstoneOrder = new();
    private readonly Dictionary<DevicePair, DateTimeOffset> _ambiguousPairs = [];
    private readonly PriorityQueue<AmbiguousTombstone, long> _ambiguousPairOrder = new();
    /// <summary>
    /// Set when a tombstone dictionary is full; until this instant, new SIP and CSTA candidates are
    /// rejected with "safety_guard_capacity".
    /// </summary>
    private DateTimeOffset _safetyGuardCapacityBlockedUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts at MinValue so the first observation always runs a full sweep.
    /// </summary>
    private DateTimeOffset _nextCleanupAt = DateTimeOffset.MinValue;
    private bool _disposed;

    public OpenScapeCstaCallCorrelator(
        OpenScapeCstaOptions options,
        TimeProvider? timeProvider = null,
        TimeSpan? settlementDelay = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _timeProvider = timeProvider ?? TimeProvider.System;
        _window = TimeSpan.FromSeconds(options.CorrelationWindowSeconds);
        // Skew never exceeds the window: a 3 s window gives 3 s of skew instead of 5 s.
        _maximumCaptureSkew = _window < MaximumCaptureSkew ? _window : MaximumCaptureSkew;
        // Half the window, floored at one tick so a zero window still yields a positive delay.
        var suggestedGrace = TimeSpan.FromTicks(Math.Max(1, _window.Ticks / 2));
        _settlementDelay = settlementDelay ?? (MinimumAmbiguityGrace < suggestedGrace ? MinimumAmbiguityGrace : suggestedGrace);
        _activeMatchTtl = TimeSpan.FromSeconds(options.CallStateTtlSeconds);
        // Sweeps run at least once per correlation window even if the configured cleanup interval
        // is longer.
        _cleanupInterval = TimeSpan.FromSeconds(Math.Min(
            options.CleanupIntervalSeconds,
            options.CorrelationWindowSeconds));
        _maximumPendingPerSide = options.MaximumCalls;
        _normalizer = new OpenScapeCstaDeviceNormalizer();
    }

    /// <summary>
    /// Registers or refreshes a SIP capture and returns the outcome, with a task that resolves when
    /// this capture is matched, retired, replaced or disposed. Checks run in a fixed order: retired
    /// capture, existing match, existing pending entry, then capacity, pair in use and ambiguity,
    /// so known ids are handled before any admission limit can reject them.
    /// </summary>
    public OpenScapeCstaCorrelationResult ObserveSip(OpenScapeSipCallObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (string.IsNullOrWhiteSpace(observation.CaptureId)
            || string.IsNullOrWhiteSpace(observation.SipCallId))
        {
            return OpenScapeCstaCorrelationResult.Empty("ignored", "missing_sip_identity");
        }

        // Normalization runs outside the lock; an unusable source or destination ignores the
        // observation entirely.
        if (!TryBuildPair(observation.RecordingSourceNumber, observation.RecordingDestinationNumber, out var pair))
        {
            return OpenScapeCstaCorrelationResult.Empty("ignored", "missing_sip_device_pair");
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "disposed");
            }

            var now = _timeProvider.GetUtcNow();
            // The global sweep runs only when due, while the pair-local prune always runs, so
            // expiries that touch this pair are applied before any decision about it.
            SweepIfDue(now);
            PruneExpiredPairState(pair, now);
            // A capture retired within the last window is ignored, so a late repeat cannot start a
            // new candidate for a call already completed or found ambiguous.
            if (_captureTombstones.TryGetValue(observation.CaptureId, out var captureExpiresAt)
                && captureExpiresAt > now)
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "retired_sip_call");
            }

            // A capture already matched must keep its pair and SIP call id. A change releases the
            // match and tombstones both ids; an identical repeat only extends the match TTL and
            // returns an already-completed resolution task.
            if (_matchesByCapture.TryGetValue(observation.CaptureId, out var existingMatch))
            {
                if (existingMatch.Pair != pair
                    || !string.Equals(existingMatch.SipCallId, observation.SipCallId, StringComparison.Ordinal))
                {
                    ReleaseMatch(existingMatch, now, tombstoneProvider: true, tombstoneCapture: true);
                    return OpenScapeCstaCorrelationResult.Empty(
                        "conflict",
                        existingMatch.Pair != pair ? "conflicting_sip_device_pair" : "conflicting_sip_identity");
                }

                existingMatch.ExpiresAt = now + _activeMatchTtl;
                return new OpenScapeCstaCorrelationResult(
                    "duplicate",
                    "matched_sip_reobserved",
                    Array.Empty<OpenScapeCstaCorrelationUpdate>(),
                    Task.FromResult(new OpenScapeCstaCorrelationResolution(
                        Matched: true,
                        "correlated",
                        existingMatch.Call)));
            }

            // A pending capture re-observed with a different pair or SIP call id is retired with
            // reason "conflicting_sip_identity", and its existing task is returned so waiters see
            // that result.
            if (_pendingSip.TryGetValue(observation.CaptureId, out var existingSip))
            {
                if (existingSip.Pair != pair
                    || !string.Equals(existingSip.SipCallId, observation.SipCallId, StringComparison.Ordinal))
                {
                    RetireSip(existingSip, now, "conflicting_sip_identity");
                    return OpenScapeCstaCorrelationResult.Empty(
                        "conflict",
                        "conflicting_sip_identity",
                        existingSip.Resolution.Task);
                }

                // Rerunning TryCorrelate lets a repeat observation commit a settlement whose delay
                // has already passed; otherwise the original pending task is handed back.
                return TryCorrelate(pair, now)
                    ?? OpenScapeCstaCorrelationResult.Empty(
                        "duplicate",
                        "duplicate_sip_candidate",
                        existingSip.Resolution.Task);
            }

            // The capacity block, pair-in-use and ambiguity checks apply only to new captures, so
            // candidates already pending or matched keep progressing while the block lasts.
            if (IsSafetyGuardCapacityBlocked(now))
            {
                return OpenScapeCstaCorrelationResult.Empty("capacity_rejected", "safety_guard_capacity");
            }

            // Unlike the CSTA side, a rejected new SIP capture here is not tombstoned and may be
            // observed again later.
            if (_matchesByPair.ContainsKey(pair))
            {
                return OpenScapeCstaCorrelationResult.Empty("conflict", "device_pair_in_use");
            }

            if (IsPairAmbiguous(pair, now))
            {
                return OpenScapeCstaCorrelationResult.Empty("conflict", "ambiguous_device_pair");
            }

            // A full pending set first triggers an out-of-schedule sweep, and only rejects if no
            // SIP entry expired to free a slot.
            if (_pendingSip.Count >= _maximumPendingPerSide)
            {
                SweepExpiredLocked(now);
                if (_pendingSip.Count >= _maximumPendingPerSide)
                {
                    return OpenScapeCstaCorrelationResult.Empty("capacity_rejected", "sip_candidate_capacity");
                }
            }

            // CapturedAt comes from the observation and is what TryCorrelate compares against CSTA
            // windows; ExpiresAt uses the correlator's clock.
            var entry = new SipEntry(
                observation.CaptureId,
                observation.SolleViaCallId,
                observation.SipCallId,
                pair,
                observation.CapturedAt,
                now + _window);
            _pendingSip.Add(entry.CaptureId, entry);
            AddIndex(_sipByPair, pair, entry.CaptureId);
            return TryCorrelate(pair, now)
                ?? OpenScapeCstaCorrelationResult.Empty("pending", "awaiting_csta", entry.Resolution.Task);
        }
    }

    /// <summary>
    /// Registers or refreshes CSTA call data keyed by provider call id. Updates to a matched call
    /// are forwarded as correlation updates, and a completed call ends its match.
    /// </summary>
    public OpenScapeCstaCorrelationResult ObserveCsta(OpenScapeRecordingCallData call)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (string.IsNullOrWhiteSpace(call.ProviderCallId))
        {
            return OpenScapeCstaCorrelationResult.Empty("ignored", "missing_provider_call_id");
        }

        if (string.IsNullOrWhiteSpace(call.ProviderRecordingCallId))
        {
            // One OpenScape call and the OpenStage conference C-Subcall it
            // touches can carry different provider CallIDs. The
            // RecordingCallID is the bridge joining the decoded MediaStream
            // correlator to the synthetic CSTA call, so an endpoint
            // milestone without it cannot prove same-call identity.
            return OpenScapeCstaCorrelationResult.Empty("pending", "awaiting_recorder_link");
        }

        // Unlike the SIP side, a missing device pair is reported as pending rather than ignored.
        if (!TryBuildPair(call.RecordingSourceNumber, call.RecordingDestinationNumber, out var pair))
        {
            return OpenScapeCstaCorrelationResult.Empty("pending", "missing_csta_device_pair");
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "disposed");
            }

            var now = _timeProvider.GetUtcNow();
            SweepIfDue(now);
            PruneExpiredPairState(pair, now);
            // Provider ids retired within the last window are ignored, covering completed matches,
            // conflicts and ambiguous pairs.
            if (_providerTombstones.TryGetValue(call.ProviderCallId, out var providerExpiresAt)
                && providerExpiresAt > now)
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "retired_provider_call");
            }

            // A matched provider call that reappears under another pair releases the match and
            // tombstones both ids.
            if (_matchesByProvider.TryGetValue(call.ProviderCallId, out var existingMatch))
            {
                if (existingMatch.Pair != pair)
                {
                    ReleaseMatch(existingMatch, now, tombstoneProvider: true, tombstoneCapture: true);
                    return OpenScapeCstaCorrelationResult.Empty("conflict", "conflicting_csta_device_pair");
                }

                // The duplicate check compares the new call data against the stored one with ==;
                // either way the stored call is replaced and the TTL extended.
                var duplicate = existingMatch.Call == call;
                existingMatch.Call = call;
                existingMatch.ExpiresAt = now + _activeMatchTtl;
                var completed = call.CompletedAt.HasValue;
                var update = new OpenScapeCstaCorrelationUpdate(
                    existingMatch.CaptureId,
                    existingMatch.SolleViaCallId,
                    existingMatch.SipCallId,
                    call,
                    NewlyMatched: false,
                    completed,
                    0);
                // A completed call releases the match right away with both tombstones, but the
                // update built above is still returned so the caller learns about the completion.
                if (completed)
                {
                    ReleaseMatch(existingMatch, now, tombstoneProvider: true, tombstoneCapture: true);
                }

                // A repeat with unchanged data and no completion yields no updates; every other
                // case yields exactly one update with NewlyMatched false.
                return new OpenScapeCstaCorrelationResult(
                    duplicate ? "duplicate" : "matched",
                    completed
                        ? "csta_call_completed"
                        : duplicate ? "duplicate_csta_update" : "correlated_csta_update",
                    duplicate && !completed ? Array.Empty<OpenScapeCstaCorrelationUpdate>() : [update]);
            }

            // A pending provider call under a new pair is dropped and tombstoned; no SIP entry is
            // touched.
            if (_pendingCsta.TryGetValue(call.ProviderCallId, out var existingCsta))
            {
                if (existingCsta.Pair != pair)
                {
                    RemoveCsta(existingCsta);
                    AddProviderTombstone(call.ProviderCallId, now);
                    return OpenScapeCstaCorrelationResult.Empty("conflict", "conflicting_csta_device_pair");
                }

                // Replacing Call can narrow the compatibility window through a new CompletedAt,
                // but the window's anchor stays at the first observation's time. Expiry is reset
                // to now + window.
                var duplicate = existingCsta.Call == call;
                existingCsta.Call = call;
                existingCsta.ExpiresAt = now + _window;
                return TryCorrelate(pair, now)
                    ?? OpenScapeCstaCorrelationResult.Empty(
                        duplicate ? "duplicate" : "pending",
                        duplicate ? "duplicate_csta_candidate" : "awaiting_sip");
            }

            if (IsSafetyGuardCapacityBlocked(now))
            {
                return OpenScapeCstaCorrelationResult.Empty("capacity_rejected", "safety_guard_capacity");
            }

            // New CSTA candidates rejected for pair-in-use or ambiguity are tombstoned, so repeats
            // of the same provider call are ignored for one window.
            if (_matchesByPair.ContainsKey(pair))
            {
                AddProviderTombstone(call.ProviderCallId, now);
                return OpenScapeCstaCorrelationResult.Empty("conflict", "device_pair_in_use");
            }

            if (IsPairAmbiguous(pair, now))
            {
                AddProviderTombstone(call.ProviderCallId, now);
                return OpenScapeCstaCorrelationResult.Empty("conflict", "ambiguous_device_pair");
            }

            if (_pendingCsta.Count >= _maximumPendingPerSide)
            {
                SweepExpiredLocked(now);
                if (_pendingCsta.Count >= _maximumPendingPerSide)
                {
                    return OpenScapeCstaCorrelationResult.Empty("capacity_rejected", "csta_candidate_capacity");
                }
            }

            // The entry's recorder-link time is taken from this call's LastObservedAt and never
            // changes afterwards.
            var entry = new CstaEntry(call, pair, now + _window);
            _pendingCsta.Add(call.ProviderCallId, entry);
            AddIndex(_cstaByPair, pair, call.ProviderCallId);
            return TryCorrelate(pair, now)
                ?? OpenScapeCstaCorrelationResult.Empty("pending", "awaiting_sip");
        }
    }

    /// <summary>
    /// Re-evaluates a pending capture's pair, usually after the delay returned by
    /// GetNextEvaluationDelay, and either commits its settled edge or reports it still pending. It
    /// prunes only this pair and does not run the scheduled global sweep.
    /// </summary>
    public OpenScapeCstaCorrelationResult FinalizeSettled(string captureId)
    {
        if (string.IsNullOrWhiteSpace(captureId))
        {
            return OpenScapeCstaCorrelationResult.Empty("ignored", "missing_capture_id");
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "disposed");
            }

            // Read before pruning so the entry's pair is known; the second lookup detects that
            // pruning just retired it as expired.
            if (!_pendingSip.TryGetValue(captureId, out var sip))
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "unknown_sip_call");
            }

            var now = _timeProvider.GetUtcNow();
            PruneExpiredPairState(sip.Pair, now);

            if (!_pendingSip.ContainsKey(captureId))
            {
                return OpenScapeCstaCorrelationResult.Empty("expired", "correlation_window");
            }

            return TryCorrelate(sip.Pair, now)
                ?? OpenScapeCstaCorrelationResult.Empty(
                    "pending",
                    "awaiting_csta",
                    sip.Resolution.Task);
        }
    }

    /// <summary>
    /// Ends a SIP capture. A pending capture is removed, tombstoned and resolved as unmatched, and
    /// a matched one is released with both tombstones. Otherwise a prepared observation with the
    /// same capture id still tombstones the id and retires CSTA candidates compatible with it. In
    /// every case, CSTA candidates fitting a completed capture cannot later pair with another SIP
    /// capture on that pair.
    /// </summary>
    public OpenScapeCstaCorrelationResult CompleteSip(
        string captureId,
        OpenScapeSipCallObservation? preparedObservation = null)
    {
        if (string.IsNullOrWhiteSpace(captureId))
        {
            return OpenScapeCstaCorrelationResult.Empty("ignored", "missing_capture_id");
        }

        lock (_gate)
        {
            if (_pendingSip.Remove(captureId, out var sip))
            {
                RemoveIndex(_sipByPair, sip.Pair, captureId);
                var completedAt = _timeProvider.GetUtcNow();
                AddCaptureTombstone(captureId, completedAt);
                // Retires, instead of only removing, every pending CSTA candidate on this pair
                // whose window contains the capture time, so those provider ids are also ignored
                // for one window.
                RetireCompatibleCstaCandidates(sip, completedAt);
                sip.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
                    Matched: false,
                    "sip_call_completed"));
                return OpenScapeCstaCorrelationResult.Empty("ignored", "sip_call_completed");
            }

            if (_matchesByCapture.TryGetValue(captureId, out var match))
            {
                var now = _timeProvider.GetUtcNow();
                ReleaseMatch(match, now, tombstoneProvider: true, tombstoneCapture: true);
                return OpenScapeCstaCorrelationResult.Empty("matched", "sip_call_completed");
            }

            // The throwaway SipEntry carries just the pair and capture time needed by
            // IsTemporallyCompatible; it is never stored or resolved.
            if (preparedObservation is not null
                && string.Equals(preparedObservation.CaptureId, captureId, StringComparison.Ordinal)
                && TryBuildPair(
                    preparedObservation.RecordingSourceNumber,
                    preparedObservation.RecordingDestinationNumber,
                    out var pair))
            {
                var now = _timeProvider.GetUtcNow();
                AddCaptureTombstone(captureId, now);
                RetireCompatibleCstaCandidates(
                    new SipEntry(
                        captureId,
                        preparedObservation.SolleViaCallId,
                        preparedObservation.SipCallId,
                        pair,
                        preparedObservation.CapturedAt,
                        now),
                    now);
                return OpenScapeCstaCorrelationResult.Empty("ignored", "sip_call_completed");
            }

            return OpenScapeCstaCorrelationResult.Empty("ignored", "unknown_sip_call");
        }
    }

    /// <summary>
    /// Drops the current generation of a capture so the same capture id can be observed afresh. Its
    /// tombstone is deleted first, a pending entry is retired together with any settlement it
    /// owned, and an active match is released with only a provider tombstone.
    /// </summary>
    internal void ReplaceSipGeneration(string captureId)
    {
        if (string.IsNullOrWhiteSpace(captureId))
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            var now = _timeProvider.GetUtcNow();
            // Removing the capture tombstone is what allows a later ObserveSip with this id to
            // pass the "retired_sip_call" check.
            _captureTombstones.Remove(captureId);
            if (_pendingSip.Remove(captureId, out var sip))
            {
                RemoveIndex(_sipByPair, sip.Pair, captureId);
                if (_settlementByPair.TryGetValue(sip.Pair, out var settlement)
                    && string.Equals(settlement.CaptureId, captureId, StringComparison.Ordinal))
                {
                    _settlementByPair.Remove(sip.Pair);
                }

                // The CSTA provider links the synthetic observer into the
                // conference, not the original SIP socket tuple. A clean
                // flusher split rekeys the generation without a teardown
                // boundary, so candidates compatible with the completed
                // generation cannot remain orphaned until expiry.
                RetireCompatibleCstaCandidates(sip, now);
                sip.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
                    Matched: false,
                    "sip_generation_replaced"));
            }

            if (_matchesByCapture.TryGetValue(captureId, out var match))
            {
                // The capture id is deliberately not tombstoned, but the provider call is, so the
                // next generation must pair with a different CSTA call.
                ReleaseMatch(match, now, tombstoneProvider: true, tombstoneCapture: false);
            }
        }
    }

    public OpenScapeCstaCorrelationResult SweepExpired()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return OpenScapeCstaCorrelationResult.Empty("ignored", "disposed", count: 0);
            }

            var now = _timeProvider.GetUtcNow();
            // A single observation can settle more than one conference at the
            // same instant. Evaluate settled pairs before clearing the rest of
            // the expired queue so one collection pass can commit every unique
            // edge. Pairs that are still inside their delay remain in the
            // queue without an additional observation.
            var settled = _settlementByPair
                .Where(item => item.Value.SettleAt <= now)
                .Select(item => item.Key)
                .ToArray()
                .Select(pair => TryCorrelate(pair, now))
                .Where(result => result is not null)
                .Cast<OpenScapeCstaCorrelationResult>()
                .ToArray();
            // Expired entries are counted after settlement, so a pair that settled at the same
            // instant its entries expire is committed rather than discarded.
            var expired = SweepExpiredLocked(now);
            var updates = settled.SelectMany(result => result.Updates).ToArray();
            var conflicts = settled.Count(result => string.Equals(
                result.Outcome,
                "conflict",
                StringComparison.Ordinal));
            // Result precedence is matched, then conflict, then plain expiry; Count adds expired
            // entries to the matches or conflicts, and conflicts are only counted when nothing
            // matched.
            if (updates.Length > 0)
            {
                return new OpenScapeCstaCorrelationResult(
                    "matched",
                    "settled_device_pair",
                    updates,
                    Count: updates.Length + expired);
            }

            if (conflicts > 0)
            {
                return OpenScapeCstaCorrelationResult.Empty(
                    "conflict",
                    "ambiguous_device_pair",
                    count: conflicts + expired);
            }

            return OpenScapeCstaCorrelationResult.Empty(
                expired == 0 ? "ignored" : "expired",
                expired == 0 ? "nothing_expired" : "correlation_window",
                count: expired);
        }
    }

    /// <summary>
    /// Idempotent shutdown: every pending SIP task resolves with "disposed", all state is cleared,
    /// and later calls return "disposed" or do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Resolution happens before the dictionaries are cleared, because clearing drops the
            // only references to the pending completion sources.
            foreach (var sip in _pendingSip.Values)
            {
                sip.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
                    Matched: false,
                    "disposed"));
            }

            _pendingSip.Clear();
            _pendingCsta.Clear();
            _sipByPair.Clear();
            _cstaByPair.Clear();
            _matchesByCapture.Clear();
            _matchesByProvider.Clear();
            _matchesByPair.Clear();
            _settlementByPair.Clear();
            _providerTombstones.Clear();
            _providerTombstoneOrder.Clear();
            _captureTombstones.Clear();
            _captureTombstoneOrder.Clear();
            _ambiguousPairs.Clear();
            _ambiguousPairOrder.Clear();
            _safetyGuardCapacityBlockedUntil = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// The Tombstones figure sums provider tombstones, capture tombstones and ambiguous pairs;
    /// stale priority-queue entries are not counted.
    /// </summary>
    internal (int PendingSip, int PendingCsta, int ActiveMatches, int Tombstones) GetCounts()
    {
        lock (_gate)
        {
            return (
                _pendingSip.Count,
                _pendingCsta.Count,
                _matchesByCapture.Count,
                _providerTombstones.Count + _captureTombstones.Count + _ambiguousPairs.Count);
        }
    }

    internal TimeSpan SettlementDelay => _settlementDelay;

    internal (int ProviderTombstones, int CaptureTombstones, int AmbiguousPairs, bool Blocked) GetSafetyGuardCounts()
    {
        lock (_gate)
        {
            return (
                _providerTombstones.Count,
                _captureTombstones.Count,
                _ambiguousPairs.Count,
                IsSafetyGuardCapacityBlocked(_timeProvider.GetUtcNow()));
        }
    }

    /// <summary>
    /// Suggests how long a caller should wait before calling FinalizeSettled. If this capture owns
    /// its pair's settlement, the result is the time left until SettleAt, clamped to between zero
    /// and maximumDelay; otherwise it is the full settlement delay, again capped. Example:
    /// settlement due 1.2 s from now with a 5 s maximum gives 1.2 s; an overdue settlement gives
    /// zero.
    /// </summary>
    internal TimeSpan GetNextEvaluationDelay(string captureId, TimeSpan maximumDelay)
    {
        if (maximumDelay <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        lock (_gate)
        {
            if (_pendingSip.TryGetValue(captureId, out var sip)
                && _settlementByPair.TryGetValue(sip.Pair, out var settlement)
                && string.Equals(settlement.CaptureId, captureId, StringComparison.Ordinal))
            {
                var remaining = settlement.SettleAt - _timeProvider.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    return TimeSpan.Zero;
                }

                return remaining < maximumDelay ? remaining : maximumDelay;
            }

            return _settlementDelay < maximumDelay ? _settlementDelay : maximumDelay;
        }
    }

    /// <summary>
    /// Core decision for one pair, called under the lock. It returns null when nothing compatible
    /// exists, a conflict after retiring all overlapping candidates, "pending" while a unique edge
    /// is settling, or "matched" once it commits. Any path that ends without a unique edge clears
    /// the pair's settlement, so settlements are kept only while the same edge stays unique.
    /// </summary>
    private OpenScapeCstaCorrelationResult? TryCorrelate(DevicePair pair, DateTimeOffset now)
    {
        PruneExpiredPairState(pair, now);
        if (IsPairAmbiguous(pair, now)
            || !_sipByPair.TryGetValue(pair, out var sipIds)
            || !_cstaByPair.TryGetValue(pair, out var cstaIds))
        {
            _settlementByPair.Remove(pair);
            return null;
        }

        // The index sets may name ids already gone from the pending dictionaries, so only entries
        // still present are used.
        var sipMatches = new List<SipEntry>(sipIds.Count);
        foreach (var id in sipIds)
        {
            if (_pendingSip.TryGetValue(id, out var sip))
            {
                sipMatches.Add(sip);
            }
        }

        var cstaMatches = new List<CstaCompatibilityWindow>(cstaIds.Count);
        foreach (var id in cstaIds)
        {
            if (_pendingCsta.TryGetValue(id, out var csta))
            {
                var window = GetCompatibilityWindow(csta);
                var lower = window.Lower;
                var upper = window.Upper;
                // A window whose completion time lies before its lower bound contains no instant
                // and cannot match anything, so it is dropped.
                if (upper >= lower)
                {
                    cstaMatches.Add(new CstaCompatibilityWindow(
                        csta,
                        lower.UtcTicks,
                        upper.UtcTicks));
                }
            }
        }

        if (sipMatches.Count == 0 || cstaMatches.Count == 0)
        {
            _settlementByPair.Remove(pair);
            return null;
        }

        // Sorting makes sipTicks ascending, which ContainsValueInRange needs for its binary
        // search.
        sipMatches.Sort(static (left, right) => left.CapturedAt.CompareTo(right.CapturedAt));
        var sipTicks = sipMatches.Select(static sip => sip.CapturedAt.UtcTicks).ToArray();
        var compatibilityStarts = cstaMatches
            .Select(static window => window.LowerBoundTicks)
            .Order()
            .ToArray();
        var compatibilityEnds = cstaMatches
            .Select(static window => window.UpperBoundTicks)
            .Order()
            .ToArray();
        // For each capture time t, UpperBound over starts counts windows beginning at or before t,
        // and LowerBound over ends counts windows that ended before t; the difference is the
        // number of windows containing t. Example: windows [10,15], [20,25], [30,35] and t = 20
        // give 2 - 1 = 1.
        var compatibleSips = new List<SipEntry>();
        var compatiblePairCount = 0;
        foreach (var sip in sipMatches)
        {
            var tick = sip.CapturedAt.UtcTicks;
            var compatibleCount = UpperBound(compatibilityStarts, tick)
                - LowerBound(compatibilityEnds, tick);
            if (compatibleCount > 0)
            {
                compatibleSips.Add(sip);
                // Only a single capture fitting exactly one window leaves this at 1; a second
                // compatible capture, or a capture fitting two windows, pushes it to 2, which
                // marks the pair ambiguous.
                compatiblePairCount = compatiblePairCount == 0 && compatibleCount == 1
                    ? 1
                    : 2;
            }
        }

        if (compatiblePairCount == 0)
        {
            _settlementByPair.Remove(pair);
            return null;
        }

        // Selects CSTA windows containing at least one capture time; when the pair is unique this
        // yields exactly the one CSTA entry matching the one compatible capture.
        var compatibleCstas = cstaMatches
            .Where(window => ContainsValueInRange(
                sipTicks,
                window.LowerBoundTicks,
                window.UpperBoundTicks))
            .Select(static window => window.Entry)
            .ToArray();

        // On ambiguity every compatible candidate on both sides is retired and tombstoned, and SIP
        // waiters get "ambiguous_device_pair". Candidates that fit nothing stay pending.
        if (compatiblePairCount > 1)
        {
            _settlementByPair.Remove(pair);
            // Suppression lasts at least one window from now and is stretched to the latest expiry
            // among the retired candidates, so none of them outlives the pair's suppression.
            var suppressionExpires = now + _window;
            foreach (var sip in compatibleSips)
            {
                suppressionExpires = Max(suppressionExpires, sip.ExpiresAt);
                RemoveSip(sip);
                AddCaptureTombstone(sip.CaptureId, now);
                sip.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
                    Matched: false,
                    "ambiguous_device_pair"));
            }

            foreach (var csta in compatibleCstas)
            {
                suppressionExpires = Max(suppressionExpires, csta.ExpiresAt);
                RemoveCsta(csta);
                AddProviderTombstone(csta.Call.ProviderCallId, now);
            }

            AddAmbiguousPair(pair, suppressionExpires, now);
            return OpenScapeCstaCorrelationResult.Empty("conflict", "ambiguous_device_pair");
        }

        var sipMatch = compatibleSips[0];
        var cstaMatch = compatibleCstas[0];
        // An existing settlement is kept only if it names the same two ids, so repeated
        // evaluations never push SettleAt further out, while any change of edge restarts the delay
        // from now.
        if (!_settlementByPair.TryGetValue(pair, out var settlement)
            || !string.Equals(settlement.CaptureId, sipMatch.CaptureId, StringComparison.Ordinal)
            || !string.Equals(
                settlement.ProviderCallId,
                cstaMatch.Call.ProviderCallId,
                StringComparison.Ordinal))
        {
            settlement = new EdgeSettlement(
                sipMatch.CaptureId,
                cstaMatch.Call.ProviderCallId,
                now + _settlementDelay);
            _settlementByPair[pair] = settlement;
            // Both entries are kept alive until at least one delay after SettleAt. Example: a 2 s
            // delay starting at T settles at T+2 s and keeps the entries until T+4 s, so they
            // cannot expire before the commit.
            var ambiguitySuppressionExpires = settlement.SettleAt + _settlementDelay;
            sipMatch.ExpiresAt = Max(sipMatch.ExpiresAt, ambiguitySuppressionExpires);
            cstaMatch.ExpiresAt = Max(cstaMatch.ExpiresAt, ambiguitySuppressionExpires);
        }

        // Before SettleAt the edge is only reported; FinalizeSettled or SweepExpired must call
        // again after the delay to commit it.
        if (settlement.SettleAt > now)
        {
            return OpenScapeCstaCorrelationResult.Empty("pending", "settling_device_pair", sipMatch.Resolution.Task);
        }

        _settlementByPair.Remove(pair);
        // If active matches are still at the limit after a sweep, the edge is discarded instead of
        // committed: both ids are tombstoned, the pair is suppressed for one window, and the SIP
        // waiter gets "active_match_capacity".
        if (_matchesByCapture.Count >= _maximumPendingPerSide)
        {
            SweepExpiredLocked(now);
            if (_matchesByCapture.Count >= _maximumPendingPerSide)
            {
                RemoveSip(sipMatch);
                RemoveCsta(cstaMatch);
                AddProviderTombstone(cstaMatch.Call.ProviderCallId, now);
                AddCaptureTombstone(sipMatch.CaptureId, now);
                AddAmbiguousPair(pair, now + _window, now);
                sipMatch.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
                    Matched: false,
                    "active_match_capacity"));
                return new OpenScapeCstaCorrelationResult(
                    "capacity_rejected",
                    "active_match_capacity",
                    Array.Empty<OpenScapeCstaCorrelationUpdate>(),
                    sipMatch.Resolution.Task);
            }
        }

        RemoveSip(sipMatch);
        RemoveCsta(cstaMatch);
        var match = new MatchEntry(
            sipMatch.CaptureId,
            sipMatch.SolleViaCallId,
            sipMatch.SipCallId,
            cstaMatch.Call.ProviderCallId,
            pair,
            cstaMatch.Call,
            now + _activeMatchTtl);
        // A CSTA call that completed before the commit is reported as matched and completed but
        // never stored as an active match; tombstoning both ids makes later repeats of either side
        // ignored.
        var completedBeforeMatch = cstaMatch.Call.CompletedAt.HasValue;
        if (!completedBeforeMatch)
        {
            _matchesByCapture.Add(match.CaptureId, match);
            _matchesByProvider.Add(match.ProviderCallId, match);
            _matchesByPair.Add(match.Pair, match);
        }
        else
        {
            AddProviderTombstone(match.ProviderCallId, now);
            AddCaptureTombstone(match.CaptureId, now);
        }

        // The waiter's task resolves with the CSTA data known at commit time; later changes reach
        // callers only through updates from ObserveCsta.
        sipMatch.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
            Matched: true,
            "correlated",
            cstaMatch.Call));
        var update = new OpenScapeCstaCorrelationUpdate(
            sipMatch.CaptureId,
            sipMatch.SolleViaCallId,
            sipMatch.SipCallId,
            cstaMatch.Call,
            NewlyMatched: true,
            Completed: completedBeforeMatch,
            0);
        return new OpenScapeCstaCorrelationResult(
            "matched",
            "correlated",
            [update],
            sipMatch.Resolution.Task);
    }

    /// <summary>
    /// True when the capture time lies inside the CSTA window with both ends inclusive, the same
    /// rule the tick-based count in TryCorrelate applies.
    /// </summary>
    private bool IsTemporallyCompatible(SipEntry sip, CstaEntry csta)
    {
        var (earliest, latest) = GetCompatibilityWindow(csta);
        return sip.CapturedAt >= earliest && sip.CapturedAt <= latest;
    }

    /// <summary>
    /// The window is the recorder-link time plus or minus the capture skew, cut short at the call's
    /// completion. Example: link at 100 s with 5 s skew gives [95, 105]; completion at 102 s
    /// narrows it to [95, 102].
    /// </summary>
    private (DateTimeOffset Lower, DateTimeOffset Upper) GetCompatibilityWindow(CstaEntry csta)
    {
        var lower = csta.RecorderLinkObservedAt - _maximumCaptureSkew;
        var upper = csta.RecorderLinkObservedAt + _maximumCaptureSkew;
        if (csta.Call.CompletedAt is { } completedAt && completedAt < upper)
        {
            upper = completedAt;
        }

        return (lower, upper);
    }

    /// <summary>
    /// Binary search over an ascending array for the first index whose value is at least target;
    /// returns the array length when every value is smaller.
    /// </summary>
    private static int LowerBound(long[] values, long target)
    {
        var low = 0;
        var high = values.Length;
        while (low < high)
        {
            var middle = low + ((high - low) / 2);
            if (values[middle] < target)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>
    /// Binary search for the first index whose value is strictly greater than target, which equals
    /// the count of values at or below it.
    /// </summary>
    private static int UpperBound(long[] values, long target)
    {
        var low = 0;
        var high = values.Length;
        while (low < high)
        {
            var middle = low + ((high - low) / 2);
            if (values[middle] <= target)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>
    /// Finds the first value at or above lower and checks it does not exceed upper, so the answer
    /// is whether any value lies in [lower, upper].
    /// </summary>
    private static bool ContainsValueInRange(
        long[] sortedValues,
        long lower,
        long upper)
    {
        var index = LowerBound(sortedValues, lower);
        return index < sortedValues.Length && sortedValues[index] <= upper;
    }

    /// <summary>
    /// Uses the pair index rather than scanning every CSTA candidate, and iterates a copy because
    /// RemoveCsta edits the same set.
    /// </summary>
    private void RetireCompatibleCstaCandidates(SipEntry sip, DateTimeOffset now)
    {
        if (!_cstaByPair.TryGetValue(sip.Pair, out var cstaIds))
        {
            return;
        }

        foreach (var providerCallId in cstaIds.ToArray())
        {
            if (_pendingCsta.TryGetValue(providerCallId, out var csta)
                && IsTemporallyCompatible(sip, csta))
            {
                RemoveCsta(csta);
                AddProviderTombstone(providerCallId, now);
            }
        }
    }

    /// <summary>
    /// Applies expiry to a single pair's match and pending entries, retiring each with tombstones,
    /// and drops the pair's settlement if either side now has no pending entries. Callers ignore
    /// the returned count.
    /// </summary>
    private int PruneExpiredPairState(DevicePair pair, DateTimeOffset now)
    {
        var expired = 0;
        if (_matchesByPair.TryGetValue(pair, out var match) && match.ExpiresAt <= now)
        {
            ReleaseMatch(match, now, tombstoneProvider: true, tombstoneCapture: true);
            expired++;
        }

        if (_sipByPair.TryGetValue(pair, out var sipIds))
        {
            // Copies are iterated because RetireSip and RetireCsta remove ids from these sets.
            foreach (var captureId in sipIds.ToArray())
            {
                if (_pendingSip.TryGetValue(captureId, out var entry) && entry.ExpiresAt <= now)
                {
                    RetireSip(entry, now, "correlation_window_expired");
                    expired++;
                }
            }
        }

        if (_cstaByPair.TryGetValue(pair, out var cstaIds))
        {
            foreach (var providerCallId in cstaIds.ToArray())
            {
                if (_pendingCsta.TryGetValue(providerCallId, out var entry) && entry.ExpiresAt <= now)
                {
                    RetireCsta(entry, now);
                    expired++;
                }
            }
        }

        if (!_sipByPair.ContainsKey(pair) || !_cstaByPair.ContainsKey(pair))
        {
            _settlementByPair.Remove(pair);
        }

        return expired;
    }

    /// <summary>
    /// Full sweep of every expired pending entry and match, orphaned settlements and expired
    /// tombstones. It also reschedules the next automatic sweep, so the capacity-driven calls delay
    /// the scheduled one too.
    /// </summary>
    private int SweepExpiredLocked(DateTimeOffset now)
    {
        var expired = 0;
        foreach (var sip in _pendingSip.Values.Where(entry => entry.ExpiresAt <= now).ToArray())
        {
            RetireSip(sip, now, "correlation_window_expired");
            expired++;
        }

        foreach (var csta in _pendingCsta.Values.Where(entry => entry.ExpiresAt <= now).ToArray())
        {
            RetireCsta(csta, now);
            expired++;
        }

        foreach (var match in _matchesByCapture.Values.Where(entry => entry.ExpiresAt <= now).ToArray())
        {
            ReleaseMatch(match, now, tombstoneProvider: true, tombstoneCapture: true);
            expired++;
        }

        // A settlement survives only while both sides still have pending ids for its pair.
        foreach (var pair in _settlementByPair.Keys
                     .Where(pair => !_sipByPair.ContainsKey(pair) || !_cstaByPair.ContainsKey(pair))
                     .ToArray())
        {
            _settlementByPair.Remove(pair);
        }

        TrimProviderTombstones(now);
        TrimCaptureTombstones(now);
        TrimAmbiguousPairs(now);
        _nextCleanupAt = now + _cleanupInterval;
        return expired;
    }

    /// <summary>
    /// Called at the start of each observation so expiry runs even when nothing calls SweepExpired.
    /// </summary>
    private void SweepIfDue(DateTimeOffset now)
    {
        if (now >= _nextCleanupAt)
        {
            SweepExpiredLocked(now);
        }
    }

    /// <summary>
    /// Removes the match from all three indexes and writes the tombstones the caller asks for;
    /// pending entries and settlements are not touched.
    /// </summary>
    private void ReleaseMatch(
        MatchEntry match,
        DateTimeOffset now,
        bool tombstoneProvider,
        bool tombstoneCapture)
    {
        _matchesByCapture.Remove(match.CaptureId);
        _matchesByProvider.Remove(match.ProviderCallId);
        _matchesByPair.Remove(match.Pair);
        if (tombstoneProvider)
        {
            AddProviderTombstone(match.ProviderCallId, now);
        }

        if (tombstoneCapture)
        {
            AddCaptureTombstone(match.CaptureId, now);
        }
    }

    /// <summary>
    /// Tombstones last one window from now. If the dictionary is full and the id is new, nothing is
    /// written; instead a capacity block runs until the same expiry. Re-tombstoning an existing id
    /// refreshes its expiry and leaves an older queue entry behind as stale.
    /// </summary>
    private void AddProviderTombstone(string providerCallId, DateTimeOffset now)
    {
        var expiresAt = now + _window;
        TrimProviderTombstones(now);
        if (!_providerTombstones.ContainsKey(providerCallId)
            && _providerTombstones.Count >= _maximumPendingPerSide)
        {
            EnterSafetyGuardCapacityBlock(expiresAt);
            return;
        }

        _providerTombstones[providerCallId] = expiresAt;
        _providerTombstoneOrder.Enqueue(
            new ProviderTombstone(providerCallId, expiresAt),
            expiresAt.UtcTicks);
        TrimProviderTombstones(now);
    }

    /// <summary>
    /// Ambiguous pairs take an explicit expiry, unlike the other tombstones, and follow the same
    /// full-dictionary rule of blocking instead of storing.
    /// </summary>
    private void AddAmbiguousPair(
        DevicePair pair,
        DateTimeOffset expiresAt,
        DateTimeOffset now)
    {
        TrimAmbiguousPairs(now);
        if (!_ambiguousPairs.ContainsKey(pair)
            && _ambiguousPairs.Count >= _maximumPendingPerSide)
        {
            EnterSafetyGuardCapacityBlock(expiresAt);
            return;
        }

        _ambiguousPairs[pair] = expiresAt;
        _ambiguousPairOrder.Enqueue(
            new AmbiguousTombstone(pair, expiresAt),
            expiresAt.UtcTicks);
        TrimAmbiguousPairs(now);
    }

    /// <summary>
    /// Same behavior as AddProviderTombstone for capture ids.
    /// </summary>
    private void AddCaptureTombstone(string captureId, DateTimeOffset now)
    {
        var expiresAt = now + _window;
        TrimCaptureTombstones(now);
        if (!_captureTombstones.ContainsKey(captureId)
            && _captureTombstones.Count >= _maximumPendingPerSide)
        {
            EnterSafetyGuardCapacityBlock(expiresAt);
            return;
        }

        _captureTombstones[captureId] = expiresAt;
        _captureTombstoneOrder.Enqueue(
            new CaptureTombstone(captureId, expiresAt),
            expiresAt.UtcTicks);
        TrimCaptureTombstones(now);
    }

    /// <summary>
    /// Pops queue entries in expiry order until it reaches one that is both unexpired and still the
    /// dictionary's current value. Popped entries delete their key only if they are expired and
    /// current, so a stale entry from an earlier tombstone of a re-added key never removes the
    /// newer expiry.
    /// </summary>
    private void TrimProviderTombstones(DateTimeOffset now)
    {
        while (_providerTombstoneOrder.TryPeek(out var tombstone, out _))
        {
            var currentExpiry = _providerTombstones.TryGetValue(
                tombstone.ProviderCallId,
                out var actual);
            if (tombstone.ExpiresAt > now
                && currentExpiry
                && actual == tombstone.ExpiresAt)
            {
                break;
            }

            _providerTombstoneOrder.Dequeue();
            if (tombstone.ExpiresAt <= now
                && currentExpiry
                && actual == tombstone.ExpiresAt)
            {
                _providerTombstones.Remove(tombstone.ProviderCallId);
            }
        }

        CompactProviderTombstonesIfNeeded();
    }

    /// <summary>
    /// Same trimming rule as TrimProviderTombstones, applied to ambiguous pairs.
    /// </summary>
    private void TrimAmbiguousPairs(DateTimeOffset now)
    {
        while (_ambiguousPairOrder.TryPeek(out var tombstone, out _))
        {
            var currentExpiry = _ambiguousPairs.TryGetValue(tombstone.Pair, out var actual);
            if (tombstone.ExpiresAt > now
                && currentExpiry
                && actual == tombstone.ExpiresAt)
            {
                break;
            }

            _ambiguousPairOrder.Dequeue();
            if (tombstone.ExpiresAt <= now
                && currentExpiry
                && actual == tombstone.ExpiresAt)
            {
                _ambiguousPairs.Remove(tombstone.Pair);
            }
        }

        CompactAmbiguousPairsIfNeeded();
    }

    /// <summary>
    /// Same trimming rule as TrimProviderTombstones, applied to capture ids.
    /// </summary>
    private void TrimCaptureTombstones(DateTimeOffset now)
    {
        while (_captureTombstoneOrder.TryPeek(out var tombstone, out _))
        {
            var currentExpiry = _captureTombstones.TryGetValue(
                tombstone.CaptureId,
                out var actual);
            if (tombstone.ExpiresAt > now
                && currentExpiry
                && actual == tombstone.ExpiresAt)
            {
                break;
            }

            _captureTombstoneOrder.Dequeue();
            if (tombstone.ExpiresAt <= now
                && currentExpiry
                && actual == tombstone.ExpiresAt)
            {
                _captureTombstones.Remove(tombstone.CaptureId);
            }
        }

        CompactCaptureTombstonesIfNeeded();
    }

    /// <summary>
    /// Only ever extends the block, so overlapping triggers keep the latest end time.
    /// </summary>
    private void EnterSafetyGuardCapacityBlock(DateTimeOffset expiresAt)
    {
        if (expiresAt > _safetyGuardCapacityBlockedUntil)
        {
            _safetyGuardCapacityBlockedUntil = expiresAt;
        }
    }

    /// <summary>
    /// Besides answering, it resets an elapsed block back to MinValue.
    /// </summary>
    private bool IsSafetyGuardCapacityBlocked(DateTimeOffset now)
    {
        if (_safetyGuardCapacityBlockedUntil <= now)
        {
            _safetyGuardCapacityBlockedUntil = DateTimeOffset.MinValue;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stale entries from refreshed ids can make the queue outgrow its dictionary. Once it exceeds
    /// twice the limit, it is rebuilt from the dictionary, which holds exactly one current expiry
    /// per key.
    /// </summary>
    private void CompactProviderTombstonesIfNeeded()
    {
        if (_providerTombstoneOrder.Count <= _maximumPendingPerSide * 2L)
        {
            return;
        }

        _providerTombstoneOrder.Clear();
        foreach (var (providerCallId, expiresAt) in _providerTombstones)
        {
            _providerTombstoneOrder.Enqueue(
                new ProviderTombstone(providerCallId, expiresAt),
                expiresAt.UtcTicks);
        }
    }

    private void CompactAmbiguousPairsIfNeeded()
    {
        if (_ambiguousPairOrder.Count <= _maximumPendingPerSide * 2L)
        {
            return;
        }

        _ambiguousPairOrder.Clear();
        foreach (var (pair, expiresAt) in _ambiguousPairs)
        {
            _ambiguousPairOrder.Enqueue(
                new AmbiguousTombstone(pair, expiresAt),
                expiresAt.UtcTicks);
        }
    }

    private void CompactCaptureTombstonesIfNeeded()
    {
        if (_captureTombstoneOrder.Count <= _maximumPendingPerSide * 2L)
        {
            return;
        }

        _captureTombstoneOrder.Clear();
        foreach (var (captureId, expiresAt) in _captureTombstones)
        {
            _captureTombstoneOrder.Enqueue(
                new CaptureTombstone(captureId, expiresAt),
                expiresAt.UtcTicks);
        }
    }

    /// <summary>
    /// Suppression is active only while its expiry lies in the future; expired entries may stay in
    /// the dictionary until trimmed.
    /// </summary>
    private bool IsPairAmbiguous(DevicePair pair, DateTimeOffset now) =>
        _ambiguousPairs.TryGetValue(pair, out var expiresAt) && expiresAt > now;

    /// <summary>
    /// Both numbers must normalize to non-null values; the order matters, so (A, B) and (B, A) are
    /// different pairs.
    /// </summary>
    private bool TryBuildPair(string? source, string? destination, out DevicePair pair)
    {
        var normalizedSource = _normalizer.Normalize(source);
        var normalizedDestination = _normalizer.Normalize(destination);
        if (normalizedSource is null || normalizedDestination is null)
        {
            pair = default;
            return false;
        }

        pair = new DevicePair(normalizedSource, normalizedDestination);
        return true;
    }

    /// <summary>
    /// Removes the entry from the pending dictionary and its pair index without a tombstone or
    /// resolving its task; the callers decide both.
    /// </summary>
    private void RemoveSip(SipEntry entry)
    {
        _pendingSip.Remove(entry.CaptureId);
        RemoveIndex(_sipByPair, entry.Pair, entry.CaptureId);
    }

    private void RemoveCsta(CstaEntry entry)
    {
        _pendingCsta.Remove(entry.Call.ProviderCallId);
        RemoveIndex(_cstaByPair, entry.Pair, entry.Call.ProviderCallId);
    }

    /// <summary>
    /// Full retirement of a SIP candidate: unindexed, tombstoned for one window, and its waiter
    /// resolved as unmatched with the given reason.
    /// </summary>
    private void RetireSip(SipEntry entry, DateTimeOffset now, string reason)
    {
        RemoveSip(entry);
        AddCaptureTombstone(entry.CaptureId, now);
        entry.Resolution.TrySetResult(new OpenScapeCstaCorrelationResolution(
            Matched: false,
            reason));
    }

    /// <summary>
    /// Full retirement of a CSTA candidate; there is no waiter on this side, so only the tombstone
    /// is added.
    /// </summary>
    private void RetireCsta(CstaEntry entry, DateTimeOffset now)
    {
        RemoveCsta(entry);
        AddProviderTombstone(entry.Call.ProviderCallId, now);
    }

    /// <summary>
    /// Creates the pair's set on first use with ordinal comparison, matching the pending
    /// dictionaries' keys.
    /// </summary>
    private static void AddIndex(
        IDictionary<DevicePair, HashSet<string>> index,
        DevicePair pair,
        string id)
    {
        if (!index.TryGetValue(pair, out var ids))
        {
            ids = new HashSet<string>(StringComparer.Ordinal);
            index.Add(pair, ids);
        }

        ids.Add(id);
    }

    /// <summary>
    /// Drops the pair key once its last id is removed, keeping "key present" equivalent to "has
    /// pending ids".
    /// </summary>
    private static void RemoveIndex(
        IDictionary<DevicePair, HashSet<string>> index,
        DevicePair pair,
        string id)
    {
        if (index.TryGetValue(pair, out var ids) && ids.Remove(id) && ids.Count == 0)
        {
            index.Remove(pair);
        }
    }

    /// <summary>
    /// Returns the later of the two instants, preferring left on ties.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) =>
        left >= right ? left : right;

    /// <summary>
    /// Record-struct equality compares both strings ordinally, which is how these pairs work as
    /// dictionary keys.
    /// </summary>
    private readonly record struct DevicePair(string Source, string Destination);
    private readonly record struct ProviderTombstone(string ProviderCallId, DateTimeOffset ExpiresAt);
    private readonly record struct AmbiguousTombstone(DevicePair Pair, DateTimeOffset ExpiresAt);
    private readonly record struct CaptureTombstone(string CaptureId, DateTimeOffset ExpiresAt);
    /// <summary>
    /// The settlement key set: SettleAt is fixed when this edge is first seen unique and kept while
    /// the same two ids stay unique.
    /// </summary>
    private readonly record struct EdgeSettlement(
        string CaptureId,
        string ProviderCallId,
        DateTimeOffset SettleAt);

    /// <summary>
    /// Mutable only in ExpiresAt, which TryCorrelate can extend during settlement; capture identity
    /// and time never change once created.
    /// </summary>
    private sealed class SipEntry(
        string captureId,
        string solleViaCallId,
        string sipCallId,
        DevicePair pair,
        DateTimeOffset capturedAt,
        DateTimeOffset expiresAt)
    {
        public string CaptureId { get; } = captureId;
        public string SolleViaCallId { get; } = solleViaCallId;
        public string SipCallId { get; } = sipCallId;
        public DevicePair Pair { get; } = pair;
        public DateTimeOffset CapturedAt { get; } = capturedAt;
        public DateTimeOffset ExpiresAt { get; set; } = expiresAt;
        /// <summary>
        /// Results are set while _gate is held, so continuations are forced to run asynchronously
        /// instead of inline inside the lock.
        /// </summary>
        public TaskCompletionSource<OpenScapeCstaCorrelationResolution> Resolution { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Call is replaced on every refresh of the same provider id, while Pair and the recorder-link
    /// anchor keep their first values.
    /// </summary>
    private sealed class CstaEntry(
        OpenScapeRecordingCallData call,
        DevicePair pair,
        DateTimeOffset expiresAt)
    {
        public OpenScapeRecordingCallData Call { get; set; } = call;
        public DevicePair Pair { get; } = pair;
        /// <summary>
        /// Snapshot of the first call data's LastObservedAt; later replacements of Call do not move
        /// this anchor.
        /// </summary>
        public DateTimeOffset RecorderLinkObservedAt { get; } = call.LastObservedAt;
        public DateTimeOffset ExpiresAt { get; set; } = expiresAt;
    }

    /// <summary>
    /// Call and ExpiresAt are updated in place by later CSTA observations; the identity fields stay
    /// fixed for the match's lifetime.
    /// </summary>
    private sealed class MatchEntry(
        string captureId,
        string solleViaCallId,
        string sipCallId,
        string providerCallId,
        DevicePair pair,
        OpenScapeRecordingCallData call,
        DateTimeOffset expiresAt)
    {
        public string CaptureId { get; } = captureId;
        public string SolleViaCallId { get; } = solleViaCallId;
        public string SipCallId { get; } = sipCallId;
        public string ProviderCallId { get; } = providerCallId;
        public DevicePair Pair { get; } = pair;
        public OpenScapeRecordingCallData Call { get; set; } = call;
        public DateTimeOffset ExpiresAt { get; set; } = expiresAt;
    }

    /// <summary>
    /// Tick values are precomputed once per evaluation so the sorted start and end arrays and the
    /// range checks avoid repeated DateTimeOffset conversions.
    /// </summary>
    private readonly record struct CstaCompatibilityWindow(
        CstaEntry Entry,
        long LowerBoundTicks,
        long UpperBoundTicks);
}
