/*
 * Data for a started call: its identifiers, the starting LRDI record and both RTP endpoints.
 */
using SolleVia.Pelvirel.Models;

namespace SolleVia.Pelvirel.Events;

/// <summary>
/// Event args for Pelvirel call started
/// </summary>
public class PelvirelCallStartedEventArgs : EventArgs
{
   public string? CaptureId { get; init; }
   public required string SipToLrdiId { get; init; }
   public required string PositionId { get; init; }

   public required LrdiRecord LrdiStartRecord { get; init; }
   public required RtpEndpointInfo FromEndpoint { get; init; }
   public required RtpEndpointInfo ToEndpoint { get; init; }

   /// <summary>
   /// Not required, so it stays DateTime.MinValue unless the sender sets it.
   /// </summary>
   public DateTime StartTime { get; init; }
}
