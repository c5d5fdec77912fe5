/*
 * Turns one parsed location record into one or more location pushes, optionally tagged with call
 * context from SIPY telephony connectors. With correlation on, each active SIPY session source is
 * matched by ANI, ESRN or station ID and yields its own work item holding a delivery lease from
 * that source. Matches whose call taker is on that source's discard list are dropped. With
 * correlation off, or when no source is available and none was explicitly chosen, one unmatched
 * request goes out with no lease. The work items are then sent one at a time, and every lease is
 * disposed once sending ends, whether it succeeded or failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Autofac;
using Autofac.Core;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core.Models;
using SolleVia.PlatformClient;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.Location;
using Polly;
using Quartz;
using Serilog;

#nullable enable

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
    #region Correlation

    private Task CorrelateAndPushAsync(SolleVia.Location.Core.Models.LocationRecord record, string rawDataString)
    {
        // The config is read once into a local, so every step for this record uses the same
        // settings object.
        var config = _connectorConfig;
        // Declared outside the try so the catch can dispose any leases already acquired when a
        // later step throws.
        var workItems = new List<LocationPushWorkItem>();

        try
        {
            // Without a config nothing is pushed and the returned task is already complete.
            if (config == null) return Task.CompletedTask;

            if (config.EnableSipyCorrelation)
            {
                var activeCorrelationTargets = GetActiveCorrelationTargets(config);

                var sessionCapabilities = activeCorrelationTargets.Sessions;
                var correlationMode = ResolveCorrelationMode(config);
                var positionsByProviderGeneration = activeCorrelationTargets.Positions;
                // No sources at all: an explicit SIPY selection stops here with nothing sent,
                // while automatic selection falls back to one unmatched push.
                if (sessionCapabilities.Count == 0)
                {
                    if (LocationSipySelection.IsExplicit(
                            config.SipyConnectorIds,
                            config.SipyConnectorNames))
                    {
                        _logger.Error(
                            "Correlation stopped because none of the explicitly configured SIPY connectors are available");
                        return Task.CompletedTask;
                    }

                    _logger.Warning(
                        "Correlation enabled but no SIPY connectors found or running. Pushing unmatched with Location connector token");
                    var unmatchedRequest = MapToRequest(
                        record,
                        rawDataString,
                        null,
                        null,
                        null,
                        correlationMode,
                        null,
                        "ALI");
                    // A null lease sends this item through PushToBackendAsync instead of a
                    // provider-specific push.
                    workItems.Add(new LocationPushWorkItem(unmatchedRequest, null));
                    return PushLocationWorkItemsAsync(workItems, record.Ani);
                }

                // Each source is handled on its own, so two running SIPY connectors can produce
                // two pushes of the same record, each matched or unmatched on its own.
                foreach (var sessions in sessionCapabilities)
                {
                    // These are reset on every pass so a match from one source never carries over
                    // to the next.
                    string? solleViaCallId = null;
                    string? referenceCallId = null;
                    string? positionId = null;
                    string? callTakerIdentifier = null;
                    bool isCorrelated = false;

                    switch (correlationMode)
                    {
                        case CorrelationModeAni:
                            if (!string.IsNullOrWhiteSpace(record.Ani))
                            {
                                isCorrelated = TryCorrelateSession(
                                    sessions,
                                    record.Ani,
                                    "ANI",
                                    out solleViaCallId,
                                    out referenceCallId,
                                    out positionId,
                                    out callTakerIdentifier);
                            }

                            break;
                        case CorrelationModeEsrn:
                            if (!string.IsNullOrWhiteSpace(record.Esrn))
                            {
                                isCorrelated = TryCorrelateSession(
                                    sessions,
                                    record.Esrn,
                                    "ESRN",
                                    out solleViaCallId,
                                    out referenceCallId,
                                    out positionId,
                                    out callTakerIdentifier);
                            }

                            break;
                        case CorrelationModeStationId:
                            // In station ID mode, the positions capability is looked up by the
                            // source's provider generation; if the map or the entry is missing,
                            // capability stays null and no match is possible.
                            ISipyPositionsCapability? capability = null;
                            if (
                                positionsByProviderGeneration?.TryGetValue(
                                    sessions.ProviderGenerationId,
                                    out capability) != true)
                            {
                                capability = null;
                            }
                            
                            var position = capability?.FindPositionByStationId(record.StationId);
                            if (position != null)
                            {
                                _logger.Debug(
                                    "Station ID {StationId} mapped to position {PositionName} (Id={PositionId})",
                                    record.StationId, position.Name, position.Id);
                                
                                var session = sessions.FindSessionByPosition(position.Id);
                                if (session != null)
                                {
                                    solleViaCallId = session.SolleViaCallId;
                                    referenceCallId = session.ReferenceCallId;
                                    // Here the position ID comes from the looked-up position, not
                                    // from the session, unlike the ANI and ESRN paths.
                                    positionId = position.Id.ToString();
                                    callTakerIdentifier = session.CallTakerIdentifier;
                                    isCorrelated = true;
                                    _logger.Information(
                                        "SIPY correlation matched via StationID: StationId={StationId}, PositionName={PositionName}, PositionIdentifier={PositionIdentifier}, SipyConnector={SipyConnector}, SolleViaCallId={SolleViaCallId}",
                                        record.StationId, position.Name, position.Identifier, sessions.ProviderName, solleViaCallId);
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(record.StationId))
                            {
                                // This warning is logged only for a non-blank station ID, which
                                // covers both a missing position and a missing positions
                                // capability.
                                _logger.Warning(
                                    "Station ID {StationId} has no matching position in connector '{ConnectorName}'",
                                    record.StationId, sessions.ProviderName);
                            }

                            break;
                        default:
                            // An unknown mode is matched as ANI, but the unknown mode string is
                            // still passed to MapToRequest, so that request carries it in
                            // LocationConfig.
                            _logger.Warning(
                                "Unrecognized correlation mode '{Mode}', treating as ANI", correlationMode);
                            if (!string.IsNullOrWhiteSpace(record.Ani))
                            {
                                isCorrelated = TryCorrelateSession(
                                    sessions,
                                    record.Ani,
                                    "ANI",
                                    out solleViaCallId,
                                    out referenceCallId,
                                    out positionId,
                                    out callTakerIdentifier);
                            }

                            break;
                    }

                    // A blocked call taker removes this source completely: no request is built and
                    // no lease is taken.
                    if (isCorrelated &&
                        sessions.IsLocationBlocked(callTakerIdentifier))
                    {
                        _logger.Debug(
                            "Correlation ({Mode}): location record discarded for discard-list identifier {Identifier} in connector '{ConnectorName}'",
                            correlationMode,
                            callTakerIdentifier,
                            sessions.ProviderName);
                        continue;
                    }

                    // An unmatched result is still pushed through this source's lease, just
                    // without call IDs.
                    if (!isCorrelated)
                        _logger.Debug(
                            "Correlation ({Mode}): no active session in connector '{ConnectorName}' — sending unmatched",
                            correlationMode, sessions.ProviderName);

                    // The station ID is passed in every mode, but MapToRequest uses it only in
                    // station ID mode.
                    var requestRecord = MapToRequest(
                        record,
                        rawDataString,
                        solleViaCallId,
                        referenceCallId,
                        positionId,
                        correlationMode,
                        record.StationId,
                        "ALI");
                    // Ownership of the lease passes to the work item; PushLocationWorkItemsAsync,
                    // or the catch below, disposes it.
                    workItems.Add(new LocationPushWorkItem(
                        requestRecord,
                        sessions.DeliveryContext.AcquireLease()));
                }

                // If every source was blocked, the list is empty and nothing is sent.
                return PushLocationWorkItemsAsync(workItems, record.Ani);
            }
            else
            {
                // With correlation off, ANI mode is used, so the request gets no LocationConfig.
                var requestRecord = MapToRequest(
                    record,
                    rawDataString,
                    null,
                    null,
                    null,
                    CorrelationModeAni,
                    null,
                    "ALI");
                workItems.Add(new LocationPushWorkItem(requestRecord, null));
                return PushLocationWorkItemsAsync(workItems, record.Ani);
            }
        }
        catch (Exception ex)
        {
            // Leases taken before the failure would otherwise never be released, because the push
            // method never receives them.
            foreach (var workItem in workItems)
                workItem.DeliveryLease?.Dispose();

            _logger.Error(ex, "Error during location correlation/push for ANI={Ani}", Redact(record.Ani));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Sends the items in order. The first failure stops the remaining sends, and cancellation is
    /// swallowed without logging. The finally block disposes every lease, including those for items
    /// that were never sent.
    /// </summary>
    private async Task PushLocationWorkItemsAsync(
        IReadOnlyList<LocationPushWorkItem> workItems, string? ani)
    {
        try
        {
            foreach (var workItem in workItems)
            {
                if (workItem.DeliveryLease is not null)
                    await PushProviderLocationAsync(
                        workItem.Request,
                        workItem.DeliveryLease,
                        CancellationToken.None);
                else
                    await PushToBackendAsync(workItem.Request, CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error pushing correlated location for ANI={Ani}", Redact(ani));
        }
        finally
        {
            foreach (var workItem in workItems)
                workItem.DeliveryLease?.Dispose();
        }
    }

    private bool IsSessionWithinWindow(
        TelephonySessionSnapshot session, string matchType, string identifier)
    {
        // Fast match skips the age check, so any session found counts as a match however old it
        // is.
        if (_connectorConfig!.EnableAgentFastMatch)
            return true;

        // Example: a session created 4500 ms ago against a 3000 ms window gives 4500 > 3000, so it
        // is rejected; an age exactly equal to the window still passes.
        var age = (int)(DateTimeOffset.UtcNow - session.CreatedAtUtc).TotalMilliseconds;
        if (age > _connectorConfig.CorrelationWindowMs)
        {
            _logger.Debug(
                "SIPY correlation: {MatchType} session too old ({SessionAgeMs}ms > {WindowMs}ms), identifier={Identifier}",
                matchType, age, _connectorConfig.CorrelationWindowMs, Redact(identifier));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks up an active SIPY session by identifier (ANI or ESRN), validates the correlation
    /// window and extracts the correlated fields into the out parameters.
    /// Returns false when no active session matches or the session is too old.
    /// </summary>
    private bool TryCorrelateSession(
        ITelephonySessionLookup capability,
        string identifier,
        string matchType,
        out string? solleViaCallId,
        out string? referenceCallId,
        out string? positionId,
        out string? callTakerIdentifier)
    {
        // Outs are cleared first so a false return always leaves all four null.
        solleViaCallId = null;
        referenceCallId = null;
        positionId = null;
        callTakerIdentifier = null;

        var session = capability.FindSessionByIdentifier(identifier);
        if (session == null
            || !IsSessionWithinWindow(session, matchType, identifier))
        {
            return false;
        }

        solleViaCallId = session.SolleViaCallId;
        referenceCallId = session.ReferenceCallId;
        // The session may have no position, in which case the ID stays null and MapToRequest falls
        // back to the record's own position ID.
        positionId = session.PositionId?.ToString();
        callTakerIdentifier = session.CallTakerIdentifier;
        // Age is measured again only for the log, so it can be a few milliseconds above the value
        // the window check saw.
        var sessionAge = (int)(DateTimeOffset.UtcNow - session.CreatedAtUtc).TotalMilliseconds;

        _logger.Information(
            "SIPY correlation matched via {MatchType}: identifier={Identifier}, SolleViaCallId={SolleViaCallId}, ReferenceCallId={ReferenceCallId}, PositionId={PositionId}, SessionAgeMs={SessionAgeMs}",
            matchType, Redact(identifier), solleViaCallId, referenceCallId, positionId, sessionAge);

        return true;
    }

    /// <summary>
    /// Maps a parsed location record to the API request, attaching correlation context
    /// (SolleVia call ID, reference call ID, position ID) and location configuration when present.
    /// </summary>
    internal static LocationRecordRequest MapToRequest(
        SolleVia.Location.Core.Models.LocationRecord record,
        string rawData,
        string? solleViaCallId,
        string? referenceCallId,
        string? positionId,
        string? correlationMode,
        string? stationId = null,
        string source = "ALI")
    {
        // Example: ESRN mode gives both esrnCorrelation and correlationMode keys; station ID mode
        // delegates to CreateStationIdConfiguration; ANI, empty or null gives no config; any other
        // string such as "X" gives a single correlationMode entry set to "X".
        Dictionary<string, object>? locationConfig = correlationMode switch
        {
            CorrelationModeEsrn => new Dictionary<string, object>
                { ["esrnCorrelation"] = true, ["correlationMode"] = CorrelationModeEsrn },
            CorrelationModeStationId =>
            CreateStationIdConfiguration(stationId),
            CorrelationModeAni => null,
            "" or null => null,
            _ => new Dictionary<string, object>
                { ["correlationMode"] = correlationMode }
        };

        // The source timestamp is preferred over the receive time, a correlated position ID
        // overrides the record's own, and address fields go through NormalizeWhitespace before
        // sending.
        return new LocationRecordRequest
        {
            Ani = record.Ani,
            Timestamp = record.SourceTimestamp ?? record.ReceivedAt,
            Address = NormalizeWhitespace(record.Address),
            City = NormalizeWhitespace(record.City),
            State = NormalizeWhitespace(record.State),
            PostalCode = NormalizeWhitespace(record.PostalCode),
            Latitude = record.Coordinates?.Latitude,
            Longitude = record.Coordinates?.Longitude,
            AccuracyMeters = record.Coordinates?.AccuracyMeters,
            Carrier = record.Carrier,
            ClassOfService = record.ClassOfService,
            PsapId = record.PsapId,
            PositionId = positionId ?? record.PositionId,
            Esrn = record.Esrn,
            Source = source,
            RawData = rawData,
            SolleViaCallId = solleViaCallId,
            ReferenceCallId = referenceCallId,
            LocationConfig = locationConfig
        };
    }
    #endregion
}
