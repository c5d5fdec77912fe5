namespace SolleVia.Location.Core.Models;

/// <summary>
/// Represents geographic coordinates for emergency location services.
/// </summary>
public readonly record struct LocationCoordinates : IEquatable<LocationCoordinates>
{
    /// <summary>
    /// Gets the latitude in decimal degrees.
    /// Valid range: -90 to +90.
    /// </summary>
    public required double Latitude { get; init; }

    /// <summary>
    /// Gets the longitude in decimal degrees.
    /// Valid range: -180 to +180.
    /// </summary>
    public required double Longitude { get; init; }

    /// <summary>
    /// Gets the estimated accuracy in meters.
    /// Null if accuracy is unknown or not provided by the source.
    /// </summary>
    public double? AccuracyMeters { get; init; }

    /// <summary>
    /// Creates a new instance with the specified coordinates.
    /// </summary>
    /// <param name="latitude">Latitude in decimal degrees (-90 to +90)</param>
    /// <param name="longitude">Longitude in decimal degrees (-180 to +180)</param>
    /// <param name="accuracyMeters">Optional accuracy in meters</param>
    public static LocationCoordinates FromLatLong(
        double latitude,
        double longitude,
        double? accuracyMeters = null)
    {
        // Latitude and longitude are stored as given and never range-checked here, so values
        // outside -90..90 or -180..180 pass through. A null accuracy keeps ToString from printing
        // the "(±…m)" suffix.
        return new LocationCoordinates
        {
            Latitude = latitude,
            Longitude = longitude,
            AccuracyMeters = accuracyMeters
        };
    }

    /// <summary>
    /// Returns a formatted string representation of the coordinates.
    /// </summary>
    public override string ToString() =>
        AccuracyMeters.HasValue
            ? $"{Latitude:F6}, {Longitude:F6} (±{AccuracyMeters.Value:F0}m)"
            : $"{Latitude:F6}, {Longitude:F6}";
}
