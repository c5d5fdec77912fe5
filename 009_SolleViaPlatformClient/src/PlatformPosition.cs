namespace SolleVia.PlatformClient;

/// <summary>
/// The device's geoposition, including latitude and longitude.
/// </summary>
/// <param name="Latitude">The exact latitude of position.</param>
/// <param name="Longitude">The exact longitude of position.</param>
/// <param name="Altitude">The altitude position in meters, or <c>null</c> if no altitude value is available.</param>
/// <param name="HorizontalAccuracy">The estimated accuracy of latitude/longitude position, in meters, or <c>null</c> if no accuracy is available.</param>
/// <param name="VerticalAccuracy">The estimated altitude accuracy, in meters, or <c>null</c> if no value is available.</param>
/// <param name="Speed">The speed, in meters per second, or <c>null</c> if the device doesn't report speed.</param>
public record PlatformPosition(
    double Latitude,
    double Longitude,
    double? Altitude,
    double? HorizontalAccuracy,
    double? VerticalAccuracy,
    double? Speed);
