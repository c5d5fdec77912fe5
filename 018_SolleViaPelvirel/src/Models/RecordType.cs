namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Type of LRDI record detected
/// </summary>
public enum RecordType
{
   /// <summary>
   /// Zero is the default when no record type is detected.
   /// </summary>
   Unknown = 0,
   Call = 1,
   Conference = 2,
   TextSession = 3,
   LocationUpdate = 4,
   CallbackNumber = 5
}
