using System;
using System.Threading;

namespace ObmeNo.Connectors;

/// <summary>
/// A point-in-time read of what the connector is doing right now —
/// the number of sessions it holds and when it last moved media.
/// </summary>
internal readonly record struct LiveMediaActivity(
    int? ActiveSessions,
    DateTimeOffset? LastMediaAt = null);

/// <summary>
/// Stores the time media was last moved as UTC ticks, written and read with
/// volatile semantics.
/// </summary>
internal struct LastMediaClock
{
    /// <summary>
    /// Zero means never stamped; Read maps it to null.
    /// </summary>
    private long _utcTicks;

    /// <summary>Records the connector is moving media as of now.</summary>
    public void Stamp() => Volatile.Write(ref _utcTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// When the connector last moved media, or null when nothing has been stamped yet.
    /// </summary>
    public readonly DateTimeOffset? Read()
    {
        var ticks = Volatile.Read(in _utcTicks);
        // Ticks come from DateTime.UtcNow, so a zero offset gives the correct UTC instant.
        return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
    }
}
