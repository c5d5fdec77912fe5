using System.Threading.Channels;

namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// Hands observations to the server observer on one background consumer, in publish order,
/// through a bounded queue, so signalling and RTP threads never wait on the observer.
/// </summary>
internal sealed class SipRecObserverDispatcher : IAsyncDisposable
{
    private readonly ISipRecServerObserver _observer;
    private readonly Channel<SipRecServerObservation> _queue;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _consumer;
    private TaskCompletionSource _delivery = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _acceptedCount;
    private long _deliveredCount;
    private int _stopped;

    public SipRecObserverDispatcher(ISipRecServerObserver observer, int capacity)
    {
        ArgumentNullException.ThrowIfNull(observer);
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Observer queue capacity must be greater than zero.");
        }

        _observer = observer;
        // With the Wait full mode TryWrite fails on a full queue instead of blocking, which is
        // reported as QueueFull and drops the newest observation.
        _queue = Channel.CreateBounded<SipRecServerObservation>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        _consumer = ConsumeAsync();
    }

    public SipRecObserverEnqueueResult TryPublish(SipRecServerObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (Volatile.Read(ref _stopped) != 0)
        {
            return SipRecObserverEnqueueResult.Stopped;
        }

        // The count is raised before the write, so a drain that starts after this publish waits
        // for it; a failed write takes it back as delivered.
        Interlocked.Increment(ref _acceptedCount);
        if (_queue.Writer.TryWrite(observation))
        {
            return SipRecObserverEnqueueResult.Accepted;
        }

        MarkDelivered();
        return Volatile.Read(ref _stopped) != 0 ? SipRecObserverEnqueueResult.Stopped : SipRecObserverEnqueueResult.QueueFull;
    }

    /// <summary>
    /// Completes once every observation accepted before the call has been handed to the observer
    /// (or discarded by disposal).
    /// </summary>
    public async ValueTask DrainAsync(CancellationToken cancellationToken)
    {
        var target = Interlocked.Read(ref _acceptedCount);
        while (true)
        {
            // The signal is read before the count, so a delivery between the two still wakes
            // this loop.
            var signal = Volatile.Read(ref _delivery);
            if (Interlocked.Read(ref _deliveredCount) >= target)
            {
                return;
            }

            await signal.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Refuses new observations and waits until the queued ones have reached the observer.
    /// Cancelling the wait discards what is still queued.
    /// </summary>
    public async ValueTask StopAsync(CancellationToken cancellationToken)
    {
        Volatile.Write(ref _stopped, 1);
        _queue.Writer.TryComplete();
        try
        {
            await _consumer.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _stopping.Cancel();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        Volatile.Write(ref _stopped, 1);
        // Cancelling before completing the writer discards pending observations instead of
        // letting the consumer deliver them.
        _stopping.Cancel();
        _queue.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }

    private void MarkDelivered()
    {
        Interlocked.Increment(ref _deliveredCount);
        Interlocked.Exchange(ref _delivery, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }

    private async Task ConsumeAsync()
    {
        try
        {
            await foreach (var observation in _queue.Reader.ReadAllAsync(_stopping.Token).ConfigureAwait(false))
            {
                try
                {
                    await _observer.OnObservationAsync(observation, _stopping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
                {
                }
                catch
                {
                    // A failing observer must not stop delivery of the observations behind it.
                }
                finally
                {
                    MarkDelivered();
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            // Discarded observations count as delivered, so a pending drain does not hang.
            while (_queue.Reader.TryRead(out _))
            {
                MarkDelivered();
            }
        }
    }
}
