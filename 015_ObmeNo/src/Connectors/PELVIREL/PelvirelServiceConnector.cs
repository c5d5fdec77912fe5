/*
 * Captures SIP/RTP traffic, from a PCAP file named in the startup arguments or from live network
 * interfaces, and routes call events and RTP packets through a session manager and RTP router to
 * WebSocket channels. Each start builds a fresh DI scope, options copy and service chain. In SIP
 * mode the packet buffer's SIP and RTP streams feed the user agent service, whose call and RTP
 * events drive the session manager; in Static mode every UDP packet and each LRDI record goes to a
 * static input, whose events pass through a bounded StaticCaptureDelivery. Start, Stop and
 * DisposeAsync share one semaphore. StopCore runs every cleanup step even when some fail, records
 * the failures and throws, and a later start reruns it before building anything new.
 */
using System.Diagnostics;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Persist;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.UDP;
using SolleVia.Sipy.Core.Services;
using SolleVia.Sipy.Core.Options;
using SolleVia.Pelvirel.Events;
using SolleVia.Pelvirel.Models;
using SolleVia.Pelvirel.Options;
using SolleVia.Pelvirel.Parsing;
using SolleVia.Pelvirel.Services;
using ObmeNo.Connectors.TelephonyBuffer;
using ObmeNo.Connectors.PELVIREL.Models;
using ObmeNo.Connectors.PELVIREL.Services;
using ObmeNo.Models.AppConnect;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ObmeNo.Connectors.PELVIREL;

/// <summary>
/// Pelvirel audio connector that captures SIP/RTP traffic and routes by MaxCT-GUID
/// (or configured SIP-to-LRDI header) to position-based WebSocket channels.
/// </summary>
[Connector("1.2.1", "PELVIREL_AUDIO")]
[ConnectorVariable("Pelvirel:CaptureMode", false, typeof(string), "Capture Mode",
    DefaultValue = "Sip",
    Options = ["Sip|SIP discovery", "Static|Static console endpoints"],
    Scope = VariableScope.Both)]
[ConnectorVariable("Pelvirel:ConsoleMappings", false, typeof(string), "Console Mappings (JSON)",
    DefaultValue = "[]", Scope = VariableScope.Both)]
[VisibleIf("Pelvirel:ConsoleMappings", "Pelvirel:CaptureMode", "Static")]
[ConnectorVariable("Pelvirel:StaticOrderingWindowSeconds", false, typeof(string), "Static Input Ordering Window (seconds)",
    DefaultValue = "1", Scope = VariableScope.Both)]
[VisibleIf("Pelvirel:StaticOrderingWindowSeconds", "Pelvirel:CaptureMode", "Static")]
[ConnectorVariable("network_interface", false, typeof(NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
[ConnectorVariable("Pelvirel:LrdiListener:Mode", false, typeof(string), "LRDI Listener Mode (Active/Passive)",
    Scope = VariableScope.Both)]
[ConnectorVariable("Pelvirel:LrdiListener:Port", false, typeof(string), "LRDI Listener Port",
    Scope = VariableScope.Both)]
[ConnectorVariable("Telephony:Buffer:Enabled", false, typeof(bool), "Enable Telephony Disk Buffer",
    DefaultValue = "false", Scope = VariableScope.ServerOnly)]
[ConnectorVariable("Telephony:Buffer:RetentionHours", false, typeof(string),
    "Telephony Buffer Retention (hours)",
    DefaultValue = "24", Scope = VariableScope.ServerOnly)]
[VisibleIf("Telephony:Buffer:RetentionHours", "Telephony:Buffer:Enabled", "true")]
[ConnectorVariable("Telephony:Buffer:CleanupIntervalMinutes", false, typeof(string),
    "Telephony Buffer Cleanup Interval (minutes)", DefaultValue = "60", Scope = VariableScope.ServerOnly)]
[VisibleIf("Telephony:Buffer:CleanupIntervalMinutes", "Telephony:Buffer:Enabled", "true")]
[ConnectorVariable("Telephony:Buffer:Directory", false, typeof(string),
    "Telephony Buffer Directory (override)", Scope = VariableScope.Both)]
[VisibleIf("Telephony:Buffer:Directory", "Telephony:Buffer:Enabled", "true")]
public class PelvirelServiceConnector : IServiceConnector, ILiveMediaActivitySource
{
    // Observes the live capture task; it is created only when capture runs from network interfaces
    // rather than a PCAP file, and its HasFailed feeds HasCaptureFailure.
    private PelvirelLiveCaptureMonitor? _liveCaptureMonitor;
    // Observes the LRDI listener task; it is created only in Static mode with the LRDI listener in
    // Active mode.
    private PelvirelLiveCaptureMonitor? _lrdiListenerMonitor;
    // Volatile because HasCaptureFailure may be read from other threads; set when configuration is
    // missing or startup throws, and cleared only by a successful StartCore.
    private volatile bool _startupFailed;
    private readonly Serilog.ILogger _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    // Not readonly: ResetForRestart disposes this scope and creates a new one on each start, so
    // services resolved from it belong to a single run.
    private IServiceScope _scope;
    private readonly AppConnectService _appConnectService;
    private readonly StartupArgs _startupArgs;
    private readonly TelemetryHelper _telemetryHelper;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    // Used both by the SQLite session store and to resolve the SIP-to-LRDI header name in SIP
    // mode.
    private readonly Func<ObmeNo.Models.Data.AppDBContext> _dbContextFactory;

    private ConnectorMetricsContext? _metricsContext;
    // These four managers are built per start in InitializeConnectorServices and released in
    // DisposeConnectorServices.
    private PelvirelPositionMapper? _positionMapper;
    private PelvirelCallSessionManager? _sessionManager;
    private PelvirelWebSocketManager? _webSocketManager;
    private PelvirelRtpRouter? _rtpRouter;

    // Pelvirel services
    private SolleVia.Pelvirel.Services.PelvirelUserAgentService? _pelvirelUserAgentService;
    // Created in both capture modes; in Static mode its RecordReceived event feeds the static
    // input.
    private SolleVia.Pelvirel.Services.LrdiListenerService? _lrdiListenerService;
    // The per-run copy of PelvirelOptions after overrides and Static configuration; StartCore and
    // StartPacketCapture read it, and ResetForRestart clears it.
    private PelvirelOptions? _configuredOptions;
    // Set only in SIP mode with a Passive LRDI listener, and removed again in StopCore or when no
    // capture source starts.
    private Guid? _lrdiUdpSubscriptionId;
    private PacketCaptureService? _packetCaptureService;
    private SolleVia.Sipy.Core.Buffers.PacketBuffer? _packetBuffer;
    private StaticPelvirelCapture? _staticCapture;
    private StaticPelvirelInput? _staticInput;
    private StaticCaptureDelivery? _staticDelivery;
    // Computed from the number of console mappings in PrepareCoreServices and handed to
    // StaticCaptureDelivery in StartCore.
    private int _staticDeliveryIntervalCapacity;
    private Guid? _staticUdpSubscriptionId;
    // One-second timer that drives StaticPelvirelInput.CheckTimeouts; created only for live Static
    // capture, never for PCAP replay.
    private Timer? _staticTimeoutTimer;
    private RTPMediaBuffer? _rtpMediaBuffer;
    private Task? _packetCaptureTask;
    private Task? _packetBufferProcessTask;
    private Task? _rtpMediaBufferProcessTask;
    // Chooses between ObservePcapCompletion and a live capture monitor once capture has started.
    private bool _isPcapMode;
    private PeriodicTimer? _positionsRefreshTimer;
    private Task? _positionsRefreshTask;

    // Telephony buffer
    private RecoveryAudioBuffer? _recoveryAudioBuffer;
    // Only created when the telephony buffer is enabled and disposed during StopCore.
    private IAsyncDisposable? _bufferRetentionService;
    // Non-null exactly when the telephony buffer variable is enabled; StartCore uses it as the
    // signal to reconcile and start retention cleanup.
    private string? _telephonyBufferDir;

    // Replaced on each start by ResetForRestart and cancelled in StopCore; every background task
    // and capture of a run takes its token from this instance.
    private CancellationTokenSource _cancellationTokenSource = new();
    // Allows one lifecycle operation at a time; StartCore and StopCore assume the caller already
    // holds it.
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private bool _disposed;
    private bool _started;
    // Set at the top of StopCore and cleared only when every cleanup step succeeds, so while true
    // HasCaptureFailure reports a failure and the next StartCore reruns StopCore.
    private volatile bool _cleanupPending;

    // True when startup failed, cleanup is unfinished, the static input faulted, a capture monitor
    // failed or static delivery hit its capacity; a component that does not exist counts as
    // healthy, so in SIP mode only the first two flags and the live monitor can contribute.
    public bool HasCaptureFailure =>
        _startupFailed ||
        _cleanupPending ||
        (_staticInput?.IsFaulted ?? false) ||
        (_liveCaptureMonitor?.HasFailed ?? false) ||
        (_lrdiListenerMonitor?.HasFailed ?? false) ||
        (_staticDelivery?.HasCapacityFailure ?? false);

    // Fixed family name reported to the live media activity consumer.
    string ILiveMediaActivitySource.MediaFamily => "pelvirel";

    // Before the first start or after a stop the managers are null, so this reports zero active
    // calls and no last media time.
    LiveMediaActivity ILiveMediaActivitySource.GetLiveMediaActivity()
    {
        return new LiveMediaActivity(
            _sessionManager?.ActiveCallCount ?? 0,
            _rtpRouter?.LastMediaAt);
    }

    // Creates an initial scope so _scope is never null; the first StartCore disposes it and
    // creates the one the run actually uses.
    public PelvirelServiceConnector(
        IServiceScopeFactory scopeFactory,
        AppConnectService appConnectService,
        StartupArgs startupArgs,
        Serilog.ILogger logger,
        TelemetryHelper telemetryHelper,
        IHostApplicationLifetime hostApplicationLifetime,
        Func<ObmeNo.Models.Data.AppDBContext> dbContextFactory)
    {
        // Tags every log entry from this connector with its source type.
        _logger = logger.ForContext<PelvirelServiceConnector>();
        _scopeFactory = scopeFactory;
        _scope = _scopeFactory.CreateScope();
        _appConnectService = appConnectService;
        _startupArgs = startupArgs;
        _telemetryHelper = telemetryHelper;
        _hostApplicationLifetime = hostApplicationLifetime;
        _dbContextFactory = dbContextFactory;
    }

    public ConnectorDto? Configuration { get; private set; }

    // Only stores the DTO; a running connector keeps services built from the previous
    // configuration until it is stopped and started again.
    public void UpdateConfiguration(ConnectorDto configuration)
    {
        Configuration = configuration;
    }

    // Waits for the lifecycle gate, throws once disposed, and does nothing if already started;
    // exceptions from StartCore propagate after the gate is released.
    public async Task Start()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started)
            {
                return;
            }

            await StartCore().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    // Builds and starts one run: optional retry of an unfinished stop, reset, service creation,
    // manager creation, buffer retention, position load, mode-specific wiring, user agent start,
    // timers and packet capture.
    private async Task StartCore()
    {
        // A previous stop left work undone; if this retry throws again, the exception leaves
        // before ResetForRestart, so the old references stay in place for another attempt.
        if (_cleanupPending)
        {
            await StopCore().ConfigureAwait(false);
        }

        // Must precede PrepareCoreServices, which resolves services from the new scope and ties
        // tasks to the new token source.
        ResetForRestart();
        _logger.Information("Starting Pelvirel Service Connector");

        // Without configuration the connector is flagged as failed but not started, and Start
        // returns without throwing.
        if (Configuration == null)
        {
            _startupFailed = true;
            _logger.Warning("Configuration is not set");
            return;
        }

        try
        {
            // Throws if SIP or static services from an earlier run are still referenced, which
            // lands in the catch below and runs StopCore.
            PrepareCoreServices();

            // Must run before LoadPositions and the static delivery setup, because those use the
            // position mapper and session manager created here.
            InitializeConnectorServices(Configuration);

            if (_recoveryAudioBuffer != null && _telephonyBufferDir != null)
            {
                // Reconciliation runs before the retention service starts deleting files in the
                // same directory.
                _recoveryAudioBuffer.PerformStartupReconciliation();

                // Parse connector variables for retention/cleanup config
                var resolver = new ConnectorVariableResolver(Configuration, _scope.ServiceProvider, _logger);
                // Resolved again with the same defaults as in InitializeConnectorServices, so both
                // uses see the same retention and interval values.
                var retentionHours = resolver.ResolveInt("Telephony:Buffer:RetentionHours", 24);
                var cleanupIntervalMinutes = resolver.ResolveInt("Telephony:Buffer:CleanupIntervalMinutes", 60);
                var loggerFactory = _scope.ServiceProvider.GetRequiredService<ILoggerFactory>();
                var retentionService = new TelephonyBufferRetentionService(
                    loggerFactory.CreateLogger<TelephonyBufferRetentionService>(),
                    _telephonyBufferDir,
                    new AudioBufferOptions
                    {
                        Enabled = true,
                        Directory = _telephonyBufferDir,
                        RetentionHours = retentionHours,
                        CleanupIntervalMinutes = cleanupIntervalMinutes,
                    });
                _bufferRetentionService = retentionService;
                retentionService.Start(cleanupIntervalMinutes);
            }

            // Rethrows on API errors, which fails the start; a null response only logs a warning
            // and leaves the mapper without positions.
            await LoadPositions().ConfigureAwait(false);

            if (_staticCapture != null)
            {
                // Call start and stop go straight to the session manager, RTP goes through
                // HandleStaticRtpPacket; the final argument is the shared packet capacity reported
                // in the log below.
                _staticDelivery = new StaticCaptureDelivery(
                    e => _sessionManager!.OnCallStarted(e),
                    HandleStaticRtpPacket,
                    e => _sessionManager!.OnCallStopped(e),
                    _scope.ServiceProvider.GetRequiredService<ILoggerFactory>()
                        .CreateLogger<StaticCaptureDelivery>(),
                    4096,
                    _staticDeliveryIntervalCapacity,
                    262_144);
                _logger.Information(
                    "Static delivery allows {IntervalCapacity} initializing, active or draining intervals and {PacketCapacity} queued packets across all intervals",
                    _staticDeliveryIntervalCapacity, 262_144);
                // Delivery exists before these subscriptions so the forwarding handlers never see
                // a null _staticDelivery.
                _staticCapture.CallStarted += HandleStaticCallStarted;
                _staticCapture.CallStopped += HandleStaticCallStopped;
                _staticCapture.RtpPacketReceived += HandleStaticRtpAccepted;
                // Static mode consumes LRDI records directly; the logging subscription added in
                // PrepareCoreServices stays attached as well.
                _lrdiListenerService!.RecordReceived += HandleStaticLrdiRecord;
                // In Active mode the listener task is wrapped in a monitor; if the task has
                // already ended, startup fails immediately.
                if (_configuredOptions!.LrdiListener.Mode == LrdiListenerMode.Active)
                {
                    var listenerToken = _cancellationTokenSource.Token;
                    _lrdiListenerMonitor = new PelvirelLiveCaptureMonitor(
                        StartStaticLrdiListener(listenerToken),
                        listenerToken,
                        _staticInput!,
                        _logger,
                        "Active Pelvirel LRDI listener");
                    if (_lrdiListenerMonitor.HasFailed)
                    {
                        throw new InvalidOperationException("Active Pelvirel LRDI listener ended during startup.");
                    }
                }
            }
            else
            {
                // SIP mode subscribes to the user agent before it is started below, so no early
                // call or RTP events are missed.
                SubscribeToPelvirelEvents();
            }

            // Null in Static mode, which has no user agent.
            if (_pelvirelUserAgentService != null)
            {
                await _pelvirelUserAgentService.StartAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            }

            StartPositionRefreshTimer();
            // Rethrows errors in Static mode; in SIP mode errors are logged and the connector may
            // run without capture.
            StartPacketCapture();

            // PCAP replay ends through ObservePcapCompletion instead, so the timeout timer is only
            // needed for live static input. The local copy keeps the timer bound to this run's
            // input even after the field is cleared.
            if (_staticInput != null && !_isPcapMode)
            {
                var input = _staticInput;
                _staticTimeoutTimer = new Timer(_ =>
                    CheckStaticTimeouts(input, _logger), null,
                    TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }

            // Checked again because the Active listener can end while the later startup steps run.
            if (_lrdiListenerMonitor?.HasFailed == true)
            {
                throw new InvalidOperationException("Active Pelvirel LRDI listener ended during startup.");
            }

            _startupFailed = false;
            _started = true;
            _logger.Information("Pelvirel Service Connector started successfully");
        }
        catch
        {
            // Any failure marks startup as failed and runs StopCore to release what was built;
            // cleanup errors are only logged, the original exception is rethrown, and an
            // incomplete stop leaves _cleanupPending set for the next start.
            _startupFailed = true;
            try
            {
                await StopCore().ConfigureAwait(false);
            }
            catch (Exception cleanupError)
            {
                _logger.Warning(cleanupError, "Error cleaning up failed Pelvirel startup");
            }

            throw;
        }
    }

    // Builds the per-run options and the LRDI, buffer and capture services, then either the static
    // capture pair or the SIP chain of event queue, session tracker, correlation, call manager and
    // user agent.
    private void PrepareCoreServices()
    {
        if (Configuration is null)
        {
            throw new InvalidOperationException("Connector configuration has not been provided.");
        }

        // A failed prior cleanup must never discard its references; replacing them would
        // strand the old audio context behind a new one inside the freshly created scope.
        if (_pelvirelUserAgentService is not null || _staticCapture is not null || _lrdiListenerService is not null)
        {
            throw new InvalidOperationException(
                "Pelvirel services from a previous run have not been cleaned up; stop the connector before initializing services.");
        }

        // Every service below comes from the scope created by ResetForRestart for this run.
        var serviceProvider = _scope.ServiceProvider;
        // Returns a private copy of the root options with header name, LRDI mode and LRDI port
        // overridden.
        var appOptions = ApplyConfigurationOverrides(Configuration);
        // The capture mode and mappings are reset before PelvirelStaticConfiguration.Apply, so only
        // the connector variables can select Static mode and supply mappings. Root options never
        // do.
        appOptions.CaptureMode = PelvirelCaptureMode.Sip;
        appOptions.ConsoleMappings = [];
        // Unlike ApplyConfigurationOverrides, blank but non-null values are passed through here;
        // two variables whose keys differ only by case make ToDictionary throw, failing the start.
        PelvirelStaticConfiguration.Apply(
            appOptions,
            Configuration.Variables?
                .Where(v => v.Value != null)
                .ToDictionary(v => v.AttributeKey, v => v.Value!, StringComparer.OrdinalIgnoreCase) ?? new(),
            Configuration.Name,
            _startupArgs.Properties);
        // The header name only matters for SIP correlation, so Static mode skips the lookup.
        if (appOptions.CaptureMode == PelvirelCaptureMode.Sip)
        {
            appOptions.SipToLrdiHeaderName = PelvirelLegacyConfiguration.ResolveHeader(
                _dbContextFactory,
                Configuration,
                appOptions.SipToLrdiHeaderName);
        }
        _configuredOptions = appOptions;
        // Wraps the per-run copy, so services built here never see later changes to the monitored
        // root options.
        var options = Options.Create(appOptions);
        var rtpOptions = serviceProvider.GetRequiredService<IOptions<RTPOptions>>();

        // Create LrdiParser (requires LRDI-specific parser)
        var lrdiParserLogger = serviceProvider.GetRequiredService<ILogger<LrdiParser>>();
        var lrdiParser = new LrdiParser(lrdiParserLogger);
        _logger.Debug("Created LrdiParser");

        // LrdiListenerService is always created. In active mode it owns the UDP listener;
        // in passive mode records are supplied through PacketCaptureService passthrough.
        var lrdiListenerLogger = serviceProvider.GetRequiredService<ILogger<LrdiListenerService>>();
        var lrdiOptions = appOptions.LrdiListener;
        // One listener per run, configured from the overridden LRDI mode, port and address.
        _lrdiListenerService = new LrdiListenerService(lrdiListenerLogger, lrdiParser, lrdiOptions);
        _logger.Debug("Created LrdiListenerService - Mode: {Mode}, Port: {Port}, IP: {IpAddress}",
            lrdiOptions.Mode, lrdiOptions.Port, lrdiOptions.IpAddress);

        // Subscribe to LRDI records for logging
        _lrdiListenerService.RecordReceived += (_, e) =>
        {
            _logger.Information("LRDI {Command} - PositionId: {PositionId}, SipToLrdiId: {SipToLrdiId}", 
                e.Record.Command, e.Record.PositionId ?? "null", e.Record.SipToLrdiId ?? "null");
        };

        // Get PacketBuffer and RTP buffer from DI
        _packetBuffer = serviceProvider.GetRequiredService<SolleVia.Sipy.Core.Buffers.PacketBuffer>();
        _rtpMediaBuffer = serviceProvider.GetRequiredService<RTPMediaBuffer>();
        _packetCaptureService = serviceProvider.GetRequiredService<PacketCaptureService>();

        // Static mode returns before the event queue, SIP tracker and user agent are created.
        // _pelvirelUserAgentService stays null, and later code uses that as the "not SIP" signal.
        if (options.Value.CaptureMode == PelvirelCaptureMode.Static)
        {
            // Capacity depends on how many console mappings the Static configuration produced.
            _staticDeliveryIntervalCapacity = StaticCaptureDelivery.GetIntervalCapacity(
                options.Value.ConsoleMappings.Count);
            var staticLoggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            _staticCapture = new StaticPelvirelCapture(
                options.Value,
                staticLoggerFactory);
            _staticInput = new StaticPelvirelInput(
                _staticCapture,
                options.Value,
                staticLoggerFactory.CreateLogger<StaticPelvirelInput>(),
                dataCapacityBytes: 24L * 1024 * 1024);
            foreach (var mapping in options.Value.ConsoleMappings)
            {
                _logger.Information(
                    "Static RTP mapping active: LRDI position {PositionId}, console {ConsoleIp}:{ConsolePort}",
                    mapping.PositionId,
                    mapping.ConsoleIp,
                    mapping.ConsolePort);
            }
            return;
        }

        // Create IEventQueue
        var eventQueueLogger = serviceProvider.GetRequiredService<ILogger<InMemoryLrdiEventQueue>>();
        // Bounded queue of 1000 entries shared by the call manager and user agent.
        var eventQueue = new InMemoryLrdiEventQueue(eventQueueLogger, capacity: 1000);
        _logger.Debug("Created InMemoryLrdiEventQueue");

        // Create IPelvirelPositionMapper
        var positionMapperLogger = serviceProvider.GetRequiredService<ILogger<HardcodedPelvirelPositionMapper>>();
        var positionMapper = new HardcodedPelvirelPositionMapper(positionMapperLogger);

        // PelvirelSipSessionTracker
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
        var sessionStoreLog = _logger.ForContext<SqlitePelvirelSessionStore>();
        // Sessions are stored per connector by Configuration.Id.
        var sessionStore = new SqlitePelvirelSessionStore(_dbContextFactory, Configuration.Id, sessionStoreLog);
        var sipSessionTracker = new PelvirelSipSessionTracker(loggerFactory, options, positionMapper, sessionStore);
        _logger.Debug("Created PelvirelSipSessionTracker - MaxCtGuidHeader: {HeaderName}, RtpBufferSeconds: {BufferSeconds}",
            options.Value.SipToLrdiHeaderName, options.Value.RtpBufferSeconds);

        // Create PelvirelCorrelationService
        var correlationServiceLogger = serviceProvider.GetRequiredService<ILogger<PelvirelCorrelationService>>();
        var correlationService = new PelvirelCorrelationService(sipSessionTracker, correlationServiceLogger, options);
        _logger.Debug("Created PelvirelCorrelationService");

        // Create PelvirelCallManager
        var rtpMediaBuffer = serviceProvider.GetRequiredService<RTPMediaBuffer>();
        var captureService = serviceProvider.GetRequiredService<SolleVia.Sipy.Core.Services.ICaptureService>();
        var callManagerLogger = serviceProvider.GetRequiredService<ILogger<PelvirelCallManager>>();
        var callManager = new PelvirelCallManager(
            eventQueue,
            correlationService,
            sipSessionTracker,
            rtpMediaBuffer,
            captureService,
            callManagerLogger,
            options,
            rtpOptions);
        _logger.Debug("Created PelvirelCallManager - CallTimeoutMinutes: {TimeoutMinutes}",
            options.Value.CallTimeoutMinutes);

        // Create PelvirelUserAgentService
        var userAgentServiceLogger = serviceProvider.GetRequiredService<ILogger<PelvirelUserAgentService>>();
        // Non-null from here on marks SIP mode; SubscribeToPelvirelEvents and StartCore rely on
        // that.
        _pelvirelUserAgentService = new PelvirelUserAgentService(
            _lrdiListenerService,
            callManager,
            sipSessionTracker,
            eventQueue,
            userAgentServiceLogger,
            options);
        _logger.Debug("Created PelvirelUserAgentService");

        _logger.Information("Pelvirel core services initialized successfully");
    }

    /// <summary>
    /// Applies configuration overrides from the platform configuration.
    /// </summary>
    private PelvirelOptions ApplyConfigurationOverrides(ConnectorDto configuration)
    {
        // CurrentValue is read on every start, so changes to the root options take effect on the
        // next start.
        var rootOptions = _scope.ServiceProvider.GetRequiredService<IOptionsMonitor<PelvirelOptions>>().CurrentValue;
        var options = CopyPelvirelOptions(rootOptions);

        // Keys compare case-insensitively, so a variable stored in lower case still overrides the
        // setting.
        var dictionary = configuration.Variables?
            .Where(v => !string.IsNullOrWhiteSpace(v.Value))
            .ToDictionary(v => v.AttributeKey, v => v.Value!, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>();

        options.SipToLrdiHeaderName = ResolveString(dictionary, "Pelvirel:SipToLrdiHeaderName", options.SipToLrdiHeaderName);

        // Case-insensitive: "passive" selects Passive; any text Enum.TryParse rejects keeps the
        // root mode.
        options.LrdiListener.Mode = ResolveEnum(dictionary, "Pelvirel:LrdiListener:Mode", options.LrdiListener.Mode);
        // Example: " 6000 " is trimmed and parsed to 6000, while "abc" logs a warning and keeps
        // the root port.
        options.LrdiListener.Port = ResolvePort(dictionary, "Pelvirel:LrdiListener:Port", options.LrdiListener.Port);

        _logger.Information(
            "Configured Pelvirel options - MaxCtGuidHeader={Header}, LrdiMode={Mode}, LrdiPort={Port}",
            options.SipToLrdiHeaderName,
            options.LrdiListener.Mode,
            options.LrdiListener.Port);

        return options;
    }

    // This is a field-by-field copy, with fresh lists and a fresh LrdiListener object, so the
    // overrides below never change the shared IOptionsMonitor value used by later starts. A new
    // PelvirelOptions property must be added here, or it silently keeps its default.
    private static PelvirelOptions CopyPelvirelOptions(PelvirelOptions source)
        => new()
        {
            CaptureMode = source.CaptureMode,
            ConsoleMappings = [.. source.ConsoleMappings],
            StaticOrderingWindowSeconds = source.StaticOrderingWindowSeconds,
            Enabled = source.Enabled,
            SipToLrdiHeaderName = source.SipToLrdiHeaderName,
            RtpBufferSeconds = source.RtpBufferSeconds,
            CorrelationWindowSeconds = source.CorrelationWindowSeconds,
            SessionTimeoutMinutes = source.SessionTimeoutMinutes,
            CallTimeoutMinutes = source.CallTimeoutMinutes,
            EnableAudioFileOutput = source.EnableAudioFileOutput,
            EnableRtpEventEmission = source.EnableRtpEventEmission,
            EventQueueType = source.EventQueueType,
            TimeoutCheckIntervalSeconds = source.TimeoutCheckIntervalSeconds,
            LrdiListener = new LrdiListenerOptions
            {
                Mode = source.LrdiListener.Mode,
                IpAddress = source.LrdiListener.IpAddress,
                Port = source.LrdiListener.Port,
                MaxPacketSize = source.LrdiListener.MaxPacketSize
            }
        };

    // Runs as the timer callback on a thread-pool thread, so every exception is caught here. The
    // log records only the type, HResult and stack, not the message, and Abort is attempted with
    // its own failure logged separately.
    internal static void CheckStaticTimeouts(StaticPelvirelInput input, Serilog.ILogger logger)
    {
        try
        {
            input.CheckTimeouts();
        }
        catch (Exception ex)
        {
            logger.Error(
                "Static Pelvirel timeout processing failed ({FailureType}, code {FailureCode}); capture is unavailable and the connector must be restarted. Stack: {FailureStackTrace}",
                ex.GetType().FullName,
                ex.HResult,
                new StackTrace(ex, false).ToString());
            try
            {
                input.Abort();
            }
            catch (Exception cleanupEx)
            {
                logger.Warning(
                    "Error closing static capture after timeout failure ({FailureType}, code {FailureCode}). Stack: {FailureStackTrace}",
                    cleanupEx.GetType().FullName,
                    cleanupEx.HResult,
                    new StackTrace(cleanupEx, false).ToString());
            }
        }
    }

    // Trims before parsing; missing, blank or unparsable values return the fallback, the last case
    // with a warning.
    private int ResolvePort(IDictionary<string, string> source, string key, int fallback)
    {
        if (!source.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        var trimmed = raw.Trim();

        if (int.TryParse(trimmed, out var value))
        {
            return value;
        }

        _logger.Warning("Unable to parse integer for configuration key {Key} with value '{Value}'; using fallback {Fallback}", key, raw, fallback);
        return fallback;
    }

    // Missing or whitespace values return the fallback; otherwise the value is trimmed.
    private static string ResolveString(IDictionary<string, string> source, string key, string fallback)
    {
        if (!source.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        return raw.Trim();
    }

    // Missing keys or text Enum.TryParse cannot match, ignoring case, return the fallback.
    private static T ResolveEnum<T>(IDictionary<string, string> source, string key, T fallback)
        where T : struct, Enum
    {
        if (!source.TryGetValue(key, out var raw) || !Enum.TryParse<T>(raw, ignoreCase: true, out var value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Initializes connector-specific services (telephony buffer).
    /// </summary>
    private void InitializeConnectorServices(ConnectorDto configuration)
    {
        // Create metrics context for connector-specific metrics
        _metricsContext = ConnectorMetricsContext.From(configuration);

        // Initialize telephony audio buffer
        var resolver = new ConnectorVariableResolver(configuration, _scope.ServiceProvider, _logger);
        var bufferEnabled = resolver.ResolveBool("Telephony:Buffer:Enabled", false);

        // When disabled, _telephonyBufferDir and _recoveryAudioBuffer stay null and StartCore
        // skips reconciliation and retention.
        if (bufferEnabled)
        {
            // Characters that are invalid in file names, and spaces, become underscores, so the
            // connector name can be used as a directory name. A null name falls back to "pelvirel".
            var safeName = string.Join("_", (configuration.Name ?? "pelvirel")
                .Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");
            var directoryOverride = resolver.ResolveString("Telephony:Buffer:Directory", null);
            // An override is used verbatim; otherwise a name such as "Main Ops/1" becomes
            // "Main_Ops_1" and the directory is the current directory plus
            // Main_Ops_1/telephony-buffer.
            _telephonyBufferDir = string.IsNullOrWhiteSpace(directoryOverride)
                ? Path.Combine(Environment.CurrentDirectory, safeName, "telephony-buffer")
                : directoryOverride;

            var bufferOpts = new AudioBufferOptions
            {
                Enabled = true,
                Directory = _telephonyBufferDir,
                RetentionHours = resolver.ResolveInt("Telephony:Buffer:RetentionHours", 24),
                CleanupIntervalMinutes = resolver.ResolveInt("Telephony:Buffer:CleanupIntervalMinutes", 60),
            };

            var loggerFactory = _scope.ServiceProvider.GetRequiredService<ILoggerFactory>();
            // Sink and reader work on the same directory; the sink's reconciliation method is
            // passed as a delegate that StartCore triggers through PerformStartupReconciliation.
            var sink = new FileSystemAudioBufferSink(_telephonyBufferDir, bufferOpts, loggerFactory.CreateLogger<FileSystemAudioBufferSink>());
            var reader = new AudioBufferReader(_telephonyBufferDir, loggerFactory.CreateLogger<AudioBufferReader>());
            _recoveryAudioBuffer = new RecoveryAudioBuffer(
                _logger,
                sink,
                reader,
                sink.PerformStartupReconciliation,
                bufferOpts.MaxQueuedFramesPerCall + bufferOpts.FlushEveryNFrames + 100,
                50_000);
        }

        // Create and wire managers
        _positionMapper = new PelvirelPositionMapper(_logger);
        // _metricsContext was assigned just above, so Value is read from a set context; the
        // recovery buffer is passed even when null.
        _webSocketManager = new PelvirelWebSocketManager(_logger, _startupArgs, _telemetryHelper, _metricsContext.Value, _recoveryAudioBuffer);
        _rtpRouter = new PelvirelRtpRouter(_logger, _webSocketManager, _recoveryAudioBuffer);
        _sessionManager = new PelvirelCallSessionManager(
            _logger,
            _appConnectService,
            _positionMapper,
            _webSocketManager,
            _rtpRouter,
            _recoveryAudioBuffer);

        // Must run after all four managers are wired, since the session manager depends on each of
        // them.
        _sessionManager.Initialize(configuration);
    }

    /// <summary>
    /// Subscribes to Pelvirel events from PelvirelUserAgentService.
    /// </summary>
    private void SubscribeToPelvirelEvents()
    {
        if (_pelvirelUserAgentService == null)
        {
            throw new InvalidOperationException("PelvirelUserAgentService not initialized");
        }

        _pelvirelUserAgentService.CallStarted += HandleCallStarted;
        _pelvirelUserAgentService.CallStopped += HandleCallStopped;
        _pelvirelUserAgentService.RtpPacketReceived += HandleRtpPacketReceived;
        _pelvirelUserAgentService.CallError += HandleCallError;
    }

    // Wires capture into the packet buffer, then into the static input or the SIP and RTP
    // handlers, starts a PCAP or live source, and launches buffer processing and observation.
    private void StartPacketCapture()
    {
        // Silently leaves capture off when configuration or the DI-resolved capture pieces are
        // missing.
        if (Configuration == null || _packetCaptureService == null || _packetBuffer == null)
        {
            return;
        }

        try
        {
            var lrdiOptions = _configuredOptions!.LrdiListener;
            // Every captured packet enters the packet buffer, which then splits it into UDP, SIP
            // and RTP deliveries.
            _packetCaptureService.OnPacket += _packetBuffer.BufferPacket;

            // Static mode sends every UDP packet to the static input; SIP mode uses the buffer's
            // SIP and RTP streams instead.
            if (_staticCapture != null)
            {
                _staticUdpSubscriptionId = _packetBuffer.SubscribeToUdpPackets(
                    UdpSubscriptionFilter.All(),
                    _staticInput!.ProcessUdp);
            }
            else
            {
                _packetBuffer.OnSIPPacketReceived += HandleSipPacketReceived;
                _packetBuffer.OnRTPPacketReceived += _rtpMediaBuffer!.BufferRTPPacket;
            }

            // The passive LRDI subscription exists only in SIP mode and only matches the
            // configured destination port.
            if (_staticCapture == null && lrdiOptions.Mode == LrdiListenerMode.Passive)
            {
                // In passive mode (live), subscribe to UDP packets on the LRDI port
                _logger.Information("Pelvirel LRDI passive mode enabled, subscribing to LRDI UDP packets via packet capture on port {Port}", lrdiOptions.Port);

                _lrdiUdpSubscriptionId = _packetBuffer.SubscribeToUdpPackets(
                    UdpSubscriptionFilter.ForDestinationPort(lrdiOptions.Port),
                    packet => HandlePassiveLrdiPacket(packet));
            }

            var captureToken = _cancellationTokenSource.Token;
            // A PCAP file from the startup arguments takes precedence; live interfaces are tried
            // only when no usable file is found.
            if (!TryStartPcapFromStartupArgs(captureToken) && !TryStartLiveCapture(captureToken))
            {
                // No source started, so every subscription added above is undone before returning
                // or throwing.
                if (_staticUdpSubscriptionId.HasValue)
                {
                    _packetBuffer.UnsubscribeFromUdpPackets(_staticUdpSubscriptionId.Value);
                    _staticUdpSubscriptionId = null;
                }

                _packetCaptureService.OnPacket -= _packetBuffer.BufferPacket;
                _packetBuffer.OnSIPPacketReceived -= HandleSipPacketReceived;
                _packetBuffer.OnRTPPacketReceived -= _rtpMediaBuffer!.BufferRTPPacket;
                if (_lrdiUdpSubscriptionId.HasValue)
                {
                    _packetBuffer.UnsubscribeFromUdpPackets(_lrdiUdpSubscriptionId.Value);
                    _lrdiUdpSubscriptionId = null;
                }
                // Static mode cannot run without a source and fails startup; SIP mode continues
                // with capture disabled.
                if (_staticCapture != null)
                {
                    throw new InvalidOperationException(
                        "Static Pelvirel capture requires a usable PCAP file or network interface.");
                }
                _logger.Warning("No packet capture source configured - packet capture disabled");
                return;
            }

            // Start processing buffers
            _packetBufferProcessTask = _packetBuffer.ProcessBuffer(_cancellationTokenSource.Token);
            if (_staticCapture == null)
            {
                // The RTP media buffer is only fed in SIP mode, so Static mode does not process
                // it.
                _rtpMediaBufferProcessTask = _rtpMediaBuffer!.ProcessBuffer(_cancellationTokenSource.Token);
            }

            if (_isPcapMode)
                ObservePcapCompletion();
            else
            {
                // In SIP mode _staticInput is null at this point and is passed as such.
                _liveCaptureMonitor = new PelvirelLiveCaptureMonitor(
                    _packetCaptureTask, captureToken, _staticInput!, _logger, "Live Pelvirel packet capture");
                if (_liveCaptureMonitor.HasFailed)
                {
                    throw new InvalidOperationException("Live Pelvirel packet capture ended during startup.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start packet capture");
            if (_staticCapture != null)
            {
                throw;
            }
        }
    }

    // Looks up the key "<connector name>/pcapFile", e.g. "Dispatch/pcapFile"; a missing key
    // returns false quietly, while a blank path or missing file is logged before returning false.
    private bool TryStartPcapFromStartupArgs(CancellationToken token)
    {
        if (_startupArgs?.Properties == null || Configuration == null)
        {
            return false;
        }

        var key = Configuration.Name + "/pcapFile";
        if (!_startupArgs.Properties.TryGetValue(key, out var path))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            _logger.Warning("PCAP file path not provided for key {Key}", key);
            return false;
        }

        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                _logger.Error("PCAP file from startup args does not exist: {Path}", fileInfo.FullName);
                return false;
            }

            _logger.Information("Starting Pelvirel in PCAP replay mode from startup args: {Path}", fileInfo.FullName);

            // Set before StartCaptureFrom; if that call throws, the flag stays true until
            // TryStartLiveCapture resets it.
            _isPcapMode = true;
            _packetCaptureTask = _packetCaptureService!.StartCaptureFrom(fileInfo, token);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to configure PCAP replay from startup args: {Path}", path);
            return false;
        }
    }

    // Protected virtual, so a subclass can replace how live capture and the Active LRDI listener
    // are started.
    protected virtual Task StartLiveCapture(string[] interfaceNames, CancellationToken token) =>
        _packetCaptureService!.StartCaptureFromDevices(interfaceNames, token);

    protected virtual Task StartStaticLrdiListener(CancellationToken token) =>
        _lrdiListenerService!.StartAsync(token);

    // The variable is matched with an exact, case-sensitive key. "eth0, ,eth1" splits into
    // ["eth0", "eth1"], because empty entries are dropped after trimming.
    private bool TryStartLiveCapture(CancellationToken token)
    {
        var interfaceName = Configuration?.Variables.FirstOrDefault(v => v.AttributeKey == "network_interface")?.Value;
        if (string.IsNullOrWhiteSpace(interfaceName))
        {
            _logger.Warning("network_interface not configured - packet capture disabled");
            return false;
        }

        var interfaceNames = interfaceName.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (interfaceNames.Length == 0)
        {
            _logger.Warning("No valid network interfaces configured");
            return false;
        }

        try
        {
            _isPcapMode = false;
            // Only synchronous exceptions are caught here; a task that faults later is reported
            // through the live capture monitor.
            _packetCaptureTask = StartLiveCapture(interfaceNames, token);
            _logger.Information(
                "Packet capture successfully started on {Count} interface(s) [{Interfaces}]",
                interfaceNames.Length,
                interfaceName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start packet capture on {Interfaces}", interfaceName);
            return false;
        }
    }

    /// <summary>
    /// Observes PCAP replay completion from a synchronous caller without leaving the task unobserved.
    /// </summary>
    private void ObservePcapCompletion()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (_packetCaptureTask != null)
                {
                    await _packetCaptureTask.ConfigureAwait(false);
                }

                // A stop is already in progress, so replay completion must not stop the host.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // Completing the buffer lets ProcessBuffer drain and finish; awaiting it makes
                // sure every buffered packet has reached the static input before the input is
                // disposed.
                if (_staticInput != null)
                {
                    _packetBuffer!.Complete();
                    if (_packetBufferProcessTask != null)
                    {
                        await _packetBufferProcessTask.ConfigureAwait(false);
                    }
                    _staticInput.Dispose();
                }

                _logger.Information("PCAP file capture completed for Pelvirel connector");
                _logger.Information("Waiting for active sessions to complete...");

                // Wait for all active sessions to complete or timeout after 60 seconds
                var timeout = TimeSpan.FromSeconds(60);
                var startTime = DateTime.UtcNow;
                // Polled once per second; for example, three sessions ending over five seconds
                // produce progress logs at each change and then "All sessions completed".
                var activeSessions = _sessionManager?.GetActiveSessions().ToList() ?? new List<PelvirelLrdiSession>();
                var lastActiveCount = activeSessions.Count;

                while (activeSessions.Count > 0 && DateTime.UtcNow - startTime < timeout)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), _cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    activeSessions = _sessionManager?.GetActiveSessions().ToList() ?? new List<PelvirelLrdiSession>();

                    // Log progress when session count changes
                    if (activeSessions.Count != lastActiveCount)
                    {
                        _logger.Information("{Count} session(s) remaining...", activeSessions.Count);
                        lastActiveCount = activeSessions.Count;
                    }
                }

                var remainingCount = activeSessions.Count;
                if (remainingCount > 0)
                {
                    _logger.Warning("Timeout waiting for {Count} session(s) to complete", remainingCount);
                }
                else
                {
                    _logger.Information("All sessions completed");
                }

                // Replay runs end the application once sessions are done or the 60-second wait
                // runs out.
                _hostApplicationLifetime.StopApplication();
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("PCAP completion monitoring cancelled");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error monitoring PCAP completion");
            }
        });
    }

    /// <summary>
    /// Handles SIP packets from packet capture for Pelvirel protocol processing.
    /// </summary>
    private void HandleSipPacketReceived(SIPPacket sipPacket)
    {
        try
        {
            var method = sipPacket.Request?.Method.ToString() ?? "Response";
            var statusCode = sipPacket.Response?.StatusCode ?? 0;
            var fromUser = sipPacket.Request?.Header?.From?.FromURI?.User
                ?? sipPacket.Response?.Header?.From?.FromURI?.User;

            _logger.Debug("Received SIP packet - CallId: {CallId}, Method: {Method}, StatusCode: {StatusCode}, From: {FromUser}",
                sipPacket.CallId, method, statusCode, fromUser);

            // Process SIP packet through Pelvirel processor
            _pelvirelUserAgentService?.ProcessSipPacket(sipPacket);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing SIP packet - CallId: {CallId}", sipPacket.CallId);
        }
    }

    // Forwards LRDI records to the static input; after StopCore clears the input, records are
    // dropped.
    private void HandleStaticLrdiRecord(object? sender, LrdiRecordReceivedEventArgs e)
    {
        _staticInput?.ProcessRecord(e.Record);
    }

    // The delivery is created before these static handlers are subscribed, so it is set whenever
    // they run.
    private void HandleStaticCallStarted(object? sender, PelvirelCallStartedEventArgs e)
    {
        _staticDelivery!.Start(e);
    }

    private void HandleStaticCallStopped(object? sender, PelvirelCallStoppedEventArgs e)
    {
        _staticDelivery!.Stop(e);
    }

    private void HandleStaticRtpAccepted(object? sender, RtpPacketReceivedEventArgs e)
    {
        _staticDelivery!.Packet(e);
    }

    // Called by StaticCaptureDelivery; the session is looked up by capture id, and a missing
    // session throws instead of being skipped.
    private void HandleStaticRtpPacket(RtpPacketReceivedEventArgs e)
    {
        var session = _sessionManager!.GetSession(e.CaptureId)
            ?? throw new InvalidOperationException("Static delivery session was not initialized.");
        _rtpRouter!.RouteRtpPacket(session, e.CaptureId, e.Packet, e.Direction);
    }

    // Passes the UDP payload to the listener's parser; any exception is logged so one bad datagram
    // cannot escape to the packet buffer.
    private void HandlePassiveLrdiPacket(UdpSubscriptionPacket subPacket)
    {
        try
        {
            if (_lrdiListenerService == null)
            {
                return;
            }

            _lrdiListenerService.ProcessLrdiData(subPacket.Payload);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing passive LRDI packet");
        }
    }

    // Initial load at startup; API exceptions are rethrown to fail the start, while a null
    // response or missing mapper only logs a warning.
    private async Task LoadPositions()
    {
        if (Configuration == null)
        {
            _logger.Warning("Cannot load positions - Configuration is null");
            return;
        }

        try
        {
            _logger.Debug("Loading positions from platform API");
            var positionsBase = await _appConnectService.ListPositions(Configuration.Token, _cancellationTokenSource.Token);

            if (positionsBase == null)
            {
                _logger.Warning("Failed to load positions - null response from API");
                return;
            }

            if (_positionMapper == null)
            {
                _logger.Warning("Cannot update positions - PositionMapper is null");
                return;
            }

            _positionMapper.UpdatePositions(positionsBase);
            _logger.Information("Loaded {Count} positions for Pelvirel connector", positionsBase.Count);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load positions from platform API");
            throw;
        }
    }

    /// <summary>
    /// Starts the timer for refreshing positions every 3 minutes.
    /// </summary>
    private void StartPositionRefreshTimer()
    {
        // The first tick comes three minutes after start, since LoadPositions already did the
        // initial load.
        var timer = new PeriodicTimer(TimeSpan.FromMinutes(3));
        _positionsRefreshTimer = timer;
        _positionsRefreshTask = RunPositionRefresh(timer, _cancellationTokenSource.Token);
        _logger.Debug("Position refresh timer started (3 minute interval)");
    }

    // The loop ends when the timer is disposed, because WaitForNextTickAsync then returns false,
    // or when the run's token is cancelled.
    private async Task RunPositionRefresh(PeriodicTimer timer, CancellationToken token)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                await RefreshPositions().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Refreshes the positions by calling ListPositions and updating implementation state when the platform list changes.
    /// </summary>
    private async Task RefreshPositions()
    {
        if (_disposed)
        {
            _logger.Debug("Skipping position refresh - connector is disposed");
            return;
        }

        if (Configuration == null)
        {
            _logger.Debug("Skipping position refresh - Configuration is null");
            return;
        }

        try
        {
            _logger.Debug("Refreshing positions from platform API");
            var positions = await _appConnectService.ListPositions(Configuration.Token, _cancellationTokenSource.Token);
            if (positions == null)
            {
                _logger.Warning("Failed to refresh positions - null response from API");
                return;
            }

            var oldPositions = _positionMapper?.GetPositions() ?? new List<Position>();
            var oldPositionIds = oldPositions.Select(p => p.Id).ToHashSet();
            var newPositionIds = positions.Select(p => p.Id).ToHashSet();
            
            var addedIds = newPositionIds.Except(oldPositionIds).ToList();
            var removedIds = oldPositionIds.Except(newPositionIds).ToList();
            
            if (addedIds.Count > 0 || removedIds.Count > 0)
            {
                _logger.Information(
                    "Positions changed - Old: {OldCount}, New: {NewCount}, Added: {AddedCount}, Removed: {RemovedCount}",
                    oldPositions.Count,
                    positions.Count,
                    addedIds.Count,
                    removedIds.Count);
                    
                if (addedIds.Count > 0)
                {
                    _logger.Debug("Positions added: {AddedIds}", string.Join(", ", addedIds));
                }
                
                if (removedIds.Count > 0)
                {
                    _logger.Debug("Positions removed: {RemovedIds}", string.Join(", ", removedIds));
                }
            }
            else
            {
                _logger.Debug("Position refresh complete - no changes ({Count} positions)", positions.Count);
            }

            // The mapper is updated even when no ids changed, so other changes to existing
            // positions are also applied.
            _positionMapper?.UpdatePositions(positions);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to refresh positions from platform API");
            // Don't throw - periodic refresh failures are non-critical
        }
    }

    // Runs from the user agent in SIP mode; exceptions from the session manager are logged, not
    // propagated.
    private void HandleCallStarted(object? sender, PelvirelCallStartedEventArgs e)
    {
        _logger.Information("Pelvirel call started - MaxCT-GUID: {SipToLrdiId}, User: {UserName} (Position: {PositionId}), ANI: {Ani}",
            e.SipToLrdiId, 
            e.LrdiStartRecord.UserName,
            e.PositionId,
            e.LrdiStartRecord.Ani);

        if (_sessionManager == null)
        {
            _logger.Error("SessionManager is null! Cannot manage call {SipToLrdiId}", e.SipToLrdiId);
            return;
        }

        try
        {
            _sessionManager.OnCallStarted(e);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error handling call started for {SipToLrdiId}", e.SipToLrdiId);
        }
    }

    private void HandleCallStopped(object? sender, PelvirelCallStoppedEventArgs e)
    {
        // Stop records may be missing, so the user name falls back to "unknown".
        _logger.Information("Pelvirel call stopped - MaxCT-GUID: {SipToLrdiId}, User: {UserName} (Position: {PositionId}), Duration: {Duration:hh\\:mm\\:ss}",
            e.SipToLrdiId, 
            e.LrdiStopRecord?.UserName ?? "unknown", 
            e.PositionId, 
            e.Duration);

        if (_sessionManager == null)
        {
            _logger.Error("SessionManager is null! Cannot manage call {SipToLrdiId}", e.SipToLrdiId);
            return;
        }

        try
        {
            _sessionManager.OnCallStopped(e);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error handling call stopped for {SipToLrdiId}", e.SipToLrdiId);
        }
    }

    // RTP packets arriving without a session are dropped with a verbose log; routing errors are
    // logged per packet.
    private void HandleRtpPacketReceived(object? sender, RtpPacketReceivedEventArgs e)
    {
        if (_sessionManager == null || _rtpRouter == null)
        {
            return; // Not initialized
        }

        try
        {
            var session = _sessionManager.GetSession(e.SipToLrdiId);

            if (session == null)
            {
                _logger.Verbose($"Not processing RTP packet for {e.SipToLrdiId} - Session not found (SEQ: {e.Packet.Packet.Header.SequenceNumber})");
                return;
            }

            _rtpRouter.RouteRtpPacket(session, e.SipToLrdiId, e.Packet, e.Direction);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error handling RTP packet for {SipToLrdiId}", e.SipToLrdiId);
        }
    }

    // Only logs; the session is closed by the CallStopped event.
    private void HandleCallError(object? sender, PelvirelCallErrorEventArgs e)
    {
        _logger.Error(e.Exception, "Pelvirel call error - MaxCT-GUID: {SipToLrdiId}, Position: {PositionId}, Context: {Context}",
            e.SipToLrdiId, e.PositionId, e.Context);

        // Error is logged. Session management happens in CallStopped event.
    }

    // Does nothing after dispose; an incomplete cleanup throws from StopCore after the gate is
    // released.
    public async Task Stop()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            await StopCore().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    // Unhooks events, stops timers and capture, cancels the run, stops SIP and LRDI services,
    // completes buffers, awaits background tasks, then closes static input, delivery, buffer
    // retention, audio buffer and managers. Failures are collected and thrown at three
    // checkpoints, so later steps wait until earlier ones have succeeded.
    private async Task StopCore()
    {
        // Marked pending first, so a throw anywhere below leaves the connector reporting failure
        // and retrying the stop on the next start.
        _started = false;
        _cleanupPending = true;
        _liveCaptureMonitor?.StopObserving();
        _lrdiListenerMonitor?.StopObserving();
        _logger.Information("Stopping Pelvirel Service Connector");
        var failures = new List<string>();

        // Handlers come off first, so packets still in flight during shutdown no longer reach the
        // SIP, RTP, static or passive LRDI handlers.
        Cleanup("unsubscribe events", () =>
        {
            if (_pelvirelUserAgentService != null)
            {
                _pelvirelUserAgentService.CallStarted -= HandleCallStarted;
                _pelvirelUserAgentService.CallStopped -= HandleCallStopped;
                _pelvirelUserAgentService.RtpPacketReceived -= HandleRtpPacketReceived;
                _pelvirelUserAgentService.CallError -= HandleCallError;
            }

            if (_lrdiListenerService != null)
            {
                _lrdiListenerService.RecordReceived -= HandleStaticLrdiRecord;
            }

            if (_packetBuffer != null)
            {
                if (_packetCaptureService != null)
                {
                    _packetCaptureService.OnPacket -= _packetBuffer.BufferPacket;
                }
                _packetBuffer.OnSIPPacketReceived -= HandleSipPacketReceived;
                if (_rtpMediaBuffer != null)
                {
                    _packetBuffer.OnRTPPacketReceived -= _rtpMediaBuffer.BufferRTPPacket;
                }
                if (_staticUdpSubscriptionId.HasValue)
                {
                    _packetBuffer.UnsubscribeFromUdpPackets(_staticUdpSubscriptionId.Value);
                    _staticUdpSubscriptionId = null;
                }
                if (_lrdiUdpSubscriptionId.HasValue)
                {
                    _packetBuffer.UnsubscribeFromUdpPackets(_lrdiUdpSubscriptionId.Value);
                    _lrdiUdpSubscriptionId = null;
                }
            }
        }, failures);

        Cleanup("stop position timer", () =>
        {
            _positionsRefreshTimer?.Dispose();
            _positionsRefreshTimer = null;
        }, failures);

        await CleanupAsync("stop static timeout timer", async () =>
        {
            if (_staticTimeoutTimer != null)
            {
                await _staticTimeoutTimer.DisposeAsync();
            }
            _staticTimeoutTimer = null;
        }, failures);

        // Capture stops before cancellation, so no new packets enter the buffer while it is
        // shutting down.
        Cleanup("stop packet capture", () => _packetCaptureService?.StopCapture(), failures);
        // Cancelling ends the buffer processing loops, the position refresh loop and anything else
        // started with this run's token.
        await CleanupAsync("cancel run", async () =>
        {
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                await _cancellationTokenSource.CancelAsync();
            }
        }, failures);
        await CleanupAsync("stop SIP services", async () =>
        {
            if (_pelvirelUserAgentService != null)
            {
                await _pelvirelUserAgentService.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }, failures);
        await CleanupAsync("stop LRDI listener", async () =>
        {
            if (_lrdiListenerService != null)
            {
                await _lrdiListenerService.StopAsync().ConfigureAwait(false);
            }
        }, failures);
        // Completing both buffers lets their process tasks finish after draining, so the awaits
        // below can return.
        Cleanup("complete packet buffer", () => _packetBuffer?.Complete(), failures);
        Cleanup("complete RTP buffer", () => _rtpMediaBuffer?.Complete(), failures);

        // Task failures here are only logged and never added to the failure list.
        await AwaitShutdownTask(_packetCaptureTask, "packet capture");
        await AwaitShutdownTask(_packetBufferProcessTask, "packet processing");
        await AwaitShutdownTask(_rtpMediaBufferProcessTask, "RTP processing");
        await AwaitShutdownTask(_positionsRefreshTask, "position refresh");
        await AwaitShutdownTask(_lrdiListenerMonitor?.Completion, "LRDI observation");
        await AwaitShutdownTask(_liveCaptureMonitor?.Completion, "capture observation");
        // If any earlier step failed, stop here and keep the static input, delivery and buffers
        // for the retry.
        ThrowIfCleanupFailed(failures);
        await CleanupAsync("close static input", () =>
        {
            _staticInput?.Dispose();
            _staticInput = null;
            _staticCapture?.Dispose();
            _staticCapture = null;
            return Task.CompletedTask;
        }, failures);
        // If disposing the input or capture threw, its field is still set and draining the
        // delivery waits for a later retry.
        if (_staticInput == null && _staticCapture == null)
        {
            await CleanupAsync("drain static delivery", async () =>
            {
                if (_staticDelivery != null)
                {
                    await _staticDelivery.DisposeAsync();
                }
                _staticDelivery = null;
            }, failures);
        }
        // Delivery must be fully drained before the audio buffer it writes through is disposed.
        ThrowIfCleanupFailed(failures);
        await CleanupAsync("stop buffer retention", async () =>
        {
            if (_bufferRetentionService != null)
            {
                await _bufferRetentionService.DisposeAsync();
            }
            _bufferRetentionService = null;
        }, failures);
        await CleanupAsync("dispose audio buffer", async () =>
        {
            if (_recoveryAudioBuffer != null)
            {
                await _recoveryAudioBuffer.DisposeAsync();
            }
            _recoveryAudioBuffer = null;
        }, failures);
        // Releases the managers and SIP and LRDI services; each is nulled only when its dispose
        // succeeds.
        DisposeConnectorServices(failures);
        ThrowIfCleanupFailed(failures);
        // Reached only when every step succeeded, which clears the retry flag.
        _cleanupPending = false;
    }

    // Runs one cleanup step, logging and recording a failure instead of throwing, so later steps
    // still run.
    private void Cleanup(string operation, Action cleanup, List<string> failures)
    {
        try
        {
            cleanup();
        }
        catch (Exception ex)
        {
            RecordCleanupFailure(operation, ex, failures);
        }
    }

    private async Task CleanupAsync(string operation, Func<Task> cleanup, List<string> failures)
    {
        try
        {
            await cleanup().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RecordCleanupFailure(operation, ex, failures);
        }
    }

    // The operation name is added to the list that ThrowIfCleanupFailed reports; only the
    // exception type and stack are logged.
    private void RecordCleanupFailure(string operation, Exception error, List<string> failures)
    {
        failures.Add(operation);
        _logger.Warning(
            "Pelvirel cleanup failed during {Operation} ({FailureType}); cleanup will be retried before restart. Stack: {FailureStackTrace}",
            operation,
            error.GetType().FullName,
            new StackTrace(error, false).ToString());
    }

    // A null task means that part never started; cancellation is expected, and any other failure
    // is logged without failing the stop.
    private async Task AwaitShutdownTask(Task? task, string operation)
    {
        if (task == null)
        {
            return;
        }

        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the expected type of shutdown.
        }
        catch (Exception ex)
        {
            _logger.Warning("Pelvirel {Operation} terminated with {FailureType} during shutdown", operation, ex.GetType().FullName);
        }
    }

    // Example: failures ["stop LRDI listener"] produce "Pelvirel shutdown is incomplete: stop LRDI
    // listener. Cleanup must finish before restart."
    private static void ThrowIfCleanupFailed(List<string> failures)
    {
        if (failures.Count != 0)
        {
            throw new InvalidOperationException(
                "Pelvirel shutdown is incomplete: " + string.Join(", ", failures) + ". Cleanup must finish before restart.");
        }
    }

    // Runs at the start of every StartCore: disposes the previous token source and scope and
    // clears the per-run references. Services such as the user agent and static capture are not
    // cleared here; PrepareCoreServices refuses to run while they remain.
    private void ResetForRestart()
    {
        _liveCaptureMonitor?.StopObserving();
        _lrdiListenerMonitor?.StopObserving();
        _logger.Debug("Resetting Pelvirel connector for restart");

        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();

        // Disposing the scope also disposes the disposable services it created, such as the
        // capture and buffer services resolved during the previous run.
        _scope.Dispose();
        _scope = _scopeFactory.CreateScope();

        _positionsRefreshTask = null;
        _configuredOptions = null;
        _packetBuffer = null;
        _rtpMediaBuffer = null;
        _packetCaptureService = null;
        _liveCaptureMonitor = null;
        _lrdiListenerMonitor = null;
        _packetCaptureTask = null;
        _packetBufferProcessTask = null;
        _rtpMediaBufferProcessTask = null;
        _isPcapMode = false;
    }

    // Each manager and service is disposed in its own step, so one failure does not stop the rest;
    // a failed one keeps its reference for a retry.
    private void DisposeConnectorServices(List<string> failures)
    {
        Cleanup("dispose session manager", () =>
        {
            _sessionManager?.Dispose();
            _sessionManager = null;
        }, failures);

        Cleanup("dispose RTP router", () =>
        {
            _rtpRouter?.Dispose();
            _rtpRouter = null;
        }, failures);

        Cleanup("dispose position mapper", () =>
        {
            _positionMapper?.Dispose();
            _positionMapper = null;
        }, failures);

        Cleanup("dispose WebSockets", () =>
        {
            _webSocketManager?.Dispose();
            _webSocketManager = null;
        }, failures);

        Cleanup("dispose SIP services", () =>
        {
            _pelvirelUserAgentService?.Dispose();
            _pelvirelUserAgentService = null;
        }, failures);

        Cleanup("dispose LRDI listener", () =>
        {
            _lrdiListenerService?.Dispose();
            _lrdiListenerService = null;
        }, failures);
    }

    // If StopCore throws, the connector is not marked disposed and its scope stays alive, so a
    // later call can retry; the exception propagates after the gate is released.
    public async ValueTask DisposeAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            _logger.Information("Disposing Pelvirel Service Connector");

            await StopCore().ConfigureAwait(false);

            _cancellationTokenSource.Dispose();
            _scope.Dispose();
            _disposed = true;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }
}
