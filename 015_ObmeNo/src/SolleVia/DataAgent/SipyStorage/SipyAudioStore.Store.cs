using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using SolleVia.Persist;

namespace SolleVia.DataAgent.SipyStorage;

/// <summary>
/// File-backed telephony capture store for SIPY calls. Frames go to the per-call .frames file and
/// .meta.json sidecar of SolleVia.Persist; next to them a .custody.json record keeps completeness,
/// loss reasons, retention and the latest capture evidence. Store bookkeeping (late ends, partial
/// corrections, observations after the capture worker stopped, failure reports) runs one item at a
/// time on a single queue.
/// </summary>
internal sealed class SipyAudioStore : IAudioBufferSink, IAudioBufferReader
{
    private const string CustodySuffix = ".custody.json";
    private readonly string _baseDir;
    private readonly AudioBufferOptions _options;
    private readonly SipyStoragePolicy _policy;
    private readonly ILogger _logger;
    private readonly AudioBufferReader _reader;
    private readonly ConcurrentDictionary<string, CallEntry> _calls = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SipyQueuedCapture> _captures = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SipyQueuedCapture> _corrections = new(StringComparer.Ordinal);
    private readonly Channel<Action> _work = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _worker;
    private int _disposed;

    internal SipyAudioStore(string baseDir, AudioBufferOptions options, SipyStoragePolicy policy, ILogger logger)
    {
        _baseDir = baseDir;
        _options = options;
        _policy = policy;
        _logger = logger.ForContext<SipyAudioStore>();
        _reader = new AudioBufferReader(baseDir, NullLogger<AudioBufferReader>.Instance);
        _worker = Task.Run(RunWorkAsync);
    }

    internal bool TemporaryEnabled => _policy.TemporaryEnabled;
    internal int QueueCapacity => Math.Max(1, _options.MaxQueuedFramesPerCall);
    internal Action<BufferedFrame>? BeforeQueuedFrameWrite { get; set; }

    internal SipyQueuedCapture BeginQueuedCapture(
        string callId, CallBufferMetadata meta, string? referenceCallId, Action<Exception> failure)
    {
        var capture = new SipyQueuedCapture(this, callId, meta, referenceCallId, failure);
        if (!_captures.TryAdd(callId, capture))
            throw new InvalidOperationException($"Call {callId} is already being captured.");
        capture.Start();
        return capture;
    }

    internal void RetireQueuedCapture(string callId, SipyQueuedCapture capture)
    {
        _captures.TryRemove(new KeyValuePair<string, SipyQueuedCapture>(callId, capture));
        // A correction still queued for a retired capture is retried once more on the store queue.
        if (_corrections.TryGetValue(callId, out var pending) && ReferenceEquals(pending, capture))
            RunQueuedWork(capture.RetryPartial);
    }

    internal void SetQueuedCorrection(string callId, SipyQueuedCapture? capture)
    {
        if (capture is null) _corrections.TryRemove(callId, out _);
        else _corrections[callId] = capture;
    }

    public void BeginCall(string callId, CallBufferMetadata meta) => BeginCallWithEvidence(callId, meta, null);

    internal void BeginCallWithEvidence(string callId, CallBufferMetadata meta, string? referenceCallId)
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(SipyAudioStore));
        var entry = new CallEntry(meta);
        if (!_calls.TryAdd(callId, entry))
            throw new InvalidOperationException($"Call {callId} is already being buffered.");
        try
        {
            if (string.IsNullOrEmpty(meta.CallId)) meta.CallId = callId;
            if (meta.StartUtc == default) meta.StartUtc = DateTimeOffset.UtcNow;
            meta.State = "Active";
            entry.Writer = new CallBufferWriter(callId, _baseDir, _options, meta.StartUtc, NullLogger.Instance);
            entry.Writer.WriteActiveSidecar(meta);
            entry.CustodyPath = Path.ChangeExtension(entry.Writer.FramesPath, CustodySuffix);
            var now = DateTimeOffset.UtcNow;
            entry.Custody = new Custody
            {
                CallId = callId,
                OwnerScope = "SIPY",
                ReferenceCallId = referenceCallId,
                TemporaryPending = TemporaryEnabled,
                TemporaryExpiresAt = TemporaryEnabled
                    ? SipyStoragePolicy.AddHoursClamped(now, SipyStoragePolicy.TemporaryExpiryHours) : null,
                LegacyMetadataPath = entry.Writer.MetaPath,
                Retained = _policy.RetainedEnabled,
                RetentionHours = _policy.RetentionHours,
                ArchiveUntil = _policy.RetainedEnabled ? SipyStoragePolicy.AddHoursClamped(now, _policy.RetentionHours) : null,
                Availability = "CAPTURING",
                Metadata = meta,
            };
            SaveCustody(entry);
            entry.Initialized.TrySetResult(true);
        }
        catch
        {
            entry.Writer?.Dispose();
            entry.Initialized.TrySetResult(false);
            throw;
        }
    }

    internal Task<bool> WaitForCallInitializationAsync(string callId) =>
        _calls.TryGetValue(callId, out var entry) ? entry.Initialized.Task : Task.FromResult(false);

    public void WriteFrame(string callId, BufferedFrame frame)
    {
        var entry = Entry(callId);
        lock (entry.Gate)
        {
            if (entry.Aborted || entry.Ended) return;
            entry.Writer!.AppendFrame(frame);
        }
    }

    public void SetCodec(string callId, string? codec)
    {
        var entry = Entry(callId);
        lock (entry.Gate) entry.Meta.Codec = codec;
    }

    public void SetAssistCallId(string callId, string? assistCallId)
    {
        var entry = Entry(callId);
        lock (entry.Gate) entry.Meta.AssistCallId = assistCallId;
    }

    /// <summary>Journals an observation into the custody evidence; returns its revision, or -1 on failure.</summary>
    internal int RecordObservation(string callId, CaptureObservation observation)
    {
        try
        {
            var entry = Entry(callId);
            lock (entry.Gate)
            {
                var custody = entry.Custody!;
                var evidence = custody.Evidence ??= new CaptureEvidence();
                if (!evidence.SnapshotFrozen)
                {
                    if (evidence.ObservationRevision == 0) evidence.Snapshot = observation.Snapshot.Clone();
                    else evidence.Snapshot.Merge(observation.Snapshot);
                }
                evidence.ObservedIdentifiers = observation.ObservedIdentifiers;
                evidence.MappingState = observation.MappingState;
                evidence.MatchedPositionId = observation.MatchedPositionId;
                evidence.MatchedIdentifier = observation.MatchedIdentifier;
                evidence.ConnectorId = observation.ConnectorId;
                evidence.ConnectorName = observation.ConnectorName;
                evidence.ObservationRevision++;
                custody.DeliveryPending = true;
                SaveCustody(entry);
                return evidence.ObservationRevision;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Unable to record capture observation for call {CallId}: {Category}",
                callId, SipyStorageDiagnostics.ErrorCategory(ex));
            return -1;
        }
    }

    internal bool MarkPartial(string callId, string reason)
    {
        if (!_calls.TryGetValue(callId, out var entry) || entry.Custody is null) return false;
        lock (entry.Gate)
        {
            var custody = entry.Custody;
            custody.Completeness = CaptureCompleteness.Partial;
            custody.LossReason ??= reason;
            if (!custody.LossReasons.Contains(reason)) custody.LossReasons.Add(reason);
            SaveCustody(entry);
            return true;
        }
    }

    internal bool IsCustodyGone(string callId) =>
        !_calls.TryGetValue(callId, out var entry) || entry.CustodyPath is null ||
        entry.Custody?.EvictedAt is not null || !File.Exists(entry.CustodyPath);

    internal Custody? GetCustody(string callId)
    {
        if (!_calls.TryGetValue(callId, out var entry) || entry.CustodyPath is null) return null;
        lock (entry.Gate)
        {
            if (!File.Exists(entry.CustodyPath)) return null;
            return JsonSerializer.Deserialize(File.ReadAllText(entry.CustodyPath), SipyStorageJsonContext.Default.Custody);
        }
    }

    internal static CaptureFinalization Finalization(Custody? custody)
    {
        if (custody is null)
            return new CaptureFinalization(CaptureFinalization.Interrupted, null, 0, 0, null, null,
                "CUSTODY_MISSING", Array.Empty<string>());
        var meta = custody.Metadata;
        bool finalized = meta?.State == "Finalized" && custody.Completeness == CaptureCompleteness.Complete;
        return new CaptureFinalization(
            finalized ? CaptureFinalization.Finalized : CaptureFinalization.Interrupted,
            custody.Completeness,
            meta?.FrameCount ?? 0,
            meta?.SizeBytes ?? 0,
            meta?.Sha256,
            custody.ContainerSha256,
            finalized ? null : custody.LossReason ?? "CAPTURE_NOT_FINALIZED",
            custody.LossReasons.ToArray());
    }

    public void EndCall(string callId, string endReason) => EndCall(callId, endReason, null);

    internal void EndCall(string callId, string? endReason, CaptureObservation? completion)
    {
        var entry = Entry(callId);
        if (completion is not null && RecordObservation(callId, completion) >= 0)
            lock (entry.Gate) { if (entry.Custody!.Evidence is { } evidence) evidence.SnapshotFrozen = true; }
        lock (entry.Gate)
        {
            if (entry.Ended) return;
            entry.Ended = true;
            var custody = entry.Custody!;
            try
            {
                entry.Writer!.Finalize(entry.Meta, endReason ?? "");
                using (var frames = File.OpenRead(entry.Writer.FramesPath))
                    custody.ContainerSha256 = Convert.ToHexString(SHA256.HashData(frames)).ToLowerInvariant();
                custody.Completeness ??= CaptureCompleteness.Complete;
                custody.Availability = "AVAILABLE";
            }
            catch (Exception ex)
            {
                custody.Completeness = CaptureCompleteness.Corrupt;
                custody.LossReason ??= CaptureLoss.PersistenceFailed;
                if (!custody.LossReasons.Contains(CaptureLoss.PersistenceFailed))
                    custody.LossReasons.Add(CaptureLoss.PersistenceFailed);
                _logger.Error("Unable to finalize telephony capture for call {CallId}: {Category}",
                    callId, SipyStorageDiagnostics.ErrorCategory(ex));
            }
            finally { entry.Writer!.Dispose(); }
            custody.Metadata = entry.Meta;
            SaveCustody(entry);
        }
    }

    internal Task<CaptureFinalization> FinalizeCallAsync(string callId, string? endReason, CaptureObservation? completion)
    {
        EndCall(callId, endReason, completion);
        return Task.FromResult(Finalization(GetCustody(callId)));
    }

    internal Task RunLateEnd(string callId, Action end) => RunQueuedWork(end);

    internal void AbortQueuedWriter(string callId)
    {
        if (_calls.TryGetValue(callId, out var entry))
            lock (entry.Gate) entry.Aborted = true;
    }

    /// <summary>Writes are synchronous under the call gate, so the drain completes once the gate is free.</summary>
    internal Task WaitForCallDrainAsync(string callId)
    {
        if (_calls.TryGetValue(callId, out var entry))
            lock (entry.Gate) { }
        return Task.CompletedTask;
    }

    internal Task RunQueuedWork(Action work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            try { work(); done.TrySetResult(); }
            catch (Exception ex) { done.TrySetException(ex); }
        }
        if (!_work.Writer.TryWrite(Run)) done.TrySetException(new ObjectDisposedException(nameof(SipyAudioStore)));
        return done.Task;
    }

    internal bool TryQueueFailureReport(Action report) => _work.Writer.TryWrite(report);

    internal bool IsReplayUsable(string callId) =>
        TemporaryEnabled && _calls.TryGetValue(callId, out var entry) &&
        entry.Custody is { EvictedAt: null } custody && custody.Completeness is null or CaptureCompleteness.Complete &&
        entry.CustodyPath is not null && File.Exists(entry.CustodyPath);

    internal string? GetFramesPath(string callId) =>
        _calls.TryGetValue(callId, out var entry) ? entry.Writer?.FramesPath : null;

    /// <summary>Keeps the call's custody from being released while a replay reads its frames.</summary>
    internal IDisposable AcquireReplayReadHold(string callId)
    {
        var entry = Entry(callId);
        Interlocked.Increment(ref entry.ReadHolds);
        return new ReadHold(entry);
    }

    public BufferedCall OpenCall(string callId) => _reader.OpenCall(callId)!;

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        foreach (var capture in _captures.Values)
            await capture.End("Shutdown", interrupted: true).ConfigureAwait(false);
        _work.Writer.TryComplete();
        await _worker.ConfigureAwait(false);
        foreach (var entry in _calls.Values)
            lock (entry.Gate) entry.Writer?.Dispose();
    }

    private async Task RunWorkAsync()
    {
        await foreach (var work in _work.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { work(); }
            catch (Exception ex) { _logger.Error(ex, "Telephony storage work item failed"); }
        }
    }

    private CallEntry Entry(string callId) =>
        _calls.TryGetValue(callId, out var entry) && entry.Writer is not null
            ? entry
            : throw new InvalidOperationException($"Call {callId} is not being buffered.");

    private static void SaveCustody(CallEntry entry)
    {
        var tmp = entry.CustodyPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(entry.Custody!, SipyStorageJsonContext.Default.Custody));
        File.Move(tmp, entry.CustodyPath!, overwrite: true);
    }

    private sealed class CallEntry(CallBufferMetadata meta)
    {
        public object Gate { get; } = new();
        public CallBufferMetadata Meta { get; } = meta;
        public CallBufferWriter? Writer { get; set; }
        public Custody? Custody { get; set; }
        public string? CustodyPath { get; set; }
        public bool Ended { get; set; }
        public bool Aborted { get; set; }
        public int ReadHolds;
        public TaskCompletionSource<bool> Initialized { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class ReadHold(CallEntry entry) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) Interlocked.Decrement(ref entry.ReadHolds);
        }
    }

    /// <summary>The per-call custody record, stored as &lt;call&gt;.custody.json beside the frames file.</summary>
    internal sealed class Custody
    {
        public int SchemaVersion { get; set; } = 1;
        public string CallId { get; set; } = "";
        public string OwnerScope { get; set; } = "";
        public string? ReferenceCallId { get; set; }
        public bool TemporaryPending { get; set; }
        public string? TemporaryReleaseReason { get; set; }
        public DateTimeOffset? TemporaryReleasedAt { get; set; }
        public DateTimeOffset? TemporaryExpiresAt { get; set; }
        public string? LegacyMetadataPath { get; set; }
        public bool Retained { get; set; }
        public int RetentionHours { get; set; }
        public DateTimeOffset? ArchiveUntil { get; set; }
        public string? Availability { get; set; }
        public string? LossReason { get; set; }
        public string? ContainerSha256 { get; set; }
        public CallBufferMetadata? Metadata { get; set; }
        public string? Completeness { get; set; }
        public List<string> LossReasons { get; set; } = new();
        public CaptureEvidence? Evidence { get; set; }
        public bool DeliveryPending { get; set; }
        public string? EvictionReason { get; set; }
        public DateTimeOffset? EvictedAt { get; set; }
    }

    /// <summary>Expiry record of a buffer written by the older file sink.</summary>
    internal sealed class LegacyExpiry
    {
        public string Source { get; set; } = "";
        public string CallId { get; set; } = "";
        public DateTimeOffset StartUtc { get; set; }
    }
}
