using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObmeNo.Connectors.SIPY.Models.AxonPrr;

/// <summary>
/// Base for model objects whose upstream schema may grow without forcing the agent to
/// understand every field. Known fields are mapped explicitly; unknown sibling JSON data is
/// retained in <see cref="AdditionalFields"/> and re-emitted by round-tripping the whole
/// document through its model object.
/// </summary>
public abstract class PrrExtensibleObject
{
    /// <summary>
    /// Newtonsoft fills this with JSON keys that match no mapped property and writes them back when
    /// serializing, so fields this code does not model survive a round trip.
    /// </summary>
    [JsonExtensionData]
    internal IDictionary<string, JToken>? AdditionalFields { get; init; }
}

/// <summary>
/// Root of the Axon PRR PublishRecord body (PostPrrRecord). Known members are modeled
/// explicitly; unmodeled JSON keys are kept in the extension data.
/// </summary>
public sealed class PublishRecordRequest : PrrExtensibleObject
{
    /// <summary>
    /// Every member is nullable, so a missing key deserializes to null rather than failing.
    /// </summary>
    [JsonProperty("fullRecord")]
    public PrrFullRecord? FullRecord { get; init; }

    /// <summary>Opaque discriminator describing what the report regions describe.</summary>
    [JsonProperty("regionType")]
    public string? RegionType { get; init; }
}

/// <summary>PRR FullRecordMessage: the record plus the CPE and user context it was created in.</summary>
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

/// <summary>PRR Record: the report transmitted plus the updates since last transmission.</summary>
public sealed class PrrRecord : PrrExtensibleObject
{
    /// <summary>
    /// The JSON names use "ID" in upper case, so the JsonProperty attributes carry the wire casing,
    /// not the property names.
    /// </summary>
    [JsonProperty("recordID")]
    public string? RecordId { get; init; }

    [JsonProperty("report")]
    public PrrReport? Report { get; init; }

    [JsonProperty("reportUpdates")]
    public PrrReportUpdates? ReportUpdates { get; init; }
}

/// <summary>PRR Report: identifies the call context in which the update occurred.</summary>
public sealed class PrrReport : PrrExtensibleObject
{
    [JsonProperty("cncID")]
    public string? CncId { get; init; }

    [JsonProperty("stateType")]
    public string? StateType { get; init; }

    [JsonProperty("operatorID")]
    public string? OperatorId { get; init; }
}

/// <summary>PRR ReportUpdates: for this product, the user-location changes since last send.</summary>
public sealed class PrrReportUpdates : PrrExtensibleObject
{
    [JsonProperty("userLocations")]
    public List<PrrUserLocation>? UserLocations { get; init; }
}

/// <summary>PRR UserLocation: a location, plus the optional high-fidelity raw source kept only in raw audit.</summary>
public sealed class PrrUserLocation : PrrExtensibleObject
{
    /// <summary>Exact source row or application value representation, if the caller supplied one.</summary>
    [JsonIgnore]
    internal string? RawAudit { get; init; }

    [JsonProperty("civicLocation")]
    public PrrCivicLocation? CivicLocation { get; init; }

    /// <summary>
    /// A raw number; its unit and epoch are defined by the receiving service, not here.
    /// </summary>
    [JsonProperty("locationTimestamp")]
    public long? LocationTimestamp { get; init; }
}

/// <summary>PRR CivicLocation: latitude/longitude plus the caller-provided civic components and labels.</summary>
public sealed class PrrCivicLocation : PrrExtensibleObject
{
    /// <summary>
    /// Nullable so an unknown coordinate is omitted or left null instead of being sent as zero.
    /// </summary>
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
    /// An integer code passed through as is; this code gives no meaning to its values.
    /// </summary>
    [JsonProperty("addressType")]
    public int? AddressType { get; init; }
}

/// <summary>PRR CPE: the station where the call was received.</summary>
public sealed class PrrCpeStation : PrrExtensibleObject
{
    [JsonProperty("id")]
    public string? Id { get; init; }

    [JsonProperty("name")]
    public string? Name { get; init; }
}

/// <summary>PRR CPEUser: lightweight user details.</summary>
public sealed class PrrCpeUser : PrrExtensibleObject
{
    [JsonProperty("userName")]
    public string? UserName { get; init; }

    [JsonProperty("displayName")]
    public string? DisplayName { get; init; }

    [JsonProperty("cncID")]
    public string? CncId { get; init; }
}

/// <summary>PRR FullUser: user context for one call record.</summary>
public sealed class PrrFullUser : PrrExtensibleObject
{
    [JsonProperty("user")]
    public PrrUser? User { get; init; }
}

/// <summary>PRR User: the user's phone number, when known.</summary>
public sealed class PrrUser : PrrExtensibleObject
{
    [JsonProperty("phoneNumber")]
    public string? PhoneNumber { get; init; }
}

/// <summary>PRR Queue: the ACD queue associated with the call record.</summary>
public sealed class PrrQueue : PrrExtensibleObject
{
    [JsonProperty("name")]
    public string? Name { get; init; }

    [JsonProperty("queueID")]
    public string? QueueId { get; init; }

    /// <summary>Axon uses INBOUND and OUTBOUND.</summary>
    [JsonProperty("queueDirection")]
    public string? QueueDirection { get; init; }
}
