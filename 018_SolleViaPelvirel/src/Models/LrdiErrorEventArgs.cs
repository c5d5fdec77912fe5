namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Event arguments for LRDI processing errors.
/// </summary>
public class LrdiErrorEventArgs : EventArgs
{
    /// <summary>
    /// Exception that occurred during LRDI processing.
    /// </summary>
    public required Exception Exception { get; init; }

    /// <summary>
    /// Raw LRDI message that caused the error (if available).
    /// </summary>
    public string? RawMessage { get; init; }

    /// <summary>
    /// Additional context about when/where the error occurred.
    /// </summary>
    public string? Context { get; init; }
}
