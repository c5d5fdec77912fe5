/*
 * Reorders the RTP packets of one SSRC by sequence number and releases each after it has waited
 * the current playout delay since arrival, raising PacketReady for it. Producers call AddPacket,
 * which validates the packet, rejects other SSRCs, late packets and duplicates, and stores the
 * packet under a write lock. It then updates the RFC 3550 jitter estimate and the adaptive delay.
 * A background loop started in the constructor polls every 10 ms. It collects due packets from the
 * front of the sorted list under a read lock, removes them under a write lock, and awaits delivery
 * outside both locks. Disposal cancels that loop and waits for it to finish.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ObmeNo.Configuration;
using ObmeNo.Models.Realtime;
using Polly.Registry;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio.Services.JitterBuffer;

public class JitterBuffer : IDisposable, IAsyncDisposable
{
   /// <summary>
   /// Payloads that are empty or larger than 16384 bytes are rejected by ValidatePacket.
   /// </summary>
   private const int MaxPayloadSize = 16384; // 16KB
   private const double JitterAlpha = 0.0625; // 1/16, per RFC 3550
   /// <summary>
   /// Converts timestamp differences to milliseconds: 160 ticks is 20 ms.
   /// </summary>
   private const int ClockRate = 8000;       // 8 kHz for PCMU/PCMA

   private readonly ILogger _logger;
   private readonly JitterBufferConfiguration _config;
   /// <summary>
   /// Keyed by the 16-bit RTP sequence number as a uint and ordered with wrap-aware comparison, so a
   /// wrap from 65535 to 0 keeps the new packets after the old ones.
   /// </summary>
   private readonly SortedList<uint, RTPPacketInfo> _packetBuffer = new(Comparer<uint>.Create(SeqDiff));
   /// <summary>
   /// Highest sequence number handed to PacketReady; null until the first delivery.
   /// </summary>
   private uint? _lastDeliveredSeq;

   /// <summary>
   /// Casting the unsigned difference to short gives the signed distance on the 16-bit sequence
   /// circle: SeqDiff(0, 65535) is 1 and SeqDiff(65535, 0) is -1. Distances of 32768 or more come
   /// out with the opposite sign.
   /// </summary>
   private static int SeqDiff(uint a, uint b) => unchecked((int)(short)(a - b));
   private readonly CancellationTokenSource _cts = new();
   private readonly Task _processingTask;
   private readonly ReaderWriterLockSlim _bufferLock = new(LockRecursionPolicy.NoRecursion);

   /// <summary>
   /// Handlers are awaited one packet at a time in sequence order. With several subscribers, Invoke
   /// returns only the last handler's task.
   /// </summary>
   public event Func<RTPPacketInfo, Task>? PacketReady;

   public JitterBufferMetrics Metrics { get; } = new();
   private readonly object _metricsLock = new();

   private uint? _ssrc;
   private int _lastSequenceNumber;
   private int _currentDelayMs;
   private DateTime _lastRtpTime;
   private uint _lastRtpTimestamp;
   private double _jitter;
   private volatile bool _disposed;

   public JitterBuffer(JitterBufferConfiguration config, ILogger logger)
   {
      _config = config;
      _logger = logger.ForContext<JitterBuffer>();
      _currentDelayMs = _config.InitialDelayMs;
      // The loop starts at once, so packets can be delivered as soon as enough have been added.
      _processingTask = Task.Run(ProcessPacketsAsync, _cts.Token);
      _logger.Debug("JitterBuffer instance created. InitialDelayMs: {InitialDelayMs}, MaxDelayMs: {MaxDelayMs}", _config.InitialDelayMs, _config.MaxDelayMs);
   }

   /// <summary>
   /// Returns true only when the packet was stored. It returns false when the buffer is disposed,
   /// the payload is invalid, the SSRC differs from the first one seen, or the packet is late or a
   /// duplicate.
   /// </summary>
   public bool AddPacket(RTPPacketInfo packet)
   {
      if (_disposed || !ValidatePacket(packet)) return false;

      // Phase 1: SSRC tracking
      if (!_ssrc.HasValue)
      {
         _ssrc = packet.SSRC;
         _lastSequenceNumber = packet.SequenceNumber - 1; // Handle wrap next
         _lastRtpTime = packet.ArrivalTime;
         // Seeding the last timestamp and arrival time with this packet makes the first jitter
         // sample zero, because both differences are 0.
         _lastRtpTimestamp = packet.Timestamp;
         _logger.Information("JitterBuffer now handling SSRC {Ssrc}", _ssrc);
      }
      else if (_ssrc != packet.SSRC)
      {
         _logger.Error("JitterBuffer for SSRC {ExpectedSsrc} received packet from SSRC {ActualSsrc}. Packet dropped.",
            _ssrc, packet.SSRC);
         return false;
      }

      // Phase 2: Packet buffering
      _bufferLock.EnterWriteLock();
      try
      {
         // Late packet: this or a higher sequence was already delivered
         if (_lastDeliveredSeq.HasValue && SeqDiff((uint)packet.SequenceNumber, _lastDeliveredSeq.Value) <= 0)
         {
            lock (_metricsLock) Metrics.PacketsDropped++;
            return false;
         }

         // Duplicate packet
         if (_packetBuffer.ContainsKey((uint)packet.SequenceNumber))
         {
            lock (_metricsLock) Metrics.DuplicatePackets++;
            return false;
         }

         // Buffer overflow
         if (_packetBuffer.Count >= _config.MaxBufferedPackets)
            HandleBufferOverflow();

         _packetBuffer[(uint)packet.SequenceNumber] = packet;
         lock (_metricsLock) Metrics.CurrentBufferSize = _packetBuffer.Count;

         // Phase 3: Jitter calculation
         UpdateJitterMetrics(packet);

         // Phase 4: Adaptive delay
         if (_config.Adaptive)
            AdjustAdaptiveDelay();

         _lastSequenceNumber = packet.SequenceNumber;
         _lastRtpTime = packet.ArrivalTime;
         _lastRtpTimestamp = packet.Timestamp;
      }
      finally
      {
         _bufferLock.ExitWriteLock();
      }

      return true;
   }

   private bool ValidatePacket(RTPPacketInfo packet)
   {
      if (packet.Payload == null || packet.Payload.Length == 0 || packet.Payload.Length > MaxPayloadSize)
      {
         _logger.Warning("Received invalid packet with SSRC {Ssrc} and payload size {PayloadLength}", packet.SSRC, packet.Payload?.Length ?? 0);
         return false;
      }

      return true;
   }

   private void HandleBufferOverflow()
   {
      // Remove oldest packet
      var oldestKey = _packetBuffer.Keys[0];
      _packetBuffer.Remove(oldestKey);
      lock (_metricsLock)
      {
         Metrics.BufferOverruns++;
         Metrics.PacketsDropped++;
      }

      _logger.Warning("Buffer overflow for SSRC {Ssrc}. Dropped oldest packet seq={SequenceNumber}", _ssrc, oldestKey);
   }

   /// <summary>
   /// Example: two packets 160 ticks (20 ms) apart that arrive 30 ms apart give an instant jitter
   /// of 10 ms, which moves an estimate of 0 to 0.625. The timestamp difference is cast to int, so
   /// a 32-bit wrap still gives a small positive value.
   /// </summary>
   private void UpdateJitterMetrics(RTPPacketInfo packet)
   {
      // RFC 3550 interarrival jitter calculation
      var rtpDiff = unchecked((int)(packet.Timestamp - _lastRtpTimestamp)) * 1000.0 / ClockRate;
      var arrivalDiff = (packet.ArrivalTime - _lastRtpTime).TotalMilliseconds;
      var instantJitter = Math.Abs(arrivalDiff - rtpDiff);

      _jitter = _jitter + (instantJitter - _jitter) * JitterAlpha;

      lock (_metricsLock)
      {
         Metrics.CurrentJitterMs = _jitter;
         Metrics.MaxJitterMs = Math.Max(Metrics.MaxJitterMs, _jitter);
      }
   }

   /// <summary>
   /// The target delay is InitialDelayMs plus 1.5 times the jitter. The delay moves 5 ms per added
   /// packet toward it, within MinDelayMs and MaxDelayMs. With defaults and 20 ms of jitter the
   /// target is 110, so the delay climbs from 80 to 110 over six packets.
   /// </summary>
   private void AdjustAdaptiveDelay()
   {
      var jitterBasedDelay = _config.InitialDelayMs + (int)(_jitter * 1.5);
      if (jitterBasedDelay > _currentDelayMs && _currentDelayMs < _config.MaxDelayMs)
         _currentDelayMs = Math.Min(_currentDelayMs + 5, _config.MaxDelayMs);
      else if (jitterBasedDelay < _currentDelayMs && _currentDelayMs > _config.MinDelayMs)
         _currentDelayMs = Math.Max(_currentDelayMs - 5, _config.MinDelayMs);
   }

   /// <summary>
   /// Cancellation ends the loop. Any other exception is logged and polling continues.
   /// </summary>
   private async Task ProcessPacketsAsync()
   {
      while (!_cts.Token.IsCancellationRequested)
      {
         try
         {
            await ProcessReadyPackets();
            await Task.Delay(10, _cts.Token);
         }
         catch (OperationCanceledException)
         {
            // Expected during shutdown
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "Error in packet processing loop for SSRC {Ssrc}", _ssrc);
         }
      }
   }

   /// <summary>
   /// Nothing is delivered until at least MinPacketBuffer packets are buffered, so with the default
   /// of 2 a lone packet waits for a second. The scan stops at the first packet in sequence order
   /// that is not yet due. A lower sequence number that arrived late therefore holds back higher
   /// ones that are already due, which keeps delivery in order.
   /// </summary>
   private async Task ProcessReadyPackets()
   {
      var packetsToDeliver = new List<RTPPacketInfo>();
      // Packets added between the read phase and the write phase are left alone, because removal
      // uses only the collected sequence numbers.
      _bufferLock.EnterReadLock();
      try
      {
         if (_packetBuffer.Count < _config.MinPacketBuffer)
            return;

         // Find packets that are ready for delivery
         foreach (var (seq, packet) in _packetBuffer)
         {
            // Due times are compared with DateTime.UtcNow, so arrival times are expected in UTC.
            var packetDeliveryTime = packet.ArrivalTime.AddMilliseconds(_currentDelayMs);
            if (DateTime.UtcNow >= packetDeliveryTime)
               packetsToDeliver.Add(packet);
            else
               break; // No more packets ready
         }
      }
      finally
      {
         _bufferLock.ExitReadLock();
      }

      if (packetsToDeliver.Count == 0)
         return;

      // Remove and deliver all ready packets atomically
      _bufferLock.EnterWriteLock();
      try
      {
         foreach (var packet in packetsToDeliver)
            _packetBuffer.Remove((uint)packet.SequenceNumber);
         // The last collected packet has the highest sequence number, so any later arrival at or
         // below it counts as late.
         _lastDeliveredSeq = (uint)packetsToDeliver[^1].SequenceNumber;
         lock (_metricsLock) Metrics.CurrentBufferSize = _packetBuffer.Count;
      }
      finally
      {
         _bufferLock.ExitWriteLock();
      }

      // Delivering outside the locks lets AddPacket keep storing packets while handlers run.
      foreach (var packet in packetsToDeliver)
         await DeliverPacket(packet);

   }

   /// <summary>
   /// PacketsProcessed is counted when the handler completes or when there is no handler. A handler
   /// exception is logged for that packet only.
   /// </summary>
   private async Task DeliverPacket(RTPPacketInfo packet)
   {
      try
      {
         if (PacketReady != null)
            await PacketReady.Invoke(packet);

         lock (_metricsLock) Metrics.PacketsProcessed++;
      }
      catch (Exception ex)
      {
         _logger.Error(ex, "Error delivering packet for SSRC {Ssrc}, seq={SequenceNumber}", _ssrc, packet.SequenceNumber);
      }
   }

   /// <summary>
   /// Setting _disposed first makes AddPacket reject new packets and makes repeat calls return at
   /// once. The loop is awaited before the lock is disposed, so it is not still using the lock.
   /// </summary>
   public async ValueTask DisposeAsync()
   {
      if (_disposed) return;

      _disposed = true;
      _logger.Information("Disposing JitterBuffer for SSRC {Ssrc}", _ssrc ?? 0);

      if (!_cts.IsCancellationRequested)
         _cts.Cancel();

      try
      {
         await _processingTask;
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
         _logger.Error(ex, "Exception during JitterBuffer processing task shutdown for SSRC {Ssrc}", _ssrc);
      }

      _cts.Dispose();
      _bufferLock.Dispose();
      _packetBuffer.Clear();

      GC.SuppressFinalize(this);
   }

   /// <summary>
   /// Blocks the calling thread until the asynchronous disposal completes.
   /// </summary>
   public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
