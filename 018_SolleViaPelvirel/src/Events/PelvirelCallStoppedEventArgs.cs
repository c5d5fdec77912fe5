using SolleVia.Pelvirel.Models;

namespace SolleVia.Pelvirel.Events;

/// <summary>
/// Event args for Pelvirel call stopped
/// </summary>
public class PelvirelCallStoppedEventArgs : EventArgs
{
   public string? CaptureId { get; init; }
   public required string SipToLrdiId { get; init; }
   public required string PositionId { get; init; }

   /// <summary>
   /// Null when the stop came from a timeout rather than a STOP record.
   /// </summary>
   public LrdiRecord? LrdiStopRecord { get; init; }

   public DateTime StartTime { get; init; }
   public DateTime StopTime { get; init; }
   /// <summary>
   /// Set independently of StartTime and StopTime, so it is not guaranteed to equal their
   /// difference.
   /// </summary>
   public TimeSpan Duration { get; init; }

   /// <summary>
   /// Whether the call was stopped due to timeout (no explicit STOP message received)
   /// </summary>
   public bool TimedOut { get; init; }

   /// <summary>
   /// Paths to audio files created during this call's duration
   /// </summary>
   public string[] AudioFilePaths { get; init; } = [];
}
