/*
 * Removes a key only while its current value equals the given one, leaving an entry that was
 * replaced concurrently in place.
 */
using System.Collections.Concurrent;

namespace SolleVia.Sipy.Runtime;

internal static class ConcurrentDictionaryExtensions
{
    public static bool TryRemoveValue<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        where TKey : notnull
        where TValue : notnull => dictionary.TryRemove(new KeyValuePair<TKey, TValue>(key, value));
}
