namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Identifies the bridge message payload carried by a <see cref="SipRecBridgeMessage"/>.
/// </summary>
public enum SipRecBridgeMessageKind
{
    /// <summary>
    /// Indicates that a new recording session has opened.
    /// </summary>
    CallOpened,

    /// <summary>
    /// Indicates an update to an existing recording session.
    /// </summary>
    CallUpdated,

    /// <summary>
    /// Indicates that a recording session has ended.
    /// </summary>
    CallEnded,

    /// <summary>
    /// Indicates a normalized RTP media frame.
    /// </summary>
    MediaFrame,
}
