namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Current state of a Pelvirel call
/// </summary>
public enum PelvirelCallStatus
{
   /// <summary>
   /// No explicit values, so the order of the members fixes their numbers.
   /// </summary>
   Starting,
   Active,
   Stopping,
   Stopped,
   Completed,
   TimedOut
}
