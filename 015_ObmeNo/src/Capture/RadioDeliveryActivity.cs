/*
 * Counts open radio endpoints and in-flight deliveries with interlocked counters. Each Track call
 * increments a counter and returns a handle whose disposal undoes it. Read turns both counts and
 * the last delivery stamp into a radio activity snapshot, or null when both counts are zero.
 */
using SolleVia.DataAgent.UpdaterPipe;
using ObmeNo.Connectors;

namespace ObmeNo.Capture;

/// <summary>
/// Tracks open radio endpoints and active radio deliveries, and the time of
/// the most recent delivery.
/// </summary>
public sealed class RadioDeliveryActivity
{
    private int _endpoints;
    private int _deliveries;
    private LastMediaClock _lastDelivery;

    internal IDisposable TrackEndpoint()
    {
        Interlocked.Increment(ref _endpoints);
        return new Release(() => Interlocked.Decrement(ref _endpoints));
    }

    internal IDisposable TrackDelivery()
    {
        // The stamp is taken when a delivery opens and again when it is released.
        _lastDelivery.Stamp();
        Interlocked.Increment(ref _deliveries);
        return new Release(() =>
        {
            _lastDelivery.Stamp();
            Interlocked.Decrement(ref _deliveries);
        });
    }

    internal MediaFamilyActivity? Read()
    {
        var deliveries = Volatile.Read(ref _deliveries);
        var endpoints = Volatile.Read(ref _endpoints);
        return endpoints == 0 && deliveries == 0
            ? null
            : new MediaFamilyActivity("radio", endpoints, deliveries, _lastDelivery.Read());
    }

    private sealed class Release(Action release) : IDisposable
    {
        /// <summary>
        /// Exchange swaps the action out for null, so only the first Dispose runs it and a repeated
        /// Dispose cannot decrement twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
}
