/*
 * Declares a SIPREC ingress subscription that streams messages through ReadAllAsync, carries a
 * provider identity and settable generation state, and releases call routes; the drainable variant
 * adds completing after already-queued messages.
 */
namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

public interface ISipRecIngressSubscription : IAsyncDisposable
{
    string ProviderInstanceId { get; }

    string ProviderGenerationId { get; }

    ConnectorGenerationState GenerationState { get; }

    void SetGenerationState(ConnectorGenerationState state);

    bool ReleaseCallRoute(string callId);

    IAsyncEnumerable<SipRecIngressMessage> ReadAllAsync(
        CancellationToken cancellationToken = default);
}

public interface ISipRecIngressDrainableSubscription : ISipRecIngressSubscription, IAsyncDisposable
{
    void CompleteAfterQueuedMessages();
}
