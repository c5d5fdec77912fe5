namespace SolleVia.Sipy.Core.Buffers;

/// <summary>
/// Outcome of writing a packet into the initial media buffer.
/// </summary>
public enum InitialMediaBufferWriteResult
{
    /// <summary>
    /// The packet was buffered.
    /// </summary>
    Buffered,

    /// <summary>
    /// The stream's buffer capacity has been reached.
    /// </summary>
    StreamCapacityReached,

    /// <summary>
    /// The maximum number of buffered streams has been reached.
    /// </summary>
    StreamLimitReached,
}
