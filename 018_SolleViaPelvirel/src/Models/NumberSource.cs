namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Source of callback number
/// </summary>
public enum NumberSource
{
   /// <summary>
   /// Zero is the default when the number source is not recognised.
   /// </summary>
   Unknown = 0,
   Ali = 1,
   Adr = 2
}
