namespace SolleVia.Sipy.Core.Options;

public sealed class PacketDecapsulationOptions
{
    /// <summary>
    /// Turns on GRE decapsulation - unwrapping the tunnel protocol (RFC 2784) so the packet
    /// switch sees the payload it carries (e.g. SIP over UDP) rather than a GRE packet.
    /// </summary>
    public bool EnableGreDecapsulation { get; set; }
}
