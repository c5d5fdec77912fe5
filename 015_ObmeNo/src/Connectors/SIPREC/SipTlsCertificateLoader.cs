using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace ObmeNo.Connectors.SIPREC;

/// <summary>
/// Loads an X509Certificate2 for SIP-TLS based on a SipTlsConfig.
/// </summary>
public static class SipTlsCertificateLoader
{
    /// <summary>
    /// Attempts to load the SIP-TLS certificate from the configured source.
    /// Returns true and sets <paramref name="certificate"/> on success.
    /// Returns false (and logs at Warning) on any failure — caller should fall back to plaintext.
    /// </summary>
    public static bool TryLoad(SipTlsConfig config, ILogger logger, out X509Certificate2? certificate)
    {
        certificate = null;

        // Disabled TLS counts as success with a null certificate, so callers must check the
        // certificate as well as the result before enabling TLS.
        if (!config.Enabled)
            return true;

        try
        {
            // Any source other than "file", including an empty or misspelt one, is looked up in
            // the store.
            certificate = config.CertSource.Equals("file", StringComparison.OrdinalIgnoreCase)
                ? LoadFromFile(config.CertPath, config.CertPassword, logger)
                : LoadFromStore(config.CertThumbprint, logger);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Error loading SIP-TLS certificate from source {CertSource}", config.CertSource);
            // The out value is cleared so a failed load never hands back a partly loaded
            // certificate.
            certificate = null;
            return false;
        }

        // The helpers have already logged why they returned null.
        if (certificate is null)
            return false;

        if (!certificate.HasPrivateKey)
        {
            logger.Warning("SIP-TLS certificate {Thumbprint} ({Subject}) has no accessible private key",
                certificate.Thumbprint, certificate.Subject);
            // The rejected certificate is disposed here because the caller never receives it.
            certificate.Dispose();
            certificate = null;
            return false;
        }

        // NotBefore and NotAfter are in local time, so the check uses local time as well.
        var now = System.DateTime.Now;
        if (now < certificate.NotBefore || now > certificate.NotAfter)
        {
            logger.Warning("SIP-TLS certificate {Thumbprint} ({Subject}) is not currently valid: NotBefore={NotBefore}, NotAfter={NotAfter}",
                certificate.Thumbprint, certificate.Subject, certificate.NotBefore, certificate.NotAfter);
            certificate.Dispose();
            certificate = null;
            return false;
        }

        logger.Information(
            "Loaded SIP-TLS certificate: Subject={Subject}, Thumbprint={Thumbprint}, NotAfter={NotAfter}",
            certificate.Subject, certificate.Thumbprint, certificate.NotAfter);

        return true;
    }

    // ── private helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// Finds a certificate in LocalMachine\My by thumbprint.
    /// Thumbprint may contain spaces (Windows certmgr displays them with spaces).
    /// </summary>
    private static X509Certificate2? LoadFromStore(string thumbprint, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            logger.Warning("SIP-TLS cert source is 'store' but no thumbprint was provided");
            return null;
        }

        // Windows certmgr displays thumbprints with spaces; normalise before lookup.
        var normalised = new string(thumbprint.Where(c => !char.IsWhiteSpace(c)).ToArray());

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        // validOnly is false so untrusted or expired certificates are still found; TryLoad then
        // checks the private key and the validity dates itself.
        var found = store.Certificates.Find(
            X509FindType.FindByThumbprint,
            normalised,
            validOnly: false);

        if (found.Count == 0)
        {
            logger.Warning("No certificate found in LocalMachine\\My with thumbprint {Thumbprint}", normalised);
            return null;
        }

        // Clone while store is still open; dispose the collection items separately.
        var cert = new X509Certificate2(found[0]);
        // The copy made above is independent of the collection, so every found item can be
        // disposed, including the first.
        foreach (var item in found)
            item.Dispose();

        return cert;
    }

    /// <summary>
    /// Loads a PKCS#12 (.pfx) file from disk.
    /// </summary>
    private static X509Certificate2? LoadFromFile(string path, string password, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            logger.Warning("SIP-TLS cert source is 'file' but no certificate path was provided");
            return null;
        }

        if (!System.IO.File.Exists(path))
        {
            logger.Warning("SIP-TLS certificate PFX file not found: {Path}", path);
            return null;
        }

        // MachineKeySet puts the private key in the machine key store rather than the profile of
        // the user running the service.
        return X509CertificateLoader.LoadPkcs12FromFile(path, password,
            keyStorageFlags: X509KeyStorageFlags.MachineKeySet);
    }
}
