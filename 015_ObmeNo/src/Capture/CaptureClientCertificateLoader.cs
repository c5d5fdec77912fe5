/*
 * Gets the optional client certificate for one capture endpoint, either from the LocalMachine
 * personal store by thumbprint or from a PFX file. A configured thumbprint takes precedence over a
 * PFX path. A missing certificate, an unusable certificate or an exception yields false after a
 * warning is logged. When neither source is configured, the result is true with a null
 * certificate.
 */
using System.Security.Cryptography.X509Certificates;
using Serilog;
using ObmeNo.Configuration;

namespace ObmeNo.Capture;

/// <summary>
/// Resolves a capture endpoint's client certificate, either from the local machine
/// certificate store (by thumbprint) or from a PFX file on disk.
/// </summary>
public static class CaptureClientCertificateLoader
{
    /// <summary>
    /// On success the caller owns the returned certificate.
    /// </summary>
    public static bool TryLoad(CaptureEndpointOptions endpoint, ILogger logger, out X509Certificate2? certificate)
    {
        certificate = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(endpoint.ClientCertThumbprint))
            {
                certificate = LoadFromStore(endpoint.ClientCertThumbprint, logger);
                return certificate is not null;
            }

            if (!string.IsNullOrWhiteSpace(endpoint.ClientCertPfxPath))
            {
                certificate = LoadFromFile(endpoint.ClientCertPfxPath, endpoint.ClientCertPfxPassword, logger);
                return certificate is not null;
            }

            // No certificate configured — connect without one.
            return true;
        }
        catch (Exception exception)
        {
            // The log names the endpoint through CaptureEndpointIdentity rather than the raw
            // endpoint value.
            logger.Warning(exception, "Failed to load capture client certificate for endpoint {Endpoint}",
                CaptureEndpointIdentity.GetIdentity(endpoint.Endpoint));
            certificate = null;
            return false;
        }
    }

    private static X509Certificate2? LoadFromStore(string thumbprint, ILogger logger)
    {
        // Thumbprints are often shown in groups separated by spaces; strip whitespace before matching.
        var normalized = new string(thumbprint.Where(c => !char.IsWhiteSpace(c)).ToArray());
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Because validOnly is false, expired or untrusted certificates also match.
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, validOnly: false);
        if (found.Count == 0)
        {
            logger.Warning("No capture client certificate found in LocalMachine\\My with thumbprint {Thumbprint}", normalized);
            return null;
        }

        // The first match is copied and then every found entry is disposed, found[0] included, so
        // only the copy stays alive for the caller.
        var c = new X509Certificate2(found[0]);
        foreach (var other in found) other.Dispose();
        if (!c.HasPrivateKey)
        {
            logger.Warning("Capture client certificate {Thumbprint} ({Subject}) has no accessible private key",
                c.Thumbprint, c.Subject);
            c.Dispose();
            return null;
        }
        return c;
    }

    private static X509Certificate2? LoadFromFile(string path, string password, ILogger logger)
    {
        if (!File.Exists(path))
        {
            logger.Warning("Capture client certificate PFX file not found: {Path}", path);
            return null;
        }
        // MachineKeySet puts the private key in the machine key store instead of the current
        // user's store.
        return X509CertificateLoader.LoadPkcs12FromFile(
            path, password, X509KeyStorageFlags.MachineKeySet);
    }
}
