namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Fired when a SIP dialog reaches its final state.
/// </summary>
public sealed class DialogCompletedEventArgs
{
    /// <summary>
    /// Only CallId may be left unset; the object initializer must supply all other members.
    /// </summary>
    public required SIPDialog Dialog { get; init; }
    public required DialogState FinalState { get; init; }
    public required string CaptureId { get; init; }
    public string? CallId { get; init; }
    public required DateTime PacketTimestamp { get; init; }
}
