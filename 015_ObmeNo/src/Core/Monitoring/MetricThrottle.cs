/*
 * Time-gates metric emission: ShouldEmit returns true once the interval has elapsed since the last
 * recorded tick, which starts at zero so the first call passes.
 */
using System;
using System.Threading;

namespace ObmeNo.Core.Monitoring;

public sealed class MetricThrottle
{
    private readonly long _intervalTicks;
    private long _lastEmissionTicks;

    public MetricThrottle(int intervalMilliseconds)
    {
        if (intervalMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalMilliseconds), "Interval must be greater than zero.");
        }

        _intervalTicks = TimeSpan.FromMilliseconds(intervalMilliseconds).Ticks;
        _lastEmissionTicks = 0;
    }

    public bool ShouldEmit()
    {
        var nowTicks = DateTime.UtcNow.Ticks;
        var lastTicks = Interlocked.Read(ref _lastEmissionTicks);

        if (nowTicks - lastTicks < _intervalTicks)
        {
            return false;
        }

        // Among callers racing on the same old tick, only the one whose swap succeeds returns
        // true.
        return Interlocked.CompareExchange(ref _lastEmissionTicks, nowTicks, lastTicks) == lastTicks;
    }
}
