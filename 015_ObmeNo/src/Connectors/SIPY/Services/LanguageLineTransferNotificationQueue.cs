/*
 * Holds pending transfer-attempt notifications in FIFO order with a fixed capacity. Writers add
 * under a lock, and a SemaphoreSlim counts the items so readers can wait asynchronously. When the
 * queue is full, a write may replace an older notification that the new one makes out of date, or
 * else it is refused. After Complete, items already queued are still read, and then reads return
 * null.
 */
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed class LanguageLineTransferNotificationQueue : IDisposable
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly LinkedList<LanguageLineTransferAttemptNotification> _pending = new();
    /// <summary>
    /// Released once per added item and once more by Complete; a replacement leaves the item count
    /// unchanged, so it releases nothing.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);
    private bool _completed;

    public LanguageLineTransferNotificationQueue(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        _capacity = capacity;
    }

    /// <summary>
    /// When the result is Replaced, superseded holds the evicted notification; in every other case
    /// it is null.
    /// </summary>
    public LanguageLineTransferQueueWriteResult TryWrite(
        LanguageLineTransferAttemptNotification notification,
        out LanguageLineTransferAttemptNotification? superseded)
    {
        superseded = null;
        lock (_gate)
        {
            if (_completed)
                return LanguageLineTransferQueueWriteResult.Completed;

            if (_pending.Count < _capacity)
            {
                _pending.AddLast(notification);
                _available.Release();
                return LanguageLineTransferQueueWriteResult.Enqueued;
            }

            var replacement = FindReplacement(notification.TransferAttemptId);
            if (replacement is null)
                return LanguageLineTransferQueueWriteResult.Full;

            superseded = replacement.Value;
            _pending.Remove(replacement);
            // The incoming item goes to the tail, so a replacement moves that attempt's latest
            // state to the back of the queue.
            _pending.AddLast(notification);
            return LanguageLineTransferQueueWriteResult.Replaced;
        }
    }

    /// <summary>
    /// Loops back to waiting if a wake-up finds nothing to return and the queue is not completed.
    /// </summary>
    public async ValueTask<LanguageLineTransferAttemptNotification?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                var first = _pending.First;
                if (first is not null)
                {
                    _pending.RemoveFirst();
                    return first.Value;
                }

                if (_completed)
                    return null;
            }
        }
    }

    public void Complete()
    {
        lock (_gate)
        {
            if (_completed)
                return;

            _completed = true;
            _available.Release();
        }
    }

    /// <summary>
    /// The first pass looks only at the incoming attempt, scanning from newest to oldest. It
    /// returns that attempt's newest sequenced item, which is made out of date because later digit
    /// notifications repeat all earlier digits. Otherwise it keeps that attempt's oldest
    /// unsequenced item. Example: with [A start, A#1, A#2] and A#3 arriving, it picks A#2.
    /// </summary>
    private LinkedListNode<LanguageLineTransferAttemptNotification>? FindReplacement(string incomingAttemptId)
    {
        LinkedListNode<LanguageLineTransferAttemptNotification>? superseded = null;
        for (var node = _pending.Last; node is not null; node = node.Previous)
        {
            if (!string.Equals(node.Value.TransferAttemptId, incomingAttemptId, StringComparison.Ordinal))
                continue;

            if (node.Value.Sequence.HasValue)
                return node;
            superseded = node;
        }

        // The second pass skips the newest item of each attempt. It returns the first older
        // sequenced item it meets, or else keeps the oldest older unsequenced one, and falls back
        // to the first pass's pick. If every queued item is its attempt's only entry and no match
        // exists, nothing is found and the write reports Full.
        var seenAttempts = new HashSet<string>(StringComparer.Ordinal);
        LinkedListNode<LanguageLineTransferAttemptNotification>? oldestDigits = null;
        for (var node = _pending.Last; node is not null; node = node.Previous)
        {
            if (seenAttempts.Add(node.Value.TransferAttemptId))
                continue;

            if (node.Value.Sequence.HasValue)
                return node;
            oldestDigits = node;
        }

        return oldestDigits ?? superseded;
    }

    public void Dispose() => _available.Dispose();
}
