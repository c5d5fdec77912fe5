using System;
using SolleVia.Sipy.Core.Net;
using PacketDotNet;

namespace SolleVia.Sipy.Core.UDP;

/// <summary>  
/// Lightweight view of an <see cref="UdpPacket"/> bundled with its parsed packet connection info.  
/// </summary>  
public class UdpSubscriptionPacket {
    /// <summary>  
    /// Connection information extracted from the UDP packet using the IP and UDP layers.  
    /// </summary>  
    public required PacketConnectionInfo ConnectionInfo { get; init; }

    /// <summary>  
    /// Raw UDP payload as a heap-copied byte array.  
    /// </summary>  
    public required byte[] Payload { get; init; }

    /// <summary>  
    /// The underlying <see cref="IPPacket"/> that carried the original UDP packet.  
    /// Available for callers that need access to the network-layer header or other encapsulation.  
    /// </summary>  
    public required IPPacket Parent { get; init; }

    /// <summary>  
    /// Capture device timestamp (UTC) when the UDP packet was received, forwarded from the originating  
    /// <see cref="UdpPacket"/>.  
    /// </summary>  
    public DateTimeOffset CaptureTimestamp { get; init; }
}
