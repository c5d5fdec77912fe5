/*
 * Runs one packet capture at a time and hands each packet to OnPacket subscribers as a
 * CapturedPacket. The source can be a pcap file replayed in batch or at its recorded pace, one
 * live device, or several live devices at once. Each run is a generation named by the
 * TaskCompletionSource<bool> in _captureCompletionSource. Start methods create it, and the stop,
 * cancellation, device-stop and dispose paths compare references against it so late callbacks
 * leave a newer run alone. _captureLifecycleSync is taken before _sync, and stop notifications
 * gathered under it are published after release. Stops requested inside a packet handler move to a
 * background task, and operation leases let CleanupCompletion and Dispose wait for all work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SharpPcap;
using SharpPcap.LibPcap;
using PacketDotNet;

namespace SolleVia.Acquisition;

/// <summary>
/// High-level helper that wraps SharpPcap device discovery and capture lifecycle management so
/// callers can work with a single object that exposes strongly typed events and tasks.
/// </summary>
public sealed partial class PacketCaptureSource : IDisposable
{
    #region Private Readonly Fields

    private ILogger _logger;
    /// <summary>
    /// Kernel capture buffer requested when a live device is opened. It falls back to 16 * 1024 *
    /// 1024 = 16,777,216 bytes when the options or their KernelBufferSizeBytes are null. A value of
    /// zero or less makes OpenAndConfigureDevice skip the buffered attempt and makes
    /// StartPollingCapture pass no buffer size.
    /// </summary>
    private readonly int _kernelBufferSizeBytes;
    /// <summary>
    /// Both codes are compared with the integer value of PcapError in IsTimestampTypeUnusable. A
    /// match means the device refused the requested timestamp type, so OpenLiveDevice moves on to
    /// the next candidate instead of failing.
    /// </summary>
    private const int PcapWarningTimestampTypeNotSupported = 3;
    private const int PcapErrorCantSetTimestampType = -10;
    #endregion

    #region Private Instance Fields

    /// <summary>
    /// Device of a single-device run: the file reader, the one live device, or the polled device.
    /// The stop paths also use it as the "manual reader" they signal. Multi-device runs leave it
    /// alone and use _captureDevices; OnCaptureStoppedCore picks between the two by whether
    /// _captureDevices is non-empty.
    /// </summary>
    private ICaptureDevice? _device;
    /// <summary>
    /// Devices owned by the current multi-device generation. A multi-device start replaces the
    /// whole list, a reopen appends to it, and stop handling removes devices one by one. Guarded by
    /// _sync.
    /// </summary>
    private List<ICaptureDevice> _captureDevices;
    /// <summary>
    /// Subset of _captureDevices on which StartCapture has been called. Each device is added just
    /// before that call, so a stop raised during StartCapture already counts it. Reference equality
    /// keeps two device objects with equal names apart. Its count is reported as the number of
    /// devices still active.
    /// </summary>
    private readonly HashSet<ICaptureDevice> _startedCaptureDevices;
    /// <summary>
    /// Inner lock for generation state, device lists, queues and packet sessions. Where both locks
    /// are needed, it is taken inside _captureLifecycleSync and never the other way round, so no
    /// await or long wait happens while it is held.
    /// </summary>
    private readonly object _sync;
    /// <summary>
    /// Outer lock that serialises start, reopen, stop, dispose and device-stop handling. Monitor
    /// locks are reentrant, so the Cleanup* helpers that take it again from a thread already
    /// holding it do not block.
    /// </summary>
    private readonly object _captureLifecycleSync;
    /// <summary>
    /// Non-null only while the outermost RunWithDeferredCaptureStoppedNotifications call is running
    /// its action. Stop notifications created meanwhile are collected here and published by the
    /// caller after it leaves _captureLifecycleSync, so CaptureDeviceStopped handlers never run
    /// under that lock.
    /// </summary>
    private List<CaptureDeviceStoppedNotification>? _deferredCaptureStoppedNotifications;
    /// <summary>
    /// Set by StopCaptureCore to the generation it is tearing down. While it matches,
    /// OnCaptureStopped events for that generation go into _queuedCaptureTeardownDeviceStops
    /// instead of waiting for the lifecycle lock that the stopping thread holds.
    /// ProcessQueuedCaptureTeardownDeviceStops clears it once the queue is empty.
    /// </summary>
    private TaskCompletionSource<bool>? _captureTeardownCompletionSource;
    private readonly List<CaptureDeviceStopObservation> _queuedCaptureTeardownDeviceStops;
    /// <summary>
    /// Startup counterpart of the teardown fields. It is set while a multi-device start or reopen
    /// is calling StartCapture device by device. Stop events for that generation queue in
    /// _queuedStartupDeviceStops and are drained between devices and by FinishMultiDeviceStartup.
    /// </summary>
    private TaskCompletionSource<bool>? _multiDeviceStartupCompletionSource;
    private readonly List<CaptureDeviceStopObservation> _queuedStartupDeviceStops;
    /// <summary>
    /// Current generation; null means idle. Every start path refuses to begin while it is non-null.
    /// Every cleanup path first checks that the source it was given is still this one, so work from
    /// an older generation is dropped.
    /// </summary>
    private TaskCompletionSource<bool>? _captureCompletionSource;
    /// <summary>
    /// Set by stop, cancellation and dispose, and cleared by each new start. Packet delivery drops
    /// packets while it is true. A device stop seen while it is false, on a live device, is classed
    /// as unexpected.
    /// </summary>
    private volatile bool _captureStopRequested;
    /// <summary>
    /// Registration of the caller's token for the current generation. It is published by
    /// RegisterCancellation and unregistered by CleanupCompletedGenerationCore once the generation
    /// is released.
    /// </summary>
    private CancellationTokenRegistration _cancellationRegistration;
    /// <summary>
    /// Worker that runs RealtimeFilePlayback for the latest paced replay, recorded by
    /// SetCaptureWorker. StopCapture and dispose check whether it is still running and wait for it
    /// outside the lifecycle lock.
    /// </summary>
    private Task? _realtimePlaybackTask;
    /// <summary>
    /// Token source linked to the caller's token for the replay or polling worker. Cancelling it
    /// ends the read loop. Stop and dispose call Cancel inside a try because the source may already
    /// be disposed.
    /// </summary>
    private CancellationTokenSource? _playbackCancellation;
    /// <summary>
    /// Created only when diagnostics were supplied, so every use goes through ?. and a null sampler
    /// makes packet timing a no-op.
    /// </summary>
    private readonly CaptureTelemetrySampler? _telemetrySampler;
    private readonly PacketCaptureSourceOptions _options;
    private readonly IPacketCaptureDiagnostics? _telemetryHelper;
    /// <summary>
    /// Periodic statistics sampler. EnsureStatisticsTimer creates it, and DisposeStatisticsTimer
    /// swaps it out with Interlocked.Exchange so only one caller disposes a given timer.
    /// </summary>
    private Timer? _statisticsTimer;
    /// <summary>
    /// 0 or 1 flag set with Interlocked.Exchange; a timer callback that finds it at 1 returns at
    /// once, so two samples never overlap.
    /// </summary>
    private int _statisticsSampling;
    /// <summary>
    /// Last cumulative drop counters per device name, kept so SampleDevice can report the change
    /// since the previous sample instead of the running total.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Dropped, long InterfaceDropped)> _lastDropCounts;
    private const string ErrorFailedToStartAnyDevice = "Failed to start capture on any device";

    /// <summary>
    /// Event args paired with the handler list copied when the stop was observed. Publishing later,
    /// outside the lock, reaches exactly those handlers, even if subscriptions change or Dispose
    /// clears the event in between.
    /// </summary>
    private sealed record CaptureDeviceStoppedNotification(
        CaptureDeviceStoppedEventArgs EventArgs,
        Delegate[] Handlers);

    /// <summary>
    /// Snapshot of one device stop, taken under _sync in TryRegisterCaptureDeviceStop. It holds the
    /// generation, whether the stop was unexpected, the remaining active count and the handlers.
    /// The observation can then be processed later on another thread and still be matched against
    /// the right generation.
    /// </summary>
    private sealed record CaptureDeviceStopObservation(
        object Sender,
        ICaptureDevice Device,
        CaptureStoppedEventStatus Status,
        TaskCompletionSource<bool> CompletionSource,
        bool Unexpected,
        int RemainingActiveDevices,
        Delegate[] Handlers);

    /// <summary>
    /// Marks an async flow that is inside PublishCaptureDeviceStoppedNotification. Dispose checks
    /// Active to avoid blocking on cleanup from inside a CaptureDeviceStopped handler, and Active
    /// turns false once publishing ends even if a copy of the flow outlives it.
    /// </summary>
    private sealed class StopNotificationScope
    {
        public volatile bool Active = true;
    }
    /// <summary>
    /// _disposeRequested is set by the first Dispose call before any cleanup starts, and _disposed
    /// is set when BeginDisposeCore actually runs. Public entry points check both, so calls made
    /// while cleanup is pending fail with ObjectDisposedException.
    /// </summary>
    private volatile bool _disposed;
    private volatile bool _disposeRequested;
    /// <summary>
    /// Per async flow, the stop-notification scope currently publishing, or null. A nested publish
    /// saves the outer scope and restores it afterwards.
    /// </summary>
    private readonly AsyncLocal<StopNotificationScope?> _stopNotificationContext = new();
    private readonly object _disposalSync;
    /// <summary>
    /// True only on the flow that runs DisposeAndDrainAsync, so a Dispose reached from inside the
    /// cleanup returns instead of waiting on itself.
    /// </summary>
    private readonly AsyncLocal<bool> _disposalContext;
    /// <summary>
    /// Single cleanup task shared by every Dispose caller. After it is set, CleanupCompletion
    /// returns it.
    /// </summary>
    private Task? _disposalTask;
    /// <summary>
    /// Per-device packet session keyed by reference. An entry exists from wiring until
    /// RetirePacketSession removes it, and DeliverPacket drops packets for devices with no entry.
    /// </summary>
    private readonly Dictionary<ICaptureDevice, PacketSession> _packetSessions;
    /// <summary>
    /// Holds the session whose OnPacket handlers are running on this async flow. StopCapture,
    /// Dispose and token cancellation read it to tell when they were called from inside a packet
    /// handler, and then queue or skip the blocking work.
    /// </summary>
    private readonly AsyncLocal<PacketSession?> _packetCallback;
    /// <summary>
    /// Count of in-flight operation leases and the task that completes when the count returns to
    /// zero; both are guarded by _operationsSync.
    /// </summary>
    private readonly object _operationsSync;
    private int _operations;
    private TaskCompletionSource? _operationsDrained;
    /// <summary>
    /// Latest stop task queued from a packet callback or cancellation. Disposal and
    /// CleanupCompletion wait on it when no generation cleanup has been recorded.
    /// </summary>
    private Task _cleanupCompletion;
    /// <summary>
    /// Cleanup record per generation, keyed by its completion source. The weak table lets an entry
    /// go away with its source, so finished generations need no explicit removal.
    /// </summary>
    private readonly ConditionalWeakTable<TaskCompletionSource<bool>, GenerationCleanup> _generationCleanup;
    private GenerationCleanup? _lastGenerationCleanup;

    /// <summary>
    /// Batches per-packet timing for diagnostics. It counts packets under a lock and reports the
    /// count with the average milliseconds per packet when 3000 have accumulated or when Flush is
    /// called.
    /// </summary>
    private sealed class CaptureTelemetrySampler
    {
        private readonly IPacketCaptureDiagnostics? _telemetryHelper;
        private readonly object _sync = new();
        private readonly System.Diagnostics.Stopwatch _stopwatch = new();
        private int _pendingSamples;

        public CaptureTelemetrySampler(IPacketCaptureDiagnostics? telemetryHelper)
        {
            _telemetryHelper = telemetryHelper;
        }

        /// <summary>
        /// Called once per delivered packet. The stopwatch starts on the first packet after
        /// creation, so the first batch measures from its first packet and not from construction.
        /// </summary>
        public void TrackPacket()
        {
            lock (_sync)
            {
                if (!_stopwatch.IsRunning)
                {
                    _stopwatch.Restart();
                }

                _pendingSamples++;

                // Example: 3000 packets arriving over 600 ms flush as RecordPacketCapture(3000,
                // 0.2), then the count and stopwatch restart for the next batch.
                if (_pendingSamples >= 3000)
                {
                    FlushLocked();
                }
            }
        }

        public void Flush()
        {
            lock (_sync)
            {
                FlushLocked();
            }
        }

        /// <summary>
        /// Caller must hold _sync. With nothing pending it reports nothing, so repeated flushes at
        /// stop and dispose are harmless.
        /// </summary>
        private void FlushLocked()
        {
            if (_pendingSamples == 0)
            {
                return;
            }

            var elapsedMs = _stopwatch.Elapsed.TotalMilliseconds;
            var packets = _pendingSamples;
            _pendingSamples = 0;
            _stopwatch.Restart();

            // A zero elapsed time, possible when packets arrive within one stopwatch tick, reports
            // an average of 0 instead of dividing by zero.
            var averageMs = packets > 0 && elapsedMs > 0
                ? elapsedMs / packets
                : 0;

            // The helper cannot be null here because the sampler is only built when diagnostics
            // were supplied.
            _telemetryHelper!.RecordPacketCapture(packets, averageMs);
        }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Creates a capture helper backed by the supplied logger and optional diagnostics singleton.
    /// </summary>
    public PacketCaptureSource(
        ILogger logger,
        IPacketCaptureDiagnostics? diagnostics = null,
        PacketCaptureSourceOptions? options = null)
    {
        _logger = logger;
        // Null options or a null buffer size both give 16,777,216 bytes; an explicit 0 keeps the
        // driver's default buffer.
        _kernelBufferSizeBytes = options?.KernelBufferSizeBytes ?? 16 * 1024 * 1024;
        _captureDevices = [];
        // Reference equality here and in _packetSessions keeps device objects with equal names or
        // overridden Equals apart.
        _startedCaptureDevices =
            new HashSet<ICaptureDevice>(ReferenceEqualityComparer.Instance);
        _sync = new object();
        _captureLifecycleSync = new object();
        _queuedCaptureTeardownDeviceStops = [];
        _queuedStartupDeviceStops = [];
        // The sampler exists exactly when diagnostics are given, so packet timing costs nothing
        // without them.
        _telemetrySampler = diagnostics is null ? null : new CaptureTelemetrySampler(diagnostics);
        // Missing options become a default PacketCaptureSourceOptions instance, so later reads of
        // _options need no null checks.
        _options = options ?? new PacketCaptureSourceOptions();
        _telemetryHelper = diagnostics;
        _lastDropCounts = new ConcurrentDictionary<string, (long, long)>();
        _disposalSync = new object();
        _disposalContext = new AsyncLocal<bool>();
        _packetSessions = new Dictionary<ICaptureDevice, PacketSession>(ReferenceEqualityComparer.Instance);
        _packetCallback = new AsyncLocal<PacketSession?>();
        _operationsSync = new object();
        // A completed task lets CleanupCompletion and disposal await it before any deferred stop
        // has been queued.
        _cleanupCompletion = Task.CompletedTask;
        _generationCleanup = new ConditionalWeakTable<TaskCompletionSource<bool>, GenerationCleanup>();
    }
    #endregion

    #region Public Events

    /// <summary>
    /// Fired whenever a packet arrives from any of the acquired capture sources.
    /// </summary>
    public event PacketReceived? OnPacket;

    /// <summary>
    /// Packet handlers run on the capture or replay thread, inside the session's gate lock; a
    /// handler that throws is counted and logged, and the remaining handlers still run.
    /// </summary>
    public delegate void PacketReceived(CapturedPacket capturedPacket);

    /// <summary>Fires when one capture device stops while capture continues on any remaining devices.</summary>
    public event EventHandler<CaptureDeviceStoppedEventArgs>? CaptureDeviceStopped;
    #endregion

    #region Internal Test Harness Hooks

    /// <summary>
    /// When non-null, each hook below replaces the SharpPcap call it names. Each is read at its
    /// point of use, so setting it after construction takes effect on the next call.
    /// </summary>
    internal Func<string, (ICaptureDevice? CaptureDevice, string? Error)>? CaptureDeviceOpener { get; set; }

    internal Func<IReadOnlyCollection<string>>? CaptureDeviceNameEnumerator { get; set; }

    internal Func<string>? AvailableDeviceDescriber { get; set; }

    internal Func<string?, string?, ICaptureDevice?>? CaptureDeviceLocator { get; set; }

    internal Func<FileInfo, ICaptureDevice>? CaptureFileDeviceFactory { get; set; }

    /// <summary>
    /// These actions run at fixed points between lock sections of start, startup and teardown; when
    /// null they do nothing.
    /// </summary>
    internal Action? BeforeCaptureStarts { get; set; }

    internal Action? BeforeMultiDeviceStartupSnapshot { get; set; }

    internal Action? AfterCaptureDeviceStopRegistered { get; set; }

    internal Action? BeforeCaptureTeardownLifecycleLock { get; set; }
    #endregion

    #region Public Methods

    /// <summary>
    /// Starts reading packets from a capture file (eg. a PCAP) located at <paramref name="file"/>.
    /// </summary>
    public Task StartCaptureFrom(FileInfo file, CancellationToken token)
    {
        // The three-argument call replays at recorded pace (enableRealtimeTiming true, speed 1.0).
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        // Default to real-time replay
        return StartCaptureFrom(file, token, enableRealtimeTiming: true, speedMultiplier: 1.0);
    }
    /// <summary>
    /// Returned task completes when the replay ends: result true at end of file, canceled on stop
    /// or token cancellation, faulted on read errors. The operation lease makes disposal wait until
    /// this call returns.
    /// </summary>
    public Task StartCaptureFrom(FileInfo file, CancellationToken token, bool enableRealtimeTiming, double speedMultiplier = 1.0)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        using var operation = TrackOperation();
        Task task;
        List<CaptureDeviceStoppedNotification> notifications;
        // The start runs under the lifecycle lock so it cannot interleave with stop, dispose or
        // device-stop handling; stop notifications raised meanwhile are collected rather than
        // published.
        lock (_captureLifecycleSync)
        {
            (task, notifications) = RunWithDeferredCaptureStoppedNotifications(
                () => StartCaptureFromCore(file, token, enableRealtimeTiming, speedMultiplier));
        }
        // Handlers run here, after the lock is released, so a handler may call back into
        // StopCapture or a start method without deadlocking.
        PublishCaptureDeviceStoppedNotifications(notifications);
        return task;
    }

    /// <summary>
    /// Opens the file and registers the generation under _sync, then registers cancellation, then
    /// either starts a paced replay worker or SharpPcap's own batch capture. Must run under
    /// _captureLifecycleSync.
    /// </summary>
    private Task StartCaptureFromCore(
        FileInfo file,
        CancellationToken token,
        bool enableRealtimeTiming,
        double speedMultiplier)
    {
        ICaptureDevice fileDevice;
        TaskCompletionSource<bool> completionSource;
        TaskCompletionSource playbackStarted;
        CancellationToken playbackToken;
        CancellationTokenSource playbackCancellation;
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);

        // Existence is checked before any lock is taken, so a missing path fails with
        // ArgumentException and leaves state untouched.
        if (!file.Exists)
        {
            throw new ArgumentException($"File '{file.FullName}' does not exist.");
        }
        // NaN, infinities, zero and negatives are rejected; for example 2.0 halves each recorded
        // gap and 0.5 doubles it.
        if (!double.IsFinite(speedMultiplier) || speedMultiplier <= 0)
        {
            throw new ArgumentException("Speed multiplier must be greater than zero.", nameof(speedMultiplier));
        }

        string sourceLabel = file.Name;

        // Lock scope contains ONLY synchronous ops (no awaits allowed)
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
            // Only one generation may exist at a time, whether it is a file, a device or a
            // multi-device run.
            if (_captureCompletionSource is not null)
            {
                throw new InvalidOperationException("A capture is already being processed.");
            }

            // The factory hook, when set, supplies the device; a null result from it also falls
            // back to a real file reader.
            fileDevice = CaptureFileDeviceFactory?.Invoke(file)
                ?? new SharpPcap.LibPcap.CaptureFileReaderDevice(file.FullName);
            try
            {
                // Open with nanosecond timestamp precision — ONLY for file replay
                // Preserves original pcap timestamps without loss
                fileDevice.Open(new DeviceConfiguration
                {
                    TimestampResolution = TimestampResolution.Nanosecond
                });
                // Filters apply to files only when ApplyFilterToFiles is set; with RequireFilter
                // set, a filter error lands in the catch below and aborts the start.
                if (_options.ApplyFilterToFiles)
                    TryApplyDeviceFilter(fileDevice);
            }
            catch (Exception ex)
            {
                // Nothing has been registered yet, so disposing the device is the only cleanup a
                // failed open needs.
                fileDevice.Dispose();
                throw new InvalidOperationException($"Failed to open capture file '{file.Name}'.", ex);
            }

            // The generation and its cleanup record exist before the device is published in
            // _device, so a stop or cancellation that sees the device also finds its generation.
            completionSource = CreateCaptureCompletionSource(token);
            _captureCompletionSource = completionSource;
            _captureStopRequested = false;
            _device = fileDevice;
            // Registering the session here with isFile true matters because WireDeviceEvents
            // reuses an existing session. In batch mode the later registration with false keeps
            // this session and its IsFile flag.
            RegisterPacketSession(fileDevice, isFile: true);
        }

        // A true result means the token was already canceled, and the generation was stopped and
        // completed as canceled, or another path released it first; either way nothing is started.
        if (RegisterCancellation(token, sourceLabel, completionSource, fileDevice))
        {
            return completionSource.Task;
        }

        BeforeCaptureStarts?.Invoke();
        // External cancellation can win the race between open and first read.
        // Bail out before entering the non-pollable stream reader.
        if (token.IsCancellationRequested)
        {
            return completionSource.Task;
        }

        if (enableRealtimeTiming)
        {
            // Manual reader required — bypass SharpPcap.StartCapture()
            // Real-time timing enabled for faithful reproduction
            //
            // Architecture:
            // 1. Task.Run dispatches to a background thread (non-blocking) for the replay loop
            // 2. Uses device.GetNextPacket() to read packets (NOT device.StartCapture())
            // 3. Respects timing gaps between packets for realistic call simulation
            // 4. Completion source (TaskCompletionSource) signals when replay finishes
            //
            // Why manual reader instead of SharpPcap.StartCapture()?
            // - SharpPcap.StartCapture() reads and fires OnPacketArrival instantly (no timing control)
            // - Manual reader allows applying timing gaps between packets
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Starting real-time PCAP playback from {file} at {speed}x speed",
                file.Name, speedMultiplier );
            // Linked to the caller's token so either that token or an explicit stop ends the
            // replay loop.
            playbackCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            playbackStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _playbackCancellation = playbackCancellation;
            playbackToken = playbackCancellation.Token;
            // Task.Run unwraps the async replay, so the task completes when RealtimeFilePlayback
            // finishes, not when it reaches its first await.
            var task = Task.Run(() =>
            {
                // Signalled first thing on the worker, before the hook and the replay loop.
                playbackStarted.TrySetResult();
                BeforePlaybackWorker?.Invoke();
                return RealtimeFilePlayback(fileDevice, completionSource, speedMultiplier, playbackToken);
            });
            // The recorded worker is the continuation that disposes the linked token source, so
            // anyone waiting on the worker also waits until that source is disposed.
            SetCaptureWorker(completionSource, task.ContinueWith(_ => playbackCancellation.Dispose(),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default));
            // Blocks the caller, still inside the lifecycle lock, until the worker has begun
            // running on the thread pool.
            playbackStarted.Task.GetAwaiter().GetResult();
        }
        else
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Starting batch PCAP processing from {file}", file.Name);
            try
            {
                // Batch mode lets SharpPcap push packets as fast as it reads them; packets arrive
                // through the session handler and end of file surfaces as OnCaptureStopped.
                WireDeviceEvents(fileDevice);
                fileDevice.StartCapture();
            }
            catch (Exception ex)
            {
                // A failed StartCapture faults the returned task, releases the generation and the
                // device, and then rethrows to the caller as well.
                completionSource.TrySetException(ex);
                CleanupAfterCompletion(completionSource, fileDevice);
                throw;
            }
        }

        return completionSource.Task;
    }


    /// <summary>
    /// Begins a capture session reading from the device identified by <paramref name="deviceName"/> or <paramref name="macAddress"/>.
    /// The first device whose name or MAC address matches will be used.
    /// </summary>
    public Task StartCaptureFromDevice(string? deviceName, string? macAddress, CancellationToken token)
    {
        // Returned task completes when the device stops: success on a clean stop, canceled on stop
        // or token cancellation, faulted on an error status.
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        using var operation = TrackOperation();
        Task task;
        List<CaptureDeviceStoppedNotification> notifications;
        lock (_captureLifecycleSync)
        {
            (task, notifications) = RunWithDeferredCaptureStoppedNotifications(
                () => StartCaptureFromDeviceCore(deviceName, macAddress, token));
        }
        PublishCaptureDeviceStoppedNotifications(notifications);
        return task;
    }

    /// <summary>
    /// Finds one device by name or MAC, opens and configures it under _sync, publishes the
    /// generation, and only then calls StartCapture outside _sync. Must run under
    /// _captureLifecycleSync.
    /// </summary>
    private Task StartCaptureFromDeviceCore(string? deviceName, string? macAddress, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        // Whitespace-only values count as missing; at least one usable selector is required.
        if (string.IsNullOrWhiteSpace(deviceName) && string.IsNullOrWhiteSpace(macAddress))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, "Capture from device requested but neither name nor MAC address was provided.");
            throw new ArgumentException("Either device name or MAC address must be provided.");
        }

        string? deviceLabel = null;
        TaskCompletionSource<bool> completionSource;
        ICaptureDevice? deviceToStart;

        // Lock scope contains ONLY synchronous device open/config (less blocking)
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
            if (_captureCompletionSource is not null)
            {
                throw new InvalidOperationException("A capture is already being processed.");
            }

            // With no locator hook, the first SharpPcap device whose name or MAC matches is used;
            // name and MAC are alternatives, not both required.
            var captureDevice = CaptureDeviceLocator is null
                ? LocateCaptureDevice(deviceName, macAddress)
                : CaptureDeviceLocator(deviceName, macAddress);

            if (captureDevice is null)
            {
                // Enumeration failures inside the description are caught and turned into a
                // placeholder text, so the intended error below is still thrown.
                var available = DescribeAvailableDevicesForDiagnostics();
                var message = $"No capture device matched the supplied parameters. Available devices: {available}";
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger,
                    "No capture device matched name '{name}' or MAC '{mac}'. Available devices: {devices}",
                    deviceName, macAddress, available);
                throw new InvalidOperationException(message);
            }

            try
            {
                OpenAndConfigureDevice(captureDevice);
            }
            catch (Exception ex)
            {
                // Cleanup runs before the generation exists, so a failed open leaves the source
                // idle.
                CleanupDevice(captureDevice);
                throw new InvalidOperationException($"Failed to open capture device '{BuildDeviceLabel(captureDevice, deviceName, macAddress)}'.", ex);
            }

            deviceLabel = BuildDeviceLabel(captureDevice, deviceName, macAddress);
            // Sets the generation, clears the stop flag, publishes the device and wires its packet
            // and stop events, all still inside _sync.
            InitializeCaptureState(captureDevice, token, out completionSource, out deviceToStart);
        }

        // deviceToStart is passed for symmetry, while the cancel callback itself queues a full
        // generation stop.
        if (RegisterCancellation(token, deviceLabel!, completionSource, deviceToStart)) // deviceLabel is definitely assigned
        {
            return completionSource.Task;
        }

        BeforeCaptureStarts?.Invoke();
        // External cancellation can win the race after the caller started capture.
        // Bail out so the device does not remain armed forever under a fresh caller token.
        if (token.IsCancellationRequested)
        {
            return completionSource.Task;
        }

        // StartCapture() runs outside the lock
        try
        {
            // deviceToStart was set by InitializeCaptureState and is never null here.
            deviceToStart?.StartCapture();
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Capture from device {device} started.", deviceLabel);
            // Live devices get periodic statistics; the timer starts only after StartCapture
            // succeeded.
            EnsureStatisticsTimer();
        }
        catch (Exception ex)
        {
            completionSource.TrySetException(ex);
            CleanupAfterCompletion(completionSource, deviceToStart);
            throw;
        }

        return completionSource.Task;
    }


    /// <summary>
    /// Starts capture on multiple devices concurrently, consolidating packets from all sources.
    /// Gracefully handles devices that fail to open/start - continues with successfully opened devices.
    /// Only fails if ALL requested devices fail to start.
    /// </summary>
    public Task StartCaptureFromDevices(string[] deviceNames, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        // Thin wrapper that turns a failed multi-device start into an exception instead of a
        // result object.
        return ResolveLegacyMultiDeviceStart(StartCaptureFromDevicesWithResult(deviceNames, token));
    }

    /// <summary>
    /// A result with a FailureDiagnostic throws, unless its task is canceled; so zero opened
    /// devices under an already canceled token returns the canceled task rather than throwing.
    /// </summary>
    internal static Task ResolveLegacyMultiDeviceStart(CaptureDeviceStartResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.FailureDiagnostic is not null && !result.CompletionTask.IsCanceled)
        {
            throw new InvalidOperationException(result.FailureDiagnostic);
        }

        return result.CompletionTask;
    }

    /// <summary>
    /// Reports per-device outcomes instead of throwing when some or all devices fail. The lease and
    /// lifecycle lock follow the same pattern as the single-device starts.
    /// </summary>
    public CaptureDeviceStartResult StartCaptureFromDevicesWithResult(
        string[] deviceNames,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        using var operation = TrackOperation();
        CaptureDeviceStartResult result;
        List<CaptureDeviceStoppedNotification> notifications;
        lock (_captureLifecycleSync)
        {
            (result, notifications) = RunWithDeferredCaptureStoppedNotifications(
                () => StartCaptureFromDevicesWithResultCore(deviceNames, token));
        }
        PublishCaptureDeviceStoppedNotifications(notifications);
        return result;
    }

    /// <summary>
    /// Adds devices to a running multi-device generation without stopping the active ones. It only
    /// acts when expectedCompletionTask is still the task of the current, live generation.
    /// </summary>
    public CaptureDeviceReopenResult ReopenCaptureDevicesWithResult(
        string[] deviceNames,
        Task expectedCompletionTask)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        using var operation = TrackOperation();
        ArgumentNullException.ThrowIfNull(expectedCompletionTask);

        CaptureDeviceReopenResult result;
        List<CaptureDeviceStoppedNotification> notifications;
        lock (_captureLifecycleSync)
        {
            (result, notifications) = RunWithDeferredCaptureStoppedNotifications(
                () => ReopenCaptureDevicesWithResultCore(deviceNames, expectedCompletionTask));
        }
        PublishCaptureDeviceStoppedNotifications(notifications);
        return result;
    }

    /// <summary>
    /// Names are deduplicated case-insensitively and blanks are dropped; for example "eth0", "ETH0"
    /// and " " yield just "eth0".
    /// </summary>
    public IReadOnlyList<string> GetAvailableCaptureDeviceNames()
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
        var names = CaptureDeviceNameEnumerator?.Invoke()
            ?? CaptureDeviceList.New()
                .Select(device => device.Name)
                .ToArray();
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Opens requested devices that are not already active, wires them into the existing generation
    /// and starts them. Between starts it drains stop events queued under startup mode;
    /// FinishMultiDeviceStartup then settles which devices remain.
    /// </summary>
    private CaptureDeviceReopenResult ReopenCaptureDevicesWithResultCore(
        string[] deviceNames,
        Task expectedCompletionTask)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);

        if (deviceNames == null || deviceNames.Length == 0)
            throw new ArgumentException("At least one device name must be provided.", nameof(deviceNames));

        // Example: "eth0", " ", "ETH0", "eth1" reduce to "eth0" and "eth1".
        var requestedNames = deviceNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (requestedNames.Length == 0)
            throw new ArgumentException("At least one non-empty device name must be provided.", nameof(deviceNames));

        string[] startedNames;
        string[] newlyRequestedNames;
        List<ICaptureDevice> reopenedDevices = new();
        List<string> openFailures = new();
        List<string> startFailures = new();
        List<ICaptureDevice> deviceCleanupRequests = new();
        CaptureStoppedEventStatus? startupStopStatus = null;
        CaptureDeviceReopenResult result;

        TaskCompletionSource<bool> completionSource;
        lock (_sync)
        {
            // Any mismatch returns "not active" with empty lists: a different or missing
            // generation, one already completed, a stop in progress, or no started devices left to
            // keep the run alive.
            if (!ReferenceEquals(_captureCompletionSource?.Task, expectedCompletionTask) ||
                (_captureCompletionSource?.Task.IsCompleted ?? true) ||
                _captureStopRequested ||
                _startedCaptureDevices.Count == 0)
            {
                return new CaptureDeviceReopenResult(
                    expectedCompletionTask,
                    false,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    Array.Empty<string>());
            }

            completionSource = _captureCompletionSource!;
            // Case-insensitive set of the names of currently running devices, used to split the
            // request into already active and new names.
            var activeNames = _startedCaptureDevices
                .Select(device => device.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            startedNames = requestedNames
                .Where(activeNames.Contains)
                .ToArray();
            // Startup mode makes stop events for this generation queue instead of being handled
            // inline while devices are still being started.
            _multiDeviceStartupCompletionSource = completionSource;
            _queuedStartupDeviceStops.Clear();
        }

        // Example: requested eth0 and eth1 with eth0 already running gives startedNames ["eth0"]
        // and newlyRequestedNames ["eth1"].
        newlyRequestedNames = requestedNames
            .Except(startedNames, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        try
        {
            foreach (var deviceName in newlyRequestedNames)
            {
                // Unlike the first multi-device start, opening happens outside _sync, so the
                // generation may have changed by the time the device is opened.
                var device = OpenCaptureDevice(deviceName, out var openError);
                if (device is null)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(
                        _logger,
                        "Failed to open capture device '{device}': {error}",
                        deviceName,
                        openError);
                    openFailures.Add(deviceName);
                    continue;
                }

                var deviceRegistered = false;
                lock (_sync)
                {
                    // Rechecked because the generation may have ended or begun stopping while the
                    // device was being opened.
                    if (ReferenceEquals(_captureCompletionSource, completionSource) && !_captureStopRequested)
                    {
                        _captureDevices.Add(device);
                        WireDeviceEvents(device);
                        reopenedDevices.Add(device);
                        deviceRegistered = true;
                    }
                }
                if (!deviceRegistered)
                {
                    // A device opened for a generation that is gone is released at once rather
                    // than joining a newer one.
                    CleanupDevice(device);
                }
            }

            foreach (var device in reopenedDevices)
            {
                try
                {
                    lock (_sync)
                    {
                        // A stop between registration and start sends the device to cleanup
                        // instead of starting it.
                        if (!ReferenceEquals(_captureCompletionSource, completionSource) || _captureStopRequested)
                        {
                            deviceCleanupRequests.Add(device);
                            continue;
                        }
                        // Added before StartCapture so a stop raised synchronously by that call
                        // sees the device as started.
                        _startedCaptureDevices.Add(device);
                    }
                    device.StartCapture();
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                        _logger,
                        "Reopened capture device {device} without interrupting active devices",
                        device.Name);
                }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        // A device whose start threw is no longer counted as active, and it is
                        // queued for removal and cleanup.
                        _startedCaptureDevices.Remove(device);
                    }
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(
                        _logger,
                        ex,
                        "Failed to start reopened capture device {device}",
                        device.Name);
                    startFailures.Add(device.Name);
                    deviceCleanupRequests.Add(device);
                }
                finally
                {
                    // Stops queued during this device's start are handled now; ??= keeps the first
                    // faulting status across all devices.
                    startupStopStatus ??= ProcessQueuedStartupDeviceStops(completionSource);
                }
            }
        }
        finally
        {
            // Runs even if the loop threw, so startup mode is always left and failed devices are
            // removed from the generation.
            var startupResult = FinishMultiDeviceStartup(completionSource, deviceCleanupRequests);
            startupStopStatus ??= startupResult.Status;
            // Reference set used below to report only reopened devices that are still in the
            // generation.
            var remainingDeviceSet = new HashSet<object>(startupResult.RemainingDevices, ReferenceEqualityComparer.Instance);
            foreach (var failedDevice in startupResult.CleanupRequests)
            {
                CleanupDevice(failedDevice);
            }

            bool remainsActive;
            lock (_sync)
            {
                // Active means devices remain and this generation is still the current one.
                remainsActive = startupResult.RemainingDevices.Count > 0 &&
                    ReferenceEquals(_captureCompletionSource, completionSource);
            }

            // When no devices remain the generation is finished here: it faults when a device
            // stopped with an error status and otherwise completes successfully.
            if (startupResult.RemainingDevices.Count == 0)
            {
                CleanupAfterMultiDeviceCompletion(completionSource);
                if (startupStopStatus is { } stopStatus)
                {
                    completionSource.TrySetException(new InvalidOperationException(
                        $"Capture stopped unexpectedly with status {stopStatus}."));
                }
                else
                {
                    completionSource.TrySetResult(true);
                }
            }

            // Names of newly started devices still running; already active names are reported
            // separately as startedNames.
            var startedDeviceNames = reopenedDevices
                .Where(remainingDeviceSet.Contains)
                .Select(device => device.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var failedDevices = CreateDeviceStartFailures(openFailures, startFailures);
            if (remainsActive)
            {
                EnsureStatisticsTimer();
            }

            // Completion task, active flag, newly started names, already active names and failure
            // names, with per-stage failures attached.
            result = new CaptureDeviceReopenResult(
                completionSource.Task,
                remainsActive,
                startedDeviceNames,
                startedNames,
                failedDevices.Select(failure => failure.DeviceName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray())
            {
                DeviceFailures = failedDevices
            };
        }

        return result;
    }

    /// <summary>
    /// Opens all devices under _sync, publishes the generation, starts each device outside _sync
    /// under startup mode, and reports which devices run. It fails only when every device fails to
    /// open or start.
    /// </summary>
    private CaptureDeviceStartResult StartCaptureFromDevicesWithResultCore(
        string[] deviceNames,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);

        if (deviceNames == null || deviceNames.Length == 0)
            throw new ArgumentException("At least one device name must be provided.", nameof(deviceNames));

        TaskCompletionSource<bool> completionSource;
        var capturedDevices = new List<ICaptureDevice>();
        var failedDevices = new List<string>();

        // Lock scope contains ONLY synchronous device openings
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
            if (_captureCompletionSource is not null)
            {
                throw new InvalidOperationException("A capture is already being processed.");
            }
            // Cleared before opening so the new generation is not born in a stopped state left by
            // the previous run.
            _captureStopRequested = false;

            // Try to open all requested devices
            foreach (var deviceName in deviceNames)
            {
                var device = OpenCaptureDevice(deviceName, out var openError);
                if (device is not null)
                {
                    capturedDevices.Add(device);
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Opened capture device {device}", deviceName);
                }
                else
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger,
                        "Failed to open capture device '{device}': {error}",
                        deviceName, openError);
                    failedDevices.Add(deviceName);
                }
            }

            // No silent fallbacks - fail immediately if zero devices opened
            if (capturedDevices.Count == 0)
            {
                // Under a canceled token the failure is reported as cancellation with no
                // diagnostic text, which keeps ResolveLegacyMultiDeviceStart from throwing.
                var cancelled = token.IsCancellationRequested;
                string? diagnostic = null;
                if (!cancelled)
                {
                    var available = DescribeAvailableDevicesForDiagnostics();
                    diagnostic = $"Failed to open any of the {deviceNames.Length} requested devices. " +
                        $"Available devices: {available}";
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger,
                        "Failed to open any of the {RequestedCount} requested devices. Available devices: {AvailableDevices}",
                        deviceNames.Length, available);
                }
                return new CaptureDeviceStartResult(
                    cancelled ? Task.FromCanceled(token) : Task.CompletedTask,
                    Array.Empty<string>(),
                    failedDevices.ToArray(),
                    diagnostic)
                {
                    DeviceFailures = failedDevices
                        .Select(deviceName => new CaptureDeviceStartFailure(
                            deviceName,
                            CaptureDeviceStartFailureStage.Open))
                        .ToArray()
                };
            }

            // Log successful opens - don't fail if some devices failed, just log it
            if (failedDevices.Count > 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger,
                    "Opened {SuccessCount}/{TotalCount} devices. Failed: {Failed}",
                    capturedDevices.Count, deviceNames.Length, string.Join(", ", failedDevices));
            }
            else
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
                    "Successfully opened all {Count} devices: {Devices}",
                    capturedDevices.Count, string.Join(", ", deviceNames));
            }

            // Multi-device - register all devices and wire up events
            completionSource = CreateCaptureCompletionSource(token);
            // The generation is published before any device starts, so stop events raised during
            // start can be matched to it.
            _captureCompletionSource = completionSource;
            _captureDevices = new List<ICaptureDevice>(capturedDevices);
            // The list was rebuilt just above, so only this generation's devices can be counted
            // from here on.
            _startedCaptureDevices.Clear(); // a multi-device start owns startup state; stale entries from a
                                            // previous generation must not poison the no-device-left check
            foreach (var device in _captureDevices)
            {
                // Each device gets a packet session and a stop handler before any of them starts.
                WireDeviceEvents(device);
            }
        }

        var cleanupLabel = $"{capturedDevices.Count} devices";
        // A null device means a cancellation during startup stops the whole generation rather than
        // one device.
        if (RegisterCancellation(token, cleanupLabel, completionSource, null))
        {
            // Already canceled: no device was started and the task is the canceled generation
            // task.
            return new CaptureDeviceStartResult(
                completionSource.Task,
                Array.Empty<string>(),
                failedDevices.ToArray(),
                null)
            {
                DeviceFailures = failedDevices
                    .Select(deviceName => new CaptureDeviceStartFailure(
                        deviceName,
                        CaptureDeviceStartFailureStage.Open))
                    .ToArray()
            };
        }

        // Start each device's capture independently
        var startFailures = new List<string>();
        var successfulDevices = new List<ICaptureDevice>();
        var failedToStartDevices = new List<ICaptureDevice>();
        CaptureStoppedEventStatus? startupStopStatus = null;

        // Startup mode is entered outside the open lock so stops raised by StartCapture queue
        // instead of competing for the lifecycle lock.
        lock (_sync)
        {
            _multiDeviceStartupCompletionSource = completionSource;
            _queuedStartupDeviceStops.Clear();
        }

        try
        {
            foreach (var device in capturedDevices)
            {
                var deviceName = device.Name;
                try
                {
                    lock (_sync)
                    {
                        // Added before StartCapture so a stop raised during the call is counted as
                        // one of the started devices.
                        _startedCaptureDevices.Add(device);
                    }
                    device.StartCapture();
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Started capture on device {device}", deviceName);
                }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        // Rolled back on failure so the active count stays correct.
                        _startedCaptureDevices.Remove(device);
                    }
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Failed to start capture on device {device}", deviceName);
                    startFailures.Add(deviceName);
                    failedToStartDevices.Add(device);
                }
                finally
                {
                    // Stop events queued while this device started are handled before the next
                    // device starts.
                    var status = ProcessQueuedStartupDeviceStops(completionSource);
                    startupStopStatus ??= status;
                }
            }
        }
        finally
        {
            // In finally so startup mode is always cleared. The devices that remain and those to
            // clean up come from the generation state, not from the local lists.
            var startupResult = FinishMultiDeviceStartup(completionSource, failedToStartDevices);
            startupStopStatus ??= startupResult.Status;
            successfulDevices = startupResult.RemainingDevices;
            failedToStartDevices = startupResult.CleanupRequests;
        }

        // Failed devices are cleaned up outside _sync and after startup mode has ended.
        foreach (var failedDevice in failedToStartDevices)
        {
            CleanupDevice(failedDevice);
        }

        // Zero-completion guard
        if (successfulDevices.Count == 0)
        {
            CleanupAfterMultiDeviceCompletion(completionSource);

            if (startupStopStatus is { } stopStatus)
            {
                completionSource.TrySetException(new InvalidOperationException(
                    $"Capture stopped unexpectedly with status {stopStatus}."));
            }
            else
            {
                completionSource.TrySetResult(true);
            }
            // The diagnostic is set only when every opened device failed StartCapture. If devices
            // started but then stopped, it stays null and the task carries the outcome.
            var diagnostic = startFailures.Count == capturedDevices.Count
                ? ErrorFailedToStartAnyDevice
                : null;
            return new CaptureDeviceStartResult(
                completionSource.Task,
                Array.Empty<string>(),
                failedDevices.Concat(startFailures).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                diagnostic)
            {
                DeviceFailures = CreateDeviceStartFailures(failedDevices, startFailures)
            };
        }

        // Log partial success
        if (successfulDevices.Count < capturedDevices.Count)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger,
                "Capture remains active on {ActiveCount}/{TotalCount} devices",
                successfulDevices.Count, capturedDevices.Count);
        }
        else
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
                "Capture started on all {Count} devices", capturedDevices.Count);
        }

        EnsureStatisticsTimer();

        var startedDevicesList = successfulDevices.Select(d => d.Name).ToArray();
        var failedDevicesList = failedDevices.Concat(startFailures).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new CaptureDeviceStartResult(
            completionSource.Task,
            startedDevicesList,
            failedDevicesList,
            null)
        {
            DeviceFailures = CreateDeviceStartFailures(failedDevices, startFailures)
        };
    }

    /// <summary>
    /// Builds one failure per stage and device, deduplicated case-insensitively. The same name may
    /// appear once as Open and once as Start; for example eth1 failing to open twice yields a
    /// single Open entry.
    /// </summary>
    private static IReadOnlyList<CaptureDeviceStartFailure> CreateDeviceStartFailures(
        IEnumerable<string> openFailures,
        IEnumerable<string> startFailures)
    {
        return openFailures
            .Select(deviceName => new CaptureDeviceStartFailure(
                deviceName,
                CaptureDeviceStartFailureStage.Open))
            .Concat(startFailures
                .Select(deviceName => new CaptureDeviceStartFailure(
                    deviceName,
                    CaptureDeviceStartFailureStage.Start)))
            .DistinctBy(failure => $"{failure.Stage}:{failure.DeviceName}", StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Reads packets one by one with GetNextPacket and sleeps for the recorded gaps scaled by
    /// speedMultiplier. It serves paced file replay and, with livePolling set, live polling, where
    /// end of stream is an error. The outcome is written to completionSource in the finally block.
    /// </summary>
    private async Task RealtimeFilePlayback(ICaptureDevice device, TaskCompletionSource<bool> completionSource, double speedMultiplier, CancellationToken cancellationToken, bool livePolling = false)
    {
        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Starting real-time packet replay with timing control");

        Exception? error = null;
        var cancelled = false;
        try
        {
            DateTime? previousPacketTimestamp = null;
            DateTime? captureStartTime = null;
            var accumulatedDelay = TimeSpan.Zero;

            // Minimum delay threshold - batch sub-millisecond delays to improve performance
            var minDelayThreshold = TimeSpan.FromMilliseconds(1);

            int packetCount = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                // GetNextPacket returns a status; the packet itself is read only when the status
                // is PacketRead.
                var status = device.GetNextPacket(out var captureEvent);

                if (status == GetPacketStatus.PacketRead)
                {
                    var packet = captureEvent.GetPacket();
                    // Wire length comes from the pcap header when available and is null otherwise.
                    var wireLength = GetWireLength(captureEvent.Header);
                    packetCount++;

                    // Extract packet timestamp
                    // Convert the POSIX timestamp to a UTC DateTime with tick (100ns) precision
                    var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Seconds and fraction are converted separately. For example Seconds 10 and
                    // Value 10.25 give the epoch plus 10 s plus 0.25 * 10,000,000 = 2,500,000
                    // ticks.
                    var caughtAt = epoch.AddSeconds(packet.Timeval.Seconds)
                                        .AddTicks((long)((packet.Timeval.Value - packet.Timeval.Seconds) * TimeSpan.TicksPerSecond));

                    // Initialize capture start time on first packet
                    if (captureStartTime == null)
                    {
                        captureStartTime = caughtAt;
                        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Capture start time: {StartTime}", captureStartTime);
                    }

                    // Calculate and apply time difference from previous packet (original timing)
                    if (previousPacketTimestamp != null && speedMultiplier > 0)
                    {
                        var timeDiff = caughtAt - previousPacketTimestamp.Value;
                        var adjustedDelay = TimeSpan.FromTicks((long)(timeDiff.Ticks / speedMultiplier));

                        // Zero or negative gaps, such as out-of-order timestamps, add nothing and
                        // the packet is delivered at once.
                        if (adjustedDelay > TimeSpan.Zero)
                        {
                            // Accumulate small delays
                            accumulatedDelay += adjustedDelay;

                            // Reset accumulator when crossing a configured gap threshold.
                            // This prevents timer stalls from propagating across long pcap gaps.
                            if (_options.SkipReplayGapsAtLeast is { } maxReplayGap &&
                                accumulatedDelay >= maxReplayGap)
                            {
                                accumulatedDelay = TimeSpan.Zero;
                            }

                            // Only apply delay when threshold is reached
                            if (accumulatedDelay >= minDelayThreshold)
                            {
                                var delayToApply = accumulatedDelay;
                                accumulatedDelay = TimeSpan.Zero;

                                // Apply the timing gap (preserving realistic call timing)
                                try
                                {
                                    await Task.Delay(delayToApply, cancellationToken);
                                }
                                catch (OperationCanceledException)
                                {
                                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Real-time playback cancelled");
                                    // Leaving the loop through break lets the code below the loop
                                    // mark the replay as canceled through the token check.
                                    break;
                                }
                            }
                        }
                    }

                    // Fire packet event for consumers
                    try
                    {
                        // Handler failures are already absorbed inside DeliverPacket, so this
                        // catch only covers failures in delivery itself; replay continues after
                        // logging.
                        DeliverPacket(device, packet, wireLength: wireLength);
                    }
                    catch (Exception ex)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Error in packet event handler");
                    }

                    // Track for next iteration's timing calculation
                    previousPacketTimestamp = caughtAt;
                }
                else if (status == GetPacketStatus.ReadTimeout)
                {
                    // Timeout or packet filtered out - device is operational, continue reading
                    continue;
                }
                else if (!livePolling && status == GetPacketStatus.NoRemainingPackets)
                {
                    // For file captures, clean EOF
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "End of PCAP file reached after {count} packets", packetCount);
                    break;
                }
                else
                {
                    // Read error, or end of stream on a live device.
                    throw new IOException("capture.read_failed");
                }
            }

            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Finished real-time packet replay - {count} packets processed", packetCount);
            _telemetrySampler?.Flush();
            // Reaching here after a stop request or token cancellation counts as cancellation
            // rather than success.
            cancelled = cancellationToken.IsCancellationRequested || _captureStopRequested;
        }
        catch (OperationCanceledException)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Real-time packet replay cancelled");
            cancelled = true;
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Error during real-time packet replay");
            error = ex;
        }
        finally
        {
            // Cleanup runs before completion, so the generation is already released when awaiters
            // see the task finish and can start a new capture at once.
            CleanupAfterCompletion(completionSource, device);

            if (error is not null)
            {
                completionSource.TrySetException(error);
            }
            else if (cancelled)
            {
                // Completes as canceled using the token recorded for the generation.
                CompleteCaptureCanceled(completionSource);
            }
            else
            {
                completionSource.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// Attempts to stop any active capture.
    /// </summary>
    public void StopCapture()
    {
        using var operation = TrackOperation();
        // Called from inside an OnPacket handler: the handler holds the session gate and a replay
        // thread may be running it, so blocking here could deadlock. The stop is queued to a
        // background task instead.
        if (_packetCallback.Value is { } livePacketSession)
        {
            lock (_sync)
            {
                // A retired session, or one from an older generation, must not stop the current
                // run.
                if (livePacketSession.Retired || !ReferenceEquals(
                    livePacketSession.Owner,
                    _captureCompletionSource))
                {
                    return;
                }

                _captureStopRequested = true;
                var generation = livePacketSession.Owner;
                // The queued task is recorded so disposal and CleanupCompletion can await it.
                _cleanupCompletion = QueueGenerationStop(generation);
                return;
            }
        }

        BeforeCaptureTeardownLifecycleLock?.Invoke();
        Task? playbackCompletion;
        TaskCompletionSource<bool>? completionSource;
        lock (_captureLifecycleSync)
        {
            completionSource = _captureCompletionSource;
            playbackCompletion = _realtimePlaybackTask;
            // A running paced replay is cancelled and its reader signalled inside the lock, but
            // waited on outside it. The worker's own cleanup takes _captureLifecycleSync, so
            // waiting here while holding it would deadlock.
            if (playbackCompletion is not null && !playbackCompletion.IsCompleted)
            {
                _captureStopRequested = true;
                try
                {
                    _playbackCancellation?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Ignored
                }

                var manualReader = _device;
                if (manualReader is not null)
                {
                    SafeInvoke(manualReader.StopCapture, "signaling manual reader stop");
                }
            }
        }

        // Waits for the replay worker to finish; its own finally block has usually released the
        // generation by then.
        playbackCompletion?.GetAwaiter().GetResult();

        IReadOnlyCollection<CaptureDeviceStoppedNotification> notifications;
        lock (_captureLifecycleSync)
        {
            lock (_sync)
            {
                // When the replay worker or another path already released this generation, or a
                // new one has started, there is nothing left to stop.
                if (!ReferenceEquals(completionSource, _captureCompletionSource))
                {
                    return;
                }
            }

            notifications = RunWithDeferredCaptureStoppedNotifications(StopCaptureCore);
        }
        PublishCaptureDeviceStoppedNotifications(notifications);
    }

    /// <summary>
    /// Marks the stop, cancels any replay, collects the generation's devices and stops each one.
    /// Stop events raised meanwhile are queued in teardown mode and processed before the remaining
    /// devices are released and the task is completed as canceled.
    /// </summary>
    private void StopCaptureCore()
    {
        TaskCompletionSource<bool>? completionSource;
        List<ICaptureDevice> allDevices;
        lock (_sync)
        {
            _captureStopRequested = true;
            completionSource = _captureCompletionSource;
            try
            {
                _playbackCancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Playback cancellation token already disposed during StopCapture");
            }

            // Multi-device runs stop every device in the list; single-device runs stop _device.
            // With neither, there is nothing to do.
            if (_captureDevices.Count > 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Stopping capture on {Count} devices", _captureDevices.Count);
                allDevices = _captureDevices.ToList();
            }
            else
            {
                var device = _device;
                if (device is null)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "StopCapture invoked with no active device.");
                    return;
                }
                allDevices = [device];
            }

            // Teardown mode: stop events for this generation from any thread now queue here
            // instead of waiting on the lifecycle lock this thread holds.
            _captureTeardownCompletionSource = completionSource;
            _queuedCaptureTeardownDeviceStops.Clear();
        }

        // Stop all devices.
        foreach (var device in allDevices)
        {
            try
            {
                // A device may raise OnCaptureStopped during this call. That event is queued, not
                // handled inline, and one failing device does not keep the others from being
                // stopped.
                device.StopCapture();
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Error stopping device during StopCapture");
            }
        }

        // Handles queued stops first so notifications for them are produced before the remaining
        // devices are cleaned up.
        ProcessQueuedCaptureTeardownDeviceStops(completionSource);

        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Capture stop requested.");
        // Releases only devices still owned by the generation, then clears the generation and its
        // cancellation registration.
        CleanupStoppedGenerationCore(completionSource, allDevices);
        if (completionSource is not null)
        {
            // A task already completed by a queued stop keeps its outcome, since TrySetCanceled
            // has no effect then.
            CompleteCaptureCanceled(completionSource);
        }
    }

    /// <summary>
    /// Name matching ignores case and MACs are compared after normalisation; the first device
    /// matching either selector wins, in enumeration order.
    /// </summary>
    private static ICaptureDevice? LocateCaptureDevice(string? deviceName, string? macAddress)
    {
        return CaptureDeviceList.New()
            .FirstOrDefault(device =>
                (!string.IsNullOrWhiteSpace(deviceName) &&
                 string.Equals(device.Name, deviceName, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(macAddress) && MacMatches(device.MacAddress, macAddress)));
    }

    /// <summary>
    /// Devices without a MAC never match by address.
    /// </summary>
    private static bool MacMatches(PhysicalAddress? deviceMac, string macAddress)
    {
        if (deviceMac is null)
        {
            return false;
        }

        var normalizedDevice = NormalizeMac(deviceMac.ToString());
        var normalizedTarget = NormalizeMac(macAddress);

        return string.Equals(normalizedDevice, normalizedTarget, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps letters and digits in upper case. For example "aa:bb-cc.dd ee ff" becomes
    /// "AABBCCDDEEFF", which compares equal to a PhysicalAddress printed without separators.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        var builder = new StringBuilder(mac.Length);
        foreach (var ch in mac)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToUpperInvariant(ch));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Text for error messages, such as "eth0 (MAC:AABBCCDDEEFF); lo (MAC:N/A)", or "none detected"
    /// for an empty list.
    /// </summary>
    private static string DescribeAvailableDevices()
    {
        var builder = new StringBuilder();
        foreach (var device in CaptureDeviceList.New())
        {
            if (builder.Length > 0)
            {
                builder.Append("; ");
            }

            var mac = device.MacAddress?.ToString() ?? "N/A";
            builder.Append($"{device.Name} (MAC:{mac})");
        }

        return builder.Length == 0 ? "none detected" : builder.ToString();
    }

    /// <summary>
    /// Only used to enrich errors, so enumeration failures are logged and replaced with fixed text
    /// rather than hiding the real error.
    /// </summary>
    private string DescribeAvailableDevicesForDiagnostics()
    {
        try
        {
            return AvailableDeviceDescriber?.Invoke() ?? DescribeAvailableDevices();
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                _logger,
                ex,
                "Unable to enumerate available capture devices for startup diagnostics");
            return "unavailable (device enumeration failed)";
        }
    }

    /// <summary>
    /// Used for best-effort stop and close calls where an exception must not abort the surrounding
    /// teardown.
    /// </summary>
    private void SafeInvoke(Action action, string context)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Error {context}", context);
        }
    }

    private void OnPacketEvent(object source, PacketCapture captureEvent)
    {
        var packet = captureEvent.GetPacket();
        var wireLength = GetWireLength(captureEvent.Header);
        DeliverPacket(captureEvent.Device, packet, wireLength: wireLength);
    }

    /// <summary>
    /// Handler for a device's OnCaptureStopped. The stop is first recorded under _sync. If startup
    /// or teardown mode for its generation is active, it is queued for that thread; otherwise it is
    /// handled under the lifecycle lock, and any notification is published after the lock is
    /// released.
    /// </summary>
    private void OnCaptureStopped(object sender, CaptureStoppedEventStatus status)
    {
        // The lease keeps disposal waiting until this stop has been handled.
        using var operation = TrackOperation();
        if (!TryRegisterCaptureDeviceStop(
            sender,
            status,
            out var observation,
            out var queuedForLifecycle))
        {
            // Stops from devices not in the current generation, or arriving while idle, are
            // ignored.
            return;
        }

        if (queuedForLifecycle)
        {
            // Queued for a startup or teardown thread, which will handle it and publish its
            // notification.
            return;
        }

        AfterCaptureDeviceStopRegistered?.Invoke();
        // False means a teardown of this generation started while this thread waited, and the
        // observation was handed over to it.
        if (!TryEnterCaptureLifecycleOrQueueTeardown(observation!))
        {
            return;
        }

        CaptureDeviceStoppedNotification? notification;
        try
        {
            notification = OnCaptureStoppedCore(observation!, out var stopHandled);
            // Publishing one stopped device can reopen devices. Capture that metadata before
            // releasing the lifecycle lock so delayed output cannot attach to a newer generation.
            if (!stopHandled)
            {
                notification = CreateCaptureDeviceStoppedNotification(
                    observation!.Device,
                    observation.Status,
                    observation.Unexpected,
                    observation.RemainingActiveDevices,
                    observation.Handlers);
            }

            // When this thread is nested inside a deferred section, the notification joins that
            // section's list instead of being published here.
            if (notification is not null && _deferredCaptureStoppedNotifications is not null)
            {
                _deferredCaptureStoppedNotifications.Add(notification);
                notification = null;
            }
        }
        finally
        {
            // Releases the lock that TryEnterCaptureLifecycleOrQueueTeardown acquired on success.
            Monitor.Exit(_captureLifecycleSync);
        }
        PublishCaptureDeviceStoppedNotification(notification);
    }

    /// <summary>
    /// Polls for the lifecycle lock in 10 ms attempts. Between attempts, if a teardown of the
    /// observation's generation has begun, the observation is queued for it and false is returned;
    /// the teardown thread may hold the lock while waiting for this device to stop.
    /// </summary>
    private bool TryEnterCaptureLifecycleOrQueueTeardown(
        CaptureDeviceStopObservation observation)
    {
        while (!Monitor.TryEnter(_captureLifecycleSync, TimeSpan.FromMilliseconds(10)))
        {
            lock (_sync)
            {
                if (ReferenceEquals(_captureTeardownCompletionSource, observation.CompletionSource))
                {
                    _queuedCaptureTeardownDeviceStops.Add(observation);
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Snapshots a stop under _sync and decides whether it is handled here or queued. The
    /// observation is also added to the startup queue, the teardown queue, or both when those modes
    /// are active for its generation.
    /// </summary>
    private bool TryRegisterCaptureDeviceStop(
        object sender,
        CaptureStoppedEventStatus status,
        out CaptureDeviceStopObservation? observation,
        out bool queuedForLifecycle)
    {
        lock (_sync)
        {
            var completionSource = _captureCompletionSource;
            if (completionSource is null)
            {
                observation = null;
                queuedForLifecycle = false;
                return false;
            }

            ICaptureDevice capturedDevice;
            // Multi-device runs are matched by reference in the device list; single-device runs
            // fall back to _device.
            var deviceIndex = _captureDevices.FindIndex(candidate => ReferenceEquals(candidate, sender));
            if (deviceIndex >= 0)
            {
                capturedDevice = _captureDevices[deviceIndex];
            }
            else if (_device is not null && ReferenceEquals(_device, sender))
            {
                capturedDevice = _device;
            }
            else
            {
                observation = null;
                queuedForLifecycle = false;
                return false;
            }
            // Example: 3 started devices including this one report 2 remaining. Single-device
            // stops report 0, and Math.Max keeps the value from going below zero.
            var remaining = deviceIndex >= 0
                ? Math.Max(
                    0,
                    _startedCaptureDevices.Count - (_startedCaptureDevices.Contains(capturedDevice) ? 1 : 0))
                : 0;
            observation = new CaptureDeviceStopObservation(
                sender,
                capturedDevice,
                status,
                completionSource,
                Unexpected: !_captureStopRequested && capturedDevice is ILiveDevice,
                remaining,
                CaptureDeviceStopped?.GetInvocationList() ?? Array.Empty<Delegate>());
            // Startup queueing applies only to multi-device runs, since only they enter startup
            // mode.
            var startupQueued = deviceIndex >= 0 &&
                ReferenceEquals(_multiDeviceStartupCompletionSource, completionSource);
            if (startupQueued)
            {
                _queuedStartupDeviceStops.Add(observation);
            }
            var teardownQueued = ReferenceEquals(_captureTeardownCompletionSource, completionSource);
            if (teardownQueued)
            {
                _queuedCaptureTeardownDeviceStops.Add(observation);
            }

            queuedForLifecycle = startupQueued || teardownQueued;
            return true;
        }
    }

    /// <summary>
    /// Handles teardown-queued stops until the queue is empty. Handling one stop can queue more, so
    /// it loops instead of draining once. Leaving teardown mode happens under _sync only when the
    /// queue is empty, so no stop is lost between check and exit.
    /// </summary>
    private void ProcessQueuedCaptureTeardownDeviceStops(TaskCompletionSource<bool>? completionSource)
    {
        if (completionSource is null)
        {
            return;
        }

        while (true)
        {
            List<CaptureDeviceStopObservation> observations;
            lock (_sync)
            {
                // Another path has already ended teardown for this generation, so its queue
                // belongs to it.
                if (!ReferenceEquals(_captureTeardownCompletionSource, completionSource))
                {
                    break;
                }

                if (_queuedCaptureTeardownDeviceStops.Count == 0)
                {
                    _captureTeardownCompletionSource = null;
                    break;
                }

                observations = [.. _queuedCaptureTeardownDeviceStops];
                _queuedCaptureTeardownDeviceStops.Clear();
            }

            foreach (var observation in observations)
            {
                var notification = OnCaptureStoppedCore(observation, out var stopHandled);
                // An observation that no longer matches the current state still yields a
                // notification, so handlers learn that the device stopped.
                if (!stopHandled)
                {
                    notification = CreateCaptureDeviceStoppedNotification(
                        observation.Device,
                        observation.Status,
                        observation.Unexpected,
                        observation.RemainingActiveDevices,
                        observation.Handlers);
                }

                if (notification is not null)
                {
                    _deferredCaptureStoppedNotifications?.Add(notification);
                }
            }
        }
    }

    /// <summary>
    /// Handles stops queued during multi-device startup and returns the first error status among
    /// those actually applied to the generation, or null. It returns null without handling anything
    /// when startup mode belongs to another generation.
    /// </summary>
    private CaptureStoppedEventStatus? ProcessQueuedStartupDeviceStops(
        TaskCompletionSource<bool> completionSource)
    {
        List<CaptureDeviceStopObservation> observations;
        lock (_sync)
        {
            if (!ReferenceEquals(_multiDeviceStartupCompletionSource, completionSource))
            {
                return null;
            }

            observations = [.. _queuedStartupDeviceStops];
            _queuedStartupDeviceStops.Clear();
        }

        CaptureStoppedEventStatus? faultingStatus = null;
        foreach (var observation in observations)
        {
            var notification = OnCaptureStoppedCore(observation, out var stopHandled);
            // Only stops that changed the generation count; a CompletedWithoutError status is not
            // a fault.
            if (stopHandled && observation.Status != CaptureStoppedEventStatus.CompletedWithoutError)
            {
                faultingStatus ??= observation.Status;
            }

            if (notification is not null)
            {
                _deferredCaptureStoppedNotifications?.Add(notification);
            }
        }

        return faultingStatus;
    }

    /// <summary>
    /// Leaves startup mode once no queued stops remain. It removes the devices whose start failed
    /// and returns the devices still in the generation and those removed, which the caller cleans
    /// up. Both lists are empty when the generation has changed.
    /// </summary>
    private (
        CaptureStoppedEventStatus? Status,
        List<ICaptureDevice> RemainingDevices,
        List<ICaptureDevice> CleanupRequests) FinishMultiDeviceStartup(
        TaskCompletionSource<bool> completionSource,
        IReadOnlyCollection<ICaptureDevice> failedToStartDevices)
    {
        CaptureStoppedEventStatus? faultingStatus = null;
        while (true)
        {
            // The component is reentrant: a consumer can close or reopen queued devices during a
            // published event. Keep recording those observations until startup is quiescent.
            var status = ProcessQueuedStartupDeviceStops(completionSource);
            faultingStatus ??= status;
            BeforeMultiDeviceStartupSnapshot?.Invoke();

            lock (_sync)
            {
                // Another start or reopen took over startup mode, so this one neither reports
                // devices nor asks for cleanup.
                if (!ReferenceEquals(_multiDeviceStartupCompletionSource, completionSource))
                {
                    return (faultingStatus, [], []);
                }

                if (_queuedStartupDeviceStops.Count > 0)
                {
                    // Stops queued during the handling above are processed on the next pass before
                    // the snapshot is taken.
                    continue;
                }

                var removedFailedDevices = new List<ICaptureDevice>();
                var remainingDevices = new List<ICaptureDevice>();
                // A generation that already ended leaves the remaining list empty, which tells
                // callers that capture is no longer active.
                if (ReferenceEquals(_captureCompletionSource, completionSource))
                {
                    foreach (var failedDevice in failedToStartDevices)
                    {
                        _startedCaptureDevices.Remove(failedDevice);
                        if (_captureDevices.Remove(failedDevice))
                        {
                            removedFailedDevices.Add(failedDevice);
                        }
                    }

                    remainingDevices = [.. _captureDevices];
                }

                // Leaving startup mode in the same lock as the final snapshot means later stops
                // are handled inline by OnCaptureStopped.
                _multiDeviceStartupCompletionSource = null;
                return (faultingStatus, remainingDevices, removedFailedDevices);
            }
        }
    }

    /// <summary>
    /// Applies one stop to the current generation. The device is removed and released; when it was
    /// the last one, the generation is cleaned up and its task completed. stopHandled is false when
    /// the observation no longer matches the current generation or device.
    /// </summary>
    private CaptureDeviceStoppedNotification? OnCaptureStoppedCore(
        CaptureDeviceStopObservation observation,
        out bool stopHandled)
    {
        stopHandled = false;
        var sender = observation.Sender;
        var status = observation.Status;
        TaskCompletionSource<bool>? completionSourceToFinalize;
        int remainingActiveDevices;
        ICaptureDevice stoppedDevice;
        bool hasDevices;
        bool devicesRemain;

        lock (_sync)
        {
            // Observations from an older generation are dropped without a notification.
            if (!ReferenceEquals(_captureCompletionSource, observation.CompletionSource))
            {
                return null;
            }

            // Multi-device branch: remove this device; the generation stays alive while others
            // remain.
            hasDevices = _captureDevices.Count > 0;
            if (hasDevices)
            {
                var deviceIndex = _captureDevices.FindIndex(candidate => ReferenceEquals(candidate, sender));
                if (deviceIndex < 0)
                {
                    return null;
                }

                stoppedDevice = _captureDevices[deviceIndex];
                stoppedDevice.OnPacketArrival -= OnPacketEvent;
                // Unsubscribing means any further stop events from this device object are not
                // seen.
                stoppedDevice.OnCaptureStopped -= OnCaptureStopped;
                _captureDevices.RemoveAt(deviceIndex);
                _startedCaptureDevices.Remove(stoppedDevice);

                remainingActiveDevices = _startedCaptureDevices.Count;
                devicesRemain = _captureDevices.Count > 0;
                if (devicesRemain)
                {
                    completionSourceToFinalize = null;
                }
                else
                {
                    // Last device gone: this generation's task will be completed below.
                    completionSourceToFinalize = _captureCompletionSource;
                }
            }
            else
            {
                // Single-device branch: only a stop from the exact _device object finishes the
                // generation.
                var fallbackDevice = _device;
                if (fallbackDevice is null || !ReferenceEquals(fallbackDevice, observation.Sender))
                {
                    return null;
                }

                stoppedDevice = fallbackDevice;
                completionSourceToFinalize = _captureCompletionSource;
                stoppedDevice.OnPacketArrival -= OnPacketEvent;
                stoppedDevice.OnCaptureStopped -= OnCaptureStopped;
                _device = null;
                remainingActiveDevices = 0;
                devicesRemain = false;
            }
            stopHandled = true;
        }

        // Devices still run, so only this device is released and the generation stays current.
        if (hasDevices && devicesRemain)
        {
            // Other devices keep this generation alive; release only the stopped device.
            CleanupDevice(stoppedDevice);
        }
        else
        {
            // Releases the device, disposes the statistics timer, clears the generation and
            // unregisters its token, provided the generation is still current.
            CleanupCompletedGeneration(
                completionSourceToFinalize,
                new ReadOnlyCollection<ICaptureDevice>([stoppedDevice]));
        }

        var notification = CreateCaptureDeviceStoppedNotification(
            stoppedDevice,
            status,
            observation.Unexpected,
            remainingActiveDevices,
            observation.Handlers);

        // The generation continues on the remaining devices.
        if (hasDevices && devicesRemain)
        {
            return notification;
        }

        // Nothing to complete.
        if (completionSourceToFinalize is null)
        {
            return notification;
        }

        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(
            _logger, "Capture stopped with status {status}", status);
        _telemetrySampler?.Flush();

        // A clean stop completes as success, unless a cancellation was recorded for the
        // generation, in which case it completes as canceled.
        if (status is CaptureStoppedEventStatus.CompletedWithoutError)
        {
            CompleteCaptureSuccessfully(completionSourceToFinalize);
        }
        else
        {
            completionSourceToFinalize.TrySetException(new InvalidOperationException(
                $"Capture stopped unexpectedly with status {status}."));
        }

        return notification;
    }

    /// <summary>
    /// Logs every stop, at warning level when unexpected. It returns a notification only for live
    /// devices with at least one handler, so file readers never raise CaptureDeviceStopped.
    /// </summary>
    private CaptureDeviceStoppedNotification? CreateCaptureDeviceStoppedNotification(
        ICaptureDevice device,
        CaptureStoppedEventStatus status,
        bool unexpected,
        int remainingActiveDevices,
        Delegate[] handlers)
    {
        var deviceName = device.Name;
        if (unexpected)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger,
                "Capture device {device} stopped unexpectedly with status {capture_status}; {remaining_active_devices} devices remain active",
                deviceName, status.ToString(), remainingActiveDevices);
        }
        else
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger,
                "Capture device {device} stopped with status {capture_status}; {remaining_active_devices} devices remain active",
                deviceName, status, remainingActiveDevices);
        }

        if (device is not ILiveDevice || handlers.Length == 0)
        {
            return null;
        }

        return new CaptureDeviceStoppedNotification(
            new CaptureDeviceStoppedEventArgs(deviceName, status, unexpected, remainingActiveDevices),
            handlers);
    }

    private void PublishCaptureDeviceStoppedNotifications(
        IEnumerable<CaptureDeviceStoppedNotification> notifications)
    {
        foreach (var notification in notifications)
        {
            PublishCaptureDeviceStoppedNotification(notification);
        }
    }

    private void PublishCaptureDeviceStoppedNotification(
        CaptureDeviceStoppedNotification? notification)
    {
        if (notification is null)
        {
            return;
        }

        // Scopes nest: the outer scope is saved and restored, so Dispose inside a nested publish
        // still sees an active scope.
        var parentScope = _stopNotificationContext.Value;
        var scope = new StopNotificationScope();
        _stopNotificationContext.Value = scope;
        try
        {
            // Handlers run in subscription order; one handler's exception is logged and the rest
            // still run.
            foreach (EventHandler<CaptureDeviceStoppedEventArgs> handler in notification.Handlers)
            {
                try
                {
                    handler(this, notification.EventArgs);
                }
                catch (Exception ex)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex,
                        "Capture-device stopped event handler failed for {device}",
                        notification.EventArgs.DeviceName);
                }
            }
        }
        finally
        {
            // Turning the scope off before restoring the parent means flows that captured it no
            // longer count as inside a publish.
            scope.Active = false;
            _stopNotificationContext.Value = parentScope;
        }
    }

    /// <summary>
    /// The outermost call owns the list and clears it in finally even if the action throws. A
    /// nested call runs its action into the outer list and returns an empty one, so each
    /// notification is published once by the outermost caller.
    /// </summary>
    private List<CaptureDeviceStoppedNotification> RunWithDeferredCaptureStoppedNotifications(
        Action action)
    {
        if (_deferredCaptureStoppedNotifications is not null)
        {
            action();
            return [];
        }

        var notifications = new List<CaptureDeviceStoppedNotification>();
        _deferredCaptureStoppedNotifications = notifications;
        try
        {
            action();
        }
        finally
        {
            _deferredCaptureStoppedNotifications = null;
        }

        return notifications;
    }

    /// <summary>
    /// Same as the void overload but also returns the action's result; nested calls report no
    /// notifications of their own.
    /// </summary>
    private (
        T Result,
        List<CaptureDeviceStoppedNotification> Notifications) RunWithDeferredCaptureStoppedNotifications<T>(
        Func<T> action)
    {
        if (_deferredCaptureStoppedNotifications is not null)
        {
            return (action(), []);
        }

        var notifications = new List<CaptureDeviceStoppedNotification>();
        _deferredCaptureStoppedNotifications = notifications;
        try
        {
            return (action(), notifications);
        }
        finally
        {
            _deferredCaptureStoppedNotifications = null;
        }
    }

    /// <summary>
    /// How long Dispose waits for cleanup before throwing TimeoutException; cleanup itself keeps
    /// running past that point.
    /// </summary>
    internal TimeSpan DisposeWaitTimeout { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Starts cleanup once and waits up to DisposeWaitTimeout for it. Calls from inside packet or
    /// stop handlers start it but do not wait, and calls from a stale packet session or from the
    /// cleanup flow itself return at once.
    /// </summary>
    public void Dispose()
    {
        // Cleanup runs on a dedicated long-running thread so blocking waits inside it do not tie
        // up a pool thread.
        Task StartCleanup() =>
            Task.Factory.StartNew(
                    DisposeAndDrainAsync,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default)
                .Unwrap();

        // A handler of a retired or superseded session must not dispose the current run, so it
        // returns without requesting disposal.
        var packetSession = _packetCallback.Value;
        if (packetSession is not null &&
            (packetSession.Retired || !ReferenceEquals(
                packetSession.Owner,
                Volatile.Read(in _captureCompletionSource))))
        {
            return;
        }

        // Dispose reached from within DisposeAndDrainAsync would otherwise wait on its own task.
        if (_disposalContext.Value)
        {
            return;
        }

        Task cleanup;
        lock (_disposalSync)
        {
            // Only the first caller starts cleanup. Async-flow suppression keeps caller
            // contexts and cancellation from leaking into it. If the wait below times out,
            // _disposalTask remains the owner until it drains.
            if (_disposalTask is null)
            {
                _disposeRequested = true;
                _captureStopRequested = true;
                // With flow already suppressed, SuppressFlow cannot be called again, so cleanup is
                // started directly.
                Volatile.Write(ref _disposalTask,
                    ExecutionContext.IsFlowSuppressed()
                        ? StartCleanup()
                        : Run());
                Task Run()
                {
                    using var suppressed = ExecutionContext.SuppressFlow();
                    return StartCleanup();
                }
            }
            cleanup = _disposalTask;
        }

        // Inside a packet handler or an active stop-notification publish the caller holds locks or
        // leases that cleanup needs, so waiting here would never finish; cleanup proceeds on its
        // own thread.
        var notificationScope = _stopNotificationContext.Value;
        if (packetSession is not null ||
            (notificationScope is not null && notificationScope.Active))
        {
            return;
        }

        try
        {
            // A cleanup that throws propagates its exception to the caller of Dispose.
            cleanup.WaitAsync(DisposeWaitTimeout)
                .GetAwaiter()
                .GetResult();
        }
        catch (TimeoutException) when (!cleanup.IsCompleted)
        {
            // The warning is logged once per instance; each timed-out caller still gets its own
            // exception.
            if (Interlocked.Exchange(ref _disposeTimeoutReported, 1) == 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                    _logger,
                    "capture.shutdown_timeout; native ownership is retained until CleanupCompletion finishes");
            }
            throw new TimeoutException(
                "Packet capture disposal timed out; retain the generation and await CleanupCompletion before unloading.");
        }
    }
    private int _disposeTimeoutReported;

    /// <summary>
    /// Body of the disposal task. It clears the async-local state inherited by this flow, tears
    /// down capture, then waits for the last generation's cleanup, or for queued stops and all
    /// operation leases when no generation was ever started.
    /// </summary>
    private async Task DisposeAndDrainAsync()
    {
        _disposalContext.Value = true;
        // Without this, a disposal flow that inherited a packet session could be treated as a
        // packet handler by the stop paths.
        _packetCallback.Value = null;
        DisposeCore();
        Task completion;
        lock (_sync)
        {
            completion = _lastGenerationCleanup?.Completion ??
                Task.WhenAll(_cleanupCompletion, OperationsDrained);
        }
        await completion.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs BeginDisposeCore under the lifecycle lock with stop notifications deferred, publishes
    /// them after the lock, then waits for a running replay outside the lock, since the replay's
    /// cleanup takes that lock.
    /// </summary>
    private void DisposeCore()
    {
        using var operation = TrackOperation();
        Task? realtimePlaybackTask = null;
        var disposeStarted = false;
        BeforeCaptureTeardownLifecycleLock?.Invoke();
        IReadOnlyCollection<CaptureDeviceStoppedNotification> notifications;
        lock (_captureLifecycleSync)
        {
            notifications = RunWithDeferredCaptureStoppedNotifications(() =>
            {
                disposeStarted = BeginDisposeCore(out realtimePlaybackTask);
            });
        }
        PublishCaptureDeviceStoppedNotifications(notifications);

        if (!disposeStarted)
        {
            return;
        }

        WaitForRealtimePlayback(realtimePlaybackTask);

        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "PacketCaptureSource disposed");
    }

    /// <summary>
    /// Runs once; later calls return false. It stops the timer, cancels replay, stops capture,
    /// drops all event subscribers and flushes telemetry. A still-running replay is only signalled
    /// here and is returned to the caller to wait on.
    /// </summary>
    private bool BeginDisposeCore(
        out Task? realtimePlaybackTask)
    {
        realtimePlaybackTask = null;
        if (_disposed)
        {
            return false;
        }
        _disposed = true;

        DisposeStatisticsTimer();

        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Disposing PacketCaptureSource");

        // Signal cancellation
        if (_playbackCancellation is not null)
        {
            try
            {
                _playbackCancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Playback cancellation token already disposed");
            }
            // Disposing the linked source here means later Cancel calls on it throw
            // ObjectDisposedException, which the other stop paths catch.
            _playbackCancellation.Dispose();
        }

        // Playback owns its device until it stops. Queue the stop event and let playback
        // completion perform the cleanup after its monitor has been released.
        realtimePlaybackTask = _realtimePlaybackTask;
        if (realtimePlaybackTask is not null && !realtimePlaybackTask.IsCompleted)
        {
            _captureStopRequested = true;
            var manualReader = _device;
            if (manualReader is not null)
            {
                SafeInvoke(manualReader.StopCapture, "signaling manual reader disposal");
            }
        }
        else
        {
            // No replay running: devices are stopped and the generation released synchronously
            // inside the held lifecycle lock.
            StopCaptureCore();
        }

        // Clearing subscribers means no handler is called after disposal, even if a stop or packet
        // arrives late.
        OnPacket = null;
        CaptureDeviceStopped = null;

        _telemetrySampler?.Flush();

        return true;
    }

    /// <summary>
    /// Replay cancellation normally ends the task as completed, and other failures are only logged,
    /// so disposal is never aborted by the worker's outcome.
    /// </summary>
    private void WaitForRealtimePlayback(Task? realtimePlaybackTask)
    {
        if (realtimePlaybackTask is null)
        {
            return;
        }

        try
        {
            // Let the task finish - it may be in the middle of processing
            // If cancelled, it will throw OperationCanceledException which we catch
            realtimePlaybackTask.GetAwaiter().GetResult();
        }
        catch (AggregateException ae) when (ae.InnerException is OperationCanceledException)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "Playback task was cancelled");
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Error waiting for playback task during dispose");
        }
    }
    #endregion

    /// <summary>
    /// At most one timer exists. It runs only when a multi-device list exists or the single device
    /// is live, so file replay gets none. The zero due time samples at once and then every
    /// StatisticsInterval, 120 s.
    /// </summary>
    private void EnsureStatisticsTimer()
    {
        lock (_sync)
        {
            if (_statisticsTimer != null || (_captureDevices.Count == 0 && _device is not ILiveDevice))
            {
                return;
            }

            var timer = new Timer(
                SampleCaptureStatistics,
                null,
                TimeSpan.Zero,
                StatisticsInterval);
            Interlocked.Exchange(ref _statisticsTimer, timer);
        }
    }

    /// <summary>
    /// The timer is swapped out first so only one caller disposes it. Dispose with a handle returns
    /// false when the timer was already disposed; otherwise the wait lasts up to 5 s for running
    /// callbacks, and after that the handle is disposed later from the thread pool instead of
    /// blocking longer.
    /// </summary>
    private void DisposeStatisticsTimer()
    {
        var timer = Interlocked.Exchange(ref _statisticsTimer, null);
        if (timer is null)
        {
            return;
        }

        var disposed = new ManualResetEvent(initialState: false);
        if (!timer.Dispose(disposed))
        {
            disposed.Dispose();
            return;
        }

        // Completion also confirms this callback has drained before queued cleanup runs.
        if (disposed.WaitOne(TimeSpan.FromSeconds(5)))
        {
            disposed.Dispose();
            return;
        }

        ThreadPool.RegisterWaitForSingleObject(
            disposed,
            static (state, _) => ((ManualResetEvent)state!).Dispose(),
            disposed,
            Timeout.Infinite,
            executeOnlyOnce: true);
    }

    /// <summary>
    /// Timer callback. Skips when disposed or when a previous sample is still running, and samples
    /// each live device in the current generation under _sync so the lists cannot change mid-loop.
    /// </summary>
    private void SampleCaptureStatistics(object? state)
    {
        if (_disposed || Interlocked.Exchange(ref _statisticsSampling, 1) == 1)
        {
            return;
        }

        try
        {
            lock (_sync)
            {
                if (_captureDevices.Count > 0)
                {
                    foreach (var device in _captureDevices)
                    {
                        if (device is ILiveDevice liveDevice)
                        {
                            SampleDevice(liveDevice);
                        }
                    }
                }
                else if (_device is ILiveDevice liveDevice)
                {
                    SampleDevice(liveDevice);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _statisticsSampling, 0);
        }
    }

    /// <summary>
    /// Reads cumulative counters, passes them to diagnostics, and compares drops with the previous
    /// sample for the same name. For example dropped 10 then 15 gives a delta of 5 and a warning; a
    /// first sample with dropped 4 records 4 drops and logs at information level.
    /// </summary>
    private void SampleDevice(ILiveDevice liveDevice)
    {
        var deviceName = liveDevice.Name;
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger,
                "Skipping capture statistics for a device with no name");
            return;
        }

        try
        {
            // Reading statistics can throw on some devices; the catch below turns that into a
            // debug log so the timer keeps running.
            var statistics = liveDevice.Statistics;
            if (statistics is null)
            {
                return;
            }

            var received = statistics.ReceivedPackets;
            var dropped = statistics.DroppedPackets;
            var interfaceDropped = statistics.InterfaceDroppedPackets;
            _telemetryHelper?.RecordCaptureStatistics(deviceName, received, dropped, interfaceDropped);
            var hadPrevious = _lastDropCounts.TryGetValue(deviceName, out var previous);
            _lastDropCounts[deviceName] = (dropped, interfaceDropped);
            // Deltas are 0 on the first sample, so that sample alone never warns.
            var droppedDelta = hadPrevious ? dropped - previous.Dropped : 0;
            var interfaceDelta = hadPrevious ? interfaceDropped - previous.InterfaceDropped : 0;
            _telemetryHelper?.RecordCaptureDrops(
                deviceName,
                hadPrevious ? droppedDelta : dropped,
                hadPrevious ? interfaceDelta : interfaceDropped);

            // A nonzero drop counter is forensic signal: the capture source itself lost
            // packets, and no downstream counter will account for them. Warn when new drops
            // appear since the last sample; otherwise keep the sample at debug level.
            if (droppedDelta > 0 || interfaceDelta > 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger,
                    "Capture losing packets on {Device}: +{DroppedDelta} dropped, " +
                    "+{InterfaceDelta} interfaceDropped since last sample " +
                    "(cumulative dropped={Dropped} interfaceDropped={InterfaceDropped} received={Received})",
                    deviceName, droppedDelta, interfaceDelta, dropped,
                    interfaceDropped, received);
            }
            else if (!hadPrevious && (dropped > 0 || interfaceDropped > 0))
            {
                // Counters are cumulative and can already be nonzero at the first sample.
                // Report that baseline as informational, not a warning, so only new drops warn.
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
                    "Capture statistics for {Device} at first sample: received={Received} dropped={Dropped} " +
                    "interfaceDropped={InterfaceDropped} (cumulative since this capture started; warns on further increases)",
                    deviceName, received, dropped, interfaceDropped);
            }
            else
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger,
                    "Capture statistics for {Device}: received={Received} dropped={Dropped} " +
                    "interfaceDropped={InterfaceDropped} (no new drops)",
                    deviceName, received, dropped, interfaceDropped);
            }
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(
                _logger, ex, "Failed to read capture statistics for {Device}", deviceName);
        }
    }

    // Kernel capture ring size in bytes; read from PacketCaptureSourceOptions via the constructor.

    private void TryApplyDeviceFilter(ICaptureDevice device)
    {
        if (string.IsNullOrWhiteSpace(_options.Filter))
        {
            return;
        }

        try
        {
            device.Filter = _options.Filter;
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
                "Applied capture filter: {Filter}", _options.Filter);
        }
        catch (Exception ex) when (!_options.RequireFilter)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex,
                "Unable to apply capture filter '{Filter}'. Continuing without device filter.",
                _options.Filter);
        }
    }

    /// <summary>
    /// Cleans up the capture generation owned by <paramref name="completionSource"/>, including the given device.
    /// </summary>
    private void CleanupAfterCompletion(
        TaskCompletionSource<bool> completionSource,
        ICaptureDevice? deviceToCleanup)
    {
        IReadOnlyCollection<ICaptureDevice> devices = deviceToCleanup is null
            ? Array.Empty<ICaptureDevice>()
            : new ReadOnlyCollection<ICaptureDevice>([deviceToCleanup]);
        CleanupCompletedGeneration(completionSource, devices);
    }

    /// <summary>
    /// Releases every device still in the multi-device list together with the generation, provided
    /// the generation is still current. Taking the lifecycle lock first keeps it in order ahead of
    /// the inner _sync.
    /// </summary>
    private void CleanupAfterMultiDeviceCompletion(
        TaskCompletionSource<bool>? completionSource)
    {
        lock (_captureLifecycleSync)
        {
        if (completionSource is null)
        {
            return;
        }

        List<ICaptureDevice> devices;
        lock (_sync)
        {
            if (!ReferenceEquals(_captureCompletionSource, completionSource))
            {
                return;
            }

            // The lists are copied and cleared under _sync so stop handlers running later find
            // nothing to release twice.
            devices = new List<ICaptureDevice>(_captureDevices);
            _captureDevices.Clear();
            _startedCaptureDevices.Clear();
        }

        CleanupCompletedGeneration(completionSource, devices);
        }
    }

    /// <summary>
    /// Locking wrapper used from paths that may not already hold the lifecycle lock; reentry from a
    /// thread that holds it is allowed.
    /// </summary>
    private void CleanupCompletedGeneration(
        TaskCompletionSource<bool>? completionSource,
        IReadOnlyCollection<ICaptureDevice> generationDevices)
    {
        lock (_captureLifecycleSync)
        {
            CleanupCompletedGenerationCore(completionSource, generationDevices);
        }
    }

    /// <summary>
    /// Does nothing unless completionSource is still current. Otherwise it stops the statistics
    /// timer, releases the given devices, clears the generation and unregisters its token. The
    /// generation is checked before releasing devices and cleared only after they are released.
    /// </summary>
    private void CleanupCompletedGenerationCore(
        TaskCompletionSource<bool>? completionSource,
        IReadOnlyCollection<ICaptureDevice> generationDevices)
    {
        if (completionSource is null)
        {
            return;
        }

        lock (_sync)
        {
            if (!ReferenceEquals(_captureCompletionSource, completionSource))
            {
                return;
            }
        }

        DisposeStatisticsTimer();

        foreach (var device in generationDevices)
        {
            CleanupDevice(device);
        }

        CancellationTokenRegistration cancellationRegistration = default;
        lock (_sync)
        {
            if (ReferenceEquals(_captureCompletionSource, completionSource))
            {
                _captureCompletionSource = null;
                cancellationRegistration = _cancellationRegistration;
                _cancellationRegistration = default;
            }
        }
        // Called outside _sync; a default registration, left when the generation had already been
        // cleared, does nothing here.
        cancellationRegistration.Unregister();
    }

    private void CleanupStoppedGeneration(
        TaskCompletionSource<bool>? completionSource,
        IReadOnlyCollection<ICaptureDevice> generationDevices)
    {
        lock (_captureLifecycleSync)
        {
            CleanupStoppedGenerationCore(completionSource, generationDevices);
        }
    }

    /// <summary>
    /// Passes on only the devices the generation still owns; devices already removed by stop
    /// handling are skipped so they are not released twice.
    /// </summary>
    private void CleanupStoppedGenerationCore(
        TaskCompletionSource<bool>? completionSource,
        IReadOnlyCollection<ICaptureDevice> generationDevices)
    {
        if (completionSource is null)
        {
            return;
        }

        var remainingOwnedDevices = new List<ICaptureDevice>();
        lock (_sync)
        {
            if (!ReferenceEquals(_captureCompletionSource, completionSource))
            {
                return;
            }

            foreach (var device in generationDevices)
            {
                _startedCaptureDevices.Remove(device);
                if (_captureDevices.Remove(device))
                {
                    remainingOwnedDevices.Add(device);
                }
                else if (ReferenceEquals(_device, device))
                {
                    _device = null;
                    remainingOwnedDevices.Add(device);
                }
            }
        }

        CleanupCompletedGenerationCore(completionSource, remainingOwnedDevices);
    }

    /// <summary>
    /// Hooks the caller's token to the generation. It returns true when the token was already
    /// canceled, after stopping the generation, or when the generation ended before the
    /// registration could be published; callers then return the task without starting capture.
    /// </summary>
    private bool RegisterCancellation(
        CancellationToken token,
        string sourceLabel,
        TaskCompletionSource<bool> completionSource,
        ICaptureDevice? deviceToStop)
    {
        // Tokens that cannot be canceled need no registration, and capture then ends only by stop,
        // device stop or dispose.
        if (!token.CanBeCanceled)
        {
            return false;
        }

        // The callback may be invoked both by the token and directly below; the guard makes the
        // second call a no-op.
        var cancelGuard = 0;
        Action onCancellation = () =>
        {
            using var operation = TrackOperation();
            if (Interlocked.Exchange(ref cancelGuard, 1) == 1)
            {
                return;
            }

            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger,
                "Cancellation requested for capture from {source}", sourceLabel);

            // Cancellation raised from inside a packet handler queues the stop instead of taking
            // the lifecycle lock from the handler thread.
            var packetSession = _packetCallback.Value;
            if (packetSession is not null)
            {
                lock (_sync)
                {
                    if (packetSession.Retired ||
                        !ReferenceEquals(packetSession.Owner, completionSource) ||
                        !ReferenceEquals(_captureCompletionSource, completionSource))
                    {
                        return;
                    }

                    // Recording the cancellation makes a later clean device stop complete the task
                    // as canceled instead of successful.
                    MarkCaptureCancellation(completionSource, token);
                    _captureStopRequested = true;
                    _cleanupCompletion = QueueGenerationStop(completionSource);
                    return;
                }
            }

            BeforeCaptureTeardownLifecycleLock?.Invoke();
            lock (_captureLifecycleSync)
            {
                lock (_sync)
                {
                    if (!ReferenceEquals(_captureCompletionSource, completionSource))
                    {
                        return;
                    }

                    MarkCaptureCancellation(completionSource, token);
                    _captureStopRequested = true;
                    // Even outside handlers the stop is queued to a background task, so the thread
                    // cancelling the token does not block on device teardown.
                    _cleanupCompletion = QueueGenerationStop(completionSource);
                }
            }
        };
        // Register may run the callback immediately on this thread when the token is already
        // canceled.
        CancellationTokenRegistration registration = token.Register(onCancellation);

        if (token.IsCancellationRequested)
        {
            onCancellation();
            // Stops synchronously here as well, so an already canceled start leaves no generation
            // behind when this method returns true.
            StopCapture();
            registration.Unregister();
            return true;
        }

        bool publishedRegistration = false;
        lock (_sync)
        {
            if (ReferenceEquals(_captureCompletionSource, completionSource))
            {
                // Any earlier registration still stored is disposed before the new one replaces
                // it.
                _cancellationRegistration.Dispose();
                _cancellationRegistration = registration;
                publishedRegistration = true;
            }
        }

        // The generation ended between the checks, so the registration is dropped and the caller
        // returns without starting.
        if (!publishedRegistration)
        {
            registration.Unregister();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Caller must hold _sync. Publishes the generation for a single live device and wires its
    /// packet session and stop handler before StartCapture is called.
    /// </summary>
    private void InitializeCaptureState(
        ICaptureDevice device,
        CancellationToken token,
        out TaskCompletionSource<bool> completionSource,
        out ICaptureDevice deviceToStart)
    {
        completionSource = CreateCaptureCompletionSource(token);
        _captureCompletionSource = completionSource;
        _captureStopRequested = false;

        _device = device;
        WireDeviceEvents(_device);
        deviceToStart = device;
    }

    /// <summary>
    /// Live devices are opened with the configured buffer first; if that throws, the device is
    /// closed and opened again with the driver's default buffer. Non-live devices are opened
    /// plainly with no filter. Errors from the fallback open propagate to the caller.
    /// </summary>
    private void OpenAndConfigureDevice(ICaptureDevice device)
    {
        if (device is ILiveDevice liveDevice)
        {
            var opened = false;
            // Larger kernel buffer absorbs RTP bursts; Zero falls back to libpcap/Npcap default.
            if (_kernelBufferSizeBytes > 0)
            {
                try
                {
                    OpenLiveDevice(liveDevice, _kernelBufferSizeBytes);
                    opened = true;
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                        _logger,
                        "Opened live capture device {Device} (capture buffer: {BufferBytes} bytes)",
                        liveDevice.Name,
                        _kernelBufferSizeBytes);
                }
                catch (Exception ex)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex,
                        "Failed to open live capture device {Device} with capture buffer {BufferBytes} bytes; falling back to the default buffer",
                        liveDevice.Name, _kernelBufferSizeBytes);
                    SafeInvoke(liveDevice.Close, "closing device after failed buffered open");
                }
            }

            if (!opened)
            {
                OpenLiveDevice(liveDevice);
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                    _logger,
                    "Opened live capture device {Device} (capture buffer: libpcap/Npcap default)",
                    liveDevice.Name);
            }

            TryApplyDeviceFilter(liveDevice);
            return;
        }

        // Non-live devices, such as a file reader returned by a locator hook, open in
        // non-promiscuous mode with a 1000 ms read timeout.
        device.Open(DeviceModes.None, 1000);
    }

    /// <summary>
    /// Opens a live device for packet delivery, passing the kernel buffer size when one is supplied.
    ///
    /// When synchronized clocks are requested, the system-clock-synced timestamp types the device
    /// supports are tried in order of preference (host high precision, host low precision, adapter).
    /// If none can be used, the device is opened with the driver's default clock.
    /// </summary>
    private void OpenLiveDevice(ILiveDevice liveDevice, int? kernelBufferSizeBytes = null)
    {
        IReadOnlyList<TimestampType> candidates;
        string advertisedClocks;
        if (_options.RequestSynchronizedClock)
        {
            candidates = ResolveTimestampCandidates(liveDevice, out advertisedClocks);
        }
        else
        {
            candidates = Array.Empty<TimestampType>();
            advertisedClocks = DescribeClocks(
                (liveDevice as LibPcapLiveDevice)?.Interface?.TimestampsSupported);
        }

        // Candidates are tried in preference order; the first open that succeeds ends the method.
        foreach (var candidate in candidates)
        {
            try
            {
                liveDevice.Open(BuildDeviceConfiguration(kernelBufferSizeBytes, candidate));
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                    _logger,
                    "Requested {TimestampType} packet timestamps on {Device}. Clocks advertised: {AdvertisedClocks}",
                    ClockNameOf(candidate), liveDevice.Name, advertisedClocks);
                return;
            }
            catch (PcapException ex) when (IsTimestampTypeUnusable(ex.Error))
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                    _logger,
                    "Device {Device} would not use {TimestampType} packet timestamps ({PcapCode}) despite advertising it; trying the next synced source",
                    liveDevice.Name, ClockNameOf(candidate), (int)ex.Error);
                SafeInvoke(liveDevice.Close, "closing device after unusable timestamp type");
            }
        }

        // Reached when no candidate was usable or none were requested; errors here propagate.
        liveDevice.Open(BuildDeviceConfiguration(kernelBufferSizeBytes, timestampType: null));
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
            _logger,
            "Device {Device} has no usable system-clock-synced packet timestamp source; using the driver default. Clocks advertised: {AdvertisedClocks}. Whether that clock tracks system time is unknown, so packet timestamps may drift and skew call start and CDR times with agent uptime",
            liveDevice.Name, advertisedClocks);
    }

    /// <summary>
    /// True for the "cannot set" error and the "type not supported" warning codes.
    /// </summary>
    internal static bool IsTimestampTypeUnusable(PcapError error) =>
        (int)error == PcapErrorCantSetTimestampType ||
        (int)error == PcapWarningTimestampTypeNotSupported;

    /// <summary>
    /// Orders a device's synced timestamp candidates by what it advertises. When the device
    /// reports no clock list, every synced candidate is requested unverified.
    /// </summary>
    private IReadOnlyList<TimestampType> ResolveTimestampCandidates(
        ILiveDevice liveDevice,
        out string advertisedClocks)
    {
        var advertised = (liveDevice as LibPcapLiveDevice)?.Interface?.TimestampsSupported;
        advertisedClocks = DescribeClocks(advertised);
        if (advertised is null || advertised.Count == 0)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                _logger,
                "Device {Device} reported no timestamp clock list, so synced timestamp sources are being requested unverified, preferring {TimestampType}. If the driver silently ignores the request, packet timestamps may drift from system time and skew call start and CDR times with agent uptime",
                liveDevice.Name, SyncedTimestampTypes[0].ClockName);
            return SyncedTimestampTypes.Select(entry => entry.Type).ToList();
        }

        // Logs when the preferred high-precision host clock is missing and a lesser one is chosen.
        var candidates = SelectTimestampTypes(advertised.Select(clock => clock.Name).ToList());
        if (candidates.Count > 0 && candidates[0] != SyncedTimestampTypes[0].Type)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                _logger,
                "Device {Device} does not offer {Preferred} packet timestamps; using {Selected}",
                liveDevice.Name, SyncedTimestampTypes[0].ClockName, ClockNameOf(candidates[0]));
        }

        return candidates;
    }

    /// <summary>
    /// Keeps the preference order of SyncedTimestampTypes, not the device's order; names are
    /// matched exactly. For example an advertised list "adapter", "host_lowprec" gives
    /// HostLowPrecision then Adapter.
    /// </summary>
    internal static IReadOnlyList<TimestampType> SelectTimestampTypes(IReadOnlyCollection<string>? advertisedClockNames)
    {
        if (advertisedClockNames is null || advertisedClockNames.Count == 0)
        {
            return SyncedTimestampTypes.Select(entry => entry.Type).ToList();
        }

        return SyncedTimestampTypes
            .Where(entry => advertisedClockNames.Contains(entry.ClockName, StringComparer.Ordinal))
            .Select(entry => entry.Type)
            .ToList();
    }

    /// <summary>
    /// Synced timestamp types in order of preference, each paired with the clock name libpcap
    /// reports for it.
    /// </summary>
    private static readonly (TimestampType Type, string ClockName)[] SyncedTimestampTypes =
    {
        (TimestampType.HostHighPrecision, "host_hiprec"),
        (TimestampType.HostLowPrecision, "host_lowprec"),
        (TimestampType.Adapter, "adapter"),
    };

    /// <summary>
    /// Known types map to their clock names; any other type falls back to its enum name.
    /// </summary>
    private static string ClockNameOf(TimestampType timestampType)
    {
        foreach (var entry in SyncedTimestampTypes)
        {
            if (entry.Type == timestampType)
            {
                return entry.ClockName;
            }
        }
        return timestampType.ToString();
    }

    /// <summary>
    /// For example two clocks give "host_hiprec (sync=True), adapter (sync=False)"; a missing or
    /// empty list gives "none reported".
    /// </summary>
    private static string DescribeClocks(IReadOnlyList<PcapClock>? advertised)
    {
        if (advertised is null || advertised.Count == 0)
        {
            return "none reported";
        }
        return string.Join(", ", advertised.Select(clock => $"{clock.Name} (sync={clock.Synchronized})"));
    }

    private static readonly TimeSpan StatisticsInterval = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Promiscuous mode and read timeout come from the options. A null timestamp type leaves the
    /// driver's default clock in place.
    /// </summary>
    private DeviceConfiguration BuildDeviceConfiguration(
        int? kernelBufferSizeBytes,
        TimestampType? timestampType)
    {
        var configuration = new DeviceConfiguration
        {
            Mode = _options.PromiscuousMode ? DeviceModes.Promiscuous : DeviceModes.None,
            ReadTimeout = _options.ReadTimeoutMilliseconds,
            TimestampType = timestampType
        };

        // Request a kernel buffer size only when a positive size was supplied
        if (kernelBufferSizeBytes is > 0)
        {
            configuration.BufferSize = kernelBufferSizeBytes;
        }

        return configuration;
    }

    /// <summary>
    /// Never throws: locate and open failures become an error text and a null device, and a device
    /// that failed to open is passed to CleanupDevice before returning.
    /// </summary>
    private ICaptureDevice? TryOpenDevice(string deviceName, out string? error)
    {
        error = null;
        try
        {
            var device = LocateCaptureDevice(deviceName, null);
            if (device is null)
            {
                error = $"No capture device matched name '{deviceName}'";
                return null;
            }

            try
            {
                OpenAndConfigureDevice(device);
                return device;
            }
            catch (Exception ex)
            {
                error = $"Failed to open device: {ex.Message}";
                CleanupDevice(device);
                return null;
            }
        }
        catch (Exception ex)
        {
            error = $"Failed to locate device: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// The opener hook, when set, decides both the device and the error text; otherwise the device
    /// is located by name only and opened with TryOpenDevice.
    /// </summary>
    private ICaptureDevice? OpenCaptureDevice(string deviceName, out string? error)
    {
        if (CaptureDeviceOpener is { } opener)
        {
            var result = opener(deviceName);
            error = result.Error;
            return result.CaptureDevice;
        }

        return TryOpenDevice(deviceName, out error);
    }

    /// <summary>
    /// Wires packet delivery through a packet session and the stop handler; the session is reused
    /// if one was registered earlier for the same device.
    /// </summary>
    private void WireDeviceEvents(ICaptureDevice device)
    {
        WirePacketSession(device);
        device.OnCaptureStopped += OnCaptureStopped;
    }

    /// <summary>
    /// Prefers the device's name, then its description, then the requested name, then the MAC, then
    /// "unknown device".
    /// </summary>
    private static string BuildDeviceLabel(ICaptureDevice? captureDevice, string? deviceName, string? macAddress)
    {
        if (captureDevice is not null)
        {
            if (!string.IsNullOrWhiteSpace(captureDevice.Name))
            {
                return captureDevice.Name;
            }

            if (!string.IsNullOrWhiteSpace(captureDevice.Description))
            {
                return captureDevice.Description;
            }
        }

        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            return deviceName;
        }

        if (!string.IsNullOrWhiteSpace(macAddress))
        {
            return macAddress;
        }

        return "unknown device";
    }

    internal Action? BeforeDeferredStop { get; set; }

    internal Action? BeforePlaybackWorker { get; set; }

    internal Action? BeforeCaptureWorkerPublished { get; set; }

    /// <summary>
    /// Queues device stop from the detached event thread. The owner/worker counters
    /// keep Dispose and direct inlined pcap callbacks from overlapping that stop.
    /// Disposal/direct callers wait on CleanupCompletion; successful event-thread entry
    /// queues StopCapture and returns without blocking on the event generator.
    /// </summary>
    private Task QueueGenerationStop(TaskCompletionSource<bool>? owner)
    {
        var task = Task.Factory.StartNew(() =>
        {
            using var operation = TrackOperation();
            // The task inherits the caller's async-local packet session; clearing it makes the
            // stop paths run here as an ordinary, blocking caller.
            _packetCallback.Value = null;
            BeforeDeferredStop?.Invoke();
            IReadOnlyCollection<CaptureDeviceStoppedNotification> notifications;
            Task? playback;
            CancellationTokenSource? cancellation;
            lock (_captureLifecycleSync)
            {
                lock (_sync)
                {
                    if (!ReferenceEquals(owner, _captureCompletionSource))
                    {
                        return;
                    }

                    // The worker recorded for this generation is the one to wait for, not whatever
                    // _realtimePlaybackTask holds later.
                    playback = owner is null ? null : GetGenerationCleanup(owner).Worker;
                    cancellation = _playbackCancellation;
                }

                notifications = RunWithDeferredCaptureStoppedNotifications(() =>
                {
                    if (playback is not null && !playback.IsCompleted)
                    {
                        try
                        {
                            cancellation?.Cancel();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Already disposed.
                        }

                        var manualReader = _device;
                        if (manualReader is not null)
                        {
                            SafeInvoke(manualReader.StopCapture, "signaling deferred manual reader stop");
                        }
                    }
                });
            }

            PublishCaptureDeviceStoppedNotifications(notifications);

            // Waiting happens outside both locks because the replay's own cleanup needs the
            // lifecycle lock.
            playback?.GetAwaiter().GetResult();

            lock (_captureLifecycleSync)
            {
                lock (_sync)
                {
                    // A replay that finished has usually released the generation already, so the
                    // final stop runs only if it is still current.
                    if (!ReferenceEquals(owner, _captureCompletionSource))
                    {
                        return;
                    }
                }

                notifications = RunWithDeferredCaptureStoppedNotifications(StopCaptureCore);
            }
            PublishCaptureDeviceStoppedNotifications(notifications);
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // Added to the generation's Deferred task so its cleanup completion also waits for this
        // stop.
        return TrackDeferredCleanup(owner, task);
    }

    /// <summary>
    /// Completed when no leases are open; the task is replaced each time the count rises from zero.
    /// </summary>
    private Task OperationsDrained
    {
        get
        {
            lock (_operationsSync) return _operationsDrained?.Task ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// The first open lease creates a new drained task and the last disposed lease completes it.
    /// For example with two overlapping operations the task completes when the second ends, and a
    /// third operation later starts a fresh task.
    /// </summary>
    private IDisposable TrackOperation()
    {
        lock (_operationsSync)
        {
            if (_operations++ == 0)
            {
                _operationsDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        return new OperationLease(this);
    }

    /// <summary>
    /// Creates the generation's completion source and its cleanup record. Continuations run
    /// asynchronously so completing it under a lock does not run caller code there. The cleanup
    /// record becomes the last generation, which disposal and CleanupCompletion await.
    /// </summary>
    private TaskCompletionSource<bool> CreateCaptureCompletionSource(CancellationToken callerToken)
    {
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            var generation = new GenerationCleanup(source)
            {
                CancellationToken = callerToken
            };
            _generationCleanup.Add(source, generation);
            generation.Completion = AwaitGenerationCleanupAsync(generation);
            _lastGenerationCleanup = generation;
        }
        return source;
    }

    /// <summary>
    /// Waits for the generation task to finish in any state, then for leases, then for the worker
    /// and deferred stops, then for leases again. The owner's exception is ignored because callers
    /// observe it through the generation task.
    /// </summary>
    private async Task AwaitGenerationCleanupAsync(GenerationCleanup generation)
    {
        try
        {
            await generation.Owner.Task.ConfigureAwait(false);
        }
        catch
        {
            // The owner, not cleanup, carries consumer cancellation/failure.
        }

        // Worker and Deferred are read only after the generation ends, so tasks attached to it up
        // to then are included.
        await OperationsDrained.ConfigureAwait(false);

        Task worker, deferred;
        lock (_sync)
        {
            worker = generation.Worker;
            deferred = generation.Deferred;
        }

        await Task.WhenAll(worker, deferred).ConfigureAwait(false);

        // Operations started while the workers were finishing must drain as well before
        // the generation's cleanup is complete.
        await OperationsDrained.ConfigureAwait(false);
    }

    /// <summary>
    /// Records the worker both as the current replay task and on the generation's cleanup record;
    /// the hook runs before the lock is taken.
    /// </summary>
    private void SetCaptureWorker(TaskCompletionSource<bool> owner, Task worker)
    {
        BeforeCaptureWorkerPublished?.Invoke();
        lock (_sync)
        {
            _realtimePlaybackTask = worker;
            GetGenerationCleanup(owner).Worker = worker;
        }
    }

    /// <summary>
    /// Combines the new task with earlier deferred tasks for the same generation; a null owner, or
    /// one without a record, is simply returned untracked.
    /// </summary>
    private Task TrackDeferredCleanup(TaskCompletionSource<bool>? owner, Task task)
    {
        lock (_sync)
        {
            if (owner is not null && _generationCleanup.TryGetValue(owner, out var generation))
            {
                generation.Deferred = Task.WhenAll(generation.Deferred, task);
            }
        }
        return task;
    }

    /// <summary>
    /// Throws when the generation has no cleanup record, which the callers ensure exists for every
    /// completion source they create.
    /// </summary>
    private void MarkCaptureCancellation(
        TaskCompletionSource<bool> owner,
        CancellationToken token)
    {
        lock (_sync)
        {
            var generation = GetGenerationCleanup(owner);
            generation.CancellationToken = token;
            generation.CancellationRequested = true;
        }
    }

    private GenerationCleanup GetGenerationCleanup(TaskCompletionSource<bool> owner)
    {
        if (!_generationCleanup.TryGetValue(owner, out var generation))
        {
            throw new InvalidOperationException("Capture generation cleanup was not initialized.");
        }
        return generation;
    }

    /// <summary>
    /// A clean stop after a recorded cancellation completes as canceled with that token, so callers
    /// see cancellation rather than success.
    /// </summary>
    private void CompleteCaptureSuccessfully(TaskCompletionSource<bool> owner)
    {
        lock (_sync)
        {
            if (_generationCleanup.TryGetValue(owner, out var generation) &&
                generation.CancellationRequested)
            {
                owner.TrySetCanceled(generation.CancellationToken);
            }
            else
            {
                owner.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// Uses the recorded token so the resulting cancellation refers to the caller's token; an
    /// untracked source is canceled with the default token.
    /// </summary>
    private void CompleteCaptureCanceled(TaskCompletionSource<bool> owner)
    {
        lock (_sync)
        {
            var cancellationToken = _generationCleanup.TryGetValue(owner, out var generation)
                ? generation.CancellationToken
                : default;
            owner.TrySetCanceled(cancellationToken);
        }
    }

    /// <summary>
    /// After Dispose this is the disposal task. Before that it is the latest generation's cleanup,
    /// or the queued stops and open leases when no capture has started.
    /// </summary>
    public Task CleanupCompletion
    {
        get
        {
            var disposalTask = Volatile.Read(in _disposalTask);
            if (disposalTask is not null)
            {
                return disposalTask;
            }

            lock (_sync)
            {
                return _lastGenerationCleanup?.Completion ??
                    Task.WhenAll(_cleanupCompletion, OperationsDrained);
            }
        }
    }

    /// <summary>
    /// Cleanup bookkeeping for one generation. Worker and Deferred start completed and are replaced
    /// as work is attached; CancellationToken starts as the caller's token and becomes the
    /// cancelling token once cancellation is recorded.
    /// </summary>
    private sealed class GenerationCleanup
    {
        public readonly TaskCompletionSource<bool> Owner;
        public Task Completion;
        public Task Worker;
        public Task Deferred;
        public bool CancellationRequested;
        public CancellationToken CancellationToken;

        public GenerationCleanup(TaskCompletionSource<bool> owner)
        {
            Owner = owner;
            Completion = Task.CompletedTask;
            Worker = Task.CompletedTask;
            Deferred = Task.CompletedTask;
        }
    }

    /// <summary>
    /// Returned by TrackOperation; disposing it lowers the count and, at zero, completes the
    /// drained task.
    /// </summary>
    private sealed class OperationLease : IDisposable
    {
        private PacketCaptureSource source;

        public OperationLease(PacketCaptureSource source) => this.source = source;

        public void Dispose()
        {
            lock (source._operationsSync)
            {
                if (--source._operations == 0)
                {
                    source._operationsDrained!.TrySetResult();
                }
            }
        }
    }

    /// <summary>
    /// Per-device delivery state for one generation. Sequence numbers packets from 1; Retired stops
    /// delivery; Gate serialises delivery with retirement; ConsumerFailureLogged limits the failure
    /// warning to one per session.
    /// </summary>
    private sealed class PacketSession
    {
        public readonly Guid Id;
        public readonly TaskCompletionSource<bool> Owner;
        public readonly object Gate;
        public readonly bool IsFile;
        public long Sequence;
        public bool Retired;
        public bool ConsumerFailureLogged;
        public PacketArrivalEventHandler? Handler;
        public PacketTimestampPrecision Precision;

        public PacketSession(bool isFile, TaskCompletionSource<bool> owner)
        {
            Id = Guid.NewGuid();
            Owner = owner;
            Gate = new object();
            IsFile = isFile;
        }
    }

    /// <summary>
    /// Returns the existing session for the device or creates one owned by the current generation,
    /// which must therefore already be set. A timestamp resolution that cannot be read gives
    /// Unknown precision instead of failing.
    /// </summary>
    private PacketSession RegisterPacketSession(ICaptureDevice device, bool isFile)
    {
        lock (_sync)
        {
            if (!_packetSessions.TryGetValue(device, out var session))
            {
                session = new PacketSession(isFile, _captureCompletionSource!);
                try
                {
                    session.Precision = device.TimestampResolution == TimestampResolution.Nanosecond
                        ? PacketTimestampPrecision.Nanosecond
                        : PacketTimestampPrecision.Microsecond;
                }
                catch
                {
                    session.Precision = PacketTimestampPrecision.Unknown;
                }
                _packetSessions.Add(device, session);
            }
            return session;
        }
    }

    /// <summary>
    /// The handler takes the session gate and then _sync, the same order as DeliverPacket. A
    /// handler left attached to a retired or replaced session finds its session no longer
    /// registered and drops the packet.
    /// </summary>
    private void WirePacketSession(ICaptureDevice device)
    {
        var session = RegisterPacketSession(device, false);
        session.Handler = (_, capture) =>
        {
            lock (session.Gate)
            {
                lock (_sync)
                {
                    if (!_packetSessions.TryGetValue(device, out var current) ||
                        !ReferenceEquals(session, current))
                    {
                        return;
                    }
                }

                if (session.Retired || _captureStopRequested || _disposed || _disposeRequested)
                {
                    return;
                }

                DeliverPacket(
                    device,
                    capture.GetPacket(),
                    expected: session,
                    wireLength: GetWireLength(capture.Header));
            }
        };
        device.OnPacketArrival += session.Handler;
    }

    /// <summary>
    /// Detaches the handler, then takes the gate so any delivery in progress finishes before the
    /// session is marked retired and removed. Later deliveries see either no session or a retired
    /// one.
    /// </summary>
    private void RetirePacketSession(ICaptureDevice device)
    {
        PacketSession? session;
        lock (_sync)
        {
            _packetSessions.TryGetValue(device, out session);
        }
        if (session is null)
        {
            return;
        }

        var handler = session.Handler;
        if (handler is not null)
        {
            device.OnPacketArrival -= handler;
        }

        lock (session.Gate)
        {
            session.Retired = true; // waits for direct callbacks and in-flight invocations
        }

        lock (_sync)
        {
            _packetSessions.Remove(device);
        }
    }

    /// <summary>
    /// Returns the original packet length recorded in pcap headers, which can exceed the captured
    /// data length; other header kinds give null.
    /// </summary>
    private static uint? GetWireLength(ICaptureHeader header)
    {
        return header is PcapHeader pcapHeader ? pcapHeader.PacketLength : null;
    }

    /// <summary>
    /// Delivers one packet to every OnPacket handler unless the source is stopping, disposed or
    /// idle, or the device's session is missing or differs from the expected one. Delivery runs
    /// under the session gate, so one session delivers a single packet at a time.
    /// </summary>
    private void DeliverPacket(
        ICaptureDevice device,
        RawCapture raw,
        PacketSession? expected = null,
        uint? wireLength = null)
    {
        PacketSession? session;
        lock (_sync)
        {
            if (_disposed || _disposeRequested || _captureStopRequested ||
                _captureCompletionSource is null)
            {
                return;
            }

            _packetSessions.TryGetValue(device, out session);
        }
        // The expected check drops packets from a handler of an older session that is still
        // attached to the device.
        if (session is null || (expected is not null && !ReferenceEquals(expected, session)))
        {
            return;
        }

        // Flags are checked again under the gate because a stop may have begun since the check
        // under _sync.
        lock (session.Gate)
        {
            if (session.Retired || _captureStopRequested || _disposed || _disposeRequested)
            {
                return;
            }

            var data = raw.Data;
            var linkType = raw.LinkLayerType;
            // Keep the timestamp's whole seconds and fractional part separate instead of
            // converting the combined value.
            var timestampSeconds = raw.Timeval.Seconds;
            var timestampFraction = raw.Timeval.Value - raw.Timeval.Seconds;
            // The sequence number is incremented under the gate, so each session's numbers are
            // gap-free in delivery order. SourceId from the options overrides the device name when
            // set.
            var captured = new CapturedPacket(
                data,
                (int)linkType,
                timestampSeconds,
                timestampFraction,
                wireLength,
                device.Name,
                session.Id,
                ++session.Sequence,
                session.IsFile,
                session.Precision,
                _options.SourceId ?? device.Name,
                raw);
            // Handlers run with this session in the async-local context, so stop, dispose or
            // cancellation called from them is recognised as coming from a packet handler.
            var parent = _packetCallback.Value;
            _packetCallback.Value = session;
            try
            {
                // The handler list is copied before the loop; handlers added or removed during
                // delivery take effect from the next packet.
                foreach (var invocation in OnPacket?.GetInvocationList() ??
                    Array.Empty<Delegate>())
                {
                    // A handler that stops or disposes capture prevents the remaining handlers
                    // from seeing this packet.
                    if (session.Retired || _captureStopRequested || _disposed || _disposeRequested)
                    {
                        break;
                    }
                    try
                    {
                        ((PacketReceived)invocation)(captured);
                    }
                    catch (Exception ex)
                    {
                        // A consumer must not kill capture, but swallowing is what let a
                        // whole-run NullReferenceException vanish without a trace. Warn once
                        // per session (first failure always, as a convention) and count every
                        // delivery failure; a repeating throw names its exception in the log.
                        _telemetryHelper?.Report(
                            "capture.consumer_failed",
                            device.Name,
                            1);
                        if (!session.ConsumerFailureLogged)
                        {
                            session.ConsumerFailureLogged = true;
                            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(
                                _logger,
                                ex,
                                "capture.consumer_failed on {Device}; packet was not retried; further consumer-failure logs for this session are suppressed",
                                device.Name);
                        }
                    }
                }
                // Counted for timing even when a handler failed, since the packet was still
                // delivered.
                _telemetrySampler?.TrackPacket();
            }
            finally
            {
                _packetCallback.Value = parent;
            }
        }
    }
    /// <summary>
    /// Completes when the worker and then the generation task are done, carrying the first failure
    /// or cancellation among them.
    /// </summary>
    private static async Task ObserveCompletion(Task worker, Task completion)
    {
        await worker.ConfigureAwait(false);
        await completion.ConfigureAwait(false);
    }

    /// <summary>
    /// Polls a live or file device for packets on a dedicated background task instead of the
    /// callback-driven capture paths. Completes when the capture stops; cancellation and failure
    /// are carried by the returned task.
    /// </summary>
    internal Task StartPollingCapture(ICaptureDevice device, bool file, double speed, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);

        using var operation = TrackOperation();
        lock (_captureLifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposed || _disposeRequested, this);
            lock (_sync)
            {
                if (_captureCompletionSource is not null)
                {
                    throw new InvalidOperationException("A capture is already being processed.");
                }
            }

            try
            {
                if (file)
                {
                    // Files open with nanosecond timestamps; live devices use the configured mode,
                    // read timeout and buffer, with the driver's default clock.
                    device.Open(new DeviceConfiguration
                    {
                        TimestampResolution = TimestampResolution.Nanosecond
                    });
                }
                else
                {
                    device.Open(BuildDeviceConfiguration(
                        _kernelBufferSizeBytes > 0 ? _kernelBufferSizeBytes : null,
                        timestampType: null));
                }

                // Unlike StartCaptureFrom, the filter applies to files here too.
                TryApplyDeviceFilter(device);

                var completion = CreateCaptureCompletionSource(token);
                lock (_sync)
                {
                    _captureCompletionSource = completion;
                    _captureStopRequested = false;
                    _device = device;
                }
                // Registered with the file flag passed in, so packets carry whether they came from
                // a file.
                RegisterPacketSession(device, file);
                var playbackCancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(token);
                _playbackCancellation = playbackCancellation;
                var playbackToken = playbackCancellation.Token;

                // LongRunning gives the polling loop its own thread, and Unwrap makes the task
                // follow the async replay to its end.
                var task = Task.Factory.StartNew(() =>
                {
                    BeforePlaybackWorker?.Invoke();
                    return RealtimeFilePlayback(device, completion, speed, playbackToken, !file);
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                    .Unwrap();
                SetCaptureWorker(completion, task);

                // Only live polling gets statistics sampling.
                if (!file)
                {
                    EnsureStatisticsTimer();
                }

                // The returned task ends after both the worker and the generation task, so callers
                // see read errors and cancellation.
                return ObserveCompletion(task, completion.Task);
            }
            catch
            {
                CleanupDevice(device);
                throw;
            }
        }
    }

    #region Native Device Discovery

    /// <summary>
    /// Snapshot of the devices SharpPcap enumerates at call time.
    /// </summary>
    internal static IReadOnlyList<ICaptureDevice> EnumerateNativeDevices()
    {
        return CaptureDeviceList.New().Cast<ICaptureDevice>().ToArray();
    }

    internal static ICaptureDevice CreateNativeFileReader(string path)
    {
        return new SharpPcap.LibPcap.CaptureFileReaderDevice(path);
    }

    /// <summary>
    /// Picks a capture device by name or description, or else the first non-loopback device
    /// with addresses, falling back to the first device found.
    /// </summary>
    internal static ICaptureDevice? SelectNativeDevice(
        string? interfaceName,
        Func<IReadOnlyList<ICaptureDevice>> deviceFactory,
        ILogger logger)
    {
        var devices = deviceFactory();
        if (devices.Count == 0)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger,
                "No capture devices found. On macOS/Linux, you may need to run with sudo.");
            return null;
        }

        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, "Available capture devices:");
        foreach (var device in devices)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger,
                "  - {Name}: {Description}", device.Name, device.Description);
        }

        if (!string.IsNullOrEmpty(interfaceName))
        {
            // A name matches the device name exactly ignoring case, or any part of the
            // description; for example "Ethernet" matches a description that contains it.
            var match = devices.FirstOrDefault(d =>
                d.Name.Equals(interfaceName, StringComparison.OrdinalIgnoreCase) ||
                (d.Description?.Contains(interfaceName, StringComparison.OrdinalIgnoreCase) ?? false));
            if (match is not null)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger,
                    "Found device by name: {Name}", match.Name);
                return match;
            }

            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger,
                "Device '{InterfaceName}' not found", interfaceName);
            return null;
        }

        var autoSelected = devices.FirstOrDefault(d =>
            d is LibPcapLiveDevice liveDevice &&
            liveDevice.Addresses.Count > 0 &&
            !d.Name.Contains("loopback", StringComparison.OrdinalIgnoreCase) &&
            !d.Name.Contains("lo0", StringComparison.OrdinalIgnoreCase));
        if (autoSelected is not null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger,
                "Auto-selected device: {Name}", autoSelected.Name);
            return autoSelected;
        }

        Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger,
            "Falling back to first device: {Name}", devices[0].Name);
        return devices[0];
    }
    #endregion
}
