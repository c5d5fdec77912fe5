namespace SolleVia.Pelvirel.Events;

/// <summary>
/// Event args for Pelvirel call errors
/// </summary>
public class PelvirelCallErrorEventArgs : EventArgs
{
   /// <summary>
   /// Both identifiers may be null when the error happens before a call is correlated.
   /// </summary>
   public string? SipToLrdiId { get; init; }
   public string? PositionId { get; init; }
   public required Exception Exception { get; init; }
   public required string Context { get; init; }
}
