using System.Collections.Concurrent;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Realtime.Messages;

namespace ObmeNo.Connectors.PELVIREL.Services;

/// <summary>
/// Holds per-call state for the Pelvirel SIP ↔ audio bridge, including the
/// pre-open message queue and the queued message counter.
/// </summary>
public class CallState
{
  /// <summary>
  /// Backing field kept separate from the property so GetConnectionRef can hand out a ref to it.
  /// </summary>
  private CallWebSocketConnection? _connection;

  /// <summary>WebSocket connection to the audio capture service.</summary>
  public CallWebSocketConnection? Connection
  {
    get => _connection;
    set => _connection = value;
  }

  /// <summary>
  /// Returns a reference to the backing field so callers can swap or clear the connection
  /// atomically, for example with Interlocked.Exchange or CompareExchange, which the property
  /// setter cannot do.
  /// </summary>
  internal ref CallWebSocketConnection? GetConnectionRef() => ref _connection;

  /// <summary>
  /// Thread-safe queue for messages that must be sent once the WebSocket
  /// connection is open.
  /// </summary>
  public ConcurrentQueue<MessageBase> PreConnectionQueue { get; } = new();

  /// <summary>Completed when the WebSocket connection has opened.</summary>
  public TaskCompletionSource<bool> OpenTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>Completed when the pre-connection queue has been drained.</summary>
  public TaskCompletionSource<bool> DrainedTcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>
  /// Read and written only through Interlocked so updates from concurrent enqueue and drain threads
  /// are not lost; a 64-bit read is not guaranteed atomic on 32-bit platforms without
  /// Interlocked.Read.
  /// </summary>
  private long _queuedMessageCount;

  /// <summary>
  /// Approximate depth of <see cref="PreConnectionQueue"/>, maintained with
  /// interlocked operations on every enqueue/dequeue.
  /// </summary>
  public long QueuedMessageCount => Interlocked.Read(ref _queuedMessageCount);

  /// <summary>Atomically increments the counter and returns the new value.</summary>
  public long IncrementQueuedCount() => Interlocked.Increment(ref _queuedMessageCount);

  /// <summary>Atomically decrements the counter and returns the new value.</summary>
  public long DecrementQueuedCount() => Interlocked.Decrement(ref _queuedMessageCount);

  /// <summary>Atomically adds the specified value to the counter.</summary>
  public void AddToQueuedCount(long value) => Interlocked.Add(ref _queuedMessageCount, value);

  /// <summary>Resets the counter to zero (atomically).</summary>
  public void ResetQueuedCount() => Interlocked.Exchange(ref _queuedMessageCount, 0L);

  /// <summary>
  /// Set to <c>true</c> once the capture for this call has completed.
  /// </summary>
  public bool CaptureComplete { get; set; }

  /// <summary>
  /// Set to <c>true</c> as soon as the first RTP packet for this call is sent.
  /// </summary>
  public bool FirstRtpSent { get; set; }
}
