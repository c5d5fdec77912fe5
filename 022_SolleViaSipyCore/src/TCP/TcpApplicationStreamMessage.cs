namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// Represents a message in a TCP application stream, including connection information, message type, timing, and
/// payload.
/// </summary>
/// <remarks>A stream message can represent various lifecycle events such as data reception, connection opening,
/// or closure. The <see cref="Kind"/> property determines the type of message and how to interpret the associated
/// properties. The <see cref="Data"/> property contains the raw bytes of the message, which may be empty for
/// non-data events. Use <see cref="IsTerminal"/> to check if the message indicates that the stream has ended.<param
/// name="Connection">The connection details for the TCP application stream.</param><param name="Kind">Identifies whether this message
/// represents received data, an open event, or a close event.</param><param name="CaptureTimestamp">The timestamp indicating when the message was captured.</param><param name="StreamOffset">The zero-based position within the application byte stream at which this message begins.
/// TCP-derived data messages use logical TCP sequence numbers.</param><param name="Data">The bytes associated with data messages; empty for lifecycle events.</param><param name="CloseReason">The specific cause for close notifications, or <see
/// langword="null"/> for other message kinds.</param></remarks>
public sealed record TcpApplicationStreamMessage(
    TcpApplicationStreamConnection Connection,
    TcpApplicationStreamMessageKind Kind,
    DateTimeOffset CaptureTimestamp,
    long StreamOffset,
    ReadOnlyMemory<byte> Data,
    TcpApplicationStreamCloseReason? CloseReason = null)
{
    /// <summary>
    /// Gets a value indicating whether this message ends the stream.
    /// </summary>
    public bool IsTerminal => Kind == TcpApplicationStreamMessageKind.Closed;

    /// <summary>
    /// This is not a positional parameter, so it is absent from the constructor and Deconstruct,
    /// and it stays 0 unless an object initializer sets it. Record equality still compares it, so
    /// two messages that differ only here are unequal. A with-expression carries it over unless it
    /// is set again.
    /// </summary>
    internal uint IpIdentification { get; init; }
}
