/*
 * Sorts a configured client certificate into a status record with one of these State values:
 * unavailable, expired, not_yet_valid, invalid_usage, private_key_unavailable, ready or expiring.
 * Each state carries a message for the user. The public Inspect loads the certificate from the
 * endpoint options, disposes it afterwards, and passes it to the internal overload, which takes an
 * explicit time so the date checks can run against a fixed clock. Checks run in a fixed order and
 * the first failure wins: validity dates, usage extensions, a private-key signing test, then days
 * remaining.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObmeNo.Configuration;

namespace ObmeNo.Capture;

public sealed record EnterpriseCertificateStatus(
    string State,
    string? Thumbprint,
    DateTimeOffset? ExpiresAt,
    int? DaysRemaining,
    string Message);

/// <summary>
/// Performs local checks on a client certificate. TLS trust remains enterprise-managed.
/// </summary>
public static class CaptureEnterpriseCertificate
{
    /// <summary>
    /// A load failure and a null certificate both become "unavailable" with no thumbprint or dates,
    /// because nothing could be read.
    /// </summary>
    public static EnterpriseCertificateStatus Inspect(CaptureEndpointOptions endpoint)
    {
        if (!CaptureClientCertificateLoader.TryLoad(
                endpoint,
                Serilog.Log.Logger,
                out var certificate) || certificate is null)
            return new(
                "unavailable",
                null,
                null,
                null,
                "The service cannot load this certificate. Check its source, password and service-account permissions.");
        // The using block disposes the loaded certificate once the status record has been built.
        using (certificate)
            return Inspect(certificate, DateTimeOffset.UtcNow);
    }

    internal static EnterpriseCertificateStatus Inspect(X509Certificate2 certificate, DateTimeOffset now)
    {
        var expires = new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
        // Whole days left, rounded down. A certificate expiring in 10.5 days gives 10, and one
        // that expired 1.2 days ago gives -2, so expired certificates report a negative
        // DaysRemaining.
        var days = (int)Math.Floor((expires - now).TotalDays);
        // A certificate whose NotAfter equals now already counts as expired.
        if (expires <= now)
            return new EnterpriseCertificateStatus(
                "expired",
                certificate.Thumbprint,
                expires,
                days,
                "This certificate has expired. Renew it through your enterprise PKI and save the replacement here.");
        if (certificate.NotBefore.ToUniversalTime() > now.UtcDateTime)
            return new EnterpriseCertificateStatus(
                "not_yet_valid",
                certificate.Thumbprint,
                expires,
                days,
                "This certificate is not yet valid. Check the computer clock and certificate dates.");
        var extendedUsage = certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .FirstOrDefault();
        // A certificate with no enhanced key usage extension passes this check. When the extension
        // is present, it must list client authentication or the any-purpose usage.
        if (extendedUsage is not null && !extendedUsage.EnhancedKeyUsages.Cast<Oid>().Any(oid =>
                oid.Value is "1.3.6.1.5.5.7.3.2" or "2.5.29.37.0"))
            return new EnterpriseCertificateStatus(
                "invalid_usage",
                certificate.Thumbprint,
                expires,
                days,
                "Choose a certificate permitted for TLS client authentication.");
        if (certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority))
            return new EnterpriseCertificateStatus(
                "invalid_usage",
                certificate.Thumbprint,
                expires,
                days,
                "Choose a client certificate, not a certificate authority.");
        // A key usage extension, when present, must include DigitalSignature. Certificates without
        // one pass this check.
        if (certificate.Extensions.OfType<X509KeyUsageExtension>()
                .Any(x => !x.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature)))
            return new EnterpriseCertificateStatus(
                "invalid_usage",
                certificate.Thumbprint,
                expires,
                days,
                "Choose a client certificate permitted for digital signatures.");
        try
        {
            // Signing a 32-byte zero buffer shows that this process can actually use the private
            // key, not just that the certificate refers to one. RSA is tried before ECDSA.
            using var rsa = certificate.GetRSAPrivateKey();
            using var ecdsa = certificate.GetECDsaPrivateKey();
            if (rsa is not null)
                rsa.SignData(new byte[32], System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            else if (ecdsa is not null)
                ecdsa.SignData(new byte[32], System.Security.Cryptography.HashAlgorithmName.SHA256);
            else
                return new EnterpriseCertificateStatus(
                    "private_key_unavailable", certificate.Thumbprint, expires, days,
                    "The service cannot use this certificate's private key.");
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or
                                    UnauthorizedAccessException)
        {
            // Only cryptographic and access-denied failures are caught here, and any other
            // exception propagates out of Inspect.
            return new EnterpriseCertificateStatus(
                "private_key_unavailable",
                certificate.Thumbprint,
                expires,
                days,
                "Grant the DataAgent service account access to the certificate's private key.");
        }
        // More than 60 whole days counts as ready, while exactly 60 falls through to expiring.
        if (days > 60)
            return new EnterpriseCertificateStatus(
                "ready",
                certificate.Thumbprint,
                expires,
                days,
                "The local client certificate is usable. Enterprise PKI owns renewal; server trust and delivery are checked separately.");
        // The message depends on days left: 5 gives the immediate warning, 20 the 30-day notice
        // and 45 the 60-day reminder.
        return new EnterpriseCertificateStatus("expiring", certificate.Thumbprint, expires, days,
            days <= 7 ? "Renew through enterprise PKI immediately to prevent interruption." :
            days <= 30 ? "Renew through enterprise PKI now; this certificate expires within 30 days." :
            "Schedule enterprise renewal; this certificate expires within 60 days.");
    }
}
