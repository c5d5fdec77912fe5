using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Represents a local subscription to SIPREC bridge output.
/// </summary>
/// <remarks>
/// Consumers must dispose this subscription when the lifecycle that created it ends. Disposal deregisters the
/// publication fan-out so completed lifecycles do not accumulate unbounded output buffers.
/// </remarks>
public sealed class SipRecBridgeSubscription : IAsyncDisposable
{
    private readonly ChannelReader<SipRecBridgeMessage> _reader;
    private readonly Action<SipRecBridgeMessage> _onMessageRead;
    private readonly Func<string, bool> _releaseCallRoute;
    /// <summary>
    /// Nulled on first disposal so the unsubscribe callback runs at most once.
    /// </summary>
    private Func<ValueTask>? _unsubscribe;

    internal SipRecBridgeSubscription(
        ChannelReader<SipRecBridgeMessage> reader,
        Func<ValueTask> unsubscribe,
        Func<string, bool> releaseCallRoute,
        Action<SipRecBridgeMessage> onMessageRead)
    {
        _reader = reader;
        _unsubscribe = unsubscribe;
        _releaseCallRoute = releaseCallRoute;
        _onMessageRead = onMessageRead;
    }

    /// <summary>Releases provisional correlation remembered for a ringing SIP call.</summary>
    public bool ReleaseCallRoute(string callId)
    {
        return _releaseCallRoute(callId);
    }

    public async IAsyncEnumerable<SipRecBridgeMessage> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        try
        {
            await foreach (SipRecBridgeMessage message in _reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Runs before the consumer receives the message, so it sees every message that is
                // handed out.
                _onMessageRead(message);
                yield return message;
            }
        }
        finally
        {
            // Runs when the channel completes, when the token cancels, or when the consumer stops
            // enumerating early, so reading alone deregisters the subscription. A later
            // DisposeAsync call then does nothing.
            await DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deregisters the subscription without releasing this endpoint's accepted calls.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // The atomic swap lets concurrent or repeated calls race safely. Only the caller that
        // takes the delegate invokes it, and every other caller gets a completed task.
        return Interlocked.Exchange(ref _unsubscribe, null)?.Invoke() ?? ValueTask.CompletedTask;
    }
}
