/*
 * Runs a local self-test of a FlightVector connector's HTTPS listener and returns an ordered list
 * of pass/fail steps plus a summary. TestAsync checks the webhook credentials, gets the server
 * certificate (from the managed certificate service or by thumbprint), then checks the SAN, the
 * certificate chain and whether the registered runtime's listener is running. It finishes with
 * FlightVectorHttpsProbe, which opens a real TLS connection over loopback and sends a raw HTTP GET
 * to the health path. Credential, certificate and listener failures end the run early, while SAN,
 * chain and probe failures are recorded and the run continues.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Serilog;

namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>
/// Keeps no per-call state: each TestAsync call loads its own certificate objects and disposes them
/// before returning.
/// </summary>
public sealed class FlightVectorHttpsDiagnosticService
{
    private readonly FlightVectorManagedCertificateService managedCertificateService;
    private readonly FlightVectorRuntimeRegistry runtimeRegistry;
    private readonly ILogger logger;

    public FlightVectorHttpsDiagnosticService(
        FlightVectorManagedCertificateService managedCertificateService,
        FlightVectorRuntimeRegistry runtimeRegistry,
        ILogger logger)
    {
        this.managedCertificateService = managedCertificateService;
        this.runtimeRegistry = runtimeRegistry;
        this.logger = logger;
    }

    public async Task<FlightVectorHttpsTestResponse> TestAsync(
        FlightVectorConnectorOptions options,
        CancellationToken cancellationToken)
    {
        // Steps are appended in check order, and every early return passes along the steps
        // gathered so far, so the caller sees which check stopped the run.
        var steps = new List<FlightVectorHttpsTestStep>();

        if (!options.HasWebhookCredentials)
        {
            steps.Add(Failed(
                key: "configuration",
                label: "Configuration",
                detail: "Webhook Username and Webhook Password are required before the FlightVector HTTPS listener can start."));
            return FailedResult(steps, "The local HTTPS test stopped because the FlightVector webhook credentials are not configured.");
        }

        steps.Add(Passed(
            key: "configuration",
            label: "Configuration",
            detail: $"HTTPS endpoint is {options.EndpointUrl}; certificate mode is {options.TlsCertificateMode.ToString().ToLowerInvariant()}."));

        // Stays null in manual mode, where BuildCertificateChain and the probe then fall back to
        // the default system trust instead of a custom root.
        X509Certificate2? managedRoot = null;
        X509Certificate2 serverCertificate;
        try
        {
            if (options.TlsCertificateMode == FlightVectorTlsCertificateMode.Managed)
            {
                // The result is disposed when this block ends, so the server and root certificates
                // are reloaded from their raw bytes into separate objects that outlive it.
                using var certificateResult = await managedCertificateService.EnsureServerCertificateAsync(
                    options.ConnectorId,
                    options.TlsEndpointAddress,
                    forceRenewal: false,
                    cancellationToken);
                serverCertificate = X509CertificateLoader.LoadCertificate(certificateResult.ServerCertificate.RawData);
                managedRoot = X509CertificateLoader.LoadCertificate(certificateResult.RootCertificate.RawData);

                // When the service renewed the certificate, the new one is handed to the running
                // connector. If the registry does not accept it, ownership stays here and it is
                // disposed.
                if (certificateResult.Renewed)
                {
                    var replacementCertificate = certificateResult.TakeServerCertificate();
                    if (!runtimeRegistry.TryReplaceServerCertificate(options.ConnectorId, replacementCertificate))
                    {
                        replacementCertificate.Dispose();
                    }
                }
            }
            else
            {
                // In manual mode the certificate found by thumbprint is owned by this method and
                // is disposed in the finally block below.
                serverCertificate = FlightVectorHttpsCertificateLoader.LoadRequired(
                    options.TlsCertificateThumbprint,
                    logger);
            }

            steps.Add(Passed(
                key: "certificate",
                label: "Certificate and private key",
                detail: $"A usable server certificate is available; fingerprint {FlightVectorCertificateHelpers.AbbreviateFingerprint(serverCertificate.Thumbprint)}, expires {serverCertificate.NotAfter:O}."));
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or PlatformNotSupportedException
            or System.Security.Cryptography.CryptographicException)
        {
            // Only these three exception types become a failed certificate step; any other
            // exception, including cancellation, leaves the method.
            steps.Add(Failed("certificate", "Certificate and private key", ex.Message));
            return FailedResult(steps, "The local HTTPS test stopped because the server certificate is not ready.");
        }

        // The finally block disposes both certificates on every exit after this point, including
        // the early return when the listener is not running.
        try
        {
            // A missing endpoint address is recorded but does not stop the run. The probe later
            // throws for the same reason, so the tls and health steps fail too.
            if (string.IsNullOrWhiteSpace(options.TlsEndpointAddress))
            {
                steps.Add(Failed(
                    key: "san",
                    label: "Hostname/IP validation",
                    detail: "Set tls_endpoint_address to run hostname validation."));
            }
            else if (FlightVectorCertificateHelpers.MatchesEndpointAddress(
                         serverCertificate,
                         options.TlsEndpointAddress))
            {
                steps.Add(Passed(
                    key: "san",
                    label: "Hostname/IP validation",
                    detail: "The certificate SAN matches " + options.TlsEndpointAddress + "."));
            }
            else
            {
                steps.Add(Failed(
                    key: "san",
                    label: "Hostname/IP validation",
                    detail: "The certificate SAN does not match " + options.TlsEndpointAddress + "."));
            }

            // In managed mode the chain is checked against the connector's own root; otherwise
            // against the host's trust store.
            if (BuildCertificateChain(serverCertificate, managedRoot, out var chainError))
            {
                steps.Add(Passed(
                    key: "chain",
                    label: "Certificate chain",
                    detail: options.TlsCertificateMode == FlightVectorTlsCertificateMode.Managed
                        ? "The server certificate chains to this connector's managed root."
                        : "The manual server certificate chains to a root trusted by the DataAgent host."));
            }
            else
            {
                steps.Add(Failed("chain", "Certificate chain", chainError));
            }

            // A connector with no registered runtime and one whose listener is stopped are treated
            // the same, and both end the run because there is nothing to probe.
            if (!runtimeRegistry.TryGet(options.ConnectorId, out var runtime)
                || !runtime.Listener.IsRunning)
            {
                steps.Add(Failed(
                    key: "listener",
                    label: "Listener and port",
                    detail: "The FlightVector connector is not currently listening. Start the connector and run the test again."));
                return FailedResult(steps, "The certificate is available, but the local listener is not running.");
            }

            steps.Add(Passed(
                key: "listener",
                label: "Listener and port",
                detail: $"The FlightVector listener reports running on local port {options.ListenerPort}."));

            try
            {
                // Cancellation is not among the caught exception types, so a cancelled probe
                // leaves TestAsync rather than being recorded as a failed step.
                var probeResult = await FlightVectorHttpsProbe.ProbeAsync(options, managedRoot, cancellationToken);
                steps.Add(Passed(
                    key: "tls",
                    label: "Real TLS negotiation",
                    detail: "Negotiated " + probeResult.TlsProtocol + " through loopback while validating the configured hostname/IP."));
                steps.Add(Passed(
                    key: "health",
                    label: "Health endpoint",
                    detail: $"GET /{options.ListenerPath}/health returned {probeResult.HttpStatusLine}."));
            }
            catch (Exception ex) when (
                ex is InvalidOperationException
                or IOException
                or SocketException
                or AuthenticationException)
            {
                // The probe throws InvalidOperationException for a non-200 status too, so a
                // completed handshake with a bad health response still marks both the tls and
                // health steps failed.
                steps.Add(Failed("tls", "Real TLS negotiation", ex.Message));
                steps.Add(Failed(
                    "health",
                    "Health endpoint",
                    "The health request was not completed because TLS negotiation failed."));
            }

            // Overall success needs every recorded step to pass, so a failed san or chain step
            // fails the result even when the probe passed.
            var success = steps.All(step => step.Success);
            return new FlightVectorHttpsTestResponse(
                success,
                success
                    ? "Local DataAgent HTTPS validation passed. A real FlightVector server POST is still required to prove remote trust, DNS/routing, firewall access, authentication, and durable delivery."
                    : "One or more local DataAgent HTTPS checks failed. Review the individual results below.",
                steps);
        }
        finally
        {
            serverCertificate.Dispose();
            managedRoot?.Dispose();
        }
    }

    /// <summary>
    /// With a managed root, trust is limited to that root and revocation is not checked. Without
    /// one, the default chain policy applies. On failure the error joins the trimmed, non-blank,
    /// distinct status messages with "; ", so two identical messages appear once. If no message is
    /// left, a generic text is used.
    /// </summary>
    private static bool BuildCertificateChain(
        X509Certificate2 serverCertificate,
        X509Certificate2? managedRoot,
        out string error)
    {
        using var chain = new X509Chain();
        if (managedRoot is not null)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(managedRoot);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        }

        if (chain.Build(serverCertificate))
        {
            error = string.Empty;
            return true;
        }

        var statusMessages = chain.ChainStatus
            .Select(status => status.StatusInformation.Trim())
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        error = statusMessages.Count == 0
            ? "The certificate chain could not be validated."
            : string.Join("; ", statusMessages);
        return false;
    }

    private static FlightVectorHttpsTestStep Passed(string key, string label, string detail)
    {
        return new FlightVectorHttpsTestStep(key, label, true, detail);
    }

    private static FlightVectorHttpsTestStep Failed(string key, string label, string detail)
    {
        return new FlightVectorHttpsTestStep(key, label, false, detail);
    }

    /// <summary>
    /// Always builds a failed response; used only for the runs that stop early.
    /// </summary>
    private static FlightVectorHttpsTestResponse FailedResult(
        IReadOnlyList<FlightVectorHttpsTestStep> steps,
        string summary)
    {
        return new FlightVectorHttpsTestResponse(false, summary, steps);
    }
}

internal static class FlightVectorHttpsProbe
{
    /// <summary>
    /// Connects to IPv4 loopback on ListenerPort instead of resolving the endpoint address.
    /// TargetHost still drives SNI and hostname validation, so the certificate is checked against
    /// the configured name without testing DNS or routing.
    /// </summary>
    public static async Task<FlightVectorHttpsProbeResult> ProbeAsync(
        FlightVectorConnectorOptions options,
        X509Certificate2? managedRoot,
        CancellationToken cancellationToken)
    {
        // Thrown as InvalidOperationException so that TestAsync catches it and records it as a TLS
        // failure.
        if (string.IsNullOrWhiteSpace(options.TlsEndpointAddress))
        {
            throw new InvalidOperationException(
                "tls_endpoint_address is required to test TLS hostname validation.");
        }

        using var client = new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(IPAddress.Loopback, options.ListenerPort, cancellationToken);
        // Disposing the SslStream also closes the underlying network stream, because
        // leaveInnerStreamOpen is false.
        await using var sslStream = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);

        // Only TLS 1.2 and TLS 1.3 are offered, so a listener limited to older protocols fails the
        // handshake.
        var authenticationOptions = new SslClientAuthenticationOptions
        {
            TargetHost = options.TlsEndpointAddress,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        };
        // The policy mirrors BuildCertificateChain: a custom root with no revocation check, so the
        // handshake and the chain step judge trust the same way.
        if (managedRoot is not null)
        {
            authenticationOptions.CertificateChainPolicy = new X509ChainPolicy
            {
                TrustMode = X509ChainTrustMode.CustomRootTrust,
                RevocationMode = X509RevocationMode.NoCheck
            };
            authenticationOptions.CertificateChainPolicy.CustomTrustStore.Add(managedRoot);
        }

        await sslStream.AuthenticateAsClientAsync(authenticationOptions, cancellationToken);
        // A handshake that ends without a server certificate is treated as a failure rather than
        // returning a null fingerprint.
        var remoteCertificateFingerprint = sslStream.RemoteCertificate?.GetCertHashString()
            ?? throw new InvalidOperationException(
                "TLS negotiation completed without a remote server certificate.");

        // An IPv6 literal is bracketed in the Host header, so "::1" with port 8443 becomes "Host:
        // [::1]:8443". Host names and IPv4 addresses are used as they are.
        var hostHeader = IPAddress.TryParse(
                             options.TlsEndpointAddress,
                             out var parsedAddress)
                         && parsedAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? "[" + options.TlsEndpointAddress + "]"
            : options.TlsEndpointAddress;
        // "Connection: close" asks the server to end the connection after the response; only the
        // status line is read.
        var request = Encoding.ASCII.GetBytes(
            $"GET /{options.ListenerPath}/health HTTP/1.1\r\n" +
            $"Host: {hostHeader}:{options.ListenerPort}\r\n" +
            "Connection: close\r\n" +
            "\r\n");
        await sslStream.WriteAsync(request, cancellationToken);
        await sslStream.FlushAsync(cancellationToken);

        // A bufferSize of -1 selects the default buffer size. leaveOpen keeps the SslStream open
        // so that its own using statement disposes it.
        using var reader = new StreamReader(
            sslStream,
            Encoding.ASCII,
            detectEncodingFromByteOrderMarks: false,
            bufferSize: -1,
            leaveOpen: true);
        var statusLine = await reader.ReadLineAsync(cancellationToken);
        // The status line only has to contain " 200 ": "HTTP/1.1 200 OK" passes, while "HTTP/1.1
        // 503 Service Unavailable" or a closed connection (null) throws.
        if (statusLine is null || !statusLine.Contains(" 200 ", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "FlightVector health endpoint returned '" + (statusLine ?? "no response") + "' after TLS negotiation.");
        }

        // SslProtocol is reported by enum name, for example "Tls13", which TestAsync puts into the
        // step detail.
        return new FlightVectorHttpsProbeResult(
            sslStream.SslProtocol.ToString(),
            statusLine,
            remoteCertificateFingerprint);
    }
}

/// <summary>
/// Holds the results of one successful probe: the negotiated protocol, the raw status line and the
/// server certificate hash.
/// </summary>
internal sealed record FlightVectorHttpsProbeResult(
    string TlsProtocol,
    string HttpStatusLine,
    string RemoteCertificateFingerprint);
