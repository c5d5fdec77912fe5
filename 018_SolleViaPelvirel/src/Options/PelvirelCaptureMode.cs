namespace SolleVia.Pelvirel.Options;

/// <summary>
/// RTP capture mode for Pelvirel service
/// </summary>
public enum PelvirelCaptureMode
{
   /// <summary>
   /// RTP capture mode driven by SIP events from publisher
   /// Captures the same RTP stream that publisher uses for SIP calls
   /// </summary>
   Sip,

   /// <summary>
   /// Legacy static configuration based RTP capture mode
   /// Uses configured ports for RTPScout integration
   /// </summary>
   Static
}
