/*
 * Hands raw SIP messages from any number of publishers to one background consumer that runs the
 * callback on each one in order. A semaphore with as many slots as the bounded channel has places
 * is reserved without waiting before each write. When no slot is free, the message is dropped and
 * counted rather than blocking the caller. The consumer returns a slot after each callback.
 * DisposeAsync cancels the consumer and completes the writer, and any queued messages are then
 * discarded.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace SolleVia.SipRec.Core.Server;

internal sealed class SipRecRawSipMessageDispatcher : IAsyncDisposable
{
    private const int DefaultCapacity = 1024;

    private readonly Channel<SipRecRawSipMessage> _queue;
    /// <summary>
    /// Holds one slot per free channel place, so a reserved slot means the write has room; a slot
    /// is returned after the callback runs or the message is discarded.
    /// </summary>
    private readonly SemaphoreSlim _slots;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Action<SipRecRawSipMessage> _callback;
    private readonly Task _consumer;
    /// <summary>
    /// Counts messages rejected for lack of a slot or by a completed writer.
    /// </summary>
    private long _droppedCount;
    /// <summary>
    /// 0 while live, 1 after disposal; the Exchange lets disposal run only once.
    /// </summary>
    private int _disposed;

    public SipRecRawSipMessageDispatcher(Action<SipRecRawSipMessage> callback, int capacity =DefaultCapacity)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Diagnostic queue capacity must be greater than zero.");
        }

        _callback = callback;
        _slots = new SemaphoreSlim(capacity, capacity);
        _queue = Channel.CreateBounded<SipRecRawSipMessage>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        // Starts the single reader when the dispatcher is built.
        _consumer = ConsumeAsync();
    }

    public long DroppedCount => Interlocked.Read(ref _droppedCount);

    public bool TryPublish(ReadOnlyMemory<byte> rawSipMessage, DateTimeOffset occurredAt, SipRecRawSipMessageDirection direction)
    {
        if (!TryReserveSlot())
        {
            return false;
        }

        try
        {
            return TryWrite(new SipRecRawSipMessage(rawSipMessage, occurredAt, direction));
        }
        catch
        {
            // Returns the reserved slot, or with capacity 1 every later publish would be dropped.
            _slots.Release();
            throw;
        }
    }

    public bool TryPublishOwned(Func<byte[]> rawSipMessageFactory, DateTimeOffset occurredAt, SipRecRawSipMessageDirection direction)
    {
        ArgumentNullException.ThrowIfNull(rawSipMessageFactory);
        if (!TryReserveSlot())
        {
            return false;
        }

        try
        {
            // The factory runs only after a slot is reserved, so a dropped message allocates
            // nothing.
            return TryWrite(SipRecRawSipMessage.FromOwned(rawSipMessageFactory(), occurredAt, direction));
        }
        catch
        {
            _slots.Release();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        _stopping.Cancel();
        _queue.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }

    private bool TryReserveSlot()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        try
        {
            // A zero timeout never blocks the publisher; a full queue leads to a drop.
            if (_slots.Wait(0))
            {
                return true;
            }
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        Interlocked.Increment(ref _droppedCount);
        return false;
    }

    private bool TryWrite(SipRecRawSipMessage message)
    {
        // After DisposeAsync completes the writer, this fails.
        if (_queue.Writer.TryWrite(message))
        {
            return true;
        }

        _slots.Release();
        Interlocked.Increment(ref _droppedCount);
        return false;
    }

    private async Task ConsumeAsync()
    {
        try
        {
            await foreach (var message in _queue.Reader.ReadAllAsync(_stopping.Token).ConfigureAwait(false))
            {
                try
                {
                    _callback(message);
                }
                catch
                {
                    // Diagnostics are advisory. Callback failures must not disturb SIP processing or other callback slots.
                }
                finally
                {
                    _slots.Release();
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // Empties what was still queued at cancellation, returning each slot without running
            // the callback.
            while (_queue.Reader.TryRead(out _))
            {
                _slots.Release();
            }
        }
    }
}
