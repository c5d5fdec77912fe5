/*
 * Holds one location report for a call as read from or written to JSON, with each property bound
 * to a fixed camelCase key. Coordinates and accuracy are nullable, so a report carrying only a
 * civic address leaves them null rather than zero.
 */
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

public sealed class PlatformLocationRecord
{
    /// <summary>
    /// The JSON key callId binds to SolleViaCallId, so renaming this property does not change the
    /// wire format.
    /// </summary>
    [JsonPropertyName("callId")]
    public string SolleViaCallId { get; init; }

    [JsonPropertyName("referenceCallId")]
    public string ReferenceCallId { get; init; }

    [JsonPropertyName("ani")]
    public string Ani { get; init; }

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; init; }

    [JsonPropertyName("address")]
    public string Address { get; init; }

    [JsonPropertyName("city")]
    public string City { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; }

    [JsonPropertyName("postalCode")]
    public string PostalCode { get; init; }

    [JsonPropertyName("latitude")]
    public double? Latitude { get; init; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; init; }

    [JsonPropertyName("accuracyMeters")]
    public double? AccuracyMeters { get; init; }

    [JsonPropertyName("carrier")]
    public string Carrier { get; init; }

    [JsonPropertyName("classOfService")]
    public string ClassOfService { get; init; }

    [JsonPropertyName("positionId")]
    public string PositionId { get; init; }

    /// <summary>
    /// Marked required, so a JSON payload without source fails to deserialize and C# code cannot
    /// build the record without setting it.
    /// </summary>
    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("esrn")]
    public string Esrn { get; init; }

    [JsonPropertyName("rawData")]
    public string RawData { get; init; }

    [JsonPropertyName("locationConfig")]
    public IReadOnlyDictionary<string, object> LocationConfig { get; init; }
}
