using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Runtime;

/// <summary>Per-call destination of <see cref="LocationDeliveryQueue"/>; disposed with its call queue.</summary>
public interface ILocationDeliveryTarget : IDisposable
{
    ValueTask<LocationDeliveryOutcome> PublishAsync(LocationCallContext call, LocationRecord location, CancellationToken cancellationToken);
}

/// <summary>Where <see cref="LocationIngestionRuntime"/> publishes correlated locations.</summary>
public interface ILocationRecordSink
{
    ValueTask<LocationDeliveryOutcome> PublishAsync(LocationCallContext call, LocationRecord location, CancellationToken cancellationToken);
}
