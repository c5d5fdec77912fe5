/*
 * Loads a manually chosen HTTPS server certificate by thumbprint from the local machine personal
 * store and checks that it can serve TLS. LoadRequired normalizes the thumbprint and looks it up.
 * It wraps unexpected store errors in InvalidOperationException with setup guidance, then runs
 * ValidateUsable. If validation fails it disposes the certificate, so the caller owns the returned
 * instance only when the call succeeds. ValidateUsable checks the validity window and the enhanced
 * key usage, then confirms that an RSA or ECDSA private key can actually be opened.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObmeNo.Connectors.CAD.FlightVector;

public static class FlightVectorHttpsCertificateLoader
{
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
    private const string AnyExtendedKeyUsageOid = "2.5.29.37.0";

    public static X509Certificate2 LoadRequired(string? thumbprint, Serilog.ILogger logger, bool logSuccess = true)
    {
        // Whitespace is removed so a pasted value such as "AB CD EF" matches as "ABCDEF".
        var normalizedThumbprint = NormalizeThumbprint(thumbprint);
        if (string.IsNullOrWhiteSpace(normalizedThumbprint))
        {
            throw new InvalidOperationException(
                "FlightVector HTTPS certificate thumbprint is required. Install a server certificate with an accessible private key in LocalMachine\\My and set tls_certificate_thumbprint."
            );
        }

        X509Certificate2? certificate;
        try
        {
            certificate = LoadFromLocalMachineStore(normalizedThumbprint)
                ?? throw new InvalidOperationException(
                    $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(normalizedThumbprint)} was not found in LocalMachine\\My."
                );
        }
        catch (InvalidOperationException)
        {
            // Rethrows the not-found error unchanged, so it is not replaced by the generic
            // load-failure message below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure while reading the store is wrapped with guidance, and the original
            // exception is kept as the inner exception.
            throw new InvalidOperationException(
                $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(normalizedThumbprint)} could not be loaded from LocalMachine\\My. Verify the certificate is installed for the local computer and the DataAgent service account can read its private key.",
                ex
            );
        }

        try
        {
            // Local time is passed because the certificate's NotBefore and NotAfter are also
            // reported in local time.
            ValidateUsable(certificate, DateTime.Now);
        }
        catch
        {
            // The caller never receives the certificate on failure, so it is released here before
            // the exception propagates.
            certificate.Dispose();
            throw;
        }

        // Passing false lets a caller load the certificate without writing a log entry.
        if (logSuccess)
        {
            logger.Information(
                "Loaded FlightVector manual HTTPS certificate from LocalMachine\\My: subject={Subject}, fingerprint={Fingerprint}, expires={NotAfter}",
                certificate.Subject,
                FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint),
                certificate.NotAfter
            );
        }

        return certificate;
    }

    internal static string? NormalizeThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        return new string(thumbprint.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    internal static void ValidateUsable(X509Certificate2 certificate, DateTime now)
    {
        // Both bounds are inclusive: a certificate is accepted at exactly NotBefore or NotAfter.
        if (now < certificate.NotBefore || now > certificate.NotAfter)
        {
            throw new InvalidOperationException(
                $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint)} ({certificate.Subject}) is not currently valid. Valid from {certificate.NotBefore:O} through {certificate.NotAfter:O}."
            );
        }

        var enhancedKeyUsage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        // A certificate with no enhanced key usage extension passes; one that has the extension
        // must list server authentication or the any-purpose usage.
        if (enhancedKeyUsage != null &&
            !enhancedKeyUsage.EnhancedKeyUsages.Cast<Oid>().Any(oid => oid.Value is ServerAuthenticationOid or AnyExtendedKeyUsageOid))
        {
            throw new InvalidOperationException(
                $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint)} ({certificate.Subject}) is not valid for Server Authentication."
            );
        }

        if (!certificate.HasPrivateKey)
        {
            throw new InvalidOperationException(
                $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint)} ({certificate.Subject}) has no private key."
            );
        }

        try
        {
            // Opening the key proves the service account can read it; each key object is disposed
            // at once because only its accessibility matters.
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa != null)
            {
                return;
            }

            using var ecdsa = certificate.GetECDsaPrivateKey();
            if (ecdsa != null)
            {
                return;
            }
        }
        catch (CryptographicException ex)
        {
            // A CryptographicException while opening the key is reported as a permission problem
            // for the service account.
            throw new InvalidOperationException(
                $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint)} ({certificate.Subject}) private key is not accessible to the DataAgent service account. Grant that account Read permission through Local Computer certificate management.",
                ex
            );
        }

        // Reached when the private key is neither RSA nor ECDSA.
        throw new InvalidOperationException(
            $"FlightVector HTTPS certificate ending {FlightVectorCertificateHelpers.AbbreviateFingerprint(certificate.Thumbprint)} ({certificate.Subject}) does not have an accessible RSA or ECDSA private key."
        );
    }

    private static X509Certificate2? LoadFromLocalMachineStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false so expired or untrusted certificates are still found and then
        // rejected by ValidateUsable with a specific message.
        var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (certificates.Count == 0)
        {
            return null;
        }

        try
        {
            // A new instance is built from the first match before the finally block disposes every
            // instance the search returned.
            return new X509Certificate2(certificates[0]);
        }
        finally
        {
            foreach (var certificate in certificates)
            {
                certificate.Dispose();
            }
        }
    }
}
