/*
 * Lets connector generations subscribe to an endpoint's events and moves them between generation
 * states. RegisterConsumer adds a Consumer under _gate with an increasing Order, which Route uses
 * to prefer the newest active generation; Subscribe wraps it for the public ingress contract.
 * Activation and draining act on every consumer with a matching generation id across all
 * endpoints. UnregisterConsumerAsync removes a consumer, retires the calls it owns and waits for
 * its in-flight handlers.
 */
using System.Collections.Concurrent;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.I3;
using ObmeNo.Connectors.SIPY.Services;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Consumer registration and generation-state control for
/// <see cref="I3EndpointRegistry"/>.
/// </summary>
public sealed partial class I3EndpointRegistry
{
    /// <summary>
    /// Accepts one admission gate for the registry's lifetime. The first call installs it
    /// atomically, passing the same instance again is allowed, and a different instance throws.
    /// Route reads it with Volatile.Read and admits all work while it is unset.
    /// </summary>
    void IConnectorIngressAdmissionGateConsumer.SetAdmissionGate(IConnectorIngressAdmissionGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        var current = Interlocked.CompareExchange(ref _admissionGate, gate, null);
        if (current is not null && !ReferenceEquals(current, gate))
        {
            throw new InvalidOperationException("i3 ingress already has a different admission gate.");
        }
    }

    /// <summary>
    /// Public constructor that uses the global Serilog logger and the default limits of 100000
    /// tracked calls and a 30 s disposal wait.
    /// </summary>
    public I3EndpointRegistry(
        TimeProvider timeProvider,
        IServiceProvider serviceProvider)
        : this(
            new I3EndpointListenerFactory(Serilog.Log.Logger),
            timeProvider,
            Serilog.Log.ForContext<I3EndpointRegistry>(),
            serviceProvider)
    {
    }

    /// <summary>
    /// Adapts the public ingress contract. Each event is copied into an I3IngressEvent and reported
    /// as accepted, so a delivery counts as failed only when the handler throws. The returned
    /// IDisposable disposes the registration synchronously.
    /// </summary>
    IDisposable II3IngressSource.Subscribe(
        I3IngressSubscriptionOptions options,
        Action<I3IngressEvent> handler)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(handler);
        var registration = RegisterConsumer(
            options.ProviderInstanceId,
            options.ProviderGenerationId,
            options.GenerationState,
            evt => { handler(new I3IngressEvent(evt.Timestamp, evt.EventType, evt.CallIdentifier, evt.MediaLabel, evt.RawXml)); return true; });
        return new SynchronousConsumerSubscription(registration);
    }

    /// <summary>
    /// Requires an enabled host-owned endpoint for the instance, looked up case-insensitively among
    /// those set by the last ReconcileAsync, and a generation id not already registered on it,
    /// compared ordinally. Order comes from a counter shared by all endpoints, so a later
    /// registration outranks an earlier one in Route.
    /// </summary>
    internal I3EndpointConsumerRegistration RegisterConsumer(
        string providerInstanceId,
        string providerGenerationId,
        ConnectorGenerationState generationState,
        Func<I3LogEvent, bool> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerInstanceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(providerGenerationId);
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_endpoints.TryGetValue(providerInstanceId, out var endpoint))
            {
                throw new InvalidOperationException(
                    $"No enabled host-owned i3 endpoint is configured for provider instance '{providerInstanceId}'.");
            }

            if (endpoint.Consumers.ContainsKey(providerGenerationId))
            {
                throw new InvalidOperationException(
                    $"i3 consumer generation '{providerGenerationId}' is already registered.");
            }

            var consumer = new Consumer(
                providerGenerationId,
                generationState,
                Interlocked.Increment(ref _nextGenerationOrder),
                handler);
            endpoint.Consumers.Add(providerGenerationId, consumer);
            _logger.Information(
                "Registered i3 consumer {ProviderGenerationId} for provider {ProviderInstanceId} in {GenerationState} state",
                providerGenerationId,
                providerInstanceId,
                generationState);
            return new(this, providerInstanceId, consumer);
        }
    }

    /// <summary>
    /// Single-id form of ActivateGenerations.
    /// </summary>
    void IConnectorIngressGenerationControl.ActivateGeneration(string providerGenerationId) =>
        ((IConnectorIngressGenerationControl)this).ActivateGenerations([providerGenerationId]);

    /// <summary>
    /// Sets Active on every consumer whose generation id is in the list, on every endpoint. Unknown
    /// ids are ignored.
    /// </summary>
    void IConnectorIngressGenerationControl.ActivateGenerations(
        IReadOnlyCollection<string> providerGenerationIds)
    {
        ArgumentNullException.ThrowIfNull(providerGenerationIds);
        lock (_gate)
        {
            ThrowIfDisposed();
            foreach (var consumer in _endpoints.Values
                .SelectMany(endpoint => endpoint.Consumers.Values)
                .Where(consumer => providerGenerationIds.Contains(
                    consumer.ProviderGenerationId,
                    StringComparer.Ordinal)))
            {
                consumer.State = ConnectorGenerationState.Active;
            }
        }
    }

    /// <summary>
    /// Marks matching consumers Draining, so Route stops giving them new calls. Calls they already
    /// own still reach them, because that path does not check State.
    /// </summary>
    void IConnectorIngressGenerationControl.BeginGenerationDrain(string providerGenerationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerGenerationId);
        lock (_gate)
        {
            foreach (var consumer in _endpoints.Values
                .SelectMany(endpoint => endpoint.Consumers.Values)
                .Where(consumer => string.Equals(
                    consumer.ProviderGenerationId,
                    providerGenerationId,
                    StringComparison.Ordinal)))
            {
                consumer.State = ConnectorGenerationState.Draining;
            }
        }
    }

    /// <summary>
    /// Only checks that the generation has no consumers left. It throws while any registration for
    /// that id remains and changes no state.
    /// </summary>
    void IConnectorIngressGenerationControl.CompleteGeneration(string providerGenerationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerGenerationId);
        lock (_gate)
        {
            if (_endpoints.Values.SelectMany(endpoint => endpoint.Consumers.Values).Any(consumer =>
                    string.Equals(
                        consumer.ProviderGenerationId,
                        providerGenerationId,
                        StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    $"i3 ingress generation '{providerGenerationId}' still owns subscriptions.");
            }
        }
    }

    /// <summary>
    /// Marks the consumer as disposing first, so TryEnter refuses new deliveries. If it is still
    /// the registered instance, it is removed and its calls are marked Retired with a fresh
    /// LastSeenAt, so Route rejects their later events as late. The wait on Drained happens outside
    /// the lock, so running handlers can finish and take _gate in Route's finally block.
    /// </summary>
    private async ValueTask UnregisterConsumerAsync(string providerInstanceId, Consumer consumer)
    {
        lock (_gate)
        {
            consumer.BeginDispose();
            if (_endpoints.TryGetValue(providerInstanceId, out var endpoint)
                && endpoint.Consumers.TryGetValue(consumer.ProviderGenerationId, out var current)
                && ReferenceEquals(current, consumer))
            {
                endpoint.Consumers.Remove(consumer.ProviderGenerationId);
                foreach (var ownership in endpoint.CallOwners.Values.Where(item =>
                             string.Equals(
                                 item.ProviderGenerationId,
                                 consumer.ProviderGenerationId,
                                 StringComparison.Ordinal)))
                {
                    ownership.Retired = true;
                    ownership.LastSeenAt = _timeProvider.GetUtcNow();
                }
            }
        }

        await consumer.Drained.ConfigureAwait(false);
    }
}
