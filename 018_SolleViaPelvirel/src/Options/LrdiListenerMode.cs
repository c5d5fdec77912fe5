namespace SolleVia.Pelvirel.Options;

/// <summary>
/// LRDI listener connection mode
/// </summary>
public enum LrdiListenerMode
{
   /// <summary>
   /// Active mode: Connect TO Pelvirel LRDI endpoint as a client
   /// </summary>
   Active,

   /// <summary>
   /// Passive mode: Listen FOR connections from Pelvirel LRDI as a server
   /// </summary>
   Passive
}
