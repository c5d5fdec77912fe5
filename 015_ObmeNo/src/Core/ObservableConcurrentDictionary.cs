/*
 * Wraps a ConcurrentDictionary and raises events when a key is first added or removed. Adds
 * through TryAdd and the indexer both raise ItemAdded. Replacing an existing key's value raises
 * nothing.
 */
using System.Collections.Concurrent;

namespace ObmeNo.Core;

public class ObservableConcurrentDictionary<TKey, TValue>
{
    private readonly ConcurrentDictionary<TKey, TValue> _dict = new();

    public event Action<TKey, TValue>? ItemAdded;
    public event Action<TKey, TValue>? ItemRemoved;

    public bool TryAdd(TKey key, TValue value)
    {
        var added = _dict.TryAdd(key, value);
        if (added) ItemAdded?.Invoke(key, value);
        return added;
    }

    public bool TryRemove(TKey key, out TValue value)
    {
        var removed = _dict.TryRemove(key, out value);
        // A removal whose value is null succeeds but raises no ItemRemoved.
        if (removed && value != null) ItemRemoved?.Invoke(key, value);
        return removed;
    }

    public bool TryGetValue(TKey key, out TValue value) => _dict.TryGetValue(key, out value);

    public TValue this[TKey key]
    {
        get => _dict[key];
        set
        {
            // TryAdd runs first so that only a new key raises ItemAdded. An existing key is then
            // overwritten silently.
            var added = _dict.TryAdd(key, value);
            if (added)
            {
                ItemAdded?.Invoke(key, value);
            }
            else
            {
                _dict[key] = value;
            }
        }
    }
    
    public System.Collections.Generic.ICollection<TValue> Values => _dict.Values;
    
    public bool ContainsKey(TKey key) => _dict.ContainsKey(key);

    public int Count => _dict.Count;
}
