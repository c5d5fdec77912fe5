using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Routes SIPREC recording lifecycle messages from the real-time SIPREC connector
/// to the recording pipeline running in the same process.
/// </summary>
public interface IInProcessSipRecBridge : IAsyncDisposable
{
    /// <summary>
    /// Default per-subscriber lifecycle queue capacity when <see cref="SipRecBridgeSubscriptionOptions.Capacity"/> is unset.
    /// Explicitly configured callers may choose a higher or lower value within validated runtime bounds.
    /// </summary>
    public const int DefaultSubscriberCapacity = 100_000;

    /// <summary>
    /// Default maximum number of synthetic <c>callId</c> Channels in the bridge.
    /// </summary>
    public const int DefaultCallRouteCapacity = 100_000;

    /// <summary>
    /// Subscribes to lifecycle messages using explicit per-call Channel tuning.
    /// </summary>
    /// <param name="options">Per-call Channel policy.</param>
    SipRecBridgeSubscription Subscribe(SipRecBridgeSubscriptionOptions options);

    /// <summary>
    /// Publishes a lifecycle message to the target call Channel.
    /// </summary>
    /// <remarks>
    /// This method is the downstream handoff from the non-blocking media callback.
    /// It may block while a recording subscriber catches up, and cancellation does
    /// not release that wait. Publishers owning media callbacks or similarly
    /// latency-sensitive paths should use <c>Task.Run</c> so callback progress is
    /// not coupled to bridge back-pressure.
    /// <para>
    /// <see cref="SipRecBridgePublishResult.Published"/> confirms only that the bridge's
    /// internal Channel of the selected subscriber accepted the message.
    /// Media-frame delivery confirms bridge Channel admission only; SIP media events
    /// cannot request additional loss recovery from recording.
    /// </para>
    /// </remarks>
    /// <param name="message">Lifecycle message to publish.</param>
    /// <param name="cancellationToken">Cancels before Channel admission or while waiting for it, but not after the Channel write has completed.</param>
    ValueTask<SipRecBridgePublishResult> PublishAsync(SipRecBridgeMessage message, CancellationToken cancellationToken = default);
}
