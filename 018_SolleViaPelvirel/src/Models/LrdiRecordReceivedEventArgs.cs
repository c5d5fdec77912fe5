namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Event arguments for LRDI record reception.
/// </summary>
public class LrdiRecordReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Parsed LRDI record that was received.
    /// </summary>
    public required LrdiRecord Record { get; init; }
}
