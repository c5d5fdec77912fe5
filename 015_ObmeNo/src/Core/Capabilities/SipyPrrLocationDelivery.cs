/*
 * Builds the payload for one PRR location dispatch, created by SubscribePrrLocation in the proxy
 * for each event. At construction it captures provider identity, the connector's name, the block
 * decision and a copy of the correlation context. It then maps each user location in the record to
 * a flat snapshot that includes an audit string.
 */
using System.Linq;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.SIPY;
using ObmeNo.Connectors.SIPY.Models.AxonPrr;
using ObmeNo.Connectors.SIPY.Services;
using Newtonsoft.Json;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Complete per-dispatch payload. It carries the inbound PRR locations plus
/// their resolved correlation and local policy result, but no mutable
/// SIPY singleton or delivery service.
/// </summary>
internal sealed class SipyPrrLocationDelivery : ILocationPrrDelivery
{
    public SipyPrrLocationDelivery(
        SipyServiceConnector connector,
        string providerInstanceId,
        string providerGenerationId,
        ILocationProviderDeliveryContext deliveryContext,
        PublishRecordRequest record,
        PrrCallCorrelationContext context)
    {
        ProviderInstanceId = providerInstanceId;
        ProviderGenerationId = providerGenerationId;
        ProviderName = connector.Configuration?.Name;
        DeliveryContext = deliveryContext;
        // Decided once, at construction, from the correlated position identifier; a blank
        // identifier gives false here, not the null "cannot evaluate" result.
        IsLocationBlocked = SipyLocationCapabilityProxy.IsLocationBlocked(
            connector,
            context.PositionIdentifier);
        Context = new PrrCallCorrelationSnapshot(
            context.XCallId,
            context.CallId,
            context.CaptureId,
            context.SolleViaCallId,
            context.Ani,
            context.PositionIdentifier,
            context.PositionId,
            context.CompletedAtUtc,
            context.HasAuthoritativePosition);
        // A missing level anywhere in the record gives an empty list rather than null.
        Locations = (record.FullRecord?.Record?.ReportUpdates?.UserLocations ?? [])
            .Select(Map)
            .ToArray();
    }

    public string ProviderInstanceId { get; }
    public string ProviderGenerationId { get; }
    public string? ProviderName { get; }
    public ILocationProviderDeliveryContext DeliveryContext { get; }
    public bool IsLocationBlocked { get; }
    public PrrCallCorrelationSnapshot Context { get; }
    public IReadOnlyList<PrrLocationSnapshot> Locations { get; }

    private static PrrLocationSnapshot Map(PrrUserLocation raw)
    {
        // A missing civic location leaves every address and coordinate field null; the timestamp
        // is still copied.
        var civic = raw.CivicLocation;
        return new PrrLocationSnapshot(
            raw.LocationTimestamp,
            civic?.Latitude,
            civic?.Longitude,
            civic?.FormattedAddress,
            civic?.Street,
            civic?.City,
            civic?.State,
            civic?.ZipCode,
            SerializeForAudit(raw));
    }

    private static string SerializeForAudit(PrrUserLocation location)
    {
        // Stored raw audit text is used as-is when present.
        if (location.RawAudit is not null)
            return location.RawAudit;

        // A serialization failure yields an empty audit string instead of failing the whole
        // delivery.
        try
        {
            return JsonConvert.SerializeObject(location);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
