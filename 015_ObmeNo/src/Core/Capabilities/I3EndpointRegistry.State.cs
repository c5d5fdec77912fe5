/*
 * Holds the mutable records behind routing. Each configured endpoint has one EndpointState.
 * CallOwnership entries tie each call to a generation and decide when the entry may expire.
 * Consumer objects count in-flight handler calls so disposal can wait for them. The registration
 * and subscription types hand this state to callers and send state changes and disposal back
 * through the registry.
 */
using System.Security.Cryptography;
using System.Text;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Connectors.SIPY.Services;
using Serilog;
using SolleVia.Sipy.Runtime.Metadata;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Mutable per-endpoint state owned by <see cref="I3EndpointRegistry"/>.
/// </summary>
public sealed partial class I3EndpointRegistry
{
    /// <summary>
    /// MappingId is a new random value for each instance, so a retained endpoint keeps its id and a
    /// replaced one gets a new one. Generation ids compare ordinally and call ids
    /// case-insensitively, so "ABC" and "abc" are the same call.
    /// </summary>
    private sealed class EndpointState
    {
        public EndpointState(I3EndpointConfiguration configuration)
        {
            Configuration = configuration;
            MappingId = $"{configuration.ProviderInstanceId}:{Guid.NewGuid():N}";
            Consumers = new(StringComparer.Ordinal);
            CallOwners = new(StringComparer.OrdinalIgnoreCase);
        }

        public I3EndpointConfiguration Configuration { get; set; }

        public string MappingId { get; }

        public Dictionary<string, Consumer> Consumers { get; }

        public Dictionary<string, CallOwnership> CallOwners { get; }
    }

    /// <summary>
    /// Call owners of an endpoint that moved or was removed, with the configuration used to match
    /// its old socket and path.
    /// </summary>
    private sealed record RetiredEndpointOwners(
        I3EndpointConfiguration Configuration,
        Dictionary<string, CallOwnership> CallOwners);

    /// <summary>
    /// Completed becomes true only after an accepted terminal event with no outstanding failed
    /// deliveries. CanExpire then lets retention remove the entry unless a replacement start is
    /// pending.
    /// </summary>
    private sealed class CallOwnership
    {
        /// <summary>
        /// Up to 32 distinct failed events are remembered. Beyond that, a failure only sets
        /// _untrackedFailure, which keeps Completed false for the rest of this object's life.
        /// </summary>
        private const int MaxFailedEventFingerprints = 32;
        private readonly HashSet<string> _failedEvents;
        private bool _untrackedFailure;
        private bool _acceptedTerminal;

        public CallOwnership(string providerGenerationId, DateTimeOffset lastSeenAt)
        {
            _failedEvents = new(StringComparer.Ordinal);
            ProviderGenerationId = providerGenerationId;
            LastSeenAt = lastSeenAt;
        }

        public string ProviderGenerationId { get; }

        public DateTimeOffset LastSeenAt { get; set; }

        public bool Retired { get; set; }

        public bool Completed { get; set; }

        public bool PendingReplacementStart { get; set; }

        public bool ReplacementStartInFlight { get; set; }

        public bool CanExpire => Completed && !PendingReplacementStart;

        /// <summary>
        /// A rejected event counts as a failure and reopens the call. It cannot expire until an
        /// accepted delivery clears that fingerprint.
        /// </summary>
        public void RejectDelivery(I3LogEvent evt, DateTimeOffset now)
        {
            AddFailedEvent(evt);
            Completed = false;
            LastSeenAt = now;
        }

        /// <summary>
        /// An accepted event removes a matching earlier failure by fingerprint, that is, a retry
        /// with the same type and XML. For example, if StartCall fails and EndCall is accepted,
        /// Completed stays false. Once StartCall is retried and accepted, the set is empty and
        /// Completed becomes true.
        /// </summary>
        public void RecordDelivery(I3LogEvent evt, bool accepted, DateTimeOffset now)
        {
            if (accepted)
            {
                if (_failedEvents.Count > 0)
                {
                    _failedEvents.Remove(EventKey(evt));
                }

                if (IsTerminal(evt.EventType))
                {
                    _acceptedTerminal = true;
                }
            }
            else
            {
                AddFailedEvent(evt);
            }

            Completed = _acceptedTerminal && _failedEvents.Count == 0 && !_untrackedFailure;
            LastSeenAt = now;
        }

        private void AddFailedEvent(I3LogEvent evt)
        {
            var key = EventKey(evt);
            // A fingerprint already in the set may be added again even when the set is full.
            if (_failedEvents.Count < MaxFailedEventFingerprints || _failedEvents.Contains(key))
            {
                _failedEvents.Add(key);
            }
            else
            {
                _untrackedFailure = true;
            }
        }

        /// <summary>
        /// Hex SHA-256 of the event type and raw XML joined by a NUL character, so two events with
        /// the same type and XML count as the same failure.
        /// </summary>
        private static string EventKey(I3LogEvent evt)
        {
            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(evt.EventType + "\0" + evt.RawXml)));
        }
    }
    /// <summary>
    /// Counts handler calls in progress so that disposal can wait for them. After BeginDispose,
    /// TryEnter refuses, and Drained completes when the count reaches zero. Drained continuations
    /// run asynchronously, so code awaiting it does not resume inside Exit's lock.
    /// </summary>
    internal sealed class Consumer
    {
        private readonly object _activityGate = new();
        private readonly TaskCompletionSource _drained =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _inFlight;
        private bool _disposing;

        public Consumer(
            string providerGenerationId,
            ConnectorGenerationState state,
            long order,
            Func<I3LogEvent, bool> handler)
        {
            ProviderGenerationId = providerGenerationId;
            State = state;
            Order = order;
            Handler = handler;
        }

        public string ProviderGenerationId { get; }

        public ConnectorGenerationState State { get; set; }

        public long Order { get; }

        public Func<I3LogEvent, bool> Handler { get; }

        public Task Drained => _drained.Task;

        public bool TryEnter()
        {
            lock (_activityGate)
            {
                if (_disposing)
                {
                    return false;
                }

                _inFlight++;
                return true;
            }
        }

        public void Exit()
        {
            lock (_activityGate)
            {
                _inFlight--;
                if (_disposing && _inFlight == 0)
                {
                    _drained.TrySetResult();
                }
            }
        }

        public void BeginDispose()
        {
            lock (_activityGate)
            {
                _disposing = true;
                if (_inFlight == 0)
                {
                    _drained.TrySetResult();
                }
            }
        }
    }

    /// <summary>
    /// Handle given to a generation. After disposal, its members throw ObjectDisposedException, and
    /// a second DisposeAsync does nothing.
    /// </summary>
    internal sealed class I3EndpointConsumerRegistration : IAsyncDisposable
    {
        private readonly I3EndpointRegistry _owner;
        private readonly string _providerInstanceId;
        private Consumer? _consumer;

        internal I3EndpointConsumerRegistration(
            I3EndpointRegistry owner,
            string providerInstanceId,
            Consumer consumer)
        {
            _owner = owner;
            _providerInstanceId = providerInstanceId;
            _consumer = consumer;
        }

        public string ProviderGenerationId => _consumer?.ProviderGenerationId
            ?? throw new ObjectDisposedException(nameof(I3EndpointConsumerRegistration));

        public void SetGenerationState(ConnectorGenerationState state)
        {
            var consumer = _consumer ?? throw new ObjectDisposedException(nameof(I3EndpointConsumerRegistration));
            _owner.SetGenerationState(_providerInstanceId, consumer, state);
        }

        /// <summary>
        /// Interlocked.Exchange ensures only one caller unregisters. Disposal from the consumer's
        /// own handler is refused, because waiting for Drained there could never complete while
        /// that handler is still in flight.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            EnsureNotDisposingFromCallback();
            var consumer = Interlocked.Exchange(ref _consumer, null);
            if (consumer is not null)
            {
                await _owner.UnregisterConsumerAsync(_providerInstanceId, consumer).ConfigureAwait(false);
            }
        }

        internal void EnsureNotDisposingFromCallback()
        {
            if (_consumer is not null && ReferenceEquals(CurrentCallbackConsumer.Value, _consumer))
            {
                throw new InvalidOperationException("An i3 subscription cannot be disposed from its own callback.");
            }
        }
    }

    /// <summary>
    /// Blocks the calling thread until the consumer drains, so it must not be disposed from the
    /// callback. EnsureNotDisposingFromCallback checks this before blocking.
    /// </summary>
    private sealed class SynchronousConsumerSubscription : IDisposable
    {
        private I3EndpointConsumerRegistration? _registration;

        public SynchronousConsumerSubscription(I3EndpointConsumerRegistration registration)
        {
            _registration = registration;
        }

        public void Dispose()
        {
            _registration?.EnsureNotDisposingFromCallback();
            var registration = Interlocked.Exchange(ref _registration, null);
            registration?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
