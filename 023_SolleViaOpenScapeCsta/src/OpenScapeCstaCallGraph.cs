/*
 * Keeps in-memory CSTA call state: original calls, the recorder calls linked to them,
 * half-finished join transactions keyed by association and token, and agent identities that arrive
 * before the call has reported the matching device. Every public member takes one lock. Apply and
 * ApplyAgentIdentity first run an expiry sweep when the cleanup interval has passed, then hand off
 * to handlers that return an outcome, a reason string and, when a call entry exists, a snapshot of
 * it. A JoinCall and its JoinCallResponse may arrive in either order, so the first half waits in a
 * transaction entry until the second half supplies the other call id, and LinkCalls then records
 * the link in both directions. Calls, recorder calls, transactions and pending identities are each
 * capped, and a full map is swept (calls may also lose their oldest completed entry) before the
 * request is rejected as CapacityRejected.
 */
namespace SolleVia.OpenScape.Csta;

internal sealed class OpenScapeCstaCallGraph
{
    /// <summary>
    /// Guards every map and scheduling field below. Each public member locks it, and every private
    /// method assumes the caller already holds it.
    /// </summary>
    private readonly object _gate;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Original calls by call id, compared ordinally. A cleared call stays here with CompletedAt
    /// set, so late events for it can be reported as conflicts, until the completed-call TTL or an
    /// eviction removes it.
    /// </summary>
    private readonly Dictionary<string, CallEntry> _calls;
    /// <summary>
    /// Recorder calls by recorder call id. An entry can exist before it is linked, for example from
    /// a ServiceInitiatedEvent with no related call id.
    /// </summary>
    private readonly Dictionary<string, RecorderEntry> _recorderCalls;
    /// <summary>
    /// Reverse link from recorder call id to original call id, written only by LinkCalls. Handlers
    /// check it to see whether a recorder call is linked, whether or not a RecorderEntry exists for
    /// it.
    /// </summary>
    private readonly Dictionary<string, string> _originalCallByRecorderCall;
    /// <summary>
    /// Agent identities waiting for an established event that lists their device on the call. They
    /// leave either when ApplyPendingAgentIdentities consumes them or when their TTL runs out.
    /// </summary>
    private readonly Dictionary<AgentIdentityKey, PendingAgentIdentity> _pendingAgentIdentities;
    /// <summary>
    /// Pending join pairings. Each entry holds the join half, the response half, or both until
    /// LinkCalls finishes the pairing and the entry is removed.
    /// </summary>
    private readonly Dictionary<TransactionKey, TransactionEntry> _transactions;
    /// <summary>
    /// Secondary index from either call id of a transaction to its keys, so all transactions for a
    /// call can be dropped without a scan. AddTransaction and RemoveTransaction keep it in step,
    /// and empty sets are removed.
    /// </summary>
    private readonly Dictionary<string, HashSet<TransactionKey>> _transactionKeysByCallId;
    /// <summary>
    /// Secondary index by association, used by EndAssociation to drop every transaction of one
    /// association at once.
    /// </summary>
    private readonly Dictionary<OpenScapeCstaAssociationScope, HashSet<TransactionKey>> _transactionKeysByAssociation;
    private readonly TimeSpan _callStateTtl;
    /// <summary>
    /// Applies to calls that have a CompletedAtProcessing time and is measured from that time.
    /// _callStateTtl applies to active calls and is measured from their last touch.
    /// </summary>
    private readonly TimeSpan _completedCallStateTtl;
    /// <summary>
    /// Shared by transactions, which are measured from their last touch, and pending agent
    /// identities, which are measured from their first arrival.
    /// </summary>
    private readonly TimeSpan _pendingTransactionTtl;
    private readonly TimeSpan _cleanupInterval;
    private readonly int _maximumCalls;
    private readonly int _maximumPendingTransactions;
    /// <summary>
    /// Pending agent identities have their own count but take their limit from the MaximumCalls
    /// option, as the constructor shows.
    /// </summary>
    private readonly int _maximumPendingAgentIdentities;
    /// <summary>
    /// Next processing time at which Apply or ApplyAgentIdentity runs a sweep. Starting at MinValue
    /// makes the first message sweep.
    /// </summary>
    private DateTimeOffset _nextCleanupAt;
    /// <summary>
    /// Earliest time any pending agent identity can expire, or MaxValue when none is pending. When
    /// the pending map is full it lets ApplyAgentIdentity skip a sweep that could not yet free a
    /// slot.
    /// </summary>
    private DateTimeOffset _nextAgentIdentityCapacitySweepAt;
    /// <summary>
    /// Increases by one for each pending identity added, so identities can later be applied in the
    /// order they arrived.
    /// </summary>
    private long _nextAgentIdentityOrder;

    /// <summary>
    /// TTL options are read as whole seconds. With no TimeProvider given the system clock is used,
    /// and a test clock can be passed to drive expiry.
    /// </summary>
    public OpenScapeCstaCallGraph(OpenScapeCstaProcessorOptions options, TimeProvider? timeProvider = null)
    {
        _gate = new object();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _calls = new Dictionary<string, CallEntry>(StringComparer.Ordinal);
        _recorderCalls = new Dictionary<string, RecorderEntry>(StringComparer.Ordinal);
        _originalCallByRecorderCall = new Dictionary<string, string>(StringComparer.Ordinal);
        // The struct keys use default equality, which compares their string members ordinally,
        // like the maps keyed by plain strings.
        _pendingAgentIdentities = [];
        _transactions = [];
        _transactionKeysByCallId = new Dictionary<string, HashSet<TransactionKey>>(StringComparer.Ordinal);
        _transactionKeysByAssociation = [];
        _callStateTtl = TimeSpan.FromSeconds(options.CallStateTtlSeconds);
        _completedCallStateTtl = TimeSpan.FromSeconds(options.CompletedCallStateTtlSeconds);
        _pendingTransactionTtl = TimeSpan.FromSeconds(options.PendingTransactionTtlSeconds);
        _cleanupInterval = TimeSpan.FromSeconds(options.CleanupIntervalSeconds);
        _maximumCalls = options.MaximumCalls;
        _maximumPendingTransactions = options.MaximumPendingTransactions;
        // Recorder calls are also checked against _maximumCalls in EnsureRecorderCallCapacity, so
        // this one option sets three of the limits.
        _maximumPendingAgentIdentities = options.MaximumCalls;
        _nextCleanupAt = DateTimeOffset.MinValue;
        // MaxValue means no pending identity is waiting to expire, so a capacity check cannot
        // trigger a sweep yet.
        _nextAgentIdentityCapacitySweepAt = DateTimeOffset.MaxValue;
    }

    /// <summary>
    /// Entry point for parsed messages. The clock is read once so the sweep and the handler agree
    /// on "now", and the whole update runs under the lock so a message's changes to several maps
    /// are never seen half done.
    /// </summary>
    public OpenScapeCstaStateResult Apply(OpenScapeCstaMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        lock (_gate)
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            // Time gate: sweeping scans every map, so it runs at most once per cleanup interval
            // here. SweepExpired and the capacity paths can still force one in between.
            if (now >= _nextCleanupAt)
            {
                _ = SweepExpiredLocked(now);
            }

            // ClearConnection is the request and leaves state alone. The call is only marked
            // complete when the matching ConnectionClearedEvent arrives, and every type without a
            // case here is ignored.
            return message.Type switch
            {
                OpenScapeCstaMessageType.EstablishedEvent => ApplyEstablished(message, now),
                OpenScapeCstaMessageType.JoinCall => ApplyJoin(message, now),
                OpenScapeCstaMessageType.JoinCallResponse => ApplyJoinResponse(message, now),
                OpenScapeCstaMessageType.ServiceInitiatedEvent => ApplyRecorderEvent(message, now),
                OpenScapeCstaMessageType.HeldEvent or OpenScapeCstaMessageType.RetrievedEvent => ApplyRelationshipEvent(message, now),
                OpenScapeCstaMessageType.ConnectionClearedEvent => ApplyClear(message, now),
                OpenScapeCstaMessageType.ClearConnection => new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Ignored, "clear_request", null),
                _ => new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Ignored, "unsupported_event", null),
            };
        }
    }

    /// <summary>
    /// Attaches an agent id to a call. When the call has already reported the device it is applied
    /// at once. Otherwise the identity is held under (call id, device) until ApplyEstablished
    /// observes that device on that call.
    /// </summary>
    public OpenScapeCstaStateResult ApplyAgentIdentity(OpenScapeAgentIdentityObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (_gate)
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            if (now >= _nextCleanupAt)
            {
                _ = SweepExpiredLocked(now);
            }

            AgentIdentityKey key = new(observation.CallId, observation.Device);
            // A completed call takes no new identity, and the reason lets the caller tell this
            // apart from an unknown call.
            if (_calls.TryGetValue(observation.CallId, out CallEntry? call)
                && call.CompletedAt is not null)
            {
                return Result(OpenScapeCstaStateOutcome.Ignored, "agent_identity_completed", call);
            }

            // The device has already appeared on this call, so nothing needs to wait.
            // ApplyAgentIdentityToCall decides between Applied, Duplicate and Conflict.
            if (call is not null
                && call.ObservedCstaDevices.Contains(observation.Device))
            {
                return ApplyAgentIdentityToCall(call, observation);
            }

            if (_pendingAgentIdentities.TryGetValue(key, out PendingAgentIdentity? pending))
            {
                // The timed sweep may not have run since this entry's TTL passed. An expired entry
                // is dropped here and the new observation is not stored either.
                if (now - pending.FirstSeenAt >= _pendingTransactionTtl)
                {
                    _ = _pendingAgentIdentities.Remove(key);
                    return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Ignored, "agent_identity_expired", null);
                }

                // Moves the stored capture time back if this copy was captured earlier.
                // FirstSeenAt is not changed, so repeated copies do not extend the TTL.
                pending.Touch(observation.CaptureTimestamp);
                // Two different agent ids for one call and device. The first id is kept and the
                // entry is flagged, and ApplyPendingAgentIdentities later passes the flag on to
                // the call.
                if (!StringComparer.Ordinal.Equals(pending.AgentId, observation.AgentId))
                {
                    pending.Ambiguous = true;
                    return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Conflict, "agent_identity_conflict", null);
                }

                return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Duplicate, "agent_identity_pending_duplicate", null);
            }

            if (_pendingAgentIdentities.Count >= _maximumPendingAgentIdentities)
            {
                // A sweep can only free a pending identity once the earliest one has expired.
                // Before that moment the map stays full and the request is rejected without
                // scanning.
                if (now >= _nextAgentIdentityCapacitySweepAt)
                {
                    _ = SweepExpiredLocked(now);
                }

                if (_pendingAgentIdentities.Count >= _maximumPendingAgentIdentities)
                {
                    return CapacityRejected("agent_identity_capacity");
                }
            }

            _pendingAgentIdentities.Add(
                key,
                new PendingAgentIdentity(
                    observation.AgentId,
                    observation.CaptureTimestamp,
                    now,
                    _nextAgentIdentityOrder++));
            // Keeps the earliest expiry among pending entries. Example: with a 30 s TTL, an entry
            // added at t=100 s expires at 130 s, and this lowers the cached time only if it was
            // later than 130 s.
            DateTimeOffset cachedExpirationTime = now + _pendingTransactionTtl;
            if (cachedExpirationTime < _nextAgentIdentityCapacitySweepAt)
            {
                _nextAgentIdentityCapacitySweepAt = cachedExpirationTime;
            }

            return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Ignored, "agent_identity_pending", null);
        }
    }

    /// <summary>
    /// Returns a snapshot copy, so the caller never holds a live CallEntry outside the lock.
    /// Completed calls that have not expired are still found.
    /// </summary>
    public bool TryGetCall(string originalCallId, out OpenScapeCstaCallSnapshot? snapshot)
    {
        lock (_gate)
        {
            if (_calls.TryGetValue(originalCallId, out CallEntry? entry))
            {
                snapshot = entry.Snapshot();
                return true;
            }

            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// Only calls without CompletedAt are returned. Cleared calls that are kept for conflict
    /// detection are left out.
    /// </summary>
    public IReadOnlyList<OpenScapeCstaCallSnapshot> GetActiveCalls()
    {
        lock (_gate)
        {
            return _calls.Values
                .Where(entry => entry.CompletedAt is null)
                .Select(entry => entry.Snapshot())
                .ToArray();
        }
    }

    /// <summary>
    /// Answers from the reverse link map, so it succeeds only after LinkCalls has run and only
    /// until the link is released by clear, sweep or eviction.
    /// </summary>
    public bool TryGetOriginalCallId(string recorderCallId, out string? originalCallId)
    {
        lock (_gate)
        {
            return _originalCallByRecorderCall.TryGetValue(recorderCallId, out originalCallId);
        }
    }

    /// <summary>
    /// Counts calls, recorder calls and transactions. Pending agent identities are not part of the
    /// result.
    /// </summary>
    public OpenScapeCstaGraphCounts GetCounts()
    {
        lock (_gate)
        {
            return new OpenScapeCstaGraphCounts(
                _calls.Count,
                _recorderCalls.Count,
                _transactions.Count);
        }
    }

    /// <summary>
    /// Forces a sweep whatever _nextCleanupAt says. The sweep also moves the next timed sweep one
    /// interval ahead.
    /// </summary>
    public OpenScapeCstaExpirationCounts SweepExpired()
    {
        lock (_gate)
        {
            return SweepExpiredLocked(_timeProvider.GetUtcNow());
        }
    }

    /// <summary>
    /// Drops every transaction recorded under the association and returns how many there were, or 0
    /// when the association has none. Calls and recorder links are left alone.
    /// </summary>
    public int EndAssociation(OpenScapeCstaAssociationScope association)
    {
        ArgumentNullException.ThrowIfNull(association);
        lock (_gate)
        {
            if (!_transactionKeysByAssociation.TryGetValue(association, out HashSet<TransactionKey>? keys))
            {
                return 0;
            }

            // Copied first because RemoveTransaction edits this same set and deletes it from the
            // index once it is empty.
            TransactionKey[] keysToRemove = [.. keys];
            foreach (TransactionKey key in keysToRemove)
            {
                _ = RemoveTransaction(key);
            }

            return keysToRemove.Length;
        }
    }

    /// <summary>
    /// Creates or updates the original call from an established event. It merges the new metadata
    /// over the old, records every device number seen, applies pending agent identities for those
    /// devices, and reports Duplicate only when nothing changed.
    /// </summary>
    private OpenScapeCstaStateResult ApplyEstablished(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        EntryResult<CallEntry> entryResult = GetOrCreateOriginalCall(message.CallId, message.CaptureTimestamp, now);
        // GetOrCreateOriginalCall returns a null entry only when the call map is full even after a
        // sweep and an attempt to evict a completed call.
        if (entryResult.Entry is null)
        {
            return CapacityRejected("call_capacity");
        }

        CallEntry call = entryResult.Entry;
        if (call.CompletedAt is not null)
        {
            return CompletedCallConflict(call);
        }

        string? callerNumber = message.CallingDevice?.PrimaryNumber;
        string? callerName = message.CallingDevice?.DisplayName;
        string? calledNumber = message.CalledDevice?.PrimaryNumber;
        // The called device's display name is stored as the queue or skill name. The agent
        // extension comes from the answering device, or from the parsed connection device id when
        // there is no answering device.
        string? queueOrSkillName = message.CalledDevice?.DisplayName;
        string? calledDisplayNumber = message.CalledDevice?.DisplayNumber;
        string? lastRedirectionNumber = message.LastRedirectionDevice?.PrimaryNumber;
        string? lastRedirectionName = message.LastRedirectionDevice?.DisplayName;
        string? lastRedirectionDisplayNumber = message.LastRedirectionDevice?.DisplayNumber;
        string? networkCalledNumber = message.NetworkCalledDevice?.PrimaryNumber;
        string? agentExtension = message.AnsweringDevice?.PrimaryNumber
            ?? OpenScapeCstaParser.ParseDevice(message.ConnectionDeviceId)?.PrimaryNumber;
        OpenScapeCstaCallMetadata observedMetadata = new(
            callerNumber,
            callerName,
            calledNumber,
            queueOrSkillName,
            calledDisplayNumber,
            lastRedirectionNumber,
            lastRedirectionName,
            lastRedirectionDisplayNumber,
            networkCalledNumber,
            agentExtension,
            message.LocalConnectionInfo,
            message.Direction,
            message.Cause,
            message.CaptureTimestamp);
        OpenScapeCstaCallMetadata mergedMetadata = MergeEstablishedMetadata(
            call.Metadata,
            observedMetadata);

        // A message without a monitor cross-reference keeps the one already stored, so a later
        // sparse event does not erase it.
        string? monitorCrossRefId = message.MonitorCrossRefId ?? call.MonitorCrossRefId;
        // Every device number is kept so that pending identities keyed by (call id, device) can
        // match. Blank numbers are skipped by AddObservedDevice.
        AddObservedDevice(call, message.AnsweringDevice?.PrimaryNumber);
        AddObservedDevice(call, message.CallingDevice?.PrimaryNumber);
        AddObservedDevice(call, message.CalledDevice?.PrimaryNumber);
        AddObservedDevice(
            call,
            OpenScapeCstaParser.ParseDevice(message.ConnectionDeviceId)?.PrimaryNumber);
        // Runs after the devices are recorded, so identities that were waiting for any of this
        // message's devices are applied in this same call.
        bool pendingAgentIdentitiesApplied = ApplyPendingAgentIdentities(call);

        // Relies on record equality of the metadata. Example: a repeated event with the same
        // fields merges to an equal record, because EstablishedAt is kept from the first event, so
        // the result is Duplicate unless a cross-ref or identity changed.
        bool duplicate = !entryResult.Created
            && call.Metadata == mergedMetadata
            && StringComparer.Ordinal.Equals(call.MonitorCrossRefId, monitorCrossRefId)
            && !pendingAgentIdentitiesApplied;
        if (!duplicate)
        {
            call.Metadata = mergedMetadata;
            call.MonitorCrossRefId = monitorCrossRefId;
        }

        // Touched even on a duplicate, which keeps an active call alive against the call-state
        // TTL.
        call.Touch(message.CaptureTimestamp, now);
        return Result(
            duplicate ? OpenScapeCstaStateOutcome.Duplicate : OpenScapeCstaStateOutcome.Applied,
            duplicate ? "duplicate_established" : "established",
            call);
    }

    /// <summary>
    /// Fields from the new event win, and null fields fall back to stored values. Example: an
    /// earlier CallerName "A" and a new event with no caller name give "A". EstablishedAt always
    /// stays at the first event's capture time.
    /// </summary>
    private static OpenScapeCstaCallMetadata MergeEstablishedMetadata(
        OpenScapeCstaCallMetadata? existing,
        OpenScapeCstaCallMetadata observed)
    {
        if (existing is null)
        {
            return observed;
        }

        return observed with
        {
            CallerNumber = observed.CallerNumber ?? existing.CallerNumber,
            CallerName = observed.CallerName ?? existing.CallerName,
            CalledNumber = observed.CalledNumber ?? existing.CalledNumber,
            QueueOrSkillName = observed.QueueOrSkillName ?? existing.QueueOrSkillName,
            CalledDisplayNumber = observed.CalledDisplayNumber ?? existing.CalledDisplayNumber,
            LastRedirectionNumber = observed.LastRedirectionNumber ?? existing.LastRedirectionNumber,
            LastRedirectionName = observed.LastRedirectionName ?? existing.LastRedirectionName,
            LastRedirectionDisplayNumber = observed.LastRedirectionDisplayNumber ?? existing.LastRedirectionDisplayNumber,
            NetworkCalledNumber = observed.NetworkCalledNumber ?? existing.NetworkCalledNumber,
            AgentExtension = observed.AgentExtension ?? existing.AgentExtension,
            LocalConnectionInfo = observed.LocalConnectionInfo ?? existing.LocalConnectionInfo,
            Direction = observed.Direction ?? existing.Direction,
            Cause = observed.Cause ?? existing.Cause,
            EstablishedAt = existing.EstablishedAt
        };
    }

    /// <summary>
    /// The set is ordinal and ignores repeats, so adding a device number twice has no effect.
    /// </summary>
    private static void AddObservedDevice(CallEntry call, string? device)
    {
        if (!string.IsNullOrWhiteSpace(device))
        {
            _ = call.ObservedCstaDevices.Add(device);
        }
    }

    /// <summary>
    /// Takes every pending identity whose key matches this call and one of its observed devices out
    /// of the map, then applies them in arrival order. Returns true when the call's agent id or
    /// ambiguity flag changed.
    /// </summary>
    private bool ApplyPendingAgentIdentities(CallEntry call)
    {
        bool changed = false;
        List<(string Device, PendingAgentIdentity Pending)> matches = [];
        foreach (string device in call.ObservedCstaDevices)
        {
            AgentIdentityKey key = new(call.OriginalCallId, device);
            if (_pendingAgentIdentities.Remove(key, out PendingAgentIdentity? pending))
            {
                matches.Add((device, pending));
            }
        }

        // Arrival order settles which agent id wins. Example: device Y's entry (order 3, agent
        // "b") is applied before device X's (order 5, agent "a"), so the call gets "b" and "a"
        // marks it ambiguous.
        foreach ((string device, PendingAgentIdentity pending) in matches.OrderBy(item => item.Pending.ArrivalOrder))
        {
            OpenScapeCstaStateOutcome observationKind = ApplyAgentIdentityToCall(
                call,
                new OpenScapeAgentIdentityObservation(
                    call.OriginalCallId,
                    device,
                    pending.AgentId,
                    pending.CaptureTimestamp)).Outcome;
            // Both Applied and Conflict count as a change. Only a repeat of the same agent id does
            // not.
            changed |= observationKind != OpenScapeCstaStateOutcome.Duplicate;
            // A pending entry that already saw two agent ids marks the call ambiguous, even if its
            // own kept id matched.
            if (pending.Ambiguous)
            {
                changed |= !call.AgentIdentityAmbiguous;
                call.AgentIdentityAmbiguous = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// The first agent id assigned is kept. The same id again is a Duplicate, and a different id
    /// only sets the ambiguity flag, leaving the stored id as it was.
    /// </summary>
    private static OpenScapeCstaStateResult ApplyAgentIdentityToCall(
        CallEntry call,
        OpenScapeAgentIdentityObservation observation)
    {
        if (call.AgentId is null)
        {
            call.AgentId = observation.AgentId;
            return Result(OpenScapeCstaStateOutcome.Applied, "agent_identity_applied", call);
        }

        if (StringComparer.Ordinal.Equals(call.AgentId, observation.AgentId))
        {
            return Result(OpenScapeCstaStateOutcome.Duplicate, "agent_identity_duplicate", call);
        }

        call.AgentIdentityAmbiguous = true;
        return Result(OpenScapeCstaStateOutcome.Conflict, "agent_identity_conflict", call);
    }

    /// <summary>
    /// Handles the join half of a join pairing. The transaction is merged first. If the response
    /// half is already there, the link is checked and recorder capacity reserved before anything is
    /// created, then the calls are linked and the transaction closed. Otherwise the join waits as
    /// "join_pending".
    /// </summary>
    private OpenScapeCstaStateResult ApplyJoin(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        TransactionKey transactionKey = GetTransactionKey(message);
        // A field copy taken before the upsert changes the live entry, so capacity failures below
        // can put the transaction back exactly as it was.
        TransactionEntry? previousTransaction = SnapshotTransaction(transactionKey);

        OpenScapeCstaStateResult? transactionConflict = UpsertJoinTransaction(message, now);
        if (transactionConflict is not null)
        {
            return transactionConflict;
        }

        // Present here because UpsertJoinTransaction returns null only after adding or updating
        // this key.
        TransactionEntry transaction = _transactions[transactionKey];
        // A non-null RecorderCallId means the response arrived first, so this join finishes the
        // pairing.
        if (transaction.RecorderCallId is not null)
        {
            OpenScapeCstaStateResult? conflict = ValidateLinkMappings(
                message.CallId,
                transaction.RecorderCallId);
            if (conflict is not null)
            {
                // A link conflict closes the transaction for good. A capacity failure instead
                // restores it, so the pairing can still finish later.
                _ = RemoveTransaction(transactionKey);
                return conflict;
            }

            if (!EnsureRecorderCallCapacity(transaction.RecorderCallId, now))
            {
                RestoreTransaction(transactionKey, previousTransaction);
                return CapacityRejected("recorder_call_capacity");
            }
        }

        EntryResult<CallEntry> entryResult = GetOrCreateOriginalCall(
            message.CallId,
            message.CaptureTimestamp,
            now);
        if (entryResult.Entry is null)
        {
            RestoreTransaction(transactionKey, previousTransaction);
            return CapacityRejected("call_capacity");
        }

        CallEntry call = entryResult.Entry;
        if (call.CompletedAt is not null)
        {
            _ = RemoveTransaction(transactionKey);
            return CompletedCallConflict(call);
        }

        bool sameJoiningDevice = call.JoiningDevice == message.JoiningDevice;

        OpenScapeCstaStateResult? linkResult = null;
        if (transaction.RecorderCallId is not null)
        {
            // UpsertResponseTransaction always sets RecorderCallId and RecorderMessage together,
            // and MarkTransactionAmbiguous clears both, so one without the other breaks that rule.
            OpenScapeCstaMessage recorderMessage = transaction.RecorderMessage
                ?? throw new InvalidOperationException("OpenScape response transaction is missing recorder-call details.");
            linkResult = LinkCalls(
                message.CallId,
                transaction.RecorderCallId,
                message.CaptureTimestamp,
                now);
            if (linkResult.Outcome is not OpenScapeCstaStateOutcome.Applied and not OpenScapeCstaStateOutcome.Duplicate)
            {
                _ = RemoveTransaction(transactionKey);
                // A call created only for this join is removed again when the link fails, so a
                // rejected join leaves no call behind.
                if (entryResult.Created)
                {
                    _ = _calls.Remove(message.CallId);
                }

                return linkResult;
            }

            // Built from the stored response message. Capacity for this id was confirmed above, so
            // a null entry here is treated as an invariant failure.
            EntryResult<RecorderEntry> recorderResult = GetOrCreateRecorderCall(recorderMessage, now);
            if (recorderResult.Entry is null)
            {
                throw new InvalidOperationException("Reserved OpenScape recorder-call capacity was unavailable.");
            }
            recorderResult.Entry.OriginalCallId = message.CallId;
            _ = RemoveTransaction(transactionKey);
        }

        call.JoiningDevice = message.JoiningDevice;
        call.Touch(message.CaptureTimestamp, now);
        if (linkResult is not null)
        {
            return linkResult;
        }

        // Applies only when no link was made. The join is a Duplicate when the call already
        // existed and the joining device is unchanged, and otherwise is reported as
        // "join_pending".
        bool duplicate = !entryResult.Created && sameJoiningDevice;
        return Result(
            duplicate ? OpenScapeCstaStateOutcome.Duplicate : OpenScapeCstaStateOutcome.Applied,
            duplicate ? "duplicate_join" : "join_pending",
            call);
    }

    /// <summary>
    /// Handles the response half. A recorder call that is already linked is handled as a repeat.
    /// Otherwise the response is merged into the transaction and either waits for its join or
    /// completes the link at once.
    /// </summary>
    private OpenScapeCstaStateResult ApplyJoinResponse(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        TransactionKey transactionKey = GetTransactionKey(message);
        // The recorder call id is already linked, so this is a repeat. The transaction is only
        // checked for consistency, and the recorder entry is then refreshed from this message.
        if (_originalCallByRecorderCall.TryGetValue(message.CallId, out string? existingOriginalCallId))
        {
            if (_transactions.TryGetValue(transactionKey, out TransactionEntry? existingTransaction))
            {
                if (existingTransaction.Ambiguous)
                {
                    return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Conflict, "ambiguous_transaction", null);
                }

                // && binds tighter than ||. This is a conflict when the transaction names a
                // different original call than the existing link, or a different recorder call
                // than this message.
                if (existingTransaction.OriginalCallId is not null
                    && !StringComparer.Ordinal.Equals(existingTransaction.OriginalCallId, existingOriginalCallId)
                    || existingTransaction.RecorderCallId is not null
                    && !StringComparer.Ordinal.Equals(existingTransaction.RecorderCallId, message.CallId))
                {
                    return MarkTransactionAmbiguous(transactionKey, existingTransaction);
                }
            }

            if (!EnsureRecorderCallCapacity(message.CallId, now))
            {
                return CapacityRejected("recorder_call_capacity");
            }

            EntryResult<RecorderEntry> recorderResult = GetOrCreateRecorderCall(message, now);
            if (recorderResult.Entry is null)
            {
                return CapacityRejected("recorder_call_capacity");
            }

            // The link already exists, so any pending transaction for this token is no longer
            // needed.
            _ = RemoveTransaction(transactionKey);
            return ResultForCall(OpenScapeCstaStateOutcome.Duplicate, "duplicate_join_response", existingOriginalCallId);
        }

        TransactionEntry? previousTransaction = SnapshotTransaction(transactionKey);
        OpenScapeCstaStateResult? transactionConflict = UpsertResponseTransaction(message, now);
        if (transactionConflict is not null)
        {
            return transactionConflict;
        }

        TransactionEntry transaction = _transactions[transactionKey];
        // No join has arrived for this token yet. A first response is Ignored as
        // "join_response_pending", and a repeat while still waiting is a Duplicate.
        if (transaction.OriginalCallId is null)
        {
            bool hadPendingResponse = previousTransaction?.RecorderCallId is not null;
            return new OpenScapeCstaStateResult(
                hadPendingResponse
                    ? OpenScapeCstaStateOutcome.Duplicate
                    : OpenScapeCstaStateOutcome.Ignored,
                hadPendingResponse ? "duplicate_join_response_pending" : "join_response_pending",
                null);
        }

        if (!EnsureRecorderCallCapacity(message.CallId, now))
        {
            RestoreTransaction(transactionKey, previousTransaction);
            return CapacityRejected("recorder_call_capacity");
        }

        // Reached when the join half is already stored. LinkCalls may create the original call if
        // the join did not create it.
        OpenScapeCstaStateResult result = LinkCalls(
            transaction.OriginalCallId,
            message.CallId,
            message.CaptureTimestamp,
            now);
        if (result.Outcome is OpenScapeCstaStateOutcome.Applied or OpenScapeCstaStateOutcome.Duplicate)
        {
            EntryResult<RecorderEntry> recorderResult = GetOrCreateRecorderCall(message, now);
            if (recorderResult.Entry is null)
            {
                throw new InvalidOperationException("Reserved OpenScape recorder-call capacity was unavailable.");
            }
            recorderResult.Entry.OriginalCallId = transaction.OriginalCallId;
        }
        // Removed whether the link succeeded or was refused, so a conflicting pairing is not
        // retried from this entry.
        _ = RemoveTransaction(transactionKey);
        return result;
    }

    /// <summary>
    /// A ServiceInitiatedEvent with a related call id links the recorder call to that original
    /// call. Without one it only records or refreshes the recorder entry, unlinked.
    /// </summary>
    private OpenScapeCstaStateResult ApplyRecorderEvent(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        if (!string.IsNullOrWhiteSpace(message.RelatedCallId))
        {
            return ApplyRelatedRecorderEvent(message, now);
        }

        EntryResult<RecorderEntry> recorderResult = GetOrCreateRecorderCall(message, now);
        if (recorderResult.Entry is null)
        {
            return CapacityRejected("recorder_call_capacity");
        }

        return new OpenScapeCstaStateResult(
            recorderResult.Created ? OpenScapeCstaStateOutcome.Applied : OpenScapeCstaStateOutcome.Duplicate,
            recorderResult.Created ? "recorder_call_observed" : "duplicate_recorder_call",
            null);
    }

    /// <summary>
    /// Held and retrieved events only count as activity. They refresh timestamps for the call they
    /// name, directly or through its recorder link, and change no links.
    /// </summary>
    private OpenScapeCstaStateResult ApplyRelationshipEvent(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        if (!string.IsNullOrWhiteSpace(message.RelatedCallId))
        {
            return ApplyRelatedRecorderEvent(message, now);
        }

        // The id names an original call directly.
        if (_calls.TryGetValue(message.CallId, out CallEntry? call))
        {
            if (call.CompletedAt is not null)
            {
                return CompletedCallConflict(call);
            }

            call.Touch(message.CaptureTimestamp, now);
            return Result(OpenScapeCstaStateOutcome.Applied, "call_activity", call);
        }

        // The id names a linked recorder call. Both the recorder entry and its original call are
        // touched, so neither expires while events keep arriving.
        if (_originalCallByRecorderCall.TryGetValue(message.CallId, out string? originalCallId)
            && _calls.TryGetValue(originalCallId, out CallEntry? linkedCall))
        {
            if (linkedCall.CompletedAt is not null)
            {
                return CompletedCallConflict(linkedCall);
            }

            if (_recorderCalls.TryGetValue(message.CallId, out RecorderEntry? recorder))
            {
                recorder.Touch(message.CaptureTimestamp, now);
            }

            linkedCall.Touch(message.CaptureTimestamp, now);
            return Result(OpenScapeCstaStateOutcome.Applied, "recorder_call_activity", linkedCall);
        }

        return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Ignored, "unknown_call", null);
    }

    /// <summary>
    /// Callers have already checked that RelatedCallId is not blank. The order is: reserve recorder
    /// capacity, link, then create or update the recorder entry, so a failed link leaves no new
    /// recorder entry behind.
    /// </summary>
    private OpenScapeCstaStateResult ApplyRelatedRecorderEvent(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        if (!EnsureRecorderCallCapacity(message.CallId, now))
        {
            return CapacityRejected("recorder_call_capacity");
        }

        OpenScapeCstaStateResult linkResult = LinkCalls(
            message.RelatedCallId!,
            message.CallId,
            message.CaptureTimestamp,
            now);
        if (linkResult.Outcome is not OpenScapeCstaStateOutcome.Applied and not OpenScapeCstaStateOutcome.Duplicate)
        {
            return linkResult;
        }

        EntryResult<RecorderEntry> recorderResult = GetOrCreateRecorderCall(message, now);
        if (recorderResult.Entry is null)
        {
            throw new InvalidOperationException("Reserved OpenScape recorder-call capacity was unavailable.");
        }
        recorderResult.Entry.OriginalCallId = message.RelatedCallId!;
        return linkResult;
    }

    /// <summary>
    /// Resolves the original call in this order: RelatedCallId, then CallId if it is a known
    /// original call, then the recorder link for CallId. A found call is marked completed and its
    /// recorder link and transactions are released.
    /// </summary>
    private OpenScapeCstaStateResult ApplyClear(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        string? originalCallId = message.RelatedCallId;
        if (string.IsNullOrWhiteSpace(originalCallId) && _calls.ContainsKey(message.CallId))
        {
            originalCallId = message.CallId;
        }
        if (string.IsNullOrWhiteSpace(originalCallId))
        {
            _ = _originalCallByRecorderCall.TryGetValue(message.CallId, out originalCallId);
        }

        // A related id that names a different call than the recorder link records is a conflict,
        // and nothing is cleared.
        if (!string.IsNullOrWhiteSpace(originalCallId)
            && _originalCallByRecorderCall.TryGetValue(message.CallId, out string? mappedOriginalCallId)
            && !StringComparer.Ordinal.Equals(mappedOriginalCallId, originalCallId))
        {
            return ResultForCall(OpenScapeCstaStateOutcome.Conflict, "recorder_call_conflict", originalCallId);
        }

        // No live original call. If the recorder id is unlinked, or linked to the same id that was
        // asked for, its recorder entry, link and transactions are dropped so the recorder call
        // does not linger.
        if (string.IsNullOrWhiteSpace(originalCallId) || !_calls.TryGetValue(originalCallId, out CallEntry? call))
        {
            if (!_originalCallByRecorderCall.TryGetValue(message.CallId, out string? recorderOriginal)
                || StringComparer.Ordinal.Equals(recorderOriginal, originalCallId))
            {
                _ = _recorderCalls.Remove(message.CallId);
                _ = _originalCallByRecorderCall.Remove(message.CallId);
                RemoveTransactionsForCall(message.CallId);
            }

            return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Ignored, "clear_unknown_call", null);
        }

        // ??= keeps the first completion times, so a repeated clear only touches the call and
        // reports Duplicate.
        bool duplicate = call.CompletedAt is not null;
        call.CompletedAt ??= message.CaptureTimestamp;
        call.CompletedAtProcessing ??= now;
        call.Touch(message.CaptureTimestamp, now);
        // The call entry stays so later events get "completed_call" conflicts. Its recorder link
        // is removed here, which TryGetOriginalCallId then reflects.
        ReleaseIndexesForOriginalCall(call);
        return Result(
            duplicate ? OpenScapeCstaStateOutcome.Duplicate : OpenScapeCstaStateOutcome.Applied,
            duplicate ? "duplicate_clear" : "call_cleared",
            call);
    }

    /// <summary>
    /// Creates or merges the join half of a transaction. It returns null on success, or the result
    /// to send back when capacity is short or the token reuse conflicts.
    /// </summary>
    private OpenScapeCstaStateResult? UpsertJoinTransaction(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        TransactionKey key = GetTransactionKey(message);
        if (!_transactions.TryGetValue(key, out TransactionEntry? tx))
        {
            if (!EnsureTransactionCapacity(now))
            {
                return CapacityRejected("transaction_capacity");
            }

            AddTransaction(key, new TransactionEntry
            {
                OriginalCallId = message.CallId,
                JoiningDevice = message.JoiningDevice,
                LastTouched = now
            });
            return null;
        }

        // LastTouched is refreshed before the checks, so an ambiguous entry stays alive, and keeps
        // blocking its token, while the token keeps being reused.
        tx.LastTouched = now;

        if (tx.Ambiguous)
        {
            return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Conflict, "ambiguous_transaction", null);
        }

        // The same token with a different original call or joining device cannot be the same
        // pairing, so the token is marked ambiguous.
        if (tx.OriginalCallId is not null
            && (!StringComparer.Ordinal.Equals(tx.OriginalCallId, message.CallId)
                || tx.JoiningDevice != message.JoiningDevice))
        {
            return MarkTransactionAmbiguous(key, tx);
        }

        // The entry held only a response so far. The call id is indexed here because
        // AddTransaction indexed only the ids set when it was created.
        if (tx.OriginalCallId is null)
        {
            tx.OriginalCallId = message.CallId;
            AddTransactionCallIndex(message.CallId, key);
        }
        tx.JoiningDevice = message.JoiningDevice;
        return null;
    }

    /// <summary>
    /// Mirror of UpsertJoinTransaction for the response half. Only the recorder call id has to
    /// match, and the latest response message replaces the stored one.
    /// </summary>
    private OpenScapeCstaStateResult? UpsertResponseTransaction(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        TransactionKey key = GetTransactionKey(message);
        if (!_transactions.TryGetValue(key, out TransactionEntry? tx))
        {
            if (!EnsureTransactionCapacity(now))
            {
                return CapacityRejected("transaction_capacity");
            }

            AddTransaction(key, new TransactionEntry
            {
                RecorderCallId = message.CallId,
                RecorderMessage = message,
                LastTouched = now
            });
            return null;
        }

        tx.LastTouched = now;

        if (tx.Ambiguous)
        {
            return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.Conflict, "ambiguous_transaction", null);
        }

        if (tx.RecorderCallId is not null && !StringComparer.Ordinal.Equals(tx.RecorderCallId, message.CallId))
        {
            return MarkTransactionAmbiguous(key, tx);
        }

        if (tx.RecorderCallId is null)
        {
            tx.RecorderCallId = message.CallId;
            AddTransactionCallIndex(message.CallId, key);
        }
        tx.RecorderMessage = message;
        return null;
    }

    /// <summary>
    /// Records the link both ways: call.RecorderCallId, the reverse map and an existing recorder
    /// entry. The original call is created if missing. It does not create the recorder entry, which
    /// callers do after a successful result.
    /// </summary>
    private OpenScapeCstaStateResult LinkCalls(
        string originalCallId,
        string recorderCallId,
        DateTimeOffset captureTimestamp,
        DateTimeOffset now)
    {
        OpenScapeCstaStateResult? conflict = ValidateLinkMappings(originalCallId, recorderCallId);
        if (conflict is not null)
        {
            return conflict;
        }

        EntryResult<CallEntry> entryResult = GetOrCreateOriginalCall(originalCallId, captureTimestamp, now);
        if (entryResult.Entry is null)
        {
            return CapacityRejected("call_capacity");
        }
        CallEntry call = entryResult.Entry;
        // Duplicate only when this call already names this recorder call and the reverse link is
        // still there. After a clear has released the reverse link, the same pair is reported as
        // Applied again.
        bool duplicate = StringComparer.Ordinal.Equals(call.RecorderCallId, recorderCallId)
            && _originalCallByRecorderCall.ContainsKey(recorderCallId);

        call.RecorderCallId = recorderCallId;
        call.Touch(captureTimestamp, now);
        _originalCallByRecorderCall[recorderCallId] = originalCallId;

        if (_recorderCalls.TryGetValue(recorderCallId, out RecorderEntry? recorder))
        {
            recorder.OriginalCallId = originalCallId;
            recorder.LastTouched = now;
        }

        return Result(
            duplicate ? OpenScapeCstaStateOutcome.Duplicate : OpenScapeCstaStateOutcome.Applied,
            duplicate ? "duplicate_call_link" : "calls_linked",
            call);
    }

    /// <summary>
    /// Keeps the link one-to-one: a recorder call cannot move to a different original call, and a
    /// live original call cannot take a second recorder call. Completed calls refuse any link.
    /// </summary>
    private OpenScapeCstaStateResult? ValidateLinkMappings(string originalCallId, string recorderCallId)
    {
        if (_originalCallByRecorderCall.TryGetValue(recorderCallId, out string? existingOriginal)
            && !StringComparer.Ordinal.Equals(existingOriginal, originalCallId))
        {
            return ResultForCall(OpenScapeCstaStateOutcome.Conflict, "recorder_call_conflict", originalCallId);
        }

        if (_calls.TryGetValue(originalCallId, out CallEntry? call))
        {
            if (call.CompletedAt is not null)
            {
                return CompletedCallConflict(call);
            }

            if (call.RecorderCallId is not null
                && !StringComparer.Ordinal.Equals(call.RecorderCallId, recorderCallId))
            {
                return Result(OpenScapeCstaStateOutcome.Conflict, "original_call_conflict", call);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a default result (null entry, Created false) when the map stays full. Only completed
    /// calls are evicted for space, never active ones.
    /// </summary>
    private EntryResult<CallEntry> GetOrCreateOriginalCall(
        string originalCallId,
        DateTimeOffset captureTimestamp,
        DateTimeOffset now)
    {
        if (_calls.TryGetValue(originalCallId, out CallEntry? existing))
        {
            return new EntryResult<CallEntry>(existing, false);
        }

        if (_calls.Count >= _maximumCalls)
        {
            _ = SweepExpiredLocked(now);
            if (_calls.Count >= _maximumCalls && !TryEvictOldestCompletedCall())
            {
                return default;
            }
        }

        CallEntry entry = new(originalCallId, captureTimestamp, now);
        _calls.Add(originalCallId, entry);
        return new EntryResult<CallEntry>(entry, true);
    }

    /// <summary>
    /// Chooses by processing-time completion, not capture time. Its recorder link and transactions
    /// are released before the entry is removed, so no index points at a missing call.
    /// </summary>
    private bool TryEvictOldestCompletedCall()
    {
        CallEntry? eviction = _calls.Values
            .Where(entry => entry.CompletedAtProcessing is not null)
            .MinBy(entry => entry.CompletedAtProcessing);
        if (eviction is null)
        {
            return false;
        }

        ReleaseIndexesForOriginalCall(eviction);
        return _calls.Remove(eviction.OriginalCallId);
    }

    /// <summary>
    /// An existing entry is refreshed: a null cross-ref or an unparsable device keeps the stored
    /// value. A new entry is added only when a recorder slot is free and starts with both observed
    /// times set to the message's capture time.
    /// </summary>
    private EntryResult<RecorderEntry> GetOrCreateRecorderCall(OpenScapeCstaMessage message, DateTimeOffset now)
    {
        if (_recorderCalls.TryGetValue(message.CallId, out RecorderEntry? existing))
        {
            existing.MonitorCrossRefId = message.MonitorCrossRefId ?? existing.MonitorCrossRefId;
            existing.Device = OpenScapeCstaParser.ParseDevice(message.ConnectionDeviceId) ?? existing.Device;
            existing.Touch(message.CaptureTimestamp, now);
            return new EntryResult<RecorderEntry>(existing, false);
        }

        if (!EnsureRecorderCallCapacity(message.CallId, now))
        {
            return default;
        }

        RecorderEntry entry = new()
        {
            RecorderCallId = message.CallId,
            MonitorCrossRefId = message.MonitorCrossRefId,
            Device = OpenScapeCstaParser.ParseDevice(message.ConnectionDeviceId),
            FirstObservedAt = message.CaptureTimestamp,
            LastObservedAt = message.CaptureTimestamp,
            LastTouched = now
        };
        _recorderCalls.Add(message.CallId, entry);
        return new EntryResult<RecorderEntry>(entry, true);
    }

    /// <summary>
    /// Order matters: pending identities, then transactions, then calls, then recorder calls. Calls
    /// are removed before recorder calls are judged, so recorder calls of calls that expired just
    /// now are released with them. Streams is reported as zero.
    /// </summary>
    private OpenScapeCstaExpirationCounts SweepExpiredLocked(DateTimeOffset now)
    {
        _nextCleanupAt = now + _cleanupInterval;

        AgentIdentityKey[] expiredAgentIdentityKeys = _pendingAgentIdentities
            .Where(pair => now - pair.Value.FirstSeenAt >= _pendingTransactionTtl)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (AgentIdentityKey key in expiredAgentIdentityKeys)
        {
            _ = _pendingAgentIdentities.Remove(key);
        }
        // Recomputed from the remaining entries so the capacity shortcut in ApplyAgentIdentity
        // stays accurate.
        _nextAgentIdentityCapacitySweepAt = _pendingAgentIdentities.Count == 0
            ? DateTimeOffset.MaxValue
            : _pendingAgentIdentities.Values.Min(entry => entry.FirstSeenAt + _pendingTransactionTtl);

        TransactionKey[] expiredTransactions = _transactions
            .Where(pair => now - pair.Value.LastTouched >= _pendingTransactionTtl)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (TransactionKey transactionKey in expiredTransactions)
        {
            _ = RemoveTransaction(transactionKey);
        }

        // Example with a 300 s call TTL: an active call last touched 301 s ago is removed. A
        // completed call is judged only by time since completion, whatever its later touches.
        CallEntry[] expiredCalls = _calls.Values
            .Where(entry => entry.CompletedAtProcessing is null
                ? now - entry.LastTouched >= _callStateTtl
                : now - entry.CompletedAtProcessing.Value >= _completedCallStateTtl)
            .ToArray();
        foreach (CallEntry expiredCall in expiredCalls)
        {
            ReleaseIndexesForOriginalCall(expiredCall);
            _ = _calls.Remove(expiredCall.OriginalCallId);
        }

        // A recorder call idle longer than the call TTL is kept while it is still linked to an
        // active call.
        string[] expiredRecorderCalls = _recorderCalls.Values
            .Where(entry => now - entry.LastTouched >= _callStateTtl && !IsLinkedToActiveOriginalCall(entry.RecorderCallId))
            .Select(entry => entry.RecorderCallId)
            .ToArray();
        foreach (string recorderCallId in expiredRecorderCalls)
        {
            _ = _recorderCalls.Remove(recorderCallId);
            _ = _originalCallByRecorderCall.Remove(recorderCallId);
            RemoveTransactionsForCall(recorderCallId);
        }

        return new OpenScapeCstaExpirationCounts(
            Streams: 0,
            Calls: expiredCalls.Length,
            RecorderCalls: expiredRecorderCalls.Length,
            Transactions: expiredTransactions.Length,
            PendingAgentIdentities: expiredAgentIdentityKeys.Length);
    }

    /// <summary>
    /// True only when the reverse link exists, the original call is present and not completed, and
    /// that call names this recorder call back.
    /// </summary>
    private bool IsLinkedToActiveOriginalCall(string recorderCallId)
    {
        return _originalCallByRecorderCall.TryGetValue(recorderCallId, out string? originalCallId)
            && _calls.TryGetValue(originalCallId, out CallEntry? call)
            && call.CompletedAt is null
            && StringComparer.Ordinal.Equals(call.RecorderCallId, recorderCallId);
    }

    /// <summary>
    /// Recorder state is removed only when the reverse link still names this call. The call's own
    /// transactions are dropped in every case.
    /// </summary>
    private void ReleaseIndexesForOriginalCall(CallEntry call)
    {
        if (call.RecorderCallId is not null
            && _originalCallByRecorderCall.TryGetValue(call.RecorderCallId, out string? mappedOriginal)
            && StringComparer.Ordinal.Equals(mappedOriginal, call.OriginalCallId))
        {
            _ = _originalCallByRecorderCall.Remove(call.RecorderCallId);
            _ = _recorderCalls.Remove(call.RecorderCallId);
            RemoveTransactionsForCall(call.RecorderCallId);
        }

        RemoveTransactionsForCall(call.OriginalCallId);
    }

    /// <summary>
    /// An id that is already stored needs no new slot. Otherwise one sweep is tried before
    /// reporting that the map is full.
    /// </summary>
    private bool EnsureRecorderCallCapacity(string recorderCallId, DateTimeOffset now)
    {
        if (_recorderCalls.ContainsKey(recorderCallId) || _recorderCalls.Count < _maximumCalls)
        {
            return true;
        }

        _ = SweepExpiredLocked(now);
        return _recorderCalls.ContainsKey(recorderCallId) || _recorderCalls.Count < _maximumCalls;
    }

    private void RemoveTransactionsForCall(string callId)
    {
        if (!_transactionKeysByCallId.TryGetValue(callId, out HashSet<TransactionKey>? keys))
        {
            return;
        }

        // Copied because each removal edits the set being read and may delete it from the index.
        foreach (TransactionKey key in keys.ToArray())
        {
            _ = RemoveTransaction(key);
        }
    }

    /// <summary>
    /// Applies only to new transactions. Updates to an existing key never check capacity.
    /// </summary>
    private bool EnsureTransactionCapacity(DateTimeOffset now)
    {
        if (_transactions.Count < _maximumPendingTransactions)
        {
            return true;
        }

        _ = SweepExpiredLocked(now);
        return _transactions.Count < _maximumPendingTransactions;
    }

    /// <summary>
    /// Indexes the key by association and by whichever call ids the entry holds at creation. Ids
    /// added later are indexed by the upsert methods.
    /// </summary>
    private void AddTransaction(TransactionKey key, TransactionEntry transaction)
    {
        _transactions.Add(key, transaction);

        AddIndex(_transactionKeysByAssociation, key.Association, key);
        AddTransactionCallIndex(transaction.OriginalCallId, key);
        AddTransactionCallIndex(transaction.RecorderCallId, key);
    }

    /// <summary>
    /// Upserts change entries in place, so a field copy is needed for rollback. RecorderMessage is
    /// shared by reference, not copied.
    /// </summary>
    private TransactionEntry? SnapshotTransaction(TransactionKey key)
    {
        if (!_transactions.TryGetValue(key, out TransactionEntry? transaction))
        {
            return null;
        }

        return new TransactionEntry
        {
            OriginalCallId = transaction.OriginalCallId,
            JoiningDevice = transaction.JoiningDevice,
            RecorderCallId = transaction.RecorderCallId,
            RecorderMessage = transaction.RecorderMessage,
            Ambiguous = transaction.Ambiguous,
            LastTouched = transaction.LastTouched
        };
    }

    /// <summary>
    /// Removing first clears the index entries for the ids the entry holds now. A null snapshot
    /// means the key did not exist before, so removal alone restores that state.
    /// </summary>
    private void RestoreTransaction(TransactionKey key, TransactionEntry? snapshot)
    {
        _ = RemoveTransaction(key);
        if (snapshot is not null)
        {
            AddTransaction(key, snapshot);
        }
    }

    /// <summary>
    /// Unindexes using the ids the entry holds now. Returns false when the key is absent, which
    /// makes repeated removal harmless.
    /// </summary>
    private bool RemoveTransaction(TransactionKey key)
    {
        if (!_transactions.Remove(key, out TransactionEntry? transaction))
        {
            return false;
        }

        RemoveIndex(_transactionKeysByAssociation, key.Association, key);
        RemoveTransactionCallIndex(transaction.OriginalCallId, key);
        RemoveTransactionCallIndex(transaction.RecorderCallId, key);
        return true;
    }

    private void AddTransactionCallIndex(string? callId, TransactionKey key)
    {
        if (callId is not null)
        {
            AddIndex(_transactionKeysByCallId, callId, key);
        }
    }

    private void RemoveTransactionCallIndex(string? callId, TransactionKey key)
    {
        if (callId is not null)
        {
            RemoveIndex(_transactionKeysByCallId, callId, key);
        }
    }

    /// <summary>
    /// Index sets are created on first use and, in RemoveIndex, deleted once empty, so a key's
    /// presence in an index means it has live transactions.
    /// </summary>
    private static void AddIndex<TKey>(
        Dictionary<TKey, HashSet<TransactionKey>> index,
        TKey indexKey,
        TransactionKey transactionKey)
        where TKey : notnull
    {
        if (!index.TryGetValue(indexKey, out HashSet<TransactionKey>? keys))
        {
            keys = [];
            index.Add(indexKey, keys);
        }

        _ = keys.Add(transactionKey);
    }

    private static void RemoveIndex<TKey>(
        Dictionary<TKey, HashSet<TransactionKey>> index,
        TKey indexKey,
        TransactionKey transactionKey)
        where TKey : notnull
    {
        if (!index.TryGetValue(indexKey, out HashSet<TransactionKey>? keys))
        {
            return;
        }

        _ = keys.Remove(transactionKey);
        if (keys.Count == 0)
        {
            _ = index.Remove(indexKey);
        }
    }

    /// <summary>
    /// Attaches a snapshot when the call id names a stored call. Otherwise the result carries no
    /// call.
    /// </summary>
    private OpenScapeCstaStateResult ResultForCall(
        OpenScapeCstaStateOutcome outcome,
        string reason,
        string? originalCallId)
    {
        return _calls.TryGetValue(originalCallId!, out CallEntry? call)
            ? Result(outcome, reason, call)
            : new OpenScapeCstaStateResult(outcome, reason, null);
    }

    private static OpenScapeCstaStateResult Result(
        OpenScapeCstaStateOutcome outcome,
        string reason,
        CallEntry call)
    {
        return new OpenScapeCstaStateResult(outcome, reason, call.Snapshot());
    }

    private static OpenScapeCstaStateResult CompletedCallConflict(CallEntry call)
    {
        return Result(OpenScapeCstaStateOutcome.Conflict, "completed_call", call);
    }

    private static OpenScapeCstaStateResult CapacityRejected(string reason)
    {
        return new OpenScapeCstaStateResult(OpenScapeCstaStateOutcome.CapacityRejected, reason, null);
    }

    /// <summary>
    /// The entry and its association index stay, but every id is cleared, so each later join or
    /// response with this token returns "ambiguous_transaction" until the entry expires or its
    /// association ends. Call indexes are removed before the ids are cleared, because
    /// RemoveTransaction can only unindex ids it can still see.
    /// </summary>
    private OpenScapeCstaStateResult MarkTransactionAmbiguous(
        TransactionKey key,
        TransactionEntry transaction)
    {
        RemoveTransactionCallIndex(transaction.OriginalCallId, key);
        RemoveTransactionCallIndex(transaction.RecorderCallId, key);
        transaction.Ambiguous = true;
        transaction.OriginalCallId = null;
        transaction.RecorderCallId = null;
        transaction.RecorderMessage = null;
        transaction.JoiningDevice = null;
        return new OpenScapeCstaStateResult(
            OpenScapeCstaStateOutcome.Conflict,
            "transaction_token_reuse",
            null);
    }

    private static TransactionKey GetTransactionKey(OpenScapeCstaMessage message)
    {
        return new TransactionKey(message.Association, message.TransactionToken);
    }

    /// <summary>
    /// The token is scoped to its association, so the same token on two associations gives two
    /// separate transactions.
    /// </summary>
    private readonly record struct TransactionKey(
        OpenScapeCstaAssociationScope Association,
        string Token);

    private readonly record struct AgentIdentityKey(string CallId, string Device);

    /// <summary>
    /// An agent identity waiting for its device to appear on the call. FirstSeenAt is processing
    /// time and drives expiry, while CaptureTimestamp is only moved earlier.
    /// </summary>
    private sealed class PendingAgentIdentity
    {
        public PendingAgentIdentity(
            string agentId,
            DateTimeOffset captureTimestamp,
            DateTimeOffset firstSeenAt,
            long arrivalOrder)
        {
            AgentId = agentId;
            CaptureTimestamp = captureTimestamp;
            FirstSeenAt = firstSeenAt;
            ArrivalOrder = arrivalOrder;
        }

        public string AgentId { get; }

        public bool Ambiguous { get; set; }

        public DateTimeOffset CaptureTimestamp { get; private set; }

        public DateTimeOffset FirstSeenAt { get; }

        public long ArrivalOrder { get; }

        public void Touch(DateTimeOffset timestamp)
        {
            if (timestamp < CaptureTimestamp)
            {
                CaptureTimestamp = timestamp;
            }
        }
    }

    /// <summary>
    /// The default value (null entry, Created false) is how the create helpers report that the map
    /// is full.
    /// </summary>
    private readonly record struct EntryResult<T>(T? Entry, bool Created)
        where T : class;

    /// <summary>
    /// Live state of one original call. Snapshot copies it for callers, so they never hold this
    /// mutable entry.
    /// </summary>
    private sealed class CallEntry
    {
        public CallEntry(string originalCallId, DateTimeOffset firstObservedAt, DateTimeOffset firstTouched)
        {
            OriginalCallId = originalCallId;
            ObservedCstaDevices = new HashSet<string>(StringComparer.Ordinal);
            FirstObservedAt = firstObservedAt;
            LastObservedAt = firstObservedAt;
            LastTouched = firstTouched;
        }

        public string OriginalCallId { get; }

        public string? MonitorCrossRefId { get; set; }

        public OpenScapeCstaCallMetadata? Metadata { get; set; }

        public OpenScapeCstaDevice? JoiningDevice { get; set; }

        public string? RecorderCallId { get; set; }

        public HashSet<string> ObservedCstaDevices { get; }

        public string? AgentId { get; set; }

        public bool AgentIdentityAmbiguous { get; set; }

        public DateTimeOffset FirstObservedAt { get; private set; }

        public DateTimeOffset LastObservedAt { get; private set; }

        public DateTimeOffset LastTouched { get; private set; }

        public DateTimeOffset? CompletedAt { get; set; }

        public DateTimeOffset? CompletedAtProcessing { get; set; }

        /// <summary>
        /// Capture timestamps widen the observed window in both directions, so out-of-order events
        /// still give the earliest and latest times. LastTouched always takes processing time,
        /// which the TTL sweep reads.
        /// </summary>
        public void Touch(DateTimeOffset captureTimestamp, DateTimeOffset processingTimestamp)
        {
            if (captureTimestamp < FirstObservedAt)
            {
                FirstObservedAt = captureTimestamp;
            }

            if (captureTimestamp > LastObservedAt)
            {
                LastObservedAt = captureTimestamp;
            }

            LastTouched = processingTimestamp;
        }

        public OpenScapeCstaCallSnapshot Snapshot()
        {
            return new OpenScapeCstaCallSnapshot(
                OriginalCallId,
                MonitorCrossRefId,
                Metadata,
                JoiningDevice,
                RecorderCallId,
                FirstObservedAt,
                LastObservedAt,
                CompletedAt)
            {
                AgentId = AgentId,
                AgentIdentityAmbiguous = AgentIdentityAmbiguous
            };
        }
    }

    private sealed class RecorderEntry
    {
        public required string RecorderCallId { get; init; }

        public string? OriginalCallId { get; set; }

        public string? MonitorCrossRefId { get; set; }

        public OpenScapeCstaDevice? Device { get; set; }

        public DateTimeOffset FirstObservedAt { get; init; }

        public DateTimeOffset LastObservedAt { get; set; }

        public DateTimeOffset LastTouched { get; set; }

        /// <summary>
        /// Only moves LastObservedAt forward, because FirstObservedAt is set once at creation.
        /// </summary>
        public void Touch(DateTimeOffset captureTimestamp, DateTimeOffset processingTimestamp)
        {
            if (captureTimestamp > LastObservedAt)
            {
                LastObservedAt = captureTimestamp;
            }

            LastTouched = processingTimestamp;
        }
    }

    /// <summary>
    /// Holds the join half (OriginalCallId, JoiningDevice), the response half (RecorderCallId,
    /// RecorderMessage), or both for one token. Ambiguous entries have all four cleared.
    /// </summary>
    private sealed class TransactionEntry
    {
        public string? OriginalCallId { get; set; }

        public OpenScapeCstaDevice? JoiningDevice { get; set; }

        public string? RecorderCallId { get; set; }

        public OpenScapeCstaMessage? RecorderMessage { get; set; }

        public bool Ambiguous { get; set; }

        public DateTimeOffset LastTouched { get; set; }
    }
}
