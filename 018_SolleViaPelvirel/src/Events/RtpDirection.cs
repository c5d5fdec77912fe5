namespace SolleVia.Pelvirel.Events;

/// <summary>
/// Direction of an RTP stream relative to the call
/// </summary>
public enum RtpDirection
{
   /// <summary>
   /// From and To mark the two legs of the call's RTP stream.
   /// </summary>
   From = 0,
   To = 1
}
