/*
 * Holds the data shapes for a call capture (finalization outcome, call snapshot, observed
 * identifiers, observations, delivery receipts, evidence and payload) and SipyQueuedCapture, which
 * buffers one call's audio frames and metadata and writes them to SipyAudioStore in order. Callers
 * construct a capture, call Start, feed it through TryWrite, SetCodec, SetObservation,
 * SetAssistCallId and MarkPartial, then call End. Those entry points only update fields under a
 * shared lock and signal a single background worker, which does all store I/O outside the lock.
 * Once the worker has finished, late calls are handed to the store's queued-work and late-end
 * runners instead. Completion and Finalization report the outcome.
 */
using ConnectorContracts = SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Persist;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using SipyLineTypes = SolleVia.DataAgent.SipyLineTypes;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Channels;
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;

namespace SolleVia.DataAgent.SipyStorage;

/// <summary>
/// Outcome of finalizing one capture. State holds one of the three constants below, and LossReasons
/// is the list SettledFinalization compares when it picks between two outcomes.
/// </summary>
internal sealed record CaptureFinalization(
    string State,
    string? Completeness,
    long FrameCount,
    long SizeBytes,
    string? PayloadSha256,
    string? ContainerSha256,
    string? ErrorCode,
    IReadOnlyList<string> LossReasons)
{
    public const string Finalized = "FINALIZED";
    public const string Interrupted = "INTERRUPTED";
    public const string NotCaptured = "NOT_CAPTURED";
    /// <summary>
    /// RunAsync treats any state other than FINALIZED as a failure and throws.
    /// </summary>
    public bool IsFinalized => State == Finalized;
}

internal sealed class CaptureCallSnapshot
{
    public string SolleViaCallId { get; set; } = "";
    public string? ReferenceCallId { get; set; }
    public string? CaptureId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? Ani { get; set; }
    public string Direction { get; set; } = "UNKNOWN";
    public string CallType { get; set; } = "UNKNOWN";
    public ConnectorCallLineType LineType { get; set; }
    public string CallStatus { get; set; } = "UNKNOWN";
    public string? TransferredFromCallId { get; set; }
    public string? TransferredToCallId { get; set; }

    /// <summary>
    /// Shallow copy. Every member is a string, value type, nullable or enum, so assigning to the
    /// clone leaves the original unchanged.
    /// </summary>
    internal CaptureCallSnapshot Clone() => (CaptureCallSnapshot)MemberwiseClone();

    /// <summary>
    /// Fills gaps from a later snapshot. Most fields keep the first known value, while Ani and
    /// Direction take the refinement's value whenever it has one. Example: Direction "INBOUND"
    /// merged with "UNKNOWN" stays "INBOUND", but merged with "OUTBOUND" becomes "OUTBOUND".
    /// </summary>
    internal void Merge(CaptureCallSnapshot refinement)
    {
        // An empty id counts as unset.
        if (SolleViaCallId.Length == 0)
            SolleViaCallId = refinement.SolleViaCallId;

        ReferenceCallId ??= refinement.ReferenceCallId;
        CaptureId ??= refinement.CaptureId;
        // The default DateTimeOffset counts as "not yet known".
        if (StartedAt == default)
            StartedAt = refinement.StartedAt;
        AnsweredAt ??= refinement.AnsweredAt;
        EndedAt ??= refinement.EndedAt;
        // Unlike the ??= fields above, a non-null refinement Ani replaces an existing one.
        if (refinement.Ani is not null)
            Ani = refinement.Ani;
        if (refinement.Direction != "UNKNOWN")
            Direction = refinement.Direction;
        if (CallType == "UNKNOWN")
            CallType = refinement.CallType;
        // Combining the two line types is left entirely to the shared policy.
        LineType = SipyLineTypes.SipyLineTypePolicy.Merge(LineType, refinement.LineType);
        if (CallStatus == "UNKNOWN")
            CallStatus = refinement.CallStatus;
        TransferredFromCallId ??= refinement.TransferredFromCallId;
        TransferredToCallId ??= refinement.TransferredToCallId;
    }
}

internal sealed class CaptureObservedIdentifier
{
    public string RawValue { get; set; } = "";
    public string MatchingCandidate { get; set; } = "";
    public string SourceField { get; set; } = "";
    public string MatcherType { get; set; } = "";
    public int MatcherVersion { get; set; } = 1;
    public string SourceRole { get; set; } = "UNKNOWN";
    public string Authority { get; set; } = "";
    public string Selection { get; set; } = "";
    public string Outcome { get; set; } = "NO_POSITION_MATCH";
    public string? SourcePath { get; set; }
    public int AttemptOrder { get; set; }
    public bool Primary { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
}

/// <summary>
/// Unit that SetObservation queues and the worker journals through RecordObservation. MappingState
/// has no default and must be assigned by whoever builds it.
/// </summary>
internal sealed class CaptureObservation
{
    public CaptureCallSnapshot Snapshot { get; set; } = null!;
    public List<CaptureObservedIdentifier> ObservedIdentifiers { get; set; } = new();
    public string MappingState { get; set; } = null!;
    public long? MatchedPositionId { get; set; }
    public string? MatchedIdentifier { get; set; }
    public int? ConnectorId { get; set; }
    public string? ConnectorName { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
}

/// <summary>
/// Per-channel delivery state. It starts as Pending, and the other constants are the values State
/// and Disposition take.
/// </summary>
internal sealed class CaptureDeliveryReceipt
{
    public const string Pending = "PENDING";
    public const string Acknowledged = "ACKNOWLEDGED";
    public const string RetryPending = "RETRY_PENDING";
    public const string Rejected = "REJECTED";
    public const string NotRequired = "NOT_REQUIRED";
    public const string PreAdmission = "PRE_ADMISSION";
    public const string NonEvidence = "NON_EVIDENCE";
    public const string NoAdmission = "NO_ADMISSION";
    public string State { get; set; } = Pending;
    public string? Disposition { get; set; }
    public int? AcknowledgedRevision { get; set; }
    public int AttemptCount { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public string? LastErrorCode { get; set; }

    /// <summary>
    /// Builds a receipt that needs no delivery and records the disposition explaining why.
    /// </summary>
    internal static CaptureDeliveryReceipt NotRequiredBecause(string disposition) => new()
    {
        State = NotRequired,
        Disposition = disposition
    };
}

/// <summary>
/// One observation revision's payload and its two receipts, each starting as Pending.
/// </summary>
internal sealed class CaptureObservationDelivery
{
    public int Revision { get; set; }
    public string PayloadFileName { get; set; } = "";
    public string PayloadSha256 { get; set; } = "";
    public bool EvidenceBearing { get; set; }
    public int? SupersedesEvidenceObservationRevision { get; set; }
    public CaptureDeliveryReceipt Realtime { get; set; } = new();
    public CaptureDeliveryReceipt Coach { get; set; } = new();
}

internal sealed class CaptureEvidence
{
    public CaptureCallSnapshot Snapshot { get; set; } = new();
    public List<CaptureObservedIdentifier> ObservedIdentifiers { get; set; } = new();
    public int ObservationRevision { get; set; }
    public int EvidenceObservationRevision { get; set; }
    public string MappingState { get; set; } = null!;
    public bool SnapshotFrozen { get; set; }
    public long? MatchedPositionId { get; set; }
    public string? MatchedIdentifier { get; set; }
    public int? ConnectorId { get; set; }
    public string? ConnectorName { get; set; }
    public List<CaptureObservationDelivery> Deliveries { get; set; } = new();
}

/// <summary>
/// Serialized observation body. SchemaVersion defaults to "1.0".
/// </summary>
internal sealed class CaptureObservationPayload
{
    public string SchemaVersion { get; set; } = "1.0";
    public string OwnerScope { get; set; } = "";
    public string CallId { get; set; } = "";
    public int Revision { get; set; }
    public bool EvidenceBearing { get; set; }
    public bool Completion { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
    public string? EndReason { get; set; }
    public CaptureCallSnapshot Snapshot { get; set; } = new();
    public List<CaptureObservedIdentifier> ObservedIdentifiers { get; set; } = new();
    public string MappingState { get; set; } = null!;
    public long? MatchedPositionId { get; set; }
    public string? MatchedIdentifier { get; set; }
    public int? ConnectorId { get; set; }
    public string? ConnectorName { get; set; }
}

internal sealed class SipyQueuedCapture
{
    private readonly SipyAudioStore _store;
    private readonly string _id;
    private readonly CallBufferMetadata _metadata;
    private readonly string? _reference;
    private readonly Action<Exception> _failure;
    private readonly object _gate = new();
    private readonly Queue<BufferedFrame> _frames = new();
    /// <summary>
    /// Capacity one makes this a wake flag: Wake's TryWrite does nothing when a signal is already
    /// pending, so bursts collapse into one wakeup. No work is lost because the worker drains every
    /// queue on each wakeup.
    /// </summary>
    private readonly Channel<byte> _wake = Channel.CreateBounded<byte>(1);
    /// <summary>
    /// Continuations run asynchronously, so code awaiting these tasks does not run inline inside
    /// the worker's finally block.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<CaptureFinalization> _finalization = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Queue<CaptureObservation> _observations = new();
    private CaptureObservation? _completionObservation;
    /// <summary>
    /// An observation is tried with attempt counts 0, 1 and 2, then dropped.
    /// </summary>
    private const int MaxObservationAttempts = 3;
    /// <summary>
    /// Observations whose journaling failed, kept with their attempt count. TakeObservations
    /// returns these ahead of newly queued ones.
    /// </summary>
    private readonly List<(CaptureObservation Observation, int Attempts)> _retries = new();
    /// <summary>
    /// Non-finalized result from FinalizeCallAsync, kept so SettledFinalization can prefer it.
    /// </summary>
    private CaptureFinalization? _drainResult;
    private bool _ended;
    private bool _workerCompleted;
    private bool _finalizing;
    private bool _failed;
    private bool _begun;
    private bool _endSettled;
    private string? _endReason;
    private string? _partial;
    private string? _codec;
    private string? _alias;
    private bool _codecDirty;
    private bool _aliasDirty;
    private bool _partialCommitted;
    private bool _partialAttempted;
    private bool _failureReportQueued;
    private bool _writeFailed;
    /// <summary>
    /// Frames enqueued but not yet processed. Each is decremented after its write attempt, and the
    /// count is reset when the worker ends. ReplayEligible requires it to be zero.
    /// </summary>
    private int _pendingFrames;
    /// <summary>
    /// Pending post-worker partial commit. RetryPartial only reschedules once this has completed.
    /// </summary>
    private Task? _latePartial;
    /// <summary>
    /// Task that End returns after the worker has completed. SettleLateEnd replaces it.
    /// </summary>
    internal Task LateEnd = Task.CompletedTask;
    /// <summary>
    /// An int so it can be used with Interlocked and Volatile. ReleaseCustody sets it to 1, and
    /// nothing in this class clears it.
    /// </summary>
    private int _custodyReleased;
    internal bool CustodyReleased => Volatile.Read(ref _custodyReleased) != 0;
    internal void ReleaseCustody() => Interlocked.Exchange(ref _custodyReleased, 1);

    internal SipyQueuedCapture(
        SipyAudioStore store, string id, CallBufferMetadata metadata, string? reference, Action<Exception> failure)
    {
        (_store, _id, _metadata, _reference, _failure) = (store, id, metadata, reference, failure);
    }

    internal Task Completion => _completion.Task;
    internal Task<bool> Initialized => _initialized.Task;
    internal Task<CaptureFinalization> Finalization => _finalization.Task;
    /// <summary>
    /// True only after initialization succeeded, with no failure, no partial reason and no frames
    /// still outstanding.
    /// </summary>
    internal bool ReplayEligible { get { lock (_gate) return _begun && !_failed && _partial is null && _pendingFrames == 0; } }
    internal bool ReplayFailed { get { lock (_gate) return _failed || _partial is not null; } }
    /// <summary>
    /// Fire-and-forget. RunAsync catches its own exceptions and routes them to Fail.
    /// </summary>
    internal void Start() => _ = Task.Run(RunAsync);

    /// <summary>
    /// Returns false once the capture has ended or failed. A frame is never blocked: if the queue
    /// is at QueueCapacity it is dropped and the capture fails. Example: with capacity 100 and 100
    /// frames waiting, the next frame returns false and sets partial "CAPTURE_QUEUE_FULL".
    /// </summary>
    internal bool TryWrite(BufferedFrame frame)
    {
        bool overflow = false;
        lock (_gate)
        {
            if (_ended || _failed) return false;
            if (_frames.Count == _store.QueueCapacity)
            {
                _partial ??= "CAPTURE_QUEUE_FULL";
                _failed = true;
                Wake();
                overflow = true;
            }
            else
            {
                _frames.Enqueue(frame);
                _pendingFrames++;
                Wake();
            }
        }
        // Reported after the lock is released. Fail takes the gate itself.
        if (overflow)
            Fail(new IOException("Telephony capture admission queue is full; media is partial."));
        return !overflow;
    }

    /// <summary>
    /// Last value wins. The dirty flag makes the worker push the codec to the store only when it
    /// changed since the worker's previous pass.
    /// </summary>
    internal void SetCodec(string? value)
    {
        lock (_gate)
        {
            _codec = value;
            _codecDirty = true;
            Wake();
        }
    }

    /// <summary>
    /// While the worker is running, observations are queued for it. Once it has completed or
    /// entered finalization, they go straight to the store as queued work.
    /// </summary>
    internal void SetObservation(CaptureObservation observation)
    {
        lock (_gate)
        {
            // After custody has been released, observations are ignored.
            if (CustodyReleased) return;
            if (_workerCompleted || _finalizing)
            {
                _store.RunQueuedWork(() => _store.RecordObservation(_id, observation));
                return;
            }
            _observations.Enqueue(observation);
            Wake();
        }
    }

    internal void SetAssistCallId(string? value)
    {
        lock (_gate)
        {
            _alias = value;
            _aliasDirty = true;
            Wake();
        }
    }

    /// <summary>
    /// The first reason is kept. The capture registers itself with the store as a pending
    /// correction. A running worker commits the reason on its next pass; otherwise a single commit
    /// is scheduled as queued work.
    /// </summary>
    internal void MarkPartial(string reason)
    {
        lock (_gate)
        {
            if (_partialCommitted || CustodyReleased) return;
            _partial ??= reason;
            _store.SetQueuedCorrection(_id, this);
            if (!_workerCompleted)
            {
                Wake();
                return;
            }
            if (!_partialCommitted && _latePartial is null)
                _latePartial = _store.RunQueuedWork(() => CommitPartial(_partial));
        }
    }

    /// <summary>
    /// Schedules another late commit only when the previous attempt finished without committing the
    /// reason.
    /// </summary>
    internal void RetryPartial()
    {
        lock (_gate)
        {
            if (CustodyReleased) return;
            if (_workerCompleted && !_partialCommitted && _partial is not null &&
                (_latePartial is null || _latePartial.IsCompleted))
                _latePartial = _store.RunQueuedWork(() => CommitPartial(_partial));
        }
    }

    /// <summary>
    /// Commits any uncommitted partial reason synchronously on the calling thread.
    /// </summary>
    internal void FlushPartialOnDisposal()
    {
        string? partial;
        lock (_gate) partial = _partialCommitted ? null : _partial;
        if (partial is not null && !CustodyReleased) CommitPartial(partial);
    }

    /// <summary>
    /// After this, the worker still dequeues and counts frames but skips WriteFrame.
    /// </summary>
    internal void PersistenceFailed(Exception ex)
    {
        lock (_gate) _writeFailed = true;
        Fail(ex);
    }

    internal Task End(string reason, bool interrupted = false) => End(reason, null, interrupted);

    /// <summary>
    /// Only the first call sets the end reason, but any call can supply a completion observation if
    /// none is held yet. It returns LateEnd when the worker has already completed, and Completion
    /// otherwise.
    /// </summary>
    internal Task End(string reason, CaptureObservation? completion, bool interrupted = false)
    {
        lock (_gate)
        {
            _completionObservation ??= completion;
            if (!_ended)
            {
                _ended = true;
                _endReason = reason;
                if (interrupted) _partial ??= "CAPTURE_STOPPED";
                // With no worker left to react, the end is settled through the store's late-end
                // runner.
                if (_workerCompleted) SettleLateEnd();
                else Wake();
            }
            return _workerCompleted ? LateEnd : Completion;
        }
    }

    private void Wake() => _wake.Writer.TryWrite(0);

    /// <summary>
    /// Worker: begins the call, drains queued state until End has been seen with the frame queue
    /// empty, finalizes, and in finally reports results and retires itself from the store.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            try
            {
                if (_reference is null) _store.BeginCall(_id, _metadata);
                else _store.BeginCallWithEvidence(_id, _metadata, _reference);
                if (!await _store.WaitForCallInitializationAsync(_id).ConfigureAwait(false))
                    throw new IOException("Telephony media initialization failed.");
                // _begun is set only after initialization succeeded. ReplayEligible and
                // SettledFinalization both depend on it.
                lock (_gate) _begun = true;
                _initialized.TrySetResult(true);
                (CaptureObservation Observation, int Attempts)[] observations;
                string? partial;
                bool finished;
                string? reason;
                CaptureObservation? completion;
                do
                {
                    // Each wakeup runs the inner loop until no frame is left, so one signal covers
                    // everything queued before it.
                    await _wake.Reader.ReadAsync().ConfigureAwait(false);
                    while (true)
                    {
                        string? codec;
                        string? alias;
                        bool codecDirty, aliasDirty;
                        BufferedFrame? frame;
                        bool writeStopped;
                        // State is copied under the lock so that store calls below run without
                        // holding it.
                        lock (_gate)
                        {
                            codec = _codec;
                            alias = _alias;
                            codecDirty = _codecDirty;
                            aliasDirty = _aliasDirty;
                            _codecDirty = _aliasDirty = false;
                            observations = TakeObservations();
                            // The running loop tries a partial reason only once. If that attempt
                            // did not commit, it is retried after the loop.
                            partial = _partialAttempted ? null : _partial;
                            if (partial is not null) _partialAttempted = true;
                            frame = _frames.Count > 0 ? _frames.Dequeue() : null;
                            // Finishes only when End has been requested and this pass found no
                            // frame, so frames queued before End are still written.
                            finished = _ended && frame is null;
                            writeStopped = _writeFailed;
                            reason = _endReason;
                            completion = _completionObservation;
                        }
                        if (codecDirty) _store.SetCodec(_id, codec);
                        if (aliasDirty) _store.SetAssistCallId(_id, alias);
                        JournalObservations(observations);
                        if (partial is not null) CommitPartial(partial);
                        if (frame is null) break;
                        try
                        {
                            // The hook runs for every dequeued frame, even after writes have
                            // stopped.
                            _store.BeforeQueuedFrameWrite?.Invoke(frame);
                            if (!writeStopped) _store.WriteFrame(_id, frame);
                        }
                        catch (Exception ex)
                        {
                            Fail(ex);
                            // A write failure stops further writes and sets a partial reason,
                            // unless one was already set.
                            lock (_gate) { _partial ??= "CAPTURE_WRITE_FAILED"; _writeFailed = true; }
                        }
                        finally { lock (_gate) _pendingFrames--; }
                    }
                } while (!finished);
                // Setting _finalizing routes later SetObservation calls straight to the store.
                // Setting _endSettled keeps finally from running a late end.
                lock (_gate)
                {
                    partial = _partialCommitted ? null : _partial;
                    observations = TakeObservations();
                    _finalizing = true;
                    _endSettled = true;
                }
                JournalObservations(observations);
                // This ends because each failed observation carries its attempt count and is
                // dropped at the limit, and no new observations are queued once _finalizing is
                // set.
                while (true)
                {
                    lock (_gate) observations = TakeObservations();
                    if (observations.Length == 0) break;
                    JournalObservations(observations);
                }
                if (partial is not null) CommitPartial(partial);
                var finalization = await _store.FinalizeCallAsync(_id, reason, completion).ConfigureAwait(false);
                var settledFinalization = finalization;
                // A non-finalized outcome is kept as _drainResult, and the throw sends control to
                // Fail.
                if (!settledFinalization.IsFinalized)
                {
                    lock (_gate) _drainResult = settledFinalization;
                    throw new IOException("Telephony media is partial or interrupted; finalization did not succeed.");
                }
            }
            catch (Exception ex) { Fail(ex); }
        }
        finally
        {
            // No effect if initialization already succeeded. Otherwise it unblocks waiters with
            // false.
            _initialized.TrySetResult(false);
            // The store's writer is aborted and drained even on failure, so queued store work for
            // this id finishes before results are published.
            try { _store.AbortQueuedWriter(_id); await _store.WaitForCallDrainAsync(_id).ConfigureAwait(false); }
            catch (Exception ex) { Fail(ex); }
            lock (_gate)
            {
                _workerCompleted = true;
                _frames.Clear();
                _pendingFrames = 0;
                // Covers End arriving when the worker left before reaching finalization, for
                // example after an exception.
                if (_ended && !_endSettled) SettleLateEnd();
            }
            // The late end must finish before the final partial flush and result reporting.
            await LateEnd.ConfigureAwait(false);
            FlushPartialOnDisposal();
            // Finalization is published before Completion, and the store retires the capture last.
            _finalization.TrySetResult(SettledFinalization());
            _completion.TrySetResult();
            _store.RetireQueuedCapture(_id, this);
        }
    }

    /// <summary>
    /// Both callers hold _gate. Values are captured now and the store's late-end runner commits any
    /// partial and ends the call.
    /// </summary>
    private void SettleLateEnd()
    {
        if (CustodyReleased) return;
        _endSettled = true;
        string? reason = _endReason;
        CaptureObservation? completion = _completionObservation;
        string? partial = _partialCommitted ? null : _partial;
        LateEnd = _store.RunLateEnd(
            _id,
            () =>
            {
                try
                {
                    if (partial is not null) CommitPartial(partial);
                    _store.EndCall(_id, reason, completion);
                }
                catch (Exception ex) { Fail(ex); }
            });
    }

    /// <summary>
    /// Callers hold _gate. Retries keep their attempt counts, and new observations start at 0.
    /// </summary>
    private (CaptureObservation Observation, int Attempts)[] TakeObservations()
    {
        if (_retries.Count == 0 && _observations.Count == 0) return Array.Empty<(CaptureObservation, int)>();
        var observations = _retries.Concat(_observations.Select(observation => (observation, 0))).ToArray();
        _retries.Clear();
        _observations.Clear();
        return observations;
    }

    /// <summary>
    /// A negative result from RecordObservation means failure. On the first failure that still has
    /// attempts left, that item and every item after it go to _retries in order. Example: for
    /// [a,b,c] where b fails at attempt 0, _retries becomes [(b,1),(c,0)]. At the limit, the item
    /// is dropped and the loop continues.
    /// </summary>
    private void JournalObservations(
        (CaptureObservation Observation, int Attempts)[] observations)
    {
        for (int index = 0; index < observations.Length; index++)
        {
            var (observation, attempts) = observations[index];
            if (_store.RecordObservation(_id, observation) >= 0) continue;
            if (attempts + 1 < MaxObservationAttempts)
            {
                lock (_gate)
                {
                    _retries.Add((observation, attempts + 1));
                    _retries.AddRange(observations.Skip(index + 1));
                }
                return;
            }
        }
    }

    /// <summary>
    /// Result reported through Finalization. If reading custody throws, the outcome becomes
    /// INTERRUPTED with CUSTODY_UNREADABLE.
    /// </summary>
    private CaptureFinalization SettledFinalization()
    {
        try
        {
            var custody = _store.GetCustody(_id);
            // With no custody record and no successful initialization, nothing was captured.
            if (custody is null && !_begun)
                return new CaptureFinalization(CaptureFinalization.NotCaptured, null, 0, 0,
                    null, null, "CAPTURE_NOT_BEGUN", Array.Empty<string>());
            var finalized = SipyAudioStore.Finalization(custody);
            // The drain result wins only if it lists more loss reasons. Example: a drain result
            // with 2 reasons against a custody result with 1 returns the drain result.
            lock (_gate)
                return _drainResult is not null && _drainResult.LossReasons.Count > finalized.LossReasons.Count
                    ? _drainResult : finalized;
        }
        catch (Exception ex)
        {
            Fail(ex);
            return new CaptureFinalization(
                CaptureFinalization.Interrupted, null, 0, 0, null, null, "CUSTODY_UNREADABLE", Array.Empty<string>());
        }
    }

    /// <summary>
    /// There are three outcomes. If the store accepted the reason, the capture is marked committed
    /// and the correction is cleared. If custody no longer exists, custody is released and the
    /// correction is cleared. Otherwise the capture stays registered as a correction for a later
    /// retry.
    /// </summary>
    private void CommitPartial(string reason)
    {
        try
        {
            // The lock covers only the flag assignment; SetQueuedCorrection runs after it is
            // released.
            if (_store.MarkPartial(_id, reason)) { lock (_gate) _partialCommitted = true; _store.SetQueuedCorrection(_id, null); }
            else if (_store.IsCustodyGone(_id)) { ReleaseCustody(); _store.SetQueuedCorrection(_id, null); }
            else _store.SetQueuedCorrection(_id, this);
        }
        catch (Exception ex) { _store.SetQueuedCorrection(_id, this); Fail(ex); }
    }

    /// <summary>
    /// Always marks the capture failed. Only one report is queued: a later Fail tries again only if
    /// TryQueueFailureReport returned false. Exceptions thrown by the failure callback are
    /// swallowed.
    /// </summary>
    private void Fail(Exception ex)
    {
        lock (_gate)
        {
            _failed = true;
            if (!_failureReportQueued)
            {
                _failureReportQueued = _store.TryQueueFailureReport(() =>
                {
                    try { _failure(ex); } catch { }
                });
            }
        }
    }
}
