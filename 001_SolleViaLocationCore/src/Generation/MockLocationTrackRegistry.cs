namespace SolleVia.Location.Core.Generation;

using System.Collections.Concurrent;
using SolleVia.Location.Core.Models;

/// <summary>
/// Thread-safe registry that maps active call-control call IDs to their
/// <see cref="MockLocationGenerator"/> instances.
/// One registry should be shared across the process; each call gets its own
/// independent generator seeded at Start so the walk is reproducible.
/// </summary>
public class MockLocationTrackRegistry
{
    private readonly ConcurrentDictionary<string, MockLocationGenerator> _generators = new();

    /// <summary>
    /// Starts (or restarts) simulated tracking for the given call.
    /// Creates a new generator from <paramref name="options"/> with the given
    /// <paramref name="seed"/> and replaces any existing generator for the same
    /// <paramref name="callId"/> atomically.
    /// </summary>
    public void Start(string callId, long seed, MockLocationOptions options)
    {
        // The indexer overwrites any existing entry, so calling Start again resets the walk to the
        // origin with the new seed. If options are invalid, the constructor throws before the
        // dictionary is touched, so the previous generator stays in place.
        _generators[callId] = new MockLocationGenerator(options, seed);
    }

    /// <summary>
    /// Advances the call's generator by one step and returns the next location record,
    /// or <see langword="null"/> if no generator exists for <paramref name="callId"/>.
    /// </summary>
    public LocationRecord? Next(string callId, string? ani = null, DateTimeOffset? receivedAt = null)
    {
        // A generator removed by Stop after this lookup can still produce one more record for the
        // caller that already holds it.
        return !_generators.TryGetValue(callId, out var gen) ? null : gen.GenerateNext(ani, receivedAt);
    }

    /// <summary>
    /// Removes the generator for the given call, stopping simulated tracking.
    /// Returns <see langword="true"/> if a generator existed and was removed;
    /// returns <see langword="false"/> if the call was not being tracked.
    /// </summary>
    public bool Stop(string callId)
    {
        return _generators.TryRemove(callId, out _);
    }

    /// <summary>Returns <see langword="true"/> if simulated tracking is active for the given call.</summary>
    public bool IsTracking(string callId) => _generators.ContainsKey(callId);

    /// <summary>
    /// Removes all active generators. Use for test teardown or service shutdown
    /// to release resources without waiting for individual Stop() calls.
    /// </summary>
    public void StopAll()
    {
        // Clear does not wait for in-flight Next calls. Those finish on generators that are no
        // longer registered.
        _generators.Clear();
    }
}
