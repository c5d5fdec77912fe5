namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// Kind of event emitted by an application-stream reassembler.
/// </summary>
public enum TcpApplicationStreamMessageKind
{
    /// <summary>
    /// In-order bytes flowed past the scan cursor.
    /// </summary>
    Data,

    /// <summary>
    /// The stream closed; the snapshot reason explains why.
    /// </summary>
    Closed,
}
