namespace SolleVia.Location.Core.Generation;

using System.Runtime.CompilerServices;
using SolleVia.Location.Core.Models;

/// <summary>
/// Configuration for a MockLocationGenerator instance.
/// Defaults simulate a device in Trinidad, CO with realistic walking-speed movement
/// confined to a small neighbourhood-scale drift radius.
/// </summary>
public class MockLocationOptions
{
    /// <summary>Gets the starting latitude of the random walk. Must be in the range (-90, 90).</summary>
    public double OriginLatitude { get; init; } = 37.1826;

    /// <summary>Gets the starting longitude of the random walk. Must be in the range [-180, 180].</summary>
    public double OriginLongitude { get; init; } = -104.5011;

    /// <summary>
    /// Gets the maximum distance in metres the simulated device can jump in a single update.
    /// Must be positive. Defaults to 55 m (walking-speed motion).
    /// </summary>
    public double MaxStepMeters { get; init; } = 55;

    /// <summary>
    /// Gets the maximum total drift in metres from the origin. Past this boundary each step
    /// is scaled toward home so the device oscillates within a 220 m neighbourhood radius.
    /// Must be positive.
    /// </summary>
    public double MaxDriftMeters { get; init; } = 220;

    /// <summary>Gets the street address appended to each generated location record.</summary>
    public string Address { get; init; } = "123 Emergency Response Blvd";

    /// <summary>Gets the city appended to each generated location record.</summary>
    public string City { get; init; } = "Trinidad";

    /// <summary>Gets the state (or province code) appended to each generated location record.</summary>
    public string State { get; init; } = "CO";
}
