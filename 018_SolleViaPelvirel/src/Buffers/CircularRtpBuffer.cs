/*
 * Keeps received RTP packets in arrival order with their UTC receive times and drops any older
 * than the configured maximum age. Every public member takes the same lock, so adds and reads from
 * different threads never overlap. Old packets are evicted only inside Add, so reads between adds
 * can still return them.
 */
using SolleVia.Sipy.Core.RTP;

namespace SolleVia.Pelvirel.Buffers;

public class CircularRtpBuffer
{
   private readonly LinkedList<RtpBufferEntry> _buffer = new();
   private readonly object _lock = new();
   private readonly TimeSpan _maxAge;

   public CircularRtpBuffer(TimeSpan maxAge)
   {
      // Zero or negative ages are rejected, because with them each Add would at once evict the
      // packet it just stored.
      if (maxAge <= TimeSpan.Zero)
      {
         throw new ArgumentException("Max age must be greater than zero", nameof(maxAge));
      }
      _maxAge = maxAge;
   }

   public void Add(RTPPacket packet)
   {
      ArgumentNullException.ThrowIfNull(packet);

      lock (_lock)
      {
         // The same timestamp is stored on the entry and used as the eviction reference, so the
         // new packet always survives its own eviction pass.
         var now = DateTime.UtcNow;
         _buffer.AddLast(new RtpBufferEntry { Packet = packet, ReceivedAt = now });

         EvictOldPackets(now);
      }
   }

   public List<RTPPacket> GetRecentPackets(DateTime since)
   {
      lock (_lock)
      {
         // The cutoff is inclusive and the whole list is scanned; the result is a new list in
         // arrival order, so callers can use it outside the lock.
         return _buffer
            .Where(entry => entry.ReceivedAt >= since)
            .Select(entry => entry.Packet)
            .ToList();
      }
   }

   public List<RTPPacket> GetAllPackets()
   {
      lock (_lock)
      {
         return _buffer.Select(entry => entry.Packet).ToList();
      }
   }

   public int Count
   {
      get
      {
         lock (_lock)
         {
            return _buffer.Count;
         }
      }
   }

   public void Clear()
   {
      lock (_lock)
      {
         _buffer.Clear();
      }
   }

   private void EvictOldPackets(DateTime now)
   {
      var cutoff = now - _maxAge;

      // Because entries are appended in receive order, the loop stops at the first entry young
      // enough. With maxAge 5s and an add at 12s, the cutoff is 7s: entries at 3s and 6s go, and
      // 7s or 8s stay.
      while (_buffer.Count > 0 && _buffer.First!.Value.ReceivedAt < cutoff)
      {
         _buffer.RemoveFirst();
      }
   }

   private struct RtpBufferEntry
   {
      public RTPPacket Packet { get; init; }
      public DateTime ReceivedAt { get; init; }
   }
}
