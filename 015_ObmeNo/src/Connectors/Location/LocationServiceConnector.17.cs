using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.Location.Transports;
using ObmeNo.Core;
using ObmeNo.Models.Location;
using ObmeNo.Models.Realtime;
using ObmeNo.Observability;
using ObmeNo.Observability.Metrics;
using ObmeNo.Services;
using ObmeNo.Services.Cad;
using ObmeNo.Services.Cad.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System.Buffers;
using System.Text.Json;
using System.Timers;
using Tracing = ObmeNo.Observability.Tracing;

namespace ObmeNo.Connectors.Location
{
    public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
    {
        private partial record MockLocationConfig
        {
            /// <summary>
            /// Positional deconstruction, so a mock config can be unpacked into locals in this
            /// order.
            /// </summary>
            public void Deconstruct(out int IntervalSeconds, out double OriginLatitude, out double OriginLongitude, out double MaxStepMeters, out double MaxDriftMeters, out string? City, out string? State, out string? Address)
            {
                IntervalSeconds = this.IntervalSeconds;
                OriginLatitude = this.OriginLatitude;
                OriginLongitude = this.OriginLongitude;
                MaxStepMeters = this.MaxStepMeters;
                MaxDriftMeters = this.MaxDriftMeters;
                City = this.City;
                State = this.State;
                Address = this.Address;
            }
        }

        /// <summary>
        /// Queued unit of outbound work that pairs a location request with the delivery lease it
        /// was accepted under.
        /// </summary>
        private sealed record LocationPushWorkItem(
            LocationRecordRequest Request,
            ILocationProviderDeliveryLease DeliveryLease);
        /// <summary>
        /// Snapshot of the session and position capabilities a location record can be matched
        /// against; positions are looked up by string key.
        /// </summary>
        private sealed record ActiveCorrelationTargets(
            IReadOnlyList<ITelephonySessionsCapability> Sessions,
            IReadOnlyDictionary<string, ISipyPositionsCapability> Positions);
        /// <summary>
        /// Handle returned for one background work producer; disposing it tells the owning
        /// connector that this producer has left.
        /// </summary>
        private sealed class BackgroundWorkProducerRegistration : IDisposable
        {
            private LocationServiceConnector? _owner;

            public BackgroundWorkProducerRegistration(LocationServiceConnector owner) => _owner = owner;

            public void Dispose()
            {
                // Interlocked.Exchange clears the owner atomically, so ExitBackgroundWorkProducer
                // runs at most once even if Dispose is called twice or from several threads at
                // once.
                Interlocked.Exchange(ref _owner, null)?.ExitBackgroundWorkProducer();
            }
        }

        private sealed partial record PendingEarlyPhaseFallback(
            string SolleViaCallId,
            string ReferenceCallId,
            string PositionId,
            ILocationProviderDeliveryLease DeliveryLease,
            EarlyPhaseLocationConfig Location,
            CancellationTokenSource CancellationTokenSource);
    }
}
