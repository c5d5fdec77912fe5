using Serilog.Core;
using Serilog.Events;

namespace ObmeNo.Core.Logging;

/// <summary>
/// Adds the number of packets counted so far to every event of the loggers it is attached to.
/// </summary>
public class PacketCounterEnricher : ILogEventEnricher
{
    public const string PropertyName = "packet_count";

    private long _packetCount;

    public long Increment() => Interlocked.Increment(ref _packetCount);

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(PropertyName, Interlocked.Read(ref _packetCount)));
    }
}
