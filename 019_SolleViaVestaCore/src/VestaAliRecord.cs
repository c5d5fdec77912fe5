namespace SolleVia.Vesta.Core;

/// <summary>A parsed ALI record with its raw lines and the location fields taken from them.</summary>
public sealed record VestaAliRecord(
    IReadOnlyList<string> Lines,
    string RawText,
    string? Pani,
    string? CallbackNumber,
    string? Carrier,
    string? ClassOfService,
    string? Esn,
    string? HouseNumber,
    string? Address,
    string? City,
    string? State,
    double? Latitude,
    double? Longitude,
    double? AccuracyMeters,
    double? ConfidencePercent,
    string? LocationTechnology,
    DateTimeOffset? SourceTimestamp)
{
    /// <summary>Optional carrier code.</summary>
    public string? CarrierCode { get; init; }
}
