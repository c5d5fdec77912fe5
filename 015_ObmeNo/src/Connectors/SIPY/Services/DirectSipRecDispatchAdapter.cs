using SolleVia.DataAgent.ConnectorContracts.SipRec;
using Serilog;
using SolleVia.Sipy.Core.SIP;
using CoreContracts = SolleVia.Sipy.Core.SipRec.Contracts;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Consumes the host-routed SIPREC calls and media of an in-process capture source: an opened or
/// updated call gets or refreshes its session and its media routes, each frame goes on to the RTP
/// router, and an ended call ends its session the way a wire call's end does.
/// </summary>
internal sealed class DirectSipRecDispatchAdapter : IDirectSipRecCallHandler, IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly ISipRecIngressRouter _bridge;
    private readonly ICncIdMatcher _cncIdMatcher;
    private readonly AssistSessionBridge _sessionBridge;
    private readonly IDirectSipRecMediaRouter _mediaRouter;
    private readonly string _subscriberId;
    private readonly CancellationTokenSource _cancellation = new();
    private ISipRecIngressSubscription? _subscription;
    private Task? _consumerTask;

    public DirectSipRecDispatchAdapter(
        ILogger logger,
        ISipRecIngressRouter bridge,
        ICncIdMatcher cncIdMatcher,
        AssistSessionBridge sessionBridge,
        IDirectSipRecMediaRouter mediaRouter,
        string subscriberId)
    {
        _logger = logger.ForContext<DirectSipRecDispatchAdapter>();
        _bridge = bridge;
        _cncIdMatcher = cncIdMatcher;
        _sessionBridge = sessionBridge;
        _mediaRouter = mediaRouter;
        _subscriberId = subscriberId;
    }

    /// <summary>Subscribes to host-routed calls and media and begins consuming them.</summary>
    public void Start()
    {
        // The media feed joins the PRR dispatch adapter's generation ("built-in"), so a PRR
        // correlated to a call follows that call's route to this connector.
        _subscription = _bridge.Subscribe(new SipRecIngressSubscriptionOptions(
            _subscriberId,
            "built-in",
            "built-in:0",
            default,
            SipRecIngressSubscriptionKind.Media,
            routing => CncIdMatcherFactory.MatchesOrReject(_cncIdMatcher, routing.TenantId)));
        _consumerTask = ConsumeAsync(_subscription, _cancellation.Token);
        _logger.Information("Direct SIPREC dispatch adapter started (subscriber {SubscriberId})", _subscriberId);
    }

    private async Task ConsumeAsync(ISipRecIngressSubscription subscription, CancellationToken cancellationToken)
    {
        await foreach (var message in subscription.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                if (message is SipRecMediaFrame frame)
                    _mediaRouter.Route(SipRecIngressCoreMapper.ToCore(frame));
                else if (message is SipRecCallEvent callEvent)
                    await HandleAsync(SipRecIngressCoreMapper.ToCore(callEvent), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // One bad message cannot end the consumer loop.
                _logger.Warning(exception, "Unable to process a host-routed SIPREC {Kind}", message.Kind);
            }
        }
    }

    public ValueTask HandleAsync(CoreContracts.SipRecCallEvent callEvent, CancellationToken cancellationToken)
    {
        var callContext = SipyCallContext.FromSipRec(callEvent.Call, "siprec.local");
        if (callEvent is CoreContracts.SipRecCallEnded)
        {
            _sessionBridge.RecordDialogState(callContext.CaptureId, callEvent.OccurredAt.UtcDateTime, isCompleted: true);
            _sessionBridge.NotifySipCallCompleted(callContext.CaptureId);
            return ValueTask.CompletedTask;
        }

        if (_sessionBridge.GetOrCreateSession(callContext) is not { } session)
            return ValueTask.CompletedTask;
        _mediaRouter.RegisterOrUpdate(session, callContext);
        // A SIPREC call opens answered: it is confirmed and registered, then started once its
        // positions and participants are known (an update may bring them).
        if (callEvent is CoreContracts.SipRecCallOpened)
        {
            _sessionBridge.RecordDialogState(callContext.CaptureId, callEvent.OccurredAt.UtcDateTime, isConfirmed: true);
            _ = _sessionBridge.RegisterCallWithBackendAsync(session);
        }
        _sessionBridge.TryInitiateCall(session);
        return ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await _cancellation.CancelAsync().ConfigureAwait(false);
        if (_subscription is not null)
            await _subscription.DisposeAsync().ConfigureAwait(false);
        if (_consumerTask is not null)
        {
            try
            {
                await _consumerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown.
            }
        }
        _mediaRouter.Dispose();
        _cancellation.Dispose();
    }
}
