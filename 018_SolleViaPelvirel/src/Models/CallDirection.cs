namespace SolleVia.Pelvirel.Models;

public enum CallDirection
{
   /// <summary>
   /// Zero is the default when the direction cannot be determined.
   /// </summary>
   Unknown = 0,

   /// <summary>
   /// Call coming from field unit to dispatch console
   /// </summary>
   In = 1,

   /// <summary>
   /// Call going from dispatch console to field unit
   /// </summary>
   Out = 2
}
