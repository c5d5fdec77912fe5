namespace SolleVia.Location.Core.Options;

/// <summary>
/// Configuration options for TCP socket communication.
/// </summary>
public class TcpOptions
{
    /// <summary>
    /// Gets or sets the remote host address.
    /// </summary>
    public required string Host
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the remote port number.
    /// </summary>
    public int Port
    {
        get;
        set;
    } = 10001;

    /// <summary>
    /// Gets or sets the connection timeout in milliseconds.
    /// </summary>
    public int ConnectTimeoutMs
    {
        get;
        set;
    } = 10000;

    /// <summary>
    /// Gets or sets a value indicating whether to automatically reconnect.
    /// </summary>
    public bool AutoReconnect
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Gets or sets the delay in milliseconds between reconnection attempts.
    /// </summary>
    public int ReconnectDelayMs
    {
        get => _reconnectDelayMs;
        set
        {
            // Same rule as the serial options: a delay below 1 ms is refused when assigned, and
            // the default of 5000 is set through the backing field.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1, nameof(ReconnectDelayMs));
            _reconnectDelayMs = value;
        }
    }

    public FramingStrategy FramingStrategy
    {
        get;
        set;
    }

    public int IdleTimeoutMs
    {
        get;
        set;
    } = 500;

    /// <summary>
    /// Bytes read per receive call; it does not cap record size, which MaxRecordBytes controls
    /// separately.
    /// </summary>
    public int ReceiveBufferSize
    {
        get;
        set;
    } = 4096;

    public string EsnTerminatorPattern
    {
        get;
        set;
    } = @"^\s*ESN\s+\S+\s*$";

    /// <summary>
    /// Default is 1 MiB (1 * 1024 * 1024 = 1,048,576 bytes) for one record.
    /// </summary>
    public int MaxRecordBytes
    {
        get;
        set;
    } = 1 * 1024 * 1024;

    private int _reconnectDelayMs = 5000;
}
