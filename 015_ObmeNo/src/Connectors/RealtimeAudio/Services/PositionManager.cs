/*
 * Keeps an in-memory concurrent map of Position records, keyed by the identifier that
 * SIPUtils.CleanSIPAddress returns. Lookups, adds and removes all clean their input the same way
 * before they touch the map. UpdatePositions replaces the whole set, while AddOrUpdatePosition and
 * RemovePosition change one entry at a time. An identifier that cleans to null is rejected in
 * every path. After Dispose, the lookup and update methods throw ObjectDisposedException, while
 * Count and IsEmpty go on reading the emptied map.
 */
using System.Collections.Concurrent;
using ObmeNo.Models.Realtime;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio.Services;

/// <summary>
/// Manages position/endpoint collections and SIP identifier normalization.
/// Handles position updates and lookup operations with thread safety.
/// </summary>
public class PositionManager : IDisposable
{
    /// <summary>
    /// The key is the cleaned identifier, not Position.Identifier, so two positions whose
    /// identifiers clean to the same key share one slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, Position> _positions = new();
    private readonly ILogger _logger;
    private bool _disposed;

    public PositionManager(ILogger logger)
    {
        _logger = logger.ForContext<PositionManager>();
    }

    /// <summary>
    /// Gets all positions managed by this instance
    /// </summary>
    public List<Position> GetPositions()
    {
        ThrowIfDisposed();
        // Returns a snapshot list, so later changes to the map do not show up in it.
        return _positions.Values.ToList();
    }

    /// <summary>
    /// Gets a position by identifier
    /// </summary>
    public Position? GetPosition(string identifier)
    {
        ThrowIfDisposed();
        // A null cleaned identifier can never match a key, so it yields null instead of throwing.
        var cleanIdentifier = SIPUtils.CleanSIPAddress(identifier);
        if (cleanIdentifier == null)
            return null;
            
        _positions.TryGetValue(cleanIdentifier, out var position);
        return position;
    }

    /// <summary>
    /// Tries to get a position by identifier
    /// </summary>
    public bool TryGetPosition(string identifier, out Position? position)
    {
        ThrowIfDisposed();
        // Goes through GetPosition, so the identifier is cleaned the same way, and the out value
        // is null whenever this returns false.
        position = GetPosition(identifier);
        return position != null;
    }

    /// <summary>
    /// Updates the positions for this endpoint
    /// </summary>
    public void UpdatePositions(List<Position> positions)
    {
        ThrowIfDisposed();
        
        if (positions == null)
            throw new ArgumentNullException(nameof(positions));

        // Clearing first makes the call a full replacement, so positions that are not in the new
        // list are dropped.
        _positions.Clear();

        // Entries whose identifier cleans to null are dropped without a warning. The log below
        // shows both counts, so 5 inputs with 1 invalid logs 4 of 5.
        var validPositions = positions.Where(x => SIPUtils.CleanSIPAddress(x.Identifier) != null).ToList();
        
        foreach (var position in validPositions)
        {
            var cleanId = SIPUtils.CleanSIPAddress(position.Identifier)!;
            // TryAdd keeps the first entry for a key. If two valid positions clean to the same
            // identifier, the later one is ignored, so 3 valid inputs sharing one key leave 2.
            _positions.TryAdd(cleanId, position);
        }

        _logger.Information("Updated {Count} positions (filtered from {OriginalCount})", 
            _positions.Count, positions.Count);

        LogUpdatedPositions();
    }

    /// <summary>
    /// Adds or updates a single position
    /// </summary>
    public void AddOrUpdatePosition(Position position)
    {
        ThrowIfDisposed();
        
        if (position == null)
            throw new ArgumentNullException(nameof(position));

        var cleanId = SIPUtils.CleanSIPAddress(position.Identifier);
        if (cleanId == null)
        {
            _logger.Warning("Cannot add position with invalid identifier: {Identifier}", position.Identifier);
            return;
        }

        // Replaces any existing entry under the same cleaned key. An invalid identifier above is
        // only logged as a warning and is not thrown.
        _positions.AddOrUpdate(cleanId, position, (_, _) => position);
        
        _logger.Debug("Added/updated position: {Identifier} - {Name}", cleanId, position.Name);
    }

    /// <summary>
    /// Removes a position by identifier
    /// </summary>
    public bool RemovePosition(string identifier)
    {
        ThrowIfDisposed();
        
        var cleanIdentifier = SIPUtils.CleanSIPAddress(identifier);
        if (cleanIdentifier == null)
            return false;

        // Returns false both for an identifier that cleans to null and for a key that is not in
        // the map.
        var removed = _positions.TryRemove(cleanIdentifier, out var removedPosition);
        
        if (removed && removedPosition != null)
        {
            _logger.Debug("Removed position: {Identifier} - {Name}", cleanIdentifier, removedPosition.Name);
        }
        
        return removed;
    }

    /// <summary>
    /// Gets count of managed positions
    /// </summary>
    public int Count => _positions.Count;

    /// <summary>
    /// Checks if any positions are managed
    /// </summary>
    public bool IsEmpty => _positions.IsEmpty;

    private void LogUpdatedPositions()
    {
        foreach (var kvp in _positions)
        {
            _logger.Debug("{Identifier}: {Name} - {LanguageLineExtension}", 
                kvp.Key, kvp.Value.Name, kvp.Value.LanguageLineExtension);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(PositionManager));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _logger.Debug("Disposing PositionManager with {Count} positions", _positions.Count);

        // The map is emptied before the flag is set. Count and IsEmpty do not check the flag, so
        // afterwards they read 0 and true.
        _positions.Clear();

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
