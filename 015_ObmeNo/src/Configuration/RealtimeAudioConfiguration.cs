/*
 * Groups the settings for real-time audio handling into one object with a nested section each for
 * the jitter buffer, WebSocket sending, audio processing, call management, RTP buffering and SIP
 * handling. It also holds the top-level switches for WAV and per-call capture output. Every
 * property has a default, so a freshly constructed instance is usable without any further
 * settings.
 */
namespace ObmeNo.Configuration;

public class RealtimeAudioConfiguration
{
   public bool EnableWavFileCreation { get; set; } = false;
   public bool EnablePerCallPcap { get; set; } = false;

   public string WavFileOutputPath { get; set; } = "audio";

   /// <summary>
   /// Each nested section starts as a new instance with its own defaults, so reading a section
   /// yields an object rather than null unless a caller assigns null.
   /// </summary>
   public JitterBufferConfiguration JitterBuffer { get; set; } = new();
   public WebSocketConfiguration WebSocket { get; set; } = new();
   public AudioProcessingConfiguration AudioProcessing { get; set; } = new();
   public CallManagerConfiguration CallManager { get; set; } = new();
   public RTPConfiguration RTP { get; set; } = new();
   public SIPConfiguration SIP { get; set; } = new();
}

public class WebSocketConfiguration
{
   public int ConnectionTimeoutMs { get; set; } = 30000;
   public int SendTimeoutMs { get; set; } = 5000;
   public int HeartbeatIntervalMs { get; set; } = 30000;
   public int MaxReconnectAttempts { get; set; } = 5;
   public int BaseReconnectDelayMs { get; set; } = 1000;
   public int MaxMessageQueueSize { get; set; } = 200000;
   /// <summary>
   /// By default the warning threshold is half the queue cap: 100000 of 200000 messages.
   /// </summary>
   public int QueueWarningThreshold { get; set; } = 100000;
   public int CircuitBreakerTimeoutSeconds { get; set; } = 3;
}

public class AudioProcessingConfiguration
{
   public int BufferSizeMs { get; set; } = 20;
   public int MaxConcurrentCalls { get; set; } = 100;
   public bool EnableMetrics { get; set; } = true;
}

public class CallManagerConfiguration
{
   public int MaxActiveCalls { get; set; } = 1000;
   public int CallTimeoutMinutes { get; set; } = 60;
   public int CleanupIntervalMinutes { get; set; } = 5;
   public bool EnableDiagnostics { get; set; } = true;
}

public class RTPConfiguration
{
   public int MaxBufferedPacketsPerEndpoint { get; set; } = 3000;
   public int MaxTotalEndpoints { get; set; } = 240;
   public int BufferCleanupIntervalSeconds { get; set; } = 30;
   public int BufferRetentionSeconds { get; set; } = 60;
}

public class SIPConfiguration
{
   /// <summary>
   /// The default of 65536 bytes is 64 KiB.
   /// </summary>
   public int MaxMessageSize { get; set; } = 65536;
   public int TransactionTimeoutSeconds { get; set; } = 32;
   public int DialogTimeoutMinutes { get; set; } = 30;
}
