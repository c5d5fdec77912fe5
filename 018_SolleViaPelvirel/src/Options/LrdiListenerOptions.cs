namespace SolleVia.Pelvirel.Options;

/// <summary>
/// Configuration options for Pelvirel LRDI listening.
/// LRDI streams Pelvirel call metadata (default port 6060) for position-based call correlation.
/// </summary>
public class LrdiListenerOptions
{
    /// <summary>
    /// Gets or sets the LRDI listener mode.
    /// Passive: LRDI packets are received from Sipy packet capture.
    /// Active: Listens on the configured UDP port directly.
    /// </summary>
    public LrdiListenerMode Mode { get; set; }

    /// <summary>
    /// Gets or sets the IP address to bind the LRDI listener to.
    /// Use "0.0.0.0" to listen on all network adapters (default).
    /// </summary>
    public string IpAddress { get; set; } = "0.0.0.0";

    /// <summary>
    /// Gets or sets the UDP port for LRDI streaming.
    /// Default: 6060.
    /// </summary>
    public int Port { get; set; } = 6060;

    /// <summary>
    /// Gets or sets the maximum LRDI packet size in bytes.
    /// Default: 1472 bytes (MTU - IP header - UDP header).
    /// </summary>
    public int MaxPacketSize { get; set; } = 1472;
}
