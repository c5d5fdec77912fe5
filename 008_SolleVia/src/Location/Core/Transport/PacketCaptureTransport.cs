/*
 * Reads TCP packets from a live interface or a PCAP file, filters them by IP and port, and routes
 * each by its directional four-tuple to a CaptureFlow that restores sequence order and frames the
 * bytes into records, or with no framing into context-tagged segments and a stream-end event. Each
 * run is identified by its CancellationTokenSource in _cts, and callbacks, timer ticks and flow
 * guards drop work once IsCurrentRun fails. Start, stop and dispose change state under
 * _lifecycleGate, then drain outside it through a shared reserved completion. A reserved failure
 * completion makes later lifecycle calls wait until the error event is raised, while AsyncLocal
 * markers keep callbacks from awaiting themselves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SolleVia.Acquisition;
using SolleVia.Location.Core.Options;
using System.Linq;
using SharpPcap;
using SolleVia.Location.Core.Transport;
using SolleVia.Transport;

namespace SolleVia.Location.Core.Transport;

/// <summary>
/// Reassembles TCP streams from native packet capture.
/// </summary>
public class PacketCaptureTransport : BaseLocationTransport
{
    /// <summary>
    /// Becomes the source's SkipReplayGapsAtLeast option in StartSharedCapture, as a ten-second
    /// TimeSpan.
    /// </summary>
    private const int MaxReplayDelaySeconds = 10;
    private const int StopTimeoutSeconds = 5;
    private readonly PacketCaptureOptions _options;
    /// <summary>
    /// Fixed for the life of this transport and copied into every flow and every stream context, so
    /// streams from all runs of one instance share it.
    /// </summary>
    private readonly Guid _captureId = Guid.NewGuid();
    /// <summary>
    /// Defaults to native device enumeration; the internal constructor injects another list so
    /// device selection can run without native interfaces.
    /// </summary>
    private readonly Func<IReadOnlyList<ICaptureDevice>> _captureDevicesFactory;
    /// <summary>
    /// Set only after polling has started; StopCore hands it to the cleanup record, which disposes
    /// it after the dispatch and flow drains.
    /// </summary>
    private PacketCaptureSource? _packetSource;
    /// <summary>
    /// Serializes start, stop and dispose bookkeeping. It is held only while fields change and is
    /// released before any drain is awaited or any error event is raised.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Identity of the current run. IsCurrentRun compares references against it, so a callback
    /// holding an older source sees itself as stale.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _captureTask;
    /// <summary>
    /// Reserved failure dispatch, read and written under _startupFailureSync because it is cleared
    /// after the failure event, outside the lifecycle gate.
    /// </summary>
    private Task? _startupFailureTask;
    private readonly object _startupFailureSync = new();
    /// <summary>
    /// Holds the failure task being dispatched in this async flow, letting start, stop and dispose
    /// called from the error handler skip waiting on that same task.
    /// </summary>
    private readonly AsyncLocal<Task?> _startupFailureContextTask = new();
    /// <summary>
    /// Shared drain future for one stop; it counts only while _stopGeneration equals
    /// _runGeneration.
    /// </summary>
    private Task? _stopTask;
    private Task? _disposeTask;
    private long _stopGeneration;
    /// <summary>
    /// Incremented by each successful start; both stop reservations and deferred restarts compare
    /// against it.
    /// </summary>
    private long _runGeneration;
    /// <summary>
    /// Incremented once per StopAsync call, so a deferred restart queued before a later stop is
    /// abandoned.
    /// </summary>
    private long _stopRequestVersion;
    /// <summary>
    /// Set when disposal is reserved and cleared only if that disposal fails, blocking new starts
    /// in between.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Marks that the current async flow is a capture worker of a given run; StopCore uses it to
    /// leave out the capture task it is running inside.
    /// </summary>
    private readonly AsyncLocal<CancellationTokenSource?>
        _captureTaskContext = new();
    /// <summary>
    /// Not readonly because StopCore swaps in an empty dictionary atomically; packet and timer
    /// paths take a Volatile.Read snapshot and keep working against it.
    /// </summary>
    private ConcurrentDictionary<FlowKey, CaptureFlow> _flows = new();
    private Timer? _flowCleanupTimer;
    /// <summary>
    /// Parsed filters are cached at start so each packet avoids reparsing the options.
    /// </summary>
    private IPAddress[] _filterIps = Array.Empty<IPAddress>();
    private int[] _filterPorts = Array.Empty<int>();

    internal int ActiveFlowCount => _flows.Count;

    /// <summary>
    /// Value equality over all four fields means every packet of one direction maps to the same
    /// entry; the opposite direction is a separate key.
    /// </summary>
    private sealed record FlowKey(
        IPAddress SourceIp,
        int SourcePort,
        IPAddress DestinationIp,
        int DestinationPort)
    {
        /// <summary>
        /// Used by RST and SYN handling to reach the entry for the other direction of the
        /// connection.
        /// </summary>
        public FlowKey Reverse => new(
            DestinationIp, DestinationPort, SourceIp, SourcePort);

        public override string ToString() =>
            $"[{SourceIp}]:{SourcePort}->[{DestinationIp}]:{DestinationPort}";
    }

    /// <summary>
    /// What StopCore detaches under the gate, so CompleteStopCleanupAsync can await and dispose it
    /// after the gate is released.
    /// </summary>
    private sealed record StopCleanup(
        BaseLocationTransport.DispatchDrain DispatchDrain,
        Task? CaptureTask,
        Action[] FlowDrains,
        PacketCaptureSource? Source);

    /// <summary>
    /// One direction of one TCP connection: reassembles segments, feeds them to its own framer and
    /// emits at most one end event.
    /// </summary>
    private sealed class CaptureFlow
    {
        private readonly PacketCaptureTransport _owner;
        private readonly CancellationTokenSource _runCts;
        /// <summary>
        /// Serializes receipt, gap expiry and retirement for this flow. Monitor locks are
        /// reentrant, so ReceiveBeforeExpiry and TryExpireGap can call Receive, GapTimedOut and
        /// RetireDetached while already holding it.
        /// </summary>
        private readonly object _ingress = new();
        /// <summary>
        /// Distinguishes successive streams on the same four-tuple in the stream contexts and end
        /// events.
        /// </summary>
        private readonly Guid _generation = Guid.NewGuid();
        /// <summary>
        /// Stopwatch ticks of the last packet; the timer thread reads it without the lock, so reads
        /// and writes go through Interlocked for 64-bit atomicity.
        /// </summary>
        private long _lastSeen = Stopwatch.GetTimestamp();
        public long LastSeen => Interlocked.Read(ref _lastSeen);
        /// <summary>
        /// Initial sequence number of the SYN that created the flow, or null when the flow began
        /// mid-stream; a repeated SYN with the same number keeps the flow.
        /// </summary>
        public uint? SynSequence { get; }
        private bool _endNotified;
        private readonly TcpStreamReassembler _reassembler;
        private readonly StreamFramer _framer;
        private readonly Guid _captureId;
        private readonly IPEndPoint _source;
        private readonly IPEndPoint _destination;
        private readonly bool _unframed;
        /// <summary>
        /// Bytes handed to the framer so far; each segment's context records the offset before that
        /// segment is added.
        /// </summary>
        private long _streamOffset;
        /// <summary>
        /// Context of the segment most recently passed to the framer; OnFramedRecord attaches it in
        /// unframed mode.
        /// </summary>
        private CaptureStreamContext? _context;
        /// <summary>
        /// Written under the lock but read with Volatile outside it by IsCurrentFlow from framer
        /// callbacks.
        /// </summary>
        private bool _retired;
        /// <summary>
        /// Stopwatch timestamp at which the current reassembly gap was first seen, or 0 when no gap
        /// is pending.
        /// </summary>
        private long _gapStarted;

        public CaptureFlow(
            PacketCaptureTransport owner,
            FlowKey key,
            CancellationTokenSource runCts,
            uint? synSequence)
        {
            _owner = owner;
            _runCts = runCts;
            SynSequence = synSequence;
            _captureId = owner._captureId;
            _source = new(key.SourceIp, key.SourcePort);
            _destination = new(key.DestinationIp, key.DestinationPort);
            PacketCaptureOptions options = owner._options;
            // With no framing strategy, every delivered segment gets its own stream context and
            // end events are emitted.
            _unframed = options.FramingStrategy == FramingStrategy.None;
            _reassembler = new(
                options.MaxReassemblyBytes,
                options.MaxPendingSegments);
            _framer = new(
                options.FramingStrategy,
                options.IdleTimeoutMs,
                key.ToString(),
                owner.Logger,
                options.MaxRecordBytes,
                options.EsnTerminatorPattern,
                IsCurrentFlow);
            _framer.DataReceived += OnFramedRecord;
            _framer.TransportError += OnFramerError;
        }

        /// <summary>
        /// Both conditions must hold: a retired flow in a live run and a live flow from a stopped
        /// run are both rejected.
        /// </summary>
        private bool IsCurrentFlow() =>
            !Volatile.Read(ref _retired)
                && _owner.IsCurrentRun(_runCts);

        /// <summary>
        /// Forwards a framed record, attaching the stream context when the
        /// capture is unframed.
        /// </summary>
        private void OnFramedRecord(
            object? sender,
            LocationDataReceivedEventArgs record)
        {
            // For a record raised during _framer.Receive, _context is the one built for that
            // segment, so the copy carries its stream offset.
            LocationDataReceivedEventArgs dispatched = _unframed
                ? new LocationDataReceivedEventArgs
                {
                    RawData = record.RawData,
                    ReceivedAt = record.ReceivedAt,
                    SourceIdentifier = record.SourceIdentifier,
                    CaptureStream = _context
                }
                : record;
            // Dispatch goes through the owner with the flow guard so subscribers never see records
            // from a retired flow.
            _owner.DispatchRecord(dispatched, IsCurrentFlow);
        }

        private void OnFramerError(
            object? sender,
            TransportErrorEventArgs error) =>
            _owner.RaiseTransportError(
                error.Exception,
                error.EffectiveMessage,
                error.IsRecoverable,
                IsCurrentFlow);

        /// <summary>
        /// Copies the endpoint so transcript identity is immune to packet
        /// object reuse and to any stale endpoint mutation by a callback.
        /// </summary>
        private static IPEndPoint CopyEndpoint(IPEndPoint endpoint)
        {
            // IPv6 keeps its ScopeId; a copy built from bytes alone would lose the interface scope
            // of link-local addresses.
            IPAddress address = endpoint.Address;
            IPAddress copiedAddress =
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? new IPAddress(address.GetAddressBytes(), address.ScopeId)
                    : new IPAddress(address.GetAddressBytes());
            return new IPEndPoint(copiedAddress, endpoint.Port);
        }

        /// <summary>
        /// Returns whether the current gap has exhausted its wall-clock
        /// deadline, using the capture timestamp when one is available.
        /// </summary>
        public bool GapTimedOut(DateTimeOffset? capturedAt = null)
        {
            lock (_ingress)
            {
                // A limit of 0 disables gap expiry; the other checks stop a flow with no gap, or
                // no recorded gap start, from timing out.
                int limit = _owner._options.PendingGapTimeoutMs;
                if (limit <= 0 || !_reassembler.HasPendingGap
                    || _gapStarted == 0)
                {
                    return false;
                }
                // File replay compares capture timestamps, live capture uses elapsed stopwatch
                // time. Example: limit 2000 ms, gap begun at capture time 1.0 s, packet at 3.5 s
                // gives 2500 ms, so the gap has timed out.
                return capturedAt.HasValue
                    && _reassembler.GapStartedAt.HasValue
                    ? (capturedAt.Value
                        - _reassembler.GapStartedAt.Value)
                        .TotalMilliseconds >= limit
                    : Stopwatch.GetElapsedTime(_gapStarted)
                        .TotalMilliseconds >= limit;
            }
        }

        /// <summary>
        /// Atomically retires one exact detached flow whose replay gap has
        /// exhausted its timeout, leaving no routing entry to recreate it.
        /// </summary>
        public bool TryExpireGap(
            ConcurrentDictionary<FlowKey, CaptureFlow> flows,
            FlowKey key,
            DateTimeOffset? capturedAt = null,
            DateTimeOffset? receivedAt = null)
        {
            lock (_ingress)
            {
                // Removing the exact key-and-value pair leaves alone a newer flow already
                // registered under the same key; a flow that is retired or not yet timed out is
                // left in place.
                if (_retired || !GapTimedOut(capturedAt)
                    || !flows.TryRemove(
                        new KeyValuePair<FlowKey, CaptureFlow>(key, this)))
                {
                    return false;
                }
                // The caller's receive time, or the current time, stamps the IdleTimeout end
                // event.
                RetireDetached(
                    CaptureStreamEndReason.IdleTimeout,
                    receivedAt ?? DateTimeOffset.UtcNow);
                return true;
            }
        }

        /// <summary>
        /// Processes one payload and correcting trailing ACK while holding
        /// the same ingress gate used by replay-gap expiration.
        /// </summary>
        public bool Receive(
            PacketDotNet.TcpPacket packet,
            byte[] payload,
            DateTimeOffset receivedAt)
        {
            lock (_ingress)
            {
                // Returning false tells the caller this flow consumed nothing, so the packet must
                // go to a replacement flow.
                if (Volatile.Read(ref _retired))
                {
                    return false;
                }
                // Updated before reassembly, so even a segment that is only buffered counts as
                // activity for idle expiry.
                Interlocked.Exchange(ref _lastSeen, Stopwatch.GetTimestamp());
                // Yields the segments now deliverable in order; a TcpReassemblyException raised
                // during receipt leaves the lock and reaches ProcessRawCapture, which removes the
                // flow.
                var accepted = _reassembler.Accept(
                    packet.SequenceNumber,
                    packet.Synchronize,
                    packet.Finished,
                    payload,
                    receivedAt);
                // The gap clock starts at the first packet that leaves a gap and resets once the
                // gap clears, so GapTimedOut measures from the first sighting rather than the
                // latest packet.
                if (_reassembler.HasPendingGap)
                {
                    if (_gapStarted == 0)
                    {
                        _gapStarted = Stopwatch.GetTimestamp();
                    }
                }
                else
                {
                    _gapStarted = 0;
                }
                foreach (var segment in accepted)
                {
                    if (_unframed)
                    {
                        // A fresh context per segment: segments of 100 and 50 bytes get offsets 0
                        // and 100, and _streamOffset ends at 150.
                        _context = new(
                            _generation,
                            CopyEndpoint(_source),
                            CopyEndpoint(_destination),
                            _streamOffset,
                            SynSequence is null,
                            _captureId);
                    }
                    // Checked arithmetic throws OverflowException instead of wrapping the offset
                    // to a negative value.
                    _streamOffset = checked(_streamOffset + segment.Data.Length);
                    _framer.Receive(segment.Data, segment.ReceivedAt);
                }
                // Reassembly completion after FIN raises CleanFin; NotifyEnd does nothing for
                // framed flows or after an earlier end.
                if (_reassembler.Completed)
                {
                    NotifyEnd(CaptureStreamEndReason.CleanFin, receivedAt);
                }
                return true;
            }
        }

        /// <summary>
        /// Consumes a payload tail filled by this segment, then corrects an
        /// expired gap while retaining an unmatched original stream head.
        /// </summary>
        public bool ReceiveBeforeExpiry(
            ConcurrentDictionary<FlowKey, CaptureFlow> flows,
            FlowKey key,
            PacketDotNet.TcpPacket packet,
            byte[] payload,
            DateTimeOffset receivedAt,
            DateTimeOffset? capturedAt)
        {
            lock (_ingress)
            {
                // Offset before this packet, used to tell whether this packet delivered any bytes.
                long offset = _streamOffset;
                // An empty payload counts as having nothing stranded; otherwise the reassembler
                // reports whether this segment carries bytes not yet delivered.
                bool hasTail = payload.Length == 0
                    || _reassembler.HasUndeliveredTail(
                        packet.SequenceNumber,
                        packet.Synchronize,
                        payload.Length);
                if (!Receive(packet, payload, receivedAt))
                {
                    // On a retired flow the packet counts as handled only if it carried no
                    // undelivered bytes; otherwise the caller retries on another flow.
                    return !hasTail;
                }
                // True when the gap did not expire, or when it expired but this packet already
                // advanced the stream or had nothing to deliver. False means its bytes sat behind
                // the expired gap in a now retired flow and must be resent to a new one.
                return !TryExpireGap(
                    flows, key, capturedAt, receivedAt)
                    || _streamOffset != offset || !hasTail;
            }
        }

        /// <summary>
        /// Emits one structured end exactly once when FIN or a route event
        /// retires an unframed capture stream through the shared path.
        /// </summary>
        private void NotifyEnd(
            CaptureStreamEndReason reason,
            DateTimeOffset receivedAt)
        {
            // Framed flows never emit end events, and _endNotified limits unframed flows to one.
            if (!_unframed || _endNotified)
            {
                return;
            }
            _endNotified = true;
            // The end record has empty RawData and carries the final offset and whether a gap was
            // still pending. Its guard checks only the run, because RetireDetached has already
            // marked the flow retired.
            _owner.DispatchStreamEnd(new()
            {
                RawData = ReadOnlyMemory<byte>.Empty,
                ReceivedAt = receivedAt,
                SourceIdentifier = $"{_source}->{_destination}",
                CaptureStream = new(
                    _generation,
                    CopyEndpoint(_source),
                    CopyEndpoint(_destination),
                    _streamOffset,
                    SynSequence is null,
                    _captureId)
                {
                    EndReason = reason,
                    HasPendingGap = _reassembler.HasPendingGap
                }
            }, () => _owner.IsCurrentRun(_runCts));
        }

        /// <summary>
        /// Cancels dispatch for a route entry the caller has already removed,
        /// such as a superseded SYN stream or an expired detached flow.
        /// </summary>
        public void RetireDetached(
            CaptureStreamEndReason reason,
            DateTimeOffset receivedAt)
        {
            lock (_ingress)
            {
                // Idempotent: a flow already retired by another path emits nothing more.
                if (Volatile.Read(ref _retired))
                {
                    return;
                }
                // Set before the framer is told and the end is raised, so any framer output from
                // here on fails IsCurrentFlow.
                Volatile.Write(ref _retired, true);
                _framer.RetireDetached();
                NotifyEnd(reason, receivedAt);
            }
        }

        /// <summary>
        /// Used by StopCore without taking the ingress lock and without an end event; the returned
        /// framer action runs later in CompleteStopCleanupAsync.
        /// </summary>
        public Action Retire()
        {
            Volatile.Write(ref _retired, true);
            return _framer.Retire();
        }
    }

    /// <summary>
    /// With no FilterIp the host part is "*", e.g. FilterPort 5000 gives "*:5000".
    /// </summary>
    protected override string SourceIdentifier =>
        _options.FilterIp is null
            ? $"*:{_options.FilterPort}"
            : $"{_options.FilterIp}:{_options.FilterPort}";
    /// <summary>
    /// Receives only the empty end records of unframed streams, kept apart from the data event.
    /// </summary>
    public event EventHandler<LocationDataReceivedEventArgs>? CaptureStreamEnded;
    /// <summary>
    /// Routed through the base dispatcher with the caller's guard, like data records.
    /// </summary>
    private void DispatchStreamEnd(
        LocationDataReceivedEventArgs record,
        Func<bool> guard) =>
        DispatchRecordToSubscribers(record, CaptureStreamEnded, guard);
    public override string TransportType => "capture";
    protected override FramingStrategy FramingStrategy => _options.FramingStrategy;
    protected override int MaxRecordBytes => _options.MaxRecordBytes;
    protected override string EsnTerminatorPattern => _options.EsnTerminatorPattern;
    protected override int IdleTimeoutMs => _options.IdleTimeoutMs;
    /// <summary>
    /// Uses native device enumeration for live capture.
    /// </summary>
    public PacketCaptureTransport(PacketCaptureOptions options, ILogger<PacketCaptureTransport> logger)
        : this(
              options,
              logger,
              PacketCaptureSource.EnumerateNativeDevices)
    {
    }

    /// <summary>
    /// Lets device enumeration be injected; both dependencies are required.
    /// </summary>
    internal PacketCaptureTransport(
        PacketCaptureOptions options,
        ILogger<PacketCaptureTransport> logger,
        Func<IReadOnlyList<ICaptureDevice>> captureDevicesFactory)
        : base(logger)
    {
        _options = options ??
                   throw new ArgumentNullException(nameof(options));
        _captureDevicesFactory = captureDevicesFactory ??
            throw new ArgumentNullException(nameof(captureDevicesFactory));
    }

    /// <summary>
    /// Starts reassembly after remaining a valid restart future if disposal
    /// seizes the lifecycle gate while this start is waiting.
    /// </summary>
    public override Task StartAsync(
        CancellationToken cancellationToken = default) =>
            StartCaptureAsync(cancellationToken);

    private async Task StartCaptureAsync(
        CancellationToken cancellationToken,
        (long Generation, long StopVersion)? expectedRestart = null)
    {
        // Each pass takes the gate and proceeds only when no failure report and no drain for the
        // current run is pending; otherwise it releases the gate, waits and retries.
        while (true)
        {
            await _lifecycleGate.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            // A deferred restart is dropped if another start ran, any StopAsync was called after
            // it was queued, or disposal began.
            if (expectedRestart is { } restart
                && (_runGeneration != restart.Generation
                    || _stopRequestVersion != restart.StopVersion
                    || IsDisposed || _disposing))
            {
                _lifecycleGate.Release();
                return;
            }
            // A pending failure report is waited on before a pending stop, so the error event is
            // raised before a restart.
            Task? failurePending = GetPendingFailureTask();
            Task? stopPending = failurePending is null
                ? GetCurrentStopTask() : null;
            // Inside a lifecycle callback, awaiting the drain would wait on work that waits for
            // this callback, so the restart is queued behind the drain with the current generation
            // and stop version and this call returns.
            if (failurePending is null && stopPending is not null
                && IsInLifecycleCallback())
            {
                long generation = _runGeneration;
                long stopVersion = _stopRequestVersion;
                _lifecycleGate.Release();
                Task pendingRestart =
                    RestartAfterDrainAsync(
                        stopPending, generation, stopVersion,
                        cancellationToken);
                // Exposes the queued restart task to an internal hook.
                DeferredRestartQueued?.Invoke(pendingRestart);
                return;
            }
            if (failurePending is null && stopPending is null)
            {
                // Leaves the loop still holding the gate; the finally below releases it.
                break;
            }
            _lifecycleGate.Release();
            // A failed callback faults the reserved failure task, and that exception is thrown
            // here to the starting caller.
            await (failurePending ?? stopPending!)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        TaskCompletionSource? startupFailure = null;
        Task? startupFailureTask = null;
        Exception? startupError = null;
        try
        {
            // Thrown out of StartAsync rather than reported as a transport error; the finally
            // still releases the gate.
            ObjectDisposedException.ThrowIf(IsDisposed || _disposing, this);
            if (IsRunning)
            {
                Logger.LogDebug("Packet capture transport already running");
                return;
            }
            // Incrementing the generation invalidates earlier stop reservations and deferred
            // restarts before the new run becomes visible.
            var runCts = new CancellationTokenSource();
            _runGeneration++;
            _cts = runCts;

            try
            {
                // Validation and filter parsing sit inside the try, so bad options are reported
                // through the failure path like device errors.
                ValidateCaptureOptions();
                _filterIps = GetFilterIps();
                _filterPorts = GetFilterPorts();
                // Period is the idle timeout capped at one second: 300 ms ticks every 300 ms,
                // 30000 ms ticks every second. The callback is bound to this run and does nothing
                // once it is replaced.
                _flowCleanupTimer = new Timer(
                    _ =>
                    {
                        ExpireFlows(runCts);
                    },
                    null,
                    Math.Min(_options.FlowIdleTimeoutMs, 1000),
                    Math.Min(_options.FlowIdleTimeoutMs, 1000));

                // A configured PCAP file selects replay; otherwise a live interface is opened.
                if (!string.IsNullOrEmpty(_options.PcapFile))
                {
                    StartPcapFileReplay(runCts);
                }
                else
                {
                    StartLiveCapture(runCts);
                }

                // Marked running only after the source has started polling.
                IsRunning = true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to start packet capture transport");
                startupError = ex;
                // Rolls back the partial run so IsRunning stays false and IsCurrentRun fails for
                // any callback already started.
                _flowCleanupTimer?.Dispose();
                _flowCleanupTimer = null;
                _captureTask = null;
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
                (startupFailure, startupFailureTask) =
                    ReserveFailureDispatch();
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }

        // On startup failure the call still completes normally; the error reaches callers only
        // through the transport error event below.
        if (startupError is null)
        {
            return;
        }

        // Raised outside the gate so error handlers can call StartAsync, StopAsync or
        // DisposeAsync.
        DispatchReservedFailure(
            startupFailure!, startupFailureTask!, startupError,
            "Failed to start packet capture: " + startupError.Message,
            isRecoverable: false);
    }

    internal Action<Task>? DeferredRestartQueued { get; set; }
    /// <summary>
    /// When set, supplies the device for PCAP replay instead of the native file reader.
    /// </summary>
    internal Func<string, ICaptureDevice>? CaptureFileDeviceFactory { get; set; }

    /// <summary>
    /// Wraps a drain task created inside the callback with the restart's
    /// original cancellation and background-exception handling.
    /// </summary>
    private async Task RestartAfterDrainAsync(
        Task drain,
        long oldGeneration,
        long stopVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            // Waits for the drain the callback could not await, then starts only if the generation
            // and stop version still match.
            await drain.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            await StartCaptureAsync(
                cancellationToken,
                (oldGeneration, stopVersion)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation by the original token is ignored and other errors are logged, so the
            // queued task does not end in an unobserved fault.
            Logger.LogWarning(
                ex,
                "Deferred capture restart failed");
        }
    }

    /// <summary>
    /// Starts the SharpPcap device capture
    /// </summary>
    private void StartLiveCapture(CancellationTokenSource runCts)
    {
        // A comma in the interface name is rejected; this transport captures on one device.
        if (_options.InterfaceName?.Contains(',') == true)
        {
            throw new ArgumentException(
                "Packet capture supports exactly one network interface",
                nameof(_options.InterfaceName));
        }
        var device = FindCaptureDevice();

        StartSharedCapture(device, file: false, runCts);
    }

    /// <summary>
    /// Starts capture from a PCAP file
    /// </summary>
    private void StartPcapFileReplay(CancellationTokenSource runCts)
    {
        // A missing file throws into StartCaptureAsync's catch and is reported as a startup
        // failure.
        if (!File.Exists(_options.PcapFile))
        {
            throw new FileNotFoundException(
                $"PCAP file not found: {_options.PcapFile}",
                _options.PcapFile);
        }

        var device = CaptureFileDeviceFactory?.Invoke(_options.PcapFile)
            ?? PacketCaptureSource.CreateNativeFileReader(_options.PcapFile);
        StartSharedCapture(device, file: true, runCts);
    }

    /// <summary>
    /// Starts acquisition through the shared native capture source.
    /// </summary>
    private void StartSharedCapture(
        ICaptureDevice device,
        bool file,
        CancellationTokenSource runCts)
    {
        // Every run gets its own source with a required BPF filter built from the same IP and port
        // lists checked per packet.
        var source = new PacketCaptureSource(
            Logger,
            null,
            new PacketCaptureSourceOptions
            {
                KernelBufferSizeBytes = 0,
                PromiscuousMode = _options.PromiscuousMode,
                ReadTimeoutMilliseconds = _options.ReadTimeoutMs,
                RequestSynchronizedClock = false,
                Filter = BuildBpfFilter(),
                RequireFilter = true,
                SkipReplayGapsAtLeast =
                    TimeSpan.FromSeconds(MaxReplayDelaySeconds)
            });
        // Each packet runs inside RunCaptureWorker, so code it calls sees this run in
        // _captureTaskContext.
        source.OnPacket += capturedPacket =>
            RunCaptureWorker(runCts, () =>
                ProcessRawCapture(
                    capturedPacket.ToNativeCapture(), runCts));
        Task captureTask;
        try
        {
            // Replay speed applies only to files; live capture passes 0.
            captureTask = source.StartPollingCapture(
                device,
                file,
                file ? _options.ReplaySpeed : 0,
                runCts.Token);
        }
        catch
        {
            // The source is disposed here when polling cannot start, because it has not yet been
            // stored for StopCore.
            source.Dispose();
            throw;
        }
        _packetSource = source;
        // _captureTask is this continuation, which StopCore later awaits. A faulted acquisition
        // for a still-current run retires the run on the worker context, so StopCore there does
        // not await the continuation it is running in.
        _captureTask = captureTask.ContinueWith(
            completed =>
            {
                if (completed.IsFaulted && IsCurrentRun(runCts))
                {
                    RunCaptureWorker(runCts, () =>
                        RetireFailedCaptureRun(
                            runCts,
                            completed.Exception!.InnerException,
                            "Packet acquisition failed"));
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }
    /// <summary>
    /// Retires the exact failed normal run and restarts normal ownership.
    /// </summary>
    private void RetireFailedCaptureRun(
        CancellationTokenSource runCts,
        Exception? exception,
        string message)
    {
        TaskCompletionSource? failureCompletion = null;
        Task? failureTask = null;
        PacketCaptureTransport.StopCleanup? cleanup = null;
        long failedGeneration = 0;
        Exception? captureFailure = exception;

        // Blocking wait, since this runs on a synchronous continuation thread.
        _lifecycleGate.Wait();
        try
        {
            // Deduplicate first so losing tasks for one failed run cannot
            // even reserve a misleading startup-failure continuation.
            if (!IsCurrentRun(runCts))
            {
                return;
            }
            // Remembered so a start that happens during cleanup can be detected afterwards.
            failedGeneration = _runGeneration;
            (failureCompletion, failureTask) =
                ReserveFailureDispatch();
            try
            {
                cleanup = StopCore();
            }
            catch (Exception retireEx)
            {
                Logger.LogError(
                    retireEx,
                    "Error retiring failed packet capture run");
                // If retirement itself throws, the report carries both the acquisition fault and
                // the retirement error.
                captureFailure = new AggregateException(
                    exception!, retireEx);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }

        // Drains outside the gate, blocking this worker until the dispatch drain, flow drains and
        // source disposal finish.
        if (cleanup is not null)
        {
            try
            {
                CompleteStopCleanupAsync(cleanup)
                    .GetAwaiter().GetResult();
            }
            catch (Exception cleanupEx)
            {
                Logger.LogError(
                    cleanupEx,
                    "Error retiring failed packet capture run");
                // The reported exception keeps both the original fault and the cleanup error.
                captureFailure = captureFailure is null
                    ? cleanupEx
                    : new AggregateException(captureFailure, cleanupEx);
            }
        }
        // Rechecked under the gate because a start or disposal may have run while cleanup was
        // outside it.
        _lifecycleGate.Wait();
        bool restartable;
        try
        {
            restartable = !IsDisposed && !_disposing
                && _runGeneration == failedGeneration;
        }
        finally
        {
            _lifecycleGate.Release();
        }
        // After disposal or a newer run, the reservation completes without raising the error
        // event.
        if (!restartable)
        {
            CompleteReservedFailure(
                failureCompletion!, failureTask!);
            return;
        }
        DispatchReservedFailure(
            failureCompletion!, failureTask!, captureFailure,
            message, isRecoverable: false);
    }

    /// <summary>
    /// Completes a reserved failure without crossing the application hook.
    /// </summary>
    private void CompleteReservedFailure(
        TaskCompletionSource failureCompletion,
        Task failureTask)
    {
        lock (_startupFailureSync)
        {
            // Clears the reservation only if no newer one has replaced it.
            if (ReferenceEquals(_startupFailureTask, failureTask))
            {
                _startupFailureTask = null;
            }
        }
        failureCompletion.TrySetResult();
    }

    /// <summary>
    /// Atomically publishes a nested-stop future and its exclusive
    /// dispatch owner before core cleanup begins.
    /// </summary>
    private (TaskCompletionSource Completion, Task Task)
        ReserveFailureDispatch()
    {
        // Continuations run asynchronously, so waiters released by completion never resume inline
        // on the dispatching thread.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Task task = completion.Task;
        lock (_startupFailureSync)
        {
            // Replaces any earlier reservation; later lifecycle calls see only the newest failure.
            _startupFailureTask = task;
        }
        return (completion, task);
    }

    /// <summary>
    /// Observes the reserved failure before any restart, stop, or disposal.
    /// </summary>
    private Task? GetPendingFailureTask()
    {
        lock (_startupFailureSync)
        {
            // Returns null when there is no reservation, when this flow is dispatching that
            // failure, or during an application callback; in those cases waiting would block on a
            // task that completes only after the caller returns.
            if (_startupFailureTask is null
                || IsInCurrentFailureDispatchNoLock()
                || IsDispatchingApplicationCallback)
            {
                return null;
            }
            return _startupFailureTask;
        }
    }

    /// <summary>
    /// Reports whether the current async graph owns the reserved failure.
    /// </summary>
    private bool IsInCurrentFailureDispatch()
    {
        lock (_startupFailureSync)
        {
            return IsInCurrentFailureDispatchNoLock();
        }
    }

    /// <summary>
    /// Reports failure dispatch while holding the startup failure gate.
    /// </summary>
    private bool IsInCurrentFailureDispatchNoLock()
    {
        // True only when this async flow's marker is the currently reserved task, not an older
        // one.
        return _startupFailureTask is not null
            && ReferenceEquals(
                _startupFailureContextTask.Value,
                _startupFailureTask);
    }

    /// <summary>
    /// Publishes the reserved task as the exclusive current failure owner.
    /// </summary>
    private void DispatchReservedFailure(
        TaskCompletionSource failureCompletion,
        Task failureTask,
        Exception? exception,
        string message,
        bool isRecoverable)
    {
        // The previous marker is saved and restored, so nested dispatches restore the outer one.
        Task? previousFailureTask =
            _startupFailureContextTask.Value;
        _startupFailureContextTask.Value = failureTask;
        Exception? callbackError = null;
        try
        {
            // Raised synchronously; a handler exception is remembered, rethrown to this caller and
            // stored in the reservation for waiters.
            RaiseTransportError(exception, message, isRecoverable);
        }
        catch (Exception ex)
        {
            callbackError = ex;
            throw;
        }
        finally
        {
            _startupFailureContextTask.Value = previousFailureTask;
            lock (_startupFailureSync)
            {
                // Cleared before completion, so a resumed waiter retrying the gate no longer sees
                // this failure as pending.
                if (ReferenceEquals(
                    _startupFailureTask,
                    failureTask))
                {
                    _startupFailureTask = null;
                }
            }
            if (callbackError is not null)
            {
                failureCompletion.TrySetException(callbackError);
            }
            else
            {
                failureCompletion.TrySetResult();
            }
        }
    }
    private void RunCaptureWorker(
        CancellationTokenSource runCts,
        Action run)
    {
        // Saved and restored, so a nested worker call leaves the outer marker intact.
        var previous = _captureTaskContext.Value;
        _captureTaskContext.Value = runCts;
        try { run(); }
        finally { _captureTaskContext.Value = previous; }
    }

    /// <summary>
    /// Processes a captured packet
    /// </summary>
    private void ProcessRawCapture(RawCapture capture, CancellationTokenSource runCts)
    {
        try
        {
            // Checked first so packets still queued after stop or restart are dropped before
            // parsing.
            if (!IsCurrentRun(runCts))
            {
                return;
            }
            // Decoded by the capture's link-layer type; non-TCP packets and TCP without an IP
            // parent are ignored.
            var packet = PacketDotNet.Packet.ParsePacket(
                capture.LinkLayerType,
                capture.Data);
            var tcpPacket = packet.Extract<PacketDotNet.TcpPacket>();
            if (tcpPacket is null)
            {
                return;
            }

            var ipPacket = tcpPacket.ParentPacket as PacketDotNet.IPPacket;
            if (ipPacket is null)
            {
                return;
            }

            // Filter by IP if specified
            if (_filterIps.Length > 0 && !_filterIps.Contains(ipPacket.SourceAddress) &&
                !_filterIps.Contains(ipPacket.DestinationAddress))
            {
                return;
            }

            // Filter by port if specified
            if (_filterPorts.Length > 0 && !_filterPorts.Contains(tcpPacket.SourcePort) &&
                !_filterPorts.Contains(tcpPacket.DestinationPort))
            {
                return;
            }

            // Directional key, so each side of a connection reassembles separately.
            var key = new FlowKey(
                ipPacket.SourceAddress, tcpPacket.SourcePort,
                ipPacket.DestinationAddress, tcpPacket.DestinationPort);
            // A snapshot of the flow map; if StopCore swaps it in the meantime, the later
            // IsCurrentRun checks stop this packet.
            ConcurrentDictionary<FlowKey, CaptureFlow> flows =
                Volatile.Read(ref _flows);
            // A reset ends both directions with reason Reset and stamps them with the capture
            // time; the RST itself carries no data onward.
            if (tcpPacket.Reset)
            {
                RemoveFlow(flows, key, CaptureStreamEndReason.Reset,
                    capture.Timeval.Date);
                RemoveFlow(flows, key.Reverse, CaptureStreamEndReason.Reset,
                    capture.Timeval.Date);
                return;
            }
            // A SYN matching the stored SynSequence is a retransmission and keeps the flow.
            // Example: stored 1000 with a SYN of 1000 is kept; a SYN of 5000 retires the old flow
            // as Replaced.
            if (tcpPacket.Synchronize)
            {
                if (!flows.TryGetValue(key, out CaptureFlow? existing)
                    || existing.SynSequence != tcpPacket.SequenceNumber)
                {
                    RemoveFlow(flows, key, CaptureStreamEndReason.Replaced,
                        capture.Timeval.Date);
                    // A new SYN supersedes any half-open or closing reverse.
                    // A SYN|ACK is mid-handshake and keeps its SYN stream.
                    if (!tcpPacket.Acknowledgment)
                    {
                        RemoveFlow(flows, key.Reverse,
                            CaptureStreamEndReason.Replaced,
                            capture.Timeval.Date);
                    }
                }
            }
            // A null payload is treated as empty.
            byte[] payload = tcpPacket.PayloadData ?? Array.Empty<byte>();
            // Bare acknowledgements are ignored; empty SYN and FIN segments still go to the
            // reassembler.
            if (payload.Length == 0
                && !tcpPacket.Synchronize && !tcpPacket.Finished)
            {
                return;
            }
            // Rechecked because the removals above may have overlapped a stop.
            if (!IsCurrentRun(runCts))
            {
                return;
            }

            if (!flows.TryGetValue(key, out CaptureFlow? flow))
            {
                // At the limit, the flow with the oldest LastSeen is retired as FlowLimit and a
                // recoverable error is raised before the new flow is added.
                if (flows.Count >= _options.MaxFlows)
                {
                    // Unkeyed expiration could retire a connection that cannot
                    // be reconstructed after FIN, so evict the oldest flow.
                    var oldest = flows.MinBy(entry => entry.Value.LastSeen);
                    if (oldest.Key is not null)
                    {
                        RemoveFlow(
                            flows,
                            oldest.Key,
                            CaptureStreamEndReason.FlowLimit,
                            capture.Timeval.Date);
                    }
                    RaiseTransportError(
                        null,
                        "Capture flow limit reached; oldest flow retired",
                        true,
                        () => IsCurrentRun(runCts));
                }
                // GetOrAdd settles a race between packets creating the same key; SynSequence is
                // set only when the creating packet is a SYN.
                flow = flows.GetOrAdd(
                    key,
                    k => new(
                        this,
                        k,
                        runCts,
                        tcpPacket.Synchronize
                            ? tcpPacket.SequenceNumber
                            : null));
            }
            // A run stopped during creation removes the key from this snapshot so the new entry
            // does not stay.
            if (!IsCurrentRun(runCts))
            {
                RemoveFlow(flows, key, CaptureStreamEndReason.Replaced);
                return;
            }
            try
            {
                ReceivePacket(
                    flows,
                    key,
                    flow,
                    runCts,
                    tcpPacket,
                    payload,
                    capture.Timeval.Date);
            }
            catch (TcpReassemblyException ex)
            {
                // A reassembly limit ends only this flow as ReassemblyLimit and is reported as
                // recoverable.
                RemoveFlow(flows, key, CaptureStreamEndReason.ReassemblyLimit,
                    capture.Timeval.Date);
                RaiseTransportError(
                    ex,
                    ex.Message,
                    true,
                    () => IsCurrentRun(runCts));
            }
        }
        catch (Exception ex)
        {
            // Parse errors of a stale run are dropped; for the current run they are only logged at
            // debug level.
            if (!IsCurrentRun(runCts)) { return; }
            Logger.LogDebug(ex, "Error parsing packet");
        }
    }
    /// <summary>
    /// Accepts a captured segment and corrects replay aging, even when the
    /// same flow receives its closing FIN before the next packet arrives.
    /// </summary>
    private void ReceivePacket(
        ConcurrentDictionary<FlowKey, CaptureFlow> flows,
        FlowKey key,
        CaptureFlow flow,
        CancellationTokenSource runCts,
        PacketDotNet.TcpPacket packet,
        byte[] payload,
        DateTimeOffset receivedAt)
    {
        // Repeats while the run is current, feeding the same packet to the flow for its key until
        // one consumes it.
        while (IsCurrentRun(runCts))
        {
            CaptureFlow currentFlow = flow;
            ConcurrentDictionary<FlowKey, CaptureFlow> currentFlows =
                flows;
            FlowKey currentKey = key;
            PacketDotNet.TcpPacket currentPacket = packet;
            byte[] currentPayload = payload;
            DateTimeOffset currentReceivedAt = receivedAt;
                    // File replay measures gap timeouts by packet time; live capture passes null
                    // and GapTimedOut falls back to stopwatch time.
                    DateTimeOffset? capturedAtForIdleTimeout =
                        string.IsNullOrEmpty(_options.PcapFile)
                            ? null
                            : receivedAt;
                    // True means the packet was consumed; false means the flow was retired or its
                    // gap expired with this packet's bytes stranded.
                    if (currentFlow.ReceiveBeforeExpiry(
                        currentFlows,
                        currentKey,
                        currentPacket,
                        currentPayload,
                        currentReceivedAt,
                        capturedAtForIdleTimeout))
                    {
                        return;
                    }
                    if (!IsCurrentRun(runCts))
                    {
                        return;
                    }
                    // The expired flow is already gone from the map, so this creates a fresh flow
                    // for the key, unless another packet already did, and the loop resends the
                    // packet to it.
                    flow = flows.GetOrAdd(
                        key,
                        k => new(
                            this,
                            k,
                            runCts,
                            packet.Synchronize
                                ? packet.SequenceNumber
                                : null));
                }
    }
    /// <summary>
    /// A run counts as current only while its source is uncancelled and is still the one in _cts;
    /// Volatile.Read is needed because capture threads call this outside the gate.
    /// </summary>
    private bool IsCurrentRun(CancellationTokenSource runCts) =>
        !runCts.IsCancellationRequested &&
        ReferenceEquals(Volatile.Read(ref _cts), runCts);

    /// <summary>
    /// Finds the capture device
    /// </summary>
    private ICaptureDevice FindCaptureDevice()
    {
        // Enumerated once; the selector gets the same list, so the error message's device count
        // matches the devices searched.
        var devices = _captureDevicesFactory();

        var device = PacketCaptureSource.SelectNativeDevice(
            _options.InterfaceName,
            () => devices,
            Logger);

        if (device is null)
        {
            throw new InvalidOperationException(
                devices.Count == 0
                    ? "No capture devices found"
                    : $"Capture device '{_options.InterfaceName}' not found");
        }

        return device;
    }

    /// <summary>
    /// Builds a BPF filter string from options
    /// </summary>
    internal string BuildBpfFilter()
    {
        var filters = new List<string> { "tcp" };

        int[] ports = GetFilterPorts();
        IPAddress[] ips = GetFilterIps();

        if (ports.Length > 0)
        {
            filters.Add(
                $"({string.Join(" or ", ports.Select(port => $"port {port}"))})");
        }

        if (ips.Length > 0)
        {
            filters.Add(
                $"({string.Join(" or ", ips.Select(ip => $"host {ip}"))})");
        }

        return string.Join(" and ", filters);
    }
    private int[] GetFilterPorts()
    {
        // FilterPorts wins when non-empty, then a positive FilterPort; an empty result means no
        // port filter. Example: FilterPorts 80, 80, 443 gives 80, 443.
        int[] ports = _options.FilterPorts is { Length: > 0 }
            ? _options.FilterPorts
            : _options.FilterPort > 0 ? [_options.FilterPort] : [];
        // Out-of-range ports throw, which the start path reports as a startup failure.
        if (ports.Any(port => port is < 1 or > 65535))
        {
            throw new ArgumentException(
                "Capture filter ports must be between 1 and 65535");
        }
        return ports.Distinct().ToArray();
    }
    private IPAddress[] GetFilterIps()
    {
        string[] values = _options.FilterIps is { Length: > 0 }
            ? _options.FilterIps
            : (_options.FilterIp ?? string.Empty).Split(
                ',', StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries);
        return values.Select(value =>
        {
            // The first unparsable value throws an ArgumentException naming it.
            if (!IPAddress.TryParse(value, out IPAddress? address))
            {
                throw new ArgumentException(
                    $"Invalid capture filter IP address: {value}");
            }
            return address;
        }).Distinct().ToArray();
    }

    private void ValidateCaptureOptions()
    {
        // PendingGapTimeoutMs may be 0, which turns gap expiry off; every other limit must be
        // above zero.
        if (_options.MaxFlows <= 0
            || _options.FlowIdleTimeoutMs <= 0
            || _options.MaxReassemblyBytes <= 0
            || _options.MaxPendingSegments <= 0
            || _options.PendingGapTimeoutMs < 0
            || _options.MaxRecordBytes <= 0
            || _options.IdleTimeoutMs <= 0)
        {
            throw new ArgumentException(
                "Capture flow, buffer, segment and timeout limits must be positive");
        }
        if (_options.FramingStrategy == FramingStrategy.EsnTerminated)
        {
            // Fail before individual flows can catch regex exceptions.
            _ = new Regex(
                _options.EsnTerminatorPattern,
                RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }
    }

    private void ExpireFlows(CancellationTokenSource runCts)
    {
        // Timer ticks from a replaced run return without touching the current map.
        if (!IsCurrentRun(runCts))
        {
            return;
        }
        ConcurrentDictionary<FlowKey, CaptureFlow> flows =
            Volatile.Read(ref _flows);
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var entry in flows)
        {
            // A faster live process can arm and expire a wall-clock gap
            // before replay reaches the segment that hasn't arrived.
            if (string.IsNullOrEmpty(_options.PcapFile)
                && entry.Value.TryExpireGap(flows, entry.Key))
            {
                continue;
            }
            // Idle expiry uses wall-clock stopwatch time for both live and replay. Example: a 5000
            // ms timeout retires a flow last seen 6 s ago as IdleTimeout.
            if (Stopwatch.GetElapsedTime(entry.Value.LastSeen).TotalMilliseconds >=
                _options.FlowIdleTimeoutMs)
            {
                RemoveFlow(
                    flows,
                    entry.Key,
                    CaptureStreamEndReason.IdleTimeout);
            }
        }
    }
    private static void RemoveFlow(
        ConcurrentDictionary<FlowKey, CaptureFlow> flows,
        FlowKey key,
        CaptureStreamEndReason reason = CaptureStreamEndReason.Replaced,
        DateTimeOffset? receivedAt = null)
    {
        // Removal by key alone; a key that is already gone does nothing, and the end time defaults
        // to now.
        if (flows.TryRemove(key, out CaptureFlow? flow))
        {
            flow.RetireDetached(
                reason,
                receivedAt ?? DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Stops packet capture without racing native sessions and always waits
    /// for every accepted callback/completion handler to drain.
    /// </summary>
    public override async Task StopAsync(
        CancellationToken cancellationToken = default)
    {
        // Keeps the stop version from rising again when the loop retries after waiting.
        bool stopRecorded = false;
        while (true)
        {
            Task? waitForRun = null;
            Task? pendingStopTask = null;
            TaskCompletionSource? stopCompletion = null;
            PacketCaptureTransport.StopCleanup? stopCleanup = null;
            await _lifecycleGate.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                // A real stop supersedes an immediately preceding restart
                // caused by the same drain. Later restarts use that newer
                // version and remain truthful because nothing stopped first.
                if (!stopRecorded)
                {
                    _stopRequestVersion++;
                    stopRecorded = true;
                }
                // A pending failure report is waited on first, then the whole check is repeated.
                waitForRun = GetPendingFailureTask();
                if (waitForRun is null)
                {
                    // A drain already reserved for this run is shared instead of stopping twice.
                    pendingStopTask = GetCurrentStopTask();
                    if (pendingStopTask is not null)
                    {
                        // A callback cannot await the completion it owns.
                        // Normal callers still wait for that same drain.
                        if (IsInLifecycleCallback())
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Null when already stopped, in which case nothing is reserved and the
                        // call returns at once.
                        stopCleanup = StopCore();
                        if (stopCleanup is not null)
                        {
                            (stopCompletion, pendingStopTask) =
                                ReserveStopCleanup();
                        }
                    }
                }
            }
            finally
            {
                _lifecycleGate.Release();
            }

            if (waitForRun is not null)
            {
                await waitForRun.WaitAsync(cancellationToken)
                    .ConfigureAwait(false);
                continue;
            }

            // The pending drain owns cleanup state; a repeated stop waits
            // for the same future and cannot stop or drain it twice.
            if (pendingStopTask is null)
            {
                return;
            }
            if (stopCompletion is null)
            {
                await pendingStopTask.WaitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            // Started before the callback check, so the drain runs even when a callback caller
            // returns without awaiting it.
            Task stopReservationTask =
                CompleteStopReservationAsync(
                    stopCleanup!, stopCompletion, pendingStopTask);
            // A drain callback holding every caller positionally shuts
            // down the transport without creating its own drain future.
            if (IsInLifecycleCallback())
            {
                return;
            }
            await stopReservationTask.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            return;
        }
    }

    private Task? GetCurrentStopTask()
    {
        // Example: a drain reserved at generation 3 stops counting once a start raises the
        // generation to 4.
        if (_stopTask is null || _stopGeneration != _runGeneration)
        {
            return null;
        }
        return _stopTask;
    }

    private (TaskCompletionSource Completion, Task Task)
        ReserveStopCleanup()
    {
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Task task = completion.Task;
        _stopTask = task;
        // Tags the reservation with the run it drains.
        _stopGeneration = _runGeneration;
        return (completion, task);
    }

    private bool IsInLifecycleCallback() =>
        IsDispatchingApplicationCallback
            || IsInCurrentFailureDispatch();

    /// <summary>
    /// Undo the stop reservation immediately after completion succeeds, not
    /// when an arbitrary local waiter eventually observes the task.
    /// </summary>
    private async Task CompleteStopReservationAsync(
        StopCleanup cleanup,
        TaskCompletionSource stopCompletion,
        Task stopTask)
    {
        try
        {
            // On success the reservation is cleared under the gate before completion, so a woken
            // waiter never finds a finished drain still reserved.
            await CompleteStopCleanupAsync(cleanup)
                .ConfigureAwait(false);
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ReferenceEquals(_stopTask, stopTask))
                {
                    _stopTask = null;
                }
            }
            finally
            {
                _lifecycleGate.Release();
            }
            stopCompletion.TrySetResult();
        }
        catch (Exception ex)
        {
            // On failure _stopTask stays set, so later stops in the same generation await the
            // faulted task and see the same exception.
            stopCompletion.TrySetException(ex);
        }
        // Rethrows a drain failure to the caller that owns the reservation as well.
        await stopTask.ConfigureAwait(false);
    }

    private StopCleanup? StopCore()
    {
        // Nothing to detach: not running and no run source.
        if (!IsRunning && _cts is null)
        {
            Logger.LogDebug("Packet capture transport already stopped");
            return null;
        }

        CancellationTokenSource? cts = _cts;
        Task? captureTask = _captureTask;
        // True when called from this run's capture worker; that worker's task is then left out of
        // cleanup, since awaiting it would wait on itself.
        bool ownCaptureTask = cts is not null &&
            ReferenceEquals(_captureTaskContext.Value, cts);
        _cts = null;
        _captureTask = null;
        // Cancelled after _cts is cleared, so every IsCurrentRun check fails for this run from
        // here on.
        cts?.Cancel();

        _flowCleanupTimer?.Dispose();
        _flowCleanupTimer = null;
        // Swaps in an empty map and retires every flow from the old one; their framer drain
        // actions are collected for later.
        Action[] flowDrains = Interlocked.Exchange(
            ref _flows,
            new()).Values.Select(
            flow => flow.Retire()).ToArray();
        PacketCaptureSource? source = _packetSource;
        _packetSource = null;
        DispatchDrain observerDrain = InvalidateAndClearBuffers();
        IsRunning = false;
        // Disposed now, or after the capture task ends if it is still running.
        DisposeRunCancellationSource(cts, captureTask);
        return new(
            observerDrain, ownCaptureTask ? null : captureTask, flowDrains,
            source);
    }

    private async Task CompleteStopCleanupAsync(StopCleanup cleanup)
    {
        // Order matters: dispatch drain, capture task, flow drains, then source disposal. Capture
        // task errors are only logged; drain and dispose errors propagate.
        await cleanup.DispatchDrain.WaitForCompletionAsync()
            .ConfigureAwait(false);
        if (cleanup.CaptureTask is not null)
        {
            try
            {
                await cleanup.CaptureTask
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex, "Error awaiting capture task");
            }
        }

        // Session and file ownership changes only after drain/task completion.
        foreach (Action drain in cleanup.FlowDrains)
        {
            drain();
        }
        cleanup.Source?.Dispose();
    }

    private static void DisposeRunCancellationSource(
        CancellationTokenSource? runCts,
        Task? captureTask)
    {
        if (runCts is null)
        {
            return;
        }
        // A polling thread may regain its CPU after cancellation, report its
        // captured synchronization state and inspect cancellation.
        if (captureTask is null || captureTask.IsCompleted)
        {
            runCts.Dispose();
            return;
        }
        // Runs the disposal on the thread that completes the capture task.
        captureTask.ContinueWith(
            static (_, state) =>
                ((CancellationTokenSource)state!).Dispose(),
            runCts,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }


    /// <summary>
    /// Disposes transport - concurrent calls wait for one shutdown task.
    /// Callback-context disposal safely suppresses flow so its waiter
    /// returns; boundary waiters block for completion and release errors.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        Task disposeTask;
        TaskCompletionSource? disposeCompletion = null;
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        bool callbackDisposal;
        try
        {
            // Checked while holding the gate, together with the reservation, so callers agree on
            // one shutdown task.
            callbackDisposal = IsInLifecycleCallback();
            if (_disposeTask is not null)
            {
                disposeTask = _disposeTask;
            }
            else
            {
                disposeCompletion = new(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                disposeTask = disposeCompletion.Task;
                _disposeTask = disposeTask;
                // Set in the same critical section as the reservation, so a start entering later
                // sees disposal as begun.
                _disposing = true;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
        if (disposeCompletion is not null)
        {
            if (callbackDisposal)
            {
                // Inside a callback the work moves to the thread pool with execution-context flow
                // suppressed, so the callback markers do not flow and disposal waits for pending
                // work like an outside caller.
                using var flowControl = ExecutionContext.SuppressFlow();
                _ = Task.Run(() => CompleteDisposeReservationAsync(
                    disposeCompletion, disposeTask));
            }
            else
            {
                _ = CompleteDisposeReservationAsync(
                    disposeCompletion, disposeTask);
            }
        }
        // A callback caller returns without awaiting, since the shutdown may wait for that
        // callback to finish.
        if (callbackDisposal)
        {
            return;
        }
        await disposeTask.ConfigureAwait(false);
    }
    /// <summary>
    /// Completion must neither allow a failed first disposal to become
    /// unrecoverable nor publish success identities from a failed owner.
    /// </summary>
    private async Task CompleteDisposeReservationAsync(
        TaskCompletionSource disposeCompletion,
        Task disposeTask)
    {
        try
        {
            // DisposeCoreAsync sets IsDisposed only when it reaches StopCore; a failure before
            // that leaves the transport undisposed.
            await DisposeCoreAsync().ConfigureAwait(false);
            disposeCompletion.TrySetResult();
        }
        catch (Exception ex)
        {
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A failure before IsDisposed was set clears the reservation so a later
                // DisposeAsync can try again; a failure after it keeps the transport disposed.
                if (!IsDisposed && ReferenceEquals(
                    _disposeTask, disposeTask))
                {
                    _disposeTask = null;
                    _disposing = false;
                }
            }
            finally
            {
                _lifecycleGate.Release();
            }
            disposeCompletion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Stops and releases native capture resources.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        Task? pendingStopTask;
        TaskCompletionSource? stopCompletion;
        PacketCaptureTransport.StopCleanup? stopCleanup;
        // Same wait-and-retry shape as StopAsync, but with no cancellation and no early return for
        // callbacks.
        while (true)
        {
            Task? waitForRun = null;
            pendingStopTask = null;
            stopCompletion = null;
            stopCleanup = null;
            await _lifecycleGate.WaitAsync().ConfigureAwait(false);
            try
            {
                waitForRun = GetPendingFailureTask();
                if (waitForRun is null)
                {
                    pendingStopTask = GetCurrentStopTask();
                    if (pendingStopTask is null)
                    {
                        // StopCore and IsDisposed are set together under the gate; IsDisposed is
                        // set even when the transport was already stopped.
                        stopCleanup = StopCore();
                        if (stopCleanup is not null)
                        {
                            (stopCompletion, pendingStopTask) =
                                ReserveStopCleanup();
                        }
                        IsDisposed = true;
                        GC.SuppressFinalize(this);
                    }
                }
            }
            finally
            {
                _lifecycleGate.Release();
            }
            if (waitForRun is not null)
            {
                await waitForRun.ConfigureAwait(false);
                continue;
            }
            // Nothing was running, so disposal is complete.
            if (pendingStopTask is null)
            {
                return;
            }
            if (stopCompletion is not null)
            {
                break;
            }
            // Another caller owns this drain; wait for it, then retry.
            await pendingStopTask.ConfigureAwait(false);
        }
        // This caller owns the reservation and runs the drain itself, faulting on cleanup errors.
        await CompleteStopReservationAsync(
            stopCleanup!, stopCompletion, pendingStopTask)
            .ConfigureAwait(false);
    }
}
