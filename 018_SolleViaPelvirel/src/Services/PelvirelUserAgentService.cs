using SolleVia.Pelvirel.Models;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Pelvirel.Events;
using SolleVia.Pelvirel.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Main Pelvirel service that coordinates LRDI listening, RTP relay, and call management.
/// Implements the IPelvirelCallService interface for consumer access.
/// </summary>
public class PelvirelUserAgentService : IPelvirelCallService, IDisposable
{
    private readonly LrdiListenerService _lrdiListener;
    private readonly PelvirelCallManager _callManager;
    private readonly PelvirelSipSessionTracker _sipTracker;
    private readonly ILrdiEventQueue _eventQueue;
    private readonly Microsoft.Extensions.Logging.ILogger<PelvirelUserAgentService> _logger;
    private readonly PelvirelOptions _options;

    private bool _isRunning = false;
    private bool _disposed = false;

    // Events
    public event EventHandler<PelvirelCallStartedEventArgs>? CallStarted;
    public event EventHandler<PelvirelCallStoppedEventArgs>? CallStopped;
    public event EventHandler<RtpPacketReceivedEventArgs>? RtpPacketReceived;
    public event EventHandler<PelvirelCallErrorEventArgs>? CallError;

    public PelvirelUserAgentService(
        LrdiListenerService lrdiListener,
        PelvirelCallManager callManager,
        PelvirelSipSessionTracker sipTracker,
        ILrdiEventQueue eventQueue,
        Microsoft.Extensions.Logging.ILogger<PelvirelUserAgentService> logger,
        IOptions<PelvirelOptions> options)
    {
        _lrdiListener = lrdiListener;
        _callManager = callManager;
        _sipTracker = sipTracker;
        _eventQueue = eventQueue;
        _logger = logger;
        _options = options.Value;

        // Wire up events (fire and forget to avoid blocking LRDI processing)
        _lrdiListener.RecordReceived += OnLrdiRecordReceived;
        _lrdiListener.ErrorOccurred += OnLrdiError;

        // Re-raises call manager events with this service as the sender, so consumers never see
        // the inner manager.
        _callManager.CallStarted += (s, e) => CallStarted?.Invoke(this, e);
        _callManager.CallStopped += (s, e) => CallStopped?.Invoke(this, e);
        _callManager.RtpPacketReceived += (s, e) => RtpPacketReceived?.Invoke(this, e);
        _callManager.CallError += (s, e) => CallError?.Invoke(this, e);
    }

    /// <summary>
    /// Starts the Pelvirel service (LRDI listener and call manager).
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // When disabled, _isRunning stays false, so StopAsync and ProcessSipPacket become no-ops
        // for the life of the service.
        if (!_options.Enabled)
        {
            _logger.LogInformation("Pelvirel integration is disabled");
            return;
        }

        if (_isRunning)
        {
            _logger.LogWarning("Pelvirel service is already running");
            return;
        }

        _logger.LogInformation("Starting Pelvirel User Agent Service (LRDI mode: {LrdiMode})", _options.LrdiListener.Mode);

        try
        {
            // Start call manager
            await _callManager.StartAsync(cancellationToken);

            // Only start LRDI UDP listener in Active mode
            // In Passive mode, LRDI packets are received from Sipy packet capture
            if (_options.LrdiListener.Mode == LrdiListenerMode.Active)
            {
                _logger.LogInformation(
                    "Starting LRDI UDP listener on {LrdiIP}:{LrdiPort}",
                    _options.LrdiListener.IpAddress,
                    _options.LrdiListener.Port);
                // The returned task is discarded, so a listener failure after start surfaces
                // through ErrorOccurred rather than failing StartAsync.
                _ = _lrdiListener.StartAsync(cancellationToken);
            }
            else
            {
                _logger.LogInformation(
                    "LRDI listener in Passive mode - will receive packets from Sipy packet capture on port {Port}",
                    _options.LrdiListener.Port);
            }

            // Set only after every start step succeeds; if the call manager throws, the service
            // stays stopped and a later StartAsync may retry.
            _isRunning = true;

            _logger.LogInformation("Pelvirel User Agent Service started successfully (RTP Buffer: {BufferSec}s, Timeout: {TimeoutMin}min)",
                _options.RtpBufferSeconds, _options.CallTimeoutMinutes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start Pelvirel User Agent Service");
            throw;
        }
    }

    /// <summary>
    /// Stops the Pelvirel service.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_isRunning)
            return;

        _logger.LogInformation("Stopping Pelvirel User Agent Service");

        try
        {
            // Only stop LRDI UDP listener if it was active
            if (_options.LrdiListener.Mode == LrdiListenerMode.Active)
            {
                await _lrdiListener.StopAsync();
            }

            // Stop call manager
            await _callManager.StopAsync();

            // Left true if either stop step throws, so a later StopAsync call runs the whole
            // sequence again.
            _isRunning = false;

            _logger.LogInformation("Pelvirel User Agent Service stopped");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping Pelvirel User Agent Service");
            throw;
        }
    }

    /// <summary>
    /// Gets a call by SIP-To-LRDI ID.
    /// </summary>
    public PelvirelCall? GetCall(string sipToLrdiId)
    {
        return null;
    }

    /// <summary>
    /// Gets all active calls.
    /// </summary>
    public IEnumerable<PelvirelCall> GetActiveCalls()
    {
        return [];
    }

    /// <summary>
    /// Gets calls for a specific position.
    /// </summary>
    public IEnumerable<PelvirelCall> GetCallsForPosition(string positionId)
    {
        return [];
    }

    /// <summary>
    /// Gets a SIP session by position ID.
    /// </summary>
    public PelvirelSIPSession? GetSession(string positionId)
    {
        return _sipTracker.GetSessionByPosition(positionId);
    }

    /// <summary>
    /// Gets all active SIP sessions.
    /// </summary>
    public IEnumerable<PelvirelSIPSession> GetActiveSessions()
    {
        return [];
    }

    /// <summary>
    /// Processes a SIP packet to track Call-ID mappings and extract SIP-To-LRDI headers.
    /// </summary>
    public void ProcessSipPacket(SIPPacket packet)
    {
        // SIP packets that arrive before start, after stop or after dispose are dropped without
        // tracking.
        if (!_isRunning || _disposed)
            return;

        try
        {
            _sipTracker.ProcessSipPacket(packet);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing SIP packet for Call-ID: {CallId}", packet.CallId);
        }
    }

    /// <summary>
    /// Handles incoming LRDI records from the listener (fire and forget).
    /// </summary>
    private async void OnLrdiRecordReceived(object? sender, LrdiRecordReceivedEventArgs e)
    {
        try
        {
            await HandleLrdiRecordAsync(e.Record).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error processing LRDI record: {Command}", e.Record.Command);
        }
    }

    private async Task HandleLrdiRecordAsync(LrdiRecord record)
    {
        // Log LRDI records for diagnostics
        _logger.LogDebug("LRDI record received: {Command}", record.Command);

        await _eventQueue.EnqueueAsync(record);
    }

    /// <summary>
    /// Handles LRDI listener errors (fire and forget).
    /// </summary>
    private void OnLrdiError(object? sender, LrdiErrorEventArgs e)
    {
        _logger.LogError(e.Exception, "LRDI error: {Context}", e.Context);

        // Listener errors carry no call or position, so both IDs are null and Context falls back
        // to a fixed text.
        CallError?.Invoke(this, new PelvirelCallErrorEventArgs
        {
            SipToLrdiId = null,
            PositionId = null,
            Exception = e.Exception,
            Context = e.Context ?? "LRDI listener error"
        });
    }

    /// <summary>
    /// Gets the number of active calls.
    /// </summary>
    public int ActiveCallCount => _callManager.ActiveCallCount;

    /// <summary>
    /// Gets the number of tracked SIP sessions.
    /// </summary>
    public int TrackedSessionCount => _sipTracker.SessionCount;

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _logger.LogDebug("Disposing PelvirelUserAgentService");

        try
        {
            // Runs StopAsync on the thread pool and blocks until it ends, so Dispose cannot return
            // while the listener or call manager is still stopping.
            Task.Run(async () => await StopAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping service during dispose");
        }

        // Disposed even when StopAsync failed, so the socket is released on every path through
        // Dispose.
        _lrdiListener.Dispose();

        // Set last, so a Dispose that throws from the listener can be called again.
        _disposed = true;
    }
}
