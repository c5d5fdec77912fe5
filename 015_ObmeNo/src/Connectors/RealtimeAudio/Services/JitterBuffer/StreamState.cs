/*
 * Per-stream RTP tracking record holding counters, jitter and delay values, buffer statistics, and
 * a clock drift estimate. UpdateRtpTime compares how far the RTP timestamp advanced with how much
 * arrival time passed. It accumulates the difference in parts per million and publishes the
 * average about every five seconds.
 */
using System.Diagnostics;

namespace ObmeNo.Connectors.RealtimeAudio.Services.JitterBuffer;

public class StreamState
{
   public uint LastSequenceNumber { get; set; }
   public uint LastRtpTimestamp { get; set; }
   public DateTime? FirstPacketTime { get; set; }
   public DateTime? LastPacketTime { get; set; }
   /// <summary>
   /// Starts at construction time and is changed only by UpdateRtpTime.
   /// </summary>
   public DateTime LastRtpTime { get; private set; } = DateTime.UtcNow;

   // packet statistics
   public int PacketsReceived { get; set; }
   public int PacketsLost { get; set; }
   public int PacketsOutOfOrder { get; set; }
   public int PacketsDropped { get; set; }
   public int LatePackets { get; set; }
   public int EarlyPackets { get; set; }
   public int ConsecutiveLatePackets { get; set; }
   public int ConsecutiveEarlyPackets { get; set; }

   // jitter calculation (RFC 3550)
   public double Jitter { get; set; }
   public double MaxJitterMs { get; set; }

   // delay tracking
   public int CurrentDelayMs { get; set; }
   public int MinDelayMs { get; set; } = int.MaxValue;
   public int MaxDelayMs { get; set; }

   // buffer statistics
   public int BufferSize { get; set; }
   public int MaxBufferSize { get; set; }
   public int BufferUnderruns { get; set; }
   public int BufferOverruns { get; set; }

   // timing
   public Stopwatch Stopwatch { get; } = Stopwatch.StartNew();
   public int ClockRate { get; set; } = 8000;
   public double ClockDriftPpm { get; set; }
   public double ClockDriftSum { get; set; }
   public int ClockDriftCount { get; set; }
   public DateTime LastClockDriftUpdate { get; set; } = DateTime.UtcNow;

   /// <summary>
   /// The first call, when LastRtpTimestamp is still 0, only records the values, and so does any
   /// later call after a timestamp of exactly 0. Example: 0.2 s between arrivals expects 1600 ticks
   /// at 8000 Hz. A timestamp advance of 1601 ticks measures (1601 - 1600) * 1000000 / 1600 = 625
   /// ppm.
   /// </summary>
   public void UpdateRtpTime(uint timestamp, DateTime arrivalTime)
   {
      if (LastRtpTimestamp != 0)
      {
         // Casting to int turns a 32-bit timestamp wrap into a small positive difference.
         var rtpDiff = (int)(timestamp - LastRtpTimestamp);
         var timeDiff = (arrivalTime - LastRtpTime).TotalSeconds;
         var expectedTicks = (uint)(timeDiff * ClockRate);

         if (expectedTicks > 0)
         {
            var measuredRate = (rtpDiff - (long)expectedTicks) * 1000000.0 / expectedTicks;
            ClockDriftSum += measuredRate;
            ClockDriftCount++;

            // The running average is published and restarted only once more than five seconds have
            // passed since the last publish.
            if (DateTime.UtcNow - LastClockDriftUpdate > TimeSpan.FromSeconds(5))
            {
               ClockDriftPpm = ClockDriftSum / ClockDriftCount;
               ClockDriftSum = 0;
               ClockDriftCount = 0;
               LastClockDriftUpdate = DateTime.UtcNow;
            }
         }
      }

      LastRtpTimestamp = timestamp;
      LastRtpTime = arrivalTime;
   }

   /// <summary>
   /// Clears the counters, the jitter values, the drift accumulators and the packet times. The
   /// sequence and timestamp tracking, LastRtpTime, delay values, MaxBufferSize,
   /// LastClockDriftUpdate and the stopwatch are kept, so drift measurement continues from the last
   /// timestamp.
   /// </summary>
   public void Reset()
   {
      PacketsReceived = 0;
      PacketsLost = 0;
      PacketsOutOfOrder = 0;
      PacketsDropped = 0;
      LatePackets = 0;
      EarlyPackets = 0;
      ConsecutiveLatePackets = 0;
      ConsecutiveEarlyPackets = 0;
      Jitter = 0;
      MaxJitterMs = 0;
      BufferSize = 0;
      BufferUnderruns = 0;
      BufferOverruns = 0;
      ClockDriftPpm = 0;
      ClockDriftSum = 0;
      ClockDriftCount = 0;
      FirstPacketTime = null;
      LastPacketTime = null;
   }
}
