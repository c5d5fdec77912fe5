/*
 * Holds the jitter buffer's tuning values: the starting playout delay in milliseconds, the delay's
 * floor and ceiling, the cap on buffered packets, the minimum number of packets held before
 * delivery starts, and whether the delay adapts to measured jitter.
 */
using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Configuration;

public class JitterBufferConfiguration
{
   public int MaxJitterMs { get; set; } = 300;

   public int InitialDelayMs { get; set; } = 80;

   public int MaxDelayMs { get; set; } = 500;

   public int MinDelayMs { get; set; } = 20;

   public int MaxBufferSize { get; set; } = 1000;

   public int MaxBufferedPackets { get; set; } = 10000;

   public int MinPacketBuffer { get; set; } = 2;

   public bool Adaptive { get; set; } = true;

   public bool EnableMetrics { get; set; } = true;

   public int StatisticsIntervalSeconds { get; set; } = 30;
}
