namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Type of location (from location updates)
/// </summary>
public enum LocationType
{
   /// <summary>
   /// Zero is the default for an unrecognised location type.
   /// </summary>
   Unknown = 0,
   Coord = 1
}
