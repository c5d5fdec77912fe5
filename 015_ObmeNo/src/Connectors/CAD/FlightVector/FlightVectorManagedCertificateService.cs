/*
 * Keeps one certificate-authority root and endpoint-specific server certificates for each
 * connector, creating, renewing, reporting on and exporting them through the repository. Each
 * public method first takes a per-connector semaphore. It then loads the root and validates it,
 * loads that connector's server certificates, and picks the usable one with the latest expiry that
 * matches the endpoint and chains to the root. Once server certificates exist, a missing or
 * invalid root is never replaced automatically; the operator gets an error or status instead.
 * EnsureServerCertificateAsync hands ownership of the root and the chosen leaf to the returned
 * result and disposes every other loaded certificate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed class FlightVectorManagedCertificateService
{
    private readonly IFlightVectorManagedCertificateRepository _repository;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// One semaphore per connector id, created on first use and never removed. Calls for the same
    /// connector run one at a time, while different connectors proceed in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _connectorLocks = new();
    private readonly ILogger _logger;

    public FlightVectorManagedCertificateService(
        IFlightVectorManagedCertificateRepository repository,
        TimeProvider timeProvider,
        ILogger logger)
    {
        _repository = repository;
        _timeProvider = timeProvider;
        _logger = logger.ForContext<FlightVectorManagedCertificateService>();
    }

    /// <summary>
    /// The caller owns the returned result and must dispose it. Throws
    /// PlatformNotSupportedException when the repository is unsupported, and
    /// InvalidOperationException when the root is unusable or too close to expiry.
    /// </summary>
    public async Task<FlightVectorManagedCertificateResult> EnsureServerCertificateAsync(
        int connectorId,
        string endpointAddress,
        bool forceRenewal = false,
        CancellationToken cancellationToken = default)
    {
        if (!_repository.IsSupported)
        {
            throw new PlatformNotSupportedException("FlightVector managed certificates are supported only on Windows DataAgent installations.");
        }

        // The normalized address is the form that is matched against loaded certificates and
        // passed on when a new certificate is issued.
        var normalizedAddress = FlightVectorCertificateHelpers.NormalizeEndpointAddress(endpointAddress);
        var connectorLock = _connectorLocks.GetOrAdd(connectorId, static _ => new SemaphoreSlim(1, 1));
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not acquire.
        await connectorLock.WaitAsync(cancellationToken);
        try
        {
            return EnsureServerCertificate(connectorId, normalizedAddress, forceRenewal);
        }
        finally
        {
            connectorLock.Release();
        }
    }

    /// <summary>
    /// Read-only counterpart of EnsureServerCertificateAsync: it only loads and checks, never
    /// creates or deletes. It reports an unsupported platform as a status instead of throwing.
    /// </summary>
    public async Task<FlightVectorManagedCertificateStatus> GetStatusAsync(
        int connectorId,
        string endpointAddress,
        CancellationToken cancellationToken = default)
    {
        if (!_repository.IsSupported)
        {
            return FlightVectorManagedCertificateStatus.Unsupported();
        }

        var normalizedAddress = FlightVectorCertificateHelpers.NormalizeEndpointAddress(endpointAddress);
        var connectorLock = _connectorLocks.GetOrAdd(connectorId, static _ => new SemaphoreSlim(1, 1));
        await connectorLock.WaitAsync(cancellationToken);
        try
        {
            // The root and every loaded server certificate are disposed before this method
            // returns, including the certificate passed to CreateReady.
            using var root = _repository.LoadRoot(connectorId);
            if (root is null)
            {
                // A missing root is reported rather than recreated. If server certificates still
                // exist, the message explains why the root cannot be replaced automatically.
                return _repository.HasManagedServerCertificates(connectorId)
                    ? FlightVectorManagedCertificateStatus.NotPrepared("The managed root certificate is missing while managed server certificates still exist. The root will not be replaced automatically because the FlightVector server trust must be migrated explicitly.")
                    : FlightVectorManagedCertificateStatus.NotPrepared("No managed certificate has been generated yet.");
            }

            try
            {
                // Validation failures become a NotReady status carrying the root's abbreviated
                // fingerprint and expiry, instead of an exception.
                ValidateRoot(root, _timeProvider.GetUtcNow());
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException)
            {
                return FlightVectorManagedCertificateStatus.NotReady(ex.Message, FlightVectorCertificateHelpers.AbbreviateFingerprint(root.Thumbprint), root.NotAfter.ToUniversalTime());
            }

            var serverCertificates = _repository.LoadServerCertificates(connectorId, root);
            try
            {
                var now = _timeProvider.GetUtcNow();
                var certificate = SelectCurrentCertificate(serverCertificates, normalizedAddress, root, now);
                return certificate is null
                    ? FlightVectorManagedCertificateStatus.NotReady("The managed root exists, but no usable server certificate matches the configured endpoint address.", FlightVectorCertificateHelpers.AbbreviateFingerprint(root.Thumbprint), root.NotAfter.ToUniversalTime())
                    : FlightVectorManagedCertificateStatus.CreateReady(certificate, root, normalizedAddress, IsRenewalDue(certificate, now));
            }
            finally
            {
                foreach (var certificate in serverCertificates)
                {
                    certificate.Dispose();
                }
            }
        }
        finally
        {
            connectorLock.Release();
        }
    }

    /// <summary>
    /// Returns only the public root certificate: X509ContentType.Cert exports no private key. The
    /// root is validated first, so an expired root or one with an inaccessible key fails here.
    /// </summary>
    public async Task<byte[]> ExportTrustedRootCertificateAsync(
        int connectorId,
        CancellationToken cancellationToken = default)
    {
        if (!_repository.IsSupported)
        {
            throw new PlatformNotSupportedException("FlightVector managed certificates are supported only on Windows DataAgent installations.");
        }

        var connectorLock = _connectorLocks.GetOrAdd(connectorId, static _ => new SemaphoreSlim(1, 1));
        await connectorLock.WaitAsync(cancellationToken);
        try
        {
            // Export never creates a root; EnsureServerCertificateAsync has to run first.
            using var root = _repository.LoadRoot(connectorId) ?? throw new InvalidOperationException("Prepare the managed FlightVector certificate before downloading its trusted root.");
            ValidateRoot(root, _timeProvider.GetUtcNow());
            return root.Export(X509ContentType.Cert);
        }
        finally
        {
            connectorLock.Release();
        }
    }

    /// <summary>
    /// Runs under the connector lock held by EnsureServerCertificateAsync. A single now is used for
    /// every time comparison, so selection, renewal and cleanup all agree on the same instant.
    /// </summary>
    private FlightVectorManagedCertificateResult EnsureServerCertificate(int connectorId, string endpointAddress, bool forceRenewal)
    {
        var now = _timeProvider.GetUtcNow();
        var rootCreated = false;
        var root = _repository.LoadRoot(connectorId);
        if (root is null)
        {
            if (_repository.HasManagedServerCertificates(connectorId))
            {
                throw new InvalidOperationException("The FlightVector managed root certificate is missing while managed server certificates still exist. The root will not be replaced automatically because the FlightVector server trust must be migrated explicitly.");
            }

            // NotBefore is set five minutes in the past, giving tolerance to peers whose clocks
            // run slightly behind.
            root = _repository.CreateRoot(connectorId, now.AddMinutes(-5), now.AddYears(FlightVectorConnectorDefaults.RootCertificateLifetimeYears));
            rootCreated = true;
            _logger.Information(
                "Created FlightVector managed root certificate for connector {ConnectorId}; fingerprint={RootFingerprint}, expires={RootNotAfter}",
                connectorId,
                FlightVectorCertificateHelpers.AbbreviateFingerprint(root.Thumbprint),
                root.NotAfter);
        }

        // A freshly created root is validated too. If validation fails, nothing owns the root yet,
        // so it is disposed before rethrowing.
        try
        {
            ValidateRoot(root, now);
        }
        catch
        {
            root.Dispose();
            throw;
        }

        // Until the result is built, this method owns every loaded certificate and, once issued,
        // the new one.
        var certificates = _repository.LoadServerCertificates(connectorId, root);
        X509Certificate2? current = null;
        try
        {
            current = SelectCurrentCertificate(certificates, endpointAddress, root, now);
            // Reasons are checked in order: forced renewal, then no usable certificate (none
            // exists, or none matches the current endpoint), then expiry within the renewal
            // window. A null reason keeps the selected certificate.
            var renewalReason = GetRenewalReason(current, forceRenewal, now);
            var renewed = renewalReason is not null;
            if (renewed)
            {
                // The leaf lifetime is capped one day before the root expires. Example: if the
                // root expires in 30 days and the configured lifetime is longer, the leaf gets 29
                // days.
                var notAfter = Min(now.AddDays(FlightVectorConnectorDefaults.ServerCertificateLifetimeDays), new DateTimeOffset(root.NotAfter.ToUniversalTime()).AddDays(-1));
                // A leaf whose expiry already falls inside the renewal window would be due for
                // renewal immediately. Issuing stops here so that the root has to be migrated.
                if (notAfter <= now.AddDays(FlightVectorConnectorDefaults.CertificateRenewalWindowDays))
                {
                    throw new InvalidOperationException("The FlightVector managed root is too close to expiration to issue another server certificate. Replace the root through an explicit trust migration before it expires.");
                }

                // The new certificate is not in the loaded list, so the catch below disposes it
                // separately.
                current = _repository.CreateServerCertificate(
                    connectorId,
                    endpointAddress,
                    root,
                    now.AddMinutes(-5),
                    notAfter);
                _logger.Information(
                    "Issued FlightVector managed server certificate for connector {ConnectorId}; reason={RenewalReason}, endpoint={EndpointAddress}, fingerprint={LeafFingerprint}, expires={LeafNotAfter}",
                    connectorId,
                    renewalReason,
                    endpointAddress,
                    FlightVectorCertificateHelpers.AbbreviateFingerprint(current.Thumbprint),
                    current.NotAfter);
            }

            if (current is null)
                throw new InvalidOperationException("FlightVector managed certificate selection did not produce a usable server certificate.");
            // Cleanup runs before the method returns, so it may delete older certificates from the
            // store while their loaded objects are still disposed below.
            CleanupSupersededCertificates(connectorId, current, certificates, now);
            var activeThumbprint = current.Thumbprint;
            // When the active certificate came from the loaded list, that instance is returned and
            // all the others are disposed. After renewal, no loaded thumbprint matches, so the
            // newly issued certificate stays as current.
            var returnedCertificate = certificates.FirstOrDefault(certificate => string.Equals(certificate.Thumbprint, activeThumbprint, StringComparison.OrdinalIgnoreCase));
            foreach (var certificate in certificates.Where(certificate => !ReferenceEquals(certificate, returnedCertificate)))
            {
                certificate.Dispose();
            }

            if (returnedCertificate is not null)
            {
                current = returnedCertificate;
            }
            return new FlightVectorManagedCertificateResult(root, current, rootCreated, renewed, renewalReason);
        }
        catch
        {
            foreach (var certificate in certificates)
            {
                certificate.Dispose();
            }

            // The loaded certificates were disposed just above. Current is disposed only when it
            // is not one of them, which is the case for a newly issued certificate.
            if (current is not null && !certificates.Contains(current))
            {
                current.Dispose();
            }

            root.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Older certificates are kept until the retention period, counted from the active
    /// certificate's NotBefore, has passed. Right after a renewal, NotBefore is now minus five
    /// minutes, so with a positive retention nothing is deleted on that call. After retention,
    /// every other loaded certificate is deleted, including ones for other endpoints or unusable
    /// ones.
    /// </summary>
    private void CleanupSupersededCertificates(
        int connectorId,
        X509Certificate2 activeCertificate,
        IReadOnlyList<X509Certificate2> certificates,
        DateTimeOffset now)
    {
        if (now < new DateTimeOffset(activeCertificate.NotBefore.ToUniversalTime()).AddDays(FlightVectorConnectorDefaults.PreviousCertificateRetentionDays))
        {
            return;
        }

        foreach (var certificate in certificates.Where(certificate => !string.Equals(certificate.Thumbprint, activeCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase)))
        {
            _repository.DeleteServerCertificate(connectorId, certificate);
            _logger.Information(
                "Removed superseded FlightVector server certificate for connector {ConnectorId}; fingerprint={LeafFingerprint}",
                connectorId,
                FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint));
        }
    }

    /// <summary>
    /// Returns null for an empty input or when no certificate is usable. Among usable ones, the
    /// latest NotAfter wins.
    /// </summary>
    private static X509Certificate2? SelectCurrentCertificate(
        IEnumerable<X509Certificate2> certificates,
        string endpointAddress,
        X509Certificate2 rootCertificate,
        DateTimeOffset now) =>
        certificates
            .Where(certificate => IsUsableServerCertificate(certificate, endpointAddress, rootCertificate, now))
            .OrderByDescending(certificate => certificate.NotAfter)
            .FirstOrDefault();

    private static bool IsUsableServerCertificate(
        X509Certificate2 certificate,
        string endpointAddress,
        X509Certificate2 rootCertificate,
        DateTimeOffset now)
    {
        try
        {
            // Only InvalidOperationException from the loader or the endpoint check counts as
            // "unusable". Any other exception propagates to the caller.
            FlightVectorHttpsCertificateLoader.ValidateUsable(certificate, now.LocalDateTime);
            return FlightVectorCertificateHelpers.MatchesEndpointAddress(certificate, endpointAddress)
                && ChainsToRoot(certificate, rootCertificate, now);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the chain with the managed root as the only trust anchor, with revocation checking
    /// off, evaluated at now.
    /// </summary>
    private static bool ChainsToRoot(X509Certificate2 certificate, X509Certificate2 rootCertificate, DateTimeOffset now)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(rootCertificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = now.UtcDateTime;
        if (!chain.Build(certificate))
        {
            return false;
        }

        // The chain's last element is its anchor. Its thumbprint must equal the managed root's, so
        // a leaf that chains to some other root does not count.
        var rootInChain = chain.ChainElements[^1].Certificate;
        return string.Equals(rootInChain.Thumbprint, rootCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Inclusive bound: a certificate expiring exactly at the end of the renewal window is already
    /// due.
    /// </summary>
    private static bool IsRenewalDue(X509Certificate2 certificate, DateTimeOffset now) =>
        new DateTimeOffset(certificate.NotAfter.ToUniversalTime()) <= now.AddDays(FlightVectorConnectorDefaults.CertificateRenewalWindowDays);

    private static string? GetRenewalReason(X509Certificate2? certificate, bool forceRenewal, DateTimeOffset now)
    {
        if (forceRenewal)
            return "operator_request";
        if (certificate is null)
            return "missing_or_endpoint_changed";
        return IsRenewalDue(certificate, now) ? "expiration_window" : null;
    }

    /// <summary>
    /// Throws InvalidOperationException if the root is not a CA, is outside its validity period,
    /// lacks a private key, or has an RSA key that cannot be opened. Key access errors are wrapped
    /// with the original as inner exception.
    /// </summary>
    private static void ValidateRoot(X509Certificate2 root, DateTimeOffset now)
    {
        var basicConstraints = root.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
        if (basicConstraints is null || !basicConstraints.CertificateAuthority)
        {
            throw new InvalidOperationException("The FlightVector managed root certificate in LocalMachine\\My is not a certificate authority. It will not be replaced automatically.");
        }

        if (now < new DateTimeOffset(root.NotBefore.ToUniversalTime()) || now > new DateTimeOffset(root.NotAfter.ToUniversalTime()))
        {
            throw new InvalidOperationException("The FlightVector managed root certificate is not currently valid. It will not be replaced automatically because FlightVector trust must be migrated explicitly.");
        }

        if (!root.HasPrivateKey)
        {
            throw new InvalidOperationException("The FlightVector managed root certificate has no private key. It will not be replaced automatically.");
        }

        try
        {
            // The key is opened only to prove it is accessible and is disposed right away.
            using var privateKey = root.GetRSAPrivateKey();
            if (privateKey is null)
            {
                throw new InvalidOperationException("The FlightVector managed root certificate does not have an accessible RSA private key.");
            }
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new InvalidOperationException("The FlightVector managed root private key is not accessible to the DataAgent service account.", ex);
        }
    }

    /// <summary>
    /// On equal values, the first argument is returned.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset first, DateTimeOffset second) => first <= second ? first : second;
}

/// <summary>
/// Owns both certificates. Dispose always disposes the root, and disposes the server certificate
/// only if it has not been taken.
/// </summary>
public sealed class FlightVectorManagedCertificateResult : IDisposable
{
    private bool _serverCertificateTaken;

    public FlightVectorManagedCertificateResult(X509Certificate2 rootCertificate, X509Certificate2 serverCertificate, bool rootCreated, bool renewed, string? renewalReason)
    {
        RootCertificate = rootCertificate;
        ServerCertificate = serverCertificate;
        RootCreated = rootCreated;
        Renewed = renewed;
        RenewalReason = renewalReason;
    }

    public X509Certificate2 RootCertificate { get; }

    public X509Certificate2 ServerCertificate { get; }

    public bool RootCreated { get; }

    public bool Renewed { get; }

    public string? RenewalReason { get; }

    /// <summary>
    /// Transfers ownership of the server certificate to the caller, so Dispose skips it afterwards.
    /// It can succeed only once; a second call throws.
    /// </summary>
    public X509Certificate2 TakeServerCertificate()
    {
        if (_serverCertificateTaken)
        {
            throw new InvalidOperationException("The managed server certificate has already been taken.");
        }

        _serverCertificateTaken = true;
        return ServerCertificate;
    }

    public void Dispose()
    {
        RootCertificate.Dispose();
        if (!_serverCertificateTaken)
        {
            ServerCertificate.Dispose();
        }
    }
}
