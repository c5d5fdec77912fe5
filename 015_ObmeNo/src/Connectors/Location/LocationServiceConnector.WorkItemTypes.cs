/*
 * Defines private helper types for the location connector: a push work item that pairs a location
 * request with its delivery lease, a snapshot of telephony session and position capabilities, a
 * disposable registration that leaves background work production when disposed, and a pending
 * early-phase fallback record.
 */
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Core;
using ObmeNo.Models.Location;
using ObmeNo.Models.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System.Buffers;
using System.Text.Json;
using System.Timers;

namespace ObmeNo.Connectors.Location
{
    public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
    {
        private sealed record LocationPushWorkItem(
            LocationRecordRequest Request,
            ILocationProviderDeliveryLease DeliveryLease);
        private sealed record ActiveCorrelationTargets(
            IReadOnlyList<ITelephonySessionsCapability> Sessions,
            IReadOnlyDictionary<string, ISipyPositionsCapability> Positions);
        private sealed class BackgroundWorkProducerRegistration : IDisposable
        {
            private LocationServiceConnector? _owner;

            public BackgroundWorkProducerRegistration(LocationServiceConnector owner) => _owner = owner;

            public void Dispose()
            {
                // Interlocked.Exchange clears the owner atomically, so ExitBackgroundWorkProducer
                // runs at most once, even when Dispose is called repeatedly or concurrently.
                Interlocked.Exchange(ref _owner, null)?.ExitBackgroundWorkProducer();
            }
        }

        /// <summary>
        /// Bundles the call identifiers, delivery lease and early-phase config with its own
        /// CancellationTokenSource, so each pending fallback can be cancelled on its own.
        /// </summary>
        private sealed record PendingEarlyPhaseFallback(
            string SolleViaCallId,
            string ReferenceCallId,
            string PositionId,
            ILocationProviderDeliveryLease DeliveryLease,
            EarlyPhaseLocationConfig Location,
            CancellationTokenSource CancellationTokenSource);
    }
}
