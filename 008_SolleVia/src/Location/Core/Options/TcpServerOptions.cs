namespace SolleVia.Location.Core.Options;

/// <summary>
/// Configuration options for a TCP transport that accepts inbound device connections.
/// </summary>
public class TcpServerOptions
{
    public FramingStrategy FramingStrategy
    {
        get;
        set;
    }

    /// <summary>Local address to listen on (e.g. "0.0.0.0").</summary>
    public string ListenAddress
    {
        get;
        set;
    } = "0.0.0.0";

    /// <summary>Local port to listen on.</summary>
    public int ListenPort
    {
        get;
        set;
    } = 10001;

    /// <summary>
    /// Maximum concurrent client connections. Defaults to 4.
    /// </summary>
    public int MaxConcurrentClients
    {
        // Upper bound on simultaneously served device connections.
        get;
        set;
    } = 4;

    /// <summary>Receive buffer size in bytes per client.</summary>
    public int ReceiveBufferSize
    {
        get;
        set;
    } = 4096;

    /// <summary>
    /// Idle interval per client connection, in milliseconds, with the same 500 ms default as the
    /// outbound options.
    /// </summary>
    public int ClientIdleTimeoutMs
    {
        get;
        set;
    } = 500;

    public string EsnTerminatorPattern
    {
        get;
        set;
    } = @"^\s*ESN\s+\S+\s*$";

    /// <summary>
    /// Record size cap per client, defaulting to 1,048,576 bytes.
    /// </summary>
    public int MaxRecordBytes
    {
        get;
        set;
    } = 1 * 1024 * 1024;
}
