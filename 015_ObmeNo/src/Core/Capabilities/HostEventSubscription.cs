namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Deterministically removes one handler from a capability owned by a
/// generation-scoped connector. Double disposal is inert.
/// </summary>
internal sealed class HostEventSubscription : IDisposable
{
    private Action? _unsubscribe;

    public HostEventSubscription(Action? unsubscribe)
    {
        _unsubscribe = unsubscribe;
    }

    /// <summary>
    /// Shared instance with nothing to unsubscribe.
    /// </summary>
    public static IDisposable Empty { get; } = new HostEventSubscription(null);

    public void Dispose()
    {
        // Exchange clears the action atomically, so repeated or concurrent Dispose calls run it at
        // most once.
        Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
    }
}
