/*
 * Counters and gauges describing one jitter buffer's reception, buffer health, jitter, delay,
 * clock drift and streams. Setters are internal, so only code in the same assembly can write them.
 * JitterBuffer updates them while holding its metrics lock.
 */
namespace ObmeNo.Connectors.RealtimeAudio.Services.JitterBuffer;

public class JitterBufferMetrics
{
    // reception quality
   public long PacketsReceived { get; internal set; }
   /// <summary>
   /// JitterBuffer counts both late packets and overflow evictions here.
   /// </summary>
   public long PacketsDropped { get; internal set; }
   public long PacketsOutOfOrder { get; internal set; }
   public long DuplicatePackets { get; internal set; }
   public long InvalidPackets { get; internal set; }
   public long SsrcChanges { get; internal set; }
   public long PacketsLost { get; internal set; }
   public long PacketsRecovered { get; internal set; }
   public long PacketsProcessed { get; internal set; }

   // buffer health
   public int CurrentBufferSize { get; internal set; }
   public int BufferUnderruns { get; internal set; }
   public int BufferOverruns { get; internal set; }

   // jitter metrics (following RFC 3550)
   public double CurrentJitterMs { get; internal set; }
   public double MaxJitterMs { get; internal set; }
   public double AverageJitterMs { get; internal set; }

   // delay-metrics
   public int CurrentDelayMs { get; internal set; }
   /// <summary>
   /// Starts at int.MaxValue, and Reset restores it, so any lower delay can replace it as the
   /// minimum.
   /// </summary>
   public int MinDelayMs { get; internal set; } = int.MaxValue;
   public double AverageDelayMs { get; internal set; }

   // timing-metrics
   public double ClockDriftPpm { get; internal set; }

   // stream-metrics
   public int ActiveStreams { get; internal set; }
   public int TotalStreams { get; internal set; }
   public double AveragePacketIntervalMs { get; internal set; }

   /// <summary>
   /// Returns every counter to its start value except PacketsProcessed, which keeps its count.
   /// </summary>
   public void Reset()
   {
      PacketsReceived = 0;
      PacketsDropped = 0;
      PacketsOutOfOrder = 0;
      DuplicatePackets = 0;
      InvalidPackets = 0;
      SsrcChanges = 0;
      PacketsLost = 0;
      PacketsRecovered = 0;
      CurrentBufferSize = 0;
      BufferUnderruns = 0;
      BufferOverruns = 0;
      CurrentJitterMs = 0;
      MaxJitterMs = 0;
      AverageJitterMs = 0;
      CurrentDelayMs = 0;
      MinDelayMs = int.MaxValue;
      AverageDelayMs = 0;
      ClockDriftPpm = 0;
      ActiveStreams = 0;
      TotalStreams = 0;
      AveragePacketIntervalMs = 0;
   }
}
