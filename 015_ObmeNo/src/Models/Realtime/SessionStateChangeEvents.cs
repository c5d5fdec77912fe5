namespace ObmeNo.Models.Realtime;

/// <summary>
///     Event for dialog state changes that need to trigger SRS segmentation
/// </summary>
public class DialogStateChangeEvent
{
    public required string DialogId { get; set; }
    public required DialogState NewState { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Timestamp is set in UTC when the event object is created, not when it is handled.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
///     Event for call state changes that need to trigger SRS segmentation
/// </summary>
public class CallStateChangeEvent
{
    public required CallSession.CallState NewState { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Timestamp is set in UTC when the event object is created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
