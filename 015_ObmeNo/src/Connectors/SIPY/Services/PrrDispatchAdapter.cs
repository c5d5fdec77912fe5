/*
 * Receives host-routed PRR records from an ISipRecIngressRouter subscription, turns each record's
 * JSON payload into UTF-8 bytes, parses it with AxonPrrParser and passes each parsed record to
 * XCallIdCorrelationService. Start builds the subscription, with a tenant filter based on the CNC
 * ID matcher and an overload callback, and then runs ConsumeAsync in the background on the current
 * cancellation token. StopAsync cancels that token, disposes the subscription and awaits the
 * consumer task. Interlocked flags make Start, StopAsync and DisposeAsync safe to call more than
 * once. Overload warnings go through a shared tick deadline, so at most one is logged every ten
 * seconds.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using SolleVia.Location.Runtime;
using Serilog;
using System.Text;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed class PrrDispatchAdapter : IAsyncDisposable
{
    /// <summary>
    /// OnOverload adds the milliseconds of this interval to Environment.TickCount64 to get the next
    /// time a warning is allowed.
    /// </summary>
    private static readonly TimeSpan OverloadLogInterval = TimeSpan.FromSeconds(10);
    private readonly ILogger _logger;
    /// <summary>
    /// This field is not readonly because Start replaces the source once StopAsync has cancelled
    /// it.
    /// </summary>
    private CancellationTokenSource _cancellation;

    private ISipRecIngressRouter _bridge;
    private ICncIdMatcher _cncIdMatcher;
    private XCallIdCorrelationService _correlationService;
    private ISipRecIngressSubscription? _subscription;
    private Task? _consumerTask;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so when Start and StopAsync race, only one
    /// caller acts.
    /// </summary>
    private int _started;
    private int _disposed;
    private string _subscriberId;
    private string _providerInstanceId;
    private string _providerGenerationId;
    private ConnectorGenerationState _initialGenerationState;
    /// <summary>
    /// Holds a TickCount64 value in milliseconds before which overload warnings are suppressed;
    /// because it starts at 0, the first overload is logged.
    /// </summary>
    private long _nextOverloadLogAllowedTicks;

    /// <summary>Initializes a new <see cref="PrrDispatchAdapter" /> instance.</summary>
    public PrrDispatchAdapter(
        ILogger logger,
        ISipRecIngressRouter bridge,
        ICncIdMatcher cncIdMatcher,
        XCallIdCorrelationService correlationService,
        string subscriberId,
        string providerInstanceId = "built-in",
        string providerGenerationId = "built-in:0",
        ConnectorGenerationState initialGenerationState = default)
    {
        _bridge = bridge;
        _cncIdMatcher = cncIdMatcher;
        _correlationService = correlationService;
        _subscriberId = subscriberId;
        _providerInstanceId = providerInstanceId;
        _providerGenerationId = providerGenerationId;
        _initialGenerationState = initialGenerationState;
        _logger = logger.ForContext<PrrDispatchAdapter>();
        _cancellation = new CancellationTokenSource();
    }

    /// <summary>Subscribes to host-routed PRR records and begins consuming them.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Only the caller that changes _started from 0 to 1 subscribes; any later Start returns
        // without doing anything.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // After a stop the old source is already cancelled, and reusing it would end the new
        // enumeration at once, so a fresh one is created.
        if (_cancellation.IsCancellationRequested)
        {
            _cancellation.Dispose();
            _cancellation = new CancellationTokenSource();
        }

        try
        {
            // The routing predicate keeps only records whose tenant the CNC ID matcher accepts;
            // OnOverload runs when a record is rejected for this subscriber.
            _subscription = _bridge.Subscribe(new SipRecIngressSubscriptionOptions(
                _subscriberId,
                _providerInstanceId,
                _providerGenerationId,
                _initialGenerationState,
                SipRecIngressSubscriptionKind.Prr,
                routing => CncIdMatcherFactory.MatchesOrReject(_cncIdMatcher, routing.TenantId),
                OnOverload,
                1000));
            // The task is not awaited here; it is stored so that StopAsync can wait for the
            // consumer to finish.
            _consumerTask = ConsumeAsync(_subscription, _cancellation.Token);
            _logger.Information("PRR dispatch adapter started (subscriber {SubscriberId})", _subscriberId);
        }
        catch
        {
            // Resetting the flag lets a later Start try again if Subscribe or ConsumeAsync threw.
            Interlocked.Exchange(ref _started, 0);
            throw;
        }
    }

    /// <summary>Atomically applies the current generation lifecycle state to the subscription.</summary>
    public void SetGenerationState(ConnectorGenerationState state) => _subscription?.SetGenerationState(state);

    /// <summary>Unsubscribes from host-routed PRR records and stops consumption and dispatch.</summary>
    public async ValueTask StopAsync()
    {
        // Returns at once unless a Start has succeeded, so repeated or premature stops do nothing.
        if (Interlocked.Exchange(ref _started, 0) == 0)
        {
            return;
        }

        // Cancelling first ends the ReadAllAsync enumeration so the consumer task can complete
        // when awaited below. Start replaces a cancelled token source, so after a stop a new Start
        // gets a fresh token.
        await _cancellation.CancelAsync().ConfigureAwait(false);

        if (_subscription is not null)
        {
            await _subscription.DisposeAsync().ConfigureAwait(false);
            _subscription = null;
        }

        if (_consumerTask is not null)
        {
            try
            {
                // The filter swallows only the cancellation caused by this adapter's own token;
                // any other fault of the consumer reaches the caller of StopAsync.
                await _consumerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                // Expected during coordinated shutdown.
            }

            _consumerTask = null;
        }

        _logger.Information("PRR dispatch adapter stopped (subscriber {SubscriberId})", _subscriberId);
    }

    private async Task ConsumeAsync(ISipRecIngressSubscription subscription, CancellationToken cancellationToken)
    {
        await foreach (var ingressRecord in subscription.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ingress records of any other type are ignored.
            if (ingressRecord is SipRecPrrRecord prrRecord)
            {
                try
                {
                    OnRecordReceived(prrRecord);
                }
                catch (Exception exception)
                {
                    // The record is logged and dropped, and the loop goes on, so one bad record
                    // does not end consumption.
                    _logger.Warning(exception, "Unable to process a host-routed PRR record");
                }
            }
        }
    }

    private void OnRecordReceived(SipRecPrrRecord ingressRecord)
    {
        var utf8Payload = Encoding.UTF8.GetBytes(ingressRecord.PayloadJson);
        // The record's OccurredAt is passed to the parser together with the payload; if parsing
        // fails, only the reported error is logged.
        if (!AxonPrrParser.TryParse(utf8Payload, ingressRecord.OccurredAt, out var record, out var parseError))
        {
            _logger.Warning(
                "Unable to deserialize a host-routed PRR record ({ExceptionType})",
                parseError);
            return;
        }

        _correlationService.OnRecordReceived(record);
    }

    private void OnOverload(SipRecIngressSubscriberOverload overload)
    {
        // TickCount64 is a monotonic millisecond count, so changes to the wall clock do not move
        // the ten-second window.
        var now = Environment.TickCount64;
        var allowedTicks = Interlocked.Read(ref _nextOverloadLogAllowedTicks);
        if (now < allowedTicks)
        {
            return;
        }

        var nextAllowedTicks = now + (long)OverloadLogInterval.TotalMilliseconds;
        // Example: the deadline is 0 and now is 50000, so the new deadline is 60000; if two
        // threads race, only the one whose compare-exchange still sees 0 logs, and the other
        // returns.
        if (Interlocked.CompareExchange(
                ref _nextOverloadLogAllowedTicks,
                nextAllowedTicks,
                allowedTicks) != allowedTicks)
        {
            return;
        }

        _logger.Warning(
            "PRR dispatch subscriber {SubscriberId} rejected a distinct record because its bounded queue is full ({QueueDepth}/{Capacity})",
            overload.SubscriberId,
            overload.QueueDepth,
            overload.Capacity);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first DisposeAsync call stops the adapter and disposes the token source.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // StopAsync still cancels the token, so the source is disposed only after StopAsync has
        // finished.
        await StopAsync().ConfigureAwait(false);
        _cancellation.Dispose();
    }
}
