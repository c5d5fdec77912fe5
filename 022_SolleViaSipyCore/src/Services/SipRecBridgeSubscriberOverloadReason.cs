namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Identifies which per-call Channel saturated before a publish could be admitted.
/// </summary>
public enum SipRecBridgeSubscriberOverloadReason
{
    /// <summary>
    /// The RTP media Channel saturated.
    /// </summary>
    MediaQueueFull,

    /// <summary>
    /// The lifecycle Channel saturated.
    /// </summary>
    LifecycleQueueFull,
}
