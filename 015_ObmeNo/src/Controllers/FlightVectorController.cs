/*
 * Serves HTTP endpoints that check, prepare, renew, download and test the TLS certificate of a
 * single FlightVector connector. Every action first calls GetOptions, which turns a missing agent
 * configuration, an unknown id, a wrong connector type or invalid settings into an error result.
 * In managed mode, certificate creation and status come from the managed certificate service, and
 * a newly issued certificate is pushed into a running listener through the runtime registry. In
 * manual mode, the certificate is loaded by thumbprint and its SAN is checked against the
 * configured endpoint address. Invalid-operation, unsupported-platform and cryptographic
 * exceptions become 400 problems; any other exception propagates.
 */
using ObmeNo.Configuration;
using ObmeNo.Connectors.CAD.FlightVector;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System.Security.Cryptography.X509Certificates;

namespace ObmeNo.Controllers;

[ApiController]
[Route("flightvector")]
public sealed class FlightVectorController : ControllerBase
{
    private readonly AppConnectService appConnectService;
    private readonly DataAgentConfiguration dataAgentConfiguration;
    private readonly FlightVectorManagedCertificateService managedCertificateService;
    private readonly FlightVectorRuntimeRegistry runtimeRegistry;
    private readonly FlightVectorHttpsDiagnosticService diagnosticService;
    private readonly ILogger logger;
    /// <summary>
    /// Sent only in managed-mode status responses; both manual-mode branches of BuildStatus send
    /// their own PKI trust text instead.
    /// </summary>
    private const string TrustStoreInstructions = "Install the downloaded public root on the FlightVector server by choosing Local Machine and placing it in Trusted Root Certification Authorities, then restart the FVServer service.";

    public FlightVectorController(
        AppConnectService appConnectService,
        DataAgentConfiguration dataAgentConfiguration,
        FlightVectorManagedCertificateService managedCertificateService,
        FlightVectorRuntimeRegistry runtimeRegistry,
        FlightVectorHttpsDiagnosticService diagnosticService,
        ILogger logger)
    {
        this.appConnectService = appConnectService;
        this.dataAgentConfiguration = dataAgentConfiguration;
        this.managedCertificateService = managedCertificateService;
        this.runtimeRegistry = runtimeRegistry;
        this.diagnosticService = diagnosticService;
        this.logger = logger;
    }

    [HttpGet("{connectorId:int}/certificate/status")]
    public async Task<ActionResult<FlightVectorCertificateStatusResponse>> GetStatus(int connectorId, CancellationToken cancellationToken)
    {
        // GetOptions returns either options or an error, never both, so options is non-null
        // whenever error is null.
        var (options, error) = await GetOptions(connectorId);
        if (error != null)
        {
            return error;
        }

        // Only configuration-type exceptions are mapped to 400 here; anything else reaches the
        // framework's unhandled-error handling.
        try
        {
            return Ok(await BuildStatus(options!, cancellationToken));
        }
        catch (Exception ex) when (IsConfigurationException(ex))
        {
            return Problem(ex.Message, statusCode: 400);
        }
    }

    [HttpPost("{connectorId:int}/certificate/prepare")]
    public async Task<ActionResult<FlightVectorCertificateStatusResponse>> Prepare(int connectorId, CancellationToken cancellationToken)
    {
        var (options, error) = await GetOptions(connectorId);
        if (error != null)
        {
            return error;
        }

        try
        {
            if (options!.TlsCertificateMode == FlightVectorTlsCertificateMode.Managed)
            {
                // forceRenewal false lets the service keep a still-valid certificate.
                // ApplyReplacementIfRunning runs before the result is disposed at the end of this
                // block.
                using var certificate = await managedCertificateService.EnsureServerCertificateAsync(connectorId, options.TlsEndpointAddress, forceRenewal: false, cancellationToken);
                ApplyReplacementIfRunning(connectorId, certificate);
            }
            else
            {
                // The manual certificate is loaded only to prove the thumbprint resolves and is
                // disposed immediately; a load failure of a configuration type becomes a 400
                // instead of a status response.
                using var manualServerCertificate = FlightVectorHttpsCertificateLoader.LoadRequired(options.TlsCertificateThumbprint, logger);
            }

            return Ok(await BuildStatus(options, cancellationToken));
        }
        catch (Exception ex) when (IsConfigurationException(ex))
        {
            return Problem(ex.Message, statusCode: 400);
        }
    }

    [HttpGet("{connectorId:int}/certificate/root")]
    public async Task<IActionResult> DownloadRoot(int connectorId, CancellationToken cancellationToken)
    {
        var (options, error) = await GetOptions(connectorId);
        if (error != null)
        {
            return error;
        }

        // Checked before the service is called, because only managed mode has a root to export.
        if (options!.TlsCertificateMode != FlightVectorTlsCertificateMode.Managed)
        {
            return Problem("A downloadable root is available only in DataAgent-managed certificate mode.", statusCode: 400);
        }

        try
        {
            var content = await managedCertificateService.ExportTrustedRootCertificateAsync(connectorId, cancellationToken);
            // application/pkix-cert is the MIME type for a single DER certificate; the file name
            // embeds the connector id, so roots for different connectors download under different
            // names.
            return File(content, "application/pkix-cert", $"sollevia-flightvector-{connectorId}-trusted-root.cer");
        }
        catch (Exception ex) when (IsConfigurationException(ex))
        {
            return Problem(ex.Message, statusCode: 400);
        }
    }

    [HttpPost("{connectorId:int}/certificate/renew")]
    public async Task<ActionResult<FlightVectorCertificateStatusResponse>> Renew(int connectorId, CancellationToken cancellationToken)
    {
        var (options, error) = await GetOptions(connectorId);
        if (error != null)
        {
            return error;
        }

        if (options!.TlsCertificateMode != FlightVectorTlsCertificateMode.Managed)
        {
            return Problem("Server certificate renewal is available only in DataAgent-managed certificate mode.", statusCode: 400);
        }

        try
        {
            // forceRenewal true asks for a new certificate even when the current one is not due.
            using var certificate = await managedCertificateService.EnsureServerCertificateAsync(connectorId, options.TlsEndpointAddress, forceRenewal: true, cancellationToken);
            ApplyReplacementIfRunning(connectorId, certificate);
            return Ok(await BuildStatus(options, cancellationToken));
        }
        catch (Exception ex) when (IsConfigurationException(ex))
        {
            return Problem(ex.Message, statusCode: 400);
        }
    }

    [HttpPost("{connectorId:int}/certificate/test")]
    public async Task<ActionResult<FlightVectorHttpsTestResponse>> Test(int connectorId, CancellationToken cancellationToken)
    {
        var (options, error) = await GetOptions(connectorId);
        if (error != null)
        {
            return error;
        }

        // There is no try/catch here, so any exception from the diagnostic test propagates rather
        // than becoming a 400.
        var result = await diagnosticService.TestAsync(options!, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Resolves connector options in order: agent info (503 if null), connector by id (404), type
    /// check (400), then parsing. Only InvalidOperationException from parsing is caught, not the
    /// other configuration exception types.
    /// </summary>
    private async Task<(FlightVectorConnectorOptions? Options, ActionResult? Error)> GetOptions(int connectorId)
    {
        AgentDto? dataAgent = await appConnectService.Info();
        if (dataAgent == null)
        {
            return (null, Problem("DataAgent connector configuration is not currently available.", statusCode: 503));
        }

        ConnectorDto? connector = dataAgent.Connectors.FirstOrDefault(candidate => candidate.Id == connectorId);
        if (connector == null)
        {
            return (null, NotFound($"Connector {connectorId} was not found."));
        }

        // Ordinal comparison, so a type spelled with different casing is rejected as not a
        // FlightVector connector.
        if (!string.Equals(connector.Type, "FLIGHT_VECTOR", StringComparison.Ordinal))
        {
            return (null, BadRequest($"Connector {connectorId} is not a FlightVector connector."));
        }

        try
        {
            return (FlightVectorConnectorOptions.FromConfiguration(connector, dataAgentConfiguration), null);
        }
        catch (InvalidOperationException ex)
        {
            return (null, Problem(ex.Message, statusCode: 400));
        }
    }

    /// <summary>
    /// Managed mode copies the managed service's status. Manual mode reports Supported and Prepared
    /// as true and derives Ready from the SAN match. A manual certificate that cannot be loaded
    /// yields a status with Prepared and Ready false and the exception message, instead of an error
    /// response.
    /// </summary>
    private async Task<FlightVectorCertificateStatusResponse> BuildStatus(FlightVectorConnectorOptions options, CancellationToken cancellationToken)
    {
        if (options.TlsCertificateMode == FlightVectorTlsCertificateMode.Managed)
        {
            // The listener flag always comes from the runtime registry, because the certificate
            // service's status does not carry it.
            var status = await managedCertificateService.GetStatusAsync(options.ConnectorId, options.TlsEndpointAddress, cancellationToken);
            return new FlightVectorCertificateStatusResponse(
                options.ConnectorId,
                "managed",
                options.EndpointUrl,
                status.Supported,
                status.Prepared,
                status.Ready,
                runtimeRegistry.IsListenerRunning(options.ConnectorId),
                status.Message,
                status.EndpointAddress,
                status.LeafSubject,
                status.LeafFingerprint,
                status.LeafNotBefore,
                status.LeafNotAfter,
                status.RenewalDue,
                status.RootFingerprint,
                status.RootNotAfter,
                TrustStoreInstructions);
        }

        try
        {
            using var serverCertificate = FlightVectorHttpsCertificateLoader.LoadRequired(options.TlsCertificateThumbprint, logger);
            // A blank or whitespace endpoint address skips the SAN check and counts as ready;
            // otherwise the certificate must match that address.
            bool matchesEndpoint = string.IsNullOrWhiteSpace(options.TlsEndpointAddress)
                || FlightVectorCertificateHelpers.MatchesEndpointAddress(serverCertificate, options.TlsEndpointAddress);
            // RenewalDue is always false in manual mode, and no root fingerprint is reported
            // because the chain is external.
            return new FlightVectorCertificateStatusResponse(
                options.ConnectorId,
                "manual",
                options.EndpointUrl,
                Supported: true,
                Prepared: true,
                Ready: matchesEndpoint,
                ListenerRunning: runtimeRegistry.IsListenerRunning(options.ConnectorId),
                Message: matchesEndpoint
                    ? "The manual certificate is ready. Renewal remains the enterprise PKI administrator's responsibility."
                    : "The manual certificate SAN does not match the configured FlightVector endpoint address.",
                EndpointAddress: options.TlsEndpointAddress,
                LeafSubject: serverCertificate.Subject,
                LeafFingerprint: FlightVectorCertificateHelpers.AbbreviateFingerprint(serverCertificate.Thumbprint),
                LeafNotBefore: new DateTimeOffset(serverCertificate.NotBefore).ToUniversalTime(),
                LeafNotAfter: new DateTimeOffset(serverCertificate.NotAfter).ToUniversalTime(),
                RenewalDue: false,
                RootFingerprint: null,
                RootNotAfter: null,
                TrustStoreInstructions: "Manual mode uses the enterprise certificate chain. Configure FlightVector server trust according to the agency PKI policy.");
        }
        catch (Exception ex) when (IsConfigurationException(ex))
        {
            return new FlightVectorCertificateStatusResponse(
                options.ConnectorId,
                "manual",
                options.EndpointUrl,
                Supported: true,
                Prepared: false,
                Ready: false,
                ListenerRunning: runtimeRegistry.IsListenerRunning(options.ConnectorId),
                Message: ex.Message,
                EndpointAddress: options.TlsEndpointAddress,
                LeafSubject: null,
                LeafFingerprint: null,
                LeafNotBefore: null,
                LeafNotAfter: null,
                RenewalDue: false,
                RootFingerprint: null,
                RootNotAfter: null,
                TrustStoreInstructions: "Manual mode uses the enterprise certificate chain. Configure FlightVector server trust according to the agency PKI policy.");
        }
    }

    /// <summary>
    /// Acts only when the service actually issued a new certificate. If the registry accepts the
    /// replacement, it keeps it; if not, for example when no listener holds it, the certificate
    /// taken from the result is disposed here, since nothing else owns it.
    /// </summary>
    private void ApplyReplacementIfRunning(int connectorId, FlightVectorManagedCertificateResult certificate)
    {
        if (!certificate.Renewed)
        {
            return;
        }

        X509Certificate2 replacement = certificate.TakeServerCertificate();
        if (!runtimeRegistry.TryReplaceServerCertificate(connectorId, replacement))
        {
            replacement.Dispose();
        }
    }

    /// <summary>
    /// Marks the exception types that come from bad settings or the platform's certificate support,
    /// so callers answer them with 400 rather than 500.
    /// </summary>
    private static bool IsConfigurationException(Exception ex)
    {
        return ex is InvalidOperationException
            or PlatformNotSupportedException
            or System.Security.Cryptography.CryptographicException;
    }
}
