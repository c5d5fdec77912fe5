/*
 * Converts VESTA ALI messages into LocationRecord values, runs source flushes as one background
 * loop that never overlaps itself, and tears down VESTA state on stop. ScheduleSourceCdrFlush and
 * FlushSourceCdrAsync share two interlocked flags, _vestaFlushRequested and _vestaFlushInProgress.
 * Callers may request a flush at any rate, but only one flush loop runs at a time. StopVestaAsync
 * removes lifecycle subscriptions and the retry timer before clearing the decoder and the
 * _sourceCdr reference under _vestaGate.
 */
using SolleVia.Vesta.Core;
using SolleVia.Location.Core.Options;
using SolleVia.Location.Core.Transport;
using SolleVia.Location.Core.Models;
using SolleVia.Sipy.Runtime;
using SolleVia.Sipy.Core;
using SolleVia.Sipy.Core.Models;
using ObmeNo.Core;
using ObmeNo.Models.Realtime;
using Serilog;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using SolleVia.Location.Core;
using NewtonsoftFormatting = Newtonsoft.Json.Formatting;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location/CDR service connector with integrated correlation.
/// Listens for location data (ALI, CPN) and correlates with SIPY i3/PRR, pushing results to platform.
/// </summary>
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    /// <summary>
    /// HashSet&lt;string&gt; with the default comparer matches ordinally and case-sensitively, so
    /// "ANI" is not a member.
    /// </summary>
    private static readonly HashSet<string> ValidCorrelationModes = new()
    {
        "ani", "esrn", "station_id"
    };

    private static readonly HashSet<string> ValidTransportTypes = new()
    {
        "serial", "tcp", "tcp-server", "file", "capture", "sipyi3", "sipyprr", "mock"
    };

    /// <summary>
    /// Ani and CallbackNumber both take ali.CallbackNumber, Esrk takes Pani, and StationId comes
    /// from the message Position rather than the ALI. Coordinates are built only when both latitude
    /// and longitude are present. For example, Latitude 40.1 with a null Longitude gives null
    /// Coordinates.
    /// </summary>
    internal static LocationRecord MapVestaAli(VestaMessage message)
    {
        var ali = message.Ali;
        return new LocationRecord
        {
            Ani = ali.CallbackNumber,
            CallbackNumber = ali.CallbackNumber,
            Esrk = ali.Pani,
            Esn = ali.Esn,
            HouseNumber = ali.HouseNumber,
            Address = ali.Address,
            City = ali.City,
            State = ali.State,
            Carrier = ali.Carrier,
            ClassOfService = ali.ClassOfService,
            StationId = message.Position,
            Coordinates = ali.Latitude is null || ali.Longitude is null
                ? null
                : LocationCoordinates.FromLatLong(
                    ali.Latitude.Value,
                    ali.Longitude.Value,
                    ali.AccuracyMeters),
            SourceTimestamp = ali.SourceTimestamp,
            ReceivedAt = message.CapturedAt,
            RawData = ali.RawText,
            ParserType = "vesta-9000"
        };
    }

    /// <summary>
    /// The request flag is set before claiming the in-progress slot, so if a loop is already
    /// running and the compare-exchange fails, that loop still sees the flag and makes another
    /// pass.
    /// </summary>
    private void ScheduleSourceCdrFlush(string owner)
    {
        // Latest-snapshot handoff: overlapping or retried scans publish the
        // latest complete retained ALI walk and never stack retry work.
        Volatile.Write(ref _vestaFlushRequested, 1);
        if (Interlocked.CompareExchange(ref _vestaFlushInProgress, 1, 0) == 0)
            TrackBackgroundTask(FlushSourceCdrAsync(owner));
    }

    private async Task FlushSourceCdrAsync(string owner)
    {
        try
        {
            do
            {
                // Clearing the flag before the flush means a request that arrives during the flush
                // sets it again and causes one more pass, never a queue of passes.
                Interlocked.Exchange(ref _vestaFlushRequested, 0);
                await _sourceCdr!.FlushAsync(owner, _cancellationTokenSource!.Token)
                    .ConfigureAwait(false);
            } while (Volatile.Read(ref _vestaFlushRequested) != 0 &&
                     !_cancellationTokenSource!.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (_cancellationTokenSource!.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the loop ends here, so a flag still set is
            // handled by the finally block.
            _logger.Warning(
                "VESTA CDR retry remains pending; failure type {ExceptionType}",
                ex.GetType().Name);
        }
        finally
        {
            // The slot is released before the flag is rechecked. This catches a request that lost
            // the compare-exchange after the loop's last check, which would otherwise go unserved.
            Volatile.Write(ref _vestaFlushInProgress, 0);
            if (!_cancellationTokenSource!.IsCancellationRequested &&
                Volatile.Read(ref _vestaFlushRequested) != 0)
                ScheduleSourceCdrFlush(owner);
        }
    }

    private async Task StopVestaAsync()
    {
        // Subscriptions and the timer are removed first, so no new VESTA activity starts while the
        // shared state below is being cleared.
        UnsubscribeVestaLifecycleEvents();
        if (_vestaRetryTimer != null)
            await _vestaRetryTimer.DisposeAsync().ConfigureAwait(false);
        _vestaRetryTimer = null;

        lock (_vestaGate)
        {
            // The owner is removed from the source before both references are cleared, so a
            // non-null _vestaOwner is never left behind without its source.
            if (_vestaOwner != null)
                _sourceCdr?.RemoveSource(_vestaOwner);
            _vestaOwner = null;
            _vestaDecoder?.Dispose();
            _vestaDecoder = null;
            _sourceCdr = null;
        }
    }

    private void UnsubscribeVestaLifecycleEvents()
    {
        lock (_vestaLifecycleGate)
        {
            // The flag is cleared under the same lock as the disposal, so a subscriber checking it
            // under that lock cannot add a subscription after the clear.
            _vestaSubscriptionsActive = false;
            foreach (var subscription in _vestaLifecycleSubscriptions.Values)
                subscription.Dispose();
            _vestaLifecycleSubscriptions.Clear();
        }
    }

    private static readonly TimeSpan RealLocationTrackingTtl = TimeSpan.FromHours(2);

    private static readonly TimeSpan RealLocationDeliveryWaitTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// These are the Unix millisecond bounds DateTimeOffset can represent.
    /// DateTimeOffset.FromUnixTimeMilliseconds throws for values outside them.
    /// </summary>
    private static readonly long MinValidUnixMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    private static readonly long MaxValidUnixMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();
    private static readonly TimeSpan SipyPrrReadyRetryInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SipyPrrCompletedCallRetention = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SipyPrrOrphanedCallRetention = TimeSpan.FromHours(24);
    private static readonly TimeSpan SipyPrrDeliveryRetryInterval = TimeSpan.FromSeconds(5);
}
