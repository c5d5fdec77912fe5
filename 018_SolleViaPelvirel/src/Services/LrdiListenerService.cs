using SolleVia.Pelvirel.Models;
using SolleVia.Pelvirel.Options;
using SolleVia.Pelvirel.Parsing;
using SolleVia.Pelvirel.Utilities;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Service for managing LRDI UDP listener lifecycle and packet processing
/// </summary>
public sealed class LrdiListenerService : IDisposable
{
    private readonly ILogger<LrdiListenerService> _logger;
    private readonly LrdiParser _parser;
    private readonly LrdiListenerOptions _options;
    private UdpClient? _udpClient;
    private CancellationTokenSource? _listenerCts;
    private Task? _listenerTask;
    private bool _disposed;

    /// <summary>
    /// Event raised when an LRDI record is successfully parsed and ready for processing
    /// </summary>
    /// <remarks>
    /// Subscribers should handle this event to dispatch LRDI events to the SIP router.
    /// </remarks>
    public event EventHandler<LrdiRecordReceivedEventArgs>? RecordReceived;

    /// <summary>
    /// Event raised when an error occurs during LRDI processing
    /// </summary>
    public event EventHandler<LrdiErrorEventArgs>? ErrorOccurred;

    /// <summary>
    /// Guards _udpClient, _listenerTask and _listenerCts so that start, stop and the receive loop
    /// see a consistent pair of client and task.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Initializes a new instance of the LrdiListenerService
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="parser">LRDI parser instance</param>
    /// <param name="options">LRDI listener options</param>
    public LrdiListenerService(
        ILogger<LrdiListenerService> logger,
        LrdiParser parser,
        LrdiListenerOptions options)
    {
        _logger = logger;
        _parser = parser;
        _options = options;
    }

    /// <summary>
    /// Starts the UDP listener and begins processing incoming LRDI packets
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for stopping the listener</param>
    /// <returns>Task representing the listener lifecycle</returns>
    /// <exception cref="InvalidOperationException">Thrown when listener is already running</exception>
    /// <exception cref="SocketException">Thrown when UDP socket binding fails</exception>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // Only one listener task may exist at a time; a second start without a stop throws
            // instead of binding the port twice.
            if (_listenerTask != null)
            {
                throw new InvalidOperationException("LRDI listener is already running.");
            }

            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(LrdiListenerService));
            }

            // Create and configure UDP client
            try
            {
                var endpoint = new IPEndPoint(IPAddress.Parse(_options.IpAddress), _options.Port);
                _udpClient = new UdpClient(endpoint);
                // Sized to hold ten maximum-size packets so short bursts are not dropped by the
                // socket while a packet is being processed; with a MaxPacketSize of 8192 this asks
                // for 81920 bytes.
                _udpClient.Client.ReceiveBufferSize = _options.MaxPacketSize * 10; // Generous buffer

                _logger.LogDebug(
                    "Set UDP socket ReceiveBufferSize to {BufferSize} bytes",
                    _udpClient.Client.ReceiveBufferSize);

                _logger.LogInformation(
                    "LRDI UDP listener started successfully on {IpAddress}:{Port} (MaxPacketSize: {MaxPacketSize})",
                    _options.IpAddress,
                    _options.Port,
                    _options.MaxPacketSize);
            }
            catch (SocketException ex)
            {
                _logger.LogError(ex,
                    "Socket error starting LRDI UDP listener on {IpAddress}:{Port} - ErrorCode: {ErrorCode}, Message: {Message}",
                    _options.IpAddress,
                    _options.Port,
                    ex.SocketErrorCode,
                    ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to start LRDI UDP listener on {IpAddress}:{Port}",
                    _options.IpAddress,
                    _options.Port);
                throw;
            }

            // Create cancellation token source for listener
            _listenerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Start listener task
            _listenerTask = Task.Run(() => ListenAsync(_listenerCts.Token));

            _logger.LogDebug(
                "LRDI listener task started - TaskId: {TaskId}",
                _listenerTask.Id);

            // The returned task completes when the loop exits, whether through cancellation,
            // closing the socket or the caller's token.
            return _listenerTask;
        }
    }

    /// <summary>
    /// Stops the UDP listener gracefully
    /// </summary>
    /// <returns>Task representing the stop operation</returns>
    public async Task StopAsync()
    {
        Task listenerTask;
        CancellationTokenSource? ctsToCancel;

        lock (_sync)
        {
            if (_listenerTask == null)
            {
                return; // Already stopped
            }

            // The task and token source are copied under the lock and the lock is released before
            // awaiting, so the loop can still take the lock to read the client while shutting
            // down.
            listenerTask = _listenerTask;
            ctsToCancel = _listenerCts;

            // Clear the token source reference before awaiting
            _listenerCts = null;
        }

        _logger.LogInformation("Stopping LRDI UDP listener...");

        // Cancel the listener
        ctsToCancel?.Cancel();

        try
        {
            // Awaited before the client is closed, so the loop leaves through cancellation rather
            // than through a disposed socket.
            await listenerTask;
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation is requested
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error while stopping LRDI listener");
        }
        finally
        {
            lock (_sync)
            {
                // Cleared only after the loop has ended, so a concurrent start keeps throwing
                // until the old socket is released.
                _listenerTask = null;
            }

            ctsToCancel?.Dispose();
            CloseUdpClient();
        }

        _logger.LogInformation("LRDI UDP listener stopped");
    }

    /// <summary>
    /// Main listener loop that receives and processes UDP packets
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the listener lifecycle</returns>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("LRDI listener task started");

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    UdpClient? client;
                    lock (_sync)
                    {
                        // Read under the lock because CloseUdpClient may null the field from
                        // another thread.
                        client = _udpClient;
                    }

                    if (client == null)
                    {
                        return; // Client was closed
                    }

                    var result = await client.ReceiveAsync(cancellationToken);

                    // Empty datagrams produce no event and no error.
                    if (result.Buffer.Length == 0)
                    {
                        continue; // Skip empty packets
                    }

                    // Oversized packets are rejected whole rather than truncated, so a partial
                    // record is never parsed.
                    if (result.Buffer.Length > _options.MaxPacketSize)
                    {
                        _logger.LogWarning(
                            "Received UDP packet exceeding maximum size: {Length} bytes (max {MaxSize})",
                            result.Buffer.Length,
                            _options.MaxPacketSize);
                        OnErrorOccurred(
                            new InvalidOperationException("Received UDP packet exceeding maximum size"),
                            null,
                            "Received oversized UDP packet");
                        continue;
                    }

                    // Convert bytes to string using UTF-8 encoding
                    var rawMessage = Encoding.UTF8.GetString(result.Buffer);

                    _logger.LogDebug(
                        "Received UDP packet from {RemoteEndpoint}: {Length} bytes",
                        result.RemoteEndPoint,
                        result.Buffer.Length);

                    // SECURITY: Redact PII before logging
                    // Field positions: 5=AgentPrimaryExtension, 6=ResponderAgentPrimaryExtension, 
                    //                 7=ResponderUdap, 8=ResponderPrimaryExtension, 9=UDAP, 10=ISSI, 11=QueueName
                    var redactedMessage = PiiRedactor.RedactFields(rawMessage, '|', 5, 6, 7, 8, 9, 10, 11);
                    _logger.LogDebug("Received LRDI message (PII redacted): {RedactedMessage}", redactedMessage);

                    // Process the message
                    ProcessLrdiMessage(rawMessage, "UDP");
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
                {
                    // Socket was closed, exit gracefully
                    _logger.LogDebug("UDP socket was closed");
                    // A socket closed mid-receive ends the loop instead of counting as a receive
                    // error.
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Expected during shutdown
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error receiving UDP packet");
                    OnErrorOccurred(ex, null, "Error receiving UDP packet");

                    // Continue listening despite error
                    await Task.Delay(100, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _logger.LogDebug("LRDI listener task exiting");
        }
    }

    /// <summary>
    /// Processes LRDI data read from a pcap file (validates and parses)
    /// </summary>
    /// <param name="data">Raw packet data to process</param>
    public void ProcessLrdiData(byte[] data)
    {
        // Replay shares the same size rules and parsing path as UDP input, but needs no running
        // listener.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (data.Length == 0)
        {
            return;
        }

        if (data.Length > _options.MaxPacketSize)
        {
            _logger.LogWarning(
                "Received LRDI data exceeding maximum size: {Length} bytes (max {MaxSize})",
                data.Length,
                _options.MaxPacketSize);
            OnErrorOccurred(
                new InvalidOperationException("Received LRDI data exceeding maximum size"),
                null,
                "Received oversized LRDI data");
            return;
        }

        // Convert bytes to string
        var rawMessage = Encoding.UTF8.GetString(data);

        // Process the message (similar to ListenAsync)
        ProcessLrdiMessage(rawMessage, "pcap replay");
    }

    /// <summary>
    /// Processes an LRDI message using the parser and fires events for valid records
    /// </summary>
    /// <param name="rawMessage">Raw LRDI message</param>
    /// <param name="source">Source identifier for logging (e.g., "UDP")</param>
    private void ProcessLrdiMessage(string rawMessage, string source)
    {
        _logger.LogTrace(
            "Processing LRDI message from {Source}: {Length} bytes",
            source,
            rawMessage.Length);

        // Parse the message into events
        try
        {
            // Materialised once so the count check and the loop below do not run the parser twice.
            var events = _parser.Parse(rawMessage).ToList();

            // A message that is only whitespace and yields nothing is dropped silently; any other
            // message with no records raises an error.
            if (events.Count == 0 && !string.IsNullOrWhiteSpace(rawMessage))
            {
                var parseException = new InvalidOperationException("Message produced no parseable records");
                var redactedContent = PiiRedactor.RedactFields(rawMessage, '|', 5, 6, 7, 8, 9, 10, 11);
                _logger.LogWarning(
                    "Received malformed LRDI message from {Source} - Length: {Length}, RedactedContent: {RedactedMessage}",
                    source,
                    rawMessage.Length,
                    redactedContent);
                OnErrorOccurred(parseException, rawMessage, $"Failed to parse LRDI message from {source}");
                return;
            }

            _logger.LogDebug(
                "Parsed {RecordCount} LRDI record(s) from {Source}",
                events.Count,
                source);

            // Validate each event and fire events for valid records
            foreach (var @event in events)
            {
                // An unknown command skips only that record; the remaining records of the same
                // message are still raised.
                if (@event.Command == LrdiCommand.Unknown)
                {
                    var parseException = new InvalidOperationException("Failed to parse LRDI command from message");
                    var redactedContent = PiiRedactor.RedactFields(rawMessage, '|', 5, 6, 7, 8, 9, 10, 11);
                    _logger.LogWarning(
                        "Received LRDI message with unknown command from {Source} - RedactedContent: {RedactedMessage}",
                        source,
                        redactedContent);
                    OnErrorOccurred(parseException, rawMessage, $"Failed to parse LRDI command from {source}");
                    continue;
                }

                _logger.LogDebug(
                    "LRDI record received - Command: {Command}, PositionId: {PositionId}, SipToLrdiId: {SipToLrdiId}, Source: {Source}",
                    @event.Command,
                    @event.PositionId ?? "null",
                    @event.SipToLrdiId ?? "null",
                    source);

                OnRecordReceived(@event);
            }
        }
        catch (Exception ex)
        {
            // Any parser exception is turned into an ErrorOccurred event, so one bad message never
            // ends the receive loop.
            var redactedContent = PiiRedactor.RedactFields(rawMessage, '|', 5, 6, 7, 8, 9, 10, 11);
            _logger.LogError(
                ex,
                "Failed to parse LRDI message from {Source} - RedactedContent: {RedactedMessage}",
                source,
                redactedContent);
            OnErrorOccurred(ex, rawMessage, $"Failed to parse LRDI message from {source}");
        }
    }

    /// <summary>
    /// Raises the RecordReceived event safely
    /// </summary>
    /// <param name="record">Parsed LRDI record</param>
    private void OnRecordReceived(LrdiRecord record)
    {
        try
        {
            // Handler exceptions are logged and swallowed so a failing subscriber cannot stop the
            // loop or hide later records.
            RecordReceived?.Invoke(this, new LrdiRecordReceivedEventArgs { Record = record });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RecordReceived event handler");
        }
    }

    /// <summary>
    /// Raises the ErrorOccurred event safely
    /// </summary>
    /// <param name="exception">The exception that occurred</param>
    /// <param name="rawMessage">The raw message causing the error</param>
    /// <param name="context">Additional context</param>
    private void OnErrorOccurred(Exception exception, string? rawMessage, string context)
    {
        try
        {
            // Subscribers receive the raw, unredacted message, so they must apply their own
            // masking before logging it.
            ErrorOccurred?.Invoke(this, new LrdiErrorEventArgs
            {
                Exception = exception,
                RawMessage = rawMessage,
                Context = context
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ErrorOccurred event handler");
        }
    }

    /// <summary>
    /// Closes and disposes the UDP client
    /// </summary>
    private void CloseUdpClient()
    {
        lock (_sync)
        {
            if (_udpClient != null)
            {
                try
                {
                    // The field is always set to null in finally, so a failing Close or Dispose
                    // cannot leave a half-closed client for the loop to reuse.
                    _udpClient.Close();
                    _udpClient.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error closing UDP client");
                }
                finally
                {
                    _udpClient = null;
                }
            }
        }
    }

    /// <summary>
    /// Disposes the listener service
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _logger.LogDebug("Disposing LrdiListenerService");

        try
        {
            // Blocks on the asynchronous stop so Dispose returns only after the loop has ended and
            // the socket is released.
            StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error stopping listener during dispose");
        }

        // Set even when stopping fails, so later starts and replays throw ObjectDisposedException.
        _disposed = true;

        _logger.LogDebug("LrdiListenerService disposed");
    }
}
