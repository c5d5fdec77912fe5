/*
 * Forwards each incoming RTP packet of one call session to the session's WebSocket client and,
 * when configured, to a WAV file writer. If either jitter delay is set, packets first go into a
 * per-SSRC jitter buffer and reach ProcessPacketImmediately only through that buffer's PacketReady
 * event; otherwise AddPacket forwards them inline. AddPacket, the event handler and DisposeAsync
 * share the buffer dictionary and the disposed flag, and disposal unhooks and disposes the buffers
 * before the file writer.
 */
using System.Collections.Concurrent;
using ObmeNo.Configuration;
using ObmeNo.Connectors.RealtimeAudio.Services.JitterBuffer;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio;

public class AudioStreamProcessor : IAsyncDisposable
{
    /// <summary>
    /// Built once per call session by the injected factory and disposed at the end of DisposeAsync.
    /// </summary>
    public AudioFileWriter AudioFileWriter { get; }

    /// <summary>
    /// Called once for each SSRC the dictionary has not yet seen; the new buffer is then wired to
    /// OnJitterBufferPacketReady.
    /// </summary>
    private readonly Func<JitterBuffer> _jitterBufferFactory;
    private readonly RealtimeAudioConfiguration _realtimeAudioConfiguration;
    private readonly ILogger _logger;
    private readonly CallSession _callSession;
    private readonly bool _isJitterBufferEnabled;
    /// <summary>
    /// Volatile so that a packet thread calling AddPacket sees the flag that DisposeAsync sets on
    /// another thread.
    /// </summary>
    private volatile bool _disposed;

    // Per-SSRC jitter buffers for each media source (participant)
    private readonly ConcurrentDictionary<uint, JitterBuffer> _jitterBuffers = new();
    
    public AudioStreamProcessor(
        Func<CallSession, AudioFileWriter> audioFileWriterFactory,
        Func<JitterBuffer> jitterBufferFactory, 
        RealtimeAudioConfiguration realtimeAudioConfiguration, 
        ILogger logger,
        CallSession callSession)
    {
        AudioFileWriter = audioFileWriterFactory(callSession);
        _jitterBufferFactory = jitterBufferFactory;
        _realtimeAudioConfiguration = realtimeAudioConfiguration;
        _logger = logger.ForContext<AudioStreamProcessor>();
        _callSession = callSession;
        
        // Buffering is on if either delay is positive, so InitialDelayMs 0 with MaxDelayMs 200
        // still enables it; only when both are zero or negative is every packet forwarded inline.
        _isJitterBufferEnabled = realtimeAudioConfiguration.JitterBuffer.InitialDelayMs > 0 || 
                                 realtimeAudioConfiguration.JitterBuffer.MaxDelayMs > 0;

        if (_isJitterBufferEnabled)
        {
            _logger.Information("Jitter buffer enabled with initial delay: {InitialDelayMs}ms, max delay: {MaxDelayMs}ms", 
                realtimeAudioConfiguration.JitterBuffer.InitialDelayMs, 
                realtimeAudioConfiguration.JitterBuffer.MaxDelayMs);
        }
        else
        {
            _logger.Information("Jitter buffer is disabled");
        }
    }

    public async Task<bool> AddPacket(RTPPacketInfo packet)
    {
        // Once DisposeAsync has set the flag, packets are refused with false and no new per-SSRC
        // buffer is created.
        if (_disposed)
            return false;
            
        try
        {
            if (_isJitterBufferEnabled)
            {
                // Keyed by SSRC so each media source is buffered separately; the handler is
                // attached only on the creation path, so an existing buffer is never subscribed
                // twice.
                var jitterBuffer = _jitterBuffers.GetOrAdd(packet.SSRC, ssrc =>
                {
                    _logger.Verbose("Creating new jitter buffer for SSRC {Ssrc}", ssrc);
                    var buffer = _jitterBufferFactory();
                    buffer.PacketReady += OnJitterBufferPacketReady;
                    return buffer;
                });

                // Add packet to jitter buffer (synchronous operation)
                jitterBuffer.AddPacket(packet);
            }
            else
            {
                // Jitter buffer disabled - process packet immediately
                await ProcessPacketImmediately(packet);
            }

            // True means accepted, not delivered: ProcessPacketImmediately catches and logs its
            // own errors, so only failures in buffer creation or the buffer's AddPacket reach the
            // catch below and return false.
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error adding packet to jitter buffer");
            return false;
        }
    }

    private async Task OnJitterBufferPacketReady(RTPPacketInfo packet)
    {
        try
        {
            await ProcessPacketImmediately(packet);
            
            // Log jitter metrics if enabled
            if (_realtimeAudioConfiguration.JitterBuffer.EnableMetrics)
            {
                var currentTime = DateTime.UtcNow;
                // Time from arrival to forwarding, buffering included; a packet that arrived 45 ms
                // before this line logs delay=45.0ms.
                var delay = (currentTime - packet.ArrivalTime).TotalMilliseconds;
                var currentBufferSize = 0;
                
                // Stays 0 if the buffer is no longer in the dictionary, for example after
                // DisposeAsync has cleared it.
                if (_jitterBuffers.TryGetValue(packet.SSRC, out var jitterBuffer))
                {
                    currentBufferSize = jitterBuffer.Metrics.CurrentBufferSize;
                }
                
                _logger.Verbose("Jitter buffer processed packet: ssrc={Ssrc}, seq={SequenceNumber}, delay={Delay:F1}ms, buffer_size={BufferSize}", 
                    packet.SSRC, packet.SequenceNumber, delay, currentBufferSize);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing packet from jitter buffer");
        }
    }

    private async Task ProcessPacketImmediately(RTPPacketInfo packet)
    {
        try
        {
            if (_callSession == null)
            {
                _logger.Error("CallSession not set");
                return;
            }

            // Forward to WebSocket client
            var rtpMessage = new RTPMessage
            {
                Data = packet.Payload,
                ParticipantId = packet.ParticipantId,
                DialogId = packet.DialogId,
                Timestamp = packet.Timestamp,
                Sequence = packet.SequenceNumber,
                Encoding = packet.Encoding.ToString()
            };

            // The send is awaited before the WAV write, so if it throws, the file write is skipped
            // for this packet and the error is logged below.
            await _callSession.WebSocketHandler.SendToWebSocket(rtpMessage);

            // Handle local wav file creation if configured
            if (_realtimeAudioConfiguration.EnableWavFileCreation)
            {
                AudioFileWriter.WriteToWavFile(packet);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing RTP packet");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before any await, so concurrent AddPacket calls start returning false while the
        // buffers are being torn down.
        _disposed = true;

        _logger.Information("Disposing AudioStreamProcessor and its resources.");

        // Dispose all jitter buffers
        foreach (var (ssrc, jitterBuffer) in _jitterBuffers)
        {
            try
            {
                // Unhooked before disposal so that packets the buffer still releases are no longer
                // forwarded to the WebSocket or file.
                jitterBuffer.PacketReady -= OnJitterBufferPacketReady;
                await jitterBuffer.DisposeAsync();
                _logger.Debug("Disposed jitter buffer for SSRC {Ssrc}", ssrc);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing jitter buffer for SSRC {Ssrc}", ssrc);
            }
        }
        _jitterBuffers.Clear();

        // Dispose other resources
        AudioFileWriter.Dispose();

        GC.SuppressFinalize(this);
    }
} 
