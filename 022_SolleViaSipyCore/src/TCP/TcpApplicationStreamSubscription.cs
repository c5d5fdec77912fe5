namespace SolleVia.Sipy.Core.TCP;

using System.Runtime.CompilerServices;
using System.Threading.Channels;

/// <summary>
/// Single-consumer subscription to reassembled TCP application-stream
/// messages that match a subscriber's filter.
/// </summary>
/// <remarks>
/// Enumeration is single-consumer. Callers should pass their own
/// cancellation token to <see cref="ReadAllAsync"/>. Disposing the
/// subscription, or finishing its enumeration, unregisters the subscriber.
/// </remarks>
public sealed class TcpApplicationStreamSubscription : IAsyncDisposable
{
    private readonly ChannelReader<TcpApplicationStreamMessage> _reader;
    private readonly Action _onMessageRead;
    private Func<ValueTask>? _unsubscribe;
    private int _enumerationStarted;

    internal TcpApplicationStreamSubscription(
        string subscriberId,
        ChannelReader<TcpApplicationStreamMessage> reader,
        Func<ValueTask> unsubscribe,
        Action onMessageRead)
    {
        SubscriberId = subscriberId;
        _reader = reader;
        _unsubscribe = unsubscribe;
        _onMessageRead = onMessageRead;
    }

    /// <summary>
    /// Identifier supplied by the consuming protocol adapter.
    /// </summary>
    public string SubscriberId { get; }

    /// <summary>
    /// Enumerates application-stream messages until completion, cancellation or disposal.
    /// </summary>
    public async IAsyncEnumerable<TcpApplicationStreamMessage> ReadAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The exchange lets exactly one enumeration run, even if two start at once. Because this
        // is an async iterator, the check runs on the first MoveNextAsync, not when ReadAllAsync
        // is called.
        if (Interlocked.Exchange(ref _enumerationStarted, 1) != 0)
        {
            throw new InvalidOperationException(
                $"TCP application-stream subscription '{SubscriberId}' can only be enumerated once.");
        }

        try
        {
            await foreach (TcpApplicationStreamMessage message in
                           _reader.ReadAllAsync(cancellationToken))
            {
                // Lowers the subscriber's queued count before the consumer sees the message, so an
                // overload report counts only messages still unread.
                _onMessageRead();
                yield return message;
            }
        }
        finally
        {
            // Runs when the channel completes, the token is cancelled, or the consumer stops
            // early, so each of these unregisters the subscriber.
            await DisposeAsync();
        }
    }

    /// <summary>
    /// Completes the bounded queue and unregisters this subscriber.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Swapping in null makes disposal idempotent: concurrent or repeated calls run the
        // unsubscribe delegate at most once.
        Func<ValueTask>? unsubscribe =
            Interlocked.Exchange(ref _unsubscribe, null);
        return unsubscribe is null
            ? ValueTask.CompletedTask
            : unsubscribe();
    }
}
