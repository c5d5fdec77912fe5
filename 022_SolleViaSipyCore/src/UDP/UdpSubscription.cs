using System;

namespace SolleVia.Sipy.Core.UDP;

/// <summary>
/// Represents an active subscription to UDP traffic.
/// </summary>
internal class UdpSubscription {
    
    /// <summary>
    /// Subscription Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Filter.
    /// </summary>
    public required UdpSubscriptionFilter Filter { get; init; }

    /// <summary>
    /// Handler.
    /// </summary>
    public required Action<UdpSubscriptionPacket> Handler { get; init; }

}
