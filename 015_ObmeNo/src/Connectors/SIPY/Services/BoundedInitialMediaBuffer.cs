using SolleVia.Sipy.Core.Buffers;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Holds media that arrives before its call can take it: at most <c>capacityPerStream</c> items for
/// each of at most <c>maxStreams</c> stream keys. Items drain in arrival order. Not thread-safe;
/// callers hold their own gate.
/// </summary>
internal sealed class BoundedInitialMediaBuffer<TKey, TItem> where TKey : notnull
{
    private readonly int _capacityPerStream;
    private readonly int _maxStreams;
    private readonly Dictionary<TKey, int> _countsByStream;
    private readonly Queue<TItem> _items = new();

    public BoundedInitialMediaBuffer(int capacityPerStream, int maxStreams, IEqualityComparer<TKey> comparer)
    {
        _capacityPerStream = capacityPerStream;
        _maxStreams = maxStreams;
        _countsByStream = new Dictionary<TKey, int>(comparer);
    }

    public int Count => _items.Count;

    public InitialMediaBufferWriteResult TryAdd(TKey streamKey, TItem item)
    {
        _countsByStream.TryGetValue(streamKey, out var count);
        if (count == 0 && _countsByStream.Count >= _maxStreams)
            return InitialMediaBufferWriteResult.StreamLimitReached;
        if (count >= _capacityPerStream)
            return InitialMediaBufferWriteResult.StreamCapacityReached;

        _countsByStream[streamKey] = count + 1;
        _items.Enqueue(item);
        return InitialMediaBufferWriteResult.Buffered;
    }

    /// <summary>Removes and returns every buffered item in arrival order.</summary>
    public IReadOnlyList<TItem> Drain()
    {
        var drained = _items.ToArray();
        Clear();
        return drained;
    }

    public void Clear()
    {
        _items.Clear();
        _countsByStream.Clear();
    }
}
