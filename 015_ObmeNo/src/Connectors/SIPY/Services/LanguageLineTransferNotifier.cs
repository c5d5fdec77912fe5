/*
 * Implements the notification sink by writing into a bounded LanguageLineTransferNotificationQueue
 * and logging whenever the queue replaces or rejects an item. A background task, started in the
 * constructor, reads the queue in order and sends each notification through AppConnectService with
 * the stored token, one at a time. A failed send is logged and the loop moves on to the next item.
 * DisposeAsync closes the queue, gives the task five seconds to drain it and then cancels the
 * task.
 */
using ObmeNo.Core;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Serialized delivery boundary for Language Line transfer events. The observation
/// path only enqueues and never waits on platform I/O.
/// </summary>
internal sealed class LanguageLineTransferNotifier : ILanguageLineTransferNotificationSink, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on pending notifications before the queue starts replacing or rejecting them.
    /// </summary>
    internal const int DefaultQueueCapacity = 256;

    private readonly AppConnectService _appConnectService;
    private readonly string _token;
    private readonly ILogger _logger;
    private readonly LanguageLineTransferNotificationQueue _notifications;
    private readonly Task _deliveryTask;
    private readonly CancellationTokenSource _stopping = new();

    public LanguageLineTransferNotifier(
        AppConnectService appConnectService,
        string token,
        ILogger logger,
        int capacity = DefaultQueueCapacity)
    {
        // Checked here so a bad capacity fails before the delivery task is started.
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        _appConnectService = appConnectService;
        _token = token;
        _logger = logger.ForContext<LanguageLineTransferNotifier>();
        _notifications = new LanguageLineTransferNotificationQueue(capacity);
        // Delivery runs from construction until the queue is completed and drained, or until
        // _stopping is cancelled.
        _deliveryTask = Task.Run(DeliverAsync);
    }

    /// <summary>
    /// Returns true for Enqueued and Replaced and false for Full or Completed; Completed is the
    /// result once disposal has begun. On Replaced the queue always sets superseded, which makes
    /// the null-forgiving access safe to reach.
    /// </summary>
    public bool TryEnqueue(LanguageLineTransferAttemptNotification notification)
    {
        var result = _notifications.TryWrite(notification, out var superseded);
        if (result == LanguageLineTransferQueueWriteResult.Enqueued)
            return true;
        if (result == LanguageLineTransferQueueWriteResult.Replaced)
        {
            _logger.Warning(
                "Language Line transfer notification queue is full; replaced superseded attempt {SupersededTransferAttemptId} sequence {SupersededSequence} with attempt {TransferAttemptId} sequence {Sequence}",
                superseded!.TransferAttemptId,
                superseded.Sequence,
                notification.TransferAttemptId,
                notification.Sequence);
            return true;
        }

        _logger.Warning(
            "Language Line transfer notification queue rejected attempt {TransferAttemptId} sequence {Sequence} for call {CallId}; result={Result}",
            notification.TransferAttemptId,
            notification.Sequence,
            notification.CallId,
            result);

        return false;
    }

    private async Task DeliverAsync()
    {
        try
        {
            // ReadAsync returns null only after Complete once the queue is empty, which ends the
            // loop normally.
            while (await _notifications.ReadAsync(_stopping.Token) is { } notification)
            {
                try
                {
                    await _appConnectService.NotifyLanguageLineTransferAttemptAsync(
                        _token,
                        notification,
                        _stopping.Token);
                }
                catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
                {
                    // Only cancellation caused by our own stop ends delivery. Any other exception,
                    // including a cancellation raised inside the service, falls to the next
                    // handler, is logged, and the loop continues.
                    return;
                }
                catch (Exception error)
                {
                    // A failed notification is not retried; later digit notifications of the same
                    // attempt still carry every digit.
                    _logger.Warning(
                        error,
                        "Failed to deliver Language Line transfer attempt {TransferAttemptId} sequence {Sequence} for call {CallId}",
                        notification.TransferAttemptId,
                        notification.Sequence,
                        notification.CallId);
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Completing first lets items already queued go out. If draining takes longer than five
    /// seconds, cancelling aborts both the wait in ReadAsync and any send in flight.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _notifications.Complete();
        try
        {
            await _deliveryTask.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            await _stopping.CancelAsync();
            try
            {
                // DeliverAsync already handles stop cancellation itself, so this await usually
                // completes normally; the catch covers any cancellation that escapes.
                await _deliveryTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Runs on both paths, after the task has finished or been awaited, so nothing still
            // reads the semaphore or token.
            _notifications.Dispose();
            _stopping.Dispose();
        }
    }
}
