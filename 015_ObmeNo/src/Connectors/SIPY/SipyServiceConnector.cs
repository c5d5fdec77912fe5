using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using ObmeNo.Connectors.SIPY.Models.AxonPrr;
using SolleVia.Persist;
using SolleVia.DataAgent.SipyStorage;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.Services;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.TCP;
using SolleVia.Sipy.Runtime.Metadata;
using SolleVia.Viper;
using ObmeNo.Connectors.SIPY.ConsoleFeed;
using ObmeNo.Connectors.SIPY.OpenScapeCsta;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ObmeNo.Connectors.SIPY;

/// <summary>
/// SIPY audio connector: captures SIP and RTP (live, from a pcap file or in-process SIPREC),
/// turns dialogs into realtime calls and streams their audio, with optional i3 correlation,
/// Viper park tracking and OpenScape CSTA metadata.
/// </summary>
[Connector(ConnectorVersion, "SIPY_AUDIO")]
[ConnectorVariable("network_interface", false, typeof(NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:I3:Enabled", false, typeof(bool), "Enable i3 Logging Listener",
    DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:I3:Port", false, typeof(string), "i3 Listener Port", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:I3:ListenAddress", false, typeof(string), "i3 Listener Address", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:Sip:EnableSipRec", false, typeof(bool), "Convert Captured SIPREC Sessions",
    DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:Capture:Source", false, typeof(string), "Capture Source (wire or in_process)",
    Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:ConsoleFeed:Type", false, typeof(string), "Console Feed Type (none or viper)",
    Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:ConsoleFeed:ServerIpAddresses", false, typeof(string), "Console Feed Server IP Addresses",
    Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:ConsoleFeed:Port", false, typeof(string), "Console Feed Port", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:Wire:MetadataProvider", false, typeof(string), "Wire Call Metadata Provider",
    Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:OpenScapeCsta:ServerIpAddresses", false, typeof(string), "OpenScape CSTA Server IP Addresses",
    Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:OpenScapeCsta:ClientIpAddresses", false, typeof(string), "OpenScape CSTA Client IP Addresses",
    Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:OpenScapeCsta:Port", false, typeof(string), "OpenScape CSTA Port", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:OpenScapeCsta:PositionIdentifier", false, typeof(string),
    "OpenScape Position Identifier (agent_id or subscriber_number)", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:OpenScapeCsta:AgentFeedServerIpAddresses", false, typeof(string),
    "OpenScape Agent Feed Server IP Addresses", Scope = VariableScope.Both)]
[ConnectorVariable("Sipy:OpenScapeCsta:AgentFeedPort", false, typeof(string), "OpenScape Agent Feed Port",
    Scope = VariableScope.Both)]
[ConnectorVariable("Telephony:Buffer:Enabled", false, typeof(bool), "Enable Telephony Disk Buffer",
    DefaultValue = "false", Scope = VariableScope.ServerOnly)]
[ConnectorVariable("Telephony:Buffer:Directory", false, typeof(string),
    "Telephony Buffer Directory (override)", Scope = VariableScope.Both)]
public class SipyServiceConnector : IServiceConnector
{
    private const int DefaultI3Port = 8090;
    private const string ConnectorVersion = "1.2.1";

    private readonly Serilog.ILogger _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IServiceScope _scope;
    private readonly AppConnectService _appConnectService;
    private readonly StartupArgs _startupArgs;
    private readonly TelemetryHelper _telemetryHelper;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    private CancellationTokenSource _cancellationTokenSource = new();
    private ServiceProvider? _sipyServices;
    private SipyServiceContext? _serviceContext;
    private SipyCapturePipeline? _pipeline;
    private SipyWebSocketManager? _webSocketManager;
    private RtpRouter? _rtpRouter;
    private CallEventBridge? _callEventBridge;
    private I3CorrelationService? _i3Correlation;
    private I3EventListener? _i3Listener;
    private PrrDispatchAdapter? _prrDispatch;
    private DirectSipRecDispatchAdapter? _directSipRecDispatch;
    private ViperParkTracker? _viperParkTracker;
    private OpenScapeCstaAdapter? _openScapeAdapter;
    private OpenScapeCstaCallMetadataProvider? _openScapeMetadata;
    private readonly List<TcpApplicationStreamSubscription> _consoleFeedSubscriptions = [];
    private RecoveryAudioBuffer? _recoveryAudioBuffer;
    private long _locationCapabilityGeneration;
    private string? _cdrPolicyGenerationId;
    private bool _started;
    private bool _disposed;

    public SipyServiceConnector(
        IServiceScopeFactory scopeFactory,
        AppConnectService appConnectService,
        StartupArgs startupArgs,
        Serilog.ILogger logger,
        TelemetryHelper telemetryHelper)
    {
        _logger = logger.ForContext<SipyServiceConnector>();
        _scopeFactory = scopeFactory;
        _scope = _scopeFactory.CreateScope();
        _appConnectService = appConnectService;
        _startupArgs = startupArgs;
        _telemetryHelper = telemetryHelper;
    }

    public ConnectorDto? Configuration { get; private set; }

    /// <summary>The call's positions, as loaded from the platform.</summary>
    public PositionMapper? Positions { get; private set; }

    /// <summary>The sessions of the calls this connector is capturing.</summary>
    public AssistSessionBridge? SessionBridge { get; private set; }

    public event Action<I3LogEvent>? OnI3LocationEvent;
    public event Action<PublishRecordRequest, PrrCallCorrelationContext>? OnPrrLocationEvent;
    public event EventHandler<SipyCallLifecycleEventArgs>? BackendCallCreated;
    public event EventHandler<SipyCallLifecycleEventArgs>? CallEnded;

    /// <summary>Raised when a start or stop moves the location capability to a new generation.</summary>
    public event Action? LocationCapabilityGenerationChanged;

    public bool IsI3EndpointReady => _i3Listener != null;

    public bool IsPrrDispatchReady => _prrDispatch != null;

    public long LocationCapabilityGeneration => Interlocked.Read(ref _locationCapabilityGeneration);

    public ConnectorGenerationState GetLocationCapabilityGenerationState(long generation)
        => _started && generation == LocationCapabilityGeneration
            ? ConnectorGenerationState.Active
            : ConnectorGenerationState.Draining;

    public void BindCdrPolicyGeneration(string generationId)
    {
        _cdrPolicyGenerationId = generationId;
        // The CDR route is keyed by the connector token (SipyCallCdrPolicyFactory.ForConnector).
        if (Configuration?.Token is { } token)
            _scope.ServiceProvider.GetService<SourceCdrAuthority>()?.BindGeneration(token, generationId);
    }

    public void UpdateConfiguration(ConnectorDto configuration)
    {
        Configuration = configuration;
    }

    public Task Start() => Start(restartOf: null);

    /// <param name="restartOf">For a restart the pipeline asked for: the token of the start it belongs to. The
    /// connector is stopped first, and left alone once that start has stopped (or failed).</param>
    private async Task Start(CancellationToken? restartOf)
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (restartOf?.IsCancellationRequested == true) return;
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (restartOf != null) await StopCore().ConfigureAwait(false);
            if (_started) return;
            if (Configuration == null)
            {
                _logger.Warning("Configuration is not set");
                return;
            }

            _logger.Information("Starting SIPY Service Connector {Name}", Configuration.Name);
            _cancellationTokenSource = new CancellationTokenSource();
            try
            {
                await StartCore(Configuration, _cancellationTokenSource.Token).ConfigureAwait(false);
                _started = true;
                Interlocked.Increment(ref _locationCapabilityGeneration);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start SIPY Service Connector {Name}", Configuration.Name);
                await StopCore().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
        LocationCapabilityGenerationChanged?.Invoke();
    }

    private async Task StartCore(ConnectorDto configuration, CancellationToken token)
    {
        var resolver = new ConnectorVariableResolver(configuration, _scope.ServiceProvider, _logger);
        var captureSource = resolver.ResolveString("Sipy:Capture:Source", null) ?? "wire";
        var useDirectSipRec = string.Equals(captureSource, "in_process", StringComparison.OrdinalIgnoreCase);
        var metricsContext = ConnectorMetricsContext.From(configuration);
        var loggerFactory = _scope.ServiceProvider.GetRequiredService<ILoggerFactory>();

        var openScapeEnabled = string.Equals(resolver.ResolveString("Sipy:Wire:MetadataProvider", null),
            "openscape_csta", StringComparison.OrdinalIgnoreCase);
        var tcpStreamOptions = new TcpStreamOptions();
        OpenScapeCstaOptions? cstaOptions = null;
        if (openScapeEnabled)
        {
            if (!OpenScapeCstaConfiguration.TryResolve(resolver, captureSource, out tcpStreamOptions, out var resolved, out var error))
                throw new InvalidOperationException($"Invalid OpenScape CSTA configuration: {error}");
            cstaOptions = resolved;
        }

        // The capture graph lives in its own container, one per connector start.
        var services = new ServiceCollection();
        SipyServiceRegistration.RegisterSipyServicesInScope(
            services,
            resolver.ResolveOptions<RTPOptions>("Sipy:Rtp"),
            resolver.ResolveOptions<B2BuaCorrelationOptions>("Sipy:B2Bua"),
            resolver.ResolveOptions<PacketCaptureFilterOptions>("Sipy:Filter"),
            resolver.ResolveOptions<PacketCaptureDeviceOptions>("Sipy:Device"),
            resolver.ResolveOptions<SipOptions>("Sipy:Sip"),
            resolver.ResolveOptions<PacketDecapsulationOptions>("Sipy:Decapsulation"),
            resolver.ResolveOptions<TransferOptions>("Sipy:Transfer"),
            tcpStreamOptions,
            loggerFactory,
            null,
            null,
            _logger);
        _sipyServices = services.BuildServiceProvider();
        var userAgentServer = _sipyServices.GetRequiredService<SIPUserAgentServer>();
        var packetBuffer = _sipyServices.GetRequiredService<PacketBuffer>();
        _serviceContext = new SipyServiceContext(
            _sipyServices.GetRequiredService<PacketCaptureService>(),
            packetBuffer,
            _sipyServices.GetRequiredService<RTPMediaBuffer>(),
            userAgentServer);

        _recoveryAudioBuffer = CreateRecoveryAudioBuffer(configuration, resolver, loggerFactory);

        Positions = new PositionMapper(_logger);
        var positions = await _appConnectService.ListPositions(configuration.Token, token).ConfigureAwait(false);
        if (positions != null)
            Positions.UpdatePositions(positions);

        _webSocketManager = new SipyWebSocketManager(_logger, _startupArgs, _telemetryHelper, metricsContext, _recoveryAudioBuffer,
            callId => _appConnectService.RequestCallOwnershipTakeoverAsync(configuration.Token, callId));
        var bridge = new AssistSessionBridge(
            _logger,
            _appConnectService,
            Positions,
            _webSocketManager,
            _telemetryHelper,
            metricsContext,
            new CdrCollectionService(_logger),
            captureOrigin: useDirectSipRec ? "in_process" : "wire",
            cdrPolicy: _scope.ServiceProvider.GetService<SipyCallCdrPolicyFactory>()?.ForConnector(configuration));
        bridge.Initialize(configuration);
        bridge.BackendCallCreated += ForwardBackendCallCreated;
        bridge.CallEnded += ForwardCallEnded;
        SessionBridge = bridge;

        _rtpRouter = new RtpRouter(_logger, _webSocketManager, audioBufferSink: _recoveryAudioBuffer, sessionBridge: bridge);
        if (cstaOptions != null)
            _openScapeMetadata = new OpenScapeCstaCallMetadataProvider(bridge, cstaOptions, "siprec.local", _logger,
                OpenScapeCstaMetricsContext.From(configuration, ConnectorVersion, _telemetryHelper));
        _callEventBridge = new CallEventBridge(_logger, bridge, _rtpRouter, wireCallMetadataProvider: _openScapeMetadata);
        userAgentServer.OnCallStarted += _callEventBridge.MonitorCall;
        userAgentServer.OnTransferDetected += _callEventBridge.HandleTransferDetected;
        userAgentServer.OnCallExpired += _callEventBridge.HandleCallExpired;

        if (resolver.ResolveBool("Sipy:I3:Enabled", false))
        {
            _i3Correlation = new I3CorrelationService(_logger, bridge, evt => OnI3LocationEvent?.Invoke(evt),
                resolver.ResolveInt("Sipy:I3:CorrelationTtlSeconds", 300));
            bridge.SetI3CorrelationService(_i3Correlation);
            _i3Listener = new I3EventListener(_logger, resolver.ResolveBool("Sipy:I3:LogEvents", false));
            _i3Listener.OnEventReceived += _i3Correlation.HandleI3Event;
            var i3ListenAddress = resolver.ResolveString("Sipy:I3:ListenAddress", null) ?? "0.0.0.0";
            var i3Port = resolver.ResolveInt("Sipy:I3:Port", DefaultI3Port);
            var i3UseTls = resolver.ResolveBool("Sipy:I3:UseTls", false);
            var i3Path = resolver.ResolveString("Sipy:I3:Path", null);
            if (string.IsNullOrWhiteSpace(i3Path))
                await _i3Listener.StartAsync(i3ListenAddress, i3Port, i3UseTls, token).ConfigureAwait(false);
            else
                await _i3Listener.StartAsync(i3ListenAddress, i3Port, i3UseTls, i3Path, token).ConfigureAwait(false);
        }

        // PRR records reach SIPY through the host's SIPREC ingress router, when the host has one.
        if (_scope.ServiceProvider.GetService<ISipRecIngressRouter>() is { } ingressRouter)
        {
            var xCallIdCorrelation = new XCallIdCorrelationService(_logger, bridge,
                (record, context) => OnPrrLocationEvent?.Invoke(record, context));
            bridge.SetXCallIdCorrelationService(xCallIdCorrelation);
            var cncIdMatcher = CncIdMatcherFactory.Create(resolver.ResolveString("Sipy:InProcess:MatchFilter", null), _logger);
            _prrDispatch = new PrrDispatchAdapter(_logger, ingressRouter, cncIdMatcher,
                xCallIdCorrelation, configuration.Name ?? "sipy");
            _prrDispatch.Start();
            // The in-process capture source takes its calls and media from the same router.
            if (useDirectSipRec)
            {
                _directSipRecDispatch = new DirectSipRecDispatchAdapter(_logger, ingressRouter, cncIdMatcher, bridge,
                    new DirectSipRecMediaRouter(_logger, bridge, _rtpRouter), configuration.Name ?? "sipy");
                _directSipRecDispatch.Start();
            }
        }

        if (!ConsoleFeedConfiguration.TryResolve(resolver, captureSource, out var consoleFeed, out var consoleFeedError))
            throw new InvalidOperationException($"Invalid console feed configuration: {consoleFeedError}");
        if (consoleFeed.Enabled)
        {
            _viperParkTracker = new ViperParkTracker(ViperParkTrackerOptions.For(TimeSpan.FromMinutes(30)), _logger,
                OpenScapeCstaMetricsContext.From(configuration, ConnectorVersion, _telemetryHelper));
            bridge.SetViperParkLookup(_viperParkTracker);
            StartConsoleFeed(packetBuffer, consoleFeed, _viperParkTracker, token);
        }

        if (cstaOptions != null)
        {
            _openScapeAdapter = new OpenScapeCstaAdapter(
                packetBuffer,
                cstaOptions,
                new SolleVia.OpenScape.Csta.OpenScapeCstaProcessor(cstaOptions.ToProcessorOptions()),
                _logger,
                OpenScapeCstaMetricsContext.From(configuration, ConnectorVersion, _telemetryHelper),
                onCallData: _openScapeMetadata!.ObserveCstaCall,
                onCleanup: _openScapeMetadata.SweepExpired);
            _openScapeAdapter.Start(token);
        }

        _pipeline = new SipyCapturePipeline(
            _logger,
            _serviceContext,
            bridge,
            _startupArgs,
            token,
            useDirectSipRec,
            // The pipeline asks from inside its own work (under its locks); each request runs apart.
            restartRequested: reason => _ = Task.Run(() => RestartAsync(reason, token)),
            captureRestartRequested: reason => _ = Task.Run(() => RestartCaptureAsync(reason, token)),
            captureDeviceHealthMonitor: new SipyCaptureDeviceHealthMonitor(_logger));
        await _pipeline.StartAsync(configuration).ConfigureAwait(false);
    }

    private async Task RestartAsync(string reason, CancellationToken token)
    {
        _logger.Warning("SIPY connector restart requested: {Reason}", reason);
        try
        {
            await Start(restartOf: token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SIPY connector restart failed");
        }
    }

    /// <summary>
    /// Restarts the live capture with the current configuration, under the lifecycle gate as start and stop.
    /// A pipeline whose capture could not start refuses a restart, so it is started again after the health
    /// monitor's poll interval (a start that fails asks again); a restart that did not succeed (deferred) is
    /// tried again after that interval. Either ends once the connector stops.
    /// </summary>
    private async Task RestartCaptureAsync(string reason, CancellationToken token)
    {
        _logger.Warning("SIPY capture restart requested: {Reason}", reason);
        try
        {
            for (var wait = _pipeline?.IsActive != true; ; wait = true)
            {
                if (wait)
                    await Task.Delay(SipyCaptureDeviceHealthMonitor.PollInterval, token).ConfigureAwait(false);
                await _lifecycleGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    if (token.IsCancellationRequested || _pipeline is not { } pipeline || Configuration is not { } configuration)
                        return;
                    if (!pipeline.IsActive)
                    {
                        await pipeline.StartAsync(configuration).ConfigureAwait(false);
                        return;
                    }
                    if (await pipeline.RestartLiveCaptureAsync(configuration).ConfigureAwait(false))
                        return;
                }
                finally
                {
                    _lifecycleGate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "SIPY capture restart failed");
        }
    }

    /// <summary>Sniffs the console feed's TCP streams from the capture and hands its park events to the tracker.</summary>
    private void StartConsoleFeed(PacketBuffer packetBuffer, ConsoleFeedOptions consoleFeed, IViperParkEventSink sink, CancellationToken token)
    {
        var processor = new ViperConsoleFeedProcessor(new ViperConsoleFeedOptions());
        foreach (var server in consoleFeed.ServerAddresses)
        {
            var subscription = packetBuffer.SubscribeToTcpApplicationStreams(new TcpApplicationStreamSubscriptionOptions(
                $"viper-console-feed-{server}",
                new TcpApplicationStreamFilter { SourceAddress = server, SourcePort = consoleFeed.Port, IncludeReverseDirection = true }));
            _consoleFeedSubscriptions.Add(subscription);
            _ = Task.Run(async () =>
            {
                await foreach (var message in subscription.ReadAllAsync(token).ConfigureAwait(false))
                    foreach (var parkEvent in processor.Process(message).Events)
                        sink.Observe(parkEvent);
            }, CancellationToken.None);
        }
    }

    private RecoveryAudioBuffer? CreateRecoveryAudioBuffer(ConnectorDto configuration, ConnectorVariableResolver resolver, ILoggerFactory loggerFactory)
    {
        var policy = SipyStoragePolicy.Resolve(key => resolver.ResolveString(key, null));
        if (!policy.CaptureEnabled) return null;

        var safeName = string.Join("_", (configuration.Name ?? "sipy")
            .Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");
        var directoryOverride = resolver.ResolveString("Telephony:Buffer:Directory", null);
        var directory = string.IsNullOrWhiteSpace(directoryOverride)
            ? Path.Combine(Environment.CurrentDirectory, safeName, "telephony-buffer")
            : directoryOverride;
        var bufferOpts = new AudioBufferOptions
        {
            Enabled = true,
            Directory = directory,
            RetentionHours = resolver.ResolveInt("Telephony:Buffer:RetentionHours", 24),
            CleanupIntervalMinutes = resolver.ResolveInt("Telephony:Buffer:CleanupIntervalMinutes", 60),
        };
        var store = new SipyAudioStore(directory, bufferOpts, policy, _logger);
        return new RecoveryAudioBuffer(
            _logger,
            store,
            store,
            historyCapacity: bufferOpts.MaxQueuedFramesPerCall + bufferOpts.FlushEveryNFrames + 100,
            tailCapacity: 50_000,
            bufferDirectory: directory);
    }

    private void ForwardBackendCallCreated(object? sender, SipyCallLifecycleEventArgs e) => BackendCallCreated?.Invoke(this, e);

    private void ForwardCallEnded(object? sender, SipyCallLifecycleEventArgs e) => CallEnded?.Invoke(this, e);

    /// <summary>Makes the capture pipeline fail as an unexpected crash would (agent diagnostics).</summary>
    public void ForceCrash(string reason)
    {
        if (_pipeline == null)
            throw new InvalidOperationException("SIPY capture pipeline is not running.");
        _pipeline.ForceCrash(reason);
    }

    public async Task Stop()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCore().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
        LocationCapabilityGenerationChanged?.Invoke();
    }

    private async Task StopCore()
    {
        var wasStarted = _started;
        _started = false;
        if (wasStarted)
            Interlocked.Increment(ref _locationCapabilityGeneration);
        _cancellationTokenSource.Cancel();

        if (_pipeline != null)
        {
            await _pipeline.StopAsync().ConfigureAwait(false);
            _pipeline.Dispose();
            _pipeline = null;
        }
        if (_openScapeAdapter != null)
        {
            await _openScapeAdapter.DisposeAsync().ConfigureAwait(false);
            _openScapeAdapter = null;
        }
        foreach (var subscription in _consoleFeedSubscriptions)
            await subscription.DisposeAsync().ConfigureAwait(false);
        _consoleFeedSubscriptions.Clear();
        _viperParkTracker?.Dispose();
        _viperParkTracker = null;
        _openScapeMetadata?.Dispose();
        _openScapeMetadata = null;
        if (_directSipRecDispatch != null)
        {
            await _directSipRecDispatch.DisposeAsync().ConfigureAwait(false);
            _directSipRecDispatch = null;
        }
        if (_prrDispatch != null)
        {
            await _prrDispatch.DisposeAsync().ConfigureAwait(false);
            _prrDispatch = null;
        }
        if (_i3Listener != null)
        {
            await _i3Listener.DisposeAsync().ConfigureAwait(false);
            _i3Listener = null;
        }
        _i3Correlation = null;
        _callEventBridge = null;
        _rtpRouter?.Dispose();
        _rtpRouter = null;
        if (SessionBridge != null)
        {
            SessionBridge.BackendCallCreated -= ForwardBackendCallCreated;
            SessionBridge.CallEnded -= ForwardCallEnded;
            SessionBridge.Dispose();
            SessionBridge = null;
        }
        _webSocketManager?.Dispose();
        _webSocketManager = null;
        if (_recoveryAudioBuffer != null)
        {
            await _recoveryAudioBuffer.DisposeAsync().ConfigureAwait(false);
            _recoveryAudioBuffer = null;
        }
        _serviceContext?.Dispose();
        _serviceContext = null;
        if (_sipyServices != null)
        {
            await _sipyServices.DisposeAsync().ConfigureAwait(false);
            _sipyServices = null;
        }
        Positions = null;
        _logger.Information("SIPY Service Connector stopped");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        await Stop().ConfigureAwait(false);
        _disposed = true;
        _scope.Dispose();
        _cancellationTokenSource.Dispose();
        GC.SuppressFinalize(this);
    }
}
