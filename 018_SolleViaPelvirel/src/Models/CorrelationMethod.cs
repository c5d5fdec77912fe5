namespace SolleVia.Pelvirel.Models;

public enum CorrelationMethod
{
   /// <summary>
   /// Zero means no correlation has been made yet.
   /// </summary>
   None = 0,

   /// <summary>
   /// Used the SIP:<position>-<lrdiId> parsing
   /// </summary>
   SipToLrdiId = 1,

   /// <summary>
   /// Used ANI (network address) correlation (fields to rtp or rtp to fields)
   /// </summary>
   Ani = 2,

   /// <summary>
   /// Used the basic sip position contained in the LrdiRecord against an active sip session (fields to rtp)
   /// </summary>
   PositionId = 3
}
