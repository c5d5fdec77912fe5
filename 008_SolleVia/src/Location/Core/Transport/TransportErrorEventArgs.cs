namespace SolleVia.Location.Core.Transport;

/// <summary>
/// Event arguments for transport error events.
/// </summary>
public class TransportErrorEventArgs : EventArgs
{
  /// <summary>
  /// Gets the exception that occurred.
  /// </summary>
  public Exception? Exception { get; init; }

  /// <summary>
  /// Gets the error message.
  /// </summary>
  public string? Message { get; init; }

  /// <summary>
  /// Gets the effective error message (Message or Exception message).
  /// </summary>
  public string EffectiveMessage => Message ?? Exception?.Message ?? "Unknown error";

  /// <summary>
  /// Gets when the error occurred.
  /// </summary>
  public required DateTimeOffset OccurredAt { get; init; }

  /// <summary>
  /// Gets a value indicating whether the transport can continue operating.
  /// </summary>
  public bool IsRecoverable { get; init; } = true;
}
