/*
 * Tracks string keys for a fixed time-to-live under a count cap, with the caller supplying the
 * clock. A dictionary finds each key's node in a linked list kept oldest-added first. Add and
 * Contains purge expired heads before acting, and Add evicts the head when the set is full.
 */
namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// A small, non-concurrent, bounded set with absolute key expiration.
/// </summary>
internal sealed class BoundedExpiringKeySet
{
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Every entry gets the same lifetime, so this order is also expiry order as long as the now
    /// values passed in never decrease.
    /// </summary>
    private readonly LinkedList<Entry> _leastRecentlyAddedFirst = [];
    private readonly int _capacity;
    private readonly TimeSpan _timeToLive;

    public BoundedExpiringKeySet(TimeSpan timeToLive, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            timeToLive,
            TimeSpan.Zero,
            nameof(timeToLive));
        ArgumentOutOfRangeException.ThrowIfLessThan(
            capacity,
            1,
            nameof(capacity));

        _timeToLive = timeToLive;
        _capacity = capacity;
    }

    public int Count => _entries.Count;

    public int Capacity => _capacity;

    /// <summary>
    /// Adds the key if needed and returns whether an old key was evicted.
    /// </summary>
    public bool Add(string key, TimeSpan now)
    {
        RemoveExpired(now);
        Entry replacement = new(key, now + _timeToLive);

        // A repeat key gets a new expiry and moves to the tail, and this path never evicts, even
        // at capacity.
        if (_entries.TryGetValue(key, out LinkedListNode<Entry>? existing))
        {
            _leastRecentlyAddedFirst.Remove(existing);
            existing.Value = replacement;
            _leastRecentlyAddedFirst.AddLast(existing);
            return false;
        }

        bool evicted = false;
        // Capacity is at least 1, so First is non-null here. With capacity 2, adding a, b and then
        // c evicts a and returns true.
        if (_entries.Count >= _capacity)
        {
            Remove(_leastRecentlyAddedFirst.First!);
            evicted = true;
        }

        _entries.Add(key, _leastRecentlyAddedFirst.AddLast(replacement));
        return evicted;
    }

    public bool Contains(string key, TimeSpan now)
    {
        RemoveExpired(now);

        return _entries.ContainsKey(key);
    }

    private void RemoveExpired(TimeSpan now)
    {
        // An entry expires once now reaches its ExpiresAt, and the loop stops at the first head
        // that is still live.
        while (_leastRecentlyAddedFirst.First is { } oldest &&
               oldest.Value.ExpiresAt <= now)
        {
            Remove(oldest);
        }
    }

    private void Remove(LinkedListNode<Entry> node)
    {
        _leastRecentlyAddedFirst.Remove(node);
        _entries.Remove(node.Value.Key);
    }

    private readonly record struct Entry(string Key, TimeSpan ExpiresAt);
}
