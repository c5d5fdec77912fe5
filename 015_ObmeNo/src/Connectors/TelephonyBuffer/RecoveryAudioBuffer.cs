/*
 * Sits between a telephony source and a persistence sink: it numbers each call's frames with an
 * ordinal, keeps the most recent ones in a bounded per-call queue, and forwards each frame either
 * to a queued capture, when the sink is a SipyAudioStore, or straight to the sink. A recovery
 * session started mid-call is given a boundary ordinal. Frames below the boundary are replayed as
 * a persisted disk prefix plus any in-memory frames not yet on disk, checked against the retained
 * history. Frames from the boundary on are pushed to the session's live tail by TryWriteFrame.
 * IsReplayReady separately verifies the on-disk frames file, incrementally, against that same
 * history. Per-call state lives in one dictionary under its own Gate lock, and most entry points
 * count themselves in and out so DisposeAsync can wait for in-flight work before tearing down
 * sessions and disposing the sink.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Text;
using Serilog;
using SolleVia.Persist;
using SolleVia.DataAgent.SipyStorage;
using System.Runtime;
using System.Text.Json;
namespace ObmeNo.Connectors.TelephonyBuffer;

/// <summary>
/// Call-scoped telephony audio buffer. It keeps a bounded in-memory history of recent frames
/// next to the persisted capture, so that a recovery session can replay the persisted prefix
/// followed by the live tail. Ended calls are dropped after a retention period.
/// </summary>
public sealed class RecoveryAudioBuffer : IAudioBufferSink, IAsyncDisposable
{
    /// <summary>
    /// Frames kept per call in memory; with capacity N, only the last N ordinals are available for
    /// verification and for filling the gap between disk and a recovery boundary.
    /// </summary>
    internal const int DefaultHistoryCapacity = 2_200;
    /// <summary>
    /// Capacity handed to each RecoveryBufferSession for its live tail.
    /// </summary>
    internal const int DefaultTailCapacity = 50_000;
    /// <summary>
    /// How long an ended call's state stays in _calls before PruneEndedCalls may drop it.
    /// </summary>
    private static readonly TimeSpan EndedCallRetention = TimeSpan.FromMinutes(5);
    private readonly ILogger _logger;
    private readonly IAudioBufferSink _sink;
    private readonly IAudioBufferReader _reader;
    private readonly Action? _startupReconciliation;
    private readonly int _historyCapacity;
    private readonly int _tailCapacity;
    private readonly string? _bufferDirectory;
    /// <summary>
    /// Count of operations entered through TryEnterOperation; DisposeAsync waits for it to reach
    /// zero.
    /// </summary>
    private int _activeOperations;
    /// <summary>
    /// Set to 1 exactly once by DisposeAsync; a nonzero value makes TryEnterOperation refuse new
    /// work.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Counts ended calls so that pruning runs on every 64th end rather than on every end.
    /// </summary>
    private int _endedCallCount;
    private readonly ConcurrentDictionary<string, CallState> _calls = new(StringComparer.Ordinal);
    /// <summary>
    /// Ended calls with their state instance and end time, consumed from the front by
    /// PruneEndedCalls.
    /// </summary>
    private readonly ConcurrentQueue<(string CallId, CallState State, long EndedTicks)> _endedCalls = new();
    /// <summary>
    /// Storage read holds for recovery sessions that reached Ready, released by ReleaseRecovery or
    /// DisposeAsync.
    /// </summary>
    private readonly ConcurrentDictionary<RecoveryBufferSession, IDisposable> _replayReadHolds = new();
    /// <summary>
    /// Completed by the last ExitOperation after disposal starts; continuations run asynchronously,
    /// so the exiting thread does not resume DisposeAsync inline.
    /// </summary>
    private readonly TaskCompletionSource _operationsDrained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal RecoveryAudioBuffer(
        ILogger logger,
        IAudioBufferSink sink,
        IAudioBufferReader reader,
        Action? startupReconciliation = null,
        int historyCapacity = DefaultHistoryCapacity,
        int tailCapacity = DefaultTailCapacity,
        string? bufferDirectory = null)
    {
        // With at least one history slot, a call that has produced frames and has not ended always
        // has a nonempty History, which IsReplayReady relies on when it reads history[0].
        ArgumentOutOfRangeException.ThrowIfLessThan(historyCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(tailCapacity, 1);
        _logger = logger.ForContext<RecoveryAudioBuffer>();
        _sink = sink;
        _reader = reader;
        _startupReconciliation = startupReconciliation;
        _historyCapacity = historyCapacity;
        _tailCapacity = tailCapacity;
        _bufferDirectory = bufferDirectory;
    }

    /// <summary>
    /// Unlike the other entry points, this throws ObjectDisposedException after disposal instead of
    /// silently ignoring the request.
    /// </summary>
    internal void PerformStartupReconciliation()
    {
        EnterOperationOrThrow();
        try { _startupReconciliation?.Invoke(); }
        finally { ExitOperation(); }
    }

    public void BeginCall(string callId, CallBufferMetadata meta)
    {
        BeginCallWithEvidence(callId, meta, referenceCallId: null);
    }

    /// <summary>
    /// Creates or reuses the call's state, since frames or partial marks may arrive before begin.
    /// With a SipyAudioStore sink it starts a queued capture whose failure callback records the
    /// first failure category under Gate; other sinks get BeginCall directly. Ended calls are
    /// refused and a failed begin is sticky. A repeated begin is a no-op only in the SipyAudioStore
    /// case.
    /// </summary>
    internal void BeginCallWithEvidence(string callId, CallBufferMetadata meta, string? referenceCallId)
    {
        if (!TryEnterOperation())
        {
            _logger.Warning("Ignoring telephony buffer begin after disposal began for call {CallId}", callId);
            return;
        }
        try
        {
            var state = _calls.GetOrAdd(callId, static _ => new CallState());
            lock (state.Gate)
            {
                if (state.Ended)
                {
                    _logger.Warning("Ignoring telephony buffer begin after end for call {CallId}", callId);
                    return;
                }
                if (state.BeginFailed) return;
                if (state.Begun && _sink is SipyAudioStore) return;
                try
                {
                    if (_sink is SipyAudioStore store)
                    {
                        state.Capture = store.BeginQueuedCapture(callId, meta, referenceCallId, ex =>
                        {
                            lock (state.Gate)
                                state.WriteFailure ??= SipyStorageDiagnostics.ErrorCategory(ex);
                            LogStorageFailure(ex, "persist telephony audio", callId);
                        });
                    }
                    else
                    {
                        _sink.BeginCall(callId, meta);
                    }
                    // A partial reason recorded by MarkCapturePartial before the capture existed
                    // is applied now, so an early mark is not lost.
                    if (state.PartialReason is { } partialReason)
                        state.Capture?.MarkPartial(partialReason);
                    state.Begun = true;
                }
                catch (Exception ex)
                {
                    // Setting WriteFailure stops TryWriteFrame from persisting. It also makes
                    // readiness and recovery report the call as unavailable.
                    state.BeginFailed = true;
                    state.WriteFailure = SipyStorageDiagnostics.ErrorCategory(ex);
                    LogStorageFailure(ex, "begin telephony persistence", callId);
                }
            }
        }
        finally { ExitOperation(); }
    }

    private void LogStorageFailure(Exception exception, string operation, string callId)
    {
        _logger.Error(
            "Unable to {StorageOperation} for call {CallId}: {ExceptionType} ({StorageErrorCategory}, HResult {StorageErrorCode})",
            operation,
            callId,
            exception.GetType().FullName,
            SipyStorageDiagnostics.ErrorCategory(exception),
            SipyStorageDiagnostics.ErrorCode(exception));
    }

    public void WriteFrame(string callId, BufferedFrame frame) => TryWriteFrame(callId, frame);

    /// <summary>
    /// Resolves when the call's queued capture completes; unknown calls and calls without a capture
    /// resolve immediately.
    /// </summary>
    internal Task WaitForCaptureDrainAsync(string callId)
    {
        return _calls.TryGetValue(callId, out var state) && state.Capture is { } capture
            ? capture.Completion
            : Task.CompletedTask;
    }

    /// <summary>
    /// Re-types the capture's finalization result as nullable so that callers without a capture get
    /// null; ExecuteSynchronously runs the unwrap on the completing thread.
    /// </summary>
    internal Task<CaptureFinalization?> WaitForFinalizationAsync(string callId)
    {
        return _calls.TryGetValue(callId, out var state) && state.Capture is { } capture
            ? capture.Finalization.ContinueWith(
                static task => task.Result, TaskContinuationOptions.ExecuteSynchronously)
            : Task.FromResult<CaptureFinalization?>(null);
    }

    /// <summary>
    /// Observations reach only a queued capture; with other sinks or unknown calls they are
    /// dropped.
    /// </summary>
    internal void RecordObservation(string callId, CaptureObservation observation)
    {
        if (!TryEnterOperation()) return;
        try
        {
            if (_calls.TryGetValue(callId, out var state) && state.Capture is { } capture)
                capture.SetObservation(observation);
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Sets the sticky flag without taking Gate or entering an operation.
    /// </summary>
    internal void MarkReplayUnavailable(string callId)
    {
        if (_calls.TryGetValue(callId, out var state))
            state.ReadinessFailed = true;
    }

    /// <summary>
    /// Marks the call as not replayable and keeps the first reason given. If no capture exists yet,
    /// PartialRecorded still becomes true, and BeginCallWithEvidence later forwards PartialReason
    /// to the new capture. Unknown call IDs are ignored.
    /// </summary>
    internal void MarkCapturePartial(string callId, string reason)
    {
        if (!TryEnterOperation()) return;
        try
        {
            if (!_calls.TryGetValue(callId, out var state)) return;
            lock (state.Gate)
            {
                state.ReadinessFailed = true;
                state.PartialReason ??= reason;
                if (state.PartialRecorded) return;
                state.Capture?.MarkPartial(reason);
                state.PartialRecorded = true;
            }
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Reports whether the on-disk frames file has been proven identical to the in-memory history
    /// up to the oldest retained frame. VerifiedOffset and VerifiedOrdinal persist between calls,
    /// so each check reads only the frames appended since the previous check. Returns false without
    /// a buffer directory or after disposal. A detected mismatch sets ReadinessFailed for good.
    /// </summary>
    internal bool IsReplayReady(string callId)
    {
        if (_bufferDirectory is null || !TryEnterOperation()) return false;
        try
        {
            if (!_calls.TryGetValue(callId, out var state)) return false;
            // Checked before taking any lock, so an unusable store short-circuits without file
            // I/O.
            if (_reader is SipyAudioStore readerStorage && !readerStorage.IsReplayUsable(callId))
                return false;

            // ReadinessGate lets one verifier per call advance the cursor fields at a time. Gate
            // is held only briefly, to snapshot state, and is released during file I/O so
            // TryWriteFrame is not blocked.
            lock (state.ReadinessGate)
            {
                SequencedFrame[] history;
                long producedCount;
                lock (state.Gate)
                {
                    if (!state.Begun || state.Ended ||
                        state.Capture is { ReplayEligible: false } ||
                        state.WriteFailure is not null ||
                        state.ReadinessFailed ||
                        state.NextOrdinal == 0 ||
                        state.Recovery?.DegradedReason is not null)
                    {
                        return false;
                    }
                    // Snapshot taken under Gate; since NextOrdinal is above zero and the call has
                    // not ended, at least one frame is retained.
                    history = [.. state.History];
                    producedCount = state.NextOrdinal;
                }

                try
                {
                    // Resolved once and cached in ReadinessPath. Without a SipyAudioStore reader,
                    // it scans the buffer directory for a file named after the call ID with each
                    // invalid file-name character replaced by an underscore (a/b becomes
                    // a_b.frames). The file is accepted only when exactly one match exists; taking
                    // two is enough to tell one match from several.
                    var framesPath = state.ReadinessPath ??= _reader is SipyAudioStore framesStorage
                        ? framesStorage.GetFramesPath(callId)
                        : Directory.EnumerateFiles(_bufferDirectory, "*.frames", SearchOption.AllDirectories)
                            .Where(path => string.Equals(Path.GetFileName(path),
                                string.Join("_", callId.Split(Path.GetInvalidFileNameChars())) + ".frames",
                                StringComparison.Ordinal))
                            .Take(2).ToArray() is { Length: 1 } files ? files[0] : null;
                    if (framesPath is null) return false;
                    // The metadata file shares the frames file's base name, so x.frames pairs with
                    // x.meta.json. It must name this call and, when it records a frames file name,
                    // that exact file.
                    var metadata = JsonSerializer.Deserialize<CallBufferMetadata>(
                        File.ReadAllText(Path.ChangeExtension(framesPath, ".meta.json")));
                    if (metadata?.CallId != callId || !string.IsNullOrEmpty(metadata.FramesFileName) &&
                        metadata.FramesFileName != Path.GetFileName(framesPath))
                        return false;

                    // ReadWrite sharing allows reading while the capture may still be appending.
                    using var framesStream = new FileStream(
                        framesPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The header is validated only on the first pass; after that, VerifiedOffset
                    // points past the last verified frame.
                    if (state.VerifiedOffset == 0)
                    {
                        BufferFrameFormat.ValidateHeader(framesStream);
                        state.VerifiedOffset = framesStream.Position;
                    }
                    // A file shorter than the length already verified has lost verified content,
                    // so the failure is made sticky.
                    if (framesStream.Length < state.VerifiedOffset)
                    {
                        state.ReadinessFailed = true;
                        return false;
                    }
                    framesStream.Position = state.VerifiedOffset;
                    long historyStart = history[0].Ordinal;
                    using IEnumerator<BufferedFrame> persisted = BufferFrameFormat.ReadFrames(framesStream).GetEnumerator();
                    // Matches each persisted frame from the cursor to the retained frame with the
                    // same ordinal. Example: with ordinals 2800 to 4999 retained, persisted
                    // ordinal 3000 is compared with history[200], while ordinal 2000 gives index
                    // -800, which has aged out, so readiness fails permanently. Verification stops
                    // at producedCount.
                    while (state.VerifiedOrdinal < producedCount && persisted.MoveNext())
                    {
                        long historyIndex = state.VerifiedOrdinal - historyStart;
                        if (historyIndex < 0 || historyIndex >= history.Length ||
                            !FramesEqual(history[historyIndex].Frame, persisted.Current))
                        {
                            state.ReadinessFailed = true;
                            return false;
                        }
                        state.VerifiedOrdinal++;
                        state.VerifiedOffset = framesStream.Position;
                    }
                    // Disk ended before reaching the oldest retained ordinal, so the frames in
                    // between can never be compared.
                    if (state.VerifiedOrdinal < historyStart)
                    {
                        state.ReadinessFailed = true;
                        return false;
                    }
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    return false;
                }

                // Custody and every failure condition are rechecked because the call may have
                // ended, failed or been disposed while Gate was released. The verified cursor must
                // also reach the oldest retained ordinal, or NextOrdinal when nothing is retained.
                var finalReadStore = _reader as SipyAudioStore;
                bool finalCustodyReady = finalReadStore is null || finalReadStore.IsReplayUsable(callId);
                lock (state.Gate)
                {
                    bool ready = finalCustodyReady &&
                        Volatile.Read(ref _disposed) == 0 &&
                        !state.Ended &&
                        state.Capture is not { ReplayEligible: false } &&
                        state.WriteFailure is null &&
                        !state.ReadinessFailed &&
                        state.Recovery?.DegradedReason is null &&
                        state.VerifiedOrdinal >= (state.History.TryPeek(out var oldest) ? oldest.Ordinal : state.NextOrdinal);
                    return ready;
                }
            }
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Assigns the next ordinal under Gate and appends the frame to the history, dropping the
    /// oldest entry beyond capacity. It then hands the frame to any attached recovery session's
    /// tail and persists it unless a begin or write failure already happened. Returns the session's
    /// health when one is attached, otherwise whether persistence is still healthy. Frames for an
    /// ended call get no ordinal and return false.
    /// </summary>
    internal bool TryWriteFrame(string callId, BufferedFrame frame)
    {
        if (!TryEnterOperation())
        {
            _logger.Warning("Ignoring telephony buffer frame after disposal began for call {CallId}", callId);
            return false;
        }
        try
        {
            // State is created on first use, so frames arriving before BeginCall are still
            // numbered and retained; without a capture they go to the sink's WriteFrame.
            var state = _calls.GetOrAdd(callId, static _ => new CallState());
            var preservedFrame = frame;
            lock (state.Gate)
            {
                if (state.Ended)
                    return false;
                long ordinal = state.NextOrdinal++;
                state.History.Enqueue(new SequencedFrame(ordinal, preservedFrame));
                while (state.History.Count > _historyCapacity)
                    state.History.Dequeue();
                state.Recovery?.TryWriteTail(ordinal, preservedFrame);

                try
                {
                    if (state.WriteFailure is null && !state.BeginFailed)
                    {
                        if (state.Capture is { } queuedCapture)
                        {
                            // A refused admission is recorded as a failure category, which stops
                            // further persistence for this call.
                            if (!queuedCapture.TryWrite(frame))
                                state.WriteFailure ??= "capture_admission_failed";
                        }
                        else
                        {
                            _sink.WriteFrame(callId, frame);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Storage exceptions are not rethrown. The call stops persisting and reports
                    // the failure through the return value.
                    state.WriteFailure = SipyStorageDiagnostics.ErrorCategory(ex);
                    LogStorageFailure(ex, "persist telephony audio", callId);
                }

                return state.Recovery is { } recovery
                    ? recovery.DegradedReason is null
                    : state.WriteFailure is null;
            }
        }
        finally { ExitOperation(); }
    }

    public void EndCall(string callId, string endReason) => EndCall(callId, endReason, null);

    /// <summary>
    /// Ends the call once. The first end marks the state and closes the capture or sink; a finally
    /// then completes any recovery tail, detaches the session and clears the history, even if
    /// closing throws. Ending an unknown call creates an already-ended state, so a later BeginCall
    /// for that ID is ignored until the state is pruned.
    /// </summary>
    internal void EndCall(
        string callId,
        string endReason,
        CaptureObservation? completion)
    {
        if (!TryEnterOperation())
        {
            _logger.Warning("Ignoring telephony buffer end after disposal began for call {CallId}", callId);
            return;
        }
        try
        {
            var state = _calls.GetOrAdd(callId, static _ => new CallState());
            bool endedNow = false;

            try
            {
                lock (state.Gate)
                {
                    if (state.Ended) return;
                    state.Ended = true;
                    endedNow = true;
                    try
                    {
                        if (state.Capture is { } queuedCapture)
                        {
                            // A normal end, so the capture is not marked interrupted.
                            queuedCapture.End(endReason, completion, interrupted: false);
                        }
                        else
                        {
                            _sink.EndCall(callId, endReason);
                        }
                    }
                    finally
                    {
                        state.Recovery?.CompleteTail();
                        state.Recovery = null;
                        state.History.Clear();
                    }
                }
            }
            finally
            {
                // Only the thread that set Ended queues the state, so each state is queued once.
                // Every 64th end, for example the 64th and the 128th, runs a prune pass.
                if (endedNow)
                {
                    var endedTicks = DateTime.UtcNow.Ticks;
                    _endedCalls.Enqueue((callId, state, endedTicks));
                    if (Interlocked.Increment(ref _endedCallCount) % 64 == 0)
                        PruneEndedCalls(endedTicks);
                }
            }
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Records that capture has finished, so a recovery started later completes its tail at once,
    /// and completes the tail of any session already attached.
    /// </summary>
    internal void CompleteCapture(string callId)
    {
        if (!TryEnterOperation()) return;
        try
        {
            var state = _calls.GetOrAdd(callId, static _ => new CallState());
            lock (state.Gate)
            {
                state.CaptureFinished = true;
                state.Recovery?.CompleteTail();
            }
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Forwards to the queued capture when one exists. Otherwise only a sink other than
    /// SipyAudioStore receives the ID; for a SipyAudioStore sink without a capture, the value is
    /// dropped.
    /// </summary>
    public void SetAssistCallId(string localCallId, string assistCallId)
    {
        if (!TryEnterOperation())
        {
            _logger.Warning(
                "Ignoring telephony buffer Assist call ID after disposal began for call {CallId}",
                localCallId);
            return;
        }
        try
        {
            if (_calls.TryGetValue(localCallId, out var state) && state.Capture is { } capture)
            {
                capture.SetAssistCallId(assistCallId);
            }
            else if (_sink is not SipyAudioStore)
            {
                _sink.SetAssistCallId(localCallId, assistCallId);
            }
        }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Routed the same way as SetAssistCallId.
    /// </summary>
    public void SetCodec(string callId, string codec)
    {
        if (!TryEnterOperation())
        {
            _logger.Warning("Ignoring telephony buffer codec after disposal began for call {CallId}", callId);
            return;
        }
        try
        {
            if (_calls.TryGetValue(callId, out var state) && state.Capture is { } capture)
            {
                capture.SetCodec(codec);
            }
            else if (_sink is not SipyAudioStore)
            {
                _sink.SetCodec(callId, codec);
            }
        }
        finally { ExitOperation(); }
    }

    internal RecoveryBufferStartResult BeginRecovery(string callId)
    {
        // After disposal this returns a degraded Unavailable result instead of throwing.
        if (!TryEnterOperation())
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.Unavailable, "buffer_disposed");
        try { return BeginRecoveryCore(callId); }
        finally { ExitOperation(); }
    }

    /// <summary>
    /// Checks status under Gate, checks storage custody outside the lock, rechecks, then attaches
    /// the session at boundary producedCount. Next it reads persisted frames up to the boundary
    /// without holding Gate. Finally, back under Gate, it proves that disk frames plus retained
    /// frames cover every ordinal below the boundary exactly once and agree where they overlap.
    /// </summary>
    private RecoveryBufferStartResult BeginRecoveryCore(string callId)
    {
        if (_reader is SipyAudioStore reserveStorage && !reserveStorage.TemporaryEnabled)
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.Unavailable, "temporary_custody_disabled");

        var state = _calls.GetOrAdd(callId, static _ => new CallState());
        lock (state.Gate)
        {
            // Rejects ended, failing or busy calls before touching storage; the check is repeated
            // below because Gate is released in between.
            var uninitialized = CaptureRecoveryStatus(state);
            if (uninitialized is not null) return uninitialized;
        }

        if (_reader is SipyAudioStore readerStorage &&
            !readerStorage.IsReplayUsable(callId))
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.Unavailable, "temporary_custody_unavailable");

        RecoveryBufferSession recovery;
        long producedCount;
        lock (state.Gate)
        {
            var uninitialized = CaptureRecoveryStatus(state);
            if (uninitialized is not null) return uninitialized;

            producedCount = state.NextOrdinal;
            // From here on, TryWriteFrame hands frames numbered producedCount and up to the
            // session, so the prefix must cover exactly the ordinals below producedCount.
            recovery = new RecoveryBufferSession(_logger, this, callId, producedCount, _tailCapacity);
            state.Recovery = recovery;
        }

        // Stays true until Ready is returned; while it is true, the finally releases any read hold
        // taken, so every failure path drops its hold.
        bool recoveryOwned = true;
        try
        {
            if (_reader is SipyAudioStore holdStorage)
            {
                // Keyed by session; on success it outlives this method until ReleaseRecovery or
                // DisposeAsync disposes it.
                try { _replayReadHolds[recovery] = holdStorage.AcquireReplayReadHold(callId); }
                catch (Exception ex)
                {
                    LogStorageFailure(ex, "hold telephony media for replay", callId);
                    return FailRecovery(state, recovery,
                        RecoveryBufferStartStatus.Unavailable, "buffer_hold_failed");
                }
            }

            var queue = new Queue<BufferedFrame>(_historyCapacity);
            long diskFrameCount = 0;
            BufferedCall? persistedCall;

            try
            {
                // Read without Gate so writers keep running; disk frames past the boundary are
                // ignored because they arrive through the live tail.
                persistedCall = _reader.OpenCall(callId);
                if (persistedCall is null)
                    return FailRecovery(state, recovery, RecoveryBufferStartStatus.Missing, "buffer_not_found");
                foreach (var frame in persistedCall.Frames)
                {
                    if (diskFrameCount >= producedCount) break;
                    diskFrameCount++;
                    queue.Enqueue(frame);
                    // Only the last history-capacity disk frames are kept, since older ones cannot
                    // overlap the retained history.
                    if (queue.Count > _historyCapacity) queue.Dequeue();
                }
            }
            catch (Exception ex)
            {
                LogStorageFailure(ex, "read active telephony buffer", callId);
                return FailRecovery(
                    state, recovery, RecoveryBufferStartStatus.Unavailable, "buffer_read_failed");
            }

            lock (state.Gate)
            {
                // EndCall, ReleaseRecovery or DisposeAsync may have detached this session while
                // Gate was released.
                if (!ReferenceEquals(state.Recovery, recovery))
                {
                    return FailRecoveryLocked(state, recovery,
                        RecoveryBufferStartStatus.Unavailable, "recovery_state_changed");
                }

                SequencedFrame[] history = state.History.ToArray();
                // With nothing retained, NextOrdinal stands as the first retained ordinal, so the
                // check below then requires disk to have reached the boundary.
                long firstRetained = history.Length == 0 ? state.NextOrdinal : history[0].Ordinal;

                // Ordinal checks are the correctness proof. Persisted rows before the
                // retained history must form one contiguous, byte-identical prefix. If
                // their exact count cannot be established, failing is safer than replay.
                if (diskFrameCount < producedCount && diskFrameCount < firstRetained)
                {
                    // Example: boundary 5000, retained ordinals 2800 to 4999, 2500 frames on disk;
                    // ordinals 2500 to 2799 are neither on disk nor in memory.
                    return FailRecoveryLocked(state, recovery,
                        RecoveryBufferStartStatus.Incomplete, "persisted_prefix_behind_retained_history");
                }

                var byOrdinal = history.ToDictionary(item => item.Ordinal);
                // Queued disk frames are numbered from diskFrameCount minus their count. Example:
                // 3000 disk frames with capacity 2200 gives ordinals 800 to 2999, and only 2800 to
                // 2999 are compared against retained history.
                long firstQueueOrdinal = diskFrameCount - queue.Count;
                long expected = firstQueueOrdinal;
                foreach (var diskFrame in queue)
                {
                    if (byOrdinal.TryGetValue(expected, out var retained) &&
                        !FramesEqual(retained.Frame, diskFrame))
                    {
                        return FailRecoveryLocked(state, recovery,
                            RecoveryBufferStartStatus.Incomplete,
                            "persisted_prefix_does_not_match_capture_order");
                    }
                    expected++;
                }

                var prefix = new List<BufferedFrame>();
                // Ordinals not yet on disk come from memory. With 3000 frames on disk and boundary
                // 5000, retained frames 3000 to 4999 form the in-memory prefix; any missing
                // ordinal is a gap.
                for (long ordinal = diskFrameCount; ordinal < producedCount; ordinal++)
                {
                    if (!byOrdinal.TryGetValue(ordinal, out var retained))
                        return FailRecoveryLocked(state, recovery,
                            RecoveryBufferStartStatus.Incomplete, "persisted_prefix_has_a_gap");
                    prefix.Add(retained.Frame);
                }

                // The disk part is not materialized here; replay reopens storage through
                // ReadDiskPrefix and reads exactly diskFrameCount frames.
                recovery.SetPrefix(persistedCall.Metadata, () => ReadDiskPrefix(callId, diskFrameCount), prefix);
                // A capture that finished before recovery started writes no more frames, so the
                // tail is completed immediately.
                if (state.CaptureFinished) recovery.CompleteTail();
            }

            _logger.Information(
                "Prepared telephony recovery buffer for call {CallId}: {DiskFrameCount} persisted frames, {MemoryFrameCount} queued-writer frames, boundary {Boundary}",
                callId, diskFrameCount, producedCount - diskFrameCount, producedCount);
            // Ownership of the read hold passes to the session, so the finally must not release
            // it.
            recoveryOwned = false;
            return RecoveryBufferStartResult.Ready(recovery);
        }
        finally
        {
            if (recoveryOwned)
                ReleaseReplayReadHold(recovery);
        }
    }

    /// <summary>
    /// Returns null when recovery may start. Otherwise it returns the result for the first blocking
    /// condition, checked in order: ended, session already attached, failure recorded, capture not
    /// yet replay-eligible.
    /// </summary>
    private static RecoveryBufferStartResult? CaptureRecoveryStatus(CallState state)
    {
        if (state.Ended)
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.Unavailable, "call_ended");
        if (state.Recovery is not null)
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.AlreadyInProgress, "recovery_already_in_progress");
        if (state.WriteFailure is not null || state.ReadinessFailed ||
            state.Capture is { ReplayFailed: true })
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.Unavailable, "disk_write_failed");
        if (state.Capture is { ReplayEligible: false })
            return RecoveryBufferStartResult.Degraded(
                RecoveryBufferStartStatus.AlreadyInProgress, "capture_catching_up");
        return null;
    }

    /// <summary>
    /// Wraps the disk reader so that exceptions from advancing or disposing the enumerator are
    /// logged and rethrown as RecoveryBufferReadException, giving replay consumers a single
    /// exception type.
    /// </summary>
    private IEnumerable<BufferedFrame> ReadDiskPrefix(string callId, long count)
    {
        var frames = ReadDiskPrefixCore(callId, count).GetEnumerator();
        try
        {
            while (ReadStorageSafely(callId, frames.MoveNext))
                yield return frames.Current;
        }
        finally
        {
            // Disposal goes through the same wrapper, so a failure while closing storage surfaces
            // the same way.
            ReadStorageSafely(callId, () =>
            {
                frames.Dispose();
                return true;
            });
        }
    }

    /// <summary>
    /// Any exception, including a RecoveryBufferReadException from ReadDiskPrefixCore, is logged
    /// with its category and replaced by a generic one.
    /// </summary>
    private T ReadStorageSafely<T>(string callId, Func<T> read)
    {
        try { return read(); }
        catch (Exception ex)
        {
            LogStorageFailure(ex, "read telephony replay prefix", callId);
            throw new RecoveryBufferReadException(
                "The telephony buffer could not be read during replay.");
        }
    }

    /// <summary>
    /// Reopens the call at replay time and yields its first count frames. If storage holds fewer,
    /// the shortfall is thrown only after the available frames have been yielded.
    /// </summary>
    private IEnumerable<BufferedFrame> ReadDiskPrefixCore(string callId, long count)
    {
        var persistedCall = _reader.OpenCall(callId) ??
            throw new RecoveryBufferReadException("The telephony buffer disappeared before replay.");
        long emitted = 0;
        foreach (var frame in persistedCall.Frames)
        {
            if (emitted >= count) break;
            emitted++;
            yield return frame;
        }
        if (emitted != count)
            throw new RecoveryBufferReadException(
                $"The telephony buffer contained {emitted} of the expected {count} persisted frames.");
    }

    /// <summary>
    /// Takes Gate for failure paths that run outside the lock.
    /// </summary>
    private RecoveryBufferStartResult FailRecovery(
        CallState state,
        RecoveryBufferSession session,
        RecoveryBufferStartStatus status,
        string reason)
    {
        lock (state.Gate)
        {
            return FailRecoveryLocked(state, session, status, reason);
        }
    }

    private RecoveryBufferStartResult FailRecoveryLocked(
        CallState state,
        RecoveryBufferSession session,
        RecoveryBufferStartStatus status,
        string reason)
    {
        // Detaches the session only if it is still the attached one. Completing its tail lets any
        // consumer stop waiting; the caller's finally releases the read hold.
        if (ReferenceEquals(state.Recovery, session)) state.Recovery = null;
        session.MarkDegraded(reason);
        session.CompleteTail();
        return RecoveryBufferStartResult.Degraded(status, reason);
    }

    private void ReleaseReplayReadHold(RecoveryBufferSession session)
    {
        // TryRemove makes release idempotent, so ReleaseRecovery, DisposeAsync and failure paths
        // can each call it.
        if (_replayReadHolds.TryRemove(session, out var hold))
            hold.Dispose();
    }

    /// <summary>
    /// Releases the hold first. A call no longer in _calls just completes the session's tail;
    /// otherwise the session is detached only if it is still attached.
    /// </summary>
    internal void ReleaseRecovery(string callId, RecoveryBufferSession session)
    {
        ReleaseReplayReadHold(session);
        if (!_calls.TryGetValue(callId, out var state)) { session.CompleteTail(); return; }
        lock (state.Gate)
        {
            if (ReferenceEquals(state.Recovery, session)) state.Recovery = null;
            session.CompleteTail();
        }
    }

    /// <summary>
    /// Runs once. Waits for entered operations to exit, then degrades and completes every attached
    /// session, clears all call state and releases the remaining holds. The sink is disposed last,
    /// after every counted write has finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // At zero, no ExitOperation would complete the drain task, so it is not awaited; an
        // operation that raced past the disposal check completes it on exit.
        if (Volatile.Read(ref _activeOperations) != 0)
            await _operationsDrained.Task.ConfigureAwait(false);
        foreach (var state in _calls.Values)
        {
            lock (state.Gate)
            {
                state.Recovery?.MarkDegraded("buffer_disposed");
                state.Recovery?.CompleteTail();
                state.Recovery = null;
            }
        }
        _calls.Clear();
        foreach (var session in _replayReadHolds.Keys)
            ReleaseReplayReadHold(session);
        await _sink.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Increments before rechecking disposal, so either DisposeAsync sees the increment and waits,
    /// or this method sees the flag and backs out through ExitOperation.
    /// </summary>
    private bool TryEnterOperation()
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        Interlocked.Increment(ref _activeOperations);
        if (Volatile.Read(ref _disposed) == 0) return true;
        ExitOperation();
        return false;
    }

    private void EnterOperationOrThrow()
    {
        if (!TryEnterOperation()) throw new ObjectDisposedException(nameof(RecoveryAudioBuffer));
    }

    private void ExitOperation()
    {
        // Only a decrement reaching zero after disposal began completes the drain; TrySetResult
        // tolerates repeated completion.
        if (Interlocked.Decrement(ref _activeOperations) == 0 && Volatile.Read(ref _disposed) != 0)
            _operationsDrained.TrySetResult();
    }

    /// <summary>
    /// Removes ended calls from the front of the queue while they are at least five minutes old,
    /// stopping at the first entry that is too recent. The key-value removal drops a call only if
    /// its ID still maps to that same state instance. The lock keeps concurrent pruners from
    /// dequeuing at once.
    /// </summary>
    private void PruneEndedCalls(long now)
    {
        lock (_endedCalls)
        {
            while (_endedCalls.TryPeek(out var entry) &&
                   TimeSpan.FromTicks(now - entry.EndedTicks) >= EndedCallRetention &&
                   _endedCalls.TryDequeue(out entry))
            {
                _calls.TryRemove(new KeyValuePair<string, CallState>(entry.CallId, entry.State));
            }
        }
    }

    /// <summary>
    /// Per-call state. Gate guards most fields, while ReadinessGate serializes IsReplayReady, whose
    /// cursor is VerifiedOrdinal and VerifiedOffset, advanced together after each matched frame.
    /// NextOrdinal is the next frame ordinal, and History holds the most recent ordinal-tagged
    /// frames. Ended, BeginFailed, WriteFailure and ReadinessFailed are never cleared once set, so
    /// each blocks replay for the rest of the call.
    /// </summary>
    private sealed class CallState
    {
        public bool Begun { get; set; }
        internal bool BeginFailed;
        public string? ReadinessPath { get; set; }
        public long VerifiedOffset { get; set; }
        public long VerifiedOrdinal { get; set; }
        public SipyQueuedCapture? Capture;
        public long NextOrdinal { get; set; }
        public RecoveryBufferSession? Recovery { get; set; }
        public string? WriteFailure { get; set; }
        public object Gate { get; } = new();
        public object ReadinessGate { get; } = new();
        public Queue<SequencedFrame> History { get; } = new();
        public bool Ended { get; set; }
        public bool CaptureFinished { get; set; }
        /// <summary>
        /// Volatile because MarkReplayUnavailable sets it without holding Gate.
        /// </summary>
        internal volatile bool ReadinessFailed;
        internal bool PartialRecorded;
        internal string? PartialReason;
    }

    /// <summary>
    /// A frame paired with the ordinal TryWriteFrame assigned to it.
    /// </summary>
    private sealed record SequencedFrame(long Ordinal, BufferedFrame Frame);

    /// <summary>
    /// Frames match only when role, encoding (compared ordinally), sequence, RTP timestamp and
    /// every payload byte agree; both readiness verification and recovery prefix checks use this
    /// equality.
    /// </summary>
    private static bool FramesEqual(BufferedFrame left, BufferedFrame right) =>
        left.Role == right.Role &&
        string.Equals(left.Encoding, right.Encoding, StringComparison.Ordinal) &&
        left.Sequence == right.Sequence &&
        left.RtpTimestamp == right.RtpTimestamp &&
        left.Payload.AsSpan().SequenceEqual(right.Payload);
}
