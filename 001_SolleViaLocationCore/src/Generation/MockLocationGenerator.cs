namespace SolleVia.Location.Core.Generation;

using System.Runtime.CompilerServices;
using SolleVia.Location.Core.Models;

/// <summary>
/// Generates synthetic location records simulating a device in slow, organic motion.
/// Position random-walks within a 220 m radius of the configured origin using
/// sub-60 m steps, giving realistic-looking geofence events in dev and demo runs.
/// Seeded <see cref="Random"/> makes the walk deterministic for testing purposes.
/// </summary>
public class MockLocationGenerator
{
    /// <summary>
    /// Metres per degree of latitude, treated as a constant with a spherical approximation.
    /// </summary>
    private const double MetersPerDegreeLat = 111319.0;

    private readonly MockLocationOptions _options;
    private readonly Random _random;
    private readonly double _metersPerDegreeLon;

    private double _currentLat;
    private double _currentLon;

    private readonly object _lock = new();

    /// <param name="options">Options record supplying origin, step size, and drift limit.</param>
    /// <param name="seed">
    /// Deterministic seed. Two generators created with identical <paramref name="options"/>
    /// and <paramref name="seed"/> will produce identical location sequences.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <see cref="MockLocationOptions.OriginLatitude"/>,
    /// <see cref="MockLocationOptions.OriginLongitude"/>,
    /// <see cref="MockLocationOptions.MaxStepMeters"/>, or
    /// <see cref="MockLocationOptions.MaxDriftMeters"/> is non-finite or out of range.
    /// </exception>
    public MockLocationGenerator(MockLocationOptions options, long seed)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!double.IsFinite(options.OriginLatitude))
            throw new ArgumentOutOfRangeException(
                nameof(options.OriginLatitude),
                "OriginLatitude must be a finite number.");

        if (!double.IsFinite(options.OriginLongitude))
            throw new ArgumentOutOfRangeException(
                nameof(options.OriginLongitude),
                "OriginLongitude must be a finite number.");

        if (!double.IsFinite(options.MaxStepMeters))
            throw new ArgumentOutOfRangeException(
                nameof(options.MaxStepMeters),
                "MaxStepMeters must be a finite number.");

        if (!double.IsFinite(options.MaxDriftMeters))
            throw new ArgumentOutOfRangeException(
                nameof(options.MaxDriftMeters),
                "MaxDriftMeters must be a finite number.");

        // Latitude ±90 is rejected because cos(90°) would make the longitude scale zero or nearly
        // zero.
        if (Math.Abs(options.OriginLatitude) >= 90)
            throw new ArgumentOutOfRangeException(
                nameof(options.OriginLatitude),
                "OriginLatitude must be between -90 and +90 (exclusive).");

        if (Math.Abs(options.OriginLongitude) > 180)
            throw new ArgumentOutOfRangeException(
                nameof(options.OriginLongitude),
                "OriginLongitude must be between -180 and +180 (inclusive).");

        if (options.MaxStepMeters <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(options.MaxStepMeters),
                "MaxStepMeters must be positive.");

        if (options.MaxDriftMeters <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(options.MaxDriftMeters),
                "MaxDriftMeters must be positive.");

        _options = options;
        _random = new Random(FoldSeed(seed));
        // Metres per degree of longitude shrink with the cosine of the origin latitude. At the
        // default 37.1826° this is about 111319 × 0.797 ≈ 88,700 m. The value is fixed at the
        // origin, which is why the latitude check excludes ±90, where this would become zero.
        _metersPerDegreeLon = MetersPerDegreeLat * Math.Cos(
            options.OriginLatitude * Math.PI / 180.0);

        _currentLat = options.OriginLatitude;
        _currentLon = options.OriginLongitude;
    }

    /// <summary>
    /// Advances the random walk by one step and returns a synthetic location record.
    /// Timestamp defaults to <see cref="DateTimeOffset.UtcNow"/> when
    /// <paramref name="receivedAt"/> is <see langword="null"/>.
    /// Thread-safe: concurrent calls on the same instance are serialised internally.
    /// </summary>
    public LocationRecord GenerateNext(string? ani = null, DateTimeOffset? receivedAt = null)
    {
        // The timestamp is taken before the lock, so under contention the time order may not match
        // the order of steps.
        var ts = receivedAt ?? DateTimeOffset.UtcNow;

        double lat;
        double lon;
        // Advance reads and writes the shared position and the Random, which is not thread-safe,
        // so both must stay inside the lock. Only the copied values are used outside it.
        lock (_lock)
        {
            Advance();
            lat = _currentLat;
            lon = _currentLon;
        }

        return new LocationRecord
        {
            Ani = ani,
            ReceivedAt = ts,
            SourceTimestamp = ts,
            Coordinates = LocationCoordinates.FromLatLong(lat, lon),
            Address = _options.Address,
            City = _options.City,
            State = _options.State,
            ParserType = "mock"
        };
    }

    /// <summary>
    /// Advances <see cref="_currentLat"/> and <see cref="_currentLon"/> by one random-walk
    /// step. If the new position would exceed <see cref="MockLocationOptions.MaxDriftMeters"/>
    /// from origin, the step is scaled toward home rather than rejected, so the device
    /// always drifts back rather than circling indefinitely.
    /// </summary>
    private void Advance()
    {
        var angle = _random.NextDouble() * 2.0 * Math.PI;
        // The distance is uniform in [0, MaxStepMeters), so with the default 55 m every step stays
        // under 55 m.
        var distance = _random.NextDouble() * _options.MaxStepMeters;

        var newLat = _currentLat + (distance * Math.Cos(angle)) / MetersPerDegreeLat;
        var newLon = _currentLon + (distance * Math.Sin(angle)) / _metersPerDegreeLon;

        var driftMetersNorth = (newLat - _options.OriginLatitude) * MetersPerDegreeLat;
        var driftMetersEast = (newLon - _options.OriginLongitude) * _metersPerDegreeLon;
        var totalDrift = Math.Sqrt(
            (driftMetersNorth * driftMetersNorth) + (driftMetersEast * driftMetersEast));

        if (totalDrift <= _options.MaxDriftMeters)
        {
            _currentLat = newLat;
            _currentLon = newLon;
        }
        else
        {
            // The point is pulled back along the line from the origin onto the drift circle. It is
            // not rejected. For example, a 250 m drift with a 220 m limit scales by 0.88, leaving
            // it exactly 220 m out.
            var scale = _options.MaxDriftMeters / totalDrift;
            _currentLat =
                _options.OriginLatitude + ((newLat - _options.OriginLatitude) * scale);
            _currentLon =
                _options.OriginLongitude + ((newLon - _options.OriginLongitude) * scale);
        }

        // The clamp and normalization run after the drift check, so every stored position stays a
        // valid coordinate. For an origin near a pole or the antimeridian, the step can push the
        // raw latitude past ±90 or the raw longitude past ±180.
        _currentLat = Math.Clamp(_currentLat, -90.0, 90.0);
        _currentLon = NormalizeLongitude(_currentLon);
    }

    private static double NormalizeLongitude(double lon)
    {
        // This maps any finite longitude into [-180, 180). The extra +360 undoes the sign C# %
        // keeps for negative operands. For example, 190 becomes -170, and -190 becomes 170.
        var normalized = ((lon + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        // A result of -180 is returned as 180, so the antimeridian always comes back as +180.
        return normalized == -180.0 ? 180.0 : normalized;
    }

    private static int FoldSeed(long seed)
    {
        // The high 32 bits are XORed into the low ones, so seeds that differ only above bit 31
        // still give different walks. The truncating cast needs unchecked to avoid an overflow
        // exception.
        return unchecked((int)(seed ^ (seed >> 32)));
    }
}
