/*
 * JSON payload describing where a call came from: IDs for correlation, caller number and
 * timestamp, address and coordinates, extra ALI details, source, raw data and a free-form config
 * map. Every property is init-only, so a record is set once when built and then only read.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace ObmeNo.Models.Location;

/// <summary>
/// Location record for a call.
/// Carries both a call ID and the raw call reference ID for correlation.
/// </summary>
public class LocationRecordRequest
{
    /// <summary>
    /// The wire name callId differs from the C# name, and only Newtonsoft honours this mapping.
    /// </summary>
    [JsonProperty("callId")]
    public string? SolleViaCallId { get; init; }
    [JsonProperty("referenceCallId")]
    public string? ReferenceCallId { get; init; }
    [JsonProperty("ani")]
    public string? Ani { get; init; }
    /// <summary>
    /// Timestamp is not nullable, so if it is missing from the JSON it keeps
    /// default(DateTimeOffset).
    /// </summary>
    [JsonProperty("timestamp")]
    public DateTimeOffset Timestamp { get; init; }
    
    // Location fields
    [JsonProperty("address")]
    public string? Address { get; init; }
    [JsonProperty("city")]
    public string? City { get; init; }
    [JsonProperty("state")]
    public string? State { get; init; }
    [JsonProperty("postalCode")]
    public string? PostalCode { get; init; }
    [JsonProperty("latitude")]
    public double? Latitude { get; init; }
    [JsonProperty("longitude")]
    public double? Longitude { get; init; }
    [JsonProperty("accuracyMeters")]
    public double? AccuracyMeters { get; init; }
    
    // Additional ALI fields
    [JsonProperty("carrier")]
    public string? Carrier { get; init; }
    [JsonProperty("classOfService")]
    public string? ClassOfService { get; init; }
    [JsonProperty("psapId")]
    public string? PsapId { get; init; }
    [JsonProperty("positionId")]
    public string? PositionId { get; init; }
    [JsonProperty("esrn")]
    public string? Esrn { get; init; }
    
    // Source and raw data
    [JsonProperty("source")]
    public string Source { get; init; } = string.Empty;
    [JsonProperty("rawData")]
    public string? RawData { get; init; }
    
    /// <summary>
    /// The values are typed object, so with Newtonsoft nested JSON objects and arrays arrive as
    /// JToken instances rather than plain CLR types.
    /// </summary>
    [JsonProperty("locationConfig")]
    public Dictionary<string, object>? LocationConfig { get; init; }
}
