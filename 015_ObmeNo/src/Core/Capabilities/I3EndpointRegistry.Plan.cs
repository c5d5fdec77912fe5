/*
 * Provides a diagnostic snapshot and shuts the registry down. DisposeAsync takes the reconcile
 * semaphore so it cannot interleave with ReconcileAsync. It clears every map under _gate, then
 * waits up to _disposalWait for consumers to drain and listeners to close. Cleanup that takes
 * longer keeps running in the background and its outcome is logged.
 */
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Owns one long-lived i3 listener per stable inbound socket. Each listener
/// forwards an add-only callback; this component maps a normalized call back
/// to the connector-instance endpoint and then delivers it to the owning SIPY
/// job generation. Generation replacement changes delivery membership without
/// reassigning the already-admitted socket to another connector.
/// </summary>
public sealed partial class I3EndpointRegistry
{
    /// <summary>
    /// Reports per-endpoint counts ordered by provider instance id. Consumers in states other than
    /// Active and Draining appear in neither count.
    /// </summary>
    internal IReadOnlyList<I3EndpointDiagnosticSnapshot> Snapshot()
    {
        lock (_gate)
        {
            return _endpoints.Values
                .OrderBy(item => item.Configuration.ProviderInstanceId, StringComparer.OrdinalIgnoreCase)
                .Select(item => new I3EndpointDiagnosticSnapshot(
                    item.Configuration.ProviderInstanceId,
                    item.Configuration.ProviderName,
                    item.Configuration.ListenAddress,
                    item.Configuration.Port,
                    item.Configuration.UseTls,
                    item.Configuration.Path,
                    item.Consumers.Values.Count(consumer => consumer.State == ConnectorGenerationState.Active),
                    item.Consumers.Values.Count(consumer => consumer.State == ConnectorGenerationState.Draining),
                    item.CallOwners.Count))
                .ToArray();
        }
    }

    /// <summary>
    /// A second call returns as soon as it sees _disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _reconcileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ListenerBinding[] bindings;
            Consumer[] consumers;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                bindings = _bindings.Values.ToArray();
                consumers = _endpoints.Values.SelectMany(endpoint => endpoint.Consumers.Values).ToArray();
                _bindings.Clear();
                _endpoints.Clear();
                _retiredEndpointOwners.Clear();
                foreach (var consumer in consumers)
                {
                    consumer.BeginDispose();
                }
            }

            // Every consumer must finish draining before any listener is disposed.
            var cleanup = CompleteDisposalAsync(consumers, bindings);
            try
            {
                await cleanup.WaitAsync(_disposalWait).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.Error(
                    "i3 endpoint shutdown exceeded {Timeout}; cleanup continues after the caller returns",
                    _disposalWait);
                // The timeout does not cancel the cleanup. It keeps running, and its result is
                // only logged.
                _ = ObserveDeferredDisposalAsync(cleanup);
            }
        }
        finally
        {
            _reconcileGate.Release();
        }
    }

    private static async Task CompleteDisposalAsync(
        IReadOnlyList<Consumer> consumers,
        IReadOnlyList<ListenerBinding> bindings)
    {
        await Task.WhenAll(consumers.Select(consumer => consumer.Drained)).ConfigureAwait(false);
        foreach (var binding in bindings)
        {
            await DisposeBindingAsync(binding).ConfigureAwait(false);
        }
    }

    private async Task ObserveDeferredDisposalAsync(Task cleanup)
    {
        try
        {
            await cleanup.ConfigureAwait(false);
            _logger.Information("Deferred i3 endpoint cleanup completed");
        }
        catch (Exception exception)
        {
            _logger.Error(
                "Deferred i3 endpoint cleanup failed. Exception type: {ExceptionType}",
                exception.GetType().FullName);
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
