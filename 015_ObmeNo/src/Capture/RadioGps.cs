using System.Text.Json.Serialization;

namespace ObmeNo.Capture;

/// <summary>A decoded GPS fix plus the raw text.</summary>
/// <param name="Latitude">Signed decimal latitude, when decodable.</param>
/// <param name="Longitude">Signed decimal longitude, when decodable.</param>
/// <param name="Raw">The fix as captured, preserved verbatim.</param>
internal sealed record RadioGps(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Latitude,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Longitude,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Raw);
