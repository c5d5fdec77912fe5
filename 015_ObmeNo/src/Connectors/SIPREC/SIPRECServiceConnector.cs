/*
 * Runs a SIPREC recording server as a connector: settings come either from prefixed startup
 * properties (standalone) or from connector variables, and BuildConfig validates them into a
 * ConnectorConfig. Start loads the optional SIP-TLS certificate once, then runs StartInternal
 * inside a Polly retry pipeline; each attempt builds a SipRecServer over a
 * SipRecCoreBridgeObserver and, if enabled, an AxonPrrWebSocketClient whose records
 * HandleAxonRecordReceived publishes to the same ingress router. Running parts live in shared
 * fields that Stop, failed attempts and restarts take with Interlocked operations, so each
 * instance is released by exactly one path. UpdateConfiguration must run before Start, and failed
 * starts schedule delayed restarts up to a limit.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts.SipRec;
using SolleVia.SipRec.Core.Server;
using SolleVia.SipRec.Core.SessionFlavors;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using ServerContracts = SolleVia.SipRec.Core.Server;

namespace ObmeNo.Connectors.SIPREC;

/// <summary>
/// ServiceConnector for SIPREC server.
/// </summary>
[Connector("3.0.5", "SIPREC")]
[ConnectorVariable(
    "sip_listen_port",
    false,
    typeof(string),
    "SIP Listen Port",
    DefaultValue = "5060",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "sip_external_ip",
    false,
    typeof(string),
    "SIP External IP (optional; blank uses the server's IP)",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "rtp_listen_portrange_start",
    false,
    typeof(string),
    "RTP Listen Portrange Start",
    DefaultValue = "10000",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "rtp_listen_portrange_end",
    false,
    typeof(string),
    "RTP Listen Portrange End",
    DefaultValue = "32767",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "src_type",
    false,
    typeof(string),
    "Type of SIPREC SRC",
    Options = new[] { "detect|Detect (default)", "generic|Generic", "twilio|Twilio", "nga|NGA" },
    DefaultValue = "detect",
    Scope = VariableScope.ServerOnly
)]
[ConnectorVariable(
    "log_full_sip_messages",
    false,
    typeof(bool),
    "Log Full SIP Messages",
    DefaultValue = "false",
    Scope = VariableScope.ServerOnly
)]
[ConnectorVariable(
    "enable_tls",
    false,
    typeof(bool),
    "Enable SIP over TLS",
    DefaultValue = "false",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "sip_tls_listen_port",
    false,
    typeof(string),
    "SIP TLS Listen Port",
    DefaultValue = "5061",
    Scope = VariableScope.Both
)]
[VisibleIf("sip_tls_listen_port", "enable_tls", "true")]
[ConnectorVariable(
    "sip_tls_cert_source",
    false,
    typeof(string),
    "TLS Certificate Source",
    Options = new[] { "store|Windows Certificate Store", "file|PFX File" },
    DefaultValue = "store",
    Scope = VariableScope.Both
)]
[VisibleIf("sip_tls_cert_source", "enable_tls", "true")]
[ConnectorVariable(
    "sip_tls_cert_thumbprint",
    false,
    typeof(string),
    "TLS Certificate Thumbprint (LocalMachine\\My; required when source is store)",
    Scope = VariableScope.Both
)]
[VisibleIf("sip_tls_cert_thumbprint", "enable_tls", "true")]
[ConnectorVariable(
    "sip_tls_cert_path",
    false,
    typeof(string),
    "TLS Certificate PFX Path (required when source is file)",
    Scope = VariableScope.Both
)]
[VisibleIf("sip_tls_cert_path", "enable_tls", "true")]
[ConnectorVariable(
    "sip_tls_cert_password",
    true,
    typeof(string),
    "TLS Certificate Password (used when source is file)",
    Scope = VariableScope.Both
)]
[VisibleIf("sip_tls_cert_password", "enable_tls", "true")]
[ConnectorVariable(
    "srtp_mode",
    false,
    typeof(string),
    "Secure Media (SRTP) Mode",
    Options = new[]
    {
        "auto|Auto - accept SRTP when offered and supported (default)",
        "required|Required - reject calls without SRTP",
        "disabled|Disabled - never negotiate SRTP; secure-only streams are declined"
    },
    DefaultValue = "auto",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "axon_websocket_enabled",
    false,
    typeof(bool),
    "Enable Axon PRR WebSocket",
    DefaultValue = "false",
    Scope = VariableScope.ServerOnly
)]
[ConnectorVariable(
    "axon_websocket_stream_url",
    false,
    typeof(string),
    "Axon PRR Stream URL",
    Scope = VariableScope.ServerOnly
)]
[VisibleIf("axon_websocket_stream_url", "axon_websocket_enabled", "true")]
[ConnectorVariable(
    "axon_websocket_token",
    true,
    typeof(string),
    "Axon PRR WebSocket Shared Secret (must match gw-connections' agent_stream_token)",
    Scope = VariableScope.ServerOnly
)]
[VisibleIf("axon_websocket_token", "axon_websocket_enabled", "true")]
[ConnectorVariable(
    "axon_websocket_log_full_prr",
    false,
    typeof(bool),
    "Log Full Axon PRR Payloads",
    DefaultValue = "false",
    Scope = VariableScope.ServerOnly
)]
[VisibleIf("axon_websocket_log_full_prr", "axon_websocket_enabled", "true")]
public class SIPRECServiceConnector : IServiceConnector, ILiveMediaActivitySource, IReportsStartOutcome
{
    // Read once, through reflection, from the Connector attribute on this class; it would read
    // "Unknown" if the attribute were absent. GetVersion returns it and StartInternal passes it
    // into the metrics context.
    private static readonly string _version =
        typeof(SIPRECServiceConnector).GetCustomAttribute<ConnectorAttribute>()?.Version
        ?? "Unknown";

    // Non-null only when the host passes startup properties. BuildConfig and
    // ResolveAxonWebSocketToken treat the presence of the "<connector name>/sip_listen_port" key
    // as standalone mode and then read every setting from these properties instead of the
    // connector variables.
    private readonly StartupArgs? _startupArgs;
    // Shared target of both ingress paths: the bridge observer made in StartInternal is built over
    // it, and HandleAxonRecordReceived publishes PRR records to it.
    private readonly ISipRecIngressRouter _sipRecIngressRouter;
    private readonly TelemetryHelper _telemetryHelper;
    private readonly ILogger _logger;
    // Replaced at each Start and canceled by StopCoreAsync. Its token cancels the running retry
    // pipeline and also the one-minute delay that precedes a scheduled restart.
    private CancellationTokenSource _cancellationTokenSource;
    // Set only after an attempt has a running server and has not been canceled. StopCoreAsync and
    // ReleasePublishedServerAsync take it with Interlocked operations, so only one of them stops
    // and disposes a given server.
    private SipRecServer? _sipRecServer;
    // Published together with _sipRecServer. GetLiveMediaActivity reads its call count and last
    // media time, and a null value reads as zero calls.
    private SipRecCoreBridgeObserver? _bridgeObserver;
    // Count of Stop calls in flight, changed only through Interlocked so overlapping stops, such
    // as a restart's Stop and DisposeAsync, each add and remove one. Any non-zero value makes the
    // live media activity unknown.
    private int _stopsInProgress;
    // Set when StopCoreAsync threw and cleared by the next successful stop or start. It is
    // volatile because GetLiveMediaActivity can read it from another thread.
    private volatile bool _lastStopFailed;
    // Holds the outcome exposed through IReportsStartOutcome: Starting at the top of Start, then
    // Started, or Failed with a reason code such as "invalid_configuration".
    private readonly StartOutcomeTracker _startOutcome;
    // Owned by the running server once published, and disposed by StopCoreAsync. A failed attempt
    // only clears the field, because Start still holds the certificate for its next attempt.
    private X509Certificate2? _tlsCertificate;
    // Non-null only while the PRR stream client is attached. Every path that clears it also
    // detaches HandleAxonRecordReceived before disposing the client.
    private AxonPrrWebSocketClient? _axonWebSocketClient;
    // Set at the end of a DisposeAsync whose Stop succeeded. After that, Start throws
    // ObjectDisposedException and a pending restart gives up.
    private bool _disposed;
    // Counts Start calls whose whole retry pipeline failed, plus errors inside a scheduled
    // restart; a successful start resets it. With MaxConsecutiveFailures at 3, the first and
    // second failures each schedule a restart, and the third only logs a fatal message.
    private int _consecutiveFailures;
    // Single-permit semaphore, so only one RestartConnectorSafely body runs at a time. A second
    // caller waits at most one second and then skips.
    private readonly SemaphoreSlim _restartLock;
    private const int MaxConsecutiveFailures = 3;

    /// <summary>
    /// Constructor that takes StartupArgs, a caller-scoped <see cref="ISipRecIngressRouter"/>,
    /// and TelemetryHelper for the SIPREC service connector.
    /// </summary>
    /// <param name="startupArgs"></param>
    /// <param name="sipRecIngressRouter">
    /// Router scoped to this connector's container. All SIPREC and Axon
    /// WebSocket ingress is passed to
    /// <see cref="ISipRecIngressRouter.PublishAsync(SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecIngressMessage,System.Threading.CancellationToken)"/>.
    /// </param>
    /// <param name="telemetryHelper"></param>
    /// <param name="logger"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public SIPRECServiceConnector(
        StartupArgs? startupArgs,
        ISipRecIngressRouter sipRecIngressRouter,
        TelemetryHelper telemetryHelper,
        ILogger logger
    )
    {
        _startupArgs = startupArgs;
        _sipRecIngressRouter = sipRecIngressRouter;
        _telemetryHelper = telemetryHelper;
        // ForContext tags every event from this logger with this class as its source context.
        // StartInternal wraps this same logger in a SerilogLoggerFactory for the SIPREC library.
        _logger = logger.ForContext<SIPRECServiceConnector>() ?? throw new ArgumentNullException(nameof(logger));
        // Created here so that Stop and DisposeAsync have a source to cancel and dispose even if
        // Start never ran.
        _cancellationTokenSource = new CancellationTokenSource();
        _startOutcome = new StartOutcomeTracker();
        _restartLock = new SemaphoreSlim(1, 1);
    }

    string ILiveMediaActivitySource.MediaFamily => "siprec";

    LiveMediaActivity ILiveMediaActivitySource.GetLiveMediaActivity()
    {
        // The observer is read before the stop flags are checked, so a stop that begins while the
        // snapshot is taken still turns the result into unknown. A null observer, meaning nothing
        // was started or it was already stopped, gives zero active calls and no media time.
        var observer = Volatile.Read(ref _bridgeObserver);
        var activity = observer is null
            ? new LiveMediaActivity(0, null)
            : new LiveMediaActivity(observer.ActiveCallCount, observer.LastMediaAt);

        // While a stop is in flight -- and after one failed -- the activity
        // cannot be trusted, so report it as unknown.
        if (Volatile.Read(ref _stopsInProgress) > 0 || _lastStopFailed)
        {
            return new LiveMediaActivity(null, null);
        }

        return activity;
    }

    StartOutcome IReportsStartOutcome.LatestStartOutcome => _startOutcome.Latest;

    /// <summary>
    /// Gets the current version of the operation or object.
    /// </summary>
    /// <remarks>The version string typically follows semantic versioning conventions, such as "1.0.0". This
    /// value can be used to identify compatibility or to track updates over time.</remarks>
    /// <returns>A string representing the version of the operation or object. The returned value is never null.</returns>
    public static string GetVersion() => _version;

    /// <summary>
    /// Gets the configuration settings for the connector.
    /// </summary>
    public ConnectorDto Configuration { get; private set; }

    /// <summary>
    /// Update the configuration object
    /// </summary>
    /// <param name="configuration"></param>
    public void UpdateConfiguration(ConnectorDto configuration)
    {
        // The new settings affect the server only at the next Start, because BuildConfig reads
        // Configuration there. ResolveAxonWebSocketToken and RestartConnectorSafely, which checks
        // IsActive, read it live.
        Configuration = configuration;
    }

    /// <summary>
    /// Start the connector
    /// </summary>
    public async Task Start()
    {
        // Start does not throw for missing or invalid configuration, a certificate failure or
        // exhausted retries. It records Failed with a reason code and returns, so callers read
        // LatestStartOutcome to learn why nothing runs; only cancellation and disposal escape as
        // exceptions.
        _startOutcome.Starting();
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SIPRECServiceConnector));
        }

        _logger.Information("Starting SIPREC Service Connector");
        // A missing configuration is a failed start rather than an exception, so
        // UpdateConfiguration must have been called first.
        if (Configuration == null)
        {
            _logger.Warning("Configuration is not set");
            _startOutcome.Failed("configuration_missing");
            return;
        }

        // Validate configuration before any start retry so an invalid
        // configuration does not enter the retry/restart loop.
        if (!BuildConfig(Configuration, _startupArgs, out var connectorConfig))
        {
            _logger.Error("Cannot start SIPREC Service Connector: invalid configuration. See prior errors for details.");
            _startOutcome.Failed("invalid_configuration");
            return;
        }

        // Load the SIP-TLS certificate once here, outside the per-attempt retry
        // loop. It is constant across retries, and a load failure is a returned
        // failure with no retry/backoff.
        X509Certificate2? tlsCertificate = null;
        // TryLoad runs only when TLS is enabled. On success, Start owns the certificate until an
        // attempt publishes it, and disposes it itself on cancellation or exhausted retries.
        if (connectorConfig.Tls.Enabled
            && !SipTlsCertificateLoader.TryLoad(connectorConfig.Tls, _logger, out tlsCertificate))
        {
            _logger.Error("Cannot start SIPREC Service Connector: failed to load SIP-TLS certificate. See prior warnings.");
            _startOutcome.Failed("tls_certificate_unavailable");
            return;
        }

        // The old source is disposed and replaced, because after a Stop its token is already
        // canceled and would end the new attempts at once.
        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        // Allows up to five retries after the first attempt, six attempts in all. Polly's default
        // retry condition handles every exception except OperationCanceledException, so
        // cancellation ends the loop at once while any other StartInternal failure is retried.
        var pipeline = new ResiliencePipelineBuilder()
            .AddRetry(
                new Polly.Retry.RetryStrategyOptions
                {
                    BackoffType = DelayBackoffType.Exponential,
                    MaxRetryAttempts = 5,
                    DelayGenerator = args =>
                    {
                        // The delay comes from this generator. For AttemptNumber 0, 1, 2, 3 and 4
                        // it gives 5, 10, 20, 40 and 80 seconds; the 300-second cap would apply
                        // only from AttemptNumber 6, where 2^6 × 5 is 320.
                        var delay = TimeSpan.FromSeconds(
                            Math.Min(Math.Pow(2.0, args.AttemptNumber) * 5.0, 300.0)
                        );
                        return new ValueTask<TimeSpan?>(delay);
                    },
                    OnRetry = args =>
                    {
                        // The logged number is AttemptNumber plus one.
                        _logger.Warning(
                            "Retrying connector start, Attempt: {AttemptNumber}",
                            args.AttemptNumber + 1
                        );
                        return ValueTask.CompletedTask;
                    }
                }
            )
            .Build();
        try
        {
            // Every attempt receives the same validated config and certificate. The token passed
            // in is the one StopCoreAsync cancels.
            await pipeline.ExecuteAsync(
                async ct => await StartInternal(connectorConfig, tlsCertificate, ct),
                _cancellationTokenSource.Token
            );
            // A successful start clears the failure count and the failed-stop flag, so live media
            // activity is trusted again.
            _consecutiveFailures = 0;
            _lastStopFailed = false;
            _startOutcome.Started();
            _logger.Information("SIPREC Service Connector started successfully");
        }
        catch (OperationCanceledException)
        {
            // The token is canceled only by StopCoreAsync. The certificate Start loaded is freed
            // before rethrowing, and no restart is scheduled.
            _logger.Information("SIPREC Service Connector start canceled");
            _startOutcome.Failed("start_canceled");
            tlsCertificate?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            // Worked count: the first failure makes it 1 and schedules a restart in one minute,
            // and the second makes it 2 and does the same. The third equals MaxConsecutiveFailures
            // and only logs Fatal, until a successful start resets the count.
            _consecutiveFailures++;
            _startOutcome.Failed("start_retries_exhausted");
            _logger.Error(
                ex,
                "Critical failure starting SIPREC Service Connector after all retries. Consecutive failures: {Count}",
                _consecutiveFailures
            );
            tlsCertificate?.Dispose();
            if (_consecutiveFailures < MaxConsecutiveFailures)
            {
                _logger.Information("Scheduling restart attempt in 1 minute");
                // The delay uses the current token, so a Stop within the minute cancels it, and
                // OnlyOnRanToCompletion then skips the restart. The returned task is discarded;
                // RestartConnectorSafely logs its own errors.
                _ = Task.Delay(TimeSpan.FromMinutes(1), _cancellationTokenSource.Token)
                    .ContinueWith(
                        async _ => await RestartConnectorSafely(),
                        TaskContinuationOptions.OnlyOnRanToCompletion
                    );
            }
            else
            {
                _logger.Fatal(
                    "Maximum consecutive failures reached ({Count}). Manual intervention required.",
                    MaxConsecutiveFailures
                );
            }
        }
    }

    // Runs one attempt. It builds the observer and server, publishes the fields only after the
    // server reports running and the token is still live, and then optionally attaches and starts
    // the PRR client.
    private async Task StartInternal(
        ConnectorConfig connectorConfig,
        X509Certificate2? tlsCertificate,
        CancellationToken cancellationToken
    )
    {
        // Set only after the server fields are published. The outer catch uses it to tell whether
        // anything must be detached from the fields.
        SipRecServer? publishedServer = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh observer is created for each attempt. If the attempt fails before
            // publishing, the inner catch disposes it.
            var observer = new SipRecCoreBridgeObserver(
                _sipRecIngressRouter,
                _logger,
                SiprecDirectBridgeMetricsContext.From(Configuration, GetVersion(), _telemetryHelper)
            );
            SipRecServer? server = null;
            try
            {
                // tlsCertificate is non-null here whenever TLS is enabled, because Start returned
                // before retrying if TryLoad failed.
                SipRecTlsListenerOptions? tlsListenerOptions = connectorConfig.Tls.Enabled
                    ? new SipRecTlsListenerOptions(
                        connectorConfig.Tls.ListenPort,
                        tlsCertificate!
                    )
                    : null;
                // The advertised address is null when sip_external_ip is blank or unparseable. The
                // auto-detect flag is passed separately because detect and generic map to the same
                // session flavor.
                var serverOptions = new SipRecServerOptions(
                    connectorConfig.SIPListenPort,
                    connectorConfig.RTPListenPortrangeStart,
                    connectorConfig.RTPListenPortrangeEnd,
                    ResolveAdvertisedAddress(connectorConfig.SIPExternalIp),
                    MapSourceFlavor(connectorConfig.SRCType),
                    null,
                    tlsListenerOptions,
                    null,
                    false,
                    IsAutoDetectSourceFlavor(connectorConfig.SRCType)
                )
                {
                    SrtpMode = MapSrtpMode(connectorConfig.SrtpMode),
                };
                // The raw-SIP callback is attached only when full SIP logging is on; otherwise the
                // server gets null.
                server = new SipRecServer(
                    serverOptions,
                    observer,
                    new SerilogLoggerFactory(_logger).CreateLogger<SipRecServer>(),
                    connectorConfig.LogFullSipMessages
                        ? LogFullSipMessage
                        : null
                );
                server.Start();
                // A Start that returns without a running server becomes an exception, so the retry
                // pipeline tries again.
                if (!server.IsRunning)
                {
                    throw new InvalidOperationException(
                        "SipRecServer.Start completed but the server is not running."
                    );
                }
                // Checked again before publishing. An attempt canceled during server startup then
                // falls into the inner catch, disposes its own server and observer, and never
                // exposes them to StopCoreAsync.
                cancellationToken.ThrowIfCancellationRequested();
                _sipRecServer = server;
                _bridgeObserver = observer;
                _tlsCertificate = tlsCertificate;
                publishedServer = server;
            }
            catch
            {
                // Anything thrown before publishing, cancellation included, lands here. The fields
                // were never set, so this attempt alone releases its server and observer.
                try
                {
                    if (server is not null)
                    {
                        await server.DisposeAsync();
                    }
                }
                finally
                {
                    // Must run exactly once, even when server DisposeAsync throws.
                    observer.Dispose();
                }

                throw;
            }

            // The PRR client starts only after the SIP server is published. A failure from here on
            // takes the outer catch, which also releases the published server.
            if (connectorConfig.AxonWebSocketEnabled)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The client gets ResolveAxonWebSocketToken as a method rather than token text,
                // because ConnectorConfig does not carry the token.
                var axonClient = new AxonPrrWebSocketClient(
                    _logger,
                    connectorConfig.AxonWebSocketStreamUrl,
                    ResolveAxonWebSocketToken,
                    connectorConfig.AxonWebSocketLogFullPrr
                );
                axonClient.OnRecordReceived += HandleAxonRecordReceived;
                _axonWebSocketClient = axonClient;

                // A stop that ran while construction was in flight found nothing
                // to detach: this start owns the cleanup. If another lifecycle
                // already replaced or cleared the field, it owns this client.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (Interlocked.CompareExchange(ref _axonWebSocketClient, null, axonClient)
                        == axonClient)
                    {
                        axonClient.OnRecordReceived -= HandleAxonRecordReceived;
                        await axonClient.DisposeAsync();
                    }

                    throw new OperationCanceledException(cancellationToken);
                }

                // Started only after the field is set and the cancellation check has passed. An
                // exception here reaches the outer catch, which removes this client through
                // ReleasePublishedServerAsync.
                axonClient.Start();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded by the filter and passes through unlogged.
            // StopCoreAsync, which canceled the token, detaches the published fields itself.
            _logger.Error(ex, "Error starting ServiceConnector/SipRecServer");
            if (publishedServer is not null)
            {
                // Released before rethrowing, so the next retry attempt starts without this
                // attempt's server still holding its listeners.
                await ReleasePublishedServerAsync(publishedServer);
            }
            throw;
        }
    }

    // Detaches and disposes what a failed start attempt published. The certificate field is only
    // cleared, because Start still owns the certificate and reuses it for the next attempt.
    private async Task ReleasePublishedServerAsync(SipRecServer server)
    {
        // If a concurrent Stop already took the server, that Stop disposes the published parts.
        if (Interlocked.CompareExchange(ref _sipRecServer, null, server) != server)
        {
            return;
        }

        // Taken only after winning the server exchange. The observer is disposed in the finally,
        // so it is released even when stopping or disposing the server throws.
        var observer = Interlocked.Exchange(ref _bridgeObserver, null);
        Interlocked.Exchange(ref _tlsCertificate, null);
        // The client is null when streaming is off or the failure came before it was created.
        var axonWebSocketClient = Interlocked.Exchange(ref _axonWebSocketClient, null);
        try
        {
            if (axonWebSocketClient is not null)
            {
                axonWebSocketClient.OnRecordReceived -= HandleAxonRecordReceived;
                await axonWebSocketClient.DisposeAsync();
            }

            try
            {
                // StopAsync runs before DisposeAsync, and the finally disposes the server even
                // when StopAsync throws.
                await server.StopAsync(default);
            }
            finally
            {
                await server.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // Cleanup errors are logged, not thrown, so the caller rethrows the original start
            // failure rather than a cleanup error.
            _logger.Warning(ex, "Error releasing SIPREC components after a failed start attempt");
        }
        finally
        {
            observer?.Dispose();
        }
    }

    // Reads every setting from one source, validates it and builds ConnectorConfig. Any rejected
    // setting returns false with a logged warning and leaves outConfig null. In standalone mode,
    // keys are "<connector name>/<variable>" startup properties; otherwise connector variables are
    // looked up by bare key.
    internal bool BuildConfig(ConnectorDto inConfig, StartupArgs? startup, out ConnectorConfig? outConfig)
    {
        outConfig = null;
        if (inConfig == null)
        {
            _logger.Warning("Configuration is not set");
            return false;
        }
        // The three ports start as null and stay null when missing or not an integer, which makes
        // the final check fail. The other settings start at the defaults the attributes declare:
        // detect, auto, TLS port 5061 and source store.
        int? sipListenPort = null;
        int? rtpListenPortrangeStart = null;
        int? rtpListenPortrangeEnd = null;
        var sipExternalIp = "";
        var srcType = "detect";
        var logFullSipMessages = false;
        var srtpMode = "auto";
        var axonWebSocketEnabled = false;
        var axonWebSocketStreamUrl = "";
        var axonWebSocketToken = "";
        var axonWebSocketLogFullPrr = false;
        var enableTls = false;
        var sipTlsListenPort = 5061;
        var sipTlsCertSource = "store";
        string? sipTlsCertThumbprint = null;
        string? sipTlsCertPath = null;
        string? sipTlsCertPassword = null;
        if (
            startup != null
            && startup.Properties.ContainsKey(inConfig.Name + "/sip_listen_port")
        )
        {
            // This is the case when running in standalone mode
            if (
                ParseCheckStartup(
                    inConfig.Name + "/sip_listen_port",
                    startup,
                    out var sipListenPortText
                )
                && int.TryParse(
                    sipListenPortText,
                    out var sipListenPortValue
                )
            )
            {
                sipListenPort = sipListenPortValue;
            }

            // ParseCheckStartup warns when the key is absent. Text that is present but not an
            // integer is left as null without a warning of its own.
            if (
                ParseCheckStartup(
                    inConfig.Name + "/rtp_listen_portrange_start",
                    startup,
                    out var rtpListenPortrangeStartText
                )
                && int.TryParse(
                    rtpListenPortrangeStartText,
                    out var rtpListenPortrangeStartValue
                )
            )
            {
                rtpListenPortrangeStart = rtpListenPortrangeStartValue;
            }

            if (
                ParseCheckStartup(
                    inConfig.Name + "/rtp_listen_portrange_end",
                    startup,
                    out var rtpListenPortrangeEndText
                )
                && int.TryParse(rtpListenPortrangeEndText, out var rtpListenPortrangeEndValue)
            )
            {
                rtpListenPortrangeEnd = rtpListenPortrangeEndValue;
            }

            // Blank or whitespace values count as absent and keep the default.
            if (
                startup.Properties.TryGetValue(
                    inConfig.Name + "/sip_external_ip",
                    out var sipExternalIpText
                )
                && !string.IsNullOrWhiteSpace(sipExternalIpText)
            )
            {
                sipExternalIp = sipExternalIpText;
            }

            if (
                startup.Properties.TryGetValue(
                    inConfig.Name + "/src_type",
                    out var srcTypeText
                )
                && !string.IsNullOrWhiteSpace(srcTypeText)
            )
            {
                srcType = srcTypeText;
            }

            // An absent key leaves the text null; the flag is whatever
            // ConnectorVariableValue.IsTrue returns for that text.
            startup.Properties.TryGetValue(
                inConfig.Name + "/log_full_sip_messages",
                out var logFullSipMessagesText
            );
            logFullSipMessages = ConnectorVariableValue.IsTrue(logFullSipMessagesText);

            if (
                startup.Properties.TryGetValue(
                    inConfig.Name + "/srtp_mode",
                    out var srtpModeText
                )
                && !string.IsNullOrWhiteSpace(srtpModeText)
            )
            {
                srtpMode = srtpModeText;
            }

            startup.Properties.TryGetValue(
                inConfig.Name + "/axon_websocket_enabled",
                out var axonWebSocketEnabledText
            );
            axonWebSocketEnabled = ConnectorVariableValue.IsTrue(axonWebSocketEnabledText);

            if (
                startup.Properties.TryGetValue(
                    inConfig.Name + "/axon_websocket_stream_url",
                    out var axonWebSocketStreamUrlText
                )
                && !string.IsNullOrWhiteSpace(axonWebSocketStreamUrlText)
            )
            {
                axonWebSocketStreamUrl = axonWebSocketStreamUrlText;
            }

            if (
                startup.Properties.TryGetValue(
                    inConfig.Name + "/axon_websocket_token",
                    out var axonWebSocketTokenText
                )
                && !string.IsNullOrWhiteSpace(axonWebSocketTokenText)
            )
            {
                axonWebSocketToken = axonWebSocketTokenText;
            }

            startup.Properties.TryGetValue(
                inConfig.Name + "/axon_websocket_log_full_prr",
                out var axonWebSocketLogFullPrrText
            );
            axonWebSocketLogFullPrr = ConnectorVariableValue.IsTrue(axonWebSocketLogFullPrrText);

            startup.Properties.TryGetValue(
                inConfig.Name + "/enable_tls",
                out var enableTlsText
            );
            enableTls = ConnectorVariableValue.IsTrue(enableTlsText);

            // The TLS-only settings are read only when TLS is enabled, so they are ignored
            // otherwise and the TLS port stays 5061.
            if (enableTls)
            {
                if (
                    startup.Properties.TryGetValue(
                        inConfig.Name + "/sip_tls_listen_port",
                        out var sipTlsListenPortText
                    )
                    && !string.IsNullOrWhiteSpace(sipTlsListenPortText)
                )
                {
                    // On failure TryParse writes 0 into sipTlsListenPort, but the method returns
                    // false at once, so that 0 is never used.
                    if (!int.TryParse(sipTlsListenPortText, out sipTlsListenPort))
                    {
                        _logger.Warning(
                            "sip_tls_listen_port value {Value} is not a valid port number",
                            sipTlsListenPortText
                        );
                        return false;
                    }
                }

                if (
                    startup.Properties.TryGetValue(
                        inConfig.Name + "/sip_tls_cert_source",
                        out var sipTlsCertSourceText
                    )
                    && !string.IsNullOrWhiteSpace(sipTlsCertSourceText)
                )
                {
                    sipTlsCertSource = sipTlsCertSourceText;
                }

                if (
                    startup.Properties.TryGetValue(
                        inConfig.Name + "/sip_tls_cert_thumbprint",
                        out var sipTlsCertThumbprintText
                    )
                    && !string.IsNullOrWhiteSpace(sipTlsCertThumbprintText)
                )
                {
                    sipTlsCertThumbprint = sipTlsCertThumbprintText;
                }

                if (
                    startup.Properties.TryGetValue(
                        inConfig.Name + "/sip_tls_cert_path",
                        out var sipTlsCertPathText
                    )
                    && !string.IsNullOrWhiteSpace(sipTlsCertPathText)
                )
                {
                    sipTlsCertPath = sipTlsCertPathText;
                }

                if (
                    startup.Properties.TryGetValue(
                        inConfig.Name + "/sip_tls_cert_password",
                        out var sipTlsCertPasswordText
                    )
                    && !string.IsNullOrWhiteSpace(sipTlsCertPasswordText)
                )
                {
                    sipTlsCertPassword = sipTlsCertPasswordText;
                }
            }
        }
        else
        {
            // This is the connector-variable branch. ParseCheckConfig warns when a port variable
            // is absent or has a null value.
            if (
                ParseCheckConfig(
                    "sip_listen_port",
                    inConfig,
                    out var sipListenPortText
                )
                && int.TryParse(
                    sipListenPortText,
                    out var sipListenPortValue
                )
            )
            {
                sipListenPort = sipListenPortValue;
            }

            if (
                ParseCheckConfig(
                    "rtp_listen_portrange_start",
                    inConfig,
                    out var rtpListenPortrangeStartText
                )
                && int.TryParse(
                    rtpListenPortrangeStartText,
                    out var rtpListenPortrangeStartValue
                )
            )
            {
                rtpListenPortrangeStart = rtpListenPortrangeStartValue;
            }

            if (
                ParseCheckConfig(
                    "rtp_listen_portrange_end",
                    inConfig,
                    out var rtpListenPortrangeEndText
                )
                && int.TryParse(
                    rtpListenPortrangeEndText,
                    out var rtpListenPortrangeEndValue
                )
            )
            {
                rtpListenPortrangeEnd = rtpListenPortrangeEndValue;
            }

            // GetConnectorVariableValue returns null for an absent key, which the blank check
            // treats like an empty value.
            var sipExternalIpText = GetConnectorVariableValue(
                "sip_external_ip",
                ref inConfig
            );
            if (!string.IsNullOrWhiteSpace(sipExternalIpText))
            {
                sipExternalIp = sipExternalIpText;
            }

            var srcTypeText = GetConnectorVariableValue(
                "src_type",
                ref inConfig
            );
            if (!string.IsNullOrWhiteSpace(srcTypeText))
            {
                srcType = srcTypeText;
            }

            logFullSipMessages = ConnectorVariableValue.IsTrue(GetConnectorVariableValue(
                "log_full_sip_messages",
                ref inConfig
            ));

            var srtpModeText = GetConnectorVariableValue(
                "srtp_mode",
                ref inConfig
            );
            if (!string.IsNullOrWhiteSpace(srtpModeText))
            {
                srtpMode = srtpModeText;
            }

            axonWebSocketEnabled = ConnectorVariableValue.IsTrue(GetConnectorVariableValue(
                "axon_websocket_enabled",
                ref inConfig
            ));

            var axonWebSocketStreamUrlText = GetConnectorVariableValue(
                "axon_websocket_stream_url",
                ref inConfig
            );
            if (!string.IsNullOrWhiteSpace(axonWebSocketStreamUrlText))
            {
                axonWebSocketStreamUrl = axonWebSocketStreamUrlText;
            }

            var axonWebSocketTokenText = GetConnectorVariableValue(
                "axon_websocket_token",
                ref inConfig
            );
            if (!string.IsNullOrWhiteSpace(axonWebSocketTokenText))
            {
                axonWebSocketToken = axonWebSocketTokenText;
            }

            axonWebSocketLogFullPrr = ConnectorVariableValue.IsTrue(GetConnectorVariableValue(
                "axon_websocket_log_full_prr",
                ref inConfig
            ));

            enableTls = ConnectorVariableValue.IsTrue(GetConnectorVariableValue(
                "enable_tls",
                ref inConfig
            ));

            if (enableTls)
            {
                // A present-but-unparseable value is a misconfiguration, not a
                // request for the 5061 default. Absent/blank still means "use
                // the default".
                var sipTlsListenPortText = GetConnectorVariableValue(
                    "sip_tls_listen_port",
                    ref inConfig
                );
                // For example, "abc" logs a warning and returns false, while blank or absent text
                // keeps 5061. "70000" parses here and is rejected by the range check below.
                if (!string.IsNullOrWhiteSpace(sipTlsListenPortText)
                    && !int.TryParse(sipTlsListenPortText, out sipTlsListenPort))
                {
                    _logger.Warning(
                        "sip_tls_listen_port value {Value} is not a valid port number",
                        sipTlsListenPortText
                    );
                    return false;
                }

                var sipTlsCertSourceText = GetConnectorVariableValue(
                    "sip_tls_cert_source",
                    ref inConfig
                );
                if (!string.IsNullOrWhiteSpace(sipTlsCertSourceText))
                {
                    sipTlsCertSource = sipTlsCertSourceText;
                }

                var sipTlsCertThumbprintText = GetConnectorVariableValue(
                    "sip_tls_cert_thumbprint",
                    ref inConfig
                );
                if (!string.IsNullOrWhiteSpace(sipTlsCertThumbprintText))
                {
                    sipTlsCertThumbprint = sipTlsCertThumbprintText;
                }

                var sipTlsCertPathText = GetConnectorVariableValue(
                    "sip_tls_cert_path",
                    ref inConfig
                );
                if (!string.IsNullOrWhiteSpace(sipTlsCertPathText))
                {
                    sipTlsCertPath = sipTlsCertPathText;
                }

                var sipTlsCertPasswordText = GetConnectorVariableValue(
                    "sip_tls_cert_password",
                    ref inConfig
                );
                if (!string.IsNullOrWhiteSpace(sipTlsCertPasswordText))
                {
                    sipTlsCertPassword = sipTlsCertPasswordText;
                }
            }
        }

        // These checks cover both sources. A TLS port of 0 or 65536 is out of range, and a TLS
        // port equal to sip_listen_port is refused. The certificate source is compared ignoring
        // case, so "File" counts as file.
        if (enableTls)
        {
            if (sipTlsListenPort <= 0 || sipTlsListenPort > 65535)
            {
                _logger.Warning(
                    "enable_tls is set but sip_tls_listen_port is out of range (1-65535): {Port}",
                    sipTlsListenPort
                );
                return false;
            }

            // Compared only when sip_listen_port parsed; if it did not, the build fails at the
            // final check anyway.
            if (sipListenPort.HasValue && sipTlsListenPort == sipListenPort.Value)
            {
                _logger.Warning(
                    "sip_tls_listen_port ({TlsPort}) must differ from sip_listen_port ({SipPort})",
                    sipTlsListenPort,
                    sipListenPort.Value
                );
                return false;
            }

            if (sipTlsCertSource.Equals("store", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(sipTlsCertThumbprint))
                {
                    _logger.Warning(
                        "enable_tls is set with cert source 'store' but sip_tls_cert_thumbprint is not set"
                    );
                    return false;
                }
            }
            else if (sipTlsCertSource.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(sipTlsCertPath))
                {
                    _logger.Warning(
                        "enable_tls is set with cert source 'file' but sip_tls_cert_path is not set"
                    );
                    return false;
                }
            }
            else
            {
                _logger.Warning(
                    "enable_tls is set but sip_tls_cert_source is invalid: {Source}. Expected 'store' or 'file'",
                    sipTlsCertSource
                );
                return false;
            }
        }

        // Built even when TLS is off, carrying the defaults. Start checks its Enabled flag before
        // loading a certificate.
        var tlsConfig = new SipTlsConfig(
            enableTls,
            sipTlsListenPort,
            sipTlsCertSource,
            sipTlsCertThumbprint,
            sipTlsCertPath,
            sipTlsCertPassword
        );

        // An unsupported source type is not fatal: it becomes detect, unlike srtp_mode below. Both
        // checks trim and ignore case, so " NGA " is accepted.
        if (!IsSupportedSourceFlavor(srcType))
        {
            _logger.Warning(
                "src_type value {SourceType} is invalid. Falling back to Detect; expected Detect, Generic, Twilio, or NGA.",
                srcType
            );
            srcType = "detect";
        }

        // Validate at startup rather than silently falling back to Auto, so a typoed
        // srtp_mode is caught immediately instead of quietly changing the SRTP policy.
        if (!IsSupportedSrtpMode(srtpMode))
        {
            _logger.Warning(
                "srtp_mode value {SrtpMode} is invalid; expected auto, required, or disabled.",
                srtpMode
            );
            return false;
        }

        // These checks run only when streaming is enabled, so a stale URL or token is ignored
        // otherwise.
        if (axonWebSocketEnabled)
        {
            if (string.IsNullOrWhiteSpace(axonWebSocketStreamUrl))
            {
                _logger.Warning("axon_websocket_enabled is set but axon_websocket_stream_url is not configured");
                return false;
            }

            // Only absolute URIs pass, so a bare path such as "/stream" fails here.
            if (!Uri.TryCreate(axonWebSocketStreamUrl, UriKind.Absolute, out var axonWebSocketStreamUri))
            {
                _logger.Warning(
                    "axon_websocket_stream_url value {Value} must be a valid ws://, wss://, http://, or https:// URI",
                    axonWebSocketStreamUrl
                );
                return false;
            }

            // The shared secret travels as a Bearer header, so an unencrypted
            // transport is refused except for loopback hosts.
            var desiredScheme = axonWebSocketStreamUri.Scheme.ToLowerInvariant() switch
            {
                "http" => "ws",
                "https" => "wss",
                "ws" or "wss" => axonWebSocketStreamUri.Scheme.ToLowerInvariant(),
                _ => null,
            };
            // Any other scheme, such as ftp, is rejected with the same message as an unparseable
            // URL.
            if (desiredScheme is null)
            {
                _logger.Warning(
                    "axon_websocket_stream_url value {Value} must be a valid ws://, wss://, http://, or https:// URI",
                    axonWebSocketStreamUrl
                );
                return false;
            }
            // A ws or http URL passes only when its host is "localhost" or a loopback IP literal,
            // as decided by IsLoopbackHost. A plain-text URL to any other host is refused.
            if (desiredScheme == "ws" && !IsLoopbackHost(axonWebSocketStreamUri.Host))
            {
                _logger.Warning(
                    "axon_websocket_stream_url value {Value} uses an unencrypted scheme (ws/http); "
                        + "wss/https is required except for loopback addresses, since the shared secret "
                        + "travels as a Bearer header",
                    axonWebSocketStreamUrl
                );
                return false;
            }

            // Uri.Scheme is lower case, so this differs only for http and https input. An https
            // URL is rebuilt with wss and the rest of the URI kept.
            if (desiredScheme != axonWebSocketStreamUri.Scheme)
            {
                // Normalize http/https to the transport scheme the client uses.
                axonWebSocketStreamUrl = new UriBuilder(axonWebSocketStreamUri)
                {
                    Scheme = desiredScheme,
                }.Uri.ToString();
            }

            // The token is only checked for presence here; it is not copied into ConnectorConfig.
            if (string.IsNullOrWhiteSpace(axonWebSocketToken))
            {
                _logger.Warning("axon_websocket_enabled is set but axon_websocket_token is not configured");
                return false;
            }
        }

        // All three ports must have parsed. srcType is one of the four supported values at this
        // point, because of the fallback above.
        if (
            sipListenPort.HasValue
            && rtpListenPortrangeStart.HasValue
            && rtpListenPortrangeEnd.HasValue
            && !string.IsNullOrWhiteSpace(srcType)
        )
        {
            outConfig = new ConnectorConfig(
                sipListenPort.Value,
                sipExternalIp,
                rtpListenPortrangeStart.Value,
                rtpListenPortrangeEnd.Value,
                srcType,
                tlsConfig,
                logFullSipMessages,
                srtpMode,
                axonWebSocketEnabled,
                axonWebSocketStreamUrl,
                axonWebSocketLogFullPrr
            );
        }
        else
        {
            // Reached when any port value was missing or not an integer. A missing key was already
            // logged by ParseCheckStartup or ParseCheckConfig.
            _logger.Warning("Unable to build config for the SIPREC server, see previous warnings.");
            return false;
        }

        return true;
    }

    // Matches the key exactly and case-sensitively, and returns its value or null when absent.
    // SingleOrDefault throws InvalidOperationException if two variables share the key.
    private static string? GetConnectorVariableValue(string key, ref ConnectorDto config)
    {
        var variables = config.Variables;
        return variables.SingleOrDefault(x => x.AttributeKey == key)?.Value;
    }

    // Like GetConnectorVariableValue, but it also logs a warning naming the key and returns false
    // when the variable is missing or its value is null.
    private bool ParseCheckConfig(
        string keyToCheck,
        ConnectorDto config,
        out string? result
    )
    {
        var keyConfig = config.Variables.SingleOrDefault(x => x.AttributeKey == keyToCheck);
        if (keyConfig?.Value == null)
        {
            _logger.Warning("{keyName} configuration parameter is not set", keyToCheck);
            result = null;
            return false;
        }
        result = keyConfig.Value;
        return true;
    }

    // Standalone counterpart of ParseCheckConfig, reading a prefixed key from the startup
    // properties. It is called only on the standalone branch, where startup is non-null.
    private bool ParseCheckStartup(
        string keyToCheck,
        StartupArgs? startUpArgs,
        out string? result
    )
    {
        if (startUpArgs!.Properties.TryGetValue(keyToCheck, out var value))
        {
            result = value;
            return true;
        }
        else
        {
            _logger.Warning("{keyName} startup parameter is not set", keyToCheck);
            result = null;
            return false;
        }
    }

    private async Task RestartConnectorSafely()
    {
        // When the wait times out, another restart holds the lock and this one is skipped rather
        // than queued.
        var lockAcquired = await _restartLock.WaitAsync(TimeSpan.FromSeconds(1));
        if (!lockAcquired)
        {
            _logger.Debug("Restart already in progress, skipping");
            return;
        }

        try
        {
            _logger.Information("Beginning safe connector restart");

            await Stop();
            await Task.Delay(TimeSpan.FromSeconds(2));

            // Checked again after the stop and the pause, because DisposeAsync or a configuration
            // change may have happened meanwhile. A missing or inactive configuration ends the
            // restart without starting.
            if (_disposed)
            {
                _logger.Debug("Skipping restart: connector is disposed");
                return;
            }

            if (Configuration?.IsActive != true)
            {
                _logger.Information("Skipping restart: connector is no longer active");
                return;
            }

            // Start catches its own non-cancellation failures and may schedule a further restart.
            // Success is therefore judged by whether a published server is running, not by an
            // exception.
            await Start();

            if (_sipRecServer?.IsRunning == true)
            {
                _logger.Information("Connector restart completed successfully");
            }
            else
            {
                _logger.Warning("Connector restart finished but SIPREC server is not running; see prior errors");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Safe connector restart canceled");
        }
        catch (Exception ex)
        {
            // Failures from Stop, or an ObjectDisposedException from Start, land here. They count
            // toward the failure limit, though no restart is scheduled from this method.
            _logger.Error(ex, "Error during safe connector restart");
            _consecutiveFailures++;
        }
        finally
        {
            // Released on every path after the lock was acquired, including the early returns.
            _restartLock.Release();
        }
    }

    /// <summary>
    /// Stop the connector
    /// </summary>
    public async Task Stop()
    {
        // While a stop is in flight the live media activity is reported as unknown.
        Interlocked.Increment(ref _stopsInProgress);
        try
        {
            await StopCoreAsync();
            _lastStopFailed = false;
        }
        catch
        {
            // A failed halt leaves the server possibly still running; the flag
            // clears only after a successful stop or start.
            _lastStopFailed = true;
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _stopsInProgress);
        }
    }

    // Cancels first, so an in-flight start attempt or pending restart delay sees cancellation, and
    // then takes the fields. It releases the PRR client, stops and disposes the server, and
    // finally disposes the observer and certificate whatever happened before.
    private async Task StopCoreAsync()
    {
        _logger.Information("Stopping SIPREC Service Connector");
        try
        {
            // CancelAsync runs the token's registered callbacks, and exceptions from them arrive
            // as AggregateException.
            await _cancellationTokenSource.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
            // CancellationTokenSource was already disposed elsewhere -- nothing to cancel.
        }
        catch (AggregateException ex)
        {
            // A cancellation callback threw. Keep stopping: the remaining
            // components must still be disposed and the listener ports released.
            _logger.Warning(ex, "Exceptions raised by SIPREC cancellation callbacks during stop");
        }

        // Atomically detach-and-take each field so two concurrent stops cannot
        // both observe the same instance.
        var server = Interlocked.Exchange(ref _sipRecServer, null);
        var observer = Interlocked.Exchange(ref _bridgeObserver, null);
        var certificate = Interlocked.Exchange(ref _tlsCertificate, null);
        var axonWebSocketClient = Interlocked.Exchange(ref _axonWebSocketClient, null);
        if (axonWebSocketClient is not null)
        {
            // Unhooked before disposal, so no further records reach the handler. A disposal error
            // is only logged and does not stop the rest of the shutdown.
            axonWebSocketClient.OnRecordReceived -= HandleAxonRecordReceived;
            try
            {
                await axonWebSocketClient.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error disposing Axon PRR WebSocket client during stop");
            }
        }

        try
        {
            if (server is not null)
            {
                try
                {
                    // An exception from StopAsync still lets the finally dispose the server. It
                    // then leaves Stop and sets _lastStopFailed.
                    await server.StopAsync(default);
                }
                finally
                {
                    await server.DisposeAsync();
                }
            }
        }
        finally
        {
            // The certificate is disposed only after the server that used it has been stopped and
            // disposed, even if that threw.
            observer?.Dispose();
            certificate?.Dispose();
        }
    }

    // Turns one record from the WebSocket client into a SipRecPrrRecord and publishes it to the
    // ingress router. The CNC ID comes from the record's report, falling back to the CPE user's.
    private void HandleAxonRecordReceived(PublishRecordRequest record)
    {
        var recordId = record.FullRecord?.Record?.RecordId;
        var cncId = record.FullRecord?.Record?.Report?.CncId ?? record.FullRecord?.CpeUser?.CncId;
        _logger.Information("Received an Axon PRR (RecordId={RecordId}, CncId={CncId})", recordId, cncId);

        // Records without a CNC ID are dropped after a warning; nothing is published for them.
        if (string.IsNullOrWhiteSpace(cncId))
        {
            _logger.Warning("Cannot route Axon PRR {RecordId} because it has no CNC ID", recordId);
            return;
        }

        var routePrefix = $"{cncId}_";
        // Example: CncId "ABC" and RecordId "abc_123" give "123", since the prefix test ignores
        // case. RecordId "XYZ_1" gives null, and "ABC_" gives an empty string that is passed on as
        // null.
        string? executionLevelRecordId =
            recordId?.StartsWith(routePrefix, StringComparison.OrdinalIgnoreCase) == true
                ? recordId[routePrefix.Length..]
                : null;
        var ingressMessage = new SipRecPrrRecord(
            recordId,
            string.IsNullOrWhiteSpace(executionLevelRecordId) ? null : executionLevelRecordId,
            cncId,
            JsonConvert.SerializeObject(record),
            DateTimeOffset.UtcNow
        );
        // The handler returns void, so the publish is awaited synchronously. The thread raising
        // the event is held until the router returns.
        var result = _sipRecIngressRouter.PublishAsync(ingressMessage, default).AsTask().GetAwaiter().GetResult();
        // Only the capacity flag of the result is checked. A full route cache drops the record
        // with a warning.
        if (result.RouteCapacityExceeded)
        {
            _logger.Warning(
                "Axon PRR was not routed because the active call-route cache reached capacity (RecordId={RecordId}, CncId={CncId})",
                recordId,
                cncId);
        }
    }

    // Picks the same source BuildConfig used, by checking the same standalone key. It returns an
    // empty string when Configuration or the value is missing.
    internal string ResolveAxonWebSocketToken()
    {
        if (Configuration is null)
        {
            return "";
        }

        var startupKey = Configuration.Name + "/sip_listen_port";
        if (_startupArgs is not null && _startupArgs.Properties.ContainsKey(startupKey))
        {
            return _startupArgs.Properties.TryGetValue(Configuration.Name + "/axon_websocket_token", out var token)
                ? token
                : "";
        }

        return Configuration.Variables.SingleOrDefault(v => v.AttributeKey == "axon_websocket_token")?.Value ?? "";
    }

    // Whitespace around the value is trimmed before parsing. Blank or unparseable text yields
    // null, and only the unparseable case logs a warning.
    private IPAddress? ResolveAdvertisedAddress(string? configuredAddress)
    {
        if (string.IsNullOrWhiteSpace(configuredAddress))
        {
            return null;
        }

        if (IPAddress.TryParse(configuredAddress.Trim(), out var address))
        {
            return address;
        }

        _logger.Warning(
            "sip_external_ip value {ConfiguredAddress} is not a valid IP address; using the concrete local SIP listener address instead.",
            configuredAddress
        );
        return null;
    }

    // The raw bytes are decoded as UTF-8. OPTIONS requests and their responses log at Verbose and
    // every other message at Debug.
    private void LogFullSipMessage(SipRecRawSipMessage message)
    {
        var sipMessage = Encoding.UTF8.GetString(message.RawSipMessage.Span);
        var logLevel = IsOptionsSipMessage(sipMessage)
            ? LogEventLevel.Verbose
            : LogEventLevel.Debug;
        _logger.Write(
            logLevel,
            "{Direction} SIP:\n{SipMessage}",
            message.Direction == SipRecRawSipMessageDirection.Incoming ? "Incoming" : "Outgoing",
            sipMessage
        );
    }

    // Example: "OPTIONS sip:..." is true from its start line. A response "SIP/2.0 200 OK" is true
    // only if its CSeq header ends in OPTIONS, and any other request line is false.
    private static bool IsOptionsSipMessage(string sipMessage)
    {
        using var reader = new StringReader(sipMessage);
        var startLine = reader.ReadLine()?.TrimStart();
        if (string.IsNullOrWhiteSpace(startLine))
        {
            return false;
        }

        if (
            startLine.StartsWith("OPTIONS ", StringComparison.OrdinalIgnoreCase)
        )
        {
            return true;
        }

        // Only responses carry the method solely in the CSeq header.
        if (!startLine.StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Scan the headers up to the blank line that ends them.
        string? headerLine;
        while (!string.IsNullOrEmpty(headerLine = reader.ReadLine()))
        {
            var separatorIndex = headerLine.IndexOf(':');
            if (separatorIndex < 0 ||
                !headerLine.AsSpan(0, separatorIndex)
                    .Trim()
                    .Equals("CSeq".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // CSeq header: OPTIONS must be the final token of the value.
            var cseqSpan = headerLine.AsSpan(separatorIndex + 1).Trim();
            // "CSeq: 102 OPTIONS" gives true. A value with no space or tab, such as "CSeq:
            // OPTIONS", has no separator and gives false.
            var lastTokenSeparator = cseqSpan.LastIndexOfAny(' ', '\t');
            return lastTokenSeparator >= 0 &&
                cseqSpan[(lastTokenSeparator + 1)..]
                    .Equals("OPTIONS".AsSpan(),
                        StringComparison.OrdinalIgnoreCase);
        }

        // End of headers with no CSeq header.
        return false;
    }

    // Trims and ignores case. BuildConfig replaces unsupported values with detect, so a config it
    // produced does not reach the throwing arm.
    private static SipRecSessionFlavor MapSourceFlavor(string sourceType) => sourceType
        .Trim()
        .ToLowerInvariant() switch
    {
        // Detect and Generic intentionally map to the same value.
        "detect" or "generic" => SipRecSessionFlavor.Generic,
        "nga" => SipRecSessionFlavor.NextGenerationAnalytics,
        "twilio" => SipRecSessionFlavor.Twilio,
        _ => throw new ArgumentException(
            "src_type must be Detect, Generic, Twilio, or NGA.",
            nameof(sourceType)
        )
    };

    // Only detect sets the server's auto-detect flag; generic gets the same flavor without it.
    private static bool IsAutoDetectSourceFlavor(string sourceType)
    {
        return string.Equals(sourceType.Trim(), "detect", StringComparison.OrdinalIgnoreCase);
    }

    // Used by BuildConfig to decide the fallback to detect. It accepts the same four values that
    // MapSourceFlavor maps.
    private static bool IsSupportedSourceFlavor(string sourceType)
    {
        return sourceType
            .Trim()
            .ToLowerInvariant() is "detect" or "generic" or "nga" or "twilio";
    }

    // An invalid value makes BuildConfig fail, so MapSrtpMode's fallback to Auto is not reached
    // for configs it produced.
    private static bool IsSupportedSrtpMode(string srtpMode)
    {
        return srtpMode.Trim().ToLowerInvariant() is "auto" or "required" or "disabled";
    }

    /// <summary>
    /// True for hosts that never leave the machine, which are the only
    /// cases where an unencrypted stream URL is acceptable.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        // True for "localhost" in any case, or for an IP literal that IPAddress.IsLoopback
        // accepts. Any other hostname is not loopback, even if it resolves to one.
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Maps the configured SRTP policy onto the SIPREC library. Unknown values fall
    /// back to Auto.
    /// </summary>
    internal static ServerContracts.SipRecSrtpMode MapSrtpMode(string srtpMode) =>
        srtpMode.Trim().ToLowerInvariant() switch
        {
            "required" => ServerContracts.SipRecSrtpMode.Required,
            "disabled" => ServerContracts.SipRecSrtpMode.Disabled,
            _ => ServerContracts.SipRecSrtpMode.Auto,
        };
    /// <summary>
    /// Asynchronously releases the unmanaged resources used by the object and optionally suppresses finalization.
    /// </summary>
    /// <returns>A task that represents the asynchronous dispose operation.</returns>
    public async ValueTask DisposeAsync()
    {
        // Calls after a completed dispose return at once.
        if (_disposed)
        {
            return;
        }

        _logger.Debug("Disposing SIPREC Service Connector");
        // Stop runs before the token source and lock are disposed. If it throws, nothing below
        // runs and _disposed stays false, so a later DisposeAsync tries again.
        await Stop();
        _cancellationTokenSource.Dispose();
        _restartLock.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    // Validated output of BuildConfig. The PRR token is not part of it, because the client reads
    // it through ResolveAxonWebSocketToken.
    internal record ConnectorConfig(
        int SIPListenPort,
        string SIPExternalIp,
        int RTPListenPortrangeStart,
        int RTPListenPortrangeEnd,
        string SRCType,
        SipTlsConfig Tls,
        bool LogFullSipMessages,
        string SrtpMode,
        bool AxonWebSocketEnabled,
        string AxonWebSocketStreamUrl,
        bool AxonWebSocketLogFullPrr
    );
}
