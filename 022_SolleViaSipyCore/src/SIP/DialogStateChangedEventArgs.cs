namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Fired when a SIP dialog transitions to a new state.
/// </summary>
public sealed class DialogStateChangedEventArgs
{
    /// <summary>
    /// Every member but CallId is required, so an event cannot be built without the dialog, both
    /// states, the capture id and the packet time.
    /// </summary>
    public required SIPDialog Dialog { get; init; }
    public required DialogState PreviousState { get; init; }
    public required DialogState NewState { get; init; }
    public required string CaptureId { get; init; }
    public string? CallId { get; init; }
    public required DateTime PacketTimestamp { get; init; }
}
