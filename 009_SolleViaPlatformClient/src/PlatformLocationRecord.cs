using System;

namespace SolleVia.PlatformClient;

/// <summary>
/// Single reported location of the device. 
/// </summary>
/// <param name="Name">Optional name given by device side.</param>
/// <param name="Location">Geocoordinates.</param>
/// <param name="Source">The source of the location data, e.g. 'GPS'.</param>
/// <param name="Timestamp">Timestamp reported by device on the server side.</param>
public record PlatformLocationRecord(
    string? Name, 
    PlatformPosition? Location, 
    string? Source, 
    DateTime Timestamp);
