namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// Reason a reassembled application stream closed.
/// </summary>
public enum TcpApplicationStreamCloseReason
{
    /// <summary>
    /// A FIN closed the direction cleanly.
    /// </summary>
    Fin,

    /// <summary>
    /// A RST closed the connection.
    /// </summary>
    Reset,

    /// <summary>
    /// The flow stopped carrying SIP and will be retained for outage-scale retry,
    /// or another SIP request targeted the same flow.
    /// </summary>
    ConnectionReused,

    /// <summary>
    /// The direction stayed open but no relevant segment arrived within the
    /// configured window. Typical SBC failover case: the peer died without a FIN.
    /// </summary>
    GapTimeout,

    /// <summary>
    /// No SIP segment arrived on the flow for the configured retention window.
    /// </summary>
    IdleTimeout,

    /// <summary>
    /// Buffered out-of-order bytes exceeded the configured ceiling.
    /// </summary>
    BufferLimit,

    /// <summary>
    /// Tracker disposed.
    /// </summary>
    Disposed,
}
