using System;
using System.Collections.Generic;
using System.Linq;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Runtime;

/// <summary>
///     Correlates downstream calls with asynchronously delivered Axon PRR records that
///     arrive in either order.
/// </summary>
/// <remarks>
///     Calls and pending PRRs are retained independently and expire separately. Capacity
///     and cleanup are explicit. A call is terminal once correlated; callers must create
///     a new call for a new correlation identifier.
/// </remarks>
public sealed class PrrCorrelationIndex<TValue> where TValue : class
{
    readonly Dictionary<Key, Entry> _calls;
    readonly object _gate = new();
    readonly Dictionary<Key, PendingEntry> _pending;
    readonly PrrCallCorrelationOptions _options;
    readonly StringComparer _scopeComparer;
    readonly TimeProvider _timeProvider;

    /// <summary>
    ///     Initializes an empty correlation index.
    /// </summary>
    public PrrCorrelationIndex(PrrCallCorrelationOptions? options = null, TimeProvider? timeProvider = null)
        : this(options, timeProvider, StringComparer.OrdinalIgnoreCase)
    {
    }

    internal PrrCorrelationIndex(PrrCallCorrelationOptions? options, TimeProvider? timeProvider,
        StringComparer scopeComparer)
    {
        ArgumentNullException.ThrowIfNull(scopeComparer);
        _options = options ?? new PrrCallCorrelationOptions();
        _options.Validate();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _scopeComparer = scopeComparer;
        KeyComparer keyComparer = new(scopeComparer);
        _calls = new Dictionary<Key, Entry>(keyComparer);
        _pending = new Dictionary<Key, PendingEntry>(keyComparer);
    }

    /// <summary>
    ///     Gets the number of unexpired pending records retained for later delivery.
    /// </summary>
    public int PendingCount
    {
        get
        {
            lock (_gate)
            {
                TrimCore(_timeProvider.GetUtcNow());
                return _pending.Count;
            }
        }
    }

    /// <summary>
    ///     Gets the number of unexpired correlation entries, including terminal results.
    /// </summary>
    public int CallCount
    {
        get
        {
            lock (_gate)
            {
                TrimCore(_timeProvider.GetUtcNow());
                return _calls.Count;
            }
        }
    }

    public bool ContainsPending(string cncId, string correlationId)
    {
        Key key = Key.Create(cncId, correlationId);
        lock (_gate)
        {
            TrimCore(_timeProvider.GetUtcNow());
            return _pending.ContainsKey(key);
        }
    }

    /// <summary>
    ///     Registers a call result and merges any pending PRR for exact attachment by the
    ///     caller. Reregistering the same associated value updates its correlation
    ///     expiry without consuming a second pending slot.
    /// </summary>
    public PrrCorrelationIndexResult<TValue> Register(string cncId, string correlationId, TValue value,
        DateTimeOffset? expiresAtUtc = null)
    {
        return RegisterCore(cncId, correlationId, value, expiresAtUtc, true);
    }

    /// <summary>
    ///     Registers a result while leaving the merged pending record indexed for direct
    ///     destination copies until the caller explicitly acknowledges its atomic handoff.
    /// </summary>
    internal PrrCorrelationIndexResult<TValue> RegisterRetainingPending(string cncId, string correlationId,
        TValue value, DateTimeOffset? expiresAtUtc = null)
    {
        return RegisterCore(cncId, correlationId, value, expiresAtUtc, false);
    }

    private PrrCorrelationIndexResult<TValue> RegisterCore(string cncId, string correlationId, TValue value,
        DateTimeOffset? expiresAtUtc, bool consumePending)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cncId);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);
        ArgumentNullException.ThrowIfNull(value);
        Key key = Key.Create(cncId, correlationId);

        lock (_gate)
        {
            TrimCore(_timeProvider.GetUtcNow());
            // A key whose pending record is still attached to a call but whose call entry is gone
            // (a call expired or was removed by scope while the handoff was unacknowledged) is
            // refused. Registering again would attach a second call to a record still awaiting
            // acknowledgement.
            if (!_calls.ContainsKey(key) && _pending.TryGetValue(key, out PendingEntry existingPending) &&
                existingPending.AttachedCall is not null)
                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.CapacityExceeded);

            if (!_calls.ContainsKey(key) && _calls.Count >= _options.MaximumCalls)
                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.CapacityExceeded);

            // This overwrites any existing entry for the key, so reregistering replaces the value
            // and expiry without counting against MaximumCalls twice.
            _calls[key] = new Entry(value, expiresAtUtc);
            if (_pending.TryGetValue(key, out PendingEntry pending))
            {
                if (consumePending)
                    _pending.Remove(key);
                else
                    _pending[key] = pending with
                    {
                        ExpiresAtUtc = null,
                        AttachedCall = value
                    };

                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.Correlated, value,
                    pending.Record);
            }

            return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.Correlated, value);
        }
    }

    internal bool AcknowledgePending(string cncId, string correlationId, AxonPrrRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Key key = Key.Create(cncId, correlationId);
        lock (_gate)
        {
            TrimCore(_timeProvider.GetUtcNow());
            // Removal needs the very instance handed out earlier. A record merged or replaced
            // since then is a different reference and stays pending.
            return _pending.TryGetValue(key, out PendingEntry pending) &&
                   ReferenceEquals(pending.Record, record) &&
                   _pending.Remove(key);
        }
    }

    internal IReadOnlyList<(TValue Value, AxonPrrRecord Record)> GetCorrelatedPending()
    {
        lock (_gate)
        {
            TrimCore(_timeProvider.GetUtcNow());
            List<(TValue Value, AxonPrrRecord Record)> correlated = [];
            foreach ((Key key, PendingEntry pending) in _pending)
            {
                // A live call entry wins over AttachedCall, because TryReplace may have changed
                // the call value after attachment.
                if (_calls.TryGetValue(key, out Entry entry))
                {
                    correlated.Add((entry.Value, pending.Record));
                    continue;
                }

                // The call entry may have expired while the record is still awaiting
                // acknowledgement, so the attached value is used as a fallback.
                if (pending.AttachedCall is not null)
                    correlated.Add((pending.AttachedCall, pending.Record));
            }

            return correlated;
        }
    }

    /// <summary>
    ///     Records a PRR for a correlation id. Duplicate correlation ids and full pending
    ///     capacity return explicit scenarios rather than evicting existing records.
    /// </summary>
    public PrrCorrelationIndexResult<TValue> Submit(string cncId, string correlationId, AxonPrrRecord record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cncId);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);
        ArgumentNullException.ThrowIfNull(record);

        DateTimeOffset now = _timeProvider.GetUtcNow();
        Key key = Key.Create(cncId, correlationId);

        lock (_gate)
        {
            TrimCore(now);
            // A PRR for an already registered call is returned as correlated without being stored.
            // The caller gets the incoming record, not a merge with earlier ones.
            if (_calls.TryGetValue(key, out Entry entry))
                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.Correlated, entry.Value,
                    record);

            // An attached record is mid-handoff. Merging into it would change a record the caller
            // is about to acknowledge by reference.
            if (_pending.TryGetValue(key, out PendingEntry pending) && pending.AttachedCall is not null)
                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.CapacityExceeded,
                    attachedRecord: record);

            // The count check applies only to new keys. A merge into an existing key never needs
            // another slot, and nothing is evicted to make room.
            if (!_pending.ContainsKey(key) && _pending.Count >= _options.MaximumPendingRecords)
                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.CapacityExceeded,
                    attachedRecord: record);

            AxonPrrRecord pendingRecord = _pending.TryGetValue(key, out PendingEntry existingPending)
                ? MergePending(existingPending.Record, record)
                : record;
            // The limit is checked on the merged result, so repeated small submissions for one
            // call are rejected once their combined distinct timestamps exceed it. The existing
            // pending record is left unchanged.
            if (pendingRecord.Locations.Count > _options.MaximumPendingLocationsPerCall)
                return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.CapacityExceeded,
                    attachedRecord: record);

            // Each accepted submission restarts retention from now. For example, a 30 s retention
            // with a second report 20 s later keeps the merged record until 50 s.
            _pending[key] = new PendingEntry(pendingRecord, now + _options.PendingRecordRetention);
            return new PrrCorrelationIndexResult<TValue>(PrrCorrelationDisposition.Pending,
                attachedRecord: record);
        }
    }

    /// <summary>
    ///     Gets the value associated with a non-expired correlation result.
    /// </summary>
    public bool TryGet(string cncId, string correlationId, out TValue? value)
    {
        Key key = Key.Create(cncId, correlationId);
        lock (_gate)
        {
            TrimCore(_timeProvider.GetUtcNow());
            if (_calls.TryGetValue(key, out Entry entry))
            {
                value = entry.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    ///     Atomically replaces a non-expired correlation value only when the
    ///     caller-supplied predicate accepts it. This prevents a slow
    ///     descriptor/reservation path from overwriting a fast PRR that completed earlier,
    ///     while still allowing queued work to replace a provisional not-captioned
    ///     transport result from the same PRR.
    /// </summary>
    public bool TryReplace(string cncId, string correlationId, Predicate<TValue> expected, TValue replacement,
        DateTimeOffset? expiresAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(replacement);
        Key key = Key.Create(cncId, correlationId);
        lock (_gate)
        {
            TrimCore(_timeProvider.GetUtcNow());
            // The predicate runs under the lock, so it must not call back into this index; the
            // lock is not reentrant across the wait it would need.
            if (!_calls.TryGetValue(key, out Entry entry) || !expected(entry.Value))
                return false;

            // The expiry is replaced, not kept. Passing null makes the entry never expire.
            _calls[key] = new Entry(replacement, expiresAtUtc);
            if (_pending.TryGetValue(key, out PendingEntry pending) && pending.AttachedCall is not null)
                _pending[key] = pending with { AttachedCall = replacement };

            return true;
        }
    }

    /// <summary>
    ///     Removes all expired call and pending PRR reservations. This is safe to call
    ///     periodically from a background maintenance loop.
    /// </summary>
    public int CleanupExpired()
    {
        lock (_gate)
        {
            return TrimCore(_timeProvider.GetUtcNow());
        }
    }

    /// <summary>
    ///     Removes every pending and completed correlation retained by this index.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _calls.Clear();
            _pending.Clear();
        }
    }

    /// <summary>
    ///     Removes only entries created for one UDG publish-point/tenant scope.
    /// </summary>
    public void RemoveScope(string cncId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cncId);
        lock (_gate)
        {
            // Keys are copied with ToArray before removal because a Dictionary cannot be modified
            // while its key collection is being enumerated.
            foreach (Key key in _calls.Keys
                         .Where(key => _scopeComparer.Equals(key.CncId, cncId))
                         .ToArray())
                _calls.Remove(key);

            foreach (Key key in _pending.Keys
                         .Where(key => _scopeComparer.Equals(key.CncId, cncId))
                         .ToArray())
                _pending.Remove(key);
        }
    }

    /// <summary>
    /// Every public read and write trims first, so counts and lookups never see an entry whose
    /// expiry is at or before now. Null expiries are never removed here. The return value is the
    /// total of removed calls and pending records.
    /// </summary>
    int TrimCore(DateTimeOffset now)
    {
        int removed = 0;
        foreach ((Key key, Entry entry) in _calls.ToArray())
            if (entry.ExpiresAtUtc <= now)
                removed += _calls.Remove(key) ? 1 : 0;

        foreach ((Key key, PendingEntry entry) in _pending.ToArray())
            if (entry.ExpiresAtUtc <= now)
                removed += _pending.Remove(key) ? 1 : 0;

        return removed;
    }

    static AxonPrrRecord MergePending(AxonPrrRecord existing, AxonPrrRecord incoming)
    {
        DateTimeOffset? existingLatest = existing.Locations.MaxBy(location => location.SourceTimestamp)
            ?.SourceTimestamp;
        DateTimeOffset? incomingLatest = incoming.Locations.MaxBy(location => location.SourceTimestamp)
            ?.SourceTimestamp;
        // The record whose latest located timestamp is later wins. Ties, and an incoming record
        // without timestamps, keep the existing one.
        AxonPrrRecord newest = incomingLatest is not null &&
                               (existingLatest is null || incomingLatest > existingLatest)
            ? incoming
            : existing;
        AxonPrrRecord oldest = ReferenceEquals(newest, incoming) ? existing : incoming;
        // Locations without a SourceTimestamp are dropped, and duplicates by UTC instant keep the
        // first seen, existing before incoming. For example, 10:00Z and 12:00+02:00 collapse into
        // one. The result is ordered oldest first.
        LocationRecord[] locations = existing.Locations.Concat(incoming.Locations)
            .Where(location => location.SourceTimestamp is not null)
            .GroupBy(location => location.SourceTimestamp!.Value.UtcTicks)
            .OrderBy(group => group.Key)
            .Select(group => group.First())
            .ToArray();
        // Metadata keys from the newer record overwrite the older ones case-insensitively,
        // regardless of the comparers the records used.
        Dictionary<string, string> metadata = new(oldest.Metadata, StringComparer.OrdinalIgnoreCase);
        foreach ((string key, string value) in newest.Metadata)
            metadata[key] = value;

        // Scalar fields fall back to the older record only when the newer one has null. An empty
        // string still wins.
        return newest with
        {
            Ani = newest.Ani ?? oldest.Ani,
            CpeUserName = newest.CpeUserName ?? oldest.CpeUserName,
            CpeStationName = newest.CpeStationName ?? oldest.CpeStationName,
            Metadata = metadata,
            Locations = locations
        };
    }

    readonly record struct Key(string CncId, string CorrelationId)
    {
        public static Key Create(string cncId, string correlationId)
        {
            // Keys are trimmed so that padded identifiers match. Arguments are not null-checked
            // here, so a null id throws NullReferenceException in the methods that skip
            // validation.
            return new Key(cncId.Trim(), correlationId.Trim());
        }
    }

    sealed class KeyComparer(StringComparer scopeComparer) : IEqualityComparer<Key>
    {
        public bool Equals(Key x, Key y)
        {
            // Only the scope uses the injected comparer. Correlation ids always compare ordinal
            // ignoring case, and the hash must use the same comparers to stay consistent with
            // Equals.
            return scopeComparer.Equals(x.CncId, y.CncId) &&
                   string.Equals(x.CorrelationId, y.CorrelationId, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(Key value)
        {
            return HashCode.Combine(scopeComparer.GetHashCode(value.CncId),
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.CorrelationId));
        }
    }

    sealed record Entry(TValue Value, DateTimeOffset? ExpiresAtUtc);

    sealed record PendingEntry(AxonPrrRecord Record, DateTimeOffset? ExpiresAtUtc, TValue? AttachedCall = null);
}
