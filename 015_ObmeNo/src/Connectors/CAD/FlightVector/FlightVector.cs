/*
 * Runs an HTTPS webhook connector whose listener and background spool processor share one spool
 * directory, with a retry loop uploading pending spool entries, a retention service cleaning old
 * ones, and, in managed TLS mode, a loop renewing the server certificate. Start builds options
 * from the current configuration and checks the webhook credentials. It then creates the spool
 * store, uploader, processor and certificate provider, starts the listener, registers it, and
 * launches the background work. Every background piece runs on one CancellationTokenSource. Start
 * always calls Stop first, and Stop cancels that token, then disposes or awaits each piece and
 * clears the fields, so the connector can be started again.
 */
using System;
using System.Threading.Tasks;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Serilog;

namespace ObmeNo.Connectors.CAD.FlightVector;

// All variables are declared as strings, the numeric ones included; the typed port, intervals and
// retention used by Start come from FlightVectorConnectorOptions.FromConfiguration. VisibleIf ties
// the thumbprint field to the "manual" certificate mode.
[Connector("1.3.2", "FLIGHT_VECTOR")]
[ConnectorVariable("listener_port", false, typeof(string), "Listener Port", DefaultValue = "5101", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("listener_path", false, typeof(string), "Webhook Path", DefaultValue = "flightvector", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("tls_certificate_mode", false, typeof(string), "HTTPS Certificate Mode", DefaultValue = "managed", Options = ["managed|DataAgent-managed", "manual|Manual enterprise certificate"], Scope = VariableScope.ClientOnly)]
[ConnectorVariable("tls_endpoint_address", false, typeof(string), "DataAgent HTTPS Hostname or Static IP", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("tls_certificate_thumbprint", false, typeof(string), "Certificate Thumbprint from Local Computer > Personal", Scope = VariableScope.ClientOnly)]
[VisibleIf("tls_certificate_thumbprint", "tls_certificate_mode", "manual")]
[ConnectorVariable("webhook_username", false, typeof(string), "Webhook Username", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("webhook_password", true, typeof(string), "Webhook Password", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("spool_directory", false, typeof(string), "Spool Directory", Scope = VariableScope.Both)]
[ConnectorVariable("retry_interval_minutes", false, typeof(string), "Retry Interval Minutes", DefaultValue = "5", Scope = VariableScope.Both)]
[ConnectorVariable("spool_retention_hours", false, typeof(string), "Uploaded Retention (hours)", DefaultValue = "72", Scope = VariableScope.Both)]
[ConnectorVariable("spool_cleanup_interval_minutes", false, typeof(string), "Spool Cleanup Interval (minutes)", DefaultValue = "60", Scope = VariableScope.Both)]
public class FlightVector : IServiceConnector, IReportsStartOutcome
{
    private readonly AppConnectService _appConnectService;
    private readonly Func<AppDBContext> _dbContextFactory;
    private readonly DataAgentConfiguration _dataAgentConfiguration;
    private readonly FlightVectorManagedCertificateService _managedCertificateService;
    private readonly FlightVectorRuntimeRegistry _runtimeRegistry;
    private readonly ILogger _logger;
    // Created once per successful start and handed to the listener, both loops and the retention
    // service; null whenever the connector is stopped.
    private System.Threading.CancellationTokenSource? _cancellationTokenSource;
    private FlightVectorWebhookListener? _listener;
    private FlightVectorSpoolProcessor? _spoolProcessor;
    private FlightVectorSpoolRetentionService? _spoolRetentionService;
    private FlightVectorServerCertificateProvider? _certificateProvider;
    // The background loops are not awaited by Start; their tasks are kept here so Stop can wait
    // for them to end after cancellation.
    private Task? _retryTask;
    private Task? _certificateMaintenanceTask;
    // Set only by DisposeAsync; after that, Start throws ObjectDisposedException.
    private bool _disposed;
    // Holds the result of the most recent Start call, which IReportsStartOutcome exposes.
    private readonly StartOutcomeTracker _startOutcome;

    public FlightVector(AppConnectService appConnectService, Func<AppDBContext> dbContextFactory,
        DataAgentConfiguration dataAgentConfiguration,
        FlightVectorManagedCertificateService managedCertificateService,
        FlightVectorRuntimeRegistry runtimeRegistry,
        ILogger logger)
    {
        _appConnectService = appConnectService;
        _dbContextFactory = dbContextFactory;
        _dataAgentConfiguration = dataAgentConfiguration;
        _managedCertificateService = managedCertificateService;
        _runtimeRegistry = runtimeRegistry;
        _logger = logger.ForContext<FlightVector>();
        _startOutcome = new StartOutcomeTracker();
    }

    StartOutcome IReportsStartOutcome.LatestStartOutcome => _startOutcome.Latest;

    // Set by UpdateConfiguration and read when Start runs; the spool processor reads it through a
    // delegate, so it sees later updates without a restart.
    public ConnectorDto? Configuration { get; private set; }

    public void UpdateConfiguration(ConnectorDto configuration)
    {
        // Only stores the new configuration; a running listener keeps the options it was started
        // with until Start is called again.
        Configuration = configuration;
    }

    public async Task Start()
    {
        // The missing-configuration and missing-credentials returns and the catch block each
        // replace this with Failed, and success replaces it with Started.
        _startOutcome.Starting();
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(FlightVector));
        }

        if (Configuration is null)
        {
            _logger.Warning("FlightVector connector configuration is not set");
            _startOutcome.Failed("configuration_missing");
            // Returns without throwing, so callers learn of this failure only through the start
            // outcome and the log.
            return;
        }

        // Tears down any previous run before building a new one, so a repeated Start cannot leave
        // two listeners or duplicate background loops running.
        await Stop();

        var options = FlightVectorConnectorOptions.FromConfiguration(Configuration, _dataAgentConfiguration);
        // Only the presence of the thumbprint and username is logged, as booleans, not their
        // values.
        _logger.Information("FlightVector config: listenerPort={ListenerPort}, listenerPath={ListenerPath}, endpointAddress={EndpointAddress}, tlsMode={TlsMode}, spoolDirectory={SpoolDirectory}, retryIntervalMinutes={RetryIntervalMinutes}, spoolRetentionHours={SpoolRetentionHours}, spoolCleanupIntervalMinutes={SpoolCleanupIntervalMinutes}, hasManualCertificateThumbprint={HasManualCertificateThumbprint}, hasWebhookUsername={HasWebhookUsername}",
            options.ListenerPort,
            options.ListenerPath,
            options.TlsEndpointAddress,
            options.TlsCertificateMode,
            options.SpoolDirectory,
            options.RetryInterval.TotalMinutes,
            options.SpoolRetention.TotalHours,
            options.SpoolCleanupInterval.TotalMinutes,
            !string.IsNullOrWhiteSpace(options.TlsCertificateThumbprint),
            !string.IsNullOrWhiteSpace(options.WebhookUsername));

        // Stop has already run at this point, so a failed credential check leaves the connector
        // fully stopped rather than running on the old settings.
        if (!options.HasWebhookCredentials)
        {
            _logger.Error("FlightVector connector {ConnectorName} cannot start; reasonCode=missing_webhook_credentials. Configure both Webhook Username and Webhook Password", Configuration.Name);
            _startOutcome.Failed("invalid_configuration");
            return;
        }

        var spoolStore = new FlightVectorSpoolStore(options.SpoolDirectory);
        // The spool directories are created before the processor or listener that uses them
        // exists.
        spoolStore.EnsureDirectories();
        try
        {
            var uploader = new FlightVectorCadUploader(_appConnectService, _dbContextFactory, _logger);
            // The configuration is passed as a lambda, so each processor call reads the
            // Configuration property as it is at that moment.
            _spoolProcessor = new FlightVectorSpoolProcessor(spoolStore, uploader, () => Configuration, _logger);
            if (options.TlsCertificateMode == FlightVectorTlsCertificateMode.Managed)
            {
                // The result is disposed when this block ends, so the certificate is taken out of
                // it first; from then on the provider holds it, and Stop disposes the provider.
                using var result = await _managedCertificateService.EnsureServerCertificateAsync(
                    options.ConnectorId,
                    options.TlsEndpointAddress);
                _certificateProvider = new FlightVectorServerCertificateProvider(result.TakeServerCertificate());
            }
            else
            {
                // Manual mode loads a certificate by the configured thumbprint; the thumbprint is
                // asserted non-null here without being checked.
                _certificateProvider = new FlightVectorServerCertificateProvider(
                    FlightVectorHttpsCertificateLoader.LoadRequired(
                        options.TlsCertificateThumbprint!,
                        _logger));
            }
            _listener = new FlightVectorWebhookListener(options, spoolStore, _certificateProvider, _logger);
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            // The listener is started before it is registered, so the registry only receives a
            // listener that started without throwing.
            await _listener.StartAsync(_cancellationTokenSource.Token);
            _runtimeRegistry.Register(options.ConnectorId, options, _listener, _certificateProvider);
            // Runs in the background; the first spool pass happens right away rather than after
            // one interval.
            _retryTask = RunRetryLoopAsync(options.RetryInterval, _cancellationTokenSource.Token);
            // Only managed certificates get a renewal loop; a manual certificate stays as loaded
            // until the next Start.
            if (options.TlsCertificateMode == FlightVectorTlsCertificateMode.Managed)
            {
                _certificateMaintenanceTask = RunCertificateMaintenanceLoopAsync(options, _cancellationTokenSource.Token);
            }
            _spoolRetentionService = new FlightVectorSpoolRetentionService(spoolStore, options.SpoolRetention, _logger);
            _spoolRetentionService.Start(options.SpoolCleanupInterval, _cancellationTokenSource.Token);
            _startOutcome.Started();

            _logger.Information("FlightVector connector {ConnectorName} started successfully with HTTPS certificate mode {TlsMode}", Configuration.Name, options.TlsCertificateMode);
        }
        catch (Exception ex)
        {
            _logger.Error(
                ex,
                "FlightVector connector {ConnectorName} failed to start; reasonCode=https_startup_failed, tlsMode={TlsMode}, endpointAddress={EndpointAddress}",
                Configuration.Name,
                options.TlsCertificateMode,
                options.TlsEndpointAddress);
            _startOutcome.Failed("start_failed");
            await Stop();
            throw;
        }
    }

    public async Task Stop()
    {
        // Used only to decide whether to log the stop; the teardown below runs either way.
        var wasRunning = _listener is not null || _retryTask is not null || _spoolRetentionService is not null;
        if (wasRunning)
        {
            _logger.Information("Stopping FlightVector connector {ConnectorName}", Configuration?.Name);
        }

        if (_cancellationTokenSource is not null)
        {
            // Cancellation is signalled before anything is disposed or awaited, so the loops and
            // the retention service are already winding down.
            await _cancellationTokenSource.CancelAsync();
        }

        // Runs on every Stop, including the one at the start of Start, and uses id 0 when no
        // configuration has been set.
        _runtimeRegistry.Unregister(Configuration?.Id ?? 0, _certificateProvider);

        if (_listener is not null)
        {
            await _listener.DisposeAsync();
            _listener = null;
        }

        if (_spoolRetentionService is not null)
        {
            await _spoolRetentionService.DisposeAsync();
            _spoolRetentionService = null;
        }

        // Any error inside the retry loop body other than cancellation is logged there, so
        // awaiting the task normally ends with the cancellation from Task.Delay or the processor.
        // TaskCanceledException derives from OperationCanceledException, so this catch covers it.
        if (_retryTask is not null)
        {
            try
            {
                await _retryTask;
            }
            catch (OperationCanceledException)
            {
                // Expected when stopping.
            }

            _retryTask = null;
        }

        if (_certificateMaintenanceTask is not null)
        {
            try
            {
                await _certificateMaintenanceTask;
            }
            catch (OperationCanceledException)
            {
                // Expected when stopping.
            }

            _certificateMaintenanceTask = null;
        }

        // The token source is disposed only after every task that was given its token has been
        // awaited or disposed.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _spoolProcessor = null;
        // The certificate provider is disposed last, after the listener that serves with it is
        // gone.
        _certificateProvider?.Dispose();
        _certificateProvider = null;
    }

    // Each pass processes pending spool entries and then waits the full interval, so passes are
    // spaced by processing time plus the interval. For example, with 5 minutes, a 30-second pass
    // starts the next one about 5.5 minutes after the previous start.
    private async Task RunRetryLoopAsync(TimeSpan retryInterval, System.Threading.CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (_spoolProcessor is not null)
                {
                    var result = await _spoolProcessor.ProcessPendingAsync(cancellationToken);
                    // Logged at Information only when something was uploaded, skipped, failed or
                    // retained. A backlog of rejected entries alone goes to Verbose, so it does
                    // not repeat at Information on every pass.
                    if (result.Uploaded > 0 || result.SkippedAlreadyUploaded > 0 || result.Failed > 0 || result.RetainedForRetry > 0)
                    {
                        _logger.Information(
                            "FlightVector spool pass complete: uploaded={Uploaded}, skipped={Skipped}, failed={Failed}, retained={Retained}, rejectedAwaitingReview={RejectedAwaitingReview}",
                            result.Uploaded,
                            result.SkippedAlreadyUploaded,
                            result.Failed,
                            result.RetainedForRetry,
                            result.RejectedAwaitingReview);
                    }
                    else
                    {
                        _logger.Verbose("FlightVector spool pass complete with no pending work: rejectedAwaitingReview={RejectedAwaitingReview}", result.RejectedAwaitingReview);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown to end the loop. Any other error is logged and the loop
                // continues after the usual delay.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "FlightVector spool retry loop failed");
            }

            await Task.Delay(retryInterval, cancellationToken);
        }
    }

    // Waits before the first check because Start has just ensured a certificate. A renewed
    // certificate is offered to the registry, and if the registry does not accept it, it is
    // disposed here because nothing else holds it. When no renewal occurred, disposing the result
    // is all that happens.
    private async Task RunCertificateMaintenanceLoopAsync(
        FlightVectorConnectorOptions options,
        System.Threading.CancellationToken cancellationToken)
    {
        var interval = TimeSpan.FromHours(FlightVectorConnectorDefaults.CertificateMaintenanceIntervalHours);
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(interval, cancellationToken);
            try
            {
                using var result = await _managedCertificateService.EnsureServerCertificateAsync(
                    options.ConnectorId,
                    options.TlsEndpointAddress,
                    forceRenewal: false,
                    cancellationToken);
                if (result.Renewed)
                {
                    var certificate = result.TakeServerCertificate();
                    if (!_runtimeRegistry.TryReplaceServerCertificate(options.ConnectorId, certificate))
                    {
                        certificate.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failed renewal attempt leaves the certificate already in use in place, and the
                // loop tries again after the next interval.
                _logger.Error(
                    ex,
                    "FlightVector managed certificate maintenance failed; reasonCode=certificate_maintenance_failed, connectorId={ConnectorId}. The current valid certificate remains active.",
                    options.ConnectorId);
            }
        }
    }

    // A second call returns at once. The flag is set before Stop, so any Start made after this
    // point throws.
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await Stop();
    }
}
