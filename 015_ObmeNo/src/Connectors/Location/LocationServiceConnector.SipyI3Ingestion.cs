/*
 * Feeds location records into the connector from SIPY connectors. Starting i3 ingestion clears old
 * subscriptions, marks ingestion active and subscribes to each matching capability. A reconcile
 * step drops subscriptions whose generation id has gone and adds new ones. Each delivered event
 * has its HELDresponse XML parsed, is matched to a session by NENA call identifier or ANI, is
 * checked against the discard list, and is pushed on a tracked background task that holds a
 * delivery lease until it ends. The active flag and subscription map are changed only under the i3
 * lifecycle lock.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Core.Parsers;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Location;
using SolleVia.Persist;
using Serilog;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IAsyncDisposable, IVariableOptionsProvider
{
    /// <summary>
    /// Text fields pass through NormalizeWhitespace, and latitude and longitude stay null when the
    /// record has no coordinates; the raw data is a fixed note rather than any HELD XML.
    /// </summary>
    private static LocationRecordRequest BuildMockRequest(string? solleViaCallId, string? referenceCallId, LocationRecord record)
    {
        return new LocationRecordRequest
        {
            SolleViaCallId = solleViaCallId,
            ReferenceCallId = referenceCallId,
            Ani = record.Ani,
            Latitude = record.Coordinates?.Latitude,
            Longitude = record.Coordinates?.Longitude,
            Timestamp = record.ReceivedAt,
            Address = NormalizeWhitespace(record.Address),
            City = NormalizeWhitespace(record.City),
            State = NormalizeWhitespace(record.State),
            Source = MockLocationSource,
            RawData = "Mock generated location"
        };
    }

    private Task StartSipyI3Ingestion()
    {
        // Unsubscribing first disposes any subscriptions left from an earlier start, so a restart
        // does not hold two subscriptions for one generation.
        UnsubscribeSipyI3Events();
        lock (_sipyI3LifecycleLock)
        {
            _sipyI3Active = true;
        }

        // Reconcile returns at once unless the active flag is set, so the flag must be raised
        // before this call.
        ReconcileSipyI3Subscriptions();

        // Zero subscriptions is logged as an error but the active flag stays set, so a later
        // reconcile can still add subscriptions.
        if (_sipyI3Subscriptions.Count == 0)
        {
            _logger.Error("SipyI3 transport requires at least one running SIPY connector with i3 enabled. Ensure the intended provider is active and selected in SIPY Connectors.");
            return Task.CompletedTask;
        }

        _logger.Information(
            "Location Service Connector started (SipyI3 mode, {Count} SIPY connector(s))",
            _sipyI3Subscriptions.Count);
        return Task.CompletedTask;
    }

    private void ReconcileSipyI3Subscriptions()
    {
        lock (_sipyI3LifecycleLock)
        {
            // After a stop has cleared the flag, this check keeps a late reconcile from
            // subscribing again.
            if (!_sipyI3Active)
            {
                return;
            }

            var target = GetTargetSipyCapabilities<SolleVia.DataAgent.ConnectorContracts.ILocationI3FeedCapability>(_connectorConfig);
            var candidateIds = target.Select(capability => capability.ProviderGenerationId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ids are matched case-insensitively against the target set, so 'Gen1' and 'gen1'
            // count as the same generation; ToArray snapshots the keys so entries can be removed
            // inside the loop.
            foreach (var removedId in _sipyI3Subscriptions.Keys
                .Where(id => !candidateIds.Contains(id))
                .ToArray())
            {
                _sipyI3Subscriptions[removedId].Dispose();
                _sipyI3Subscriptions.Remove(removedId);
            }

            foreach (var capability in target)
            {
                // Generations already subscribed are kept, so reconcile can run repeatedly without
                // duplicating subscriptions.
                if (_sipyI3Subscriptions.ContainsKey(capability.ProviderGenerationId))
                {
                    continue;
                }

                IDisposable? subscription = null;
                try
                {
                    subscription = capability.SubscribeI3Location(OnI3LocationEvent);
                    _sipyI3Subscriptions.Add(capability.ProviderGenerationId, subscription);
                    // Clearing the local after the Add means the catch disposes only a
                    // subscription that never reached the map, for example when Add throws because
                    // the id is already a key.
                    subscription = null;
                    _logger.Information("Subscribed to i3 HELDresponse events from SIPY connector '{ConnectorName}'", capability.ProviderName);
                }
                catch (Exception ex)
                {
                    subscription?.Dispose();
                    _logger.Error(ex, "Failed to subscribe to i3 events from SIPY connector '{ConnectorName}' generation '{ProviderGenerationId}'; waiting for capability changes", capability.ProviderName, capability.ProviderGenerationId);
                }
            }
        }
    }

    private void UnsubscribeSipyI3Events()
    {
        lock (_sipyI3LifecycleLock)
        {
            _sipyI3Active = false;
            foreach (var subscription in _sipyI3Subscriptions.Values)
            {
                subscription.Dispose();
            }
            _sipyI3Subscriptions.Clear();
        }
    }

    private void OnI3LocationEvent(SolleVia.DataAgent.ConnectorContracts.ILocationI3Delivery delivery)
    {
        // When no producer lease is granted the event is dropped; the using releases the lease
        // when this handler returns, after the push task has been handed to tracking.
        using var producerLease = TryEnterBackgroundWorkProducer();
        if (producerLease is null)
        {
            return;
        }

        var e = delivery.Event;
        // Events without HELD XML have nothing to parse and are ignored without logging.
        if (string.IsNullOrWhiteSpace(e.HeldResponseXml))
        {
            return;
        }

        try
        {
            // A missing timestamp, or one that fails to parse, falls back to the current UTC time.
            var receivedAt = ParseTimestamp(e.Timestamp) ?? DateTimeOffset.UtcNow;
            var parseResult = _heldParser.Parse(e.HeldResponseXml, receivedAt);

            if (!parseResult.Success || parseResult.Record is null)
            {
                _logger.Warning(
                    "[SipyI3] Failed to parse HELDresponse for {CallId}: {Error}",
                    e.CallIdentifier,
                    parseResult.Error);
                return;
            }

            if (parseResult.Warnings is { Count: > 0 })
            {
                foreach (var warning in parseResult.Warnings)
                {
                    _logger.Debug("[SipyI3] Parse warning for {CallId}: {Warning}", e.CallIdentifier, warning);
                }
            }

            // The return value is ignored; the record counts as correlated only if a SolleVia call
            // id was filled, and an uncorrelated record is still pushed with null session fields.
            TryCorrelateI3Session(delivery, parseResult.Record, out var solleViaCallId, out var referenceCallId, out var positionId, out var callTakerIdentifier);
            var correlated = solleViaCallId is not null;

            // The discard list is checked only for correlated records, since the call-taker
            // identifier comes from the matched session.
            if (correlated && delivery.IsLocationBlocked(callTakerIdentifier))
            {
                _logger.Debug(
                    "[SipyI3] Location record discarded for discard-list identifier {Identifier} (CallId={CallId})",
                    callTakerIdentifier,
                    e.CallIdentifier);
                return;
            }

            var request = MapToRequest(
                parseResult.Record,
                e.HeldResponseXml,
                solleViaCallId,
                referenceCallId,
                positionId,
                CorrelationModeAni,
                null,
                I3HeldLocationSource);

            _logger.Information(
                "[SipyI3] Pushing location for {CallId}: ANI={Ani}, Matched={Matched}, SolleViaCallId={SolleViaCallId}, Position={Position}",
                e.CallIdentifier,
                Redact(parseResult.Record.Ani),
                correlated,
                solleViaCallId,
                positionId);

            // Fire and forget - don't block event processing
            TrackBackgroundTask(PushI3LocationAsync(request, delivery.DeliveryContext.AcquireLease(), e.CallIdentifier));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[SipyI3] Error processing HELDresponse for {CallId}", e.CallIdentifier);
        }
    }

    /// <summary>
    /// Owns the delivery lease taken by the event handler; the finally disposes it on success,
    /// failure or cancellation. Cancellation is swallowed only while the connector's token source
    /// reports it, and any other exception, including a cancellation from elsewhere, is logged.
    /// </summary>
    private async Task PushI3LocationAsync(LocationRecordRequest request, SolleVia.DataAgent.ConnectorContracts.ILocationProviderDeliveryLease deliveryLease, string? callIdentifier)
    {
        try
        {
            await PushProviderLocationAsync(request, deliveryLease);
        }
        catch (OperationCanceledException) when (_cancellationTokenSource?.IsCancellationRequested == true)
        {
            // Connector is stopping, expected during shutdown
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[SipyI3] Error pushing location for {CallId}", callIdentifier);
        }
        finally
        {
            deliveryLease.Dispose();
        }
    }
    
    /// <summary>
    /// Correlates an i3 HELDresponse with a session (prefers NENA call identifier match, falls back to ANI).
    /// </summary>
    private bool TryCorrelateI3Session(
        SolleVia.DataAgent.ConnectorContracts.ILocationI3Delivery delivery,
        LocationRecord record,
        out string? solleViaCallId,
        out string? referenceCallId,
        out string? positionId,
        out string? callTakerIdentifier)
    {
        // All outputs start null so a failed match leaves nothing set for the caller.
        solleViaCallId = null;
        referenceCallId = null;
        positionId = null;
        callTakerIdentifier = null;

        var nenaCallId = delivery.Event.CallIdentifier;
        if (!string.IsNullOrWhiteSpace(nenaCallId))
        {
            // A session found by NENA call identifier wins; ANI is tried only when the identifier
            // is blank or matches no session.
            var session = delivery.FindSessionByNenaCallId(nenaCallId);
            if (session is not null)
            {
                solleViaCallId = session.SolleViaCallId;
                referenceCallId = session.ReferenceCallId;
                positionId = session.PositionId?.ToString();
                callTakerIdentifier = session.CallTakerIdentifier;
                return true;
            }
        }

        // A blank ANI returns false without a lookup; otherwise TryCorrelateSession fills the
        // outputs, labelling the match 'ANI'.
        return !string.IsNullOrWhiteSpace(record.Ani) && TryCorrelateSession(delivery, record.Ani, "ANI", out solleViaCallId, out referenceCallId, out positionId, out callTakerIdentifier);
    }

    /// <summary>
    /// Parses a timestamp string into a DateTimeOffset.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? timestamp)
    {
        if (string.IsNullOrWhiteSpace(timestamp))
        {
            return null;
        }

        // Invariant culture makes a string such as an ISO 8601 timestamp with offset parse the
        // same on any machine; a string that fails gives null instead of throwing.
        return DateTimeOffset.TryParse(timestamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    private async Task StartSipyPrrIngestion()
    {
        // Old subscriptions and the previous delivery queue are torn down before a new queue is
        // built, so deliveries never reach a queue from an earlier start.
        UnsubscribeSipyPrrEvents();
        await StopSipyPrrDeliveryQueueAsync().ConfigureAwait(false);
        lock (_sipyPrrLifecycleLock)
        {
            // Resetting the stopped flag and creating the queue happen together under the PRR
            // lock; the queue gets PushPrrLocationAsync as its push callback along with the
            // configured retention and retry settings.
            _sipyPrrStopped = false;
            _sipyPrrDeliveryQueue = new PrrLocationDeliveryQueue(
                _logger,
                PushPrrLocationAsync,
                SipyPrrCompletedCallRetention,
                SipyPrrOrphanedCallRetention,
                SipyPrrDeliveryRetryInterval);
        }

        // Subscribing comes last so events can arrive only once the new queue exists.
        TryAdvanceSipyPrrSubscriptions();
    }
}
