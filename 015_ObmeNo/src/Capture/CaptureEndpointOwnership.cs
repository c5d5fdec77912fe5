namespace ObmeNo.Capture;

/// <summary>
/// Reserves a Capture authority for the lifetime of one managed live connection. Ownership ends only
/// after the supervisor and its transports have stopped, not when another timer generation is created.
/// </summary>
public sealed class CaptureEndpointOwnership
{
    private readonly object _gate = new();
    private readonly HashSet<string> _owned = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws when the identity is already held; the caller must dispose the lease only after its
    /// connection has fully stopped.
    /// </summary>
    public IDisposable Acquire(string? endpoint)
    {
        var identity = CaptureEndpointIdentity.GetIdentity(endpoint);
        lock (_gate)
        {
            if (!_owned.Add(identity))
                throw new InvalidOperationException(
                    "Capture endpoint already belongs to another active managed Capture connection.");
        }
        return new Lease(this, identity);
    }

    private sealed class Lease(CaptureEndpointOwnership owner, string identity) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Repeated Dispose is a no-op, so a second call cannot free an identity since taken by
            // another lease.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (owner._gate)
                owner._owned.Remove(identity);
        }
    }
}
