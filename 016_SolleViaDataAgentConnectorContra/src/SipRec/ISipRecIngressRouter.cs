namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

/// <summary>
/// Host-shared service exposing the SIPREC ingress source.
/// Capability identity: siprec.media-source 1.0.0.
/// <para>
/// The attribute attests the <i>consumer contract</i> — the subscribe-side
/// verbs (<c>Subscribe*</c> / <c>ReadAll*</c> onward, which subscribers
/// depend on). <c>PublishAsync</c> is an <b>internal producer seam</b>
/// reached only through this concrete interface, never through the
/// registered capability wrapper, and is intentionally outside and
/// independent of the capability attestation.
/// </para>
/// </summary>
[ConnectorCapabilityContract("siprec.media-source", "1.0.0")]
public interface ISipRecIngressRouter : IConnectorCapability
{
    /// <summary>
    /// PRR subscribers default to a queue one hundred times smaller: 1,000 against 100,000.
    /// </summary>
    const int DefaultSubscriberCapacity = 100_000;
    const int DefaultPrrSubscriberCapacity = 1_000;
    /// <summary>
    /// Interface constants are compiled into callers, so a changed default only takes effect in
    /// code rebuilt against it.
    /// </summary>
    const int DefaultCallRouteCapacity = 100_000;

    ISipRecIngressSubscription Subscribe(SipRecIngressSubscriptionOptions options);

    /// <summary>
    /// Internal producer seam (not part of the attested capability surface).
    /// </summary>
    ValueTask<SipRecIngressPublishResult> PublishAsync(
        SipRecIngressMessage message,
        CancellationToken cancellationToken = default);
}
