/*
 * Issues and manages pairing certificates in the Windows local machine personal store.
 * CreateIssuer makes a ten-year self-signed certificate authority, and CreateLeaf makes a leaf
 * signed by a given issuer. Both build their request through Request, take a fresh non-exportable
 * machine RSA key from CreateKey, and store the result through Persist, which reloads it via Load.
 * Load proves the private key works with a test signature, so a certificate is returned only once
 * its key can sign. DeleteOwned removes a certificate and its key only when the key name carries
 * the prefix that CreateKey gives.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolleVia.Capture.Pairing;

public sealed class WindowsPairingCertificates : IPairingCertificates
{
    /// <summary>
    /// Used as the options of the security-descriptor property in CreateKey.
    /// </summary>
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

    /// <summary>
    /// Removes each store certificate matching the thumbprint together with its CNG key. A match
    /// with no RSA key, a non-CNG key, or a key name without the CreateKey prefix throws
    /// unowned_key. When nothing matches, nothing is removed.
    /// </summary>
    public void DeleteOwned(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint,
                     false))
            using (certificate)
            {
                using var key = certificate.GetRSAPrivateKey();
                if (key is not RSACng cng ||
                    cng.Key.KeyName?.StartsWith("SolleVia-CapturePairing-",
                        StringComparison.Ordinal) != true)
                    throw new PairingException("unowned_key",
                        "Cleanup refused to delete a certificate not created by managed pairing.");

                store.Remove(certificate);
                cng.Key.Delete();
            }
    }

    /// <summary>
    /// Returns the first matching certificate that has a private key, and fails with
    /// key_unavailable when no match has one.
    /// </summary>
    public X509Certificate2 Load(string thumbprint)
    {
        if (!OperatingSystem.IsWindows())
            throw ProtectedSetupFile<object>.WindowsRequired();

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var certificate = store.Certificates
            .Find(X509FindType.FindByThumbprint, thumbprint, false)
            .Cast<X509Certificate2>().FirstOrDefault(static c => c.HasPrivateKey);
        if (certificate is null)
            throw new PairingException("key_unavailable",
                "The service cannot access its certificate key. Restore key permissions or use approved re-pairing.");

        using var key = certificate.GetRSAPrivateKey() ??
                        throw new CryptographicException("An RSA private key is required.");
        // Signing one byte forces the key to be opened, so missing key permissions fail here
        // rather than at first real use; the signature is discarded.
        key.SignData([1], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return certificate;
    }

    public X509Certificate2 CreateIssuer(string application, Guid id, DateTimeOffset now)
    {
        // Checked before the key exists, so a store that cannot be opened for writing leaves no
        // orphan machine key.
        PreflightStore();
        using var key = CreateKey();
        try
        {
            var request = Request(application, id, key, true, null);
            using var certificate =
                request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(10));
            return Persist(certificate);
        }
        catch
        {
            // Any failure, including one in Persist, deletes the freshly created machine key so it
            // is not left without a certificate.
            key.Key.Delete();
            throw;
        }
    }

    public X509Certificate2 CreateLeaf(string application, Guid id, string? endpoint, int days,
        X509Certificate2 issuer, DateTimeOffset now)
    {
        // Only exact one-, two- or three-year lifetimes, counted in days, are accepted.
        if (days is not (365 or 730 or 1095))
            throw new PairingException("invalid_lifetime",
                "Choose a certificate lifetime of one, two, or three years.");

        // Expiry is the earlier of now plus days and one day before the issuer expires. For
        // example, days 730 with an issuer expiring in 200 days gives now plus 199 days.
        var expiry = new[]
        {
            now.AddDays(days),
            new DateTimeOffset(issuer.NotAfter.ToUniversalTime()).AddDays(-1)
        }.Min();
        // At least 61 days of validity are required. An issuer expiring in 40 days yields now plus
        // 39 days and fails with issuer_expiring.
        if (expiry < now.AddDays(61))
            throw new PairingException("issuer_expiring",
                "The issuer expires too soon. Complete issuer migration before renewing.");

        PreflightStore();
        using var key = CreateKey();
        try
        {
            var request = Request(application, id, key, false, endpoint);
            // The 16 random bytes become the serial number.
            using var unsigned = request.Create(issuer, now.AddMinutes(-5), expiry,
                RandomNumberGenerator.GetBytes(16));
            // Create returns a certificate without a private key; CopyWithPrivateKey attaches the
            // new CNG key before it is persisted.
            using var signed = unsigned.CopyWithPrivateKey(key);
            return Persist(signed);
        }
        catch
        {
            key.Key.Delete();
            throw;
        }
    }

    /// <summary>
    /// Builds the request shared by issuers and leaves. The subject carries the application and id,
    /// with an " issuer" suffix for issuers. Critical basic constraints mark issuers as a
    /// certificate authority with path length 0. Critical key usage is certificate and CRL signing
    /// for issuers and digital signature for leaves. The URI alternative name comes from
    /// PairingProtocol.Identity.
    /// </summary>
    private static CertificateRequest Request(string application, Guid id, RSA key, bool issuer,
        string? endpoint)
    {
        var request = new CertificateRequest(
            $"CN=SolleVia {application} {id:D}{(issuer ? " issuer" : "")}", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(issuer, issuer, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            issuer ? X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign :
            X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri(PairingProtocol.Identity(application, id)));
        if (!issuer)
        {
            // Leaves get one critical extended key usage, chosen by whether the application is
            // capture.
            request.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(
                    [new Oid(application == "capture" ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2")],
                    true));
            // Only capture leaves use endpoint; other leaves ignore it. A literal IP host becomes
            // an IP address entry, and any other host becomes a DNS name entry.
            if (application == "capture")
            {
                if (!PairingProtocol.ValidEndpoint(endpoint))
                    throw new PairingException("invalid_endpoint",
                        "Enter an HTTPS delivery address without a path.");

                var host = new Uri(endpoint!).DnsSafeHost;
                if (System.Net.IPAddress.TryParse(host, out var address))
                    san.AddIpAddress(address);
                else
                    san.AddDnsName(host);
            }
        }

        request.CertificateExtensions.Add(san.Build());
        return request;
    }

    /// <summary>
    /// Creates a 3072-bit RSA signing key as a non-exportable machine key in the software key
    /// storage provider. Its name is the prefix that DeleteOwned checks plus a fresh GUID.
    /// </summary>
    private static RSACng CreateKey()
    {
        if (!OperatingSystem.IsWindows())
            throw ProtectedSetupFile<object>.WindowsRequired();

        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing
        };
        using var current = System.Security.Principal.WindowsIdentity.GetCurrent();
        // The protected DACL grants generic-all access to SYSTEM, built-in Administrators and the
        // current user's SID, and to no one else.
        var descriptor = new System.Security.AccessControl.RawSecurityDescriptor(
            "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;" + current.User!.Value + ")");
        var binary = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(binary, 0);
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072),
            CngPropertyOptions.None));
        parameters.Parameters.Add(new CngProperty("Security Descr", binary,
            DaclSecurityInformation));
        var nativeKey = CngKey.Create(CngAlgorithm.Rsa,
            "SolleVia-CapturePairing-" + Guid.NewGuid().ToString("N"), parameters);
        try
        {
            return new RSACng(nativeKey);
        }
        finally
        {
            nativeKey.Dispose();
        }
    }

    /// <summary>
    /// Adds the certificate to the machine store and returns it reloaded through Load, which
    /// confirms that the stored key can sign. If that check fails, the store entry is removed and
    /// the error is rethrown, and the caller's catch deletes the key.
    /// </summary>
    private X509Certificate2 Persist(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            return Load(certificate.Thumbprint);
        }
        catch
        {
            store.Remove(certificate);
            throw;
        }
    }

    /// <summary>
    /// Opens the machine personal store for writing only to surface platform or access failures
    /// early; nothing is read or written.
    /// </summary>
    private static void PreflightStore()
    {
        if (!OperatingSystem.IsWindows())
            throw ProtectedSetupFile<object>.WindowsRequired();

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
    }
}
