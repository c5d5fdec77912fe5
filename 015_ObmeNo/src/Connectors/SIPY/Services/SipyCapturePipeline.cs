using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Services;
using ObmeNo.Models.AppConnect;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeNo.Connectors.SIPY.Services
{
    /// <summary>
    /// Runs the SIPY packet capture, buffering, and processing tasks until cancellation or an unexpected failure occurs.
    /// </summary>
    internal sealed class SipyCapturePipeline : IDisposable
    {
        /// <summary>
        /// Upper bound for pipeline task teardown so connector shutdown doesn't hang on slow tasks.
        /// </summary>
        private static readonly TimeSpan TaskShutdownTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Source chosen by the current start. StopAsync resets it to None, OnCaptureDeviceStopped
        /// ignores events unless it is Device, and the completion observer uses it to choose
        /// between waiting for sessions, requesting a capture restart, or stopping the pipeline.
        /// </summary>
        private enum CaptureMode
        {
            None,
            File,
            Device,
            InProcess
        }

        /// <summary>
        /// Passed through StopAsync and logged there. The only other effect is in AwaitTaskSafely:
        /// under Unexpected a cancelled buffer task is logged as a warning instead of at debug
        /// level.
        /// </summary>
        internal enum PipelineStopReason
        {
            Requested,
            Unexpected
        }

        private SipyServiceContext _services;
        private StartupArgs _startupArgs;
        private CancellationToken _connectorCancellation;
        private bool _useDirectSipRecIngestion;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards _pipelineActive, _pipelineWired, the task fields, both cancellation sources,
        /// _crashSignal, the capture label and mode, the reopen flag and the shared packet-capture
        /// stop task.
        /// </summary>
        private readonly object _sync;
        private readonly IAssistSessionBridge _sessionBridge;
        /// <summary>
        /// Pipeline-level restart callback, used for start failures, crash-signal faults and failed
        /// completion of non-device captures.
        /// </summary>
        private readonly Action<string>? _restartRequested;
        /// <summary>
        /// Live-device restart callback, used when live capture cannot start, when the last device
        /// stops unexpectedly, for reasons raised by the health monitor and when live capture
        /// completes or fails.
        /// </summary>
        private readonly Action<string>? _captureRestartRequested;
        private readonly SipyCaptureDeviceHealthMonitor? _captureDeviceHealthMonitor;
        /// <summary>
        /// These three delegates default to the shared PacketCapture service; the constructor
        /// parameters can replace them without changing the rest of the pipeline.
        /// </summary>
        private readonly Func<string[], CancellationToken, CaptureDeviceStartResult> _startCaptureFromDevices;
        private readonly Func<string[], Task, CaptureDeviceReopenResult> _reopenCaptureDevices;
        private readonly Func<Task> _stopPacketCapture;
        /// <summary>
        /// Invoked right after each device start or reopen call returns, before its result is
        /// recorded in the health monitor.
        /// </summary>
        private readonly Action? _captureStartResultReceived;
        private readonly SipyCaptureDeviceHealthOptions _captureDeviceHealthOptions;
        /// <summary>
        /// Guards _captureHealthGeneration, _captureStartupHealthGeneration and
        /// _captureStopsDuringStartup, so a device stop event cannot interleave with the recording
        /// of a start result.
        /// </summary>
        private readonly object _captureDeviceStateSync;
        /// <summary>
        /// Unexpected device stops raised while a start or reopen call for the current health
        /// generation is still running. They are replayed after the start result is recorded, so a
        /// device that stopped mid-start is not left recorded as active.
        /// </summary>
        private readonly List<CaptureDeviceStoppedEventArgs> _captureStopsDuringStartup;
        private bool _pipelineWired;
        private bool _pipelineActive;
        private Task? _packetTask;
        private Task? _rtpTask;
        private Task? _sipTask;
        private Task? _captureCompletionTask;
        private Task? _captureDeviceHealthTask;
        /// <summary>
        /// One in-flight StopCapture shared by concurrent callers. It is cleared only after it
        /// completes, so a stop that outlived its wait is awaited again rather than started a
        /// second time.
        /// </summary>
        private Task? _packetCaptureStopTask;
        /// <summary>
        /// Faulted by ForceCrash and cancelled by StopAsync; ObserveCrashSignal waits on its task.
        /// </summary>
        private TaskCompletionSource<bool>? _crashSignal;
        private CancellationTokenSource? _captureCancellation;
        private CancellationTokenSource? _captureDeviceHealthCancellation;
        private string? _captureLabel;
        private CaptureMode _captureMode;
        /// <summary>
        /// Set once a restart has begun tearing down the old live capture, and cleared only after a
        /// successful reopen. While it is set, later restarts skip the keep-existing-capture path
        /// and proceed with the teardown path.
        /// </summary>
        private bool _captureReopenInProgress;
        /// <summary>
        /// Health generation currently in force: 0 without a monitor, otherwise the value from the
        /// monitor's BeginGeneration or BeginSuspendedGeneration. Every health record carries it so
        /// stale results can be dropped.
        /// </summary>
        private long _captureHealthGeneration;
        /// <summary>
        /// Incremented by each new completion observer and by each retirement; only an observer
        /// holding the current value may publish a restart or stop the pipeline.
        /// </summary>
        private long _captureObserverGeneration;
        /// <summary>
        /// Non-null only while a start or reopen call for that health generation is running; this
        /// opens the window in which device stop events are buffered instead of recorded.
        /// </summary>
        private long? _captureStartupHealthGeneration;
        private readonly object _captureObserverSync;
        /// <summary>
        /// Lets only one RestartLiveCaptureAsync run at a time.
        /// </summary>
        private readonly SemaphoreSlim _captureRestartLock;
        /// <summary>
        /// Lets only one StopAsync teardown run at a time; a second caller waits, then exits early
        /// because the fields were already cleared.
        /// </summary>
        private readonly SemaphoreSlim _stopLock;

        /// <param name="useDirectSipRecIngestion">
        /// When true, the SIP/RTP buffers are fed directly in process and do not receive packets from
        /// <see cref="SolleVia.Sipy.Core.Services.PacketCaptureService"/> OnPacket events, so this pipeline
        /// neither wires OnPacket nor runs the packet/RTP/SIP buffer ProcessBuffer loops.
        /// </param>
        public SipyCapturePipeline(ILogger logger, SipyServiceContext services, IAssistSessionBridge sessionBridge, StartupArgs startupArgs, CancellationToken connectorCancellation, bool useDirectSipRecIngestion, Action<string>? restartRequested = null, Action<string>? captureRestartRequested = null, SipyCaptureDeviceHealthMonitor? captureDeviceHealthMonitor = null, Func<string[], CancellationToken, CaptureDeviceStartResult>? startCaptureFromDevices = null, Func<string[], Task, CaptureDeviceReopenResult>? reopenCaptureDevices = null, Func<Task>? stopPacketCapture = null, Action? captureStartResultReceived = null, SipyCaptureDeviceHealthOptions? captureDeviceHealthOptions = null)
        {
            _services = services;
            _startupArgs = startupArgs;
            _connectorCancellation = connectorCancellation;
            _useDirectSipRecIngestion = useDirectSipRecIngestion;
            // Serilog's ForContext tags every event from this pipeline with its type as the source
            // context.
            _logger = logger.ForContext<SipyCapturePipeline>();
            _sync = new object();
            _sessionBridge = sessionBridge;
            _restartRequested = restartRequested;
            _captureRestartRequested = captureRestartRequested;
            _captureDeviceHealthMonitor = captureDeviceHealthMonitor;
            // The default lambdas read _services when they are invoked, not when the pipeline is
            // constructed.
            _startCaptureFromDevices = startCaptureFromDevices ?? ((deviceNames, token) => _services.PacketCapture.StartCaptureFromDevicesWithResult(deviceNames, token));
            _reopenCaptureDevices = reopenCaptureDevices ?? ((deviceNames, completionTask) => _services.PacketCapture.ReopenCaptureDevicesWithResult(deviceNames, completionTask));
            _stopPacketCapture = stopPacketCapture ?? (() => Task.Run(() => _services.PacketCapture.StopCapture()));
            _captureStartResultReceived = captureStartResultReceived;
            _captureDeviceHealthOptions = captureDeviceHealthOptions ?? SipyCaptureDeviceHealthOptions.Default;
            _captureDeviceStateSync = new object();
            _captureStopsDuringStartup = new List<CaptureDeviceStoppedEventArgs>();
            _captureObserverSync = new object();
            _captureRestartLock = new SemaphoreSlim(1, 1);
            _stopLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// True from the end of a successful StartAsync until StopAsync begins tearing down.
        /// </summary>
        internal bool IsActive
        {
            get
            {
                lock (_sync)
                {
                    return _pipelineActive;
                }
            }
        }

        /// <summary>
        /// Starts the capture pipeline with the supplied configuration.
        /// </summary>
        /// <param name="configuration">Connector configuration containing SIPY variables.</param>
        /// <returns>A task that completes once the pipeline was started.</returns>
        public async Task StartAsync(ConnectorDto configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // An earlier successful start with no stop since makes this a no-op; the active flag
            // is released before any startup work begins.
            lock (_sync)
            {
                if (_pipelineActive)
                {
                    _logger.Debug("Capture pipeline already active");
                    return;
                }
            }

            // Capture, processing and health work all hang off this source, so cancelling the
            // connector token cancels all of them. Any source still held is disposed first.
            _captureCancellation?.Dispose();
            _captureCancellation = CancellationTokenSource.CreateLinkedTokenSource(_connectorCancellation);
            var token = _captureCancellation.Token;

            try
            {
                // Wiring happens before capture starts so the first packets already reach the
                // buffers, and so OnCaptureDeviceStopped is subscribed while device startup is
                // still running.
                if (!_useDirectSipRecIngestion)
                {
                    WireCapturePipeline();
                }

                // Tries the in-process feed, then PCAP replay, then live devices, stopping at the
                // first that starts.
                var captureStarted = await TryStartCaptureAsync(configuration, token).ConfigureAwait(false);

                // Unwinds the wiring and token when nothing started. The capture restart is
                // requested only in Device mode, which TryStartLiveCaptureAsync sets once the
                // interface names parse. A missing network_interface variable therefore leaves the
                // mode at None and requests nothing.
                if (!captureStarted)
                {
                    UnwireCapturePipeline();
                    _captureCancellation.Dispose();
                    _captureCancellation = null;
                    _logger.Warning("SIPY capture pipeline was not started. Check configuration values.");
                    if (_captureMode == CaptureMode.Device)
                    {
                        _captureRestartRequested?.Invoke("live capture unavailable");
                    }
                    return;
                }

                // Created before the processing tasks so their fault observers can reach
                // ForceCrash. RunContinuationsAsynchronously keeps the observer's continuation off
                // the thread that calls TrySetException.
                _crashSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!_useDirectSipRecIngestion)
                {
                    StartProcessingTasks(token);
                }

                // The flag is set only after capture and processing are running; both observers
                // then read the fields this start populated.
                lock (_sync)
                {
                    _pipelineActive = true;
                }
                ObserveCrashSignal();
                ObserveCaptureCompletion();
                _logger.Information("SIPY capture pipeline started ({Mode})", _captureMode);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                _logger.Debug("SIPY capture pipeline startup cancelled");
                await StopAsync(PipelineStopReason.Requested).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start SIPY capture pipeline");
                _restartRequested?.Invoke($"pipeline start failure: {ex.Message}");
                await StopAsync(PipelineStopReason.Unexpected).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Stops capture processing and releases buffers.
        /// </summary>
        /// <returns>A task that completes once all capture resources have been shut down.</returns>
        public Task StopAsync()
        {
            return StopAsync(PipelineStopReason.Requested);
        }

        internal async Task StopAsync(PipelineStopReason reason)
        {
            _logger.Information("SIPY capture pipeline StopAsync invoked ({Reason}).", reason);

            // `_stopLock` can already be disposed when the pipeline is disposed concurrently;
            // treat that as a clean exit.
            try
            {
                await _stopLock.WaitAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                _logger.Debug("StopAsync skipped - pipeline already disposed.");
                return;
            }
            try
            {
                Task? packetTask;
                Task? rtpTask;
                Task? sipTask;
                Task? captureDeviceHealthTask;
                CancellationTokenSource? oldCancellation;
                CancellationTokenSource? oldHealthCancellation;
                TaskCompletionSource<bool>? crashSignal;
                // The early exit needs every field to be empty. A start that failed after creating
                // its token source, or that left tasks behind, still gets a full teardown.
                lock (_sync)
                {
                    if (!_pipelineActive && _captureCancellation == null && _packetTask == null && _rtpTask == null && _sipTask == null)
                    {
                        _logger.Information("StopAsync exiting because pipeline already inactive.");
                        return;
                    }

                    _pipelineActive = false;

                    // Copies every field to locals and nulls it under one lock. A concurrent
                    // restart or start then sees an inactive pipeline, and the slow waits below
                    // run without holding _sync.
                    packetTask = _packetTask;
                    rtpTask = _rtpTask;
                    sipTask = _sipTask;
                    captureDeviceHealthTask = _captureDeviceHealthTask;
                    oldCancellation = _captureCancellation;
                    oldHealthCancellation = _captureDeviceHealthCancellation;
                    crashSignal = _crashSignal;

                    _packetTask = null;
                    _rtpTask = null;
                    _sipTask = null;
                    _captureDeviceHealthTask = null;
                    _captureCompletionTask = null;
                    _captureCancellation = null;
                    _captureDeviceHealthCancellation = null;
                    _crashSignal = null;
                    _captureLabel = null;
                    _captureMode = CaptureMode.None;
                    _captureReopenInProgress = false;
                }

                try
                {
                    // Cancels the capture token first and then cancels the crash signal with that
                    // same token. ObserveCrashSignal's filter on a cancelled token therefore
                    // matches, and it logs at debug level instead of requesting a restart.
                    oldCancellation?.Cancel();
                    oldHealthCancellation?.Cancel();
                    crashSignal?.TrySetCanceled(oldCancellation?.Token ?? CancellationToken.None);
                }
                catch (ObjectDisposedException)
                {
                    _logger.Debug("Capture cancellation token already disposed");
                }

                _logger.Debug("Capture cancellation token canceled (StopAsync).");

                // In direct-ingestion mode nothing was wired and no processing tasks ran, so only
                // the tokens are cancelled and disposed.
                if (!_useDirectSipRecIngestion)
                {
                    // Retiring the observer before stopping capture means the completion observer,
                    // woken when capture ends, finds itself stale. It then neither requests a
                    // restart nor calls StopAsync, which would wait on the _stopLock held here.
                    RetireCaptureObserver();
                    await StopPacketCaptureSafelyAsync().ConfigureAwait(false);

                    _logger.Debug("Unwiring capture pipeline...");
                    // Unwired after the capture stop and before completing the buffers, so no
                    // packet is pushed into a buffer whose channel is already closed.
                    UnwireCapturePipeline();

                    _logger.Debug("Completing PacketBuffer channel...");
                    // Completing each buffer closes its channel; the processing tasks awaited
                    // below can then drain what was queued and finish.
                    _services.PacketBuffer.Complete();

                    _logger.Debug("Completing RTPMediaBuffer channel...");
                    _services.RtpMediaBuffer.Complete();

                    _logger.Debug("Completing SIPUserAgentServer channel...");
                    _services.SipUserAgentServer.Complete();

                    // Await task completion so the connector doesn't report shutdown before
                    // in-flight buffer drain (SIP / RTP / packet) has actually finished.
                    // Each wait is bounded; tasks still running after the bound are logged but
                    // do not fail the shutdown.
                    _logger.Debug("Awaiting buffer processing tasks...");
                    await AwaitTaskSafely(packetTask, "packet buffer processing", reason).ConfigureAwait(false);
                    await AwaitTaskSafely(rtpTask, "RTP buffer processing", reason).ConfigureAwait(false);
                    await AwaitTaskSafely(sipTask, "SIP processing", reason).ConfigureAwait(false);
                    // Awaited last, after the buffer tasks; its token was already cancelled above.
                    await AwaitDeviceHealthTaskSafely(captureDeviceHealthTask).ConfigureAwait(false);
                }

                _logger.Debug("Disposing capture cancellation token source.");
                // Disposed only after every wait, so no task still holding one of these tokens
                // sees it disposed while running.
                oldCancellation?.Dispose();
                oldHealthCancellation?.Dispose();
                _logger.Information("SIPY capture pipeline StopAsync finished.");
            }
            finally
            {
                try
                {
                    // Released in finally so an exception during teardown does not block later
                    // stops. A concurrent Dispose makes Release throw ObjectDisposedException,
                    // which is ignored.
                    _stopLock.Release();
                }
                catch (ObjectDisposedException)
                {
                    // Disposed concurrently; nothing left to release.
                }
            }
        }

        /// <summary>
        /// Returns true when StopCapture finished or the capture was already disposed, and false on
        /// timeout or on any other fault. The first caller starts the stop; concurrent callers
        /// await the same task. For example, if a restart times out after 5 seconds, the next
        /// StopAsync finds the stored task and waits on it instead of calling StopCapture again.
        /// </summary>
        internal async Task<bool> StopPacketCaptureSafelyAsync(TimeSpan? timeout = null)
        {
            var started = false;
            Task stopCaptureTask;
            lock (_sync)
            {
                if (_packetCaptureStopTask == null)
                {
                    _logger.Information("Requesting PacketCapture.StopCapture().");
                    _packetCaptureStopTask = _stopPacketCapture();
                    started = true;
                }

                stopCaptureTask = _packetCaptureStopTask;
            }

            try
            {
                // The timeout defaults to 30 seconds; RestartLiveCaptureAsync passes its own
                // stopTimeout here.
                var shutdownTimeout = timeout ?? TaskShutdownTimeout;
                var completed = await Task.WhenAny(stopCaptureTask, Task.Delay(shutdownTimeout)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, stopCaptureTask))
                {
                    _logger.Warning("PacketCapture.StopCapture() did not complete within {Timeout}s — capture reopen remains deferred", shutdownTimeout.TotalSeconds);
                    // Only the caller that started the stop attaches the late-fault log, so a task
                    // shared by several waiters is logged once.
                    if (started)
                    {
                        // Keep a late stop failure observed and logged.
                        _ = stopCaptureTask.ContinueWith(
                            task => _logger.Warning(task.Exception, "StopCapture() faulted after timeout"),
                            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                    }
                    return false;
                }

                await stopCaptureTask.ConfigureAwait(false);
                _logger.Information("Packet capture stop invoked.");
                return true;
            }
            catch (ObjectDisposedException)
            {
                _logger.Debug("Packet capture already disposed when stopping");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error while stopping packet capture");
                return false;
            }
            finally
            {
                // The field is cleared only if this stop finished and is still the stored one. A
                // timed-out stop stays stored so the next call keeps waiting on it.
                if (stopCaptureTask.IsCompleted)
                {
                    lock (_sync)
                    {
                        if (ReferenceEquals(_packetCaptureStopTask, stopCaptureTask))
                        {
                            _packetCaptureStopTask = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restarts only the current live-device capture and leaves the PacketBuffer,
        /// RtpMediaBuffer, SipUserAgentServer, and their processing tasks running.
        /// </summary>
        internal async Task<bool> RestartLiveCaptureAsync(ConnectorDto configuration, TimeSpan? stopTimeout = null, TimeSpan? preflightTimeout = null)
        {
            // Returns true when a live capture is running afterwards or the reopen was
            // deliberately deferred (Missing, or no retryable device). Returns false when the
            // pipeline is inactive, the work was superseded, enumeration failed or timed out, the
            // stop timed out, or the restart failed.
            await _captureRestartLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var configuredDeviceNames = GetConfiguredDeviceNames(configuration);
                var healthOptions = _captureDeviceHealthOptions;
                CancellationTokenSource captureCancellation;
                CancellationToken token;
                long currentHealthGeneration;
                bool captureReopenInProgress;
                Task? currentCaptureCompletionTask;
                // Snapshots the token source, health generation, reopen flag and completion task.
                // Later checks compare against these to detect a stop, a newer start or a newer
                // generation.
                lock (_sync)
                {
                    if (!_pipelineActive || _captureCancellation == null)
                    {
                        return false;
                    }
                    captureCancellation = _captureCancellation;
                    token = captureCancellation.Token;
                    currentHealthGeneration = GetCaptureHealthGeneration();
                    captureReopenInProgress = _captureReopenInProgress;
                    currentCaptureCompletionTask = _captureCompletionTask;
                }

                SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult? completedPreflight = null;
                var preflightTimedOut = false;
                if (_captureDeviceHealthMonitor is not null)
                {
                    // preserveExistingCapture is true while no teardown is in progress, which only
                    // changes which timeout warning is logged. A null result means the enumeration
                    // timed out.
                    completedPreflight = await AwaitCaptureReopenPreflightAsync(
                        configuredDeviceNames,
                        currentHealthGeneration,
                        token,
                        preflightTimeout ?? TaskShutdownTimeout,
                        !captureReopenInProgress,
                        healthOptions).ConfigureAwait(false);
                    // A timeout before teardown keeps the running capture and returns false. After
                    // teardown has begun there is nothing left to keep, so the timeout is treated
                    // as EnumerationFailed and the restart continues.
                    if (!completedPreflight.HasValue)
                    {
                        if (!captureReopenInProgress)
                        {
                            return false;
                        }
                        preflightTimedOut = true;
                        completedPreflight = SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.EnumerationFailed;
                    }

                    switch (completedPreflight.Value)
                    {
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.Healthy:
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.MissingWithAvailableRetry:
                            break;
                        // With the existing capture still in place, Missing defers the reopen and
                        // reports success. Once a teardown is already under way, the restart goes
                        // ahead with whichever configured devices are present.
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.Missing:
                            if (!captureReopenInProgress)
                            {
                                _logger.Debug("SIPY live-capture reopen deferred because no unavailable configured Npcap device is currently available to reopen");
                                return true;
                            }
                            _logger.Information("Continuing SIPY live-capture restore with the currently available configured Npcap devices");
                            break;
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.EnumerationFailed:
                            if (!captureReopenInProgress)
                            {
                                _logger.Warning("SIPY live-capture reopen deferred because Npcap enumeration failed");
                                return false;
                            }
                            // After a timeout the preflight already logged a warning, so the
                            // enumeration-failed warning is skipped.
                            if (!preflightTimedOut)
                            {
                                _logger.Warning("Npcap enumeration failed after live-capture teardown began; continuing the owned stop and attempting the configured devices directly");
                            }
                            break;
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.Stale:
                            _logger.Debug("SIPY live-capture reopen preflight was superseded");
                            return false;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(completedPreflight), completedPreflight, null);
                    }
                }

                // While other devices are still capturing, reopen only the retryable ones.
                if (_captureDeviceHealthMonitor is not null && !captureReopenInProgress
                    && currentCaptureCompletionTask is not null && !currentCaptureCompletionTask.IsCompleted)
                {
                    var immediatelyAvailable = _captureDeviceHealthMonitor.GetCaptureRecoverySnapshot(currentHealthGeneration);
                    if (!immediatelyAvailable.GenerationMatched)
                    {
                        return false;
                    }
                    if (immediatelyAvailable.ActiveDeviceNames.Count > 0)
                    {
                        if (immediatelyAvailable.RetryableDeviceNames.Count == 0)
                        {
                            return true;
                        }

                        // Marking the attempt under the snapshot's generation fails once that
                        // generation has moved on, so two restarts cannot both reopen the same
                        // devices.
                        if (!_captureDeviceHealthMonitor.MarkCaptureRecoveryAttempted(
                                immediatelyAvailable.RetryableDeviceNames,
                                currentHealthGeneration))
                        {
                            return false;
                        }

                        return TryReopenFailedCaptureDevices(
                            immediatelyAvailable.RetryableDeviceNames,
                            currentCaptureCompletionTask,
                            currentHealthGeneration);
                    }
                }

                Task? oldHealthTask;
                CancellationTokenSource? oldHealthCancellation;
                lock (_sync)
                {
                    // Rechecks, after the awaits above, that the same pipeline run and health
                    // generation are still current before detaching the health task and completion
                    // task and marking the teardown as begun.
                    if (!_pipelineActive || !ReferenceEquals(_captureCancellation, captureCancellation)
                        || GetCaptureHealthGeneration() != currentHealthGeneration)
                    {
                        return false;
                    }
                    oldHealthTask = _captureDeviceHealthTask;
                    oldHealthCancellation = _captureDeviceHealthCancellation;
                    _captureDeviceHealthTask = null;
                    _captureDeviceHealthCancellation = null;
                    _captureCompletionTask = null;
                    _captureReopenInProgress = true;
                }
                // Without a monitor the generation becomes 0. Moving off currentHealthGeneration
                // makes later checks against the old generation fail, and device stops raised by
                // the teardown are recorded under the new value.
                var suspendedHealthGeneration = _captureDeviceHealthMonitor?.BeginSuspendedGeneration() ?? 0;
                SetCaptureHealthGeneration(suspendedHealthGeneration);
                // Stopping capture completes the old completion task; the retired observer then
                // ignores that completion instead of requesting another restart.
                RetireCaptureObserver();
                oldHealthCancellation?.Cancel();

                // The old capture must be fully stopped before a new one is opened. If the stop
                // outlives this wait, the reopen is deferred.
                var captureStopped = await StopPacketCaptureSafelyAsync(stopTimeout).ConfigureAwait(false);

                // The old health task is awaited and its source disposed even when the capture
                // stop timed out.
                await AwaitDeviceHealthTaskSafely(oldHealthTask).ConfigureAwait(false);
                oldHealthCancellation?.Dispose();
                // _captureReopenInProgress stays true, so the next restart skips the keep-existing
                // path and its StopPacketCaptureSafelyAsync waits on the same pending stop.
                if (!captureStopped)
                {
                    _logger.Warning("SIPY live-capture reopen deferred until the continuing PacketCapture.StopCapture() operation completes");
                    return false;
                }
                // A StopAsync that ran during the waits cancels this token, so the cancellation is
                // thrown to the caller instead of opening a new capture.
                token.ThrowIfCancellationRequested();

                // Passes the preflight result, or EnumerationFailed after a preflight timeout, so
                // the start does not enumerate devices a second time. The null argument keeps the
                // default 30-second health-check timeout.
                var restarted = await TryStartLiveCaptureAsync(
                    configuration,
                    token,
                    null,
                    completedPreflight).ConfigureAwait(false);
                if (!restarted)
                {
                    return false;
                }

                // The flag is cleared only when no stop or newer start replaced the token source
                // while the restart ran.
                lock (_sync)
                {
                    if (ReferenceEquals(_captureCancellation, captureCancellation))
                    {
                        _captureReopenInProgress = false;
                    }
                }
                // Arms a new observer on the completion task the restart just stored.
                ObserveCaptureCompletion();
                return true;
            }
            finally
            {
                _captureRestartLock.Release();
            }
        }

        /// <summary>
        /// Reopens only the named devices while the rest keep capturing, and records the outcome
        /// under healthGeneration. Returns true only if that generation is still current and at
        /// least one device is active afterwards.
        /// </summary>
        private bool TryReopenFailedCaptureDevices(
            IReadOnlyCollection<string> deviceNames,
            Task captureCompletionTask,
            long healthGeneration)
        {
            // Opens the stop-buffering window before the reopen call; it fails at once if the
            // health generation changed since the caller's snapshot.
            lock (_captureDeviceStateSync)
            {
                if (_captureHealthGeneration != healthGeneration)
                {
                    return false;
                }
                _captureStartupHealthGeneration = healthGeneration;
                _captureStopsDuringStartup.Clear();
            }

            try
            {
                var result = _reopenCaptureDevices(deviceNames.ToArray(), captureCompletionTask);
                _captureStartResultReceived?.Invoke();
                if (!result.GenerationMatched)
                {
                    return false;
                }
                // Failures at the Open stage are recorded as missing and failures at the Start
                // stage as stopped.
                var openFailedDeviceNames = result.DeviceFailures
                    .Where(failure => failure.Stage == CaptureDeviceStartFailureStage.Open)
                    .Select(failure => failure.DeviceName)
                    .ToArray();
                var cutoverFailedDeviceNames = result.DeviceFailures
                    .Where(failure => failure.Stage == CaptureDeviceStartFailureStage.Start)
                    .Select(failure => failure.DeviceName)
                    .ToArray();
                lock (_captureDeviceStateSync)
                {
                    if (_captureHealthGeneration != healthGeneration)
                    {
                        return false;
                    }
                    // Replays the stops buffered during the call before RecordCaptureStarted. For
                    // example, if eth1 and eth2 are reopened with 2 devices still active and eth2
                    // stops mid-call, eth2's stop is recorded, only eth1 is recorded as started,
                    // and 3 is passed as the active count.
                    var stopEvents =
                        _captureStartupHealthGeneration == healthGeneration
                            ? _captureStopsDuringStartup.ToArray()
                            : Array.Empty<CaptureDeviceStoppedEventArgs>();
                    // A device can be reopened and then stop before RecordCaptureStarted is
                    // reached. Do not overwrite its stop.
                    var stoppedDeviceNames = stopEvents.Select(args => args.DeviceName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var reopenedWithoutStoppedDeviceNames = result.ReopenedDeviceNames
                        .Where(deviceName => !stoppedDeviceNames.Contains(deviceName))
                        .ToArray();

                    foreach (var args in stopEvents)
                    {
                        RecordCaptureDeviceStopped(args, healthGeneration);
                    }
                    // The monitor is non-null here because the only caller checks it before taking
                    // the partial-reopen path.
                    var recoverySnapshot = _captureDeviceHealthMonitor!.GetCaptureRecoverySnapshot(healthGeneration);
                    var attemptedActiveDeviceCount = recoverySnapshot.ActiveDeviceNames.Count + reopenedWithoutStoppedDeviceNames.Length;
                    _captureDeviceHealthMonitor.RecordCaptureUnavailable(
                        openFailedDeviceNames,
                        "missing",
                        "capture_open_failed",
                        false,
                        attemptedActiveDeviceCount,
                        healthGeneration);
                    _captureDeviceHealthMonitor.RecordCaptureUnavailable(
                        cutoverFailedDeviceNames,
                        "stopped",
                        "capture_start_failed",
                        false,
                        attemptedActiveDeviceCount,
                        healthGeneration);
                    _captureDeviceHealthMonitor.RecordCaptureStarted(reopenedWithoutStoppedDeviceNames, healthGeneration);
                    _captureStartupHealthGeneration = null;
                    _captureStopsDuringStartup.Clear();
                }

                // A fresh snapshot decides the result, so stops recorded above that leave no
                // active device yield false.
                var snapshot = _captureDeviceHealthMonitor.GetCaptureRecoverySnapshot(healthGeneration);
                if (!snapshot.GenerationMatched || snapshot.ActiveDeviceNames.Count == 0)
                {
                    return false;
                }
                return true;
            }
            finally
            {
                // Closes the stop-buffering window on every exit, including early returns and
                // exceptions, but only if this generation still owns it.
                AbandonCaptureStartupPublication(healthGeneration);
            }
        }

        /// <summary>
        /// Returns the check result, or null when the timeout elapses first. If the token was
        /// cancelled, awaiting the cancelled delay throws OperationCanceledException to the caller
        /// instead of returning null. A fault in the check before the timeout also propagates.
        /// </summary>
        private async Task<SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult?> AwaitCaptureReopenPreflightAsync(
            IReadOnlyCollection<string> configuredDeviceNames,
            long generation,
            CancellationToken token,
            TimeSpan timeout,
            bool preserveExistingCapture,
            SipyCaptureDeviceHealthOptions healthOptions)
        {
            var preflightTask = _captureDeviceHealthMonitor!.CheckAsync(
                configuredDeviceNames,
                generation: generation,
                options: healthOptions);
            var timeoutTask = Task.Delay(timeout, token);
            if (ReferenceEquals(await Task.WhenAny(preflightTask, timeoutTask).ConfigureAwait(false), preflightTask))
            {
                return await preflightTask.ConfigureAwait(false);
            }

            if (token.IsCancellationRequested)
            {
                await timeoutTask.ConfigureAwait(false);
            }

            // The abandoned check keeps running; this only logs it if it later faults.
            ObserveLateCaptureDeviceHealthTask(preflightTask, "capture reopen preflight");
            if (preserveExistingCapture)
            {
                _logger.Warning("Npcap device enumeration did not complete within {Timeout}; preserving the existing SIPY capture", timeout);
            }
            else
            {
                _logger.Warning("Npcap device enumeration did not complete within {Timeout} after live-capture teardown began; continuing the owned stop and attempting the configured devices directly", timeout);
            }
            return null;
        }

        /// <summary>
        /// The in-process feed applies only with direct ingestion, and PCAP replay only when a file
        /// property exists. Otherwise live devices are tried.
        /// </summary>
        private async Task<bool> TryStartCaptureAsync(ConnectorDto configuration, CancellationToken token)
        {
            if (TryStartInProcessFeed(token) || TryStartPcapCapture(configuration, token))
            {
                return true;
            }

            return await TryStartLiveCaptureAsync(configuration, token).ConfigureAwait(false);
        }

        private bool TryStartInProcessFeed(CancellationToken token)
        {
            // Direct ingestion is fixed at construction, so every start takes this path or none
            // does.
            if (!_useDirectSipRecIngestion)
            {
                return false;
            }

            _logger.Information("Starting SIPY in direct typed in-process mode; packet capture is disabled");
            _captureLabel = "in-process";
            _captureMode = CaptureMode.InProcess;
            // No packet-capture completion task in this mode; park an ongoing task bounded by the
            // capture cancellation token so the completion observer doesn't fire spuriously.
            _captureCompletionTask = Task.Delay(Timeout.Infinite, token);
            return true;
        }

        /// <summary>
        /// The property key is the connector name followed by /pcapFile. Only the text after the
        /// last '=' in the value is used, so pcapFile=a.pcap yields a.pcap and a value without '='
        /// is used whole. A null or blank result logs a warning and returns false.
        /// </summary>
        private bool TryStartPcapCapture(ConnectorDto configuration, CancellationToken token)
        {
            if (_startupArgs?.Properties == null)
            {
                return false;
            }

            var pcapKey = $"{configuration.Name}/pcapFile";
            if (!_startupArgs.Properties.TryGetValue(pcapKey, out var pcapFilePath))
            {
                return false;
            }

            var rawValue = pcapFilePath?.Split('=')
                .LastOrDefault();
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                _logger.Warning("PCAP file path not provided for key {Key}", pcapKey);
                return false;
            }

            // Invalid path strings that make FileInfo throw are caught, logged and reported as not
            // started.
            try
            {
                var fileInfo = new System.IO.FileInfo(rawValue);
                if (!fileInfo.Exists)
                {
                    _logger.Error("PCAP file {Path} does not exist", fileInfo.FullName);
                    return false;
                }

                _logger.Information("Starting SIPY in PCAP replay mode using {Path}", fileInfo.FullName);
                _captureLabel = fileInfo.FullName;
                _captureMode = CaptureMode.File;
                // Replay completion ends this task, which the completion observer treats as the
                // end of the file.
                _captureCompletionTask = _services.PacketCapture.StartCaptureFrom(fileInfo, token);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to configure PCAP replay from {Path}", rawValue);
                return false;
            }
        }

        /// <summary>
        /// Starts capture on every device listed in network_interface and records which ones became
        /// active under a fresh health generation. Returns false when nothing is configured, the
        /// preflight timed out, or no device opened. Cancellation and other exceptions are rethrown
        /// after the generation is retired.
        /// </summary>
        internal async Task<bool> TryStartLiveCaptureAsync(
            ConnectorDto configuration,
            CancellationToken token,
            TimeSpan? healthCheckTimeout = null,
            SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult? completedPreflight = null)
        {
            var networkInterface = configuration.Variables
                .FirstOrDefault(v => v.AttributeKey == "network_interface")?.Value;
            if (string.IsNullOrWhiteSpace(networkInterface))
            {
                _logger.Warning("Network Interface parameter is not set");
                return false;
            }

            // The variable is split again, so a value of only separators, such as ", ,", passes
            // the blank check above but yields zero names.
            var networkInterfaceNames = GetConfiguredDeviceNames(configuration);
            var healthOptions = _captureDeviceHealthOptions;
            if (networkInterfaceNames.Length == 0)
            {
                _logger.Warning("No valid network interfaces configured");
                return false;
            }

            // The label and Device mode are set before any further failure, so from here on a
            // false result makes StartAsync request a capture restart.
            _captureLabel = string.Join(", ", networkInterfaceNames);
            _captureMode = CaptureMode.Device;

            _logger.Information("Starting SIPY live capture on {count} device(s): {devices}",
                networkInterfaceNames.Length, _captureLabel);

            // Each start gets its own health generation (0 without a monitor), and every record
            // below is tagged with it.
            var healthGeneration = _captureDeviceHealthMonitor?.BeginGeneration() ?? 0;
            SetCaptureHealthGeneration(healthGeneration);
            try
            {
                if (_captureDeviceHealthMonitor is not null)
                {
                    var preflightResult = completedPreflight;
                    if (!preflightResult.HasValue)
                    {
                        // Stop startup enumeration when the caller cancels rather than continuing
                        // to inspect the live Npcap bindings after the start is abandoned.
                        using var preflightCancellationRegistration = token.Register(() =>
                            _captureDeviceHealthMonitor.RetireGeneration(healthGeneration));
                        token.ThrowIfCancellationRequested();
                        var preflightTask = _captureDeviceHealthMonitor.CheckAsync(
                            networkInterfaceNames,
                            generation: healthGeneration,
                            options: healthOptions);
                        // Tracked so a StopAsync during startup awaits this check; the helper
                        // below clears the slot when it finishes.
                        TrackCaptureDeviceHealthTask(preflightTask);
                        try
                        {
                            preflightResult = await AwaitStartupDeviceHealthCheckAsync(
                                    preflightTask,
                                    healthGeneration,
                                    token,
                                    healthCheckTimeout ?? TaskShutdownTimeout)
                                .ConfigureAwait(false);
                        }
                        catch (TimeoutException ex)
                        {
                            // Retire this generation; capture is retried later.
                            _captureDeviceHealthMonitor.RetireGeneration(healthGeneration);
                            _logger.Warning(ex, "Npcap enumeration timed out for devices {Devices}; capture will be retried without restarting connector services", _captureLabel);
                            // From StartAsync this false unwinds the wiring and requests a capture
                            // restart, since the mode is already Device. From
                            // RestartLiveCaptureAsync it leaves _captureReopenInProgress set.
                            return false;
                        }
                    }

                    switch (preflightResult.Value)
                    {
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.Healthy:
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.Missing:
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.MissingWithAvailableRetry:
                            break;
                        // If the caller's token is not cancelled, this exception skips the
                        // cancellation handler below; the general catch logs it as an error and
                        // rethrows it.
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.Stale:
                            throw new OperationCanceledException(
                                "SIPY live-capture startup was superseded by a newer health generation");
                        case SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult.EnumerationFailed:
                            // A failed preflight should not block all configured devices.
                            // Try each named device so one healthy NIC can still be captured.
                            _logger.Warning("Npcap enumeration failed during preflight; attempting configured capture devices directly");
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(preflightResult), preflightResult, null);
                    }
                }

                token.ThrowIfCancellationRequested();
                // Opens the stop-buffering window before the start call, so OnCaptureDeviceStopped
                // buffers stops raised while devices are still opening.
                lock (_captureDeviceStateSync)
                {
                    _captureStartupHealthGeneration = healthGeneration;
                    _captureStopsDuringStartup.Clear();
                }
                var result = _startCaptureFromDevices(networkInterfaceNames, token);
                _captureStartResultReceived?.Invoke();
                _captureCompletionTask = result.CompletionTask;
                // Open-stage failures come from DeviceFailures when it has entries, otherwise from
                // FailedDeviceNames. If only Start-stage failures were reported, no device is
                // recorded as failing to open.
                var failedDeviceNames = result.DeviceFailures.Count > 0
                    ? result.DeviceFailures
                        .Where(failure => failure.Stage == CaptureDeviceStartFailureStage.Open)
                        .Select(failure => failure.DeviceName)
                        .ToArray()
                    : result.FailedDeviceNames;
                var cutoverFailedDeviceNames = result.DeviceFailures
                    .Where(failure => failure.Stage == CaptureDeviceStartFailureStage.Start)
                    .Select(failure => failure.DeviceName)
                    .ToArray();
                string[] activeDeviceNames;
                lock (_captureDeviceStateSync)
                {
                    var stopEvents =
                        _captureStartupHealthGeneration == healthGeneration
                            ? _captureStopsDuringStartup.ToArray()
                            : Array.Empty<CaptureDeviceStoppedEventArgs>();
                    var stoppedDeviceNames = stopEvents.Select(args => args.DeviceName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Devices that stopped during startup are removed, compared
                    // case-insensitively. For example, active eth0 and ETH1 with a buffered stop
                    // for eth1 leaves only eth0, and the active count becomes 1.
                    activeDeviceNames = result.ActiveDeviceNames.Where(deviceName => !stoppedDeviceNames.Contains(deviceName)).ToArray();

                    _captureDeviceHealthMonitor?.RecordCaptureUnavailable(failedDeviceNames, "missing", "capture_open_failed", true, activeDeviceNames.Length, healthGeneration);
                    _captureDeviceHealthMonitor?.RecordCaptureUnavailable(cutoverFailedDeviceNames, "stopped", "capture_start_failed", true, activeDeviceNames.Length, healthGeneration);
                    _captureDeviceHealthMonitor?.RecordCaptureStarted(activeDeviceNames, healthGeneration);
                    foreach (var args in stopEvents)
                    {
                        RecordCaptureDeviceStopped(args, healthGeneration);
                    }
                    // The window is cleared only if it still belongs to this generation, so a
                    // newer start's window is left untouched.
                    if (_captureStartupHealthGeneration == healthGeneration)
                    {
                        _captureStartupHealthGeneration = null;
                        _captureStopsDuringStartup.Clear();
                    }
                }

                // With no active device the completion task is dropped, so no observer is armed
                // for it.
                if (activeDeviceNames.Length == 0)
                {
                    _captureCompletionTask = null;
                    _logger.Warning("No configured SIPY capture devices could be opened");
                    return false;
                }

                if (_captureDeviceHealthMonitor is not null)
                {
                    // Linked to the capture token, so cancelling the capture also stops the
                    // monitor. It is stored under _sync so StopAsync or a restart can take it and
                    // cancel it.
                    var healthCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                    lock (_sync)
                    {
                        _captureDeviceHealthCancellation = healthCancellation;
                    }
                    TrackCaptureDeviceHealthTask(_captureDeviceHealthMonitor.MonitorAsync(
                        networkInterfaceNames,
                        reason => _captureRestartRequested?.Invoke(reason),
                        healthCancellation.Token,
                        healthGeneration,
                        options: healthOptions));
                }

                return true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                _captureDeviceHealthMonitor?.RetireGeneration(healthGeneration);
                AbandonCaptureStartupPublication(healthGeneration);
                _logger.Debug("SIPY live-capture startup cancelled for devices {Devices}", _captureLabel);
                throw;
            }
            catch (Exception ex)
            {
                _captureDeviceHealthMonitor?.RetireGeneration(healthGeneration);
                AbandonCaptureStartupPublication(healthGeneration);
                _logger.Error(ex, "Failed to start live capture on devices {devices}", _captureLabel);
                throw;
            }
        }

        /// <summary>
        /// Splits on commas, trims each entry and drops empty ones; for example, " eth0, ,eth1 "
        /// gives eth0 and eth1. A missing variable or null value gives an empty array.
        /// </summary>
        private static string[] GetConfiguredDeviceNames(ConnectorDto configuration)
        {
            var networkInterface = configuration.Variables
                .FirstOrDefault(v => v.AttributeKey == "network_interface");
            return networkInterface?.Value?.Split(
                new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        }

        /// <summary>
        /// Returns the check result, throws TimeoutException when the timeout wins, or throws
        /// OperationCanceledException when the token was cancelled. In either non-result case the
        /// generation is retired first.
        /// </summary>
        private async Task<SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult> AwaitStartupDeviceHealthCheckAsync(
            Task<SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult> preflightTask,
            long generation,
            CancellationToken token,
            TimeSpan timeout)
        {
            try
            {
                var timeoutTask = Task.Delay(timeout, token);
                if (!ReferenceEquals(await Task.WhenAny(preflightTask, timeoutTask).ConfigureAwait(false), preflightTask))
                {
                    // Retire the generation so the abandoned enumeration no longer publishes results.
                    _captureDeviceHealthMonitor?.RetireGeneration(generation);
                    // A cancelled caller surfaces as cancellation from the delay; otherwise it is a timeout.
                    ObserveLateCaptureDeviceHealthTask(preflightTask, "startup preflight");
                    await timeoutTask.ConfigureAwait(false);
                    throw new TimeoutException($"Npcap device enumeration did not complete within {timeout.TotalSeconds} seconds");
                }

                return await preflightTask.ConfigureAwait(false);
            }
            finally
            {
                // The slot is cleared only while it still refers to this check, so a task tracked
                // afterwards is not cleared.
                ClearCaptureDeviceHealthTask(preflightTask);
            }
        }

        /// <summary>
        /// One slot holds the startup check and then the running monitor, so StopAsync and restarts
        /// await whichever is current.
        /// </summary>
        private void TrackCaptureDeviceHealthTask(Task task)
        {
            lock (_sync)
            {
                _captureDeviceHealthTask = task;
            }
        }

        private void ClearCaptureDeviceHealthTask(Task task)
        {
            lock (_sync)
            {
                if (ReferenceEquals(_captureDeviceHealthTask, task))
                {
                    _captureDeviceHealthTask = null;
                }
            }
        }

        private void ObserveLateCaptureDeviceHealthTask(Task task, string context)
        {
            // These continuation options leave only faulted tasks, so a check that completes or is
            // cancelled after the caller gave up logs nothing.
            task.ContinueWith(
                t => _logger.Warning(t.Exception, "Capture device health {Context} faulted after caller stopped waiting", context),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// The SIP loop receives the RTP buffer as well. All three loops share the capture token,
        /// so cancelling it stops them together.
        /// </summary>
        private void StartProcessingTasks(CancellationToken token)
        {
            _packetTask = _services.PacketBuffer.ProcessBuffer(token);
            _rtpTask = _services.RtpMediaBuffer.ProcessBuffer(token);
            _sipTask = _services.SipUserAgentServer.ProcessBuffer(_services.RtpMediaBuffer, token);

            ObserveProcessingTask(_packetTask, "Packet buffer");
            ObserveProcessingTask(_rtpTask, "RTP buffer");
            ObserveProcessingTask(_sipTask, "SIP processing");
        }

        private void ObserveProcessingTask(Task task, string name)
        {
            // Cancellation and ObjectDisposedException faults are ignored. Any other fault is
            // logged and forwarded to ForceCrash, which in turn makes ObserveCrashSignal request a
            // pipeline restart.
            _ = task.ContinueWith(t =>
            {
                var exception = t.Exception?.GetBaseException();
                if (exception is OperationCanceledException || exception is ObjectDisposedException)
                {
                    return;
                }

                _logger.Error(t.Exception, "{Name} task faulted unexpectedly", name);
                ForceCrash($"{name} task faulted: {exception?.Message}");
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Forces the capture pipeline into a faulted state so the parent connector can restart.
        /// </summary>
        /// <param name="reason">Reason recorded for the failure.</param>
        public void ForceCrash(string reason)
        {
            // Reads the field once. Before a start, or after StopAsync cleared it, there is no
            // signal and only a warning is logged. Only the first TrySetException takes effect.
            var signal = _crashSignal;
            if (signal == null)
            {
                _logger.Warning("Crash signal requested but pipeline crash signal is null.");
                return;
            }

            var exception = new InvalidOperationException($"Forced SIPY crash: {reason}");
            if (!signal.TrySetException(exception))
            {
                _logger.Warning("Crash signal already triggered; ignoring new request ({Reason})", reason);
            }
        }

        /// <summary>
        /// Observes the crash signal and requests a restart when it faults.
        /// </summary>
        private void ObserveCrashSignal()
        {
            Task? crashTask;
            CancellationToken token;
            lock (_sync)
            {
                if (_crashSignal == null || _captureCancellation == null)
                {
                    return;
                }
                crashTask = _crashSignal.Task;
                token = _captureCancellation.Token;
            }

            // Runs in the background until the signal completes: a fault from ForceCrash requests
            // a pipeline restart, while a cancellation from StopAsync only logs. A fault seen
            // after the capture token was cancelled is ignored.
            _ = Task.Run(async () =>
            {
                try
                {
                    await crashTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    _logger.Debug("Pipeline crash monitoring cancelled");
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    _logger.Error(ex, "Capture pipeline processor terminated unexpectedly");
                    _restartRequested?.Invoke($"capture pipeline failure: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Arms a background observer on the current capture completion task. A finished PCAP
        /// replay waits for sessions and then stops the pipeline. A live capture that ends requests
        /// a capture restart and leaves the pipeline running. A failure requests the matching
        /// restart, and outside Device mode the pipeline is then stopped.
        /// </summary>
        private void ObserveCaptureCompletion()
        {
            Task? captureCompletionTask;
            long observerGeneration;
            CaptureMode mode;
            string? label;
            lock (_sync)
            {
                if (_captureCompletionTask == null)
                {
                    return;
                }
                mode = _captureMode;
                label = _captureLabel;
                captureCompletionTask = _captureCompletionTask;
                // Supersede any earlier observer.
                observerGeneration = BeginCaptureObserver();
            }

            // The mode, label and task were snapshotted under _sync, so later changes to those
            // fields do not alter what this observer does.
            _ = Task.Run(async () =>
            {
                var stopReason = PipelineStopReason.Requested;
                try
                {
                    await captureCompletionTask.ConfigureAwait(false);
                    // A superseded observer does nothing.
                    if (!IsCurrentCaptureObserver(observerGeneration))
                    {
                        return;
                    }
                    // For an in-process start the completion task is an endless delay, so it only
                    // ends through cancellation.
                    if (mode == CaptureMode.File)
                    {
                        _logger.Information("PCAP file capture completed for {Source}", label ?? mode.ToString());
                        // Wait for active sessions to complete their actual duration before
                        // signaling shutdown. This ensures calls recorded near the end of the
                        // PCAP have time to finalize and upload their recordings naturally.
                        _logger.Information("Waiting for active sessions to complete naturally...");
                        await WaitForActiveSessions().ConfigureAwait(false);
                    }
                    else if (mode == CaptureMode.Device)
                    {
                        _logger.Warning("Live capture completed unexpectedly for {Source} — requesting restart", label ?? mode.ToString());
                        stopReason = PipelineStopReason.Unexpected;
                        if (!TryPublishCaptureObserverRestart(observerGeneration, _captureRestartRequested, "live capture completed unexpectedly"))
                        {
                            _logger.Debug("Capture completion observer generation {Generation} was superseded before restart publication", observerGeneration);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.Debug("Capture completion monitoring cancelled");
                }
                catch (Exception ex)
                {
                    // A stale observer returns at once; the finally block also skips the stop
                    // because the generation check fails there as well.
                    if (!IsCurrentCaptureObserver(observerGeneration))
                    {
                        return;
                    }
                    _logger.Error(ex, "Capture pipeline terminated unexpectedly");
                    stopReason = PipelineStopReason.Unexpected;
                    var restartReason = $"capture pipeline failure: {ex.Message}";
                    // Device failures request only a capture restart and leave the pipeline
                    // running; other modes request a pipeline restart and are then stopped with
                    // Unexpected in the finally block.
                    if (mode == CaptureMode.Device)
                    {
                        if (!TryPublishCaptureObserverRestart(observerGeneration, _captureRestartRequested, restartReason))
                        {
                            _logger.Debug("Capture completion observer generation {Generation} was superseded before restart publication", observerGeneration);
                            return;
                        }
                    }
                    else if (!TryPublishCaptureObserverRestart(observerGeneration, _restartRequested, restartReason))
                    {
                        _logger.Debug("Capture completion observer generation {Generation} was superseded before restart publication", observerGeneration);
                    }
                }
                finally
                {
                    // Live device restarts are driven by restart requests; other modes stop the
                    // pipeline here.
                    if (mode != CaptureMode.Device && IsCurrentCaptureObserver(observerGeneration))
                    {
                        await StopAsync(stopReason).ConfigureAwait(false);
                    }
                }
            });
        }

        /// <summary>
        /// Starts a new observer generation, making every earlier observer stale.
        /// </summary>
        private long BeginCaptureObserver()
        {
            lock (_captureObserverSync)
            {
                return ++_captureObserverGeneration;
            }
        }

        /// <summary>
        /// Retires the current observer so it no longer publishes restarts or stops the pipeline.
        /// </summary>
        private void RetireCaptureObserver()
        {
            lock (_captureObserverSync)
            {
                _captureObserverGeneration++;
            }
        }

        /// <summary>
        /// Compares under the same lock that bumps the counter, so the result matches the counter's
        /// value at that moment.
        /// </summary>
        private bool IsCurrentCaptureObserver(long observerGeneration)
        {
            lock (_captureObserverSync)
            {
                return observerGeneration == _captureObserverGeneration;
            }
        }

        /// <summary>
        /// Checks and publishes under the observer's generation lock. RetireCaptureObserver takes
        /// the same lock, so a stale observer cannot request another restart.
        /// </summary>
        private bool TryPublishCaptureObserverRestart(long observerGeneration, Action<string>? restartRequested, string reason)
        {
            lock (_captureObserverSync)
            {
                if (observerGeneration != _captureObserverGeneration)
                {
                    return false;
                }
                restartRequested?.Invoke(reason);
                return true;
            }
        }

        /// <summary>
        /// Waits for all active sessions to complete before signaling shutdown.
        /// This ensures calls recorded near the end of a PCAP have time to finalize
        /// and upload their recordings naturally.
        /// </summary>
        private async Task WaitForActiveSessions()
        {
            // The list is copied so the count stays fixed while it is being checked.
            var activeSessions = _sessionBridge.GetActiveSessions().ToList();
            if (activeSessions.Count == 0)
            {
                _logger.Information("No active sessions, proceeding with shutdown");
                return;
            }

            _logger.Information("Waiting for {Count} active session(s) to complete before shutdown", activeSessions.Count);

            // Notify the bridge that capture is complete so it knows sessions are the last ones
            _sessionBridge.NotifyCaptureComplete();

            // Wait for active sessions to complete (with reasonable timeout)
            var timeout = TimeSpan.FromSeconds(60); // Enough for most call recordings to finalize
            // Polls once a second for up to 60 seconds, logging only when the count changes. For
            // example, 3 sessions that end after 10 seconds give about 10 polls. The delay uses
            // the connector token, so only connector cancellation cuts the wait short, not the
            // capture token.
            var startTime = DateTime.UtcNow;
            var lastCount = activeSessions.Count;

            try
            {
                while (activeSessions.Count > 0 && DateTime.UtcNow - startTime < timeout)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), _connectorCancellation).ConfigureAwait(false);

                    activeSessions = _sessionBridge.GetActiveSessions().ToList();

                    if (activeSessions.Count != lastCount)
                    {
                        _logger.Information("{Count} session(s) remaining...", activeSessions.Count);
                        lastCount = activeSessions.Count;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Information("Session wait cancelled by user");
            }

            // The count comes from the last poll, so it covers a timeout, a cancellation and a
            // clean finish alike.
            if (activeSessions.Count > 0)
            {
                _logger.Warning("Timeout waiting for {Count} session(s) to complete, forcing shutdown", activeSessions.Count);
            }
            else
            {
                _logger.Information("All sessions completed, proceeding with shutdown");
            }
        }

        /// <summary>
        /// Idempotent under _sync. The buffer-to-RTP and buffer-to-SIP handlers are attached before
        /// capture-to-buffer, so any packet raised once OnPacket is attached already has its
        /// consumers.
        /// </summary>
        private void WireCapturePipeline()
        {
            lock (_sync)
            {
                if (_pipelineWired)
                {
                    return;
                }

                _services.PacketBuffer.OnRTPPacketReceived += _services.RtpMediaBuffer.BufferRTPPacket;
                _services.PacketBuffer.OnSIPPacketReceived += _services.SipUserAgentServer.BufferSIPPacket;
                _services.PacketCapture.OnPacket += _services.PacketBuffer.BufferPacket;
                _services.PacketCapture.CaptureDeviceStopped += OnCaptureDeviceStopped;
                _pipelineWired = true;
            }
        }

        /// <summary>
        /// Detaches in the reverse order, capture first, so no packet reaches a buffer whose
        /// downstream handlers are gone. It is a no-op when not wired.
        /// </summary>
        private void UnwireCapturePipeline()
        {
            lock (_sync)
            {
                if (!_pipelineWired)
                {
                    return;
                }

                _services.PacketCapture.OnPacket -= _services.PacketBuffer.BufferPacket;
                _services.PacketCapture.CaptureDeviceStopped -= OnCaptureDeviceStopped;
                _services.PacketBuffer.OnRTPPacketReceived -= _services.RtpMediaBuffer.BufferRTPPacket;
                _services.PacketBuffer.OnSIPPacketReceived -= _services.SipUserAgentServer.BufferSIPPacket;
                _pipelineWired = false;
            }
        }

        private void OnCaptureDeviceStopped(object? sender, CaptureDeviceStoppedEventArgs args)
        {
            // Only unexpected stops during live capture matter; expected stops and stops in other
            // modes are ignored.
            if (!args.Unexpected || _captureMode != CaptureMode.Device)
            {
                return;
            }

            lock (_captureDeviceStateSync)
            {
                var previousGeneration = _captureHealthGeneration;
                // During a start or reopen for the current generation the event is buffered and
                // returns without the restart check. The start path then removes that device from
                // its active set.
                if (_captureStartupHealthGeneration == previousGeneration)
                {
                    _captureStopsDuringStartup.Add(args);
                    return;
                }
                RecordCaptureDeviceStopped(args, previousGeneration);
            }
            // A capture restart is requested only when no device is left capturing; losing one of
            // several devices is only recorded.
            if (args.RemainingActiveDevices == 0)
            {
                _captureRestartRequested?.Invoke($"capture stopped on {args.DeviceName}");
            }
        }

        /// <summary>
        /// Read under the device-state lock so it is consistent with the startup-window fields.
        /// </summary>
        private long GetCaptureHealthGeneration()
        {
            lock (_captureDeviceStateSync)
            {
                return _captureHealthGeneration;
            }
        }

        private void SetCaptureHealthGeneration(long generation)
        {
            lock (_captureDeviceStateSync)
            {
                _captureHealthGeneration = generation;
            }
        }

        private void RecordCaptureDeviceStopped(CaptureDeviceStoppedEventArgs args, long healthGeneration)
        {
            // Without a health monitor this is a no-op.
            _captureDeviceHealthMonitor?.RecordCaptureStopped(args.DeviceName, args.Status, args.RemainingActiveDevices, healthGeneration);
        }

        /// <summary>
        /// Closes the stop-buffering window and discards buffered stops, but only when the window
        /// belongs to the given generation.
        /// </summary>
        private void AbandonCaptureStartupPublication(long healthGeneration)
        {
            lock (_captureDeviceStateSync)
            {
                if (_captureStartupHealthGeneration == healthGeneration)
                {
                    _captureStartupHealthGeneration = null;
                    _captureStopsDuringStartup.Clear();
                }
            }
        }

        /// <summary>
        /// Waits for a buffer-processor or observer task to finish, with a bounded timeout so
        /// slow operations don't stall connector shutdown. Cancellation and faults are logged;
        /// a timeout leaves the task running.
        /// </summary>
        internal async Task AwaitTaskSafely(Task? task, string context, PipelineStopReason reason)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                // The delay is not cancelled, so the wait lasts at most 30 seconds whether or not
                // the task finishes.
                var completed = await Task.WhenAny(task, Task.Delay(TaskShutdownTimeout)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, task))
                {
                    _logger.Warning(
                        "{Context} task did not complete within {Timeout}s — proceeding with shutdown",
                        context,
                        TaskShutdownTimeout.TotalSeconds);
                    // If the task eventually faults, log it.
                    _ = task.ContinueWith(
                        t => _logger.Warning(t.Exception, "{Context} task faulted after timeout", context),
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }

                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is always expected at this point because StopAsync cancels the
                // token first; an Unexpected teardown raises it to a warning.
                if (reason == PipelineStopReason.Unexpected)
                {
                    _logger.Warning("{Context} task cancelled during unexpected pipeline teardown", context);
                    return;
                }

                _logger.Debug("{Context} task cancelled", context);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "{Context} task faulted", context);
            }
        }

        /// <summary>
        /// Waits for the health check or monitor task, 30 seconds by default. It logs a timeout,
        /// cancellation or fault and never throws. A task still running after the timeout gets a
        /// continuation that logs it only if it later faults.
        /// </summary>
        internal async Task AwaitDeviceHealthTaskSafely(Task? task, TimeSpan? timeout = null)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                var shutdownTimeout = timeout ?? TaskShutdownTimeout;
                var completed = await Task.WhenAny(task, Task.Delay(shutdownTimeout)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, task))
                {
                    _logger.Warning(
                        "Capture device health monitor did not complete within {Timeout}s — proceeding with shutdown",
                        shutdownTimeout.TotalSeconds);
                    _ = task.ContinueWith(
                        t => _logger.Warning(t.Exception, "Capture device health monitor faulted after shutdown timeout"),
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                    return;
                }

                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("Capture device health monitor cancelled");
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Capture device health monitor faulted during shutdown");
            }
        }
        /// <summary>
        /// Releases internal resources held by the pipeline.
        /// </summary>
        public void Dispose()
        {
            // Only disposes: it neither cancels the sources nor awaits any task. StopAsync
            // tolerates the stop semaphore being disposed concurrently, both when acquiring and
            // when releasing it.
            _captureDeviceHealthCancellation?.Dispose();
            _captureCancellation?.Dispose();
            _captureRestartLock.Dispose();
            _stopLock.Dispose();
        }
    }
}
