namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Source of location information
/// </summary>
public enum LocationSource
{
   /// <summary>
   /// Zero is the default when the location source is not recognised.
   /// </summary>
   Unknown = 0,
   Held = 1,
   Ali = 2,
   RapidSos = 3
}
