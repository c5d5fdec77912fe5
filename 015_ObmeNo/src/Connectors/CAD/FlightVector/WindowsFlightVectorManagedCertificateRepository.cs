/*
 * Keeps a connector's managed root and server certificates in the LocalMachine\My store on
 * Windows, each backed by a persisted, non-exportable CNG machine key. Creation goes through
 * CreateAndPersist: it makes the key, builds the certificate, adds it to the store, then reloads
 * it from the store by thumbprint. If any step fails, it undoes what was done. Lookups copy every
 * certificate out of the store and dispose the copies they do not return. Certificates that are
 * returned belong to the caller. A server certificate counts as managed if its friendly name or
 * its private key's name carries the connector id, and deletion removes both the store entry and
 * that key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed class WindowsFlightVectorManagedCertificateRepository : IFlightVectorManagedCertificateRepository
{
    /// <summary>
    /// Key names take the form prefix.connectorId.role.guid; GetManagedKeyName matches on the part
    /// up to and including the role's trailing dot.
    /// </summary>
    private const string KeyNamePrefix = "SolleVia.DataAgent.FlightVector";

    public bool IsSupported => OperatingSystem.IsWindows();

    public X509Certificate2 LoadRoot(int connectorId)
    {
        ThrowIfUnsupported();
        var subject = new X500DistinguishedName(FlightVectorCertificateHelpers.RootSubject(connectorId));
        var certificates = LoadAllFromPersonalStore();
        // Subjects are compared as raw DER bytes, and the certificate with the earliest NotBefore
        // wins when several share the subject.
        var root = certificates
            .Where(certificate => certificate.SubjectName.RawData.AsSpan().SequenceEqual(subject.RawData))
            .OrderBy(certificate => certificate.NotBefore)
            .FirstOrDefault();
        // Every store copy except the one returned is disposed here, so the caller owns only the
        // result.
        foreach (var certificate in certificates.Where(certificate => !ReferenceEquals(certificate, root)))
        {
            certificate.Dispose();
        }
        return root;
    }

    public bool HasManagedServerCertificates(int connectorId)
    {
        ThrowIfUnsupported();
        // For connector 7 this is "... 7 Server (", which also keeps connector 71's names from
        // matching.
        var friendlyNamePrefix = $"SolleVia FlightVector {connectorId} Server (";
        var certificates = LoadAllFromPersonalStore();
        try
        {
            return certificates.Any(certificate =>
                certificate.FriendlyName.StartsWith(friendlyNamePrefix, StringComparison.Ordinal) ||
                (OperatingSystem.IsWindows() && GetManagedKeyName(certificate, connectorId, "Leaf") is not null));
        }
        finally
        {
            foreach (var certificate in certificates) certificate.Dispose();
        }
    }

    public IReadOnlyList<X509Certificate2> LoadServerCertificates(int connectorId, X509Certificate2 rootCertificate)
    {
        ThrowIfUnsupported();
        var all = LoadAllFromPersonalStore();
        // A match is any certificate issued under the root's subject bytes, apart from the root
        // itself, which is excluded by thumbprint. The caller owns and must dispose the returned
        // list.
        var matches = all.Where(certificate =>
            !string.Equals(certificate.Thumbprint, rootCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase) &&
            certificate.IssuerName.RawData.AsSpan().SequenceEqual(rootCertificate.SubjectName.RawData)).ToList();
        foreach (var certificate in all.Except(matches)) certificate.Dispose();
        return matches;
    }

    public X509Certificate2 CreateRoot(int connectorId, DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("FlightVector managed certificates are supported only on Windows DataAgent installations.");
        }
        // The GUID in N format is 32 hex digits with no separators, so each call gets a new key
        // container name.
        var keyName = $"{KeyNamePrefix}.{connectorId}.Root.{Guid.NewGuid():N}";
        return CreateAndPersist(
            keyName,
            3072,
            $"SolleVia FlightVector {connectorId} Managed Root",
            privateKey => FlightVectorCertificateFactory.CreateRoot(connectorId, privateKey, notBefore, notAfter));
    }

    public X509Certificate2 CreateServerCertificate(
        int connectorId,
        string endpointAddress,
        X509Certificate2 rootCertificate,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("FlightVector managed certificates are supported only on Windows DataAgent installations.");
        }
        var keyName = $"{KeyNamePrefix}.{connectorId}.Leaf.{Guid.NewGuid():N}";
        return CreateAndPersist(
            keyName,
            2048,
            $"SolleVia FlightVector {connectorId} Server ({endpointAddress})",
            privateKey => FlightVectorCertificateFactory.CreateServerCertificate(endpointAddress, privateKey, rootCertificate, notBefore, notAfter));
    }

    public void DeleteServerCertificate(int connectorId, X509Certificate2 certificate)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("FlightVector managed certificates are supported only on Windows DataAgent installations.");
        }

        // The key name is read from the certificate before its store entry is removed. If the
        // certificate has no managed Leaf key, only the store entry goes.
        var keyName = GetManagedKeyName(certificate, connectorId, "Leaf");
        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            var matches = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, validOnly: false);
            try
            {
                // Every store entry with this thumbprint is removed, not just the first one.
                foreach (var match in matches) store.Remove(match);
            }
            finally
            {
                foreach (var match in matches) match.Dispose();
            }
        }

        if (!string.IsNullOrWhiteSpace(keyName))
        {
            DeleteMachineKey(keyName);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static X509Certificate2 CreateAndPersist(
        string keyName,
        int keySize,
        string friendlyName,
        Func<RSA, X509Certificate2> createCertificate)
    {
        CngKey? key = null;
        string? thumbprint = null;
        var added = false;
        try
        {
            // The key is persisted as soon as it is created, so from this line on the catch block
            // must delete it if a later step fails.
            key = CreateMachineKey(keyName, keySize);
            using var rsa = new RSACng(key);
            // The locally built certificate is disposed on exit; the caller gets a fresh copy from
            // the store instead.
            using var certificate = createCertificate(rsa);
            certificate.FriendlyName = friendlyName;
            thumbprint = certificate.Thumbprint;

            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                // This flag tells the catch block whether a store entry exists that needs
                // removing.
                added = true;
            }
            // Reloading by thumbprint returns the instance as stored in LocalMachine\My, with its
            // friendly name and key link.
            return LoadByThumbprint(certificate.Thumbprint) ??
                throw new InvalidOperationException("The managed FlightVector certificate was added to LocalMachine\\My but could not be reloaded.");
        }
        catch
        {
            if (added && thumbprint is not null)
            {
                // A failed removal is ignored so that key deletion still runs and the original
                // exception is rethrown.
                try { RemoveCertificateByThumbprint(thumbprint); }
                catch (CryptographicException) { }
            }
            DeleteMachineKey(keyName);
            throw;
        }
        finally
        {
            // Disposing the handle closes it but leaves the persisted key in place for the stored
            // certificate.
            key?.Dispose();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static CngKey CreateMachineKey(string keyName, int keySize)
    {
        // The key is a machine-wide key in the software key storage provider, cannot be exported
        // and may only sign.
        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        };
        // Length is passed as the BitConverter bytes of the bit count, such as 3072 for a root or
        // 2048 for a leaf.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(keySize), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? GetManagedKeyName(X509Certificate2 certificate, int connectorId, string role)
    {
        try
        {
            // If there is no RSA private key, or it is not CNG-backed, the pattern check fails and
            // null is returned.
            using var privateKey = certificate.GetRSAPrivateKey();
            if (privateKey is not RSACng rsaCng) return null;
            var keyName = rsaCng.Key.KeyName;
            var expectedPrefix = $"{KeyNamePrefix}.{connectorId}.{role}.";
            return keyName?.StartsWith(expectedPrefix, StringComparison.Ordinal) == true ? keyName : null;
        }
        catch (CryptographicException)
        {
            // A key that cannot be read is treated as not managed, not as an error.
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void DeleteMachineKey(string keyName)
    {
        try
        {
            using var key = CngKey.Open(
                keyName,
                CngProvider.MicrosoftSoftwareKeyStorageProvider,
                CngKeyOpenOptions.MachineKey);
            // Delete removes the persisted key; a key that is missing or cannot be opened is
            // silently skipped.
            key.Delete();
        }
        catch (CryptographicException) { }
    }

    private static X509Certificate2? LoadByThumbprint(string thumbprint)
    {
        var all = LoadAllFromPersonalStore();
        // The comparison ignores case, so the same thumbprint matches in either case.
        var match = all.FirstOrDefault(certificate => string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        foreach (var certificate in all.Where(certificate => !ReferenceEquals(certificate, match))) certificate.Dispose();
        return match;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RemoveCertificateByThumbprint(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        try
        {
            foreach (var match in matches) store.Remove(match);
        }
        finally
        {
            foreach (var match in matches) match.Dispose();
        }
    }

    private static List<X509Certificate2> LoadAllFromPersonalStore()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Each certificate is copied so it stays usable after the store closes; the caller must
        // dispose every copy it does not keep.
        return store.Certificates
            .Select(certificate => new X509Certificate2(certificate))
            .ToList();
    }

    private static void ThrowIfUnsupported()
    {
        if (!OperatingSystem.IsWindows())
        {
            ThrowUnsupported();
        }
    }

    /// <summary>
    /// DoesNotReturn tells flow analysis that control never comes back from this call.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void ThrowUnsupported()
    {
        throw new PlatformNotSupportedException("FlightVector managed certificates are supported only on Windows DataAgent installations.");
    }
}
