using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ObmeNo.Connectors.SIPREC;

/// <summary>
/// Forward-compatible base for PRR payload objects: unrecognized fields are
/// captured into <see cref="AdditionalFields"/> and re-emitted on serialize, so schema
/// growth on Axon's side does not break deserialization.
/// </summary>
public abstract class PrrExtensibleObject
{
    /// <summary>
    /// Unknown JSON members land in this dictionary on read and are written back on serialize. Keep
    /// the attribute on this one property per type.
    /// </summary>
    [JsonExtensionData]
    internal IDictionary<string, JToken>? AdditionalFields { get; init; }
}

/// <summary>
/// Root message delivered over the Axon PRR WebSocket stream as a server → client text
/// frame; the client is receive-only.
/// </summary>
public sealed class PublishRecordRequest : PrrExtensibleObject
{
    /// <summary>
    /// Every member is nullable, and a message missing any of them still deserializes, so consumers
    /// must guard each level.
    /// </summary>
    [JsonProperty("fullRecord")]
    public PrrFullRecord? FullRecord { get; init; }

    [JsonProperty("regionType")]
    public string? RegionType { get; init; }
}

/// <summary>
/// Per-call record: the <see cref="Record"/> itself plus optional context
/// (<see cref="CpeStation"/>, <see cref="CpeUser"/>, <see cref="FullUser"/>, <see cref="Queue"/>).
/// </summary>
public sealed class PrrFullRecord : PrrExtensibleObject
{
    [JsonProperty("record")]
    public PrrRecord? Record { get; init; }

    [JsonProperty("cpeStation")]
    public PrrCpeStation? CpeStation { get; init; }

    [JsonProperty("cpeUser")]
    public PrrCpeUser? CpeUser { get; init; }

    [JsonProperty("fullUser")]
    public PrrFullUser? FullUser { get; init; }

    [JsonProperty("queue")]
    public PrrQueue? Queue { get; init; }
}

/// <summary>
/// Record identity plus its report and report updates.
/// </summary>
public sealed class PrrRecord : PrrExtensibleObject
{
    /// <summary>
    /// The wire name uses "ID" casing. The JsonProperty names must match the stream exactly,
    /// whatever the C# property is called.
    /// </summary>
    [JsonProperty("recordID")]
    public string? RecordId { get; init; }

    [JsonProperty("report")]
    public PrrReport? Report { get; init; }

    [JsonProperty("reportUpdates")]
    public PrrReportUpdates? ReportUpdates { get; init; }
}

/// <summary>
/// Per-call operational report.
/// </summary>
public sealed class PrrReport : PrrExtensibleObject
{
    [JsonProperty("cncID")]
    public string? CncId { get; init; }

    [JsonProperty("stateType")]
    public string? StateType { get; init; }

    [JsonProperty("operatorID")]
    public string? OperatorId { get; init; }
}

/// <summary>
/// Updates to a record's report.
/// </summary>
public sealed class PrrReportUpdates : PrrExtensibleObject
{
    [JsonProperty("userLocations")]
    public List<PrrUserLocation>? UserLocations { get; init; }
}

/// <summary>
/// A location of the call origin.
/// </summary>
public sealed class PrrUserLocation : PrrExtensibleObject
{
    [JsonProperty("civicLocation")]
    public PrrCivicLocation? CivicLocation { get; init; }

    /// <summary>
    /// This is kept as the raw number from the payload. No unit or epoch conversion happens here.
    /// </summary>
    [JsonProperty("locationTimestamp")]
    public long? LocationTimestamp { get; init; }
}

/// <summary>
/// Civic address payload. Every field may be absent; consumers should guard each one.
/// </summary>
public sealed class PrrCivicLocation : PrrExtensibleObject
{
    [JsonProperty("latitude")]
    public double? Latitude { get; init; }

    [JsonProperty("longitude")]
    public double? Longitude { get; init; }

    [JsonProperty("formattedAddress")]
    public string? FormattedAddress { get; init; }

    [JsonProperty("street")]
    public string? Street { get; init; }

    [JsonProperty("building")]
    public string? Building { get; init; }

    [JsonProperty("city")]
    public string? City { get; init; }

    [JsonProperty("state")]
    public string? State { get; init; }

    [JsonProperty("country")]
    public string? Country { get; init; }

    [JsonProperty("zipCode")]
    public string? ZipCode { get; init; }

    [JsonProperty("county")]
    public string? County { get; init; }

    [JsonProperty("floor")]
    public string? Floor { get; init; }

    [JsonProperty("room")]
    public string? Room { get; init; }

    [JsonProperty("entrance")]
    public string? Entrance { get; init; }

    [JsonProperty("apartment")]
    public string? Apartment { get; init; }

    [JsonProperty("label")]
    public string? Label { get; init; }

    /// <summary>
    /// This is the raw integer from the payload. No mapping to an enum is applied here.
    /// </summary>
    [JsonProperty("addressType")]
    public int? AddressType { get; init; }
}

public sealed class PrrCpeStation : PrrExtensibleObject
{
    [JsonProperty("id")]
    public string? Id { get; init; }

    [JsonProperty("name")]
    public string? Name { get; init; }
}

public sealed class PrrCpeUser : PrrExtensibleObject
{
    [JsonProperty("userName")]
    public string? UserName { get; init; }

    [JsonProperty("displayName")]
    public string? DisplayName { get; init; }

    /// <summary>
    /// Both PrrCpeUser and PrrReport carry a "cncID" field, and each is deserialized independently.
    /// </summary>
    [JsonProperty("cncID")]
    public string? CncId { get; init; }
}
