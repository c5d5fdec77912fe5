using SolleVia.Pelvirel.Models;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Interface for LRDI event queue to support both in-memory and SignalR implementations
/// </summary>
public interface ILrdiEventQueue
{
   /// <summary>
   /// Enqueues an LRDI record for processing
   /// </summary>
   Task EnqueueAsync(LrdiRecord record, CancellationToken cancellationToken = default);

   /// <summary>
   /// Dequeues the next LRDI record for processing
   /// </summary>
   Task<LrdiRecord> DequeueAsync(CancellationToken cancellationToken = default);

   /// <summary>
   /// Gets the current queue size
   /// </summary>
   int Count { get; }

   /// <summary>
   /// Clears all items from the queue
   /// </summary>
   void Clear();
}
