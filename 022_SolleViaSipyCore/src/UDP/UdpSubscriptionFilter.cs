namespace SolleVia.Sipy.Core.UDP;

/// <summary>  
/// Filters which UDP packets should be delivered to a subscription's handler.  
/// </summary>  
/// <remarks>  
/// <para>  
/// Use <see cref="UdpSubscriptionFilter.All"/>  to match every UDP packet that carries a payload.  
/// </para>  
/// <para>  
/// Use <see cref="UdpSubscriptionFilter.ForDestinationPort(int)"/>  
/// to narrow delivery to packets destined for a specific UDP port.  
/// </para>  
/// <para>  
/// By default, <see cref="RequirePayload"/> is <see langword="true"/>, which excludes packets  
/// that carry no application data. Set <see cref="RequirePayload"/>  
/// to <see langword="false"/> to also receive those packets.  
/// </para>  
/// </remarks>  
public class UdpSubscriptionFilter {

    /// <summary>  
    /// When set, only packets destined for this UDP port are delivered.  
    /// </summary>  
    public int? DestinationPort { get; init; } = null!;

    /// <summary>  
    /// When set, only packets originating from this UDP port are delivered.  
    /// </summary>  
    public int? SourcePort { get; init; } = null!;

    /// <summary>  
    /// When <see langword="true"/> (the default), packets that contain no payload are  
    /// excluded from delivery. Set to <see langword="false"/> to also receive   
    /// packets without a payload.  
    /// </summary>  
    public bool RequirePayload { get; init; } = true;
    
    /// <summary>  
    /// Creates a filter that matches UDP packets destined for the specified port.  
    /// </summary>  
    /// <param name="port">The UDP destination port.</param>  
    /// <returns>A new filter.</returns>  
    public static UdpSubscriptionFilter ForDestinationPort(int port) => new() {
        DestinationPort = port,
    };

    /// <summary>  
    /// Creates a filter that matches every UDP packet carrying a payload.  
    /// </summary>  
    /// <returns>A new filter with default settings.</returns>  
    public static UdpSubscriptionFilter All() => new();

    /// <summary>  
    /// Determines whether the specified packet satisfies this filter.  
    /// </summary>  
    /// <param name="packet">The packet to evaluate.</param>  
    /// <returns><see langword="true"/> when the packet should be delivered.</returns>  
    public bool Matches(UdpSubscriptionPacket packet) {
        // Every check must pass for a match, so their order never changes the result. A null
        // payload counts as empty here; with RequirePayload false it is not rejected at this step.
        if (RequirePayload && (packet.Payload == null || packet.Payload.Length == 0)) {
            return false;
        }

        // A null DestinationPort places no constraint; when both ports are set, both must match.
        if (DestinationPort.HasValue && packet.ConnectionInfo.DestinationPort != DestinationPort.Value) {
            return false;
        }

        // SourcePort has no factory method; it can only be set through an object initializer.
        if (SourcePort.HasValue && packet.ConnectionInfo.SourcePort != SourcePort.Value) {
            return false;
        }

        // With RequirePayload false and no ports set, every packet matches.
        return true;
    }
}
