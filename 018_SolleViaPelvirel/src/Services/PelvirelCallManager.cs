/*
 * Turns LRDI START, update and STOP records into tracked calls whose RTP audio is captured and, on
 * stop, written out as files. StartAsync runs one background loop that pulls records from the
 * event queue and a periodic timer that force-finalizes calls running too long. A START is
 * correlated with a cached SIP session to get RTP endpoints, then a capture session is created,
 * fed any buffered packets, and started live. Calls and their capture sessions are shared between
 * the loop and the timer, both keyed by SipToLrdiId. FinalizeCall is the single exit path for
 * STOP, timeout and shutdown.
 */
namespace SolleVia.Pelvirel.Services;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.Services;
using SolleVia.Pelvirel.Events;
using SolleVia.Pelvirel.Models;
using SolleVia.Pelvirel.Options;

/// <summary>
/// Manages the lifecycle of Pelvirel calls from LRDI START to STOP.
/// Handles call tracking, RTP capture, audio writing, and LRDI-to-SIP correlation.
/// </summary>
public class PelvirelCallManager
{
    /// <summary>
    /// Source of LRDI records consumed by the background loop started in StartAsync.
    /// </summary>
    private readonly ILrdiEventQueue _eventQueue;
    /// <summary>
    /// Matches an LRDI START record to a SIP session that carries the RTP endpoints and optional
    /// packet buffer.
    /// </summary>
    private readonly PelvirelCorrelationService _correlationService;
    private readonly PelvirelSipSessionTracker _sipTracker;
    private readonly IMediaBuffer _mediaBuffer;
    private readonly ICaptureService _captureService;
    private readonly ILogger<PelvirelCallManager> _logger;
    /// <summary>
    /// Options are read once in the constructor through IOptions.Value.
    /// </summary>
    private readonly PelvirelOptions _options;
    private readonly RTPOptions _rtpOptions;

    /// <summary>
    /// Calls keyed by SipToLrdiId, from the moment HandleLrdiStart tracks them until FinalizeCall
    /// removes them; read by the timer thread as well as the processing loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, PelvirelCall> _activeCalls = new();
    /// <summary>
    /// Capture session per call under the same key as _activeCalls; FinalizeCall removes it with
    /// TryRemove, so stopping and disposing happen at most once per call.
    /// </summary>
    private readonly ConcurrentDictionary<string, PelvirelRtpCaptureSession> _captureSessions = new();
    /// <summary>
    /// Periodic timer created in StartAsync and disposed first in StopAsync.
    /// </summary>
    private System.Threading.Timer? _timeoutTimer;
    private Task? _processingTask;
    /// <summary>
    /// Linked to the caller's token in StartAsync, so either that token or StopAsync ends the
    /// processing loop.
    /// </summary>
    private CancellationTokenSource? _processingCts;

    /// <summary>
    /// Event raised when a Pelvirel call starts.
    /// </summary>
    public event EventHandler<PelvirelCallStartedEventArgs>? CallStarted;

    /// <summary>
    /// Event raised when a Pelvirel call stops.
    /// </summary>
    public event EventHandler<PelvirelCallStoppedEventArgs>? CallStopped;

    /// <summary>
    /// Event raised when an RTP packet is received and decoded.
    /// </summary>
    public event EventHandler<RtpPacketReceivedEventArgs>? RtpPacketReceived;

    /// <summary>
    /// Event raised when an error occurs processing a call.
    /// </summary>
    public event EventHandler<PelvirelCallErrorEventArgs>? CallError;

    /// <summary>
    /// Only stores dependencies; nothing runs until StartAsync is called.
    /// </summary>
    public PelvirelCallManager(
        ILrdiEventQueue eventQueue,
        PelvirelCorrelationService correlationService,
        PelvirelSipSessionTracker sipTracker,
        IMediaBuffer mediaBuffer,
        ICaptureService captureService,
        ILogger<PelvirelCallManager> logger,
        IOptions<PelvirelOptions> options,
        IOptions<RTPOptions> rtpOptions)
    {
        _eventQueue = eventQueue;
        _correlationService = correlationService;
        _sipTracker = sipTracker;
        _mediaBuffer = mediaBuffer;
        _captureService = captureService;
        _logger = logger;
        // Unwrapped once here, so option values in effect at construction apply for the lifetime
        // of this instance.
        _options = options.Value;
        _rtpOptions = rtpOptions.Value;
    }

    /// <summary>
    /// Starts the call manager and begins processing LRDI events.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Starting Pelvirel Call Manager - TimeoutCheckInterval: {IntervalSeconds}s, CallTimeout: {TimeoutMinutes}min, AudioOutput: {AudioEnabled}, RtpEvents: {RtpEventsEnabled}",
            _options.TimeoutCheckIntervalSeconds,
            _options.CallTimeoutMinutes,
            _options.EnableAudioFileOutput,
            _options.EnableRtpEventEmission);

        // Start LRDI event processing loop
        _processingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The loop runs on the thread pool and StartAsync returns at once; if the token is already
        // cancelled the task never runs and StopAsync later sees an OperationCanceledException
        // from awaiting it.
        _processingTask = Task.Run(() => ProcessLrdiEventsAsync(_processingCts.Token), _processingCts.Token);
        _logger.LogDebug(
            "LRDI event processing task created - TaskId: {TaskId}",
            _processingTask.Id);

        // Start timeout checking timer
        var timeoutInterval = TimeSpan.FromSeconds(_options.TimeoutCheckIntervalSeconds);
        // The first check fires one interval after start and then every interval; callbacks run on
        // thread-pool threads, independently of the processing loop.
        _timeoutTimer = new System.Threading.Timer(CheckForTimedOutCalls, null, timeoutInterval, timeoutInterval);
        _logger.LogDebug(
            "Call timeout timer started - Interval: {Interval}",
            timeoutInterval);

        _logger.LogInformation("Pelvirel Call Manager started successfully");

        // Nothing here awaits, so a completed task is returned once the loop and timer are
        // scheduled.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the call manager and finalizes any active calls.
    /// </summary>
    public async Task StopAsync()
    {
        // Captured before shutdown so the warning below reports how many calls were still open
        // when stopping began.
        var activeCallCount = _activeCalls.Count;
        _logger.LogInformation(
            "Stopping Pelvirel Call Manager - ActiveCalls: {ActiveCount}, CaptureSessions: {SessionCount}",
            activeCallCount,
            _captureSessions.Count);

        // Stop timeout timer
        if (_timeoutTimer != null)
        {
            _logger.LogDebug("Disposing timeout timer");
            // Disposing the timer first, and awaiting it, means no timeout check is still running
            // or starts while the remaining calls are force-finalized below.
            await _timeoutTimer.DisposeAsync();
            _timeoutTimer = null;
        }

        // Stop event processing
        _processingCts?.Cancel();
        // Cancellation wakes the loop out of DequeueAsync; the loop then exits by catching
        // OperationCanceledException.
        _logger.LogDebug("Cancellation requested for LRDI event processing");

        // Wait for processing task to complete
        if (_processingTask != null && _processingCts != null)
        {
            try
            {
                // Awaiting the loop before the force-finalize pass means no START can add a new
                // call while the calls below are being closed.
                await _processingTask;
                _logger.LogDebug("LRDI event processing task completed");
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("LRDI event processing task cancelled");
                // Expected when cancellation token is triggered
            }
        }

        // Finalize any remaining active calls
        if (activeCallCount > 0)
        {
            _logger.LogWarning(
                "Force-finalizing {Count} active call(s) during shutdown",
                activeCallCount);
        }

        // Enumerating a ConcurrentDictionary does not throw when FinalizeCall removes entries
        // during the pass; a failure on one call is logged and the rest still get finalized.
        foreach (var call in _activeCalls.Values)
        {
            try
            {
                // Shutdown finalizes through the same path as a timeout, so CallStopped reports
                // TimedOut as true and carries no stop record.
                ForceFinalizeCall(call);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error force-finalizing call {SipToLrdiId}",
                    call.SipToLrdiId);
            }
        }

        _logger.LogInformation("Pelvirel Call Manager stopped");
    }

    /// <summary>
    /// Main loop that processes LRDI events from the queue.
    /// </summary>
    private async Task ProcessLrdiEventsAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("LRDI event processing task started");

        // Records are handled one at a time on this task, so START, STOP and update handling never
        // overlap each other; only the timer callback runs concurrently.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Blocks until a record arrives or the token is cancelled; a null result is
                // skipped rather than treated as end of stream.
                var record = await _eventQueue.DequeueAsync(cancellationToken);

                if (record == null)
                {
                    _logger.LogTrace("Dequeued null LRDI record, continuing");
                    continue;
                }

                _logger.LogDebug(
                    "Dequeued LRDI record - Command: {Command}, SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}",
                    record.Command,
                    record.SipToLrdiId ?? "null",
                    record.PositionId ?? "null");

                // Every command not listed below is dropped with a trace entry.
                switch (record.Command)
                {
                    case LrdiCommand.Start:
                        HandleLrdiStart(record);
                        break;

                    case LrdiCommand.Stop:
                        HandleLrdiStop(record);
                        break;

                    // All four update kinds are handled alike: appended to the active call's
                    // update list for the metadata file.
                    case LrdiCommand.TextRecv:
                    case LrdiCommand.TextSent:
                    case LrdiCommand.LocationUpdate:
                    case LrdiCommand.CallbackNumber:
                        HandleLrdiUpdate(record);
                        break;

                    default:
                        _logger.LogTrace(
                            "Ignoring LRDI command: {Command} (not Start/Stop/Update)",
                            record.Command);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("LRDI event processing cancelled");
                break; // Expected when shutting down
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop continues with the next record, so one
                // bad record does not stop event processing; the command is shown only if the
                // exception's Data holds a Command entry.
                _logger.LogError(ex,
                    "Error processing LRDI event - Command: {Command}",
                    ex.Data.Contains("Command") ? ex.Data["Command"] : "unknown");
            }
        }

        _logger.LogDebug("LRDI event processing task stopped");
    }

    /// <summary>
    /// Handles LRDI Start command by creating a new call and starting capture.
    /// </summary>
    private void HandleLrdiStart(LrdiRecord record)
    {
        // Without a SipToLrdiId there is no key to track the call under; this case returns without
        // raising CallError.
        if (string.IsNullOrWhiteSpace(record.SipToLrdiId))
        {
            _logger.LogWarning(
                "LRDI START missing SipToLrdiId — cannot start call. " +
                "PositionId: {PositionId}, PositionName: {PositionName}. " +
                "The Pelvirel LRDI stream did not include a MaxCT-GUID for this call record",
                record.PositionId ?? "null",
                record.PositionName ?? "null");
            return;
        }

        // Redact PII before logging
        var redactedUserName = SolleVia.Pelvirel.Utilities.PiiRedactor.RedactSensitive(record.UserName);
        var redactedAni = SolleVia.Pelvirel.Utilities.PiiRedactor.RedactSensitive(record.Ani);
        var redactedCallerName = SolleVia.Pelvirel.Utilities.PiiRedactor.RedactSensitive(record.CallerName);
        var redactedAliAddress = SolleVia.Pelvirel.Utilities.PiiRedactor.RedactSensitive(record.AliAddress);

        _logger.LogInformation(
            "Processing LRDI START - SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}, PositionName: {PositionName}, UserName: {UserName}, ANI: {Ani}, CallerName: {CallerName}, Address: {Address}",
            record.SipToLrdiId,
            record.PositionId ?? "null",
            record.PositionName ?? "null",
            redactedUserName ?? "null",
            redactedAni ?? "null",
            redactedCallerName ?? "null",
            redactedAliAddress ?? "null");

        // Check if call already active
        if (_activeCalls.ContainsKey(record.SipToLrdiId))
        {
            // A repeated START for a tracked id leaves the existing call and its capture
            // untouched; because START handling is sequential, this check and the later insert
            // cannot interleave with another START.
            _logger.LogWarning(
                "LRDI START for already active call: {SipToLrdiId} - Ignoring duplicate",
                record.SipToLrdiId);
            return;
        }

        try
        {
            // Correlate with SIP session for RTP endpoint info
            _logger.LogDebug(
                "Attempting SIP correlation for SipToLrdiId: {SipToLrdiId}",
                record.SipToLrdiId);

            // Correlation decides whether a call can start at all; on failure nothing has been
            // allocated yet, so only CallError is raised.
            var correlation = _correlationService.CorrelateWithSip(record);
            if (!correlation.Success)
            {
                _logger.LogWarning(
                    "Cannot correlate LRDI START for {SipToLrdiId}: {Reason} (Method: {Method})",
                    record.SipToLrdiId,
                    correlation.Reason,
                    correlation.Method);

                // Subscribers get the correlation reason as the context, or "Unknown" when none
                // was given.
                OnCallError(record.SipToLrdiId, record.PositionId, new InvalidOperationException("Correlation failed"), correlation.Reason ?? "Unknown");
                return;
            }

            // A successful correlation is taken to carry a session, hence the null-forgiving
            // access.
            var session = correlation.Session!;
            _logger.LogInformation(
                "SIP correlation successful - SipToLrdiId: {SipToLrdiId}, Method: {Method}, SipCallId: {SipCallId}",
                record.SipToLrdiId,
                correlation.Method,
                session.SipCallId ?? "null");

            // Check if session has RTP endpoint info
            if (session.FromEndpoint == null || session.ToEndpoint == null)
            {
                // Both directions are needed to start capture; the check runs before any capture
                // storage is allocated.
                _logger.LogWarning(
                    "SIP session for callid {SipCallId} is missing RTP endpoint information - FromEndpoint: {FromExists}, ToEndpoint: {ToExists}",
                    session.SipCallId,
                    session.FromEndpoint != null,
                    session.ToEndpoint != null);

                OnCallError(record.SipToLrdiId, record.PositionId, new InvalidOperationException("Missing RTP endpoint information"), "No SDP data cached");
                return;
            }

            _logger.LogDebug(
                "RTP endpoints available - From: {FromIp}:{FromPort} (Codec: {FromCodec}), To: {ToIp}:{ToPort} (Codec: {ToCodec})",
                session.FromEndpoint.IpAddress,
                session.FromEndpoint.Port,
                session.FromEndpoint.Codec ?? "unknown",
                session.ToEndpoint.IpAddress,
                session.ToEndpoint.Port,
                session.ToEndpoint.Codec ?? "unknown");

            // Allocate capture storage
            _logger.LogDebug(
                "Allocating capture storage for SipToLrdiId: {SipToLrdiId}",
                record.SipToLrdiId);

            // Capture storage is allocated per call under the SipToLrdiId and later receives the
            // audio and metadata files.
            var captureHandle = _captureService.StartCapture(record.SipToLrdiId);

            // Create call object
            var call = new PelvirelCall
            {
                SipToLrdiId = record.SipToLrdiId,
                PositionId = record.PositionId ?? session.PositionId ?? "Unknown",
                SipCallId = session.SipCallId,
                StartTime = DateTime.UtcNow,
                StartRecord = record,
                FromEndpoint = session.FromEndpoint,
                ToEndpoint = session.ToEndpoint,
                CaptureHandle = captureHandle,
                Status = PelvirelCallStatus.Starting,
                Updates = new List<LrdiRecord>()
            };

            // PositionId above prefers the LRDI record, then the SIP session, then "Unknown"; for
            // example a null record value with session value "7" gives "7", and both null give
            // "Unknown".
            _logger.LogDebug(
                "Created PelvirelCall object - SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}, Status: {Status}",
                call.SipToLrdiId,
                call.PositionId,
                call.Status);

            // Create RTP capture session
            var captureSession = new PelvirelRtpCaptureSession(
                call,
                _mediaBuffer,
                _logger,
                _rtpOptions);

            // Subscribe to RTP packet events and forward them
            if (_options.EnableRtpEventEmission)
            {
                // The handler forwards packets from the capture session with this manager as
                // sender; subscribing before the replay below means any event raised during replay
                // is forwarded too.
                captureSession.RtpPacketReceived += (sender, e) =>
                {
                    RtpPacketReceived?.Invoke(this, e);
                };
                _logger.LogDebug(
                    "Subscribed to RTP packet events for call {SipToLrdiId}",
                    call.SipToLrdiId);
            }

            // Replay buffered RTP packets if available
            if (session.RtpBuffer != null)
            {
                // Buffered packets are those kept for the SIP session before the START arrived;
                // they are handed to the capture session before live capture begins.
                var bufferedPackets = session.RtpBuffer.GetAllPackets();
                _logger.LogInformation(
                    "Replaying {Count} buffered RTP packet(s) for call {SipToLrdiId} (Buffer duration: {BufferDuration}s)",
                    bufferedPackets.Count,
                    call.SipToLrdiId,
                    _options.RtpBufferSeconds);

                captureSession.ReplayBufferedPackets(bufferedPackets);

                _logger.LogDebug(
                    "Completed replay of buffered RTP packets for call {SipToLrdiId}",
                    call.SipToLrdiId);
            }
            else
            {
                _logger.LogDebug(
                    "No RTP buffer available for call {SipToLrdiId} - starting with live capture only",
                    call.SipToLrdiId);
            }

            // Start live RTP capture
            _logger.LogDebug(
                "Starting live RTP capture for call {SipToLrdiId}",
                call.SipToLrdiId);

            // If live capture fails to start, the capture session is disposed before the exception
            // reaches the outer catch, and the call is never added to either dictionary.
            try
            {
                captureSession.StartCapture(call.FromEndpoint, call.ToEndpoint);
            }
            catch
            {
                // Rethrowing keeps the original exception, which the outer catch reports through
                // CallError.
                captureSession.Dispose();
                throw;
            }

            // Track active call
            _activeCalls[call.SipToLrdiId] = call;
            // The call and its capture session are stored only after capture is running, so
            // FinalizeCall always finds both for a call that reached this point.
            _captureSessions[call.SipToLrdiId] = captureSession;

            // Handle existing active call on this session (dual-listener race condition guard)
            if (session.ActiveCall != null)
            {
                // Another call already linked to this SIP session is only unlinked here; it stays
                // in _activeCalls and is closed by its own STOP or by the timeout.
                _logger.LogWarning(
                    "Session already has ActiveCall when starting new call - Old SipToLrdiId: {OldId}, New SipToLrdiId: {NewId}, CallId: {CallId}",
                    session.ActiveCall.SipToLrdiId,
                    call.SipToLrdiId,
                    session.SipCallId);
                session.ActiveCall = null;
            }

            // Linking the session to the call lets code holding the session reach the call that
            // owns it.
            session.ActiveCall = call;

            // Update status
            call.Status = PelvirelCallStatus.Active;
            // Until this point the call is in Starting status and already visible to the timer;
            // FinalizeCall accepts a call in that status.
            _logger.LogDebug(
                "Call status updated to Active - SipToLrdiId: {SipToLrdiId}, TotalActiveCalls: {ActiveCount}",
                call.SipToLrdiId,
                _activeCalls.Count);

            _logger.LogInformation(
                "Call started successfully - SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}, Correlation: {Method}, ActiveCalls: {ActiveCount}",
                call.SipToLrdiId,
                call.PositionId,
                correlation.Method,
                _activeCalls.Count);

            // Emit call started event
            CallStarted?.Invoke(this, new PelvirelCallStartedEventArgs
            {
                SipToLrdiId = call.SipToLrdiId,
                PositionId = call.PositionId,
                LrdiStartRecord = record,
                FromEndpoint = call.FromEndpoint,
                ToEndpoint = call.ToEndpoint,
                StartTime = call.StartTime
            });
        }
        catch (Exception ex)
        {
            // Also catches exceptions from CallStarted handlers, so a failing subscriber produces
            // a CallError even though the call stays active.
            _logger.LogError(ex,
                "Error handling LRDI START for {SipToLrdiId}",
                record.SipToLrdiId);

            OnCallError(record.SipToLrdiId, record.PositionId, ex, "Error starting call");
        }
    }

    /// <summary>
    /// Handles LRDI Stop command by finalizing the call and writing audio files.
    /// </summary>
    private void HandleLrdiStop(LrdiRecord record)
    {
        // A STOP without an id cannot be matched and is dropped with a warning.
        if (string.IsNullOrWhiteSpace(record.SipToLrdiId))
        {
            _logger.LogWarning("LRDI STOP missing SipToLrdiId");
            return;
        }

        // A STOP for an unknown id, for example one whose START failed correlation or that already
        // timed out, is logged and ignored.
        if (!_activeCalls.TryGetValue(record.SipToLrdiId, out var call))
        {
            _logger.LogWarning(
                "LRDI STOP for unknown call: {SipToLrdiId} - Call may have already ended or never started",
                record.SipToLrdiId);
            return;
        }

        // Duration here is only for the log line; FinalizeCall computes its own from the recorded
        // stop time.
        var duration = DateTime.UtcNow - call.StartTime;
        _logger.LogInformation(
            "Processing LRDI STOP - SipToLrdiId: {SipToLrdiId}, PositionId: {PositionId}, Duration: {Duration:hh\\:mm\\:ss}, Status: {Status}",
            call.SipToLrdiId,
            call.PositionId,
            duration,
            call.Status);

        try
        {
            // Passing the STOP record makes it part of the metadata file and of the CallStopped
            // event.
            FinalizeCall(call, record, timedOut: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error handling LRDI STOP for {SipToLrdiId}",
                record.SipToLrdiId);

            OnCallError(record.SipToLrdiId, call.PositionId, ex, "Error stopping call");
        }
    }

    /// <summary>
    /// Handles LRDI update records (TextRecv, TextSent, LocationUpdate, CallbackNumber).
    /// </summary>
    private void HandleLrdiUpdate(LrdiRecord record)
    {
        // Updates need an id to reach a call; ones without it are dropped at trace level.
        if (string.IsNullOrWhiteSpace(record.SipToLrdiId))
        {
            _logger.LogTrace(
                "LRDI UPDATE missing SipToLrdiId - Command: {Command}",
                record.Command);
            return;
        }

        // Only tracked calls collect updates, so an update arriving before its START or after its
        // STOP is lost.
        if (_activeCalls.TryGetValue(record.SipToLrdiId, out var call))
        {
            // Updates keep arrival order and are written out in that order in the metadata file.
            call.Updates.Add(record);
            _logger.LogDebug(
                "Added LRDI update to call {SipToLrdiId} - Command: {Command}, UpdateCount: {UpdateCount}",
                record.SipToLrdiId,
                record.Command,
                call.Updates.Count);
        }
        else
        {
            _logger.LogTrace(
                "LRDI UPDATE for inactive call {SipToLrdiId} - Command: {Command} (ignoring)",
                record.SipToLrdiId,
                record.Command);
        }
    }

    /// <summary>
    /// Finalizes a call by stopping capture, writing audio files, and emitting stop event.
    /// </summary>
    private void FinalizeCall(PelvirelCall call, LrdiRecord? stopRecord, bool timedOut)
    {
        // STOP handling and the timeout timer can reach this method for the same call at once; the
        // lock makes the check-and-set of the status atomic so only the first caller goes on to
        // finalize.
        lock (call)
        {
            // Returning here makes a second finalization request a no-op, for example a STOP
            // arriving while the timer is already closing the call.
            if (call.Status == PelvirelCallStatus.Stopping || call.Status == PelvirelCallStatus.Completed)
            {
                return;
            }

            call.Status = PelvirelCallStatus.Stopping;
        }
        // Set outside the lock, which is enough because only the caller that moved the status to
        // Stopping reaches this line.
        call.StopTime = DateTime.UtcNow;
        call.StopRecord = stopRecord;

        var duration = call.StopTime.Value - call.StartTime;
        _logger.LogInformation(
            "Finalizing call {SipToLrdiId} - Duration: {Duration:hh\\:mm\\:ss}, TimedOut: {TimedOut}, Updates: {UpdateCount}, AudioOutput: {AudioEnabled}",
            call.SipToLrdiId,
            duration,
            timedOut,
            call.Updates.Count,
            _options.EnableAudioFileOutput);

        // Collects the names of files written, which CallStopped reports; it stays empty when
        // audio output is disabled or both streams are empty.
        var audioFilePaths = new List<string>();
        var totalBytesWritten = 0L;

        // Stop capture session
        if (_captureSessions.TryRemove(call.SipToLrdiId, out var captureSession))
        {
            _logger.LogDebug(
                "Stopping RTP capture session for call {SipToLrdiId}",
                call.SipToLrdiId);

            // Capture is stopped before the audio is finalized, so no packet is added while the
            // streams are read out.
            captureSession.StopCapture();

            // Finalize audio streams - only write if file output is enabled
            if (_options.EnableAudioFileOutput)
            {
                _logger.LogDebug(
                    "Finalizing audio streams for call {SipToLrdiId}",
                    call.SipToLrdiId);

                // FinalizeAudio yields one stream per direction; both are disposed in the finally
                // block below whether or not writing succeeds.
                var (fromAudio, toAudio) = captureSession.FinalizeAudio();

                // The metadata file is written only on this path, so with audio output disabled or
                // no capture session, no metadata file is produced either.
                try
                {
                    // Write FROM audio
                    if (fromAudio.Length > 0 && call.CaptureHandle != null)
                    {
                        // File names combine the call id, position and direction; for id "abc" and
                        // position "P1" this gives "abc-P1-from.mulaw" and "abc-P1-to.mulaw".
                        var fromFileName = $"{call.SipToLrdiId}-{call.PositionId}-from.mulaw";
                        using (var stream = call.CaptureHandle.AddVoipFile(fromFileName))
                        {
                            fromAudio.CopyTo(stream);
                            audioFilePaths.Add(fromFileName);
                            totalBytesWritten += fromAudio.Length;

                            _logger.LogInformation(
                                "Wrote FROM audio: {FileName} ({Size} bytes)",
                                fromFileName,
                                fromAudio.Length);
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "FROM audio stream is empty for call {SipToLrdiId} - no FROM audio written",
                            call.SipToLrdiId);
                    }

                    // Write TO audio
                    if (toAudio.Length > 0 && call.CaptureHandle != null)
                    {
                        var toFileName = $"{call.SipToLrdiId}-{call.PositionId}-to.mulaw";
                        using (var stream = call.CaptureHandle.AddVoipFile(toFileName))
                        {
                            toAudio.CopyTo(stream);
                            audioFilePaths.Add(toFileName);
                            totalBytesWritten += toAudio.Length;

                            _logger.LogInformation(
                                "Wrote TO audio: {FileName} ({Size} bytes)",
                                toFileName,
                                toAudio.Length);
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "TO audio stream is empty for call {SipToLrdiId} - no TO audio written",
                            call.SipToLrdiId);
                    }

                    // Write LRDI metadata file
                    WriteLrdiMetadata(call);
                }
                finally
                {
                    // Disposal happens even if a file write throws; that exception then propagates
                    // to the caller of FinalizeCall.
                    fromAudio.Dispose();
                    toAudio.Dispose();
                }
            }
            else
            {
                _logger.LogDebug(
                    "Audio file output disabled - not writing audio files for call {SipToLrdiId}",
                    call.SipToLrdiId);
            }

            // The capture session is disposed after its audio has been consumed, and only on the
            // path that removed it from _captureSessions.
            captureSession.Dispose();

            _logger.LogDebug(
                "RTP capture session disposed for call {SipToLrdiId}",
                call.SipToLrdiId);
        }
        else
        {
            // Reaching here means the call was tracked without a capture session, so no files are
            // written and CallStopped lists none.
            _logger.LogWarning(
                "No RTP capture session found for call {SipToLrdiId} during finalization",
                call.SipToLrdiId);
        }

        // Update call status
        call.Status = PelvirelCallStatus.Completed;

        // Emit call stopped event
        CallStopped?.Invoke(this, new PelvirelCallStoppedEventArgs
        {
            SipToLrdiId = call.SipToLrdiId,
            PositionId = call.PositionId,
            LrdiStopRecord = stopRecord,
            StartTime = call.StartTime,
            StopTime = call.StopTime ?? DateTime.UtcNow,
            Duration = (call.StopTime ?? DateTime.UtcNow) - call.StartTime,
            AudioFilePaths = audioFilePaths.ToArray(),
            TimedOut = timedOut
        });

        // Remove from active calls
        _activeCalls.TryRemove(call.SipToLrdiId, out _);

        // Status was set to Completed before CallStopped was raised and the call removed from
        // _activeCalls only afterwards, so event handlers still see it counted in ActiveCallCount.
        _logger.LogInformation(
            "Call finalized successfully - SipToLrdiId: {SipToLrdiId}, FilesWritten: {FileCount}, TotalBytes: {TotalBytes}, RemainingActiveCalls: {ActiveCount}",
            call.SipToLrdiId,
            audioFilePaths.Count,
            totalBytesWritten,
            _activeCalls.Count);
    }

    /// <summary>
    /// Forcefully finalizes a call (used during shutdown or timeout).
    /// </summary>
    private void ForceFinalizeCall(PelvirelCall call)
    {
        // Used both for shutdown and for calls over the timeout threshold.
        _logger.LogWarning(
            "Force finalizing call {SipToLrdiId}",
            call.SipToLrdiId);

        // No stop record exists on this path, so StopRecord and the event's LrdiStopRecord are
        // null.
        FinalizeCall(call, null, timedOut: true);
    }

    /// <summary>
    /// Writes LRDI metadata to JSON file.
    /// </summary>
    private void WriteLrdiMetadata(PelvirelCall call)
    {
        // Failures here are logged and swallowed, so audio files already written stay and
        // finalization continues.
        try
        {
            _logger.LogDebug(
                "Writing LRDI metadata for call {SipToLrdiId}",
                call.SipToLrdiId);

            // The anonymous object's member names become the JSON property names; Duration is null
            // only when StopTime has no value, which FinalizeCall sets before calling this.
            var metadata = new
            {
                call.SipToLrdiId,
                call.PositionId,
                call.SipCallId,
                call.StartTime,
                call.StopTime,
                Duration = call.StopTime.HasValue ? (call.StopTime.Value - call.StartTime).ToString(@"hh\:mm\:ss") : null,
                call.StartRecord,
                call.StopRecord,
                call.Updates,
                UpdateCount = call.Updates.Count
            };

            // Indented output keeps the metadata file human-readable.
            var json = System.Text.Json.JsonSerializer.Serialize(metadata, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Named by call id alone, for example "abc.lrdi.json", unlike the audio files, which
            // also carry the position.
            var fileName = $"{call.SipToLrdiId}.lrdi.json";
            // The file is created through the same capture handle as the audio files, so all of a
            // call's outputs sit in its capture storage.
            using var stream = call.CaptureHandle.AddVoipFile(fileName);
            using var writer = new StreamWriter(stream);
            writer.Write(json);

            _logger.LogInformation(
                "Wrote LRDI metadata: {FileName} ({Size} bytes, {UpdateCount} update(s))",
                fileName,
                writer.BaseStream.Length,
                call.Updates.Count);
        }
        catch (Exception ex)
        {
            // Errors are not reported through CallError; only the log shows a missing metadata
            // file.
            _logger.LogError(ex,
                "Error writing LRDI metadata for call {SipToLrdiId}",
                call.SipToLrdiId);
        }
    }

    /// <summary>
    /// Timer callback that checks for calls that have exceeded the timeout threshold.
    /// </summary>
    private void CheckForTimedOutCalls(object? state)
    {
        // The outer catch keeps exceptions inside the callback, since an unhandled exception on a
        // timer thread would end the process.
        try
        {
            var now = DateTime.UtcNow;
            // With CallTimeoutMinutes of 60, a call started 61 minutes ago exceeds the threshold;
            // one started exactly 60 minutes ago does not, because the comparison below is strict.
            var timeout = TimeSpan.FromMinutes(_options.CallTimeoutMinutes);
            var activeCount = _activeCalls.Count;

            _logger.LogTrace(
                "Checking for timed-out calls - ActiveCalls: {ActiveCount}, Timeout: {TimeoutMinutes}min",
                activeCount,
                _options.CallTimeoutMinutes);

            // The list is a snapshot taken with a single "now", so finalizing and removing calls
            // in the loop below does not change what is being iterated.
            var timedOutCalls = _activeCalls.Values
                .Where(call => (now - call.StartTime) > timeout)
                .ToList();

            if (timedOutCalls.Count > 0)
            {
                _logger.LogWarning(
                    "Found {TimedOutCount} timed-out call(s) out of {ActiveCount} active call(s) - Timeout threshold: {TimeoutMinutes}min",
                    timedOutCalls.Count,
                    activeCount,
                    _options.CallTimeoutMinutes);
            }

            // Each call is finalized separately, so an error on one does not stop the others from
            // being closed.
            foreach (var call in timedOutCalls)
            {
                try
                {
                    var callDuration = now - call.StartTime;
                    _logger.LogWarning(
                        "Call {SipToLrdiId} timed out - Duration: {Duration:hh\\:mm\\:ss}, Threshold: {Timeout}min, PositionId: {PositionId}, Status: {Status}",
                        call.SipToLrdiId,
                        callDuration,
                        _options.CallTimeoutMinutes,
                        call.PositionId,
                        call.Status);

                    // A call that a concurrent STOP is already finalizing is skipped inside
                    // FinalizeCall by the status check.
                    ForceFinalizeCall(call);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Error finalizing timed-out call {SipToLrdiId}",
                        call.SipToLrdiId);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors outside the per-call loop, such as when building the snapshot, land here and
            // wait for the next tick.
            _logger.LogError(ex, "Error in timeout check timer");
        }
    }

    /// <summary>
    /// Raises the CallError event.
    /// </summary>
    private void OnCallError(string? sipToLrdiId, string? positionId, Exception exception, string context)
    {
        // Handlers run synchronously on the thread that hit the error, either the processing loop
        // or, for the STOP path, the same loop thread.
        CallError?.Invoke(this, new PelvirelCallErrorEventArgs
        {
            SipToLrdiId = sipToLrdiId,
            PositionId = positionId,
            Exception = exception,
            Context = context
        });
    }

    /// <summary>
    /// Gets the number of currently active calls.
    /// </summary>
    public int ActiveCallCount => _activeCalls.Count;
}
